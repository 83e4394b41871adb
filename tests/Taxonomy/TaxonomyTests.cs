/*
 * Tests the taxonomy database built from the embedded data: lookup by id, discontinued id and
 * legacy name, culture-aware name search, child lists, saving and parsing back, derived wood
 * constants and the radial velocity flag. Every test gets the database through Db, which starts
 * the embedded load and then waits for it, so all tests share what LatestTaxonomy holds. ParseFile
 * is also fed small in-memory tables to check parent order and blank mapping lines.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using Xunit;
using Zennorio.Taxonomy2;

namespace Tests.Taxonomy
{
    public class TaxonomyTests
    {
        static readonly CultureInfo En = new CultureInfo("en-US");

        static TaxonomyDatabase Db()
        {
            LatestTaxonomy.LoadEmbedded();
            return LatestTaxonomy.GetOrWaitForDB();
        }

        [Fact]
        public void LoadsTheEmbeddedDatabase()
        {
            var db = Db();
            Assert.Contains(db.Languages, l => l.Name == "de-DE");
            Assert.Equal(3, db.MaxDepth);
            Assert.Equal(2, db.GetRoots().Length);
        }

        [Fact]
        public void FindsNodeByIdAndByDiscontinuedId()
        {
            var db = Db();
            Assert.Equal("Fagus sylvatica", db.FindNode(1010).FirstLatin);
            Assert.Equal(2000, db.FindNode(2001).Id);
            // An unknown id gives null, while an unknown legacy name below throws.
            Assert.Null(db.FindNode(424242));
        }

        [Fact]
        public void FindsNodeByLegacyName()
        {
            Assert.Equal(2010, Db().FindNodeByLegacyName("Pinus silvestris").Id);
            Assert.Throws<System.Collections.Generic.KeyNotFoundException>(() => Db().FindNodeByLegacyName("Ulmus"));
        }

        [Fact]
        public void SearchesByCommonAndLatinName()
        {
            var db = Db();
            var oaks = db.FindNodesMatching("oak", En).ToArray();
            // Ids are sorted before comparing because ranking decides the order, checked on its
            // own in the next line.
            Assert.Equal(new[] { 100, 1000, 1001 }, oaks.Select(r => r.Node.Id).OrderBy(i => i));
            Assert.Equal(100, oaks[0].Node.Id); // a front match ranks first
            var german = db.FindNodesMatching("fichte", new CultureInfo("de-DE")).ToArray();
            // Names come back in the display order of the German culture, with the shorter front
            // match first.
            Assert.Equal(new[] { "Fichte", "Gemeine Fichte" }, german.Select(r => r.GetDisplayString(new CultureInfo("de-DE"), false)));
            Assert.Equal(2000, db.FindNodesMatching("excelsa", En).Single().Node.Id);
            Assert.Empty(db.FindNodesMatching("Ginkgo", En));
        }

        [Fact]
        public void ListsChildren()
        {
            var db = Db();
            Assert.Equal(new[] { 1100, 1101 }, db.GetChildren(110).Select(n => n.Id));
            Assert.Empty(db.GetChildren(db.FindNode(2010)));
        }

        [Fact]
        public void SavesToAFileThatParsesBack()
        {
            var db = Db();
            string dir = Path.Combine(Path.GetTempPath(), "tax-" + Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, "taxonomy.csv");
            db.SaveTo(path);
            // ParseFile needs the second and third files, so empty ones are written beside the
            // saved table.
            File.WriteAllText(Path.Combine(dir, "legacy.csv"), "");
            File.WriteAllText(Path.Combine(dir, "disc.csv"), "");
            var back = TaxonomyDatabase.ParseFile(path, Path.Combine(dir, "legacy.csv"), Path.Combine(dir, "disc.csv"));
            Assert.Equal(db.Nodes.Count, back.Nodes.Count);
            Assert.Equal("Winterlinde", back.FindNode(1100).GetFirstTranslationOrNull(new CultureInfo("de-DE")));
            Assert.Equal(db.FindNode(1010).DryDensityMC12, back.FindNode(1010).DryDensityMC12);

            // A parent with a larger id than its child, and a mapping file with a blank line.
            var odd = TaxonomyDatabase.ParseFile(new StringReader("ID,Parent ID,Latin,en-US,A\n5,-1,Plantae,Plants,\n3,5,Quercus,Oaks,1\n"),
                new StringReader("Quercus robur,3\n\nQuercus sessilis,3\n"), new StringReader(""), false);
            // The child row comes before its parent row, and the blank mapping line is skipped,
            // not an error.
            Assert.Equal(3, odd.FindNodeByLegacyName("Quercus sessilis").Id);
            var text = new StringWriter();
            odd.SaveTo(text, false);
            // A save and re-parse keeps the parent link, 3 under 5.
            Assert.Equal(5, TaxonomyDatabase.ParseFile(new StringReader(text.ToString()), new StringReader(""), new StringReader(""), false).FindNode(3).ParentId);
        }

        [Fact]
        public void MissingConstantsComeFromGenusAndGreenDensityIsEstimated()
        {
            var lime = Db().FindNode(1101);
            Assert.Equal(530, lime.DryDensityMC12);              // from Tilia, the average of its species
            // Expected value: -0.19 * 420 + 180 = 100.2, so 420 * 2.002 = 840.84.
            Assert.Equal(420 * (1 + (-0.19 * 420 + 180) / 100), lime.GreenWoodDensityKgPerM3, 6);
            // For node 1000 the expected green density is a plain 560 * 1.8 = 1008.
            Assert.Equal(560 * 1.8, Db().FindNode(1000).GreenWoodDensityKgPerM3, 6);
        }

        [Fact]
        public void FlaggedNodesLoseRadialVelocity()
        {
            var db = Db();
            Assert.False(db.FindNode(10).HasRadialReferenceVelocity);
            Assert.True(db.FindNode(100).HasRadialReferenceVelocity);
            // The flag is used while loading and then removed from Constants, so it is not shown
            // as a constant.
            Assert.DoesNotContain("Use only neighboring measurements for velocity", db.FindNode(100).Constants.Keys);
        }
    }
}
