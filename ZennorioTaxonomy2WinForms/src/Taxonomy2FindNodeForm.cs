/*
 * Provides a modal dialog for picking one taxonomy node, either from a tree tab or from a list
 * tab, each with its own search box and a node detail view below a splitter. Typing in either box
 * restarts a case-insensitive search in the current GUI language, and Next or F3 steps through the
 * matches, wrapping to the first one after the last. The two tabs share one search state
 * (currSearchEnumerable and currSearch), and switching tabs copies the search text, the box colour
 * and the selection from the tab just left to the tab now shown. The static ShowDialog sets the
 * database, translations, tab and initial node before showing the form, and reports the selection
 * captured when the form closes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Text;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

using Zennorio.Translation3;

using Zennorio.WinForms.Utils;

namespace Zennorio.Taxonomy2.WinForms
{
    public partial class Taxonomy2FindNodeForm : Form
    {
        /// <summary>
        /// Background for the active search box when a non-empty search has no match;
        /// OnSelectSearchResult resets it to white.
        /// </summary>
        private static readonly Color TextBox_ErrorColor = Color.FromArgb(255, 188, 170);

        /// <summary>
        /// Result set of the last started search, kept so the enumerator can be rebuilt when it
        /// runs out and so SyncSearch can refill the table.
        /// </summary>
        private IEnumerable<TaxonomyDatabase.SearchResult> currSearchEnumerable;
        /// <summary>
        /// Position within the current results; null means the next StartOrContinueSearch call must
        /// run a new query.
        /// </summary>
        private IEnumerator<TaxonomyNode> currSearch;
        private const string Catalog = nameof(Taxonomy2FindNodeForm);

        public Taxonomy2FindNodeForm() : base()
        {
            InitializeComponent();
            var splitterPanel = splitContainer_Tree.Panel2;
            // Horizontal scrolling is turned off while AutoScroll is false and AutoScroll is then
            // turned back on, so the tree tab's detail panel can scroll vertically without a
            // horizontal bar.
            splitterPanel.AutoScroll = false;
            splitterPanel.HorizontalScroll.Enabled = false;
            splitterPanel.HorizontalScroll.Visible = false;
            splitterPanel.HorizontalScroll.Maximum = 0;
            splitterPanel.AutoScroll = true;

            {
                var taxonomy = LatestTaxonomy.GetOrWaitForDB();
                var currLang = CurrentGuiLanguage;
                // FirstOrDefault stops at the first node that has a translation in the GUI
                // language, so only its presence is tested.
                var someTaxonomyHasTranslations = taxonomy.Nodes.FirstOrDefault(n => n.GetFirstTranslationOrNull(currLang) != null);
                var anyTaxonomyHasTranslations = someTaxonomyHasTranslations != null;
                taxonomyNodeTable.ShowTranslationsColumn_CallFromUI = anyTaxonomyHasTranslations;
                taxonomy2NodeView_Table.ShowTranslations_CallFromUI = anyTaxonomyHasTranslations;
                taxonomy2NodeView_Tree.ShowTranslations_CallFromUI = anyTaxonomyHasTranslations;

                {
                    this.Width = 750;
                    // When the translations column is shown, the splitter sits higher (243 rather
                    // than 269), leaving more height for the detail view in Panel2.
                    splitContainer_Table.SplitterDistance = anyTaxonomyHasTranslations ? 243 : 269;
                    splitContainer_Tree.SplitterDistance = anyTaxonomyHasTranslations ? 243 : 269;
                }
            }
        }

        private void Taxonomy2FindNodeForm_Load(object sender, EventArgs e)
        {
            // Runs after ShowDialog has set ShowsTreeTab, so focus goes to the search box of the
            // tab that is actually shown.
            this.ActiveControl = CurrentSearchTextBox;
        }

        private void taxonomyTreeView_SelectedTaxonomyNodeChanged(TaxonomyNode node)
            => taxonomy2NodeView_Tree.TaxonomyNode_CallFromUI = node;

        private void taxonomyNodeTable_SelectedIndexChanged(object sender, EventArgs e)
            => taxonomy2NodeView_Table.TaxonomyNode_CallFromUI = taxonomyNodeTable.SelectedTaxonomyNode_CallFromUI;

        /// <summary>
        /// Any tab other than the tree tab counts as the list. Setting a different tab raises
        /// tabControl_SelectedIndexChanged, which syncs the two tabs.
        /// </summary>
        public bool ShowsTreeTab
        {
            get => tabControl.SelectedTab == tabPageTree;
            set => tabControl.SelectedTab = value ? tabPageTree : tabPageList;
        }

        private TextBox CurrentSearchTextBox
            => ShowsTreeTab ? tbSearch_Tree : tbSearch_Table;

        private Taxonomy2NodeView CurrentNodeView
            => ShowsTreeTab ? taxonomy2NodeView_Tree : taxonomy2NodeView_Table;

        private void tabControl_SelectedIndexChanged(object sender, EventArgs e)
        {
            var showsTreeTab = ShowsTreeTab;
            // The source is the tab just left. Switching to the list gives showsTreeTab false, so
            // sourceIsTree is true and the tree's text and selection are copied into the table.
            SyncSearch(sourceIsTree: !showsTreeTab);

            // Ensure 'Search Table' isn't selected when tab changes
            var currentSearchTextBox = CurrentSearchTextBox;
            currentSearchTextBox.Focus();

            // Puts the text insertion cursor at the end of the line on the search textbox

            // Dunno why the text box sometimes remains hilighted after this.
            if (!string.IsNullOrEmpty(currentSearchTextBox.Text))
            {
                // A zero-length selection at Text.Length puts the caret after the last character.
                currentSearchTextBox.Select(currentSearchTextBox.Text.Length, length: 0);
            }
        }


        /// <summary>
        /// searchStart true discards the enumerator so the text is queried again; false advances to
        /// the next match of the existing query.
        /// </summary>
        private void StartOrContinueSearch(bool searchStart)
        {
            if (searchStart)
                currSearch = null;

            // Identifies the element to be searched for
            string text = CurrentSearchTextBox.Text;

            if (string.IsNullOrEmpty(text))
            {
                // An empty box clears the selection and the detail view and restores the default
                // colour, without showing the error colour.
                OnNoSearchResults(false);
                return;
            }

            if (currSearch == null)
            {
                currSearchEnumerable = Database_CallFromUI.FindNodesMatching(text, CurrentGuiLanguage, CompareOptions.IgnoreCase);

                currSearch = currSearchEnumerable
                    .Select(searchResult => searchResult.Node)
                    .GetEnumerator();

                // On the list tab this fills the table with all results; the tree tab only changes
                // its selection.
                OnSearchStarted(currSearchEnumerable);
            }

            if (currSearch != null)
            {
                bool moveNextSuccess = true;

                // Try again with new Iterator
                if (!currSearch.MoveNext())
                {
                    // Wrap-around: after the last match a fresh enumerator starts over. With 3
                    // matches, the fourth Next selects the first again. If even the fresh
                    // enumerator yields nothing, there are no matches at all and the box turns to
                    // the error colour.
                    currSearch = currSearchEnumerable
                        .Select(searchResult => searchResult.Node)
                        .GetEnumerator();
                    OnSearchStarted(currSearchEnumerable);
                    moveNextSuccess = currSearch.MoveNext();
                }

                if (moveNextSuccess)
                {
                    OnSelectSearchResult(currSearch.Current);
                    return;
                }
            }
            OnNoSearchResults(error: true);
        }

        private void tbSearch_TextChanged(object sender, EventArgs e)
        {
            // Every keystroke restarts the search from the first match.
            StartOrContinueSearch(searchStart: true);

            if (!ShowsTreeTab)
                taxonomyNodeTable.SearchText_CallFromUI = tbSearch_Table.Text;
        }

        private void tbSearch_KeyUp(object sender, KeyEventArgs e)
        {
            // Down arrow in the tree tab's search box moves focus into the tree.
            if (e.KeyCode == Keys.Down && ShowsTreeTab)
            {
                taxonomyTreeView.Focus();
                e.Handled = true;
            }
        }

        private void SearchNext_Button_Click(object sender, EventArgs e)
        {
            StartOrContinueSearch(searchStart: false);
        }

        private void OnSearchStarted(IEnumerable<TaxonomyDatabase.SearchResult> searchResults)
        {
            if (!ShowsTreeTab)
                taxonomyNodeTable.Set_CallFromUI(searchResults, CurrentGuiLanguage);
        }


        private void OnSelectSearchResult(TaxonomyNode node)
        {
            // Goes through SelectedTaxonomyNode_CallFromUI, so the control of the visible tab
            // receives the node.
            SelectedTaxonomyNode_CallFromUI = node;
            CurrentSearchTextBox.BackColor = Color.White;
        }

        private void OnNoSearchResults(bool error)
        {
            SelectedTaxonomyNode_CallFromUI = null;
            CurrentNodeView.TaxonomyNode_CallFromUI = null;
            // Color.Empty gives the box back its default background when the search is not an
            // error.
            CurrentSearchTextBox.BackColor = error ? TextBox_ErrorColor : Color.Empty;
        }

        private void SyncSearch(bool sourceIsTree)
        {
            // Text and background colour are copied first, so the target tab shows the same search
            // state.
            if (sourceIsTree)
            {
                tbSearch_Table.Text = tbSearch_Tree.Text;
                tbSearch_Table.BackColor = tbSearch_Tree.BackColor;

                // Without a tree selection, the table is reduced to a single null item and its
                // detail view is cleared. Otherwise it gets the full result set with the tree's
                // node selected.
                if (taxonomyTreeView.SelectedTaxonomyNode_CallFromUI == null)
                {
                    taxonomyNodeTable.SetSingleItem_CallFromUI(null, CurrentGuiLanguage);
                    taxonomy2NodeView_Table.TaxonomyNode_CallFromUI = null;
                }
                else
                {
                    taxonomyNodeTable.Set_CallFromUI(currSearchEnumerable, CurrentGuiLanguage);
                    taxonomyNodeTable.SelectedTaxonomyNode_CallFromUI = taxonomyTreeView.SelectedTaxonomyNode_CallFromUI;
                }

                taxonomyNodeTable.SearchText_CallFromUI = tbSearch_Table.Text;
            }
            else
            {
                tbSearch_Tree.Text = tbSearch_Table.Text;
                tbSearch_Tree.BackColor = tbSearch_Table.BackColor;

                // From the list to the tree, only the selection is carried over.
                taxonomyTreeView.SelectedTaxonomyNode_CallFromUI = taxonomyNodeTable.SelectedTaxonomyNode_CallFromUI;
            }
        }

        /// <summary>
        /// The tree view holds the database, and searches read it from there.
        /// </summary>
        [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public TaxonomyDatabase Database_CallFromUI
        {
            get => taxonomyTreeView.Database_CallFromUI;
            set => taxonomyTreeView.Database_CallFromUI = value;
        }

        [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public TaxonomyNode SelectedTaxonomyNode_CallFromUI
        {
            // Reads from and writes to the tree or the table, depending on the visible tab.
            get => ShowsTreeTab ? taxonomyTreeView.SelectedTaxonomyNode_CallFromUI : taxonomyNodeTable.SelectedTaxonomyNode_CallFromUI;
            set
            {
                if (ShowsTreeTab)
                    taxonomyTreeView.SelectedTaxonomyNode_CallFromUI = value;
                else
                    taxonomyNodeTable.SelectedTaxonomyNode_CallFromUI = value;
            }
        }

        [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public TranslationDictionary CurrentTranslations_CallFromUI
        {
            // The tree's detail view holds the current translations. The setter does nothing when
            // the same reference is assigned again.
            get => taxonomy2NodeView_Tree.CurrentTranslations_CallFromUI;
            set
            {
                if (CurrentTranslations_CallFromUI == value)
                    return;

                SetTranslations_CallFromUI(value);
            }
        }

        [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public bool ShowGreenDensity_CallFromUI
        {
            get => taxonomy2NodeView_Table.ShowGreenDensity_CallFromUI;
            set
            {
                // Both detail views are kept in step so that switching tabs shows the same
                // setting.
                taxonomy2NodeView_Table.ShowGreenDensity_CallFromUI = value;
                taxonomy2NodeView_Tree.ShowGreenDensity_CallFromUI = value;
            }
        }

        private void Splitter_MouseEnter(object sender, EventArgs e)
        {
            ((SplitContainer)sender).BackColor = SystemColors.ControlDark;
        }

        private void Splitter_MouseLeave(object sender, EventArgs e)
        {
            ((SplitContainer)sender).BackColor = SystemColors.Control;
        }

        private void Splitter_MouseUp(object sender, MouseEventArgs e)
        {
            ((SplitContainer)sender).Panel1.Focus();
        }

        private void FindTaxonomyNodeForm_KeyDown(object sender, KeyEventArgs e)
        {
            // KeyPreview is set on the form, so F3 is seen here first. On the tree tab it steps to
            // the next match, and on the list tab it moves to the table's next item.
            if (e.KeyCode == Keys.F3)
            {
                if (ShowsTreeTab)
                {
                    StartOrContinueSearch(searchStart: false);
                }
                else
                {
                    taxonomyNodeTable.Focus();
                    taxonomyNodeTable.SelectNextItem();
                }

                e.Handled = true;
                return;
            }

            // What follows only handles Up and Down on the list tab while its search box or table
            // has focus.
            if (!(e.KeyCode == Keys.Down || e.KeyCode == Keys.Up) || ShowsTreeTab || !(tbSearch_Table.Focused || taxonomyNodeTable.Focused))
                return;

            if (e.KeyCode == Keys.Down && !ShowsTreeTab)
            {
                if (!taxonomyNodeTable.Focused)
                {
                    taxonomyNodeTable.Focus();

                    // with e.Handled = false the cursor automatically jumps to next entry from the list
                    e.Handled = true;
                }
                return;
            }

            if (e.KeyCode == Keys.Up && !ShowsTreeTab)
            {
                // Up from the first table row returns to the search box and selects its text, so
                // typing replaces it.
                if (taxonomyNodeTable.Focused && taxonomyNodeTable.IsFirstItemSelected)
                {
                    tbSearch_Table.Focus();
                    tbSearch_Table.SelectAll();
                    // Prevent removal of focus by clicking on the text box again afterwards
                    e.Handled = true;
                }
                return;
            }
        }

        private void SetTranslations_CallFromUI(TranslationDictionary translations)
        {
            taxonomy2NodeView_Tree.CurrentTranslations_CallFromUI = translations;
            taxonomy2NodeView_Table.CurrentTranslations_CallFromUI = translations;

            // With no translations, the two detail views are cleared and the control texts are
            // left unchanged.
            if (translations == null)
            {
                return;
            }

            translations.SetCatKey(this, Catalog, "FindTreeSpeciesFormTitle");
            translations.SetCatKey(tabPageList, Catalog, null);
            translations.SetCatKey(tabPageTree, Catalog, null);

            translations.SetCatKey(SpeciesBox_Tree, Catalog, "SpeciesBox");
            translations.SetCatKey(SpeciesBox_Table, Catalog, "SpeciesBox");
            translations.SetCatKey(Search_Label_Tree, Catalog, null);
            translations.SetCatKey(Search_Label_Table, Catalog, null);
            translations.SetCatKey(SearchNext_Button_Tree, Catalog, "SearchNext_Button");

            // The OK and Cancel texts come from the shared "Common" catalog rather than this
            // form's catalog.
            translations.SetCatKey(OK_Button, "Common", "OK");
            translations.SetCatKey(Cancel_Button, "Common", "Cancel");

            // The table receives its translations after the form's own keys are set.
            taxonomyNodeTable.CurrentTranslations_CallFromUI = translations;
        }

        #region Global settings

        static Taxonomy2FindNodeForm()
        {
            // Runs once before the type is first used, setting the embedded translations to the
            // thread's current culture.
            EmbeddedTranslations.SetAppLanguage(CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// Loaded from a CSV embedded in this assembly; it is created before the static constructor
        /// body runs.
        /// </summary>
        private static AssemblyTranslations EmbeddedTranslations { get; } = AssemblyTranslations.FromEmbeddedTranslations(
            typeof(Taxonomy2FindNodeForm).Assembly,
            "Zennorio.Taxonomy2.WinForms.translations.csv",
            OnLanguageChanged
        );

        /// <summary>
        /// The GUI language comes from WinFormsUtils' translations, so it can differ from the
        /// culture used in the static constructor.
        /// </summary>
        internal static CultureInfo CurrentGuiLanguage => WinFormsUtils.Translations.CurrentAssemblyLanguage;

        internal static TranslationDictionary GetCurrentTranslations(TranslationDictionary mainAppTranslations)
        {
            // Moves the module's translations to the current GUI language before they are read.
            EmbeddedTranslations.SetAppLanguage(CurrentGuiLanguage);

            var moduleTranslations = EmbeddedTranslations.CurrentAssemblyTranslations;

            // Entries from the main application win, and the module's own translations fill the
            // gaps. With no main translations, the module's are used alone.
            return mainAppTranslations?.WithFallback(moduleTranslations)
                ?? moduleTranslations;
        }

        private static void OnLanguageChanged(TranslationDictionary newTranslations)
        {
        }

        /// <summary>
        /// showTreeTab gives the starting tab and receives the tab shown at close. Returns true
        /// only when OK was chosen and a node was selected. The form is disposed on return.
        /// </summary>
        public static bool ShowDialog(
            Form owner,
            out TaxonomyNode selectedNode,
            ref bool showTreeTab,
            bool showGreenDensity,
            TaxonomyDatabase db = null,
            TranslationDictionary translations = null,
            TaxonomyNode initialNode = null
        )
        {
            using (var form = new Taxonomy2FindNodeForm())
            {
                // A null owner throws before anything else is set.
                form.Owner = owner ?? throw new ArgumentNullException(nameof(owner));
                form.Database_CallFromUI = db ?? LatestTaxonomy.GetOrWaitForDB();
                form.CurrentTranslations_CallFromUI = GetCurrentTranslations(translations);
                // The tab is set before initialNode, so the node goes to the control of that tab.
                form.ShowsTreeTab = showTreeTab;
                form.ShowGreenDensity_CallFromUI = showGreenDensity;
                form.SelectedTaxonomyNode_CallFromUI = initialNode;
                // Read when the dialog closes: Mono destroys a closed dialog's handles, and its
                // TreeView then answers no SelectedNode.
                TaxonomyNode selectionAtClose = null;
                form.FormClosed += (s, e) => selectionAtClose = form.SelectedTaxonomyNode_CallFromUI;
                var result = form.ShowDialog(owner);
                // Read after the dialog has closed, so the caller can reopen it on the same tab.
                showTreeTab = form.ShowsTreeTab;
                if (result != DialogResult.OK || selectionAtClose == null)
                {
                    selectedNode = null;
                    return false;
                }

                selectedNode = selectionAtClose;
                return true;
            }
        }
        #endregion

        private void Taxonomy2FindNodeForm_ResizeEnd(object sender, EventArgs e)
        {
            // Column auto-sizing is done only while the table is visible.
            if (!ShowsTreeTab)
                taxonomyNodeTable.AutoSizeColumnsToFillTable();
        }

        private void taxonomyNodeTable_DoubleClick(object sender, EventArgs e)
        {
            var selectedNode = taxonomyNodeTable.SelectedTaxonomyNode_CallFromUI;
            // The OK button's DialogResult is OK, so double-clicking a row accepts the dialog; an
            // empty click with no selection does nothing.
            if (selectedNode != null)
                this.OK_Button.PerformClick();
        }
    }
}
