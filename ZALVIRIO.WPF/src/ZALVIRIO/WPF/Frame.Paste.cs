/*
 * Handles paste and drag-and-drop into the zoomable space, for entities from this model and for
 * files, images or text from outside. ProcessDataObject is the single entry point for both
 * DoSpacePaste, which reads the clipboard, and DoDrop, which reads the drag data. It tries the
 * app's own data formats in a fixed order and hands each one to a helper that moves, copies or
 * links entities. When no helper reports success, it falls back to bitmap, file, text and
 * mail-attachment import. Copying dispatches on the entity's kind string to a per-kind routine
 * that builds a new entity, copying any backing files it has.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Dialogs;
using System.Windows.Input;
using System.Windows.Threading;
using ZALVIRIO.WPF.Data;
using Clipboard = System.Windows.Clipboard;
using DataFormats = ZALVIRIO.WPF.Data.DataFormats;
using DataObject = System.Windows.DataObject;
using DragEventArgs = System.Windows.DragEventArgs;
using ListView = System.Windows.Controls.ListView;
using Microsoft.Office.Outlook;
using Microsoft.WindowsAPICodePack.Dialogs;
using Microsoft.WindowsAPICodePack.Shell;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ZALVIRIO.Core;
using ZALVIRIO.Semantic;

namespace ZALVIRIO.WPF
{
    public partial class Frame : System.Windows.Controls.UserControl, IFrame
    {

        #region Paste and Drop

        /// <summary>
        /// Moves an entity taken from an app-source-bound list onto the canvas at the pointer. It
        /// returns true only when the entity was found, a pointer position could be read and the
        /// move was saved. It returns false when the data has no container, comes from another
        /// model base, or is not a Link action.
        /// </summary>
        private bool DoSpacePasteOrLinkEntities (IDataObject data)
        {
            // Starts true so that each of the two checks below can turn it off, and either one
            // alone is enough to stop the move.
            bool result = true;

            AppSourceBoundFileSystemDataContainer appSourceBoundFileSystemData = 
                data.GetData (DataFormats.AppSourceBoundFileSystemDataContainer) 
                as AppSourceBoundFileSystemDataContainer;

            if (appSourceBoundFileSystemData != null)
            {
                Telemetry (ZALVIRIO.Telemetry.OperationKind.DuplicateEntity);

                List<string> entitiesIds = appSourceBoundFileSystemData.EntitiesIds;
                Point offset = appSourceBoundFileSystemData.Offset;
                Point position = Mouse.GetPosition (CanvasControl);

                // Entity ids are only meaningful inside the model they came from, so data from a
                // different base folder is refused.
                if (Model.BaseFolder != appSourceBoundFileSystemData.ModelBase)
                {
                    result = false;
                }

                if (appSourceBoundFileSystemData.Action != DataAction.Link)
                {
                    result = false;
                }

                if (result)
                {
                    // Reset here so the method reports success only once the entity has actually
                    // been placed further down.
                    result = false;
                    // Only the first id is used, so a multi-item payload moves a single entity.
                    string itemId = entitiesIds.FirstOrDefault ();
                    if (Model.LookupIdEntity.ContainsKey (itemId))
                    {
                        IEntity entityToPutToSpace = Model.LookupIdEntity[itemId];
                        if (entityToPutToSpace != null)
                        {
                            Point p = new Point (0, 0);
                            bool pointSet = false;
                            // Mouse input uses the canvas's corrected position, and stylus input
                            // uses the first touch device over the canvas. For any other input
                            // type, or a stylus with no touch over the canvas, pointSet stays
                            // false and nothing is changed.
                            if (appSourceBoundFileSystemData.InputType == System.Windows.Input.InputType.Mouse)
                            {
                                p = CanvasControl.GetCorrectPosition ();
                                pointSet = true;
                            }
                            else if (appSourceBoundFileSystemData.InputType == InputType.Stylus)
                            {
                                List<TouchDevice> tsc = CanvasControl.TouchesOver.ToList ();

                                if (tsc.Count > 0)
                                {
                                    TouchDevice t = tsc.FirstOrDefault ();
                                    if (t != null)
                                    {
                                        p = t.GetTouchPoint (CanvasControl).Position;
                                        pointSet = true;
                                    }
                                }
                            }

                            if (pointSet)
                            {
                                #region Copy Entity

                                // Marks the entity as placed in the space. This comes before the
                                // list removal and the save below, so the saved state already
                                // shows it in the space.
                                entityToPutToSpace.IsNotInSpace = false;

                                // Remove from AppSourceBound List
                                if (entityToPutToSpace.IsPartOfAppSourceBoundList)
                                {
                                    // Finds the list holding the entity by matching each list
                                    // entity's id against the entity's HoldingListId. If no list
                                    // matches, the flag is left set and no removal is tried.
                                    IEntityList holdingAppSourceBoundList = entityToPutToSpace.ModelContext.Lists.Where (
                                        l => l.ListEntity.Id == entityToPutToSpace.HoldingListId).FirstOrDefault ();

                                    if (holdingAppSourceBoundList != null)
                                    {
                                        entityToPutToSpace.ModelContext.TryRemoveEntityFromList (holdingAppSourceBoundList.ListEntity, entityToPutToSpace);
                                        entityToPutToSpace.IsPartOfAppSourceBoundList = false;
                                    }
                                }

                                entityToPutToSpace.IsChanged = true;
                                var sizedata = entityToPutToSpace.ZPos;
                                // Only the top-left corner moves and the stored width and height
                                // are kept. For example, a ZPos of (10,10,200,120) dropped at
                                // (300,40) becomes (300,40,200,120).
                                System.Windows.Rect zPos = new Rect (p.X, p.Y, sizedata.Width, sizedata.Height);
                                entityToPutToSpace.ZPos = zPos;
                                // Saves the position change under the cut-from-list action kind,
                                // which is the same kind the Cut path below uses.
                                entityToPutToSpace.SaveChanges (ZALVIRIO.Semantic.Core.SemanticActionKinds.CutEntityFromList);
                              
                                // The bound folder is looked up by HoldingAppSourceBoundListId,
                                // which is separate from the HoldingListId used above. Its entity
                                // collection is refreshed so the folder view stops showing the
                                // moved item.
                                IAppSourceBoundList holdingAppSourceBoundFileSystemFolder = Model.AppSourceBoundLists
                                    .Where (a => a.ListEntity.Id == entityToPutToSpace.HoldingAppSourceBoundListId)
                                    .FirstOrDefault ();

                                if (holdingAppSourceBoundFileSystemFolder != null)
                                {
                                    holdingAppSourceBoundFileSystemFolder.Entities.NotifyRefreshCollection ();
                                }

                                // Both indexes are keyed on position, so they are updated after
                                // ZPos has changed, or hit-testing and clustering would still use
                                // the old place.
                                Model.TryUpdateSpatialIndex (entityToPutToSpace);
                                Model.TryUpdateVisualClustersIndex (entityToPutToSpace);
                                entityToPutToSpace.IsChanged = true;
                                result = true;
                                // Refreshes the canvas first and then the unified list and search
                                // pane, so both views show the entity in its new state.
                                UpdateVisualCollection ();
                                UpdateUnifiedListAndSearchPaneUserInterface ();

                                #endregion
                            }
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Moves the canvas offset by one unit on each axis and then back. For example, (100,50)
        /// goes to (101,51) and then to (100,50) again. The view ends where it started, but
        /// SetScaleAndOffset runs twice with the current scale.
        /// </summary>
        private void UpdateVisualCollection ()
        {
            Point offset = CanvasControl.Offset;
            offset.X += 1;
            offset.Y += 1;
            SetScaleAndOffset (CanvasControl.Scale, offset);

            offset.X -= 1;
            offset.Y -= 1;
            SetScaleAndOffset (CanvasControl.Scale, offset);
        }

        /// <summary>
        /// Exposes whether the mouse is over the navigation bar, read live from the control each
        /// time.
        /// </summary>
        public bool NavBarIsMouseOver
        {
            get
            {
                return NavBar.IsMouseOver;
            }
        }

        /// <summary>
        /// Same as above, but for touch input over the navigation bar.
        /// </summary>
        public bool NavBarAreAnyTouchesOver
        {
            get
            {
                return NavBar.AreAnyTouchesOver;
            }
        }

        /// <summary>
        /// Paste command handler: hides the menu before reading the clipboard, then goes through
        /// the same processing as a drop.
        /// </summary>
        public void DoSpacePaste (object sender, RoutedEventArgs e)
        {
            Telemetry (ZALVIRIO.Telemetry.OperationKind.PasteExternalObjectFromClipboard);

            DoMenuHide (sender, e);

            IDataObject data = Clipboard.GetDataObject ();
            ProcessDataObject (data);
        }

        /// <summary>
        /// Drop handler. The drag data is cast to DataObject, so data of any other type reaches
        /// ProcessDataObject as null.
        /// </summary>
        public void DoDrop (System.Windows.DragEventArgs e)
        {
            Telemetry (ZALVIRIO.Telemetry.OperationKind.DragAndDropExternalObjectInSpace);
            DataObject data = e.Data as DataObject;
            ProcessDataObject (data);
        }

        private void ShowNoSavingAllowedInMetaspace()
        {

            System.Windows.MessageBox.Show (
                "You can't save files or anything else in the Metaspace",
                "Canvas Spaces"
                );
        }

        /// <summary>
        /// Routes pasted or dropped data to the first handler that matches its format. The checks
        /// run in this order: entity container, app-source-bound container, unified list/search
        /// container, shared folder item, then file drop. If none of them reports success, it falls
        /// back to importing images, files, text and mail attachments. Any exception, including
        /// from the helpers, is logged and reported to telemetry, and the user sees a generic
        /// failure message.
        /// </summary>
        private void ProcessDataObject (IDataObject data)
        {
            try
            {
                // The root space (Metaspace) cannot hold saved content. The first three formats
                // are refused there outright, and the link handlers receive the flag so they can
                // decide for themselves.
                bool isRootSpace = Model.IsRoot;

                bool done = false;
                // Only one branch in this chain runs, even when several formats are present, so
                // the order sets the priority.
                if (data.GetDataPresent (DataFormats.DataContainer))
                {
                    if (isRootSpace)
                    {
                        ShowNoSavingAllowedInMetaspace ();
                        return;
                    }
                    done = DoSpacePasteEntities (data);
                }
                else if (data.GetDataPresent (DataFormats.AppSourceBoundFileSystemDataContainer))
                {
                    if (isRootSpace)
                    {
                        ShowNoSavingAllowedInMetaspace ();
                        return;
                    }
                    done = DoSpacePasteOrLinkEntities (data);
                }
                else if (data.GetDataPresent (DataFormats.UnifiedListSearchToZoomableSpaceDragDropContainer))
                {
                    if (isRootSpace)
                    {
                        ShowNoSavingAllowedInMetaspace ();
                        return;
                    }
                    done = DoSpacePinEntities (data);
                }
                else if (data.GetDataPresent (DataFormats.SharedFolderAppItemDataContainer))
                {
                    done = DoSpaceAddLinkToAppSourceBoundFileOrFolder (data, isRootSpace);
                }
                else if (data.GetDataPresent (System.Windows.DataFormats.FileDrop))
                {
                    // A file drop is first tried as a link to a bound file or folder. If
                    // GetFolderItemDataContainer fails, done stays false and the files are
                    // imported by the fallback below.
                    SharedFolderAppItemDataContainer result;

                    if (GetFolderItemDataContainer (data, out result))
                    {
                        done = DoSpaceAddLinkToAppSourceBoundFileOrFolder (result, isRootSpace);
                    }
                }

                // Every fallback from here on creates new content. In the root space it shows the
                // refusal message and stops.
                if (!done)
                {
                    if (isRootSpace)
                    {
                        ShowNoSavingAllowedInMetaspace ();
                        return;
                    }

                    // Saving is blocked only when the space has no default bound lists or no live
                    // bound lists, and the configuration also does not support saving files. In
                    // every other case execution continues to the importers.
                    if ((Model.SpaceEntity.DefaultAppSourceBoundListsIds?.Count ?? 0) == 0 || 
                        Model.AppSourceBoundLists.Where (a => a.ListEntity.IsLive).Count () == 0)
                    {
                        if (!ConfigurationSettings.SupportSavingFiles)
                        {
                            System.Windows.MessageBox.Show (
                            "Sorry but I can't save files in the project space directly. "+ 
                            "Please add at least one data source that supports saving files, like Dropbox or a local folder.",
                            "Canvas Spaces");

                            return;
                        }
                    }

                    // Bitmap, file drop and text are tried in that order. The !done guard lets
                    // only the first one present run.
                    if (data.GetDataPresent (System.Windows.DataFormats.Bitmap) && !done)
                    {
                        DoSpacePasteImage (data);
                        done = true;
                    }

                    if (data.GetDataPresent (System.Windows.DataFormats.FileDrop) && !done)
                    {
                        DoSpacePasteFiles (data);
                        done = true;
                    }
                    if (data.GetDataPresent (System.Windows.DataFormats.Text) && !done)
                    {
                        DoSpacePasteFromFilePath (data);
                        done = true;
                    }
                    // This check does not look at done, so it is evaluated after any of the
                    // branches above. It reads the system clipboard directly, not the data
                    // argument, and that is true for drops as well.
                    if (System.Windows.Clipboard.GetData ("FileGroupDescriptorW") !=
                        null)
                    {
                        List<string> filenames = new List<string> ();
                        try
                        {
                            // The Windows Forms clipboard object is wrapped so that the file
                            // descriptor and file contents streams can be read as arrays.
                            OutlookDataObject dataObject = new OutlookDataObject (System.Windows.Forms.Clipboard.GetDataObject ());
                            string[] filedescriptors = (string[])dataObject.GetData ("FileGroupDescriptorW");
                            MemoryStream[] filecontents = (MemoryStream[])dataObject.GetData ("FileContents");
                            string tempPath = Path.GetTempPath ();

                            // Descriptors and content streams are paired by index. A mismatch in
                            // length throws here and is caught and logged by the inner catch.
                            for (int fileIndex = 0; fileIndex < filedescriptors.Length; fileIndex++)
                            {
                                string name = filedescriptors[fileIndex];
                                MemoryStream fileStream = filecontents[fileIndex];
                                // Removes surrounding spaces and any directory part, so each
                                // attachment is written straight into the temp folder under its
                                // own name. A file with the same name already there is overwritten
                                // by File.Create.
                                name = name.TrimStart (new char[] { ' ' });
                                name = name.TrimEnd (new char[] { ' ' });
                                name = Path.GetFileName (name);
                                string fileName = tempPath + name;
                                var fs = File.Create (fileName);
                                fileStream.WriteTo (fs);
                                fs.Close ();
                                filenames.Add (fileName);
                            }
                            if (filenames.Count > 0)
                            {
                                foreach (string file in filenames)
                                {
                                    // Each saved temp file becomes a file entity in the default
                                    // rectangle from GetDefaultEntityRect(1).
                                    AddEntityFile (file, false, GetDefaultEntityRect (1));
                                }
                                done = true;
                            }
                        }
                        catch (Exception ex)
                        {
                            // Failures here are only logged. They do not reach the outer catch, so
                            // no message box is shown for them.
                            ZALVIRIO.Log.Exception (ex);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Catches failures from any handler above, and also the NullReferenceException
                // that a null data argument causes.
                ZALVIRIO.Log.Exception ("Exception raised while trying to paste clipboard's contents", ex);
                Telemetry (ex);
                System.Windows.MessageBox.Show ("I'm sorry, but I can't paste the contents of the clipboard.",
                    "Canvas Spaces");
            }
        }

        /// <summary>
        /// Shows progress from a background import worker. UserState must be a six-item tuple
        /// holding processed count, item name, remaining count, source name, source and the dialog.
        /// Anything else makes progress null and the next line throws.
        /// </summary>
        private void importFilesWorker_ProgressChanged (object sender, ProgressChangedEventArgs e)
        {
            Tuple<int, string, int, string, string, FolderImportProgressWindow> progress = e.UserState as Tuple<int, string, int, string, string, FolderImportProgressWindow>;

            int processedItemsCount = progress.Item1;
            string itemName = progress.Item2;
            int remainingItemsNumber = progress.Item3;
            string dataSourceName = progress.Item4;
            string dataSource = progress.Item5;
            FolderImportProgressWindow dialog = progress.Item6;

            // The dialog is started lazily on the first progress report, so later reports only
            // update it.
            if (!dialog.IsStarted)
                dialog.Start ();

            // The total is worked out again on every report. For example, 3 processed and 7
            // remaining gives 10, so the total stays correct if the remaining count changes.
            dialog.TotalItemsNumber = remainingItemsNumber + processedItemsCount;
            dialog.RemainingItemsNumber = remainingItemsNumber;
            // Shown as "Name (Source)", built from the fourth and fifth tuple items.
            dialog.ImportDataSource = dataSourceName + " (" + dataSource + ")";

            dialog.UpdateProgress (processedItemsCount, itemName);
        }

        private void importFilesWorker_RunWorkerCompleted (object sender, RunWorkerCompletedEventArgs e)
        {
            // The worker is expected to return its progress dialog as the result so it can be
            // closed here.
            FolderImportProgressWindow dialog = e.Result as FolderImportProgressWindow;
            dialog.Close ();
        }

        /// <summary>
        /// Passes the list entity first and the entities second, the reverse of this method's own
        /// parameter order.
        /// </summary>
        private void AddEntitiesToList (List<IEntity> selected, IEntity firstObtainedList)
        {
            Model.TryAddEntitiesToList (firstObtainedList, selected);
        }

        /// <summary>
        /// Handles the app's own entity container. A Copy action duplicates every listed live
        /// entity, and a Cut action moves the first listed entity out of its parent list onto the
        /// canvas. It returns false when the container is missing, comes from another model base,
        /// or the action is neither Copy nor Cut.
        /// </summary>
        private bool DoSpacePasteEntities (IDataObject data)
        {
            bool result = false;
            DataContainer dataContainer = data.GetData (DataFormats.DataContainer) as DataContainer;

            if (dataContainer != null)
            {
                Telemetry (ZALVIRIO.Telemetry.OperationKind.DuplicateEntity);
                List<string> entitiesIds = dataContainer.EntitiesIds;
                Point offset = dataContainer.Offset;
                Point position = Mouse.GetPosition (CanvasControl);

                if (Model.BaseFolder != dataContainer.ModelBase)
                {
                    result = false;
                }
                else
                {
                    if (dataContainer.Action == DataAction.Copy)
                    {
                        // A single-item copy is placed at the current mouse position itself. The
                        // multi-item branch instead keeps each entity's offset from the original
                        // cursor.
                        if (entitiesIds.Count == 1)
                        {
                            string itemId = entitiesIds.FirstOrDefault ();
                            List<IEntity> entities = Model.Entities.Where (e => e.Id == itemId).Where (e => e.IsLive).ToList ();
                            // Only live entities with the id are copied. If none is found, nothing
                            // is created, but result is still set to true.
                            if (entities.Count > 0)
                            {
                                IEntity e2c = entities.First ();

                                #region Copy Entity

                                IEntity copiedEntity = null;
                                Point topLeft = e2c.ZPos.TopLeft;
                                Vector d = offset - topLeft;
                                Point newPosition = position - d;

                                // The out value is the placeholder made inside
                                // PlaceCopiedEntityAtNewPosition, not the entity the per-kind
                                // routine adds to the model.
                                PlaceCopiedEntityAtNewPosition (
                                    e2c,
                                    position,
                                    offset,
                                    out copiedEntity);

                                #endregion
                            }
                            result = true;
                        }
                        else
                        {
                            foreach (string itemId in entitiesIds)
                            {
                                List<IEntity> entities = Model.Entities.Where (e => e.Id == itemId).Where (e => e.IsLive).ToList ();
                                if (entities.Count > 0)
                                {
                                    IEntity e2c = entities.First ();

                                    #region Copy Entity

                                    IEntity copiedEntity = null;
                                    Point topLeft = e2c.ZPos.TopLeft;
                                    // d is how far the original cursor sat from the entity's
                                    // corner. Subtracting it from the mouse position keeps the
                                    // group layout. For example, offset (200,100) and corner
                                    // (150,80) give d (50,20), and a mouse at (400,300) then gives
                                    // (350,280).
                                    Vector d = offset - topLeft;
                                    Point newPosition = position - d;

                                    PlaceCopiedEntityAtNewPosition (
                                        e2c,
                                        newPosition,
                                        offset,
                                        out copiedEntity);

                                    #endregion
                                }
                            }
                            // Reported as handled even if some ids did not match a live entity.
                            result = true;
                        }
                    }
                    else if (dataContainer.Action == DataAction.Cut)
                    {
                        // The cut is looked up through LookupIdEntity, so it can find an entity
                        // that Model.Entities filtered out in the copy path. Only the first id is
                        // used.
                        string itemId = dataContainer.EntitiesIds.FirstOrDefault ();
                        if (Model.LookupIdEntity.ContainsKey (itemId))
                        {
                            IEntity entityToPutToSpace = Model.LookupIdEntity[itemId];
                            if (entityToPutToSpace != null)
                            {
                                Point p = new Point (0, 0);
                                bool pointSet = false;
                                // Uses the same pointer rule as the link path: the mouse gives the
                                // corrected canvas position and a stylus gives the first touch
                                // over the canvas. Any other input leaves the entity where it is.
                                if (dataContainer.InputType == System.Windows.Input.InputType.Mouse)
                                {
                                    p = CanvasControl.GetCorrectPosition ();
                                    pointSet = true;
                                }
                                else if (dataContainer.InputType == InputType.Stylus)
                                {
                                    List<TouchDevice> tsc = CanvasControl.TouchesOver.ToList ();
                                    if (tsc.Count > 0)
                                    {
                                        TouchDevice t = tsc.FirstOrDefault ();
                                        if (t != null)
                                        {
                                            p = t.GetTouchPoint (CanvasControl).Position;
                                            pointSet = true;
                                        }
                                    }
                                }

                                if (pointSet)
                                {
                                    #region Cut Entity

                                    // Removal goes through the parent list's own model context,
                                    // taken from the container, and not through this frame's
                                    // Model.
                                    dataContainer.ParentList.ListEntity.ModelContext.TryRemoveEntityFromList (
                                        dataContainer.ParentList.ListEntity, entityToPutToSpace);

                                    entityToPutToSpace.IsPartOfList = false;
                                    entityToPutToSpace.IsChanged = true;
                                    var sizedata = entityToPutToSpace.ZPos;
                                    // Only the top-left corner moves to the pointer and the stored
                                    // width and height are kept, as in the link path.
                                    System.Windows.Rect zPos = new Rect (p.X, p.Y, sizedata.Width, sizedata.Height);
                                    entityToPutToSpace.ZPos = zPos;
                                    entityToPutToSpace.SaveChanges (ZALVIRIO.Semantic.Core.SemanticActionKinds.CutEntityFromList);
                                    Model.TryUpdateSpatialIndex (entityToPutToSpace);
                                    Model.TryUpdateVisualClustersIndex (entityToPutToSpace);
                                    entityToPutToSpace.IsChanged = true;
                                    result = true;
                                    // Uses the same nudge-and-restore refresh as
                                    // UpdateVisualCollection.
                                    RefreshZoomableCanvasLocation ();
                                    UpdateUnifiedListAndSearchPaneUserInterface ();
                                    #endregion
                                }
                            }
                        }
                    }
                }
            }

            return result;
        }


        /// <summary>
        /// Nudges the canvas offset by (1,1) and then restores it, so the view is set twice and
        /// ends unchanged.
        /// </summary>
        private void RefreshZoomableCanvasLocation ()
        {
            Point offset = CanvasControl.Offset;
            offset.X += 1;
            offset.Y += 1;
            SetScaleAndOffset (CanvasControl.Scale, offset);

            offset.X -= 1;
            offset.Y -= 1;
            SetScaleAndOffset (CanvasControl.Scale, offset);
        }

        /// <summary>
        /// Dispatches on the exact kind string. File, web page and topic kinds each have their own
        /// copy routine. Any other kind creates nothing in the model, and the out value is always a
        /// fresh, unsaved Entity.
        /// </summary>
        private void PlaceCopiedEntityAtNewPosition (IEntity original, Point newCursorPosition,
           Point originalCursorPosition, out IEntity copied)
        {
            copied = new Entity ();

            if (original.Kind == "DalviRia.Kinds.File")
            {
                CopyFileBackedEntityToNewLocation (original, newCursorPosition);
                return;
            }

            if (original.Kind == "DalviRia.Kinds.WebPage")
            {
                CopyWebPageBackedEntityToNewLocation (original, newCursorPosition);
                return;
            }

            if (original.Kind == "DalviRia.Kinds.Topic")
            {
                CopyTopicEntityToNewLocation (original, newCursorPosition);
                return;
            }
        }

        /// <summary>
        /// Creates a new topic entity with a fresh id and the current UTC time for birth and
        /// last-modified. The copy is owned by this model's user, and its death time is set to
        /// DateTime.MaxValue.
        /// </summary>
        private void CopyTopicEntityToNewLocation (IEntity original, Point newCursorPosition)
        {
            Guid newGuid = Guid.NewGuid ();
            DateTime time = DateTime.UtcNow;

            #region Copy Topic Entity To New Location

            // Rect is a struct, so changing this local copy does not move the original entity.
            // Only X and Y change, and the size is kept.
            System.Windows.Rect zPos = original.ZPos;

            zPos.X = newCursorPosition.X;
            zPos.Y = newCursorPosition.Y;

            // Index, level of detail and size come from the original. The title gets a "Copy of "
            // prefix and the Uri is left empty.
            var copy = new Entity ()
            {
                Id = newGuid.ToString (),
                IsLive = true,
                Kind = @"DalviRia.Kinds.Topic",
                ModelContext = Model,
                Title = @"Copy of " + original.Title,
                TLBirth = time,
                LastModified = time,
                TLDeath = DateTime.MaxValue,
                UIdChanger = Model.UID,
                UIdOwner = Model.UID,
                Uri = string.Empty,
                ZIndex = original.ZIndex,
                ZLod = original.ZLod,
                ZPos = zPos
            };

            IEntity copied = copy;
            // Props are set up before the entity is added and before the dynamic ProjectArea
            // property is written below.
            copied.InitProps ();
            Model.Add (copied);

            dynamic props = copied.Props;
            // Only ProjectArea is carried over, and it defaults to an empty string when the
            // original has none.
            props.ProjectArea = original.GetProp<string> ("ProjectArea", string.Empty);

            copied.SaveChanges (ZALVIRIO.Semantic.Core.SemanticActionKinds.CopyEntityFromSpace);
            #endregion
        }

        /// <summary>
        /// Copies a web page entity together with its saved page file and thumbnail into this
        /// user's folder under the base folder. File copies that fail are logged, and the copy is
        /// then created with that property left empty.
        /// </summary>
        private void CopyWebPageBackedEntityToNewLocation (IEntity original, Point newCursorPosition)
        {
            // Copies go to BaseFolder joined with the user's short id. The stored URIs stay
            // relative to the base folder as "<short id>/<name>".
            string localFolderPath = Path.Combine (Model.BaseFolder, Model.UID.IdToShortString ());
            string localPageUri = string.Empty;
            // LocalPageUri is stored relative to the base folder. It is made absolute here, and
            // the copy is skipped when it is empty or the file is missing.
            string copyUri = original.GetProp<string> ("LocalPageUri", string.Empty);

            if (!string.IsNullOrEmpty (copyUri))
            {
                copyUri = Path.Combine (Model.BaseFolder, copyUri);
                if (File.Exists (copyUri))
                {
                    try
                    {
                        // The current UTC tick count is inserted before the extension so the copy
                        // does not clash with the source or earlier copies. For example, page.html
                        // becomes page.<ticks>.html.
                        string newCopyName = Path.GetFileNameWithoutExtension (copyUri) +
                            @"." + DateTime.UtcNow.Ticks.ToString () + Path.GetExtension (copyUri);

                        string destinationCopy = Path.Combine (localFolderPath, newCopyName);
                        string destinationUri = Path.Combine (Model.UID.IdToShortString (), newCopyName);
                        // File.Copy without overwrite throws if the target exists. The catch below
                        // then logs the error and leaves localPageUri empty.
                        File.Copy (copyUri, destinationCopy);
                        localPageUri = destinationUri;
                    }
                    catch (Exception ex)
                    {
                        ZALVIRIO.Log.Exception (ex);
                    }
                }
            }

            string thumbnailPath = string.Empty;
            // The thumbnail goes through the same resolve, rename and copy steps as the page file,
            // each with its own error handling.
            string originalThumbnailPath = original.GetProp<string> ("ThumbnailUri", string.Empty);
            if (!string.IsNullOrEmpty (originalThumbnailPath))
            {
                originalThumbnailPath = Path.Combine (Model.BaseFolder, originalThumbnailPath);
                if (File.Exists (originalThumbnailPath))
                {
                    try
                    {
                        string newCopyName = Path.GetFileNameWithoutExtension (originalThumbnailPath) +
                            @"." + DateTime.UtcNow.Ticks.ToString () + Path.GetExtension (originalThumbnailPath);

                        string destinationCopy = Path.Combine (localFolderPath, newCopyName);
                        string destinationUri = Path.Combine (Model.UID.IdToShortString (), newCopyName);
                        File.Copy (originalThumbnailPath, destinationCopy);
                        thumbnailPath = destinationUri;
                    }
                    catch (Exception ex)
                    {
                        ZALVIRIO.Log.Exception (ex);
                    }
                }
            }

            Guid newGuid = Guid.NewGuid ();
            DateTime time = DateTime.UtcNow;

            #region Copy Web Page Backed Entity To New Location

            // Only the position is changed on this struct copy, and the original's width and
            // height are kept.
            System.Windows.Rect zPos = original.ZPos;

            zPos.X = newCursorPosition.X;
            zPos.Y = newCursorPosition.Y;

            // Unlike a topic copy, this keeps the original's Uri, so both entities point at the
            // same web address.
            var copy = new Entity ()
            {
                Id = newGuid.ToString (),
                IsLive = true,
                Kind = @"DalviRia.Kinds.WebPage",
                ModelContext = Model,
                Title = @"Copy of " + original.Title,
                TLBirth = time,
                LastModified = time,
                TLDeath = DateTime.MaxValue,
                UIdChanger = Model.UID,
                UIdOwner = Model.UID,
                Uri = original.Uri,
                ZIndex = original.ZIndex,
                ZLod = original.ZLod,
                ZPos = zPos
            };

            IEntity copied = copy;

            // Here the entity is added to the model before InitProps, the reverse of the topic
            // copy. The props below are set on the added instance.
            Model.Add (copied);
            copied.InitProps ();

            dynamic props = copied.Props;
            // Stores the relative paths of the copied files, or empty strings where a copy was
            // skipped or failed. The excerpt is copied from the original.
            props.LocalPageUri = localPageUri;
            props.ThumbnailUri = thumbnailPath;
            props.Excerpt = original.GetProp<string> ("Excerpt", string.Empty);

            copied.SaveChanges (ZALVIRIO.Semantic.Core.SemanticActionKinds.CopyEntityFromSpace);
            #endregion
        }


        #endregion

    }
}
