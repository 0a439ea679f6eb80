/*
 * Sets up the service's dependency container when it initializes. It registers the TomTom config
 * and a measurement database built from that config and the crypter. It registers a SQLite
 * repository for TomTomMeasure, the row mapper and both managers as singletons, and the PTV arc
 * mapping. Last, it registers MeasureService as the hosted service that uses them.
 */
namespace Braroro.Elvovia.TC.Omnia.TomTomRealTimeDataFeed
{
    using Braroro.Elvovia.Libs.DataPersistence.SQLite;
    using Braroro.Elvovia.Libs.DependencyInjection;
    using Braroro.Elvovia.TC.Libs.Abstractions.Config;
    using Braroro.Elvovia.TC.Libs.Abstractions.Mapping;
    using Braroro.Elvovia.TC.Libs.Abstractions.ServiceHosting;
    using Braroro.Elvovia.TC.Omnia.TomTomRealTimeDataFeed.Config;
    using Braroro.Elvovia.TC.Omnia.TomTomRealTimeDataFeed.Managers;
    using Braroro.Elvovia.TC.Omnia.TomTomRealTimeDataFeed.Mapping;
    using Braroro.Elvovia.TC.Omnia.TomTomRealTimeDataFeed.Services;
    using Braroro.Elvovia.TC.Omnia.TomTomRealTimeDataFeedAdapter.CustomDatabase;
    using Braroro.Elvovia.TC.Omnia.PtvArcMapping;

    public sealed class DependencyFactory : DependencyFactoryBase<DependencyFactory>
    {
        protected override void OnInitialize()
        {
            this.RegisterConfig<ITomTomConfig, TomTomConfig>();

            // The constructor arguments are resolved here, at registration time, so ITomTomConfig
            // must already be registered; moving this above the RegisterConfig call would leave
            // nothing to resolve.
            this.RegisterType<IMeasurementDatabase, MeasurementDatabase>(Resolve<ITomTomConfig>(), Resolve<Braroro.Elvovia.TC.Libs.Abstractions.Util.ICrypter>());

            this.UseDataPersistenceSQLite(context =>
            {
                // Guid is the key, and only the listed properties are persisted, so a new
                // TomTomMeasure property is not stored until it is added here.
                context.RegisterRepository<Models.TomTomMeasure>()
                    .AddKeys(
                        e => e.Guid)
                    .AddProperties(
                        e => e.Strt,
                        e => e.Fsnd,
                        e => e.Speed,
                        e => e.Reliability,
                        e => e.MeasureTime,
                        e => e.IsSent);
            });

            // The mapper is registered under its full type name as well as its interface.
            this.RegisterTypeAsSingleton<IMapperConfig, Mapping.Mapper>(typeof(Mapping.Mapper).FullName);
            this.RegisterTypeAsSingleton<IMeasureManager, MeasureManager>();
            this.RegisterTypeAsSingleton<IMessageManager, MessageManager>();

            this.UsePtvArcMapping();

            this.RegisterService<MeasureService>();
        }
    }
}
