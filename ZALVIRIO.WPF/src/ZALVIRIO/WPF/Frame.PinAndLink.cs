/*
 * Switches the frame to a project space, links a local folder or a file to an app account, and
 * places dragged entities on the space canvas. DoFinishNavigateToSpace detaches the old Model's
 * event handlers, takes the model from _SIM.CurrentModel, binds the space title and rebuilds the
 * panels before firing a one-shot callback. Folder linking resolves the account, creates a bound
 * list on the dispatcher, starts a watch on the folder and then runs a modal import with the
 * semantic pipeline paused. GetFolderItemDataContainer maps one dropped folder to an account,
 * trying shared-folder apps before other local-folder apps. DoSpacePinEntities lays the dropped
 * entities out on a spiral around the drop point and then moves their cluster topic.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Controls;
using ZALVIRIO.Core;
using ZALVIRIO.WPF.Data;
using System.Windows;
using ZALVIRIO.Plugins;
using System.Collections.Generic;
using System.Windows.Data;
using System.Windows.Input;
using ZALVIRIO.Configuration.Settings;
using System.Windows.Threading;
using System.Windows.DataVisualization;
using ZALVIRIO.Semantic.Core;
using ZALVIRIO.Telemetry;

namespace ZALVIRIO.WPF;

public partial class Frame : UserControl, IFrame
{
    /// <summary>
    /// Completes navigation to the space of item; the optional action runs last, after the UI is
    /// rebuilt and telemetry is sent.
    /// </summary>
    private void DoFinishNavigateToSpace(IEntity item, Action action)
    {
        // The wait overlay is shown before any of the slower navigation and model work below.
        HiddenSpaceWaitLoad.Visibility = Visibility.Visible;
        DoNavigateToEntity(item, true);

        UpdateUserMarker(SemanticActionKinds.CreateUpdateMarker);
        // This step must come before Model is reassigned below, because the new Model is read from
        // _SIM.CurrentModel.
        UpdateCurrentModel(item.Id);

        // unbind all the events and bindings from previous space
        if (Model != null)
        {
            // Handlers are removed while Model still points at the previous space; once Model is
            // reassigned, the old model would keep raising these events into this frame.
            Model.OnEntityAdded -= OnEntityAdded;
            Model.OnEntityDeleted -= OnEntityDeleted;
            Model.OnEntityPositionChanged -= OnEntityPositionChanged;
            Model.OnEntityAddedToVisualCluster -= Model_OnEntityAddedToVisualCluster;
            Model.OnEntityRemovedFromVisualCluster -= Model_OnEntityRemovedFromVisualCluster;
            Model.OnVisualClusterCreated -= Model_OnVisualClusterCreated;
            Model.OnVisualClusterDeleted -= Model_OnVisualClusterDeleted;
        }

        // The next line uses Model without a null check, so the current model is expected to be a
        // Core.Model here.
        Model = _SIM.CurrentModel as Core.Model;

        Model.Title = _SIM.CurrentModel.Title;
        // Clearing the text first means the binding below starts from an empty title, not the
        // previous space's title.
        modelTitleTextBlock.Text = string.Empty; // to show binding starting from a clean point

        // The one-way binding to SpaceEntity.Title keeps the text block in step when the space is
        // renamed, with no extra code here.
        Binding modelTitleBinding = new Binding
        {
            Source = Model.SpaceEntity,
            Path = new PropertyPath("Title"),
            Mode = BindingMode.OneWay,
            UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
        };

        BindingOperations.SetBinding(modelTitleTextBlock, TextBlock.TextProperty, modelTitleBinding);


        // Runs only after Model and the title binding point at the new space.
        ModelApply();

        applicationsPanel.Visibility = Visibility.Visible;
        // In a project space the accounts list is shown and the apps list is collapsed, inside a
        // visible applications panel.
        appsStackPanel.Visibility = Visibility.Collapsed;
        accountsStackPanel.Visibility = Visibility.Visible;

        UpdateUnifiedListViewAccountFilters();

        ShowCurrentProjectName();
        ShowPopusForAppSourceBoundProjectSpace();

        // Both flags are combined, so a single save records the update and the marker.
        item.SaveChanges(SemanticActionKinds.CreateUpdate | SemanticActionKinds.CreateUpdateMarker);

        // The callback is one-shot: it is cleared after it runs, so a later navigation will not
        // repeat it. Callers must subscribe again before each navigation.
        if (OnFinishedNavigatingToSpace != null)
        {
            OnFinishedNavigatingToSpace();
            OnFinishedNavigatingToSpace = null;
        }

        this.Telemetry(OperationKind.NavigateToSpace, "");

        if (action != null) action();
    }

    private void DoShowMigrationDialog()
    {
    }

    private bool SpaceContainsLegacyFiles(ZALVIRIO.Core.Model model)
    {
        return true;
    }

    /// <summary>
    /// Does nothing if no account has this id, or if the account has no app or its app is not an
    /// ILocalFolderApp.
    /// </summary>
    private void AddListEntityForLinkToFolder(string relativeFolderPath, string title, string accountId, string accountRootFolder, Rect pos, string containerEntityKind)
    {
        // Ids are compared after lower-casing both sides. If several accounts match, the first one
        // is used.
        IAppAccount account = Core.Apps.AppManager.Instance.Accounts.Where(a => a.AccountId.ToString().ToLowerInvariant() == accountId.ToLowerInvariant()).FirstOrDefault();
        if (account == null) return;

        ICallavioApp app = account.App;
        if (app == null) return;

        ILocalFolderApp folderApp = app as ILocalFolderApp;
        if (folderApp == null) return;

        // sharedApp may be null. It only affects how the folder path is built.
        ISharedFolderApp sharedApp = app as ISharedFolderApp;

        string fullFolderPath = string.Empty;

        // A non-shared app with no root treats relativeFolderPath as already full. Otherwise the
        // two parts are joined, for example root "D:\Docs" and "Work" become "D:\Docs\Work".
        // Path.Combine ignores an empty first part, so a shared app with an empty root also ends
        // up with "Work".
        if (sharedApp == null && string.IsNullOrEmpty(accountRootFolder))
            fullFolderPath = relativeFolderPath;
        else
            fullFolderPath = Path.Combine(accountRootFolder, relativeFolderPath);

        // The check runs before anything is created, so a folder that is missing or out of reach
        // leaves the model unchanged.
        if (!Directory.Exists(fullFolderPath))
        {
            MessageBox.Show("This folder, \"" + fullFolderPath + "\", doesn't exist is not accessible. Can't add a link to it.", "DalviRia");
            return;
        }

        IEntity ent = null;

        // Invoke runs the block synchronously on the UI dispatcher at Background priority and
        // blocks until it finishes. This is why ent is already set when the import window reads it
        // below.
        Self.Dispatcher.Invoke(DispatcherPriority.Background, new Action(() =>
        {
            DateTime now = DateTime.UtcNow;

            // The new list gets a fresh lower-case GUID id, an empty member list and the current
            // UTC time.
            ent = Model.CreateAppSourceBoundList(title, containerEntityKind, pos, DateTime.UtcNow, new List<IEntity>(), Guid.NewGuid().ToString().ToLowerInvariant(), accountId);

            // With no root folder the list stores the full path. Otherwise it stores the relative
            // path, with the root kept in Props.AppRootFolder. The watch call below makes the same
            // choice.
            if (string.IsNullOrEmpty(accountRootFolder))
                ent.Uri = fullFolderPath;
            else
            {
                ent.Uri = relativeFolderPath;
                ent.Props.AppRootFolder = accountRootFolder;
            }

            ent.AppId = accountId.ToLowerInvariant();
            ent.SaveChanges(SemanticActionKinds.CreateUpdate | SemanticActionKinds.SafelySkipIfNotCreatedYet);

            this.Telemetry(OperationKind.AttendFolderInSpace, ent.Kind);

            if (string.IsNullOrEmpty(accountRootFolder))
            {
                folderApp.TryWatchShellItem(fullFolderPath, ent.Id, Model.Id, true);
            }
            else
            {
                folderApp.TryWatchShellItem(relativeFolderPath, ent.Id, Model.Id, true);
            }

            // The dictionary is created on first use and saved at once, before an entry is added.
            if (Model.SpaceEntity.DefaultAppSourceBoundListsIds == null)
            {
                Model.SpaceEntity.DefaultAppSourceBoundListsIds = new Dictionary<string, string>();
                Model.SpaceEntity.SaveChanges(SemanticActionKinds.CreateUpdate | SemanticActionKinds.SafelySkipIfNotCreatedYet);
            }

            var defaultApps = Model.SpaceEntity.DefaultAppSourceBoundListsIds;

            // Only the first folder list linked in a space becomes the default for this key. Later
            // links do not replace it.
            if (!defaultApps.ContainsKey("DalviRia.Apps.FileStore"))
            {
                Model.SpaceEntity.DefaultAppSourceBoundListsIds.Add("DalviRia.Apps.FileStore", ent.Id);
                Model.SpaceEntity.SaveChanges(SemanticActionKinds.CreateUpdate | SemanticActionKinds.SafelySkipIfNotCreatedYet);
            }

            // The query pane is opened once, and the preference is saved in the settings so it
            // persists.
            if (!_scrollByPaneVisible)
            {
                ShowScrollByPane();
                _scrollByPaneVisible = true;
                ConfigurationSettings.ShowQueryPane = true;
                ConfigurationManager.TrySaveSettings(ConfigurationSettings);
            }
        }));

        // The window is given the frame, the folder, the new list entity, the account and the drop
        // rectangle, and it does the import.
        var progressWindow = new System.Windows.Controls.Dialogs.FolderImportProgressWindow();
        progressWindow.ImportDataSource = $"{ent.Title} ({accountId})";
        progressWindow.PrepareForImport(this, fullFolderPath, ent, account, accountRootFolder, pos, progressWindow);

        // The semantic pipeline is paused while the modal import dialog is open and resumed when
        // it closes.
        SIM.SemanticPipelineProcessor.Pause();
        progressWindow.ShowDialog();
        SIM.SemanticPipelineProcessor.Continue();


        // Filters and panes are refreshed after the import, so the newly linked source shows up in
        // the unified list.
        UpdateUnifiedListViewAppSourcesFilters();
        UpdateUnifiedListAndSearchPaneUserInterface();
        SetUnifiedListViewFilters();

        // If the apps pane is open, which the visible back icon shows, it is closed.
        if (appsPaneButtonBackIcon.Visibility == Visibility.Visible)
            HideAppsPane(true);

        if (!_scrollByPaneVisible)
            ShowScrollByPane();

        this.Telemetry(OperationKind.AttendFolder, folderApp.Title);
    }

    /// <summary>
    /// Returns null when no account matches accountId, compared after lower-casing both sides.
    /// Otherwise it hands the work to Model.AddEntityLinkToFile with this frame's dispatcher and
    /// returns that method's result.
    /// </summary>
    public IEntity AddEntityForLinkToFile(string filePath, string title, string accountId, string accountRootFolder, Rect pos, IEntity list, bool isToBeIncludedIntoList)
    {
        var dispatcher = Self.Dispatcher;
        IAppAccount account = ZALVIRIO.Core.Apps.AppManager.Instance.Accounts.Where(a => a.AccountId.ToLowerInvariant() == accountId.ToLowerInvariant()).FirstOrDefault();
        if (account == null) return null;

        return Model.AddEntityLinkToFile(
            filePath,
            title,
            accountRootFolder,
            account,
            pos,
            dispatcher,
            list,
            isToBeIncludedIntoList,
            false,
            true,
            true);
    }

    /// <summary>
    /// Gets data object pumping the paths strings of selected files
    /// </summary>
    private bool GetFolderItemDataContainer(IDataObject data, out SharedFolderAppItemDataContainer container)
    {
        // container starts as null, so every false return leaves it null.
        container = null;

        string[] originalPathStrings = new List<string>().ToArray();

        try
        {
            // A failing GetData is logged, and the empty array is kept. GetData returns null when
            // there is no file-drop data, and the next check handles that.
            originalPathStrings = (string[])data.GetData(System.Windows.DataFormats.FileDrop);
        }
        catch (Exception excep)
        {
            Log.Exception(excep);
        }

        // Exactly one dropped path is accepted. Zero paths or several paths return false.
        if (originalPathStrings == null || originalPathStrings.Count() != 1)
            return false;

        var originalPathString = originalPathStrings.FirstOrDefault();

        // The path must exist as a directory and also pass the IsDirectory extension check.
        if (!Directory.Exists(originalPathString))
            return false;

        if (!originalPathString.IsDirectory())
            return false;

        List<IAppAccount> bindingAccounts = new List<IAppAccount>();
        List<ISharedFolderApp> sharedApps = new List<ISharedFolderApp>();

        // Shared-folder apps are checked first. Every app whose root contains the folder adds its
        // accounts, but only the first account found is tried.
        foreach (ZALVIRIO.Plugins.ISharedFolderApp app in Core.Apps.AppManager.Instance.Apps.OfType<ZALVIRIO.Plugins.ISharedFolderApp>().ToList())
        {
            List<IAppAccount> appAccounts;
            if (app.IsShellItemRootedInAppRoot(originalPathString, out appAccounts))
            {
                bindingAccounts.AddRange(appAccounts);
                sharedApps.Add(app);
            }
        }

        if (bindingAccounts.Count > 0)
        {
            var firstBindingAccount = bindingAccounts.FirstOrDefault();
            var firstSharedApp = (firstBindingAccount.App as ISharedFolderApp);

            // If this attempt fails, the method goes on to the local-folder apps below.
            if (firstSharedApp.TryGetSharedFolderAppItemDataContainerFromShellItem(originalPathString, firstBindingAccount, out container))
                return true;
        }

        // The list is reused for the second pass, which skips any app already matched as a
        // shared-folder app by Id.
        bindingAccounts.Clear();

        foreach (ILocalFolderApp app in Core.Apps.AppManager.Instance.Apps.OfType<ILocalFolderApp>())
        {
            if (sharedApps.Any(a => a.Id == app.Id))
                continue;

            List<IAppAccount> appAccounts;
            if (app.IsShellItemRootedInAppRoot(originalPathString, out appAccounts))
            {
                bindingAccounts.AddRange(appAccounts);
            }
        }

        // As in the first pass, only the first matching account's app is asked for the container.
        if (bindingAccounts.Count > 0)
        {
            var firstBindingAccount = bindingAccounts.FirstOrDefault();

            var firstApp = (firstBindingAccount.App as ILocalFolderApp);

            if (firstApp.TryGetSharedFolderAppItemDataContainerFromShellItem(originalPathString, firstBindingAccount, out container))
                return true;
        }

        // Reached when no app's root contains the folder, or when creating the container failed.
        return false;
    }

    private bool DoSpacePinEntities(IDataObject data)
    {
        // Becomes true once at least one entity is placed. Some early exits below also return
        // true, to report the drop as handled.
        bool result = false;

        // Drops that don't carry this container format return false.
        var entityData = data.GetData(ZALVIRIO.WPF.Data.DataFormats.UnifiedListSearchToZoomableSpaceDragDropContainer) as UnifiedListSearchToZoomableSpaceDragDropContainer;

        if (entityData == null) return false;
        this.Telemetry(OperationKind.PinEntities, "");

        // The lists and the apps' panes send Add, NavigateToEntityAction, Create or AutoSuggest…:
        // entities of this space are placed as Move places them, those of other spaces as search
        // results are.
        var action = entityData.Action;
        // For example, an Add action whose references all carry this Model.Id becomes Move, and a
        // single reference from another space makes it Search. An empty reference list passes All
        // and becomes Move.
        if (action != DataAction.Move && action != DataAction.Search)
            action = entityData.EntityReferences.All(r => r.ModelId == Model.Id) ? DataAction.Move : DataAction.Search;

        if (action == DataAction.Move)
        {
            var position = Mouse.GetPosition(CanvasControl);
            Point dropPosition = default;

            bool gotPosition = false;

            // Mouse drops take the canvas's corrected position. Stylus drops take the first touch
            // over the canvas. Any other input type gets no position and ends with an error
            // message and false.
            if (entityData.InputType == InputType.Mouse)
            {
                dropPosition = CanvasControl.GetCorrectPosition();
                gotPosition = true;
            }
            else if (entityData.InputType == InputType.Stylus)
            {
                List<TouchDevice> touches = CanvasControl.TouchesOver.ToList();

                if (touches.Count > 0)
                {
                    var t = touches.FirstOrDefault();

                    if (t != null)
                    {
                        dropPosition = t.GetTouchPoint(CanvasControl).Position;
                        gotPosition = true;
                    }
                }
            }

            if (!gotPosition)
            {
                MessageBox.Show("I failed to find a position to put your items in", "DalviRia", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }

            List<ZALVIRIO.Core.IEntity> dragEntities = new List<ZALVIRIO.Core.IEntity>();

            foreach (var item in entityData.EntityReferences)
            {
                ZALVIRIO.Core.IEntity etoMove = null;
                // References that fail to resolve are skipped. Entities from other spaces are left
                // out in the Move case.
                if (!SIM.TryResolve(item, out etoMove)) continue;

                if (etoMove.ModelContext.Id == Model.Id) dragEntities.Add(etoMove);
            }

            // When references were given but none belong to this space, the user is told so. With
            // no references at all, the method returns quietly. Both cases return true.
            if (dragEntities.Count == 0 && entityData.EntityReferences.Count > 0)
            {
                MessageBox.Show("Sorry but I can't add items from other project spaces to your project spaces. Check back again after future updates.",
                    "DalviRia", MessageBoxButton.OK, MessageBoxImage.Error);
                return true;
            }
            else if (dragEntities.Count == 0 && entityData.EntityReferences.Count == 0)
            {
                return true;
            }

            int entitiesCount = dragEntities.Count;
            double entityWidth = dragEntities.FirstOrDefault().ZPos.Width;
            double entityHeight = dragEntities.FirstOrDefault().ZPos.Height;

            // One spiral point is made per entity around the drop position, spaced by the
            // configured width. Point i goes to entity i.
            var points = SpiralVisualization.GetEqiDistantSpiralPoints(dropPosition, entitiesCount, ConfigurationSettings.SpiralVisualizationWidth);

            for (int i = 0; i < entitiesCount; i++)
            {
                var entityToPutToSpace = dragEntities[i];
                var itemPosition = points[i];

                // Each point becomes the entity's centre. For example, point (500,300) and a
                // 200×100 entity give a top-left corner of (400,250).
                double x = (itemPosition.X) - entityToPutToSpace.ZPos.Width / 2;
                double y = (itemPosition.Y) - entityToPutToSpace.ZPos.Height / 2;

                Point dropPositionOfEntity = new Point(x, y);

                entityToPutToSpace.IsNotInSpace = false;

                // An entity is taken out of its holding list, looked up by HoldingListId, and its
                // flag is cleared only when that list is found.
                if (entityToPutToSpace.IsPartOfAppSourceBoundList)
                {
                    var holdingList = entityToPutToSpace.ModelContext.Lists.Where(l => l.ListEntity.Id == entityToPutToSpace.HoldingListId).FirstOrDefault();
                    if (holdingList != null)
                    {
                        entityToPutToSpace.ModelContext.TryRemoveEntityFromList(holdingList.ListEntity, entityToPutToSpace);
                        entityToPutToSpace.IsPartOfAppSourceBoundList = false;
                    }
                }

                entityToPutToSpace.IsChanged = true;

                Rect oldPos = entityToPutToSpace.ZPos;
                // Only the position changes. The entity keeps its width and height.
                Rect newPos = new Rect(dropPositionOfEntity.X, dropPositionOfEntity.Y, oldPos.Width, oldPos.Height);

                entityToPutToSpace.ZPos = newPos;

                entityToPutToSpace.SaveChanges(SemanticActionKinds.CreateUpdate);

                // The app-source-bound list that holds the entity is told to refresh, so it
                // reflects the move that was just saved.
                var holdingAppSourceBoundList = Model.AppSourceBoundLists.Where(a => a.ListEntity.Id == entityToPutToSpace.HoldingAppSourceBoundListId).FirstOrDefault();
                if (holdingAppSourceBoundList != null)
                    holdingAppSourceBoundList.Entities.NotifyRefreshCollection();

                // The spatial and cluster indexes are updated after ZPos changes, so lookups use
                // the new position.
                Model.TryUpdateSpatialIndex(entityToPutToSpace);
                Model.TryUpdateVisualClustersIndex(entityToPutToSpace);

                entityToPutToSpace.IsChanged = true;
                result = true;

                // The canvas and panes are refreshed after each entity, not once at the end.
                UpdateVisualCollection();
                UpdateUnifiedListAndSearchPaneUserInterface();
            }

            // Uses the cluster of the first dropped entity. Its topic is moved relative to the
            // dropped entity with the smallest Y, which is the topmost on the canvas.
            var firstEntity = dragEntities.First();
            var cluster = firstEntity.ModelContext.VisualClusters.Where(v => v.Topic.Id == firstEntity.ClusterId).FirstOrDefault();
            var topEntityClusterTopic = cluster?.Topic;
            if (cluster != null && topEntityClusterTopic != null)
            {
                var topEntity = dragEntities.MinBy(e => e.ZPos.Y);
                Rect newTopicPosition = Rect.Empty;

                // These fixed sizes are passed to the indexer, which uses them to compute where
                // the topic goes.
                double thumbnailWidth = 266;
                double captionHeight = 105;
                double footerHieght = 76;

                if (topEntityClusterTopic.ModelContext.VisualClustersIndexer.TryGetVisualClusterPositionForTopEntity(topEntity, thumbnailWidth, footerHieght, captionHeight, out newTopicPosition))
                {
                    topEntityClusterTopic.ZPos = newTopicPosition;
                    topEntityClusterTopic.SaveChanges(SemanticActionKinds.CreateUpdate);
                }
            }
            else
            {
                // Shown when no visual cluster has the first entity's ClusterId as its topic id.
                MessageBox.Show("Failed to find visual cluster");
            }
        }

        // Follows the same steps as the Move case, but each dropped reference first gets a
        // matching entity inside this space.
        if (action == DataAction.Search)
        {
            Point dropPosition = default;

            bool gotPosition = false;
            if (entityData.InputType == InputType.Mouse)
            {
                dropPosition = CanvasControl.GetCorrectPosition();
                gotPosition = true;
            }
            else if (entityData.InputType == InputType.Stylus)
            {
                List<TouchDevice> touches = CanvasControl.TouchesOver.ToList();

                if (touches.Count > 0)
                {
                    var t = touches.FirstOrDefault();

                    if (t != null)
                    {
                        dropPosition = t.GetTouchPoint(CanvasControl).Position;
                        gotPosition = true;
                    }
                }
            }

            if (!gotPosition)
            {
                MessageBox.Show("I failed to find a position to put your items in", "DalviRia", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }


            // foreign entities can be of any space

            List<ZALVIRIO.Core.IEntity> foreignEntities = new List<ZALVIRIO.Core.IEntity>();

            foreach (var item in entityData.EntityReferences)
            {
                ZALVIRIO.Core.IEntity etoAdd = null;
                if (!SIM.TryResolve(item, out etoAdd)) continue;

                // Clone the incoming entity
                // relate incoming entity to the clone 
                // add the clone to the current model
                var resolvedToAddEntities = Model.Entities.Where(en => en.IsLive && en.Related.Any(ef => ef.EntityId == item.EntityId && ef.ModelId == item.ModelId && ef.Relation == item.Relation)).ToList();

                ZALVIRIO.Core.IEntity foreignEntity = null;

                if (resolvedToAddEntities.Count > 0)
                {
                    foreignEntity = resolvedToAddEntities.First(); // localized IEntity representing etoAdd
                }
                else
                {
                    // Otherwise a new entity is created with a fresh id, the source's title and
                    // kind, and a 100×100 size at the origin. It is added to Model and related to
                    // the source as "SameEntity", carrying the reference's agent and confidence.
                    foreignEntity = new ZALVIRIO.Core.Entity(Guid.NewGuid().ToString(), etoAdd.Title, DateTime.UtcNow, new Rect(0, 0, 100, 100), etoAdd.Kind);
                    Model.Add(foreignEntity);
                    foreignEntity.AddRelatedEntity(etoAdd, "SameEntity", item.AgentIdChanger, false, true, item.Confidence);
                }

                if (foreignEntity == null) continue;

                // Only entities whose ModelContext is this space are placed.
                if (foreignEntity.ModelContext.Id == Model.Id) foreignEntities.Add(foreignEntity);
            }

            // The messages and return values match the Move case for the same conditions.
            if (foreignEntities.Count == 0 && entityData.EntityReferences.Count > 0)
            {
                MessageBox.Show("Sorry but I can't add items from other project spaces to your project spaces. Check back again after future updates.",
                    "DalviRia", MessageBoxButton.OK, MessageBoxImage.Error);
                return true;
            }
            else if (foreignEntities.Count == 0 && entityData.EntityReferences.Count == 0)
            {
                return true;
            }

            int entitiesCount = foreignEntities.Count;
            double entityWidth = foreignEntities.FirstOrDefault().ZPos.Width;
            double entityHeight = foreignEntities.FirstOrDefault().ZPos.Height;

            var points = SpiralVisualization.GetEqiDistantSpiralPoints(dropPosition, entitiesCount, ConfigurationSettings.SpiralVisualizationWidth);

            for (int i = 0; i < entitiesCount; i++)
            {
                var entityToPutToSpace = foreignEntities[i];
                var itemPosition = points[i];

                // A new 100×100 entity centred on the point (500,300) gets a top-left corner of
                // (450,250).
                double x = (itemPosition.X) - entityToPutToSpace.ZPos.Width / 2;
                double y = (itemPosition.Y) - entityToPutToSpace.ZPos.Height / 2;

                Point dropPositionOfEntity = new Point(x, y);

                entityToPutToSpace.IsNotInSpace = false;

                if (entityToPutToSpace.IsPartOfAppSourceBoundList)
                {
                    var holdingList = entityToPutToSpace.ModelContext.Lists.Where(l => l.ListEntity.Id == entityToPutToSpace.HoldingListId).FirstOrDefault();
                    if (holdingList != null)
                    {
                        entityToPutToSpace.ModelContext.TryRemoveEntityFromList(holdingList.ListEntity, entityToPutToSpace);
                        entityToPutToSpace.IsPartOfAppSourceBoundList = false;
                    }
                }

                entityToPutToSpace.IsChanged = true;

                Rect oldPos = entityToPutToSpace.ZPos;
                Rect newPos = new Rect(dropPositionOfEntity.X, dropPositionOfEntity.Y, oldPos.Width, oldPos.Height);

                entityToPutToSpace.ZPos = newPos;

                entityToPutToSpace.SaveChanges(SemanticActionKinds.CreateUpdate);

                var holdingAppSourceBoundList = Model.AppSourceBoundLists.Where(a => a.ListEntity.Id == entityToPutToSpace.HoldingAppSourceBoundListId).FirstOrDefault();
                if (holdingAppSourceBoundList != null)
                    holdingAppSourceBoundList.Entities.NotifyRefreshCollection();

                Model.TryUpdateSpatialIndex(entityToPutToSpace);
                Model.TryUpdateVisualClustersIndex(entityToPutToSpace);

                entityToPutToSpace.IsChanged = true;
                result = true;

                UpdateVisualCollection();
                UpdateUnifiedListAndSearchPaneUserInterface();
            }

            // The topic is repositioned the same way as in the Move case.
            var firstEntity = foreignEntities.First();
            var cluster = firstEntity.ModelContext.VisualClusters.Where(v => v.Topic.Id == firstEntity.ClusterId).FirstOrDefault();
            var topEntityClusterTopic = cluster?.Topic;
            if (cluster != null && topEntityClusterTopic != null)
            {
                var topEntity = foreignEntities.MinBy(e => e.ZPos.Y);
                Rect newTopicPosition = Rect.Empty;

                double thumbnailWidth = 266;
                double captionHeight = 105;
                double footerHieght = 76;

                if (topEntityClusterTopic.ModelContext.VisualClustersIndexer.TryGetVisualClusterPositionForTopEntity(topEntity, thumbnailWidth, footerHieght, captionHeight, out newTopicPosition))
                {
                    topEntityClusterTopic.ZPos = newTopicPosition;
                    topEntityClusterTopic.SaveChanges(SemanticActionKinds.CreateUpdate);
                }
            }
            else
            {
                MessageBox.Show("Failed to find visual cluster");
            }
        }

        // True when any entity was placed in either case.
        return result;
    }
}
