/*
 * Shows details of the frame's current selection, driven by the entity list that arrives as
 * DataContext. One handler either blanks the panel, fills it for a single entity, or shows a
 * multi-selection summary. For one entity it fills the header, description and created date, lists
 * alternative names from SameEntity links, and builds a grouped, sorted link list from the entity
 * and from those same-entities, then loads its properties through RefreshProperties.
 * SelectedEntity, SelectedEntities and RelatedItems are the shared state that the click handlers
 * read later. Edits go through SystemInformationModel or the entity, and the panel then refreshes
 * by re-assigning DataContext or calling RefreshProperties.
 */
using Microsoft.WindowsAPICodePack.Shell;
using Microsoft.WindowsAPICodePack.Dialogs;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.IO;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Dialogs;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Syncfusion.Windows.Controls;

using ZALVIRIO.Core;
using ZALVIRIO.Core.Apps;
using ZALVIRIO.Items;
using ZALVIRIO.Semantic.Core;
using ZALVIRIO.Semantic.Ontology;
using ZALVIRIO.Semantic.Text;
using ZALVIRIO.Semantic;
using ZALVIRIO.WPF;

using System.Windows.Controls.Panels;
using Syncfusion.Windows.Tools.Controls;

namespace System.Windows.Controls.Panels
{
    /// <summary>
    /// Interaction logic for EntityDetailsPanel.xaml
    /// </summary>
    public partial class EntityDetailsPanel : UserControl
    {
        /// <summary>
        /// Custom property definitions the selected entity does not have yet and whose target kinds
        /// match its kind. RefreshProperties creates it on first use and afterwards clears and
        /// refills the same instance, which is the one bound to the add-property drop-down.
        /// </summary>
        public ZALVIRIO.Collections.ObjectModel.RangeObservableCollection<AppPropertyDefinition> PropertiesToAdd { get; set; }

        #region Private Fields
        /// <summary>
        /// True while the pane is expanded. It starts false, only the toggle button handler flips
        /// it, and IsExpanded exposes it read-only.
        /// </summary>
        private bool _entityDetailsPaneVisible; 

        /// <summary>
        /// Reused to parse the hex colour string given to the alternative-name text blocks.
        /// </summary>
        private BrushConverter bc;

#endregion

        #region Private 
        private ZALVIRIO.WPF.Frame frame;
        #endregion

        #region Public Properties

        /// <summary>
        /// Each assignment subscribes to the new frame's SelectionChanged, and the event argument
        /// becomes this panel's DataContext. Only a List&lt;IEntity&gt; argument shows anything;
        /// any other value falls into the "nothing to show" branch of the DataContextChanged
        /// handler.
        /// </summary>
        internal ZALVIRIO.WPF.Frame Frame
        {
            get { return frame; }
            set {
                frame = value;
                Frame.SelectionChanged += (o, e) => DataContext = e;
            }

        }

        /// <summary>
        /// The entity shown in single-selection mode. It is null after a multi-selection and is
        /// never reset on an empty selection, so handlers that use it can still see the last single
        /// entity.
        /// </summary>
        public IEntity SelectedEntity { get; private set; }

        /// <summary>
        /// Filled only in multi-selection mode and cleared on single selection. RefreshProperties
        /// uses its count to refuse to run for several entities.
        /// </summary>
        public List<IEntity> SelectedEntities { get; private set; }

        /// <summary>
        /// Gets or sets the related items.
        /// </summary>
        /// <value>The related items.</value>
        public List<RelationItem> RelatedItems { get; private set; }

        /// <summary>
        /// Gets or sets the parent view kind.
        /// </summary>
        /// <value>The parent view kind.</value>
        public InformationViewKinds ParentViewKind { get; internal set; }

        /// <summary>
        /// Gets or sets the parent window.
        /// </summary>
        /// <value>The parent window.</value>
        public Window ParentWindow { get; internal set; }

        /// <summary>
        /// Grouped and sorted view over RelatedItems that feeds linksList. It is rebuilt rather
        /// than refreshed, and set to null while a new single selection is being loaded.
        /// </summary>
        public ICollectionView relatedItemsView { get; set; }

        public bool IsExpanded
        {
            get { return _entityDetailsPaneVisible; }
        }

        #endregion

        #region Life cycle 
        /// <summary>
        /// Both lists are created and the handlers are attached before InitializeComponent. This
        /// way the Loaded handler and any early DataContext change find non-null collections.
        /// </summary>
        public EntityDetailsPanel()
        {
            SelectedEntities = new List<IEntity>();
            RelatedItems = new List<RelationItem>();
            DataContextChanged += new DependencyPropertyChangedEventHandler(ItemDetailsPanel_DataContextChanged);
            Loaded += EntityDetailsPanel_Loaded;

            bc = new BrushConverter();

            InitializeComponent();
        }

        /// <summary>
        /// Puts the panel in its empty state and binds linksList to a grouped, sorted view of
        /// RelatedItems. WPF can raise Loaded again when the control is re-attached to the tree,
        /// and this reset runs each time.
        /// </summary>
        private void EntityDetailsPanel_Loaded(object sender, RoutedEventArgs e)
        {
            propertiesAreaGrid.Visibility = System.Windows.Visibility.Collapsed;
            propertiesAreaScrollViewer.Visibility = System.Windows.Visibility.Collapsed;
            this.showMorePropertiesButton.Visibility = System.Windows.Visibility.Collapsed;
            this.showCurrentEntityConnectionsGraph.Visibility = System.Windows.Visibility.Collapsed;

            // load links 
            // present it in a listbox that refreshes when I create a new one too
            // Do a DataBind to a RelatedItems ObservableCollection

            relatedItemsView = new CollectionViewSource() { Source = RelatedItems }.View;
            // Groups by the display name of the relation, so every relation kind becomes one
            // header in the list.
            relatedItemsView.GroupDescriptions.Add(new PropertyGroupDescription("RelationName"));

            // Sorts first by group name, so the groups appear alphabetically.
            relatedItemsView.SortDescriptions.Add(new SortDescription("RelationName", ListSortDirection.Ascending));
            // Within a group, orders items alphabetically by the related item's title.
            relatedItemsView.SortDescriptions.Add(new SortDescription("RelatedItemDisplayName", ListSortDirection.Ascending));

            this.linksList.ItemsSource = relatedItemsView;

            currentEntityKindTextBlock.Text = "NOTHING TO SHOW";
        }

        
        #endregion

        #region Events

