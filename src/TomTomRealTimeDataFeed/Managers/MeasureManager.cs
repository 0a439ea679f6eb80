/*
 * Reads the latest real-time TomTom rows from a database view, maps them to TomTomMeasure objects,
 * and stores, updates or deletes them through the repository. GetTomTomMeasurements works in this
 * order: it compares the view's max cdat with the last timestamp seen, waits until the row count
 * stops changing, reads all rows, maps them, and can drop rows that are already stored. The three
 * view queries all check the view name with EnsureSafeIdentifier, and any failure becomes a logged
 * warning and a null result. lastReceivedTimeStamp is the only mutable state, and it persists
 * between calls on one instance.
 */
using Braroro.Elvovia.TC.Libs.Abstractions;
using Braroro.Elvovia.TC.Libs.Abstractions.DataPersistence;
using Braroro.Elvovia.TC.Libs.Abstractions.Logging;
using Braroro.Elvovia.TC.Libs.Abstractions.Mapping;
using Braroro.Elvovia.TC.Libs.DataAccess;
using Braroro.Elvovia.TC.Libs.DataAccess.PostgreSQL;
using Braroro.Elvovia.TC.Omnia.TomTomRealTimeDataFeed.Config;
using Braroro.Elvovia.TC.Omnia.TomTomRealTimeDataFeed.Models;
using Braroro.Elvovia.TC.Omnia.TomTomRealTimeDataFeedAdapter.CustomDatabase;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;

namespace Braroro.Elvovia.TC.Omnia.TomTomRealTimeDataFeed.Managers
{
    public class MeasureManager : IMeasureManager
    {
        private readonly ITomTomConfig config;
        private readonly IMeasurementDatabase measurementDatabase;
        private readonly IRepository<TomTomMeasure> repository;
        private readonly IMapperResolver mapper;
        /// <summary>
        /// Highest cdat already handed out. It starts at DateTime.MinValue so the first non-null
        /// max date passes, and it moves forward only after a read that returned rows.
        /// </summary>
        private DateTime lastReceivedTimeStamp;

        public MeasureManager(ITomTomConfig config, IPostgreSqlLink postgreSqlLink, IRepository<TomTomMeasure> repository, IMapperResolver mapper, IMeasurementDatabase measurementDatabase)
        {
            this.config = config ?? throw new ArgumentNullException(nameof(config));
            this.repository = repository ?? throw new ArgumentNullException(nameof(repository));
            this.mapper = mapper ?? throw new ArgumentNullException(nameof(mapper));

            this.lastReceivedTimeStamp = DateTime.MinValue;
            this.measurementDatabase = measurementDatabase ?? throw new ArgumentNullException(nameof(measurementDatabase));
        }

