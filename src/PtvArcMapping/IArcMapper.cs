/*
 * Maps a string arc id to an ArcPtv, and a street and first node id to Asset items.
 */
using System.Collections.Generic;
using Braroro.Elvovia.TC.Libs.DataModels;

namespace Braroro.Elvovia.TC.Omnia.PtvArcMapping
{
    public interface IArcMapper
    {
        ArcPtv GetExternalArc(string externalArcId);

        IReadOnlyList<Asset> GetInternalArc(long ptvStreetId, long ptvStreetFirstNodeId);
    }
}
