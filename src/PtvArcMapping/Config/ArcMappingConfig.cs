/*
 * Configuration section whose ArcMapper string picks which IArcMapper implementation gets
 * registered.
 */
using Braroro.Elvovia.TC.Libs.Abstractions.Config;

namespace Braroro.Elvovia.TC.Omnia.PtvArcMapping.Config
{
    [ConfigSection("ArcMapping")]
    public class ArcMappingConfig : IArcMappingConfig
    {
        public string ArcMapper { get; set; }
    }
}
