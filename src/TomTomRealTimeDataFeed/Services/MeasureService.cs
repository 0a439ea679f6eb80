/*
 * Runs a timer-driven service that sends traffic measurements. On each tick, a real-time pass runs
 * and, if recovery is enabled, a recovery pass runs alongside it. Each pass fetches measurements,
 * groups them into messages through the message manager, and sends each message through the data
 * layer or directly through the measurement agent. It then sets IsSent on each record. When
 * recovery is on, both result sets are saved back and old stored records are pruned, in that
 * order.
 */
namespace Braroro.Elvovia.TC.Omnia.TomTomRealTimeDataFeed.Services
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using Braroro.Elvovia.TC.Libs.Abstractions;
    using Braroro.Elvovia.TC.Libs.Abstractions.Logging;
    using Braroro.Elvovia.TC.Libs.Abstractions.ServiceHosting;
    using Braroro.Elvovia.TC.Libs.DataLayer.Measuring;
    using Braroro.Elvovia.TC.Libs.DataModels;
    using Braroro.Elvovia.TC.Omnia.TomTomRealTimeDataFeed.Config;
    using Braroro.Elvovia.TC.Omnia.TomTomRealTimeDataFeed.Managers;
    using Braroro.Elvovia.TC.Omnia.TomTomRealTimeDataFeed.Models;

    public class MeasureService : HostedServiceBase
    {
        private readonly ITomTomConfig config;

        private readonly IMeasureManager measureManager;

        private readonly IMessageManager messageManager;

        private readonly IMeasurementAgent measurementAgent;

        public MeasureService(ITomTomConfig config, IMeasureManager measureManager, IMessageManager messageManager, IMeasurementAgent measurementAgent)
        {
            this.config = config ?? throw new ArgumentNullException(nameof(config));
            this.measureManager = measureManager ?? throw new ArgumentNullException(nameof(measureManager));
            this.messageManager = messageManager ?? throw new ArgumentNullException(nameof(messageManager));
            // Unlike the other arguments this one is not null-checked; it is used only when
            // BypassDataLayerQueue is set.
            this.measurementAgent = measurementAgent;
        }

        protected override Task ExecuteAsync(CancellationToken cancellationToken)
        {
            // This only starts the timer, with the configured period, and returns; all the work
            // happens in OnTimerElapsed.
            this.StartTimer(this.config.Timer);
            return Task.CompletedTask;
        }

        protected override void OnTimerElapsed(object state)
        {
            Logger.Debug("Start manage measurements");
            Stopwatch sw = Stopwatch.StartNew();
            // An already-completed empty result means WaitAll and .Result below still work when
            // recovery is off.
            Task<List<MessageMapping>> recoveryManageMeasurementsTask = Task.FromResult(new List<MessageMapping>());
            if (this.config.UseRecovery)
            {
                // Recovery resends the stored unsent measurements; its results are saved with true.
                recoveryManageMeasurementsTask = Task.Run(() =>
                {
                    return this.ManageMeasurements(true);
                });
            }

            Task<List<MessageMapping>> realtimeManageMeasurementsTask = Task.Run(() =>
            {
                return this.ManageMeasurements(false);
            });

            // Blocks the timer callback until both passes finish, so their IsSent flags are final
            // before saving.
            Task.WaitAll(recoveryManageMeasurementsTask, realtimeManageMeasurementsTask);

            // Results are saved only when recovery is on: recovery records with true, real-time
            // ones with false. Without recovery, the real-time outcome is not stored.
            if (this.config.UseRecovery)
            {
                this.measureManager.SaveMeasurement(this.GetMeasurementsToSave(recoveryManageMeasurementsTask.Result), true).Wait();
                this.measureManager.SaveMeasurement(this.GetMeasurementsToSave(realtimeManageMeasurementsTask.Result), false).Wait();
            }

            if (this.config.UseRecovery)
            {
                // Pruning runs after both saves, so the records just written are judged by their
                // MeasureTime like any other.
                this.RemoveMeasurements().Wait();
            }

            sw.Stop();

            Logger.Debug($"Work executed in {TimeSpan.FromMilliseconds(sw.ElapsedMilliseconds)}");
        }

        /// <summary>
        /// Returns an empty list when nothing is found or when any step throws. The exception is
        /// logged as a warning and not rethrown, so the other pass and the saves still run.
        /// </summary>
        private List<MessageMapping> ManageMeasurements(bool isRecovery)
        {
            Logger.Debug(isRecovery ? "Start recovery" : "Start realtime measurements actions");

            try
            {
                // get measurements
                List<TomTomMeasure> measurements = isRecovery ? this.measureManager.GetMeasurementsToRecovery() : this.measureManager.GetTomTomMeasurements();

                if (measurements == null || !measurements.Any())
                {
                    Logger.Debug($"No measurements {(isRecovery ? "to recover" : "found")}");

                    return new List<MessageMapping>();
                }

                List<MessageMapping> messageMappings = this.messageManager.GetMessageMappings(measurements);

                // send measurements
                this.SendMeasurements(messageMappings);

                Logger.Debug(isRecovery ? "End recovery" : "End realtime measurements actions");

                return messageMappings;
            }
            catch (Exception ex)
            {
                Logger.Warn("Error on manage measurements", ex);
                return new List<MessageMapping>();
            }
        }

        private async Task RemoveMeasurements()
        {
            int minutesOffset = 10;

            // The retention has a floor of 10 minutes: a setting of 5 gives 10, and 30 gives 30.
            minutesOffset = this.config.MaxMinutesToKeepMeasurementsSent < minutesOffset ? minutesOffset : this.config.MaxMinutesToKeepMeasurementsSent;
            await this.measureManager.DeleteMeasurements(Clock.Now.AddMinutes(-minutesOffset), true);

            // minutesOffset still holds the sent value, so the floor here is the larger of 10 and
            // that value. For example, sent 30 and not-sent 20 gives 30.
            minutesOffset = this.config.MaxMinutesToKeepMeasurementsNotSent < minutesOffset ? minutesOffset : this.config.MaxMinutesToKeepMeasurementsNotSent;
            await this.measureManager.DeleteMeasurements(Clock.Now.AddMinutes(-minutesOffset), false);
        }

        /// <summary>
        /// Flattens the mapped and then the not-mapped records of every message into one list,
        /// skipping null or empty lists.
        /// </summary>
        private List<TomTomMeasure> GetMeasurementsToSave(List<MessageMapping> messageMappings)
        {
            List<TomTomMeasure> measurements = new List<TomTomMeasure>();
            foreach (var messageMapping in messageMappings)
            {
                if (messageMapping.MeasurementsMapped != null && messageMapping.MeasurementsMapped.Count > 0)
                {
                    measurements.AddRange(messageMapping.MeasurementsMapped);
                }

                if (messageMapping.MeasurementsNotMapped != null && messageMapping.MeasurementsNotMapped.Count > 0)
                {
                    measurements.AddRange(messageMapping.MeasurementsNotMapped);
                }
            }

            return measurements;
        }

        private void SendMeasurements(List<MessageMapping> messageMappings)
        {
            if (this.config.BypassDataLayerQueue)
            {
                Logger.Info("Measurements will be sent skipping DataLayer");
            }

            foreach (MessageMapping message in messageMappings)
            {
                bool success = false;

                // Unmapped records are not in the collection, so they are always marked as not
                // sent.
                message.MeasurementsNotMapped.ForEach(x => x.IsSent = false);

                if (this.config.BypassDataLayerQueue)
                {
                    // Each measurement goes straight to the agent and the message counts as a
                    // success. An exception from Insert reaches ManageMeasurements' catch, which
                    // drops this pass's results.
                    foreach (var measurement in message.MeasurementCollection)
                    {
                        this.measurementAgent.Insert(measurement);
                    }

                    success = true;
                }
                else
                {
                    // With the queue, success is whatever the message manager reports for this
                    // collection.
                    success = this.messageManager.SendMesurements(message.MeasurementCollection);
                }

                // It marks the measures that belong to the mensage that did not returned success as not arrived.
                if (!success)
                {
                    message.MeasurementsMapped.ForEach(x => x.IsSent = false);
                }
                else
                {
                    message.MeasurementsMapped.ForEach(x => x.IsSent = true);
                }
            }
        }
    }
}
