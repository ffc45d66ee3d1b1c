/*
 * Holds forwarder limits whose setters clamp each assigned value into a fixed range instead of
 * rejecting it.
 */
using System.Diagnostics.CodeAnalysis;

namespace EvteTo.Deem.Common.Options
{
    [ExcludeFromCodeCoverage]
    public class ForwarderOptions
    {
        /// <summary>
        /// The backing fields start at 0, which lies outside these ranges, and keep that value
        /// until a setter runs, because the getters do not clamp.
        /// </summary>
        private readonly int maxEventQueueSizeUpperBound = 1000000;
        private readonly int maxEventQueueSizeLowerBound = 100000;
        private readonly int maxEventAgeUpperBound = 40;
        private readonly int maxEventAgeLowerBound = 14;

        private int maxEventQueueSize;
        private int maxEventAge;

        public int MaxEventQueueSize
        {
            get => maxEventQueueSize;
            set
            {
                // The value is stored first and then overwritten when out of range: 5000 becomes
                // 100000, 2000000 becomes 1000000, and 500000 is kept.
                maxEventQueueSize = value;
                if (value > maxEventQueueSizeUpperBound) maxEventQueueSize = maxEventQueueSizeUpperBound;
                else if (value < maxEventQueueSizeLowerBound) maxEventQueueSize = maxEventQueueSizeLowerBound;
            }
        }

        public int MaxEventAge
        {
            get => maxEventAge;
            set
            {
                // Same clamping as MaxEventQueueSize: 7 becomes 14, 90 becomes 40, and 20 is kept.
                maxEventAge = value;
                if (value > maxEventAgeUpperBound) maxEventAge = maxEventAgeUpperBound;
                else if (value < maxEventAgeLowerBound) maxEventAge = maxEventAgeLowerBound;
            }
        }

    }
}
