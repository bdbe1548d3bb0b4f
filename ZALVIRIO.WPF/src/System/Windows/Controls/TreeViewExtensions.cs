/*
 * Clears selection across a tree view by recursing through generated item containers, deselecting
 * each item after its descendants. Items whose containers were never generated give null from
 * ContainerFromIndex and are skipped along with their children.
 */
using System.Windows.Controls;

namespace System.Windows.Controls {

    public static class TreeViewExtensions {
        public static void ClearTreeViewSelection(this TreeView tv) {
            if (tv != null) ClearTreeViewItemsControlSelection(tv.Items, tv.ItemContainerGenerator);
        }

        private static void ClearTreeViewItemsControlSelection(ItemCollection ic, ItemContainerGenerator icg) {
            if (ic != null && icg != null) {
                for (int i = 0; i < ic.Count; i++) {
                    TreeViewItem tvi = icg.ContainerFromIndex(i) as TreeViewItem;
                    if (tvi != null) {
                        // Children are cleared first, then the item itself is deselected.
                        ClearTreeViewItemsControlSelection(tvi.Items, tvi.ItemContainerGenerator);
                        tvi.IsSelected = false;
                    }
                }
            }
        }
    }
}