        /// <summary>
        /// Branches on the number of entities in DataContext: none or non-list, exactly one, or
        /// several. Assigning a new list instance is how other handlers force a reload, because
        /// assigning the same reference again does not raise DataContextChanged.
        /// </summary>
        private void ItemDetailsPanel_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // A failed cast gives null, so any DataContext that is not a List<IEntity> is treated
            // like an empty selection.
            List<IEntity> ents = DataContext as List<IEntity>;

            if (ents == null || ents.Count == 0)
            {
                // SelectedEntity and the section contents are left as they were; only the header
                // text and the visibility of the areas and buttons change.
                currentEntityKindTextBlock.Text = "NOTHING TO SHOW";

                this.propertiesAreaGrid.Visibility = System.Windows.Visibility.Collapsed;
                this.propertiesAreaScrollViewer.Visibility = System.Windows.Visibility.Collapsed;
                this.showMorePropertiesButton.Visibility = System.Windows.Visibility.Collapsed;
                this.showCurrentEntityConnectionsGraph.Visibility = System.Windows.Visibility.Collapsed;
                this.showCurrentEntityInZoomableSpaceButton.Visibility = System.Windows.Visibility.Collapsed;
            }
            else if (ents.Count == 1)
            {
                // The count is 1 here, so FirstOrDefault returns that single element.
                IEntity ent = ents.FirstOrDefault();
                this.SelectedEntity = ent;
                // Clearing the list marks single-selection mode, which lets RefreshProperties
                // continue for this entity.
                this.SelectedEntities.Clear();

                // Clear out related items
                // Get Links and history - Links to start with
                // Then alternate names



                RelatedItems.Clear();
                // The old view and binding are dropped. The list stays collapsed unless the link
                // gathering below adds at least one item and rebinds it.
                relatedItemsView = null;
                this.linksList.ItemsSource = null;
                this.linksList.Visibility = System.Windows.Visibility.Collapsed;

                // Change border if person
                if (ent.Kind == "DalviRia.Kinds.People.Person")
                {
                    // adjust border clip for round thumbnail
                    border.CornerRadius = new CornerRadius(24.0);
                    imageEntityThumbnail.RadiusX = 23.0;
                    imageEntityThumbnail.RadiusY = 23.0;
                }
                else
                {
                    // Entities that are not persons get nearly square corners. The person branch
                    // above uses 24 for the border and 23 for the thumbnail clip.
                    border.CornerRadius = new CornerRadius(2.0);
                    imageEntityThumbnail.RadiusX = 2.0;
                    imageEntityThumbnail.RadiusY = 2.0;
                }

                this.propertiesAreaGrid.Visibility = System.Windows.Visibility.Visible;
                this.propertiesAreaScrollViewer.Visibility = System.Windows.Visibility.Visible;


                // Header shows the kind's display name, the title (repeated in the tooltip so long
                // titles can be read in full), and the title of the entity's model context.
                this.currentEntityKindTextBlock.Text = ZALVIRIO.Core.SystemInformationModel.Instance.GetEntityKindDiplayName(ent.Kind);
                this.currentItemTitleTextBlock.Text = ent.Title;
                this.currentItemTitleTextBlock.ToolTip = ent.Title;
                this.currentItemProjectNameTextBlock.Text = ent.ModelContext.Title;
                // Requests the thumbnail for the entity from the shared provider, with the two
                // flags as passed.
                this.thumbnailBrush.ImageSource = ThumbnailProviderFactory.Instance.GetThumbnail(ent, true, false);

                this.showMorePropertiesButton.Visibility = System.Windows.Visibility.Visible;

                // Determine what button to show
                switch (ParentViewKind)
                {
                    case InformationViewKinds.SpatialView:
                        this.showCurrentEntityConnectionsGraph.Visibility = System.Windows.Visibility.Visible;
                        break;
                    case InformationViewKinds.GraphView:
                        this.showCurrentEntityInZoomableSpaceButton.Visibility = System.Windows.Visibility.Visible;
                        break;
                }



                // Section related attributes /////////////////////////////////////
                // description and relations
                if (!string.IsNullOrEmpty(this.SelectedEntity.Description))
                {
                    // Show if it has a description
                    this.summarySection.Visibility = System.Windows.Visibility.Visible;
                    this.descriptionTextBlock.Text = this.SelectedEntity.Description;
                }
                else
                {
                    // If the entity has no description of its own, the first resolvable SameEntity
                    // reference with a non-empty description supplies one. The placeholder prompt
                    // is used only when none does.
                    IEntity resolvedEntity = null;
                    // Unlike the alternative-names list further down, this does not filter out
                    // references that are not live.
                    var sameEntities = SelectedEntity.Related.Where(r => r.Relation == "SameEntity").ToList();

                    // Where is lazy, so each reference is resolved just before Any tests it. Any
                    // stops at the first match, which leaves resolvedEntity pointing to the entity
                    // that has the description. References that fail to resolve are dropped by
                    // Where, so their null result is never read.
                    if (sameEntities.Where(aer => ZALVIRIO.Core.SystemInformationModel.Instance.TryResolve(aer, out resolvedEntity)).Any(aer => !string.IsNullOrEmpty(resolvedEntity.Description)))
                    {
                        // Show if it has a description
                        this.summarySection.Visibility = System.Windows.Visibility.Visible;
                        this.descriptionTextBlock.Text = resolvedEntity.Description;
                    }
                    else
                    {
                        // The summary section is shown in every case, with the placeholder text
                        // when no description was found.
                        this.summarySection.Visibility = System.Windows.Visibility.Visible;
                        this.descriptionTextBlock.Text =
                            "Tell what this item is about.";
                    }
                }

                // The tooltip repeats whatever text ended up in the block, placeholder included.
                this.descriptionTextBlock.ToolTip = this.descriptionTextBlock.Text;


                // For the moment only show created date
                this.keyDateSection.Visibility = System.Windows.Visibility.Visible;
                // Only the created date is shown, passed to the humanizing converter with the
                // region string given.
                this.createdTextBlock.Text = System.Windows.DateTimeToHumanizedTimeConverter.Humanize(SelectedEntity.Created, regionString: "other");

                // Alternative Names
                // Show 'Same' entity if same
                List<IEntity> sameEntitiesList = new List<IEntity>();
                // Only live SameEntity references are listed as alternative names. These also
                // decide which entities contribute extra links below.
                var sameRefers = ent.Related.Where(r => r.Relation == "SameEntity" && r.IsLive()).ToList();

                if (sameRefers.Count == 0)
                {
                    this.alternativeNamesSection.Visibility = System.Windows.Visibility.Collapsed;
                }
                else
                {
                    // The old entries are removed first; otherwise each selection would stack new
                    // rows under the previous ones.
                    this.alternativeNames.Children.Clear();

                    foreach (var same in sameRefers)
                    {
                        IEntity sameEntity = null;

                        // Resolving and adding the display row happen together, so an entity that
                        // resolves always gets a row here. Only entities that are also live go on
                        // to contribute links.
                        if (TryAddSameEntityToSameEntitiesSection(same, ent, out sameEntity))
                        {
                            if (!sameEntity.IsLive) continue;
                            sameEntitiesList.Add(sameEntity);
                        }
                    }

                    // The section is shown even if no reference resolved, in which case it is
                    // empty.
                    this.alternativeNamesSection.Visibility = System.Windows.Visibility.Visible;
                }

                // Links 
                this.linksSection.Visibility = System.Windows.Visibility.Visible;

                // Get relation list / links
                // Added - Search References as well
                var refers = ZALVIRIO.Core.SystemInformationModel.Instance.GetReferencingEntitiesWithRelationships(ent, subMembersOf: false).Where(r => r.Item2.Relation != "SameEntity").ToList();
                // Collects incoming links (refers, entities referencing this one) and outgoing
                // links (referedTos). SameEntity relations are excluded because the
                // alternative-names section already shows them. Each tuple pairs the other entity
                // (Item1) with the relation reference (Item2).
                var referedTos = ZALVIRIO.Core.SystemInformationModel.Instance.GetReferencedEntitiesWithRelationships(ent).Where(r => r.Item2.Relation != "SameEntity").ToList();

                foreach (var s in sameEntitiesList)
                {
                    // Links of each live same-entity are merged in, so the list shows what is
                    // known about the item under all its names.
                    var srefers = ZALVIRIO.Core.SystemInformationModel.Instance.GetReferencingEntitiesWithRelationships(s, subMembersOf: false).Where(r => r.Item2.Relation != "SameEntity").ToList();
                    foreach (var srefer in srefers)
                    {
                        // Skips entries that point back to the same-entity itself or to the
                        // selected entity. Without this, the pair's mutual relations would appear
                        // as ordinary links.
                        if (srefer.Item1.SystemWideUniqueId == s.SystemWideUniqueId || srefer.Item1.SystemWideUniqueId == ent.SystemWideUniqueId) continue;
                        refers.Add(srefer);
                    }

                    var srefereds = ZALVIRIO.Core.SystemInformationModel.Instance.GetReferencedEntitiesWithRelationships(s).Where(r => r.Item2.Relation != "SameEntity").ToList();
                    foreach (var sreferedTo in srefereds)
                    {
                        // The same self and back-reference filter as above, applied to the
                        // outgoing links of the same-entity.
                        if (sreferedTo.Item1.SystemWideUniqueId == s.SystemWideUniqueId || sreferedTo.Item1.SystemWideUniqueId == ent.SystemWideUniqueId) continue;
                        referedTos.Add(sreferedTo);
                    }
                }

                // check links
                if (referedTos.Where(e1 => e1.Item1.SystemWideUniqueId != ent.SystemWideUniqueId).ToList().Count == 0 && refers.Where(e1 => e1.Item1.SystemWideUniqueId != ent.SystemWideUniqueId).ToList().Count == 0)
                {
                    // The watermark is shown when every gathered link points back to the entity
                    // itself, including when there are none at all.
                    this.linkWatermarkText.Visibility = System.Windows.Visibility.Visible;
                }
                else
                {
                    // Counts the links actually added; AddLinkToLinksSection returns the
                    // incremented value. For example, two live outgoing links and one live
                    // incoming link end with c = 3.
                    var c = 0;

                    // Outgoing links are added first, then incoming ones. The order does not
                    // matter for display because the view re-sorts the items.
                    foreach (var refer in referedTos)
                    {
                        // Check if still live
                        if (!refer.Item2.IsLive())
                            continue;

                        // Both the relation reference and the related entity must be live for the
                        // link to be listed.
                        if (!refer.Item1.IsLive)
                            continue;

                        c = AddLinkToLinksSection(c, refer, ent);
                    }

                    foreach (var refer in refers)
                    {
                        if (!refer.Item2.IsLive())
                            continue;

                        if (!refer.Item1.IsLive)
                            continue;

                        // Incoming links from the entity to itself are skipped here. The pre-check
                        // above only decided whether any such non-self link existed at all.
                        if (refer.Item1.SystemWideUniqueId == ent.SystemWideUniqueId)
                            continue;

                        c = AddLinkToLinksSection(c, refer, ent);
                    }

                    // c can be zero even after the pre-check passed, when every candidate link was
                    // not live. In that case the watermark stays and the list stays hidden.
                    if (c > 0)
                    {
                        this.linkWatermarkText.Visibility = System.Windows.Visibility.Collapsed;

                        // A fresh view with the same grouping and sorting as in the Loaded
                        // handler. It is rebuilt because the previous view was discarded earlier
                        // in this handler.
                        this.relatedItemsView = new CollectionViewSource() { Source = RelatedItems }.View;
                        this.relatedItemsView.GroupDescriptions.Add(new PropertyGroupDescription("RelationName"));

                        this.relatedItemsView.SortDescriptions.Add(new SortDescription("RelationName", ListSortDirection.Ascending));
                        this.relatedItemsView.SortDescriptions.Add(new SortDescription("RelatedItemDisplayName", ListSortDirection.Ascending));

                        // Refresh makes the view reapply its grouping and sorting to items added
                        // before it was created.
                        this.relatedItemsView.Refresh();

                        this.linksList.ItemsSource = this.relatedItemsView;
                        this.linksList.Visibility = System.Windows.Visibility.Visible;
                    }
                    else
                    {
                        // stil show watermark
                        this.linkWatermarkText.Visibility = System.Windows.Visibility.Visible;
                    }
                }


                // Properties are loaded last, once SelectedEntity and the cleared SelectedEntities
                // meet RefreshProperties' single-selection checks.
                RefreshProperties();
            }
            else
            {
                // Copies the entities rather than keeping the DataContext list, so later changes
                // to that list do not alter the selection here.
                SelectedEntities.Clear();
                SelectedEntities.AddRange(ents);
                // With SelectedEntity null, RefreshProperties and the single-entity handlers that
                // check for null stop early.
                this.SelectedEntity = null;

                switch (ParentViewKind)
                {
                    // In the spatial view, several entities can still be opened together in the
                    // graph view, so only that button stays available.
                    case InformationViewKinds.SpatialView:
                        this.showMorePropertiesButton.Visibility = System.Windows.Visibility.Collapsed;
                        this.propertiesAreaScrollViewer.Visibility = System.Windows.Visibility.Collapsed;
                        this.propertiesAreaGrid.Visibility = System.Windows.Visibility.Visible;
                        this.showCurrentEntityInZoomableSpaceButton.Visibility = System.Windows.Visibility.Collapsed;

                        this.showCurrentEntityConnectionsGraph.Visibility = System.Windows.Visibility.Visible;

                        this.currentEntityKindTextBlock.Text = "";
                        currentItemTitleTextBlock.Text = "Multiple items selected";
                        this.currentItemTitleTextBlock.ToolTip = "Multiple items selected";

                        // The project name is taken from the first selected entity's model
                        // context; the count is at least 2 here, so FirstOrDefault returns an
                        // element.
                        this.currentItemProjectNameTextBlock.Text = SelectedEntities.FirstOrDefault().ModelContext.Title;
                        this.thumbnailBrush.ImageSource = null;
                        break;

                    // In the graph view the properties area and every action button are hidden for
                    // a multi-selection.
                    case InformationViewKinds.GraphView:
                        this.propertiesAreaGrid.Visibility = System.Windows.Visibility.Collapsed;
                        this.showMorePropertiesButton.Visibility = System.Windows.Visibility.Collapsed;
                        this.propertiesAreaScrollViewer.Visibility = System.Windows.Visibility.Collapsed;
                        this.showCurrentEntityConnectionsGraph.Visibility = System.Windows.Visibility.Collapsed;
                        this.showCurrentEntityInZoomableSpaceButton.Visibility = System.Windows.Visibility.Collapsed;
                        break;


                }
            }
        }

