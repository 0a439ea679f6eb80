/*
 * The entry point passes the DependencyFactory singleton to the chassis ServiceProgram, which runs
 * the registered services.
 */
namespace Braroro.Elvovia.TC.Omnia.TomTomRealTimeDataFeed
{
    using System.Threading.Tasks;
    using Braroro.Elvovia.TC.Libs.MicroserviceChassis;

    public class Program
    {
        public static async Task Main()
        {
            await ServiceProgram.Main(DependencyFactory.Instance);
        }
    }
}
