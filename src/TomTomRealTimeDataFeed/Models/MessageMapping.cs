/*
 * Pairs one outgoing MeasurementCollection with the TomTomMeasure records that were mapped into it
 * and those that were not. All three start empty, not null.
 */
namespace Braroro.Elvovia.TC.Omnia.TomTomRealTimeDataFeed.Models
{
    using Braroro.Elvovia.TC.Libs.DataModels;
    using System.Collections.Generic;

    public class MessageMapping
    {
        public MeasurementCollection MeasurementCollection { get; set; } = new();
        
        public List<TomTomMeasure> MeasurementsNotMapped { get; set; } = new();

        public List<TomTomMeasure> MeasurementsMapped { get; set; } = new();
    }
}
