/*
 * A single TomTomMeasure record as stored in the SQLite repository, with IsSent showing whether it
 * was delivered.
 */
namespace Braroro.Elvovia.TC.Omnia.TomTomRealTimeDataFeed.Models
{
    using System;

    public class TomTomMeasure
    {
        /// <summary>
        /// Each new instance gets a fresh Guid, which is the repository key, unless a caller
        /// overwrites it.
        /// </summary>
        public Guid Guid { get; set; } = Guid.NewGuid();

        public int Strt { get; set; }

        public int Fsnd { get; set; }

        public double Speed { get; set; }

        public double Reliability { get; set; }

        public DateTime MeasureTime { get; set; }

        public bool IsSent { get; set; }
    }
}
