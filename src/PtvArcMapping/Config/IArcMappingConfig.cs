/*
 * Exposes a single read-write string setting named ArcMapper.
 */
namespace Braroro.Elvovia.TC.Omnia.PtvArcMapping.Config
{
    public interface IArcMappingConfig
    {
        string ArcMapper { get; set; }
    }
}