        /// <summary>
        /// Returns an empty list when there is no newer max date, when the count never settles, or
        /// when no rows come back. In all those cases lastReceivedTimeStamp stays unchanged, so the
        /// next call tries again.
        /// </summary>
        public List<TomTomMeasure> GetTomTomMeasurements()
        {
            DataTable? data = default!;

            //retrieve last measurement timestamp
            DateTime? maxDate = this.GetMaxDate();
            // The negated comparison also covers equality: a max date equal to the last one seen
            // means nothing new.
            if (maxDate is null || !(maxDate > this.lastReceivedTimeStamp))
            {
                if (maxDate is not null)
                    Logger.Debug($"Measures discarded because lastReceivedTimeStamp {lastReceivedTimeStamp} >= maxDate {maxDate}");
                return new List<TomTomMeasure>();
            }

            //if count is not stable try to wait (slow query)
            {
                long? prevCount = default;
                int retryNum = 0, retryMaxNum = 50;
                // Polls count(*) once per second until two consecutive non-null counts match. For
                // example, 100, 120, 120 breaks on the third query after two sleeps. A failed
                // count is null and never matches, so 50 rounds end in an empty result after about
                // 50 seconds.
                while (retryNum < retryMaxNum)
                {
                    var currentCount = this.GetCount();
                    if (currentCount != null && currentCount == prevCount)
                        break;
                    ++retryNum;

                    if (prevCount != null)
                        Logger.Debug($"Loading in progress: currentCount {currentCount} prevCount {prevCount}");

                    prevCount = currentCount;
                    Thread.Sleep(1000);
                }

                if (retryNum == retryMaxNum)
                {
                    Logger.Error($"Slow loading in the view - last count {prevCount}");
                    return new List<TomTomMeasure>();
                }

                data = this.GetData();
                if (data is null || data.Rows.Count == 0)
                {
                    Logger.Debug("Realtime measurement found: 0");
                    return new List<TomTomMeasure>();
                }
            }

            // The first row's cdat stands for the whole read. If it cannot be cast to DateTime,
            // the current clock time is used instead.
            DateTime tomtomMeasureTime = this.GetTomTomMeasureTime(data.Rows[0]).ToUniversalTime();

            // With recovery on, stored measures at that time are loaded once so that rows already
            // persisted are not returned twice. With it off, the array is empty and every mapped
            // row passes.
            TomTomMeasure[] measurementsInRecovery =
                this.config.UseRecovery ? this.repository.GetAll(x => x.MeasureTime == tomtomMeasureTime) : new TomTomMeasure[0];

            List<TomTomMeasure> tomTomMeasurements = new();
            foreach (DataRow item in data.Rows)
            {

                try
                {
                    // A row that maps to null or throws is skipped on its own, and the rest of the
                    // rows still go through.
                    var measure = this.mapper.Map<TomTomMeasure>(item);
                    if (measure is null)
                        continue;

                    //uniform timezone on all TomTomMeasure
                    measure.MeasureTime = measure.MeasureTime.ToUniversalTime();

                    //look if it is already in measurementsInRecovery
                    var recoveredMeasure = measurementsInRecovery.FirstOrDefault(x => x.Strt == measure.Strt && x.Fsnd == measure.Fsnd && x.MeasureTime == measure.MeasureTime && x.Speed == measure.Speed && x.Reliability == measure.Reliability);
                    // A row counts as already stored only when all five fields match. The same
                    // time with a different speed or reliability is treated as new.
                    if (recoveredMeasure is not null)
                        continue;

                    tomTomMeasurements.Add(measure);
                }
                catch (Exception e)
                {
                    Logger.Warn("Error on mapping", e);
                }
            }
            
            // The timestamp moves to the max date read earlier, not to the first row's cdat, even
            // when every row was skipped or failed to map.
            Logger.Debug($"Realtime measurement found: {tomTomMeasurements.Count}");

            //update lastReceivedTimeStamp
            this.lastReceivedTimeStamp = maxDate.Value;
            Logger.Debug($"Updated lastReceivedTimeStamp {lastReceivedTimeStamp} now {Clock.Now}");

            return tomTomMeasurements;
        }

        /// <summary>
        /// Realtime measures are inserted in one AddRangeAsync call, so a failure there reaches the
        /// caller. Recovery measures are updated one at a time, and a failing update is logged
        /// while the rest continue.
        /// </summary>
        public async Task SaveMeasurement(List<TomTomMeasure> measurements, bool isRecovery)
        {
            if (measurements is null || !measurements.Any())
            {
                Logger.Debug($"No {(isRecovery ? "recovery" : "realtime")} measurements to save");
                return;
            }

            if (!isRecovery)
            {
                Logger.Info($"Save realtime measurements: {measurements.Count}");

                await this.repository.AddRangeAsync(measurements.ToArray());
            }
            else
            {
                Logger.Info("Update recovery measurements");

                foreach (var measurement in measurements)
                {
                    try
                    {
                        await this.repository.UpdateAsync(measurement);
                    }
                    catch (Exception e)
                    {
                        Logger.Warn("Error on update measure", e);
                    }
                }
            }
        }
        
        /// <summary>
        /// Every stored measure not yet marked as sent, whatever its age.
        /// </summary>
        public List<TomTomMeasure> GetMeasurementsToRecovery()
        {
            return this.repository.GetAll(x => !x.IsSent).ToList();
        }

        
        /// <summary>
        /// Returns an empty list instead of throwing when the repository query fails, so callers
        /// never get null.
        /// </summary>
        public List<TomTomMeasure> GetMeasurementsToDelete(DateTime dateLimit, bool isSent)
        {
            Logger.Debug($"Retrieve measurements {(isSent? "": "not")} sent older than {dateLimit}");

            try
            {
                return this.repository.GetAll(x => x.MeasureTime < dateLimit && x.IsSent == isSent).ToList();
            }
            catch (Exception e)
            {
                Logger.Warn($"Error on retrieve measurements {(isSent ? "" : "not")} sent to delete", e);
                return new List<TomTomMeasure>();
            }

        }
        
