/*
 * Maps between PTV street and first-node pairs and status-map traffic arcs, using TomTom street
 * ids as the link between them. The constructor reads the match rows once from the configured view
 * and builds two tables. The first is a one-to-many lookup from a PTV pair to TomTom pairs. The
 * second is a one-to-one dictionary from a TomTom pair back to a PTV pair. Status-map arcs are
 * read on demand and cached for six hours, keyed by their ExternalId. That ExternalId is a TomTom
 * id with one extra leading character.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Caching.Memory;
using Braroro.Elvovia.TC.Libs.Abstractions.Logging;
using Braroro.Elvovia.TC.Libs.DataLayer.Optima.Topology;
using Braroro.Elvovia.TC.Libs.DataLayer.Optima.TomTom;
using Braroro.Elvovia.TC.Libs.DataModels;
using Braroro.Elvovia.TC.Libs.StatusMap;
using static System.Collections.Generic.CollectionExtensions;


namespace Braroro.Elvovia.TC.Omnia.PtvArcMapping
{
    class DatabaseArcMapper : IArcMapper
    {
        private readonly object lockObj = new object();
        private readonly IStatusMap statusMap;
        private readonly Config.IDatabaseArcMapperConfig config;
        private readonly MemoryCache memoryCache;
        private readonly IArcMatchProvider matchProvider;

        /// <summary>
        /// Several match rows may share a PTV pair, so each key can yield many TomTom pairs.
        /// </summary>
        private ILookup<(int ptvStreetId, int ptvStreetFirstNode), (string tomtomStreetId, string tomtomStreetFirstNode)> PtvToTomTomAssets { get; set; }
        /// <summary>
        /// Reverse table, used by GetExternalArc; each TomTom pair must occur only once.
        /// </summary>
        private Dictionary<(string tomtomStreetId, string tomtomStreetFirstNode), (int ptvStreetId, int ptvStreetFirstNode)> TomTomToPtvAssets { get; set; }


        public DatabaseArcMapper(
            IArcMatchProvider matchProvider,
            IStatusMap statusMap,
            Config.IDatabaseArcMapperConfig config
            )
        {
            this.matchProvider = matchProvider ?? throw new ArgumentNullException(nameof(matchProvider));
            this.statusMap = statusMap ?? throw new ArgumentNullException(nameof(statusMap));
            this.config = config ?? throw new ArgumentNullException(nameof(config));

            memoryCache = new MemoryCache(new MemoryCacheOptions());
            List<TomTomArcDto> allArcs = LoadMatches();

            PtvToTomTomAssets = allArcs.ToLookup(a => (ptvStreetId: a.Street, ptvStreetFirstNode: a.FromNode), a => (tomtomStreetId: a.StreetTomtom, tomtomStreetFirstNode: a.FromNodeTomtom));
            // ToDictionary throws ArgumentException if two rows share a TomTom street and first
            // node, so duplicate matches stop construction.
            TomTomToPtvAssets = allArcs.ToDictionary(a => (tomtomStreetId: a.StreetTomtom, tomtomStreetFirstNode: a.FromNodeTomtom),a => (ptvStreetId: a.Street, ptvStreetFirstNode: a.FromNode));
         }

        /// <summary>
        /// Returns the PTV arc mapped to the given external arc id.
        /// </summary>
        /// <param name="externalArcId"></param>
        /// <returns></returns>
        public ArcPtv GetExternalArc(string externalArcId)
        {
            // The cache is keyed by the full ExternalId, including its leading prefix character.
            Asset qmicArc = GetArcs().GetValueOrDefault(externalArcId);

            if (qmicArc == null)
            {
                return null;
            }

            string nodeVendorFrom = qmicArc.GetParameterValue<string>("NodeVendorFrom");
            if (string.IsNullOrWhiteSpace(nodeVendorFrom))
            {
                return null;
            }

            // Drops the first character to get the TomTom id; for example, "112345" becomes
            // "12345". Ids are never empty here because blank ids are filtered out when the cache
            // is built.
            string tomtomArcId = qmicArc.ExternalId.Substring(1, qmicArc.ExternalId.Length - 1);

            // A match needs both the TomTom id and the arc's NodeVendorFrom, so the same street
            // with a different start node maps to nothing.
            if (TomTomToPtvAssets.ContainsKey((tomtomArcId, nodeVendorFrom)) == false)
            {
                return null;
            }

            var ptvArc = TomTomToPtvAssets[(tomtomArcId, nodeVendorFrom)];

            // Only PtvId and FromNode are filled; ExternalId and Refe keep their default value of
            // zero.
            return new ArcPtv
            {
                PtvId = ptvArc.ptvStreetId,
                FromNode = ptvArc.ptvStreetFirstNode
            };
        }

        private Dictionary<string, Asset> GetArcs()
        {
            // The entry expires six hours after it is set, and the next call after that rebuilds
            // it from the status map.
            if (!memoryCache.TryGetValue("arcs", out Dictionary<string, Asset> arcs))
            {
                // ToDictionary throws if two arcs share an ExternalId.
                arcs = statusMap.Asset.GetAll(AssetType.RoadTrafficArc).Where(a => !string.IsNullOrWhiteSpace(a?.ExternalId)).ToDictionary(a => a.ExternalId);
                memoryCache.Set("arcs", arcs, TimeSpan.FromHours(6));
                Logger.Info("Arcs cache updated");
            }
            return arcs;
        }

        public IReadOnlyList<Asset> GetInternalArc(long ptvStreetId, long ptvStreetFirstNodeId)
        {
            List<Asset> arcs = new List<Asset>();

            try
            {
                // The lookup keys are ints, so the long arguments are narrowed to int before the
                // search. An unmapped pair returns a shared empty array instead of a new list.
                if (!PtvToTomTomAssets.Contains((ptvStreetId: (int)ptvStreetId, ptvStreetFirstNode: (int)ptvStreetFirstNodeId)))
                {
                    return Array.Empty<Asset>();
                }

                foreach (var c in PtvToTomTomAssets[(ptvStreetId: (int)ptvStreetId, ptvStreetFirstNode: (int)ptvStreetFirstNodeId)])
                {
                    string tomtomArcId = c.tomtomStreetId;
                    string tomtomNodeId = c.tomtomStreetFirstNode;

                    var arcsByExternalId = GetArcs();
                    // Tries the "1"-prefixed arc first and falls back to the "2"-prefixed one. For
                    // example, TomTom id "500" with node "N" checks "1500", then "2500", and keeps
                    // whichever arc has NodeVendorFrom equal to "N".
                    Asset arc = arcsByExternalId.GetValueOrDefault($"1{tomtomArcId}");

                    if (arc?.GetParameter("NodeVendorFrom")?.ToString() == tomtomNodeId)
                    {
                        arcs.Add(arc);
                    }
                    else
                    {
                        Asset otherArc = arcsByExternalId.GetValueOrDefault($"2{tomtomArcId}");

                        if (otherArc?.GetParameter("NodeVendorFrom")?.ToString() == tomtomNodeId)
                        {
                            arcs.Add(otherArc);
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                // The error is logged and the method returns whatever arcs were collected before
                // the failure, so callers get a list rather than an exception.
                Logger.Error($"Error mapping arc ptvStreetId {ptvStreetId} ptvStreetFirstNodeId {ptvStreetFirstNodeId}", exception);
            }

            return arcs;
        }

        /// <summary>
        /// Loads arc matches from database
        /// </summary>
        /// <returns></returns>
        private List<TomTomArcDto> LoadMatches()
        {
            lock (lockObj)
            {

                // Reads the match rows from the view named in the configuration.
                var matches = matchProvider.Select(config.View);
                Logger.Info($"Load {matches.Count} arc matches");

                return matches;
            }
        }
    }

}
