// Stand-ins for the platform's servers: the status map (assets read from a JSON file), the message
// broker and the measurement agent (JSON lines appended to files), and the Optima data layer
// (arc matches read from a PostgreSQL view). Paths come from the settings.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using Braroro.Elvovia.Libs.DependencyInjection;
using Braroro.Elvovia.TC.Libs.Abstractions.Logging;
using Braroro.Elvovia.TC.Libs.DataAccess.PostgreSQL;
using Braroro.Elvovia.TC.Libs.DataLayer.Optima.TomTom;
using Braroro.Elvovia.TC.Libs.DataLayer.Optima.Topology;
using Braroro.Elvovia.TC.Libs.DataModels;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Braroro.Elvovia.TC.Libs.StatusMap
{
    public interface IStatusMap
    {
        IAssetStore Asset { get; }
    }

    public interface IAssetStore
    {
        Asset[] GetAll(AssetType type);
    }

    /// <summary>
    /// Reads the assets of StatusMap:AssetsFile on every call, as a server would answer.
    /// </summary>
    public class FileStatusMap : IStatusMap, IAssetStore
    {
        private readonly string file;

        public FileStatusMap(IConfiguration configuration) => file = configuration["StatusMap:AssetsFile"];

        public IAssetStore Asset => this;

        public Asset[] GetAll(AssetType type) =>
            JsonConvert.DeserializeObject<List<Asset>>(File.ReadAllText(file)).Where(a => a.Type == type).ToArray();
    }
}

namespace Braroro.Elvovia.TC.Libs.Messaging
{
    public interface IMessageBroker
    {
        bool Send(string queue, object message);
    }

    /// <summary>
    /// Appends each message as one JSON line to MessageBroker:Folder/&lt;queue&gt;.jsonl.
    /// </summary>
    public class FileMessageBroker : IMessageBroker
    {
        private readonly string folder;

        public FileMessageBroker(IConfiguration configuration) => folder = configuration["MessageBroker:Folder"];

        public bool Send(string queue, object message)
        {
            try
            {
                JsonLines.Append(Path.Combine(folder, queue + ".jsonl"), message);
                return true;
            }
            catch (Exception e)
            {
                Logger.Warn($"Error on send to queue {queue}", e);
                return false;
            }
        }
    }

    internal static class JsonLines
    {
        private static readonly object lockObj = new object();

        public static void Append(string path, object value)
        {
            lock (lockObj)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
                File.AppendAllText(path, JsonConvert.SerializeObject(value, new StringEnumConverter()) + Environment.NewLine);
            }
        }
    }
}

namespace Braroro.Elvovia.TC.Libs.DataLayer.Measuring
{
    public interface IMeasurementAgent
    {
        void Insert(Measurement measurement);
    }

    /// <summary>
    /// Appends each measurement as one JSON line to MeasurementAgent:File.
    /// </summary>
    public class FileMeasurementAgent : IMeasurementAgent
    {
        private readonly string file;

        public FileMeasurementAgent(IConfiguration configuration) => file = configuration["MeasurementAgent:File"];

        public void Insert(Measurement measurement) => Messaging.JsonLines.Append(file, measurement);
    }
}

namespace Braroro.Elvovia.TC.Libs.DataLayer.Optima
{
    public static class DataLayerOptimaExtensions
    {
        public static IDependencyFactory UseDataLayerOptima(this IDependencyFactory factory)
        {
            factory.RegisterTypeAsSingleton<IArcMatchProvider, ArcMatchProvider>();
            return factory;
        }
    }
}

namespace Braroro.Elvovia.TC.Libs.DataLayer.Optima.TomTom
{
    public class TomTomArcDto
    {
        public int Street { get; set; }

        public int FromNode { get; set; }

        public string StreetTomtom { get; set; }

        public string FromNodeTomtom { get; set; }
    }
}

namespace Braroro.Elvovia.TC.Libs.DataLayer.Optima.Topology
{
    public interface IArcMatchProvider
    {
        List<TomTomArcDto> Select(string view);
    }

    /// <summary>
    /// Reads the rows of the view (columns street, fromnode, streettomtom, fromnodetomtom).
    /// </summary>
    public class ArcMatchProvider : IArcMatchProvider
    {
        private readonly IPostgreSqlLink link;

        public ArcMatchProvider(IPostgreSqlLink link) => this.link = link;

        public List<TomTomArcDto> Select(string view)
        {
            string name = string.Join(".", view.Split('.').Select(part => "\"" + part.Replace("\"", "\"\"") + "\""));
            return link.ExecuteQuery($"SELECT street, fromnode, streettomtom, fromnodetomtom FROM {name}").AsEnumerable()
                .Select(row => new TomTomArcDto
                {
                    Street = Convert.ToInt32(row["street"]),
                    FromNode = Convert.ToInt32(row["fromnode"]),
                    StreetTomtom = row["streettomtom"].ToString(),
                    FromNodeTomtom = row["fromnodetomtom"].ToString(),
                })
                .ToList();
        }
    }
}
