/*
 * Declares storage for TomTom measurements: saving batches with a recovery flag, reading them
 * back, picking recovery candidates, and listing or deleting them by a date limit and sent state.
 */
using Braroro.Elvovia.TC.Omnia.TomTomRealTimeDataFeed.Models;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Braroro.Elvovia.TC.Omnia.TomTomRealTimeDataFeed.Managers
{
    public interface IMeasureManager
    {
        Task SaveMeasurement(List<TomTomMeasure> measurements, bool isRecovery);
        List<TomTomMeasure> GetTomTomMeasurements();

        Task DeleteMeasurements(DateTime dateLimit, bool isSent);
        List<TomTomMeasure> GetMeasurementsToDelete(DateTime dateLimit, bool isSent);
        List<TomTomMeasure> GetMeasurementsToRecovery();
    }
}
