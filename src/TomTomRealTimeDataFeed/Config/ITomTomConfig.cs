/*
 * Declares the settings the feed reads: timer, output queue, retention limits, batch size,
 * timezone and view, recovery, cache, measurement period and the measurement database.
 */
using Braroro.Elvovia.TC.Libs.Abstractions.Util;
using Braroro.Elvovia.TC.Libs.DataAccess;

namespace Braroro.Elvovia.TC.Omnia.TomTomRealTimeDataFeed.Config
{
    public interface ITomTomConfig
    {
        TimerOptions Timer { get; }
        string OutputQueue { get; }

        int MaxMinutesToKeepMeasurementsSent { get; }
        int MaxMinutesToKeepMeasurementsNotSent { get; }

        string InternalSystemUidFixed { get; }
        int MaxNumOfMeasureToBeSentOnBrokerMessage { get; }

        bool EnableTimezone { get; }
        string MeasureView { get; }

        bool UseRecovery { get; }
        int CacheAbsoluteExpirationMinutes { get; }

        int MeasurementPeriodSeconds { get; }

        DatabaseConfig MeasuramentDatabaseConfig { get; }
        string MeasuramentDatabaseName { get; }

        /// <summary>
        /// The only member with a setter, so callers can change it through the interface after it
        /// is built.
        /// </summary>
        bool BypassDataLayerQueue { get; set; }
    }
}