        /// <summary>
        /// Rebuilds two lists for the single selected entity: its visible properties (bound to
        /// allPropertiesBackListBox) and the custom definitions it can still receive
        /// (PropertiesToAdd). It is called after every property edit, add, delete or definition
        /// change.
        /// </summary>
        private void RefreshProperties()
        {
            // Nothing is shown for an empty selection.
            if (SelectedEntity == null)
                return;

            // Also does nothing in multi-selection mode, because properties are shown per entity.
            if (SelectedEntities != null)
                if (SelectedEntities.Count > 1)
                    return;

            // Refresh Properties ----------------------------------------------------
            // Refresh properties as well
            List<Property> currentProperties = new List<Property>();

            // Filter out if not live or of no visibility because of
            // missing criteria
            var availableProperties = SelectedEntity.Properties.Where(p => p.IsLive).ToList();
            
            // Only live properties whose id is registered in the ontology's properties index and
            // whose definition is not hidden are listed. Unregistered properties are dropped
            // silently.
            foreach (Property prop in availableProperties)
            {
                if (OntologyGraph.Instance.PropertiesIndex.ContainsKey(prop.Id))
                {
                    var appDef = OntologyGraph.Instance.PropertiesIndex[prop.Id];

                    // Check if hidden
                    if (appDef.IsHidden)
                    {
                        // skip
                        continue;
                    }

                    currentProperties.Add(prop);
                }
            }

            // A new List instance is assigned each time, so the list box always receives a new
            // source instead of relying on change notification.
            allPropertiesBackListBox.ItemsSource = currentProperties;

            // Get Available List
            var customProperties = OntologyGraph.Instance.PropertiesIndex.Values.ToList().Where(p => p.IsCustomOntologyType).ToList();

            // create new list for properties this entity does not have yet
            // The list will enclude either all or only certain properties
            // depending if a given property is for all types of subject only
            // or target only a few types
            var propertiesToPropose = new List<AppPropertyDefinition>();

            // Proposes each custom definition the entity lacks whose target kinds include the
            // entity's kind or one of its ancestors.
            foreach (var availableProp in customProperties)
            {
                // this entity already has this property
                if (SelectedEntity.Properties.Any(p => p.Id == availableProp.PropertyKind))
                    continue;

                // this property is not for all kind of subjects or kind of object
                // so filter some out for a correct proposition
                foreach (var kind in availableProp.TargetKinds)
                {
                    // Example: target kinds [A, B] and an entity whose kind is a child of B. A is
                    // skipped, B matches, the definition is added and the loop breaks, so it is
                    // proposed once. A definition with no target kinds is never proposed.
                    if (!OntologyGraph.Instance.IsKindSameOrChildOf(this.SelectedEntity.Kind, kind))
                        continue;

                    propertiesToPropose.Add(availableProp);
                    break;
                }
            }

            // Refresh the element list
            if (PropertiesToAdd == null)
                PropertiesToAdd = new ZALVIRIO.Collections.ObjectModel.RangeObservableCollection<AppPropertyDefinition>();
            else
                PropertiesToAdd.Clear();

            // Refills the existing collection rather than replacing it, so the instance bound to
            // the drop-down stays the same.
            PropertiesToAdd.AddRange(propertiesToPropose);

            // ItemsSource is re-assigned to the same instance, and the layout and visuals are
            // re-run so the drop-down and the add button show the new list straight away.
            this.PropertiesToAddDropDownMenuGroup.ItemsSource = this.PropertiesToAdd;
            this.PropertiesToAddDropDownMenuGroup.UpdateLayout();
            this.PropertiesToAddDropDownMenuGroup.InvalidateVisual();
            

            this.buttonAddCustomProperty.UpdateLayout();
            this.buttonAddCustomProperty.InvalidateVisual();
        }
        

