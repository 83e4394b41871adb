/*
 * Drives the WinForms taxonomy controls: the modal find dialog, the node detail view and the
 * recent species list. PickWithDialog starts a timer before ShowDialog blocks; on the UI message
 * loop the timer finds the open dialog, runs the test's actions in it and clicks OK, so the modal
 * call returns the picked node. Private child controls are reached by field name through Get. The
 * constructor sets both the interface language and the number culture to en-US, and Dispose puts
 * the saved values back after each test.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;
using Zennorio.Taxonomy2;
using Zennorio.Taxonomy2.WinForms;
using Zennorio.Translation3;

namespace Tests.TaxonomyWinForms
{
    public class TaxonomyWinFormsTests : IDisposable
    {
        readonly CultureInfo language = Translations.CurrentLanguage;
        readonly CultureInfo culture = CultureInfo.CurrentCulture;

        // The viewer sets its interface language; here it is English, numbers too.
        public TaxonomyWinFormsTests()
        {
            Translations.CurrentLanguage = CultureInfo.CurrentCulture = new CultureInfo("en-US");
        }

        public void Dispose()
        {
            Translations.CurrentLanguage = language;
            CultureInfo.CurrentCulture = culture;
        }

        static TaxonomyDatabase Db()
        {
            LatestTaxonomy.LoadEmbedded();
            return LatestTaxonomy.GetOrWaitForDB();
        }

        /// <summary>
        /// Reads a private instance field by name; a wrong name makes GetField return null and the
        /// GetValue call throw.
        /// </summary>
        static T Get<T>(object control, string field) =>
            (T)control.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(control);

        /// <summary>
        /// Opens the find dialog as the viewer does; <paramref name="user"/> works in the open
        /// dialog, then OK is clicked.
        /// </summary>
        static TaxonomyNode PickWithDialog(bool treeTab, Action<Taxonomy2FindNodeForm> user, out bool picked)
        {
            Db();
            Exception error = null;
            // A WinForms timer ticks on the UI thread, so it keeps running inside the dialog's
            // modal loop.
            var timer = new Timer { Interval = 100 };
            timer.Tick += (s, e) =>
            {
                var dialog = Application.OpenForms.OfType<Taxonomy2FindNodeForm>().FirstOrDefault();
                // The first ticks may come before the dialog is open; they just wait for the next
                // one.
                if (dialog == null) return;
                // Stopped first so the test's actions run only once.
                timer.Stop();
                // An exception is kept rather than thrown so it does not escape into the message
                // loop; it is rethrown once ShowDialog has returned.
                try { user(dialog); } catch (Exception ex) { error = ex; }
                // OK is clicked even after a failure, so the modal call always ends.
                Get<Button>(dialog, "OK_Button").PerformClick();
            };
            timer.Start();
            using (var owner = new Form())
            {
                owner.Show();
                // treeTab picks which tab the dialog opens on.
                picked = Taxonomy2FindNodeForm.ShowDialog(owner, out var node, ref treeTab, true);
                if (error != null) throw new Exception("in the dialog", error);
                return node;
            }
        }

        [Fact]
        public void SearchesByNameAndPicks()
        {
            int[] listed = null;
            var node = PickWithDialog(false, d =>
            {
                Get<TextBox>(d, "tbSearch_Table").Text = "sylv";
                // Items are read while the dialog is still open; each item's Tag holds its node.
                listed = Get<TaxonomyNodeTable>(d, "taxonomyNodeTable").Items.Cast<ListViewItem>().Select(i => ((TaxonomyNode)i.Tag).Id).ToArray();
            }, out bool picked);
            Assert.True(picked);
            Assert.Equal(new[] { 1010, 2010 }, listed);
            // No row was selected, yet OK returns the first listed node, 1010.
            Assert.Equal("Fagus sylvatica", node.FirstLatin);
        }

        [Fact]
        public void BrowsesTheTreeAndPicks()
        {
            var node = PickWithDialog(true, d =>
            {
                var tree = Get<Taxonomy2TreeView>(d, "taxonomyTreeView");
                // The path runs class, family, then the first child of the family, then the
                // species.
                var lime = tree.Nodes.Cast<TreeNode>().First(n => n.Text.StartsWith("Magnoliopsida"))
                    .Nodes.Cast<TreeNode>().First(n => n.Text.StartsWith("Malvaceae"))
                    .Nodes[0].Nodes.Cast<TreeNode>().First(n => n.Text.StartsWith("Tilia cordata"));
                tree.SelectedNode = lime;
                // Selecting a tree node fills the tree tab's node view at once.
                Assert.Equal("Tilia cordata", Get<TextBox>(Get<Taxonomy2NodeView>(d, "taxonomy2NodeView_Tree"), "tbName").Text);
            }, out bool picked);
            Assert.Equal(1100, node.Id);
        }

        [Fact]
        public void ShowsSpeciesDetails()
        {
            // With green density display off, the density label is expected to show 690 kg/m3 for
            // node 1000.
            var view = new Taxonomy2NodeView { ShowGreenDensity_CallFromUI = false };
            view.TaxonomyNode_CallFromUI = Db().FindNode(1000);
            Assert.Equal("690 kg/m3", Get<Label>(view, "DensityValue_Label").Text);
            Assert.Equal("0.25", Get<Label>(view, "DragFactorValue_Label").Text);
            Assert.Equal("3 ‰", Get<Label>(view, "ElasticLimitValue_Label").Text);
            Assert.Equal("28 MPa", Get<Label>(view, "MORValue_Label").Text);
            Assert.Equal("1400 m/s", Get<Label>(view, "RadialRefVelocityValue_Label").Text);
        }

        [Fact]
        public void NodeWithoutRadialVelocityShowsNone()
        {
            var view = new Taxonomy2NodeView();
            view.TaxonomyNode_CallFromUI = Db().FindNode(1);
            // A node without a radial velocity leaves the label empty.
            Assert.Equal("", Get<Label>(view, "RadialRefVelocityValue_Label").Text);
        }

        [Fact]
        public void RecentListOffersSpeciesPickedBefore()
        {
            var recent = new RecentTreeSpeciesList();
            var view = new Taxonomy2RecentListView { RecentTreeSpecies = recent };
            view.SelectedNode = Db().FindNode(1000);
            view.SelectedNode = Db().FindNode(2000);
            var combo = Get<ComboBox>(view, "RecentSpecies_ComboBox");
            // The species picked last is listed first, with the Latin name and then the common
            // name.
            Assert.Equal(new[] { "Picea abies (Norway spruce)", "Quercus robur (Pedunculate oak)" },
                combo.Items.Cast<Tuple<string, TaxonomyNode>>().Select(t => t.Item1));
            // Choosing an entry sets SelectedNode back to that entry's node.
            combo.SelectedIndex = 1;
            Assert.Equal(1000, view.SelectedNode.Id);
        }

        [Fact]
        public void RecentListKeepsTenSpecies()
        {
            var recent = new RecentTreeSpeciesList();
            var view = new Taxonomy2RecentListView { RecentTreeSpecies = recent };
            foreach (var node in Db().Nodes.Where(Db().IsGenusOrSpecies))
                view.SelectedNode = node;
            // After every genus and species has been picked, the list holds only MaxGuiItemsCount
            // of them.
            Assert.Equal(RecentTreeSpeciesList.MaxGuiItemsCount, recent.Count);
        }
    }
}
