/*
 * Maps between numeric status-map arc ids and PTV street and first-node pairs, using a JSON lookup
 * table file. The table is loaded lazily the first time QmicToPtv is read and is keyed by
 * ExternalId. PtvToQmic is built from it on first use. The first load points a file watcher at the
 * table file, and a change event nulls both tables so the next access reloads the file. Status-map
 * arcs are cached for six hours, keyed by their ExternalId string.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Extensions.Caching.Memory;
using Braroro.Elvovia.Libs.IO;
using Braroro.Elvovia.Libs.Serialization;
using Braroro.Elvovia.TC.Libs.Abstractions;
using Braroro.Elvovia.TC.Libs.Abstractions.Extensions;
using Braroro.Elvovia.TC.Libs.Abstractions.Logging;
using Braroro.Elvovia.TC.Libs.DataModels;
using Braroro.Elvovia.TC.Libs.StatusMap;

namespace Braroro.Elvovia.TC.Omnia.PtvArcMapping
{
    class FileArcMapper : IArcMapper
    {
        private readonly object lockObj = new object();
        private readonly IStatusMap statusMap;
        private readonly IFileSystemWatcher fileSystemWatcher;
        private readonly IJsonSerializer jsonSerializer;
        private readonly Config.IFileArcMapperConfig config;
        private readonly IFileHelper fileHelper;
        /// <summary>
        /// Derived from qmicToPtv; null means it is rebuilt on its next use.
        /// </summary>
        private Dictionary<(long ptvStreetId, long ptvStreetFirstNode), long> ptvToQmic;
        private Dictionary<long, ArcPtv> qmicToPtv;
        private DateTime lastTimeWatcherFired;
        private MemoryCache memoryCache;

        /// <summary>
        /// ToDictionary throws if two table entries share a PtvId and FromNode.
        /// </summary>
        private Dictionary<(long ptvStreetId, long ptvStreetFirstNode), long> PtvToQmic { get { lock (lockObj) return ptvToQmic ?? (ptvToQmic = QmicToPtv.ToDictionary(a => (a.Value.PtvId, a.Value.FromNode), a => a.Key)); } }
        /// <summary>
        /// LoadArcs takes the same lock again, which works because C# lock is reentrant on the same
        /// thread.
        /// </summary>
        private Dictionary<long, ArcPtv> QmicToPtv { get { lock (lockObj) return qmicToPtv ?? (qmicToPtv = LoadArcs()); } }

        public FileArcMapper(
            IStatusMap statusMap,
            IJsonSerializer jsonSerializer,
            IFileSystemWatcher fileSystemWatcher,
            IFileHelper fileHelper,
            Config.IFileArcMapperConfig config)
        {
            this.fileHelper = fileHelper ?? throw new ArgumentNullException(nameof(fileHelper));
            this.config = config ?? throw new ArgumentNullException(nameof(config));
            this.statusMap = statusMap ?? throw new ArgumentNullException(nameof(statusMap));
            this.fileSystemWatcher = fileSystemWatcher ?? throw new ArgumentNullException(nameof(fileSystemWatcher));
            this.jsonSerializer = jsonSerializer ?? throw new ArgumentNullException(nameof(jsonSerializer));

            // The handlers are attached here, but the watcher only gets its path and is enabled
            // inside LoadArcs.
            fileSystemWatcher.Changed += OnFileChanged;
            fileSystemWatcher.Deleted += OnFileDelete;

            memoryCache = new MemoryCache(new MemoryCacheOptions());
        }

        public ArcPtv GetExternalArc(string internalArcId)
        {
            // A non-numeric id throws instead of returning null.
            if (!long.TryParse(internalArcId, out long qmicId))
            {
                throw new ArgumentException("Invalid value 'internalArcId' must ve integer", nameof(internalArcId));
            }

            return QmicToPtv.GetOrDefault(qmicId);

        }

        public IReadOnlyList<Asset> GetInternalArc(long ptvStreetId, long ptvStreetFirstNodeId)
        {
            List<Asset> arcs = new List<Asset>();

            // The list always holds exactly one element. That element is null when the pair is
            // unmapped or when no status-map arc has that id; for example, mapped id 42 is looked
            // up as "42".
            arcs.Add(PtvToQmic.TryGetValue((ptvStreetId, ptvStreetFirstNodeId), out long id) ? GetArcs().GetValueOrDefault(id.ToString()) : null);

            return arcs;
        }

        private Dictionary<string, Asset> GetArcs()
        {
            if (!memoryCache.TryGetValue("arcs", out Dictionary<string, Asset> arcs))
            {
                arcs = statusMap.Asset.GetAll(AssetType.RoadTrafficArc).Where(a => !string.IsNullOrWhiteSpace(a?.ExternalId)).ToDictionary(a => a.ExternalId);
                memoryCache.Set("arcs", arcs, TimeSpan.FromHours(6));
                Logger.Info("Arcs cache updated");
            }
            return arcs;
        }

        private Dictionary<long, ArcPtv> LoadArcs()
        {
            lock (lockObj)
            {
                // A table that is already loaded is returned as it is.
                if (qmicToPtv != null)
                {
                    return qmicToPtv;
                }

                // Raising is switched off during the read and switched back on at the end, so
                // changes during the load do not clear the tables.
                fileSystemWatcher.EnableRaisingEvents = false;

                if (string.IsNullOrEmpty(config.PtvNetworkCarriagewayLookUpTablePath))
                {
                    throw new ArgumentException("Path or name not valid " + config.PtvNetworkCarriagewayLookUpTablePath, nameof(config.PtvNetworkCarriagewayLookUpTablePath));
                }

                // Entries whose ExternalId is zero or negative are dropped. Duplicate ids left
                // after that make the ToDictionary below throw.
                var arcs = jsonSerializer.DeserializeFile<IEnumerable<ArcPtv>>(config.PtvNetworkCarriagewayLookUpTablePath).Where(x => x.ExternalId > 0).ToList();

                Logger.Info($"Configuration Loaded. Get {arcs.Count} arcs");

                // The watcher is pointed at the table's directory and file name only on the first
                // load; later reloads keep that setting.
                if (string.IsNullOrEmpty(fileSystemWatcher.Path))
                {
                    fileSystemWatcher.Filter = fileHelper.GetFileName(config.PtvNetworkCarriagewayLookUpTablePath);
                    fileSystemWatcher.Path = fileHelper.GetDirectoryName(config.PtvNetworkCarriagewayLookUpTablePath);
                }
                fileSystemWatcher.EnableRaisingEvents = true;

                return arcs.ToDictionary(x => x.ExternalId);
            }
        }

        void OnFileChanged(object sender, FileSystemEventArgs e)
        {

            // The first event clears the tables; later events clear them only if more than 50 ms
            // passed since the previous one, so bursts of change events from one write are
            // collapsed.
            if (lastTimeWatcherFired == default || Clock.Now.Subtract(lastTimeWatcherFired).TotalMilliseconds > 50)
            {
                lock (lockObj)
                {
                    // Both tables are cleared so the next access rereads the file and rebuilds the
                    // reverse table from it.
                    qmicToPtv = null;
                    ptvToQmic = null;
                }
            }

            // The timestamp moves on every event, even a skipped one. With events at 0, 30 and 60
            // ms, only the first clears the tables, because each later gap is 30 ms.
            lastTimeWatcherFired = Clock.Now;
        }

        void OnFileDelete(object sender, FileSystemEventArgs e)
        {
            Logger.Warn("File deleted " + config.PtvNetworkCarriagewayLookUpTablePath);
            // The loaded tables stay in use; a file written anew raises a change event that
            // reloads them.
        }

    }

}