        /// <summary>
        /// Resolves a SameEntity reference and, if that works, adds a clickable row "Title (kind
        /// name)" to the alternative-names section. The row's click navigates to the entity, and
        /// its context menu can remove the link. Returns false without adding anything when the
        /// reference does not resolve.
        /// </summary>
        private bool TryAddSameEntityToSameEntitiesSection(EntityRef same, IEntity sourceEntity, out IEntity sameEntity)
        {
            sameEntity = null;

            if (!ZALVIRIO.Core.SystemInformationModel.Instance.TryResolve(same, out sameEntity))
                return false;

            // Out parameters cannot be used inside lambdas, so the resolved entity is copied into
            // a local for the click handlers below.
            IEntity ent = sameEntity;

            var sp = new WrapPanel();
            sp.Orientation = Orientation.Horizontal;

            TextBlockEx tb = new TextBlockEx();
            tb.Text = sameEntity.Title + " (" + ZALVIRIO.Core.SystemInformationModel.Instance.GetEntityKindDiplayName(sameEntity.Kind) + ")";
            tb.FontSize = 14;
            // The hex string is parsed by the shared BrushConverter; the cast fails if the result
            // is not a SolidColorBrush.
            tb.Foreground = (SolidColorBrush)bc.ConvertFromString("#FF4C4C4C");
            tb.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            tb.Margin = new Thickness(2.5, 2, 2.5, 0);
            tb.TextWrapping = TextWrapping.Wrap;
            tb.Cursor = Cursors.Hand;
            // Navigation works only in the spatial view and only when the global frame is a
            // ZALVIRIO.WPF.Frame; in the graph view the click does nothing.
            tb.Clicked += (o1, e2) =>
            {
                switch (ParentViewKind)
                {
                    case InformationViewKinds.SpatialView:
                        ZALVIRIO.WPF.Frame frame = SystemInformationModel.Instance.Frame as ZALVIRIO.WPF.Frame;
                        if (frame != null)
                        {
                            frame.DoNavigateToEntity(ent);
                        }
                        break;
                    case InformationViewKinds.GraphView:
                        break;
                }
            };

            tb.ContextMenu = new ContextMenu();
            var contextMenu = new MenuItem();
            contextMenu.Header = "Delete";
            contextMenu.Click += (o2, e3) =>
                {
                    // Nothing is removed unless the user confirms.
                    MessageBoxResult result = MessageBox.Show("Do you want to unmark this item as the same?", "DalviRia", MessageBoxButton.YesNo, MessageBoxImage.Question);

                    if(result == System.Windows.MessageBoxResult.Yes)
                    {
                        // Remove from both ends
                        var outcomeOK = ZALVIRIO.Core.SystemInformationModel.Instance.RemoveLink(sourceEntity, ent, same, persist: true);

                        // The refresh below runs whether or not the removal succeeded; only the
                        // success message depends on the outcome.
                        if (outcomeOK)
                            MessageBox.Show("These items are no longer marked as the same", "DalviRia");

                        // Refresh
                        List<IEntity> ents = new List<IEntity>();
                        // A new one-element list triggers DataContextChanged, which reloads the
                        // whole panel for the source entity.
                        ents.Add(sourceEntity);
                        DataContext = ents;
                    }
                };

            tb.ContextMenu.Items.Add(contextMenu);

            sp.Children.Add(tb);

            this.alternativeNames.Children.Add(sp);

            return true;
        }

