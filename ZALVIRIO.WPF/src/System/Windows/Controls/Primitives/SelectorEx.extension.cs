using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows;
using ZALVIRIO.Constants;
using ZALVIRIO.Core;

namespace System.Windows.Controls.Primitives;

public class SelectorEx
{
    /// <summary>
    ///     Gets whether an item container can be selected.
    /// </summary>
    public static bool UiGetIsSelectableEx(DependencyObject o)
    {
        if (o != null && ItemGetIsSelectableEx(o))
        {
            // find the owning ItemsControl
            ItemsControl ic = ItemsControl.ItemsControlFromItemContainer(o);
            if (ic != null)
            {
                // look up the data item behind the container; when the container
                // is its own item, it is selectable
                object item = ic.ItemContainerGenerator.ItemFromContainer(o);
                // Both checks must pass, so a non-Separator container wrapping a Separator or null
                // data item is still rejected.
                return (item != o) ? ItemGetIsSelectableEx(item) : true;
            }
        }
        // A null container, a Separator, or one with no owning ItemsControl ends here.
        return false;
    }

    /// <summary>
    ///     Gets whether an <see cref="Entity"/> can be selected.
    /// </summary>
    public static bool ZuGetIsSelectable(Entity entity)
    {
        if (entity != null)
        {
            // An entity with a null or empty Kind is never selectable, and no kind lookup is done.
            if (!string.IsNullOrEmpty(entity.Kind))
            {
                KindSelection kindSel = GetSelectionKind(entity);
                // Any selection kind other than Item, Feature or Ignore falls through and returns
                // false.
                switch (kindSel)
                {
                    case KindSelection.Item:
                    case KindSelection.Feature:
                        return true;
                    case KindSelection.Ignore:
                        return false;
                }
            }
        }
        return false;
    }

    /// <summary>
    ///     Gets whether an item can be selected.
    /// </summary>
    public static bool ItemGetIsSelectableEx(object item)
    {
        return item == null ? false : !(item is Separator);
    }

    internal static KindSelection GetSelectionKind(IEntity entity)
    {
        return Kinds.GetKindSelection(entity);
    }

}
