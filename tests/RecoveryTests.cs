/*
 * Tests the recovery store, which Settings.Use points at a SQLite file in each test's own folder.
 * Each test refills tomtom_rltm through Settings.Readings and sets environment variables through
 * Settings.Use before building a DependencyFactory, because the factory reads both when it is
 * made. Settings.Tick runs one timer pass of the hosted service, and Stored reads back what the
 * repository kept.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Braroro.Elvovia.TC.Libs.Abstractions.DataPersistence;
using Braroro.Elvovia.TC.Omnia.TomTomRealTimeDataFeed;
using Braroro.Elvovia.TC.Omnia.TomTomRealTimeDataFeed.Config;
using Braroro.Elvovia.TC.Omnia.TomTomRealTimeDataFeed.Managers;
using Braroro.Elvovia.TC.Omnia.TomTomRealTimeDataFeed.Models;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    public class RecoveryTests
    {
        /// <summary>
        /// Sorts by Strt so that tests can compare against a fixed tuple array whatever order the
        /// repository returns.
        /// </summary>
        private static (int strt, bool isSent)[] Stored(DependencyFactory factory) =>
            factory.Resolve<IRepository<TomTomMeasure>>().GetAll(m => true).Select(m => (m.Strt, m.IsSent)).OrderBy(m => m.Strt).ToArray();

        [Fact]
        public void UnsentReadingsAreStoredThenResentAfterARestart()
        {
            DateTime cdat = DateTime.Now.AddSeconds(-30);
            Settings.Readings((100, 10, cdat, 55.5, 0.9), (200, 20, cdat, 40, 0.8), (300, 30, cdat, 30, 0.7));
            // With an empty queue name no message can go out, so the first tick has to keep all
            // three readings unsent.
            string folder = Settings.Use(("TomTomRealTimeDataFeed__UseRecovery", "true"), ("TomTomRealTimeDataFeed__OutputQueue", ""));
            var first = new DependencyFactory();

            Settings.Tick(first.Resolve<IHostedService>());

            Assert.Equal(new[] { (100, false), (200, false), (300, false) }, Stored(first));
            Assert.Empty(Directory.GetFiles(folder, "*.jsonl"));

            // This sets the variable directly instead of calling Settings.Use, which would make a
            // new folder and a new SQLite file. The restarted factory must open the same store.
            Environment.SetEnvironmentVariable("TomTomRealTimeDataFeed__OutputQueue", "measurements");
            var restarted = new DependencyFactory();
            Settings.Tick(restarted.Resolve<IHostedService>());

            // The single line holds all resent readings as one JSON array.
            JArray message = JArray.Parse(Assert.Single(Settings.Lines(Path.Combine(folder, "measurements.jsonl"))));
            Assert.Equal(new[] { 55.5, 40 }, message.Select(m => (double)m["Samples"][0]["Value"]));
            // Reading 300 is the one that ServiceTests shows the mapping leaves unmapped, so it
            // stays unsent after the resend.
            Assert.Equal(new[] { (100, true), (200, true), (300, false) }, Stored(restarted));
        }

        [Fact]
        public void ReadingsAlreadyStoredForTheSameTimeAreSkipped()
        {
            DateTime cdat = DateTime.Today;
            Settings.Readings((100, 10, cdat, 55.5, 0.9), (200, 20, cdat, 40, 0.8));
            Settings.Use(("TomTomRealTimeDataFeed__UseRecovery", "true"));
            // The manager is resolved without a tick, so only the record saved below is in the
            // store.
            IMeasureManager manager = new DependencyFactory().Resolve<IMeasureManager>();
            // The time is converted to UTC so that it matches the time read back for the row with
            // Strt 100.
            var stored = new TomTomMeasure { Strt = 100, Fsnd = 10, Speed = 55.5, Reliability = 0.9, MeasureTime = cdat.ToUniversalTime() };
            manager.SaveMeasurement(new List<TomTomMeasure> { stored }, false).Wait();

            // Only 200 comes back because 100 already has a stored record at the same time.
            Assert.Equal(200, Assert.Single(manager.GetTomTomMeasurements()).Strt);
        }

        [Fact]
        public void RecordsPastTheirWindowAreDeletedOnATick()
        {
            // Empties the view so the tick adds no new readings and only deletes.
            Settings.Readings();
            Settings.Use(
                ("TomTomRealTimeDataFeed__UseRecovery", "true"),
                ("TomTomRealTimeDataFeed__OutputQueue", ""),
                ("TomTomRealTimeDataFeed__MaxMinutesToKeepMeasurementsSent", "5"),
                ("TomTomRealTimeDataFeed__MaxMinutesToKeepMeasurementsNotSent", "30"));
            var factory = new DependencyFactory();
            // Sent records are kept 10 minutes at least, unsent ones 30 here.
            var records = new[] { (1, true, 15), (2, true, 5), (3, false, 40), (4, false, 15) }
                .Select(r => new TomTomMeasure { Strt = 300 + r.Item1, Fsnd = 30, IsSent = r.Item2, MeasureTime = DateTime.Now.AddMinutes(-r.Item3) })
                .ToList();
            factory.Resolve<IMeasureManager>().SaveMeasurement(records, false).Wait();

            Settings.Tick(factory.Resolve<IHostedService>());

            // The sent record 301 at 15 minutes is gone and 302 at 5 minutes is kept. The unsent
            // record 303 at 40 minutes passes the 30-minute limit, while 304 at 15 minutes stays.
            Assert.Equal(new[] { (302, true), (304, false) }, Stored(factory));
        }
    }
}