        /// <summary>
        /// Appends one RelationItem for the tuple to RelatedItems and returns c + 1, for example 4
        /// when c is 4 on entry… returns 5. The caller uses the running count to decide whether the
        /// list has anything to show.
        /// </summary>
        private int AddLinkToLinksSection(int c, Tuple<IEntity, EntityRef> refer, IEntity sourceEntity)
        {
            // Add it to linkItems
            var relatedItem = refer.Item1;
            // Item2 is the relation reference; it supplies both the stored Relation and the
            // display name used for grouping.
            var ablkKind = refer.Item2;

            c = c + 1;

            // Now add a RelationItem
            var semanticLink = SystemInformationModel.Instance.GetRelationshipDisplayName(ablkKind, false);

            var relationItem = new RelationItem();
            // The current side is always the panel's SelectedEntity, even for links gathered from
            // a same-entity. Link removal later acts on this pair.
            relationItem.CurrentItem = SelectedEntity;
            relationItem.RelatedItem = relatedItem;
            relationItem.CurrentItemKindName = ZALVIRIO.Core.SystemInformationModel.Instance.GetEntityKindDiplayName(relationItem.CurrentItem.Kind);
            relationItem.RelatedItemKindName = ZALVIRIO.Core.SystemInformationModel.Instance.GetEntityKindDiplayName(relationItem.RelatedItem.Kind);
            relationItem.Relation = ablkKind;
            relationItem.ItemToName = relationItem.RelatedItem.Title;
            // RelatedItemDisplayName and RelationName are the properties that relatedItemsView
            // sorts and groups on.
            relationItem.RelatedItemDisplayName = relatedItem.Title;
            relationItem.RelationName = semanticLink;
            this.RelatedItems.Add(relationItem);

            return c;


        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Deletes the link behind a link-list context menu item. The menu item's DataContext is
        /// the RelationItem bound to the list row.
        /// </summary>
        private void relatedItemListBoxItemContextMenuItem_Click(object sender, RoutedEventArgs e)
        {
            var m = sender as MenuItem;

            if (m == null)
                return;

            var dc = m.DataContext;

            if (dc == null)
                return;

            RelationItem relItem = null;

            try
            {
                relItem = dc as RelationItem;

                if (relItem == null)
                    return;
            }
            catch
            {
                if (relItem == null)
                    return;
            }

            MessageBoxResult result = MessageBox.Show("Do you want to delete this link?", "DalviRia", MessageBoxButton.YesNo, MessageBoxImage.Question);

            if (result == System.Windows.MessageBoxResult.Yes)
            {
                // Removes the relation between the RelationItem's current and related entities and
                // persists the change.
                var linkRemoved = SystemInformationModel.Instance.RemoveLink(relItem.CurrentItem, relItem.RelatedItem, relItem.Relation, persist: true);

                // On failure the user is warned, but the panel is still reloaded, so the list
                // shows whatever state the removal left.
                if (!linkRemoved)
                    MessageBox.Show("Sorry but something wrong happened and links might not been correctly removed from both items. Try again.", "DalviRia");

                // Refresh
                List<IEntity> ents = new List<IEntity>();
                // A new list re-triggers DataContextChanged and rebuilds the link list for the
                // current item.
                ents.Add(relItem.CurrentItem);
                DataContext = ents;
            }


        }

        /// <summary>
        /// Plays the matching storyboard and then flips the flag, so IsExpanded reflects the pane
        /// state once the animation has started.
        /// </summary>
        private void toggleVisibilityStateButton_Click(object sender, RoutedEventArgs e)
        {
            if (!_entityDetailsPaneVisible)
            {
                ShowEntityDetailsPane();
                _entityDetailsPaneVisible = true;
            }
            else
            {
                HideEntityDetailsPane();
                _entityDetailsPaneVisible = false;
            }
        }

        /// <summary>Opens the pane, as its toggle button does.</summary>
        internal void Expand()
        {
            // Reuses the toggle path so the flag stays in step with the animation. The handler
            // ignores its arguments, so null event args are fine.
            if (!_entityDetailsPaneVisible)
                toggleVisibilityStateButton_Click(this, null);
        }

        private void HideEntityDetailsPane()
        {
            // The storyboards are taken from the control's resources by key.
            this.BeginStoryboard((Storyboard)this.Resources["collapseStoryBoard"]);
        }

        private void ShowEntityDetailsPane()
        {
            this.BeginStoryboard((Storyboard)this.Resources["expandStoryBoard"]);
        }

        private void showMorePropertiesButton_Click(object sender, RoutedEventArgs e)
        {
            // Opens the selected entity's full properties through the global frame cast to
            // ZALVIRIO.WPF.Frame.
            var frame = SystemInformationModel.Instance.Frame as ZALVIRIO.WPF.Frame;
            frame.DoEntityShowProperties(this.SelectedEntity);
        }

        /// <summary>
        /// Removes every link of SelectedEntity after confirmation and persists the change. It only
        /// warns on failure and does not reload the panel here.
        /// </summary>
        private void deleteAllLinksContextMenu_Click(object sender, RoutedEventArgs e)
        {
            var ent = SelectedEntity;

            MessageBoxResult result = MessageBox.Show("Do you want to delete all links?", "DalviRia", MessageBoxButton.YesNo, MessageBoxImage.Question);

            if (result == System.Windows.MessageBoxResult.Yes)
            {
                var outcome = SystemInformationModel.Instance.RemoveAllLinks(ent, persist: true);

                if (!outcome)
                    MessageBox.Show("Sorry but I couldn't remove all links. Try again.", "DalviRia");

            }
        }

        private void linkWithOtherEntityButton_Click(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Only acts in the spatial view. A single selection opens one entity in the graph view;
        /// otherwise the multi-selection list is sent.
        /// </summary>
        private void showCurrentEntityConnectionsGraph_Click(object sender, RoutedEventArgs e)
        {
            var ent = this.SelectedEntity;

            switch (ParentViewKind)
            {
                case InformationViewKinds.SpatialView:
                    if (ent != null)
                        SystemInformationModel.Instance.ShowEntityInGraphView(ent);
                    else
                    {
                        if (SelectedEntities != null)
                            SystemInformationModel.Instance.ShowEntitiesInGraphView(SelectedEntities);
                    }
                    break;

                case InformationViewKinds.GraphView:

                    break;
            }
        }

        /// <summary>
        /// Minimizes the parent window before showing the entity in the zoomable space, so
        /// ParentWindow must be set.
        /// </summary>
        private void showCurrentEntityInZoomableSpaceButton_Click(object sender, RoutedEventArgs e)
        {
            var ent = this.SelectedEntity;
            this.ParentWindow.WindowState = System.Windows.WindowState.Minimized;
            SystemInformationModel.Instance.ShowEntityInZoomableSpace(ent);
        } 


        /// <summary>
        /// Opens the description editor for the single selected entity, owned by the parent window;
        /// it does nothing without a selection.
        /// </summary>
        private void editDescriptionHyperlink_Click(object sender, RoutedEventArgs e)
        {
            var ent = this.SelectedEntity;

            if (ent == null)
                return;

            SystemInformationModel.Instance.ShowEditDescriptionForEntity(ent, this.ParentWindow);
        }

        /// <summary>
        /// Opens the key-date editor for the selected entity, owned by the parent window; it does
        /// nothing without a selection.
        /// </summary>
        private void editCreatedDateHyperlink_Click(object sender, RoutedEventArgs e)
        {
            var ent = this.SelectedEntity;

            if (ent == null)
                return;

            SystemInformationModel.Instance.ShowEditKeyDateForEntity(ent, this.ParentWindow);
        }

        /// <summary>
        /// Opens the link dialog through the global frame for the selected entity, owned by the
        /// parent window.
        /// </summary>
        private void addLinksHyperlink_Click(object sender, RoutedEventArgs e)
        {
            var ent = this.SelectedEntity;

            var frame = SystemInformationModel.Instance.Frame as ZALVIRIO.WPF.Frame;
            frame.DoShowLinkWithOtherEntityDialog(ent, this.ParentWindow);
        }

        /// <summary>
        /// Right-clicking the thumbnail replaces it with a user-chosen JPEG or PNG file. It does
        /// nothing without a selection or for the abstract kind.
        /// </summary>
        private void imageEntityThumbnail_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (SelectedEntity == null)
                return;

            if (SelectedEntity.Kind == "DalviRia.Kinds.AbstractKind")
                return;

            // Allow change image thumbnail OK
            CommonOpenFileDialog cofd = new CommonOpenFileDialog("Choose a thumbnail image for this item");
            // Only one real file-system file can be chosen, and the two filters limit the dialog
            // to the listed extensions.
            cofd.AllowNonFileSystemItems = false;
            cofd.Multiselect = false;
            cofd.Filters.Add(new CommonFileDialogFilter("JPEG Image", "*.jpg,*.jpeg"));
            cofd.Filters.Add(new CommonFileDialogFilter("PNG Image", "*.png"));

            // The dialog is modal to the parent window; any result other than OK, such as cancel,
            // ends the handler.
            var result = cofd.ShowDialog(this.ParentWindow);

            // Nothing selected
            if (result != CommonFileDialogResult.Ok)
                return;

            // Get first selected item
            if (!File.Exists(cofd.FileName))
            {
                // Covers a file that is missing or has been removed after it was picked.
                MessageBox.Show("Sorry but the selected file is unaccessable or no longer exists. Try again.", "DalviRia");
                return;
            }

            // The thumbnail provider takes a list of paths, so the single chosen file is wrapped
            // in one.
            List<string> paths = new List<string>();
            paths.Add(cofd.FileName);

            ThumbnailProviderFactory.Instance.DownloadAndSetThumbnail(this.SelectedEntity, paths);

            // Send change action for persistance
            // and ui refresh
            
            this.SelectedEntity.SaveChanges(ChangeActions.Updated | ChangeActions.Propagate | ChangeActions.Remote);
            // Raising change notifications for both thumbnail properties lets the small and large
            // bound images reload.
            this.SelectedEntity.Changed("Thumbnail");
            this.SelectedEntity.Changed("LargeThumbnail");
        }

        private void addPropertyHyperlink_Click(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Edits the value of a clicked property row in place with a dialog that matches the
        /// property's type, then saves the entity and reloads the property list.
        /// </summary>
        private void currentPropertyGrid_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender == null)
                return;

            Grid g = sender as Grid;

            if (g == null)
                return;

            if (g.DataContext == null)
                return;

            Property prop = g.DataContext as Property;

            if (prop == null)
                return;

            // Properties unknown to the ontology index are ignored.
            if (OntologyGraph.Instance.PropertiesIndex.ContainsKey(prop.Id))
            {
                var appProp = OntologyGraph.Instance.PropertiesIndex[prop.Id];

                // Check if hidden...
                if (appProp.IsHidden)
                    return;

                //... or an system control property
                if (appProp.AppId != Guid.Empty.ToString())
                    return;

                // Only visible custom definitions whose AppId matches Guid.Empty's string form can
                // be edited here; any other definition returns without a dialog.
                if (!appProp.IsCustomOntologyType)
                    return;

                // Edit Value
                // create persist it in Universe as well
                var changed = false;
                // Each case pre-fills its dialog with the current value converted to the dialog's
                // type and writes the new value back only when the dialog returns true. Types
                // without a case leave changed false.
                switch (appProp.PropertyType)
                {
                    case PropertyTypesEnum.Text:
                        var editTextValueDialog = new EditDescriptionDialog("Edit " + appProp.PropertyKindDisplayNameSingular);
                        editTextValueDialog.Value = prop.Value.ToString();
                        if (editTextValueDialog.ShowDialog().Value)
                        {
                            prop.Value = editTextValueDialog.Value;
                            changed = true;
                        }
                        break;

                    case PropertyTypesEnum.Number:
                        var editIntValueDialog = new EditNumberDialog("Edit " + appProp.PropertyKindDisplayNameSingular);
                        editIntValueDialog.Value = Convert.ToInt32(prop.Value);
                        if (editIntValueDialog.ShowDialog().Value)
                        {
                            prop.Value = editIntValueDialog.Value;
                            changed = true;
                        }
                        break;

                    case PropertyTypesEnum.DoubleNumber:
                        var editDoubleValueDialog = new EditDoubleNumberDialog("Edit " + appProp.PropertyKindDisplayNameSingular);
                        editDoubleValueDialog.Value = Convert.ToDouble(prop.Value);
                        if (editDoubleValueDialog.ShowDialog().Value)
                        {
                            prop.Value = editDoubleValueDialog.Value;
                            changed = true;
                        }
                        break;

                    case PropertyTypesEnum.Time:
                        var editTimeValueDialog = new EditTimeDialog("Edit " + appProp.PropertyKindDisplayNameSingular);
                        editTimeValueDialog.Value = Convert.ToDateTime(prop.Value);
                        if (editTimeValueDialog.ShowDialog().Value)
                        {
                            prop.Value = editTimeValueDialog.Value;
                            changed = true;
                        }
                        break;

                    case PropertyTypesEnum.Date:
                        var editDateTimeValueDialog = new EditKeyDateDialog("Edit " + appProp.PropertyKindDisplayNameSingular);
                        editDateTimeValueDialog.Value = Convert.ToDateTime(prop.Value);
                        if (editDateTimeValueDialog.ShowDialog().Value)
                        {
                            prop.Value = editDateTimeValueDialog.Value;
                            changed = true;
                        }
                        break;

                    case PropertyTypesEnum.DateAndTime:
                        var editDateAndTimeDialog = new EditDateTimeDialog("Edit " + appProp.PropertyKindDisplayNameSingular);
                        editDateAndTimeDialog.Value = Convert.ToDateTime(prop.Value);
                        if (editDateAndTimeDialog.ShowDialog().Value)
                        {
                            prop.Value = editDateAndTimeDialog.Value;
                            changed = true;
                        }
                        break;

                }


                // Saves only when a value was actually changed, flagging a property change that is
                // propagated and sent remotely.
                if (changed)
                {
                    this.SelectedEntity.SaveChanges(ChangeActions.PropertyChanged | ChangeActions.Propagate | ChangeActions.Remote);

                    // Refresh
                    RefreshProperties();
                }
            }
        }

