/*
 * Database mapper settings, plus helpers that turn an external id into arc keys tied to
 * InternalSystemUid and pull a street id out of it.
 */
using Braroro.Elvovia.TC.Libs.Abstractions.Config;
using System;
using System.Linq;
using Braroro.Elvovia.TC.Libs.DataModels.Topology;

namespace Braroro.Elvovia.TC.Omnia.PtvArcMapping.Config
{
    [ConfigSection("DatabaseArcMapper")]
    public class DatabaseArcMapperConfig : IDatabaseArcMapperConfig 
    {
        public string View { get; set; }
        public string InternalSystemUid { get; set; }      
        public string ArcPositiveFormat { get; set; }
        public string ArcNegativeFormat { get; set; }
        public string StreetTomtomRegExp { get; set; }

        public ArcExternalKey ArcKey(string externalId) => new ArcExternalKey(externalId, InternalSystemUid);
        /// <summary>
        /// The id is placed wherever the format has {0}; for example, the format "P{0}" with the id
        /// "42" gives the key text "P42". ArcNegativeKey works the same way with its own format.
        /// </summary>
        public ArcExternalKey ArcPositiveKey(string externalId) => new ArcExternalKey(String.Format(ArcPositiveFormat, externalId), InternalSystemUid);
        public ArcExternalKey ArcNegativeKey(string externalId) => new ArcExternalKey(String.Format(ArcNegativeFormat, externalId), InternalSystemUid);

        /// <summary>
        /// Splits the id with the configured regular expression and returns the first piece that is
        /// not blank, or null when every piece is blank.
        /// </summary>
        public string StreetTomtom(string externalId) => System.Text.RegularExpressions.Regex.Split(externalId, StreetTomtomRegExp).FirstOrDefault(a => !string.IsNullOrWhiteSpace(a));
    }
}
