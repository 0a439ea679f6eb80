/*
 * Declares a lookup-table path and an arc key builder taking numeric external ids.
 */
using Braroro.Elvovia.TC.Libs.DataModels.Topology;

namespace Braroro.Elvovia.TC.Omnia.PtvArcMapping.Config
{
    public interface IFileArcMapperConfig
    {
        string PtvNetworkCarriagewayLookUpTablePath { get; }

        ArcExternalKey ArcKey(long externalId);
    }
}
