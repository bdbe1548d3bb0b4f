/*
 * Routes left and right mouse presses on a list item to its ZoomableCanvasListBox ancestor instead
 * of the usual item selection. When a press is not yet handled, the item marks it handled and
 * checks that it is selectable and can take focus. It then reads the selection kind of the entity
 * in its DataContext and calls one of three methods on the parent list box: clear selection, item
 * clicked, or cluster item clicked.
 */
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows;

using ZALVIRIO.Core;

using System.Windows.Controls.Primitives;
using static System.Windows.Controls.Primitives.SelectorEx;
using static System.Windows.UIHelper;
using ZALVIRIO.Constants;

namespace System.Windows.Controls
{
    public class ZoomableCanvasListBoxItem : ListBoxItem
    {

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            if (!e.Handled)
            {
                // This is set before the base method is called, so the base handler receives an
                // event already marked handled.
                e.Handled = true;

                HandleMouseButtonDownEx(System.Windows.Input.MouseButton.Left);
            }
            base.OnMouseLeftButtonDown(e);
        }

        protected override void OnMouseRightButtonDown(MouseButtonEventArgs e)
        {
            if (!e.Handled)
            {
                e.Handled = true;
                HandleMouseButtonDownEx(System.Windows.Input.MouseButton.Right);
            }
            base.OnMouseRightButtonDown(e);
        }

        private void HandleMouseButtonDownEx(MouseButton mouseButton)
        {
            // Stops at the first failed guard: not selectable, focus refused, or no
            // ZoomableCanvasListBox ancestor. In those cases nothing is notified.
            if (!SelectorEx.UiGetIsSelectableEx(this)) return;
            if (this.Focus() == false) return;

            var selKind = SelectorEx.GetSelectionKind(GetEntity());

            var parent = GetParentListBox();
            if (parent == null) return;
            switch (selKind)
            {
                case KindSelection.SelClearSingle:
                    parent.NotifySelectionClear();
                    break;
                case KindSelection.SelThisSingle:
                    parent.NotifyListItemClickedEx(this, mouseButton);
                    break;
                case KindSelection.SelThisAsClusterOnly:
                    parent.NotifyClusterItemClicked(this.GetEntity(), mouseButton);
                    break;
                // Any other selection kind changes nothing.
                default:
                    break;
            }
        }

        private ZoomableCanvasListBox GetParentListBox()
        {
            return FindVisualParent<ZoomableCanvasListBox>(this);
        }

        public ZALVIRIO.Core.IEntity GetEntity()
        {
            // Returns null both when there is no DataContext and when it is not an IEntity.
            if (this.DataContext == null) return null;
            var ent = this.DataContext as ZALVIRIO.Core.IEntity;
            return ent;
        }
    }
}
