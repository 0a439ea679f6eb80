using System.Collections.Generic;
using System;
using System.Threading.Tasks;
using System.Linq;
using Unosquare.Swan;
using Braroro.Elvovia.TC.Libs.StatusMap;
using Braroro.Elvovia.TC.Libs.DataModels;

namespace Braroro.Elvovia.TC.Omnia.PtvArcMapping
{
    /// <summary>
    /// Utilized to test
    /// </summary>
    public class RandomArcMapper : IArcMapper
    {
        private readonly IStatusMap statusMap;
        private List<Asset> allArcs;
        private readonly Task loadArcs;

        private readonly Dictionary<string, Asset> pairs = new Dictionary<string, Asset>();
        private object lk = new object();

        /// <summary>
        /// Constructor
        /// </summary>
        public RandomArcMapper(IStatusMap statusMap)
        {
            this.statusMap = statusMap;

            // The list is filled in the background; GetInternalArc waits for it.
            loadArcs = Task.Run(() => allArcs = statusMap.Asset.GetAll(AssetType.RoadTrafficArc).OrderBy(a => Guid.NewGuid()).ToList());
        }

        /// <summary>
        /// Return a random arc
        /// </summary>
        /// <param name="externalArcId"></param>
        /// <returns></returns>
        public ArcPtv GetExternalArc(string externalArcId)
        {
            lock (lk)
            {
                foreach (var item in pairs)
                {
                    // Compares the upper-cased asset id with the argument as given, so the argument
                    // must already be upper case to match.
                    if (item.Value.ExternalId.ToUpper().Equals(externalArcId))
                    {
                        string[] ids = item.Key.Split("_");
                        // Keys have the form "street_firstNode", e.g. "42_7" gives street 42 and node
                        // 7.
                        long ptvId = long.Parse(ids[0]);
                        long ptvFromId = long.Parse(ids[1]);

                        return new ArcPtv
                        {
                            ExternalId = long.Parse(externalArcId),
                            FromNode = ptvFromId,
                            PtvId = ptvId
                        };
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the arc assigned to the given PTV street
        /// </summary>
        /// <param name="ptvStreetId"></param>
        /// <param name="ptvStreetFirstNodeId"></param>
        /// <returns></returns>
        public IReadOnlyList<Asset> GetInternalArc(long ptvStreetId, long ptvStreetFirstNodeId)
        {
            loadArcs.Wait();
            lock (lk)
            {
                string key = $"{ptvStreetId}_{ptvStreetFirstNodeId}";

                if (!pairs.ContainsKey(key) && !allArcs.Any())
                {
                    // Returns null, not an empty list, for a new key once all arcs are handed out.
                    return null;
                }

                // A known key always returns the same arc; a new key takes the next arc from the
                // shuffled list.
                var asset = pairs.GetOrAdd(key, key =>
                {
                    var arc = allArcs.First();

                    allArcs.Remove(arc);
                    return arc;
                });

                return new List<Asset>() { asset };
            }
        }
    }
}
