using System.Diagnostics.CodeAnalysis;

namespace EvteTo.Deem.Common
{
    /// <summary>
    /// Plain settings holder with no logic, which is why it is left out of coverage. Every value is
    /// an unchecked int, so zero or negative values set from outside are kept as given.
    /// VMWForwarderMinimumSecondsBetweenSends has no initializer and so defaults to 0. The other
    /// defaults are 600 s (10 minutes), 360 s (6 minutes) and 300 s. The unit of each value is
    /// carried only by its name.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public class DeemConfig
    {
        // default to 1,000,000 log messages
        public int BufferedLogMax { get; set; } = 1000000;

        //default to 10 minutes
        public int SendFrequencyInSeconds { get; set; } = 600;

        //default the fast event sending to 6 minutes
        public int FastSendFrequencyInSeconds { get; set; } = 360;

        // the default get events sleep time in seconds
        public int VMWForwarderSleepSeconds { get; set; } = 300;

        // the maximum number of events we'll delete at a time
        public int VMWForwarderMaxDbLines { get; set; } = 1500;

        // the maximum size to batch events
        public int VMWForwarderMaxBatchSizeMb { get; set; } = 5120;

        //the minimum about of seconds to wait before making another send request
        public int VMWForwarderMinimumSecondsBetweenSends { get; set; }

        // set the range of randomness +- to add to the VMWForwarderSleepSeconds to spread
        // out API calls
        public int VMWForwarderSplayPercent { get; set; } = 10;

        // set the number of times to retry an access token request
        public int VMWForwarderAccessTokenRetry { get; set; } = 5;

        // set the number of days until events expire - anything older will be discarded
        public int EventExpirationDays { get; set; } = 40;

        // number of events threshold below which batch send is not used
        public int ForwarderBatchSendMinimumNumOfEventsThreshold { get; set; } = 500;

        // max number of requests for batch send
        public int ForwarderBatchSendRequestCount { get; set; } = 5;

        // duration to complete batch send
        public int ForwarderBatchSendDurationTimeSecs { get; set; } = 120;

        // time interval between two batch requests
        public int ForwarderBatchSendRequestIntervalSecs { get; set; } = 1;

        // max time interval to complete retry in case of 429
        public int ForwarderRetryAfterMaxTimeSecs { get; set; } = 1800;
    }
}