        /// <summary>
        /// All matches are removed in a single DeleteAsync call; a failure is logged and not
        /// rethrown.
        /// </summary>
        public async Task DeleteMeasurements(DateTime dateLimit, bool isSent)
        {
            var measurements = this.GetMeasurementsToDelete(dateLimit, isSent);
            Logger.Info($"Measurements to delete: {measurements.Count}");

            if (measurements is null || !measurements.Any())
                return;

            try
            {
                await this.repository.DeleteAsync(measurements);
            }
            catch (Exception e)
            {
                Logger.Warn($"Error on delete measurements older than {dateLimit}", e);
            }
        }


        private DateTime GetTomTomMeasureTime(DataRow row)
        {
            try
            {
                return (DateTime)row["cdat"];
            }
            catch (Exception e)
            {
                Logger.Warn("Error on retrieve tomtom mesure time", e);
                return Clock.Now;
            }
        }

        private DataTable? GetData()
        {
            Logger.Info("Get realtime data...");

            // With EnableTimezone, cdat is read as timestamptz; GetMaxDate applies the same cast,
            // so both values are read the same way.
            string sql = $@"
                SELECT 
                    strt, 
                    fsnd, 
                    cdat {(this.config.EnableTimezone ? "::timestamptz" : "")}, --- cast to enable timezone 
                    speed, 
                    reliability
                FROM public.{this.config.MeasureView.Trim()} tm
                ;";

            try
            {
                // The SQL text is built first but only sent once the name passes the check. A
                // rejected name throws, is caught below, and gives null.
                EnsureSafeIdentifier(this.config.MeasureView.Trim());
                return this.measurementDatabase.Database.ExecuteQuery(sql);
            }
            catch (Exception e)
            {
                Logger.Warn("Error on execute query: " + sql, e);
                return null;

            }
        }

        /// <summary>
        /// Returns max(cdat) in UTC, or null when the view is empty, the name is rejected or the
        /// query fails. The caller treats every null as no new data.
        /// </summary>
        private DateTime? GetMaxDate()
        {
            string sql = $"select max(cdat){(this.config.EnableTimezone ? "::timestamptz" : "")} as maxDate from public.{this.config.MeasureView.Trim()}";
            try
            {
                EnsureSafeIdentifier(this.config.MeasureView.Trim());
                var row = this.measurementDatabase.Database.ExecuteQuery(sql).AsEnumerable().FirstOrDefault();
                return row?.Field<DateTime?>("maxDate")?.ToUniversalTime();
            }
            catch (Exception e)
            {
                Logger.Warn("Error on execute query: " + sql, e);
                return default;
            }
        }

        private long? GetCount()
        {
            string sql = $"select count(*) as count from public.{this.config.MeasureView.Trim()}";
            try
            {
                EnsureSafeIdentifier(this.config.MeasureView.Trim());
                var row = this.measurementDatabase.Database.ExecuteQuery(sql).AsEnumerable().FirstOrDefault();
                // PostgreSQL's count(*) is bigint, hence long?; null means the query failed.
                return row?.Field<long?>("count");
            }
            catch (Exception e)
            {
                Logger.Warn("Error on execute query: " + sql, e);
                return default;
            }
        }

        /// <summary>
        /// Accepts only letters (char.IsLetterOrDigit, so Unicode letters too), digits and
        /// underscores. This rules out dots, quotes, spaces and semicolons in the view name that is
        /// put into the SQL.
        /// </summary>
        private static void EnsureSafeIdentifier(string name)
        {
            if (name.Length == 0 || !name.All(c => char.IsLetterOrDigit(c) || c == '_'))
                throw new InvalidOperationException($"Invalid view name: {name}");
        }
    }
}
