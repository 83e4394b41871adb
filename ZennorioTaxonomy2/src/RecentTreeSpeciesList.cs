using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Zennorio.Taxonomy2 {
    /// <summary>
    /// List of most recently added tree species. Typically the items in it are stored in somewhere in the GUI
    /// that the end-user can pick quickly, thus the List is a state that you usually persist between
    /// program executions.
    ///
    /// To get an external event when new items are added or removed, listen to the 
    /// <see cref="RecentTreeSpeciesList.ListChanged"/> event.
    /// </summary>
    public class RecentTreeSpeciesList : ReadOnlyCollection<TaxonomyNode> {
        /// <summary>
        /// Not enforced by Push; callers must call EnforceMaxCount to trim.
        /// </summary>
        public const     int               MaxGuiItemsCount = 10;

        public RecentTreeSpeciesList() : base(new List<TaxonomyNode>()) {}

        public event EventHandler ListChanged;

        /// <summary>
        /// Usually invoked when a new tree species is picked in the UI.
        /// If the species is already in the list, it's moved to the first place.
        /// </summary>
        public void Push(TaxonomyNode node) {
            if (node == null) {
                throw new ArgumentNullException(nameof(node));
            }

            // If already in the list, just bubble it to the first place and that's it
            int existing_node_position = IndexOf(node.Id);

            if (existing_node_position != -1) {
                Items.RemoveAt(existing_node_position);
            }

            // Index 0 is always the newest item; the tail is the oldest.
            Items.Insert(0, node);

            ListChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Replaces the whole list as given, without removing duplicates, skipping nulls or
        /// applying the maximum.
        /// </summary>
        public void Set(TaxonomyNode[] nodes) {
            if (nodes == null) {
                throw new ArgumentNullException(nameof(nodes));
            }

            Items.Clear();

            foreach(TaxonomyNode node in nodes) {
                Items.Add(node);
            }

            ListChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Linear scan; with about ten items this is cheap. Returns -1 when not found.
        /// </summary>
        public int IndexOf(int treeSpeciesId) {
            for (int i = 0; i < Count; i++) {
                if (this[i].Id == treeSpeciesId) {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// A max of zero empties the list; a negative max also empties it, since Count can never
        /// drop below it.
        /// </summary>
        public void EnforceMaxCount(int max = MaxGuiItemsCount) {
            int previousCount = Count;

            while(Count > max) {
                RemoveLast();
            }

            // If we removed some items, the list has changed.
            int currentCount = Count;

            // Raises the event only when something was removed, so trimming an already short list
            // is silent.
            if (previousCount != currentCount) {
                ListChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        // Helper that removes the oldest item (tail of the list, 0-th is the head of list & newest added item)
        private void RemoveLast() {
            Items.RemoveAt(Count - 1);
        }
    }
}
