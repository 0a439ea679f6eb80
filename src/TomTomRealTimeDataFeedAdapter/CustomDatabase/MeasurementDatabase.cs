/*
 * Builds a PostgreSQL link once, in the constructor, from the measurement database settings in the
 * config and the crypter. It then sets the database name from the config. The link is exposed
 * through a settable property, and DependencyFactory registers this class with the resolved config
 * and crypter.
 */
namespace Braroro.Elvovia.TC.Omnia.TomTomRealTimeDataFeedAdapter.CustomDatabase
{
    using Braroro.Elvovia.TC.Libs.Abstractions.Util;
    using Braroro.Elvovia.TC.Libs.DataAccess;
    using Braroro.Elvovia.TC.Libs.DataAccess.PostgreSQL;
    using Braroro.Elvovia.TC.Omnia.TomTomRealTimeDataFeed.Config;

    public class MeasurementDatabase : IMeasurementDatabase
    {
        public IPostgreSqlLink Database { get; set; }

        public MeasurementDatabase(ITomTomConfig config, ICrypter crypter)
        {
            Database = new DatabaseLink(crypter, config.MeasuramentDatabaseConfig)
            {
                Database = config.MeasuramentDatabaseName,
            };
        }
    }
}
