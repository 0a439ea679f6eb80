using Braroro.Elvovia.TC.Libs.DataAccess.PostgreSQL;

namespace Braroro.Elvovia.TC.Omnia.TomTomRealTimeDataFeedAdapter.CustomDatabase
{
    /// <summary>
    /// Represents a custom database structure.
    /// </summary>
    public interface IMeasurementDatabase
    {
        /// <summary>
        /// Represents a database access.
        /// </summary>
        IPostgreSqlLink Database { get; set; }
    }
}
