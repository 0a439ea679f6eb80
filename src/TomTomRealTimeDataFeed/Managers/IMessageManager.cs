/*
 * Declares mapping TomTom measurements to message mappings, either as a list or as one for a given
 * time, and sending a MeasurementCollection with a bool result.
 */
using Braroro.Elvovia.TC.Libs.DataModels;
using Braroro.Elvovia.TC.Omnia.TomTomRealTimeDataFeed.Models;
using System.Collections.Generic;

namespace Braroro.Elvovia.TC.Omnia.TomTomRealTimeDataFeed.Managers
{
    public interface IMessageManager
    {
        List<Models.MessageMapping> GetMessageMappings(List<TomTomMeasure> tomTomMeasurement);
        bool SendMesurements(MeasurementCollection measurementCollection);
        Models.MessageMapping GetMessageMapping(
            List<TomTomMeasure> tomTomMeasurement, System.DateTime measurementTime);
    }
}
