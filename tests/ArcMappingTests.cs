/*
 * Tests the arc mappers that UsePtvArcMapping registers. Each test builds a fresh
 * ArcMappingFactory after applying settings and resolves IArcMapper. It then compares the asset
 * Uids given for PTV street and first-node pairs, and the PTV arcs given for external ids. The
 * ArcMapping__ArcMapper setting chooses the FILE, DATABASE or Random mapper. The last test
 * rewrites a temporary copy of Data/ptv_lookup.json to check that the file mapper follows changes.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Braroro.Elvovia.Libs.DependencyInjection;
using Braroro.Elvovia.TC.Libs.StatusMap;
using Braroro.Elvovia.TC.Omnia.PtvArcMapping;
using Xunit;

namespace Tests
{
    public class ArcMappingTests
    {
        class ArcMappingFactory : DependencyFactoryBase<ArcMappingFactory>
        {
            protected override void OnInitialize() => this.UsePtvArcMapping();
        }

        /// <summary>
        /// Builds a new factory rather than using Instance, so each call gets its own registrations
        /// and no mapper carries over between tests; the mapper choice is appended after the other
        /// Section__Key pairs.
        /// </summary>
        private static IArcMapper Mapper(string arcMapper, params (string key, string value)[] settings)
        {
            Settings.Use(settings.Append(("ArcMapping__ArcMapper", arcMapper)).ToArray());
            return new ArcMappingFactory().Resolve<IArcMapper>();
        }

        /// <summary>
        /// Null entries stay null, so a result with one unmatched slot reads as { null } while an
        /// empty result stays empty.
        /// </summary>
        private static string[] Uids(IArcMapper mapper, long street, long firstNode) =>
            mapper.GetInternalArc(street, firstNode).Select(a => a?.Uid).ToArray();

        [Fact]
        public void FileMapperMapsTheLookupRowsToTheirAssets()
        {
            IArcMapper mapper = Mapper("FILE");

            Assert.Equal(new[] { "arc-a" }, Uids(mapper, 100, 10));
            Assert.Equal(new[] { "arc-c" }, Uids(mapper, 200, 20));
            // The file mapper answers an unknown pair with one null entry, whereas the database
            // mapper below gives an empty result.
            Assert.Equal(new string[] { null }, Uids(mapper, 300, 30));
            Assert.True(mapper.TryGetExternalArc("1502", out ArcPtv arc));
            Assert.Equal((200, 20), (arc.PtvId, arc.FromNode));
            Assert.False(mapper.TryGetExternalArc("1999", out _));
            // An asset Uid such as arc-a, given where an external id is expected, must throw
            // ArgumentException.
            Assert.Throws<ArgumentException>(() => mapper.GetExternalArc("arc-a"));
        }

        [Fact]
        public void DatabaseMapperTakesTheDirectionWhoseFirstNodeMatches()
        {
            IArcMapper mapper = Mapper("DATABASE");

            Assert.Equal(new[] { "arc-b" }, Uids(mapper, 100, 10));
            Assert.Equal(new[] { "arc-c" }, Uids(mapper, 200, 20));
            Assert.Empty(Uids(mapper, 300, 30));
            Assert.True(mapper.TryGetExternalArc("2501", out ArcPtv arc));
            Assert.Equal((100, 10), (arc.PtvId, arc.FromNode));
            Assert.False(mapper.TryGetExternalArc("1501", out _));
        }

        [Fact]
        public void RandomMapperKeepsTheArcOfAKnownKey()
        {
            // Built straight from the factory's status map, with no ArcMapping setting involved.
            IArcMapper mapper = new RandomArcMapper(new ArcMappingFactory().Resolve<IStatusMap>());

            string first = Uids(mapper, 100, 10).Single();
            string second = Uids(mapper, 200, 20).Single();

            Assert.NotEqual(first, second);
            // A repeated key must give back the arc chosen for it the first time.
            Assert.Equal(first, Uids(mapper, 100, 10).Single());
            string externalId = mapper.GetInternalArc(200, 20)[0].ExternalId;
            Assert.True(mapper.TryGetExternalArc(externalId, out ArcPtv arc));
            // The chosen asset's external id parses as a long and maps back to the street and
            // first node it was drawn for.
            Assert.Equal((long.Parse(externalId), 200, 20), (arc.ExternalId, arc.PtvId, arc.FromNode));
            Assert.False(mapper.TryGetExternalArc("1999", out _));
        }

        [Theory]
        [InlineData("database", "DatabaseArcMapper")]
        [InlineData("Random", "RandomArcMapper")]
        [InlineData("OTHER", "FileArcMapper")]
        [InlineData("", "FileArcMapper")]
        public void SettingChoosesTheMapperInAnyCase(string arcMapper, string type) =>
            Assert.Equal(type, Mapper(arcMapper).GetType().Name);

        [Fact]
        public void FileMapperReloadsAfterTheLookupFileChanges()
        {
            // Works on a copy in a new temporary folder, so rewriting it leaves the shared data
            // file untouched.
            string lookup = Path.Combine(Directory.CreateTempSubdirectory("lookup").FullName, "ptv.json");
            File.Copy("Data/ptv_lookup.json", lookup);
            IArcMapper mapper = Mapper("FILE", ("FileArcMapper__PtvNetworkCarriagewayLookUpTablePath", lookup));
            Assert.Equal(new[] { "arc-a" }, Uids(mapper, 100, 10));

            // The new table's only row puts id 1502, which the first test finds at (200, 20) with
            // arc-c, at (100, 10).
            File.WriteAllText(lookup, "[{ \"Id\": 1502, \"IDNO\": 100, \"FromNode\": 10, \"Refe\": 1 }]");

            // Polls for up to 5000 ms for the mapper to show the new file, instead of expecting
            // the change at once.
            Assert.True(SpinWait.SpinUntil(() => Uids(mapper, 100, 10)[0] == "arc-c", 5000));
            // (200, 20) has lost its row, so it gives a single null entry again.
            Assert.Equal(new string[] { null }, Uids(mapper, 200, 20));

            Thread.Sleep(100);
            File.Delete(lookup);
            // The file is deleted and written anew, so the reload must also follow a removed and
            // recreated file; id 2501 is the one the database test finds at (100, 10) with arc-b.
            File.WriteAllText(lookup, "[{ \"Id\": 2501, \"IDNO\": 100, \"FromNode\": 10, \"Refe\": 1 }]");

            Assert.True(SpinWait.SpinUntil(() => Uids(mapper, 100, 10)[0] == "arc-b", 5000));
        }
    }
}
