/*
 * Shows a whole taxonomy hierarchy from a TaxonomyDatabase as a tree, with each TreeNode's Tag
 * holding its TaxonomyNode. Siblings are sorted by display name in the current GUI language,
 * ignoring case. Assigning the database rebuilds the tree eagerly and raises
 * SelectedTaxonomyNodeChanged. Selection is exposed as a TaxonomyNode only for nodes the database
 * reports as genus or species; other nodes report null. Owner-drawn text keeps the selection
 * highlighted while the tree is unfocused.
 */
using Zennorio.Taxonomy2;
using Zennorio.WinForms.Utils;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace Zennorio.Taxonomy2.WinForms {
    public class Taxonomy2TreeView : TreeView {
        // ReSharper disable once InconsistentNaming
        private readonly TreeNodeTextComparer treeNodeTextComparer;
        // ReSharper disable once InconsistentNaming
        private TaxonomyDatabase _database;

        /// <summary>
        /// Initializes a new instance of the <see cref="Taxonomy2TreeView"/> class.
        /// </summary>
        public Taxonomy2TreeView() {
            // The comparer is created before any content is built, because
            // UpdateContent_CallFromUI sorts roots and children with it.
            treeNodeTextComparer = new TreeNodeTextComparer(this);
            SetSelectionColorAlwaysBlue();
        }
        
        protected override void Dispose(Boolean disposing) {
            base.Dispose(disposing);

            // Dropping the subscribers after disposal stops the event from holding listeners alive
            // through this control.
            SelectedTaxonomyNodeChanged = null;
        }

        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public TaxonomyDatabase Database_CallFromUI {
            get => _database;
            set {
                // Reassigning the same database skips the rebuild; assigning null clears the tree.
                if( _database == value ) {
                    return;
                }
                _database = value;
                UpdateContent_CallFromUI();
            }
        }

        [Browsable( false )]
        [DesignerSerializationVisibility( DesignerSerializationVisibility.Hidden )]
#pragma warning disable CA1062 // Validate arguments of public methods
        public TaxonomyNode SelectedTaxonomyNode_CallFromUI {
            get {
                TaxonomyDatabase db = Database_CallFromUI;
                TaxonomyNode node = ToTaxonomyNode(SelectedNode);
                if( db == null || node == null ) {
                    return null;
                }
                // A selected node above genus level reads as null, so callers only ever get genus
                // or species nodes.
                bool isSpecies = db.IsGenusOrSpecies(node);
                if( !isSpecies ) {
                    return null;
                }
                return node;
            }
            set {
                if( value == null ) {
                    SelectedNode = null;
                    return;
                }

                if( Database_CallFromUI == null ) {
                    throw new InvalidOperationException("Database must be specified first!");
                }
                // The getter returns null for non-species nodes, so this reference check only
                // short-circuits when a genus or species is already selected.
                if( value == SelectedTaxonomyNode_CallFromUI ) {
                    return;
                }
                // FindTreeNode_CallFromUI throws ArgumentException for a node that is not in the
                // tree, so this setter throws rather than leaving the selection unchanged.
                TreeNode winformsNode = FindTreeNode_CallFromUI(Database_CallFromUI, value);
                SelectedNode = winformsNode;
            }
#pragma warning restore CA1062 // Validate arguments of public methods
        }

        private static String GetTreeNodeText(TaxonomyNode node, CultureInfo currentLanguage) {
            if( node == null ) {
                throw new ArgumentNullException(nameof(node));
            }
            return node.GetDisplayName( currentLanguage );
        }

        private static TaxonomyNode ToTaxonomyNode(TreeNode winformsNode)
            => (TaxonomyNode)winformsNode?.Tag;

        [SuppressMessage( "Performance", "HAA0502:Explicit new reference type allocation", Justification = "TreeNode ctor" )]
        private static TreeNode CreateTreeNode(TaxonomyDatabase db, TaxonomyNode node, CultureInfo currentLanguage, IComparer < TaxonomyNode > nodeComparer) {
            TreeNode winformsNode = new TreeNode( GetTreeNodeText( node, currentLanguage ) ) { Tag = node };
            IEnumerable < TaxonomyNode > children = db.GetChildren(node);
            IEnumerable < TaxonomyNode > sortedChildren = children.OrderBy( e => e, nodeComparer );
            foreach( TaxonomyNode child in sortedChildren ) {
                winformsNode.Nodes.Add(CreateTreeNode(db, child, currentLanguage, nodeComparer));
            }
            return winformsNode;
        }

#pragma warning disable CA1062 // Validate arguments of public methods

        private void UpdateContent_CallFromUI() {
            SuspendLayout();
            try {
                TaxonomyDatabase db = Database_CallFromUI;
                // The language is read once for all node texts, while the comparer reads it again
                // on every comparison.
                CultureInfo currentLanguage = WinFormsUtils.Translations.CurrentAssemblyLanguage;
                Nodes.Clear();
                if( db != null ) {
                    foreach( TaxonomyNode root in db.GetRoots().OrderBy( e => e, treeNodeTextComparer ) ) {
                        this.Nodes.Add(CreateTreeNode(db, root, currentLanguage, treeNodeTextComparer));
                    }
                }
                // Listeners are notified after the old nodes are replaced, so they re-read the
                // selection of the new tree.
                RaiseSelectionChanged( SelectedTaxonomyNode_CallFromUI );
            }
            finally {
                ResumeLayout();
            }
        }

        [SuppressMessage( "Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "ISSUE" )]
        private TreeNode FindTreeNode_CallFromUI(TaxonomyDatabase db, TaxonomyNode taxNode) {
            if( db == null ) {
                throw new ArgumentNullException(nameof(db));
            }
            if( taxNode == null ) {
                throw new ArgumentNullException(nameof(taxNode));
            }
            TreeNode result;
            if( taxNode.IsRoot ) {
                result = Nodes.Cast < TreeNode >().FirstOrDefault( winformsNode => ToTaxonomyNode(winformsNode)?.Id==taxNode.Id );
            }
            else {
                TaxonomyNode parent = db.GetParent(taxNode);
                TreeNode parentWinformsNode = FindTreeNode_CallFromUI(db, parent);
                result = parentWinformsNode.Nodes.Cast < TreeNode >().FirstOrDefault( winformsNode => ToTaxonomyNode(winformsNode)?.Id==taxNode.Id );
            }
            return result ?? throw new ArgumentException( FormattableString.Invariant( $"Unable to find {nameof( TaxonomyNode )}! ({nameof( TaxonomyNode.Id )}=={taxNode.Id}, {nameof( TaxonomyNode.FirstLatin )}==\"{taxNode.FirstLatin}\")" ) );
        }

        public event Action < TaxonomyNode > SelectedTaxonomyNodeChanged;


        protected override void OnAfterSelect(TreeViewEventArgs e) {
            base.OnAfterSelect( e );

            // With no database the raw node is passed on; with a database, anything that is not a
            // genus or species is turned into null.
            TaxonomyNode node = ToTaxonomyNode(e.Node);
            var db = Database_CallFromUI;
            if( db != null ) {
                TaxonomyNode selection = ToTaxonomyNode(e.Node);
                bool isSpecies = db.IsGenusOrSpecies(selection);

                if( !isSpecies ) {
                    node = null;
                }
            }

            RaiseSelectionChanged( node );
        }

        private void RaiseSelectionChanged(TaxonomyNode selection) {
            SelectedTaxonomyNodeChanged?.Invoke(selection);
        }

        private void SetSelectionColorAlwaysBlue() {
            // OwnerDrawText, together with HideSelection false, lets OnDrawNode paint the
            // selection while the control has no focus.
            DrawMode = TreeViewDrawMode.OwnerDrawText;
            HideSelection = false;
        }

        protected override void OnDrawNode(DrawTreeNodeEventArgs e) {
            if( e?.Node == null ) {
                return;
            }
            bool nodeSelected = (e.State & TreeNodeStates.Selected) == TreeNodeStates.Selected;
            bool treeViewHasNoFocus = !e.Node.TreeView.Focused;

            // A selected node in an unfocused tree is painted with the system highlight, as if
            // focused; every other case uses default drawing.
            if( nodeSelected && treeViewHasNoFocus ) {
                Font font = e.Node.NodeFont ?? e.Node.TreeView.Font;
                e.Graphics.FillRectangle( SystemBrushes.Highlight, e.Bounds );
                TextRenderer.DrawText( e.Graphics, e.Node.Text, font, e.Bounds, SystemColors.HighlightText );
            }
            else {
                e.DrawDefault = true;
            }
        }

#pragma warning restore CA1062 // Validate arguments of public methods

        /// <summary>
        /// Compares nodes by their display text in the current GUI language using
        /// InvariantCultureIgnoreCase; for example, "abies" sorts before "Acer". Null nodes throw
        /// ArgumentNullException through GetTreeNodeText.
        /// </summary>
        private class TreeNodeTextComparer : IComparer<TaxonomyNode> {
            private readonly Taxonomy2TreeView treeView;


            internal TreeNodeTextComparer(Taxonomy2TreeView tv) {
                treeView = tv ?? throw new ArgumentNullException(nameof(tv));
            }


            public int Compare(TaxonomyNode x, TaxonomyNode y) {
                CultureInfo currentCulture = WinFormsUtils.Translations.CurrentAssemblyLanguage;
                string xText = GetTreeNodeText(x, currentCulture);
                string yText = GetTreeNodeText(y, currentCulture);
                // ReSharper disable once StringCompareToIsCultureSpecific
                int compare = StringComparer.InvariantCultureIgnoreCase.Compare(xText,yText);
                return compare;
            }
        }
    }
}
