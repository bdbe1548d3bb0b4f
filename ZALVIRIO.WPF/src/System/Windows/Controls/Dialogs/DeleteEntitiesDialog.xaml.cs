/*
 * Shows a confirmation window before selected entities are removed, and reports the user's choice
 * through DialogResult. The caller supplies the selection by setting DataContext to a
 * List<IEntity>. The change handler then picks the wording (stop tracking projects, or unpin
 * items) and a summary of how many entries are clusters and how many are not, and passes one
 * thumbnail per entity to the circular visualization. Every close path sets DialogResult: true
 * only from the confirm button, and false from cancel, Escape and the close button.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using System.Windows.Media;
using ZALVIRIO.Constants;
using ZALVIRIO.Core;
using ZALVIRIO.WPF;

namespace System.Windows.Controls.Dialogs;

/// <summary>
/// Interaction logic for DeleteEntitiesDialog.xaml
/// </summary>
public partial class DeleteEntitiesDialog : Window
{
    public DeleteEntitiesDialog()
    {
        // The handler is attached before InitializeComponent, so a DataContext change raised while
        // the XAML loads also reaches it.
        DataContextChanged += DeleteEntitiesDialog_DataContextChanged;
        InitializeComponent();
    }

    /// <summary>
    /// Rebuilds all captions from the current DataContext, so setting a new list refreshes the
    /// dialog.
    /// </summary>
    void DeleteEntitiesDialog_DataContextChanged( object sender, DependencyPropertyChangedEventArgs e )
    {
        if ( DataContext is null ) return;
        // Any other DataContext type leaves the XAML defaults in place. An empty list passes this
        // check, matches neither count branch below, and only reaches the visualization call with
        // a count of 0.
        if ( !( DataContext is List<IEntity> selectedEntitiesToRemove ) ) return;

        // Entities of kind Kinds.Topic go to selectedBranches and all others to selectedTopics.
        // For example, 2 Topic entities and 3 others give counts of 2 and 3.
        var selectedBranches = selectedEntitiesToRemove.Where( en => en.Kind == Kinds.Topic ).ToList();
        var selectedTopics = selectedEntitiesToRemove.Where( en => en.Kind != Kinds.Topic ).ToList();

        // With a single entity, ModelContext.IsRoot alone decides between the project wording and
        // the unpin wording. The entity's own title and singular kind name are then shown.
        if ( selectedEntitiesToRemove.Count == 1 )
        {
            if ( selectedEntitiesToRemove.FirstOrDefault()!.ModelContext.IsRoot )
            {
                Title = "Stop tracking this project";
                confirmRemove.Link = "Stop tracking this project";
                confirmRemove.Note = "Stop tracking selected project and delete its visual layout";
                labelDialogTitle.Text = "Stop tracking this project?";
            }
            else
            {
                Title = "Unpin item";
                confirmRemove.Link = "Unpin item";
                confirmRemove.Note = "Unpin selected item from the project space (you can find it later in the left pane)";
                labelDialogTitle.Text = "Unpin this item from the project space?";
            }
            TextBlockSelectedEntitiesText.Text = selectedEntitiesToRemove.FirstOrDefault()!.Title;
            TextBlockSelectedEntitiesKinds.Text = Kinds.GetKindDisplayNameSingular( selectedEntitiesToRemove.FirstOrDefault()!.Kind );
        }
        else if ( selectedEntitiesToRemove.Count > 1 )
        {
            // With several entities, only the first one's ModelContext.IsRoot picks the branch,
            // and the rest are not checked.
            if ( selectedEntitiesToRemove.FirstOrDefault()!.ModelContext.IsRoot )
            {
                // The wording depends on how many entities are Kinds.Space. When none are, this
                // branch leaves the title and confirm texts at their previous values.
                var projectsCount = selectedEntitiesToRemove.Where( en => en.Kind == Kinds.Space ).Count();
                if ( projectsCount == 1 )
                {
                    Title = "Stop tracking this project";
                    confirmRemove.Link = "Stop tracking this project";
                    confirmRemove.Note = "Stop tracking selected project and delete its visual layout";
                    labelDialogTitle.Text = "Stop tracking this project?";
                }
                else if ( projectsCount > 1 )
                {
                    Title = "Stop tracking these projects";
                    confirmRemove.Link = "Stop tracking these projects";
                    confirmRemove.Note = "Stop tracking selected projects and delete their visual layout";
                    labelDialogTitle.Text = "Stop tracking these projects?";
                }
                // Example: 1 Topic entity and 3 others produce "1 visual cluster containing 3
                // projects" with an empty kind line.
                if ( selectedBranches.Count > 0 )
                {
                    if ( selectedBranches.Count == 1 )
                    {
                        // With exactly one cluster and one other entity, the cluster's title is
                        // shown and the kind line describes what it contains.
                        if ( selectedTopics.Count == 1 )
                        {
                            TextBlockSelectedEntitiesText.Text = selectedBranches.FirstOrDefault()!.Title;
                            TextBlockSelectedEntitiesKinds.Text = "1 visual cluster containing 1 project";
                        }
                        else
                        {
                            TextBlockSelectedEntitiesText.Text = "1 visual cluster containing " + selectedTopics.Count.ToString() + " projects";
                            TextBlockSelectedEntitiesKinds.Text = string.Empty;
                        }
                    }
                    else if ( selectedBranches.Count > 1 )
                    {
                        // Example: 2 Topic entities and 5 others produce "2 visual clusters
                        // containing 5 projects".
                        TextBlockSelectedEntitiesText.Text = selectedBranches.Count.ToString() + " visual clusters containing " + selectedTopics.Count.ToString() + " projects";
                        TextBlockSelectedEntitiesKinds.Text = string.Empty;
                    }
                }
                else
                {
                    // Without Topic entities, every selected entity is in selectedTopics, so the
                    // count is the whole selection, for example "4 projects".
                    if ( selectedTopics.Count == 1 )
                    {
                        TextBlockSelectedEntitiesText.Text = selectedTopics.FirstOrDefault()!.Title;
                        // This uses KindConverter with the entity itself, not Kinds with the kind
                        // value as in the single-selection case.
                        TextBlockSelectedEntitiesKinds.Text = ZALVIRIO.WPF.KindConverter.GetKindDisplayNameSingular( selectedTopics.FirstOrDefault()! );
                    }
                    else
                    {
                        TextBlockSelectedEntitiesText.Text = selectedTopics.Count.ToString() + " projects";
                        TextBlockSelectedEntitiesKinds.Text = string.Empty;
                    }
                }
            }
            else
            {
                // Non-root selections use the same cluster logic but say "item(s)" instead of
                // "project(s)". Here a single cluster keeps its title on the first line and moves
                // the count to the kind line.
                if ( selectedBranches.Count > 0 )
                {
                    if ( selectedBranches.Count == 1 )
                    {
                        if ( selectedTopics.Count == 1 )
                        {
                            TextBlockSelectedEntitiesText.Text = selectedBranches.FirstOrDefault()!.Title;
                            TextBlockSelectedEntitiesKinds.Text = "1 visual cluster containing 1 item";
                        }
                        else
                        {
                            TextBlockSelectedEntitiesText.Text = selectedBranches.FirstOrDefault()!.Title;
                            TextBlockSelectedEntitiesKinds.Text = "1 visual cluster containing " + selectedTopics.Count.ToString() + " items";
                        }
                    }
                    else if ( selectedBranches.Count > 1 )
                    {
                        if ( selectedTopics.Count == 1 )
                        {
                            // Example: 3 Topic entities and 1 other produce "3 visual clusters
                            // containing 1 item".
                            TextBlockSelectedEntitiesText.Text = selectedBranches.Count.ToString() + " visual clusters containing 1 item";
                            TextBlockSelectedEntitiesKinds.Text = string.Empty;
                        }
                        else
                        {
                            TextBlockSelectedEntitiesText.Text = selectedBranches.Count.ToString() + " visual clusters containing " + selectedTopics.Count.ToString() + " items";
                            TextBlockSelectedEntitiesKinds.Text = string.Empty;
                        }
                    }
                }
                else
                {
                    if ( selectedTopics.Count == 1 )
                    {
                        TextBlockSelectedEntitiesText.Text = selectedTopics.FirstOrDefault()!.Title;
                        TextBlockSelectedEntitiesKinds.Text = ZALVIRIO.WPF.KindConverter.GetKindDisplayNameSingular( selectedTopics.FirstOrDefault()! );
                    }
                    else
                    {
                        TextBlockSelectedEntitiesText.Text = selectedTopics.Count.ToString() + " items";
                        TextBlockSelectedEntitiesKinds.Text = string.Empty;
                    }
                }
                // The unpin captions are set after the summary and are always plural, whatever the
                // counts were.
                Title = "Unpin items";
                confirmRemove.Link = "Unpin these items";
                confirmRemove.Note = "Unpin selected items from the project space (you can find them later in the left pane)";
                labelDialogTitle.Text = "Unpin these items from the project space?";
            }
        }
        // One thumbnail is collected per entity, without thumbnail flags. If
        // ThumbnailProviderFactory.Instance is null, the list stays empty.
        var collection = new List<ImageSource>();
        foreach ( var item in selectedEntitiesToRemove )
        {
            if ( ThumbnailProviderFactory.Instance is not null )
                collection.Add( ThumbnailProviderFactory.Instance.GetThumbnail( item, false, false ) );
        }
        // The total count is passed separately, so the visualization still receives the full
        // number when no thumbnails were added. For example, 5 entities and no factory give an
        // empty list and a count of 5.
        circularItemsGroupVisualization.Visualize( collection, selectedEntitiesToRemove.Count, "items" );
    }

    /// <summary>
    /// Only this path returns true, which the caller takes as confirmation. Setting DialogResult
    /// requires the window to have been opened with ShowDialog.
    /// </summary>
    void confirmRemove_Click( object sender, RoutedEventArgs e )
    {
        DialogResult = true;
        Close();
    }

    void cancel_Click( object sender, RoutedEventArgs e )
    {
        DialogResult = false;
        Close();
    }

    /// <summary>
    /// Escape behaves like cancel and returns false to the caller.
    /// </summary>
    void Window_KeyDown( object sender, KeyEventArgs e )
    {
        if ( e.Key == Key.Escape )
        {
            DialogResult = false;
            Close();
        }
    }

    void maximizeButton_Click( object sender, RoutedEventArgs e )
    {
    }

    void minimizeButton_Click( object sender, RoutedEventArgs e )
    {
        WindowState = WindowState.Minimized;
    }

    /// <summary>
    /// The title-bar close button reports false, the same as cancel.
    /// </summary>
    void closeButton_Click( object sender, RoutedEventArgs e )
    {
        DialogResult = false;
        Close();
    }
}
