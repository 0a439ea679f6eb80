using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Braroro.Elvovia.TC.Omnia.TomTomRealTimeDataFeed.Services;
using Microsoft.Extensions.Hosting;
using Npgsql;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Settings of a test's own, over the service's appsettings.json, for the factories it makes next.
    /// </summary>
    static class Settings
    {
        private static readonly List<string> keys = new();

        /// <summary>
        /// Points the queue, data layer and SQLite files at a new folder and returns the folder.
        /// </summary>
        public static string Use(params (string key, string value)[] settings)
        {
            keys.ForEach(key => Environment.SetEnvironmentVariable(key, null));
            keys.Clear();
            string folder = Directory.CreateTempSubdirectory("tomtom").FullName;
            var all = settings.Concat(new[]
            {
                ("MessageBroker__Folder", folder),
                ("MeasurementAgent__File", Path.Combine(folder, "datalayer.jsonl")),
                ("DataPersistence__SQLiteFile", Path.Combine(folder, "measures.db")),
            });
            foreach (var (key, value) in all.Where(s => !keys.Contains(s.Item1)))
            {
                Environment.SetEnvironmentVariable(key, value);
                keys.Add(key);
            }
            return folder;
        }

        public static string[] Lines(string path) => File.Exists(path) ? File.ReadAllLines(path) : Array.Empty<string>();

        /// <summary>
        /// One tick of the service's timer.
        /// </summary>
        public static void Tick(IHostedService service) =>
            typeof(MeasureService).GetMethod("OnTimerElapsed", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(service, new object[] { null });

        /// <summary>
        /// Replaces the rows of tomtom_rltm in the local PostgreSQL.
        /// </summary>
        public static void Readings(params (int strt, int fsnd, DateTime? cdat, double? speed, double? reliability)[] rows)
        {
            using var connection = new NpgsqlConnection("Host=localhost;Username=tomtom;Password=tomtom;Database=tomtom");
            connection.Open();
            new NpgsqlCommand("TRUNCATE public.tomtom_rltm", connection).ExecuteNonQuery();
            foreach (var row in rows)
            {
                using var insert = new NpgsqlCommand("INSERT INTO public.tomtom_rltm VALUES ($1, $2, $3, $4, $5)", connection);
                foreach (object value in new object[] { row.strt, row.fsnd, row.cdat, row.speed, row.reliability })
                {
                    insert.Parameters.Add(new NpgsqlParameter { Value = value ?? DBNull.Value });
                }
                insert.ExecuteNonQuery();
            }
        }
    }
}
