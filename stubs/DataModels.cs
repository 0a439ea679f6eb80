// Stand-ins for the framework's data models: plain data with the members that the project uses.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Braroro.Elvovia.TC.Libs.DataModels
{
    public enum AssetType
    {
        RoadTrafficArc,
    }

    public class Asset
    {
        public string Uid { get; set; }

        public string ExternalId { get; set; }

        public AssetType Type { get; set; }

        public Dictionary<string, object> Parameters { get; set; } = new();

        public object GetParameter(string name) => Parameters.TryGetValue(name, out object value) ? value : null;

        public T GetParameterValue<T>(string name) => GetParameter(name) is object value ? (T)Convert.ChangeType(value, typeof(T)) : default;
    }

    public enum MeasurementType
    {
        Aggregated,
    }

    public class Measurement
    {
        public DateTime MeasurementTime { get; set; }

        public string AssociatedAsset { get; set; }

        public MeasurementType Type { get; set; }

        public List<Sample> Samples { get; set; } = new();
    }

    public class MeasurementCollection : IEnumerable<Measurement>
    {
        public List<Measurement> Items { get; set; } = new();

        public IEnumerator<Measurement> GetEnumerator() => Items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public enum SampleType
    {
        TrafficFlowSpeed,
    }

    public enum SampleUnitType
    {
        KmPerHour,
    }

    public class SampleTypeInfo
    {
        public SampleType Type { get; set; }

        public SampleUnitType Unit { get; set; }
    }

    public class Sample
    {
        public DataSource Origin { get; set; }

        public DateTime SampleTime { get; set; }

        public SampleTypeInfo Type { get; set; }

        public double Accuracy { get; set; }

        public int Period { get; set; }

        public double Value { get; set; }
    }

    public enum DataSourceType
    {
        Transform,
    }

    public class DataSource
    {
        public string Owner { get; set; }

        public DataSourceType Type { get; set; }
    }
}

namespace Braroro.Elvovia.TC.Libs.DataModels.Topology
{
    public class ArcExternalKey
    {
        public ArcExternalKey(string id, string systemUid)
        {
            Id = id;
            SystemUid = systemUid;
        }

        public string Id { get; }

        public string SystemUid { get; }
    }
}
