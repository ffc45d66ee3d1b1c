/*
 * Periodically drains the local event queue to a remote endpoint through IEventProxy, driven by a
 * one-shot timer that each run reschedules. A run purges oversized and expired queue entries, then
 * sends batches, each step dequeuing and then committing or aborting depending on the send result,
 * and may vacuum the store. Its finally block always sets the next due time. Status changes from
 * the config provider start or stop the timer, and StartAsync starts it only when enabled. Send
 * results set retryAfterSeconds and enableFastSendMode, which UpdateNextSendTime turns into the
 * next delay, randomized by a splay percentage.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using EvteTo.Deem.Common.OsQuery;
using EvteTo.Deem.Common.Options;

namespace EvteTo.Deem.Common.Targets
{
    public class Forwarder : IDataTarget, IDeemModule, IDisposable
    {
        protected readonly ILogger<Forwarder> logger;
        private readonly IDeemConfigProvider deemConfigProvider;
        private readonly ITargetQueue targetQueue;
        private readonly IEventProxy eventProxy;
        private readonly IOptions<ForwarderOptions> options;

        /// <summary>
        /// Static, so one lock guards the timer field of every Forwarder instance in the process.
        /// </summary>
        private static readonly object TimerLock = new object();
        private Timer timer;
        /// <summary>
        /// Used as a 0/1 busy flag so that only one Send runs at a time.
        /// </summary>
        private long executionCount;
        /// <summary>
        /// Set after a run when the queue is still over its limit and no 429 back-off is pending;
        /// consumed and cleared by the next UpdateNextSendTime.
        /// </summary>
        private bool enableFastSendMode;
        /// <summary>
        /// Seconds requested by a 429 response; UpdateNextSendTime reads it once and resets it to
        /// 0.
        /// </summary>
        private int retryAfterSeconds;

        /// <summary>
        /// A vacuum runs after a run that removed at least 10000 records, or once two hours have
        /// passed since the last vacuum.
        /// </summary>
        private readonly int vacuumCountThreshold = 10000;
        private readonly TimeSpan vacuumDurationThreshold = TimeSpan.FromHours(2);
        private readonly int extraSizeToPurge = 10000;
        private readonly int extraHoursToClean = 12;
        /// <summary>
        /// UnixEpoch means no vacuum yet; the first check replaces it with the current time, so the
        /// two-hour clock starts at the first run.
        /// </summary>
        private DateTime lastVacuumTime = DateTime.UnixEpoch;

        public Forwarder(IDeemConfigProvider deemConfigProvider, ITargetQueue targetQueue, IEventProxy eventProxy, IOptions<ForwarderOptions> options, ILogger<Forwarder> logger)
        {
            this.deemConfigProvider = deemConfigProvider;
            this.targetQueue = targetQueue;
            this.eventProxy = eventProxy;
            this.options = options;
            this.logger = logger;

            // Enabling or disabling at runtime starts or stops sending without a host call.
            this.deemConfigProvider.DeemStatusChanged += (object sender, bool enabled) =>
            {
                if (enabled)
                {
                    StartForwarder();
                }
                else
                {
                    StopForwarder();
                }
            };
        }

        public virtual string Name => "Forwarder";

        public Timer Timer => this.timer;

        public Task ReloadAsync(CancellationToken cancellationToken)
        {
            throw new NotSupportedException();
        }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            if (this.deemConfigProvider.DeemEnabled)
            {
                this.StartForwarder();
            }

            return Task.CompletedTask;
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            this.StopForwarder();
            return Task.CompletedTask;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Clearing the field lets a later StartForwarder create a new timer.
            this.timer?.Dispose();
            this.timer = null;
        }

        ~Forwarder()
        {
            this.Dispose(false);
        }

        /// <summary>
        /// Spreads a value by up to splayPercent either way: 60 with 10 gives diff 6 and a random
        /// value from 54 to 65, because the upper bound of GetInt32 is exclusive. Percentages
        /// outside 1..100 return the value unchanged, and 1 with 10 gives diff 0 and returns 1.
        /// </summary>
        private static int SplayValue(int original, int splayPercent)
        {
            if (splayPercent <= 0 || splayPercent > 100)
            {
                return original;
            }

            float ratio = splayPercent / 100.0f;
            int diff = (int)(original * ratio);
            int upper = original + diff;
            int lower = Math.Max(1, original - diff);

            if (upper == lower)
            {
                return upper;
            }

            return RandomNumberGenerator.GetInt32(lower, upper);
        }

        private void StartForwarder()
        {
            lock (TimerLock)
            {
                if (this.timer != null)
                {
                    this.logger.LogInformation("Workspace ONE intelligence client is running.");
                    return;
                }

                // Due time zero with an infinite period fires once right away; each later firing
                // is scheduled by UpdateNextSendTime.
                this.timer = new Timer(this.OnTimer, null, TimeSpan.Zero, Timeout.InfiniteTimeSpan);
            }

            this.logger.LogInformation("Workspace ONE intelligence client started.");
        }

        private void StopForwarder()
        {
            lock (TimerLock)
            {
                // Changing the timer to Infinite before disposing it cancels any pending firing.
                this.timer?.Change(Timeout.Infinite, 0);
                this.timer?.Dispose();
                this.timer = null;
            }

            this.logger.LogInformation("Workspace ONE intelligence client stopped.");
        }

        private void OnTimer(object state)
        {
            // Send is started without being awaited, so the callback returns at Send's first
            // await; concurrent runs are prevented inside Send.
            this.Send();
        }

        private async Task Send()
        {
            int cleanedCount = 0;
            //since this is being ran in a timer, never allow the same function to execute in parallel
            long execCount = Interlocked.Read(ref this.executionCount);
            // A plain read first lets a busy run be logged; the CompareExchange below then claims
            // the flag atomically.
            if (execCount > 0)
            {
                this.logger.LogInformation("Skip sending data Workspace ONE intelligence, client already busy: {count}", execCount);
                return;
            }

            if (Interlocked.CompareExchange(ref this.executionCount, 1, 0) != 0)
            {
                // Another Send may be done in between, bypassing the first check
                return;
            }

            try
            {
                // Cleanup runs before sending: the queue is first purged against
                // MaxEventQueueSize, then records older than MaxEventAge days are removed, and
                // both counts feed the vacuum decision.
                var count = await this.targetQueue.Purge(this.options.Value.MaxEventQueueSize, extraSizeToPurge);
                cleanedCount += count;

                DateTime endDateTime = DateTime.UtcNow.AddDays(-this.options.Value.MaxEventAge);
                count = await this.targetQueue.CleanExpiredRecords(endDateTime, extraHoursToClean);
                cleanedCount += count;

                await this.DoBatchSend();

                var exceedsThresholdAfterSend = await this.targetQueue.QueueSizeExceedsMaxLimit();
                // Fast mode is chosen only when the backlog is still over the limit and no 429 has
                // asked the client to wait.
                this.enableFastSendMode = exceedsThresholdAfterSend && this.retryAfterSeconds == 0;

                //Shrink DB file size at roughly 10000 purged records, or ~2 hours between vacuums
                await this.ShrinkDatabaseFileSize(cleanedCount);
            }
            catch (Exception ex)
            {
                this.logger.LogDebug(ex, "Error send event to INTEL.");
            }
            finally
            {
                // Rescheduling happens in finally, so the timer keeps running after an exception;
                // the busy flag is released only after that.
                this.UpdateNextSendTime();
                Interlocked.CompareExchange(ref this.executionCount, 0, 1);
            }
        }

        private void UpdateNextSendTime()
        {
            try
            {
                int newSendFrequencyInSeconds = this.deemConfigProvider.DeemConfig.SendFrequencyInSeconds;
                // A server-requested delay wins only when it is longer than the normal frequency,
                // and it is capped: frequency 300, retry 900 and cap 600 give 600.
                if (retryAfterSeconds > newSendFrequencyInSeconds)
                {
                    newSendFrequencyInSeconds = retryAfterSeconds;
                    if (newSendFrequencyInSeconds > this.deemConfigProvider.DeemConfig.ForwarderRetryAfterMaxTimeSecs)
                    {
                        newSendFrequencyInSeconds = this.deemConfigProvider.DeemConfig.ForwarderRetryAfterMaxTimeSecs;
                    }
                }
                retryAfterSeconds = 0; // conver it back to 0, so that it will not affect the next interval

                // Fast mode then overrides both values, before splay is applied.
                if (enableFastSendMode)
                {
                    newSendFrequencyInSeconds = this.deemConfigProvider.DeemConfig.FastSendFrequencyInSeconds;
                    enableFastSendMode = false; // reset flag
                }

                newSendFrequencyInSeconds = SplayValue(
                    newSendFrequencyInSeconds,
                    this.deemConfigProvider.DeemConfig.VMWForwarderSplayPercent);
                long newSendFrequencyInMilliSeconds = (long)TimeSpan.FromSeconds(newSendFrequencyInSeconds).TotalMilliseconds;
                lock (TimerLock)
                {
                    // The null check under the lock means a run that finishes after StopForwarder
                    // does not reschedule.
                    this.timer?.Change(newSendFrequencyInMilliSeconds, Timeout.Infinite);
                }

                this.logger.LogDebug("Next message send scheduled for: {newSendFrequencyInSeconds} seconds", newSendFrequencyInSeconds);
            }
            catch (Exception ex)
            {
                this.logger.LogDebug(ex, "Error setting new send time interval");
            }
        }

        private async Task ShrinkDatabaseFileSize(int count)
        {
            if (lastVacuumTime == DateTime.UnixEpoch)
            {
                lastVacuumTime = DateTime.Now;
            }

            DateTime now = DateTime.Now;
            TimeSpan duration = now - lastVacuumTime;
            if (count >= vacuumCountThreshold || duration >= vacuumDurationThreshold)
            {
                this.logger.LogDebug("Do Vacuum here: deleted count: {count}, duration from last vacuum: {duration}", count, duration);
                await this.targetQueue.DoVacuum();
                lastVacuumTime = now;
            }
        }

        /// <summary>
        /// Returns whether the send succeeded, plus the HTTP response, which is null when nothing
        /// was sent or an exception occurred.
        /// </summary>
        private async Task<Tuple<bool, HttpResponseMessage>> DoSend(bool checkBacklog)
        {
            try
            {
                if (!this.deemConfigProvider.DeemEnabled)
                {
                    this.logger.LogWarning("Deem is disabled => Forwarder is disabled.");
                    return Tuple.Create<bool, HttpResponseMessage>(false, null);
                }

                // Deliberately check before dequeue, wish to act on total still in there database, not a transactional view.
                byte[] data = await this.targetQueue.BeginDequeue();

                // ignore backlog and timer if event size crosses threshold
                if (checkBacklog &&
                    await this.targetQueue.GetLastDequeueSize() < deemConfigProvider.DeemConfig.ForwarderBatchSendMinimumNumOfEventsThreshold)
                {
                    // With the backlog check on, a dequeue below the minimum event count is
                    // aborted and reported as a failure with no response, which ends the batch.
                    await this.targetQueue.AbortDequeue();
                    return Tuple.Create<bool, HttpResponseMessage>(false, null);
                }

                var sendResult = await this.eventProxy.SendEvent(data);

                if (sendResult.Item1)
                {
                    if (data.Length > 0)
                    {
                        this.logger.LogInformation("Succesfully sent data: {length} bytes", data.Length);
                    }
                    // The dequeue is committed only after a successful send; every failure path,
                    // including exceptions, aborts it instead.
                    await this.targetQueue.CommitDequeue();
                    return Tuple.Create(true, sendResult.Item2);
                }
                else
                {
                    this.logger.LogInformation("Failed to sent data: {length} bytes", data?.Length);
                    await this.targetQueue.AbortDequeue();
                    this.logger.LogError("Unable to send data to Workspace ONE intelligence.");
                    return Tuple.Create(false, sendResult.Item2);
                }
            }
            catch (Exception ex)
            {
                await this.targetQueue.AbortDequeue();
                this.logger.LogError("Unable to send data to Workspace ONE intelligence.");
                this.logger.LogDebug(ex, "Error messages:");
                return Tuple.Create<bool, HttpResponseMessage>(false, null);
            }
        }

        private async Task DoBatchSend()
        {
            // A batch ends when ForwarderBatchSendRequestCount sends have succeeded, when the
            // batch duration has passed, or when a failure stops it; failures that do not stop it
            // leave the count unchanged and are retried.
            DateTime startTime = DateTime.UtcNow;
            int sendRequestCount = 0;

            this.logger.LogDebug("Enter a batch sending task.");
            do
            {
                // check if it is time out
                if (this.IsSendTimeout(startTime))
                {
                    break;
                }
                // Only the first request skips the backlog check, so it is sent even when few
                // events are waiting.
                var sendResponse = await this.DoSend(sendRequestCount != 0);
                this.logger.LogDebug("Executed {idx}th request, result: {r}", sendRequestCount, sendResponse.Item1);

                // check if succeeds
                if (sendResponse.Item1)
                {
                    sendRequestCount++;
                }
                else if (sendResponse.Item2 == null || this.ShouldStopBatchSendingPerResponse(sendResponse.Item2))
                {
                    break;
                }

                // The interval delay follows every attempt, whether it succeeded or will be
                // retried.
                await Task.Delay(this.deemConfigProvider.DeemConfig.ForwarderBatchSendRequestIntervalSecs * 1000);
            }
            while (sendRequestCount < this.deemConfigProvider.DeemConfig.ForwarderBatchSendRequestCount);
            this.logger.LogDebug("Exit a batch sending task.");
        }

        private bool IsSendTimeout(DateTime startTime)
        {
            // Elapsed time since the batch began is compared with
            // ForwarderBatchSendDurationTimeSecs before each attempt, so an attempt already
            // running is not cut short.
            return (DateTime.UtcNow - startTime).TotalSeconds > this.deemConfigProvider.DeemConfig.ForwarderBatchSendDurationTimeSecs;
        }

        private bool ShouldStopBatchSendingPerResponse(HttpResponseMessage response)
        {
            if (response == null)
            {
                this.logger.LogInformation("Stop this batch sending due to response is null.");
                return true;
            }

            // 401 and 403 clear the proxy's token cache and end the batch.
            if (response.StatusCode == HttpStatusCode.Forbidden ||
                response.StatusCode == HttpStatusCode.Unauthorized)
            {
                this.eventProxy.ResetTokenCache();
                this.logger.LogInformation("Reset token cache because response error code {statusCode}", response.StatusCode);
                return true;
            }

            if (response.StatusCode == HttpStatusCode.TooManyRequests)
            {
                // The stored delay is applied by UpdateNextSendTime at the end of this run.
                retryAfterSeconds = GetRetryAfterSeconds(response);
                this.logger.LogInformation("Stop this batch sending due to error code {statusCode}, retry after {retry} seconds.", response.StatusCode, retryAfterSeconds);
                return true;
            }

            if (response.StatusCode == HttpStatusCode.BadGateway ||
                response.StatusCode == HttpStatusCode.ServiceUnavailable)
            {
                this.logger.LogInformation("Stop this batch sending due to error code {statusCode}.", response.StatusCode);
                return true;
            }

            // Any other status, such as 500, is retried within the batch until the count or time
            // limit is reached.
            this.logger.LogInformation("Retry in this batch sending due to error code {statusCode}.", response.StatusCode);
            return false;
        }

        private int GetRetryAfterSeconds(HttpResponseMessage response)
        {
            if (response.Headers.Contains("Retry-After"))
            {
                // Only the integer-seconds form of Retry-After is used; a date value or a missing
                // header falls back to SendFrequencyInSeconds, which UpdateNextSendTime then does
                // not treat as longer than normal.
                string value = response.Headers.GetValues("Retry-After").FirstOrDefault();
                this.logger.LogDebug("Need to retry after {retryAfterValue}", value);
                if (int.TryParse(value, out int seconds))
                {
                    return seconds;
                }
            }
            return this.deemConfigProvider.DeemConfig.SendFrequencyInSeconds;
        }
    }
}
