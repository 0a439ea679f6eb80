/*
 * Holds the "FileArcMapper" configuration settings and turns numeric external ids into arc keys
 * tied to InternalSystemUid.
 */
using Braroro.Elvovia.TC.Libs.Abstractions.Config;
using Braroro.Elvovia.TC.Libs.DataModels.Topology;

namespace Braroro.Elvovia.TC.Omnia.PtvArcMapping.Config
{
    /// <seealso cref="Braroro.Elvovia.TC.Omnia.PtvArcMapping.Config.IFileArcMapperConfig" />
    [ConfigSection("FileArcMapper")]
    public class FileArcMapperConfig : IFileArcMapperConfig
    {
        public string InternalSystemUid { get; set; }

        public string PtvNetworkCarriagewayLookUpTablePath { get; set; }

        /// <summary>
        /// Writes the id as text and pairs it with InternalSystemUid, so 42 becomes key "42".
        /// </summary>
        public ArcExternalKey ArcKey(long externalId) => new ArcExternalKey(externalId.ToString(), InternalSystemUid);
    }
}
