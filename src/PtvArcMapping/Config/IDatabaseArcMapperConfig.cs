/*
 * Declares a view name and functions that turn a string external id into an arc key, positive and
 * negative key variants, and a street string.
 */
using Braroro.Elvovia.TC.Libs.DataModels.Topology;

namespace Braroro.Elvovia.TC.Omnia.PtvArcMapping.Config
{
    public interface IDatabaseArcMapperConfig
    {
        string View { get; }

        ArcExternalKey ArcKey(string externalId);

        ArcExternalKey ArcPositiveKey(string externalId);

        ArcExternalKey ArcNegativeKey(string externalId);

        string StreetTomtom(string externalId);
    }
}
