/*
 * Turns stored TomTom measures into Measurement messages for the broker. GetMessageMappings splits
 * the input into batches of the configured size. GetMessageMapping resolves each measure's
 * Strt/Fsnd pair to internal assets through the arc mapper and records which measures mapped, and
 * GetMeasurement builds one speed sample per asset. SendMesurements then publishes a collection to
 * the configured queue.
 */
using Braroro.Elvovia.TC.Libs.Abstractions;
using Braroro.Elvovia.TC.Libs.Abstractions.Logging;
using Braroro.Elvovia.TC.Libs.DataModels;
using Braroro.Elvovia.TC.Libs.Messaging;
using Braroro.Elvovia.TC.Omnia.TomTomRealTimeDataFeed.Config;
using Braroro.Elvovia.TC.Omnia.TomTomRealTimeDataFeed.Models;
using Braroro.Elvovia.TC.Omnia.PtvArcMapping;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Braroro.Elvovia.TC.Omnia.TomTomRealTimeDataFeed.Managers
{
    public class MessageManager : IMessageManager
    {
        private readonly IMessageBroker messageBroker;
        private readonly ITomTomConfig config;
        private readonly IArcMapper arcMapper;

        public MessageManager(IMessageBroker messageBroker, ITomTomConfig config, IArcMapper arcMapper)
        {
            this.messageBroker = messageBroker ?? throw new ArgumentNullException(nameof(messageBroker));
            this.arcMapper = arcMapper ?? throw new ArgumentNullException(nameof(arcMapper));
            this.config = config ?? throw new ArgumentNullException(nameof(config));
        }

        /// <summary>
        /// Returns false without sending when the collection is empty or no output queue is set;
        /// otherwise it returns what the broker's Send reports.
        /// </summary>
        public bool SendMesurements(MeasurementCollection measurements)
        {
            if (measurements is null || measurements.Items is null || measurements.Items.Count == 0)
                return false;

            if (string.IsNullOrWhiteSpace(this.config.OutputQueue))
            {
                Logger.Warn("OutputQueue config is null or empty. No actions performed");
                return false;
            }

            Logger.Info($"Measurements to send: {measurements.Items.Count}");

            return this.messageBroker.Send(this.config.OutputQueue, measurements);
        }

        /// <summary>
        /// Each non-null asset yields one Measurement and adds the measure to MeasurementsMapped
        /// once, so a pair with two assets lists it twice. A null asset puts it in
        /// MeasurementsNotMapped, and an empty asset list puts it in neither. Any exception
        /// discards the whole batch and returns null.
        /// </summary>
        public MessageMapping? GetMessageMapping(List<TomTomMeasure> tomTomMeasurement, DateTime measurementTime)
        {
            try
            {
                if (tomTomMeasurement is null)
                    return default;
                MessageMapping result = new();

                foreach (var measure in tomTomMeasurement)
                {
                    //Create Message to send
                    IReadOnlyList<Asset?> trafficSections = this.arcMapper.GetInternalArc(measure.Strt, measure.Fsnd);
                    foreach (var trafficSection in trafficSections)
                    {
                        if (trafficSection is not null)
                        {
                            result.MeasurementsMapped.Add(measure);
                            result.MeasurementCollection.Items.Add(this.GetMeasurement(measure, measurementTime, trafficSection));
                        }
                        else
                        {
                            result.MeasurementsNotMapped.Add(measure);
                        }
                    }
                }
                return result;
            }
            catch (Exception e)
            {
                Logger.Warn("Error on get message mappings", e);
            }
            return null;
        }

        /// <summary>
        /// The input is copied so the caller's list is not emptied, and all batches share one
        /// measurementTime taken before the loop. For example, 250 measures with a batch size of
        /// 100 give batches of 100, 100 and 50, each its own MessageMapping.
        /// </summary>
        public List<MessageMapping> GetMessageMappings(List<TomTomMeasure> tomTomMeasurement)
        {
            List<TomTomMeasure> standByMeasurements = new(tomTomMeasurement);
            DateTime measurementTime = Clock.Now;

            List<MessageMapping> result = new();
            while (standByMeasurements.Any())
            {
                List<TomTomMeasure> measurementsToSend = standByMeasurements.Take(this.config.MaxNumOfMeasureToBeSentOnBrokerMessage).ToList();
                MessageMapping? messageMapping = this.GetMessageMapping(measurementsToSend, measurementTime);
                if (messageMapping is not null)
                {
                    result.Add(messageMapping);
                }
                // Items are removed whether or not mapping succeeded; a batch that failed is
                // logged by GetMessageMapping and left out.
                measurementsToSend.ForEach(x => standByMeasurements.Remove(x));
            }
            return result;
        }

        /// <summary>
        /// The sample keeps the measure's own time, its speed in km/h and its reliability as
        /// accuracy, with Period from MeasurementPeriodSeconds (60 by default). The Measurement
        /// around it carries the batch time and the asset's Uid.
        /// </summary>
        private Measurement GetMeasurement(TomTomMeasure measure, DateTime measurementTime, Asset asset)
        {
            var measuramentSample = new Sample()
            {
                Origin = new DataSource()
                {
                    Owner = "TomTomRealTimeDataFeed",
                    Type = DataSourceType.Transform
                },
                SampleTime = measure.MeasureTime,
                Type = new SampleTypeInfo()
                {
                    Type = SampleType.TrafficFlowSpeed,
                    Unit = SampleUnitType.KmPerHour
                },
                Accuracy = measure.Reliability,
                Period = this.config.MeasurementPeriodSeconds,
                Value = measure.Speed
            };

            var measurement = new Measurement()
            {
                MeasurementTime = measurementTime,
                AssociatedAsset = asset.Uid,
                Type = MeasurementType.Aggregated,
                Samples = new List<Sample> { measuramentSample }
            };

            return measurement;
        }
    }
}
