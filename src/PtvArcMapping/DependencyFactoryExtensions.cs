/*
 * Registers the three arc-mapping config sections and defers the choice of IArcMapper until
 * initialization. At that point the ArcMapping setting is read and one mapper type is registered
 * as a singleton. A second initialize action sets up the Optima data layer.
 */
using System;
using Braroro.Elvovia.Libs.DependencyInjection;
using Braroro.Elvovia.TC.Libs.Abstractions.Config;
using Braroro.Elvovia.TC.Libs.DataLayer.Optima;
using Braroro.Elvovia.TC.Omnia.PtvArcMapping.Config;

namespace Braroro.Elvovia.TC.Omnia.PtvArcMapping
{
    /// <summary>
    /// Class that add services to container
    /// </summary>
    public static class DependencyFactoryExtensions
    {
        /// <summary>
        /// Add IArcMapper to dependency factory
        /// </summary>
        /// <param name="dependencyFactory"></param>
        /// <returns></returns>
        public static IDependencyFactory UsePtvArcMapping(this IDependencyFactory dependencyFactory)
        {
            dependencyFactory.RegisterConfig<IArcMappingConfig, ArcMappingConfig>();
            dependencyFactory.RegisterConfig<IDatabaseArcMapperConfig, DatabaseArcMapperConfig>();
            dependencyFactory.RegisterConfig<IFileArcMapperConfig, FileArcMapperConfig>();

            // The config is resolved inside the action, so the ArcMapper setting is read when
            // initialization runs rather than during this call.
            dependencyFactory
                .AddInitializeAction(() => dependencyFactory.RegisterTypeAsSingleton(typeof(IArcMapper), dependencyFactory.Resolve<IArcMappingConfig>().ArcMapper?.ToUpper() switch
                {
                    "DATABASE" => typeof(DatabaseArcMapper),
                    "FILE" => typeof(FileArcMapper),
                    "RANDOM"=> typeof(RandomArcMapper),
                    _ => typeof(FileArcMapper),
                }));
            
                dependencyFactory
                .AddInitializeAction(() => dependencyFactory.UseDataLayerOptima());

            return dependencyFactory;
        }

    }
}
