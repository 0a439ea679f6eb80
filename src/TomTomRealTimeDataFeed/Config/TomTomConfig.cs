/*
 * Settings for the TomTom real-time feed, tagged with its section name; the managers read them to
 * pick the source view, the output queue, the number of measures per broker message, the sample
 * period and whether cdat is cast to timestamptz.
 */
using Braroro.Elvovia.TC.Libs.Abstractions.Config;
using Braroro.Elvovia.TC.Libs.Abstractions.Util;
using Braroro.Elvovia.TC.Libs.DataAccess;

namespace Braroro.Elvovia.TC.Omnia.TomTomRealTimeDataFeed.Config
{
    [ConfigSection("TomTomRealTimeDataFeed")]
    public class TomTomConfig : ITomTomConfig
    {
        public TimerOptions Timer { get; set; } = default!;
        /// <summary>
        /// Put into every query as public.&lt;name&gt; after trimming; a query only runs when the
        /// trimmed name is non-empty and made of letters, digits or underscores.
        /// </summary>
        public string MeasureView { get; set; } = "tomtom_rltm";
        public string OutputQueue { get; set; } = default!;
        public int MaxMinutesToKeepMeasurementsSent { get; set; }
        public int MaxMinutesToKeepMeasurementsNotSent { get; set; }
        public int CacheAbsoluteExpirationMinutes { get; set; } = 120;
        public string? InternalSystemUidFixed { get; set; }
        public int MaxNumOfMeasureToBeSentOnBrokerMessage { get; set; }
        public int MeasurementPeriodSeconds { get; set; } = 60;
        public bool EnableTimezone { get; set; }
        public bool UseRecovery { get; set; }
        public DatabaseConfig MeasuramentDatabaseConfig { get; set; } = default!;
        public string MeasuramentDatabaseName { get; set; } = default!;
        public bool BypassDataLayerQueue { get; set; }
    }
}