        /// <summary>
        /// Lets the user define a new custom property type preset to the given value type and
        /// entity kind, registers and saves it, then asks for a first value for the selected
        /// entity.
        /// </summary>
        private void ProposeToDefineAndEditNewProperty(PropertyTypesEnum desiredPropertyType, string desiredKind)
        {
            // A null argument opens the dialog for a new definition rather than an existing one.
            var editPropertyDialog = new AddNewOrEditPropertyDialog(null);
            editPropertyDialog.DesiredPropertyType = desiredPropertyType;
            editPropertyDialog.DesiredTargetEntityKind = desiredKind;

            var result = editPropertyDialog.ShowDialog();

            if (result == true)
            {
                // Add and register it as new application defined property
                List<AppPropertyDefinition> properties = new List<AppPropertyDefinition>();
                // Registration takes a list, so the single new definition is wrapped in one.
                properties.Add(editPropertyDialog.Property);

                SystemInformationModel.Instance.OntologyGraph.RegisterProperties(properties);

                // Persist new property type custom ontologies application wide
                var result2 = SystemInformationModel.Instance.OntologyGraph.TrySaveCustomOntologies();

                // The value dialog opens only if the custom ontologies were saved; on failure the
                // user sees a message and no value is asked for.
                if (result2)
                {
                    // add type to this entity
                    RefreshProperties();

                    // launch create this property type instance
                    OpenCreateNewPropertyValueWindowForGivenPropertyKind(editPropertyDialog.Property);
                }
                else
                    MessageBox.Show("Sorry but I was unable to save your custom property", "DalviRia");


                // Runs on both outcomes, so the new definition appears in the proposal list even
                // when saving failed.
                RefreshProperties();
            }
        }

