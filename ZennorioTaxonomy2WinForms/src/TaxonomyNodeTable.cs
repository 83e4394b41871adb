using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using Zennorio.Translation3;

namespace Zennorio.Taxonomy2.WinForms
{
    /// <summary>
    /// The list tab's table of search results: the Latin names and, when shown, the names in the
    /// interface language. Each row's Tag is its TaxonomyNode. Rows are owner-drawn so the searched
    /// text is highlighted in them.
    /// </summary>
    public class TaxonomyNodeTable : ListView
    {
        private const string Catalog = nameof(TaxonomyNodeTable);
        private const TextFormatFlags CellTextFlags = TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis;
        private static readonly Color MatchColor = Color.FromArgb(255, 236, 140);

        private readonly ColumnHeader latinColumn = new ColumnHeader { Text = "Latin" };
        private readonly ColumnHeader translationColumn = new ColumnHeader { Text = "Name" };
        private bool showTranslationsColumn = true;
        private string searchText = string.Empty;
        private TranslationDictionary currentTranslations;

        public TaxonomyNodeTable()
        {
            Columns.Add(latinColumn);
            Columns.Add(translationColumn);
        }

        [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public bool ShowTranslationsColumn_CallFromUI
        {
            get => showTranslationsColumn;
            set
            {
                if (showTranslationsColumn == value)
                    return;
                showTranslationsColumn = value;
                if (value)
                    Columns.Add(translationColumn);
                else
                    Columns.Remove(translationColumn);
                AutoSizeColumnsToFillTable();
            }
        }

        /// <summary>
        /// The text typed in the search box; its occurrences in the rows are highlighted.
        /// </summary>
        [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public string SearchText_CallFromUI
        {
            get => searchText;
            set
            {
                searchText = value ?? string.Empty;
                Invalidate();
            }
        }

        [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public TranslationDictionary CurrentTranslations_CallFromUI
        {
            get => currentTranslations;
            set
            {
                currentTranslations = value;
                if (value == null)
                    return;
                latinColumn.Text = value[Catalog, "Latin_Column", true];
                translationColumn.Text = value[Catalog, "Translation_Column", true];
            }
        }

        /// <summary>
        /// Reading gives the node of the selected row, or null. A node that is not listed is shown
        /// as the only row, so the selection can always be seen.
        /// </summary>
        [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public TaxonomyNode SelectedTaxonomyNode_CallFromUI
        {
            get => SelectedItems.Count > 0 ? (TaxonomyNode)SelectedItems[0].Tag : null;
            set
            {
                if (value == null)
                {
                    SelectedItems.Clear();
                    return;
                }
                var item = Items.Cast<ListViewItem>().FirstOrDefault(i => ((TaxonomyNode)i.Tag).Id == value.Id);
                if (item == null)
                {
                    SetSingleItem_CallFromUI(value, Taxonomy2FindNodeForm.CurrentGuiLanguage);
                    item = Items[0];
                }
                SelectItem(item);
            }
        }

        /// <summary>
        /// Lists the search results in their order; null or no results leave the table empty.
        /// </summary>
        public void Set_CallFromUI(IEnumerable<TaxonomyDatabase.SearchResult> searchResults, CultureInfo language)
        {
            SetItems((searchResults ?? Enumerable.Empty<TaxonomyDatabase.SearchResult>())
                .Select(r => CreateItem(r.Node, r.GetDisplayString(null, true), r.GetDisplayString(language, true))));
        }

        /// <summary>
        /// Shows the node as the only row; null empties the table.
        /// </summary>
        public void SetSingleItem_CallFromUI(TaxonomyNode node, CultureInfo language)
        {
            SetItems(node == null
                ? Enumerable.Empty<ListViewItem>()
                : new[] { CreateItem(node, node.AllLatin, node.GetAllTranslationsOrNull(language, false)) });
        }

        /// <summary>
        /// Selects the row below the selected one, from the last row back to the first.
        /// </summary>
        public void SelectNextItem()
        {
            if (Items.Count == 0)
                return;
            int index = SelectedIndices.Count > 0 ? SelectedIndices[0] + 1 : 0;
            SelectItem(Items[index % Items.Count]);
        }

        public bool IsFirstItemSelected => SelectedIndices.Count > 0 && SelectedIndices[0] == 0;

        /// <summary>
        /// Shares the table's width equally among the shown columns.
        /// </summary>
        public void AutoSizeColumnsToFillTable()
        {
            if (Columns.Count == 0)
                return;
            int width = ClientSize.Width / Columns.Count;
            foreach (ColumnHeader column in Columns)
                column.Width = width;
        }

        private ListViewItem CreateItem(TaxonomyNode node, string latin, string translation)
        {
            var item = new ListViewItem(latin) { Tag = node };
            if (showTranslationsColumn)
                item.SubItems.Add(translation ?? string.Empty);
            return item;
        }

        private void SetItems(IEnumerable<ListViewItem> items)
        {
            BeginUpdate();
            try
            {
                Items.Clear();
                Items.AddRange(items.ToArray());
            }
            finally
            {
                EndUpdate();
            }
            AutoSizeColumnsToFillTable();
        }

        private void SelectItem(ListViewItem item)
        {
            item.Selected = true;
            item.Focused = true;
            item.EnsureVisible();
        }

        protected override void OnDrawColumnHeader(DrawListViewColumnHeaderEventArgs e)
        {
            e.DrawDefault = true;
            base.OnDrawColumnHeader(e);
        }

        protected override void OnDrawSubItem(DrawListViewSubItemEventArgs e)
        {
            bool selected = e.Item.Selected;
            string text = e.SubItem.Text ?? string.Empty;
            e.Graphics.FillRectangle(selected ? SystemBrushes.Highlight : SystemBrushes.Window, e.Bounds);

            int index = searchText.Length == 0 ? -1 : CultureInfo.InvariantCulture.CompareInfo.IndexOf(text, searchText, CompareOptions.IgnoreCase);
            if (index >= 0 && !selected)
            {
                int before = TextRenderer.MeasureText(e.Graphics, text.Substring(0, index), Font, Size.Empty, CellTextFlags).Width;
                int match = TextRenderer.MeasureText(e.Graphics, text.Substring(index, searchText.Length), Font, Size.Empty, CellTextFlags).Width;
                using (var brush = new SolidBrush(MatchColor))
                    e.Graphics.FillRectangle(brush, e.Bounds.X + before, e.Bounds.Y + 1, match, e.Bounds.Height - 2);
            }

            TextRenderer.DrawText(e.Graphics, text, Font, e.Bounds, selected ? SystemColors.HighlightText : ForeColor, CellTextFlags);
            base.OnDrawSubItem(e);
        }
    }
}
