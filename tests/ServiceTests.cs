/*
 * Tests MeasureService, MeasureManager and MessageManager. Data flows from tomtom_rltm rows
 * through arc mapping into JSON lines, written either to the queue file or to datalayer.jsonl.
 * xUnit builds a new instance for each test, so every test gets a fresh folder and factory with
 * recovery off. Tests change the resolved TomTomConfig in place and expect the managers from the
 * same factory to see the change. Assertions read the files written in the test folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Braroro.Elvovia.TC.Libs.DataModels;
using Braroro.Elvovia.TC.Omnia.PtvArcMapping;
using Braroro.Elvovia.TC.Omnia.TomTomRealTimeDataFeed;
using Braroro.Elvovia.TC.Omnia.TomTomRealTimeDataFeed.Config;
using Braroro.Elvovia.TC.Omnia.TomTomRealTimeDataFeed.Managers;
using Braroro.Elvovia.TC.Omnia.TomTomRealTimeDataFeed.Models;
using Braroro.Elvovia.TC.Omnia.TomTomRealTimeDataFeed.Services;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    public class ServiceTests
    {
        private readonly string folder;
        private readonly DependencyFactory factory;
        private readonly TomTomConfig config;

        public ServiceTests()
        {
            folder = Settings.Use(("TomTomRealTimeDataFeed__UseRecovery", "false"));
            factory = new DependencyFactory();
            // The cast gives access to setters that the interface may not expose.
            config = (TomTomConfig)factory.Resolve<ITomTomConfig>();
        }

        /// <summary>
        /// The queue file is named after OutputQueue, so it follows any change a test makes to that
        /// setting.
        /// </summary>
        private string Queue => Path.Combine(folder, config.OutputQueue + ".jsonl");

        /// <summary>
        /// Speed is half of Strt, so a reading with Strt 100 gets speed 50.
        /// </summary>
        private static TomTomMeasure Reading(int strt, int fsnd) => new TomTomMeasure { Strt = strt, Fsnd = fsnd, Speed = strt / 2.0, MeasureTime = DateTime.UtcNow };

        [Fact]
        public void ProgramFactoryJoinsTheServiceAndItsManagers()
        {
            // The static Instance is the program's own factory, not one built over the test
            // settings.
            Assert.IsType<MeasureService>(DependencyFactory.Instance.Resolve<IHostedService>());
            Assert.IsType<MeasureManager>(DependencyFactory.Instance.Resolve<IMeasureManager>());
            Assert.IsType<MessageManager>(DependencyFactory.Instance.Resolve<IMessageManager>());
            Assert.NotNull(DependencyFactory.Instance.Resolve<IArcMapper>());
        }

        [Fact]
        public void TickSendsTheMappedReadingsOfANewTimeOnce()
        {
            DateTime cdat = DateTime.Now.AddSeconds(-30);
            // Strt 100 maps to arc-a and 200 to arc-c. Reading 300 has no mapping and never
            // appears in the message.
            Settings.Readings((100, 10, cdat, 55.5, 0.9), (200, 20, cdat, 40, 0.8), (300, 30, cdat, 30, 0.7));
            IHostedService service = factory.Resolve<IHostedService>();

            Settings.Tick(service);
            // The second tick finds the same time again, so it must send nothing more.
            Settings.Tick(service);

            JArray message = JArray.Parse(Assert.Single(Settings.Lines(Queue)));
            Assert.Equal(new[] { "arc-a", "arc-c" }, message.Select(m => (string)m["AssociatedAsset"]));
            Assert.Equal(new[] { 55.5, 40 }, message.Select(m => (double)m["Samples"][0]["Value"]));
            Assert.Equal(new[] { 0.9, 0.8 }, message.Select(m => (double)m["Samples"][0]["Accuracy"]));
            Assert.All(message, m => Assert.Equal("TrafficFlowSpeed", (string)m["Samples"][0]["Type"]["Type"]));
        }

        [Fact]
        public void NullColumnsTakeTheirDefaultsAndABadViewNameReadsNothing()
        {
            // The second row has null time, speed and reliability.
            Settings.Readings((200, 20, DateTime.Now, 40, 0.8), (100, 10, null, null, null));

            TomTomMeasure reading = factory.Resolve<IMeasureManager>().GetTomTomMeasurements().Single(r => r.Strt == 100);

            // A null speed defaults to -5 and a null reliability to 0. A null time becomes roughly
            // the current UTC time.
            Assert.Equal((-5.0, 0.0), (reading.Speed, reading.Reliability));
            Assert.True(DateTime.UtcNow - reading.MeasureTime < TimeSpan.FromMinutes(1));

            // A new time is set so that the reading after the view change is not skipped as
            // already seen.
            Settings.Readings((200, 20, DateTime.Now.AddMinutes(1), 40, 0.8));
            // A view name holding a second statement has to give an empty list.
            config.MeasureView = "tomtom_rltm; DROP TABLE tomtom_rltm";
            Assert.Empty(factory.Resolve<IMeasureManager>().GetTomTomMeasurements());
        }

        [Fact]
        public void MessagesHoldAtMostTheMaximumAndKeepUnmappedReadingsApart()
        {
            // Readings are split into batches of two in the order given: [100, 300] and then
            // [200]. Reading 300 has no mapping, so each message ends up with one item.
            config.MaxNumOfMeasureToBeSentOnBrokerMessage = 2;

            List<MessageMapping> mappings = factory.Resolve<IMessageManager>().GetMessageMappings(
                new List<TomTomMeasure> { Reading(100, 10), Reading(300, 30), Reading(200, 20) });

            Assert.Equal(new[] { 1, 1 }, mappings.Select(m => m.MeasurementCollection.Items.Count));
            Assert.Equal(new[] { 100, 200 }, mappings.SelectMany(m => m.MeasurementsMapped).Select(r => r.Strt));
            Assert.Equal(300, Assert.Single(mappings.SelectMany(m => m.MeasurementsNotMapped)).Strt);
            Assert.Equal(60, mappings[1].MeasurementCollection.Items[0].Samples[0].Period);
        }

        [Fact]
        public void ABatchThatFailsToMapIsLeftOut()
        {
            // This path points at a lookup table that does not exist, so arc mapping fails for
            // this factory.
            Settings.Use(("FileArcMapper__PtvNetworkCarriagewayLookUpTablePath", "missing.json"));
            IMessageManager manager = new DependencyFactory().Resolve<IMessageManager>();

            Task<List<MessageMapping>> mappings = Task.Run(() => manager.GetMessageMappings(new List<TomTomMeasure> { Reading(100, 10) }));

            // The 5-second limit turns a hang into a failed assertion instead of a stuck run.
            Assert.True(mappings.Wait(5000));
            Assert.Empty(mappings.Result);
        }

        [Fact]
        public void NothingIsSentWithoutAQueueName()
        {
            // A whitespace-only name counts as missing, so SendMesurements returns false and
            // creates no file.
            config.OutputQueue = " ";
            var collection = new MeasurementCollection();
            collection.Items.Add(new Measurement());

            Assert.False(factory.Resolve<IMessageManager>().SendMesurements(collection));
            Assert.Empty(Directory.GetFiles(folder));
        }

        [Fact]
        public void BypassInsertsEachMeasurementThroughTheDataLayer()
        {
            // With bypass on, each measurement is written as its own line to datalayer.jsonl, and
            // no queue file is created.
            config.BypassDataLayerQueue = true;
            Settings.Readings((100, 10, DateTime.Now, 55.5, 0.9), (200, 20, DateTime.Now, 40, 0.8));

            Settings.Tick(factory.Resolve<IHostedService>());

            Assert.Equal(new[] { "arc-a", "arc-c" }, Settings.Lines(Path.Combine(folder, "datalayer.jsonl")).Select(l => (string)JObject.Parse(l)["AssociatedAsset"]));
            Assert.False(File.Exists(Queue));
        }
    }
}