        /// <summary>
        /// Asks for a value in a type-matched dialog, creates a property from the definition and
        /// adds it to the selected entity. Saving and reloading happen only when a value was
        /// accepted.
        /// </summary>
        private void OpenCreateNewPropertyValueWindowForGivenPropertyKind(AppPropertyDefinition appPropKind)
        {
            var changed = false;

            // No dialog is pre-filled because the property does not exist yet; types without a
            // case add nothing.
            switch (appPropKind.PropertyType)
            {
                case PropertyTypesEnum.Text:

                    var editTextValueDialog = new EditDescriptionDialog("Edit " + appPropKind.PropertyKindDisplayNameSingular);
                    if (editTextValueDialog.ShowDialog().Value)
                    {
                        this.SelectedEntity.Properties.Add(appPropKind.CreateProperty(editTextValueDialog.Value)) ;
                        changed = true;
                    }
                    break;

                case PropertyTypesEnum.Number:

                    var editIntValueDialog = new EditNumberDialog("Edit " + appPropKind.PropertyKindDisplayNameSingular);
                    if (editIntValueDialog.ShowDialog().Value)
                    {
                        this.SelectedEntity.Properties.Add(appPropKind.CreateProperty(editIntValueDialog.Value)); ;
                        changed = true;
                    }
                    break;


                case PropertyTypesEnum.DoubleNumber:

                    var editDoubleValueDialog = new EditDoubleNumberDialog("Edit " + appPropKind.PropertyKindDisplayNameSingular);
                    if (editDoubleValueDialog.ShowDialog().Value)
                    {
                        this.SelectedEntity.Properties.Add(appPropKind.CreateProperty(editDoubleValueDialog.Value)); ;
                        changed = true;
                    }
                    break;


                case PropertyTypesEnum.Time:

                    var editTimeValueDialog = new EditTimeDialog("Edit " + appPropKind.PropertyKindDisplayNameSingular);
                    if (editTimeValueDialog.ShowDialog().Value)
                    {
                        this.SelectedEntity.Properties.Add(appPropKind.CreateProperty(editTimeValueDialog.Value)); ;
                        changed = true;
                    }
                    break;


                case PropertyTypesEnum.Date:

                    var editDateValueDialog = new EditKeyDateDialog("Edit " + appPropKind.PropertyKindDisplayNameSingular);
                    if (editDateValueDialog.ShowDialog().Value)
                    {
                        this.SelectedEntity.Properties.Add(appPropKind.CreateProperty(editDateValueDialog.Value)); ;
                        changed = true;
                    }
                    break;


                case PropertyTypesEnum.DateAndTime:

                    var editDateAndTimeValueDialog = new EditDateTimeDialog("Edit " + appPropKind.PropertyKindDisplayNameSingular);
                    if (editDateAndTimeValueDialog.ShowDialog().Value)
                    {
                        this.SelectedEntity.Properties.Add(appPropKind.CreateProperty(editDateAndTimeValueDialog.Value)); ;
                        changed = true;
                    }
                    break;
            }

            // Refresh
            if (changed)
            {
                // Once the entity holds the property, RefreshProperties drops this definition from
                // PropertiesToAdd.
                this.SelectedEntity.SaveChanges(ChangeActions.PropertyChanged | ChangeActions.Propagate | ChangeActions.Remote);
                RefreshProperties();
            }
        }

        /// <summary>
        /// A drop-down entry's DataContext is one of the PropertiesToAdd definitions; clicking it
        /// starts adding a value of that kind.
        /// </summary>
        private void DropDownMenuItem_Click(object sender, RoutedEventArgs e)
        {
            if (sender == null)
                return;

            DropDownMenuItem b = sender as DropDownMenuItem;

            if (b == null)
                return;

            var dc = b.DataContext;

            if (dc == null)
                return;

            AppPropertyDefinition appPropKind = dc as AppPropertyDefinition;

            if (appPropKind == null)
                return;

            // There it is...
            // Launch EditionView
            this.OpenCreateNewPropertyValueWindowForGivenPropertyKind(appPropKind);

            return;

        }

        /// <summary>
        /// Each type entry below starts defining a new custom property of one value type, targeted
        /// at the selected entity's kind; SelectedEntity must be set.
        /// </summary>
        private void textDropDownMenuItem_Click(object sender, RoutedEventArgs e)
        {
            this.ProposeToDefineAndEditNewProperty(PropertyTypesEnum.Text, this.SelectedEntity.Kind);
        }

        private void intDropDownMenuItem_Click(object sender, RoutedEventArgs e)
        {
            this.ProposeToDefineAndEditNewProperty(PropertyTypesEnum.Number, this.SelectedEntity.Kind);
        }

        private void dateTimeDropDownMenuItem_Click(object sender, RoutedEventArgs e)
        {
            this.ProposeToDefineAndEditNewProperty(PropertyTypesEnum.DateAndTime, this.SelectedEntity.Kind);
        }

        private void dateDropDownMenuItem_Click(object sender, RoutedEventArgs e)
        {
            this.ProposeToDefineAndEditNewProperty(PropertyTypesEnum.Date, this.SelectedEntity.Kind);
        }

        private void timeDropDownMenuItem_Click(object sender, RoutedEventArgs e)
        {
            this.ProposeToDefineAndEditNewProperty(PropertyTypesEnum.Time, this.SelectedEntity.Kind);
        }

        private void doubleDropDownMenuItem_Click(object sender, RoutedEventArgs e)
        {
            this.ProposeToDefineAndEditNewProperty(PropertyTypesEnum.DoubleNumber, this.SelectedEntity.Kind);
        }

        /// <summary>
        /// Deletes the clicked property from the selected entity. Only the first property with that
        /// id is removed; any others with the same id stay.
        /// </summary>
        private void currentPropertyItemDeleteMenuItem_Click(object sender, RoutedEventArgs e)
        {
            if (sender == null)
                return;

            MenuItem b = sender as MenuItem;

            if (b == null)
                return;

            var dc = b.DataContext;

            if (dc == null)
                return;

            Property currentProperty = dc as Property;

            if (currentProperty == null)
                return;

            IEntity ent = this.SelectedEntity;

            if (ent == null)
                return;

            var currentProps = ent.Properties.Where(p => p.Id == currentProperty.Id).ToList();

            if (currentProps.Count == 0)
                return;

            ent.Properties.Remove(currentProps.FirstOrDefault());
            // Re-initialises the entity's property state after the list changes.
            ent.InitProps(); // Init Prop to refresh...

            // The delete is saved with its own change flag, then propagated and sent remotely like
            // the other edits.
            ent.SaveChanges(ChangeActions.PropertyDeleted | ChangeActions.Propagate | ChangeActions.Remote);

            // refresh it
            RefreshProperties();
        }

        /// <summary>
        /// Clicking a link row's text navigates to the related entity, in the spatial view only and
        /// only through a ZALVIRIO.WPF.Frame.
        /// </summary>
        private void relatedItemTextBlock_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var textBlock = sender as TextBlock;

            if (textBlock == null)
                return;

            var relationItem = textBlock.DataContext as RelationItem;

            if (relationItem == null)
                return;

            var targetItem = relationItem.RelatedItem;

            
            switch (ParentViewKind)
            {
                case InformationViewKinds.SpatialView:
                    ZALVIRIO.WPF.Frame frame = SystemInformationModel.Instance.Frame as ZALVIRIO.WPF.Frame;
                    if (frame != null)
                    {
                        frame.DoNavigateToEntity(targetItem);
                    }
                    break;
                case InformationViewKinds.GraphView:
                    break;
            }
            
        }


        /// <summary>
        /// Marking the event handled stops ScrollChanged from the list bubbling to ancestor
        /// handlers.
        /// </summary>
        private void linksList_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            e.Handled = true;
        }


        /// <summary>
        /// Marking the preview handled also marks the paired MouseWheel event. Handlers registered
        /// the normal way, on the list or its ancestors, then do not scroll with the wheel.
        /// </summary>
        private void linksList_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            e.Handled = true;
        }

#endregion
    }
}
