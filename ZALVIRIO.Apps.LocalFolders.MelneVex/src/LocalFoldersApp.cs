/*
 * Keeps entities in the project-space models in step with local files and folders they point to,
 * and imports local files into those folders. Initialize stores the settings, system root and app
 * manager, ensures one account exists, creates the pane and watch collections, and defers watch
 * setup until all project spaces have loaded: at that point it registers watches for linked
 * entities, starts one drive-wide Watcher per fixed or removable drive, and schedules a per-minute
 * availability check. Watcher events are first filtered through watchedFolders, then matched
 * against watchedItems tuples to create, flag, rename or refresh entities. Initialize must run
 * first, normally from OnConnection, because nearly every member reads _SIM, _settings or the
 * watch collections it sets.
 */
using Microsoft.Win32;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using ZALVIRIO.Configuration.Settings;
using ZALVIRIO.Core;
using ZALVIRIO.Core.Apps;
using ZALVIRIO.Plugins;
using ZALVIRIO.Semantic.Core;

namespace ZALVIRIO.Apps.LocalFolders
{
    /// <summary>
    /// MelneVex for Local Files
    /// </summary>
    public class LocalFoldersApp : BasePropertyChanged, ILocalFolderApp, IFileStorageApp, ICallavioApp, SAL.Flatbed.IPlugin
    {
        #region Fields

        /// <summary>
        /// Settings object supplied by the app manager; the Accounts property reads and writes its
        /// Accounts list directly, so both stay null until Initialize assigns this field.
        /// </summary>
        internal IAppSettings _settings = null;
        /// <summary>
        /// Root object through which the code reaches models, the dispatcher, configuration
        /// settings, scheduling and entity resolution.
        /// </summary>
        internal ISystemInformationModel _SIM = null;
        private bool _IsAdded = false;
        private bool _IsSignedIn = false;
        private bool _IsInitialized = false;
        private string _Status;
        private AppPaneBase _appPane;
        private IAppButtonInfo _appButtonInfo;
        private IAppManager _appManager = null;
        /// <summary>
        /// True while CheckAllLocalFoldersBasedEntitiesForOperationProgressTask runs; the
        /// scheduler's trigger predicate reads it so a new run is not started while a previous one
        /// is still going.
        /// </summary>
        private bool _isCheckForNetworkOperationInProgress = false;
        /// <summary>
        /// One tuple per watch: (lowercased absolute path, entity id, model id, whether the path is
        /// a folder). Entries are added only by TryWatchShellItem and looked up by
        /// GetWatchedItemsFromFile through case-insensitive path equality.
        /// </summary>
        private List<Tuple<string, string, string, bool>> watchedItems;
        /// <summary>
        /// Lowercased folder paths mapped to the watching entity's SystemWideUniqueId; used as a
        /// fast prefilter so drive-wide watcher events outside any watched folder are dropped
        /// before the slower lookups.
        /// </summary>
        private ConcurrentDictionary<string, string> watchedFolders;
        
        #endregion

        #region Constructor

        /// <summary>
        /// Nothing is set up here; all state is built in Initialize, which OnConnection calls once
        /// the host is known.
        /// </summary>
        public LocalFoldersApp()
        { }

        public bool TryRemove()
        {
            if (!IsAdded) 
                return false;
            
            return false;
        }

        /// <summary>
        /// Initialization method
        /// </summary>
        /// <param name="settings">settings for this instance</param>
        /// <param name="sim">reference to an object that serves as the root object for all Callavio Universe instance's functionality</param>
        /// <param name="appManager">reference to an object that serves as mediator object between ZApps and ZALVIRIO application. 
        /// Its purpose is to force isolation between core functionality which provides UI interaction and MelneVex's logic</param>
        public void Initialize(IAppSettings settings, ISystemInformationModel sim, IAppManager appManager)
        {
            // These three fields must be assigned first: the Accounts property reads _settings,
            // and CreateDefaultAccount calls _appManager.
            _settings = settings;
            _SIM = sim;
            _appManager = appManager;
            // Watch setup waits for this event because InitWatchedItemsList walks _SIM.Models; the
            // order matters, as entities are registered before the drive watchers start and before
            // the periodic availability check is scheduled.
            _SIM.OnAllProjectSpacesLoaded += (o, e) =>
            {
                InitWatchedItemsList();
                InitWatchers();
                InitFileOperationProgressChecker();
            };

            _appButtonInfo = appManager.CreateAppButtonInfo("M6,0L90,0 90,40.265625 84,46.265625 84,96 6,96 6,0z", "Show/Hide Local folders pane");

            // Account normalisation: a null list is replaced by a new list holding a default
            // account, an empty list gets a default account, a single account is re-pointed at
            // this instance, and a list with two or more is left as it is.
            if (Accounts == null)
            {
                Accounts = new List<IAppAccount>();

                CreateDefaultAccount();
            }
            else
            {
                if (Accounts.Count == 0)
                {
                    CreateDefaultAccount();
                }
                else if(Accounts.Count == 1)
                {
                    var acc = Accounts.FirstOrDefault();

                    acc.App = this;
                }
            }

            // A single pane serves the app and is bound to the first account; in the null or empty
            // cases above that is the default account just added to the same settings list.
            _appPane = new AppPane(Accounts.FirstOrDefault());

            RegisterWithAppManager();

            // The watcher handlers and TryWatchShellItem read these collections, so they must
            // exist before any watch is registered.
            watchedItems = new List<Tuple<string, string, string, bool>>();
            watchedFolders = new ConcurrentDictionary<string, string>();

            // Loaded is raised before _IsInitialized is set, so a Loaded subscriber still sees
            // IsInitialized as false.
            if (Loaded != null)
                Loaded(this, new System.Windows.RoutedEventArgs());

            _IsInitialized = true;
        }

        #endregion

        #region Methods

        /// <summary>
        /// For each Space model, takes the live entities owned by this app, registers a watch for
        /// every Local Folders folder entity, and then one for every entity in the app source-bound
        /// list whose list entity is that folder. TryWatchShellItem is async and its task is not
        /// awaited, so an exception it throws is stored in that task instead of stopping this loop.
        /// </summary>
        private void InitWatchedItemsList()
        {
            foreach (var model in _SIM.Models.Where(m=> m.ModelKind == ModelKind.Space))
            {
                // AppId is compared by ordinal equality with the lowercased account id, so only
                // entities whose AppId is stored in that exact lowercase form are picked up.
                var items = model.Entities.Where(en => en.IsLive && en.AppId == Accounts.FirstOrDefault().AccountId.ToString().ToLowerInvariant());

                var allModelEntities = items.ToList();

                var folders = allModelEntities.Where(l => l.Kind == LocalFoldersConstants.Kinds.Folder).ToList();

                foreach (var folder in folders)
                {
                    Log.Info("List entity, \"{0}\", found marked as representing Local Folders file system item.", folder.Title);

                    // Passing false allows the folder scan inside TryWatchShellItem, so files that
                    // appeared in the folder while the app was not running are imported.
                    var res = TryWatchShellItem(folder.Uri, folder.Id, model.Id, false);

                    //lets see if this list entity has some children
                    var sourceList = model.AppSourceBoundLists.FirstOrDefault(a => a.ListEntity.Id == folder.Id);
                    if (sourceList != null)
                    {
                        foreach (var fileLink in sourceList.Entities)
                        {
                            // The scan is also allowed here, but TryWatchShellItem runs it only
                            // for paths that are directories, so a plain file link just gets its
                            // hash and size checked.
                            TryWatchShellItem(fileLink.Uri, fileLink.Id, model.Id, false);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Registers the app itself and then the folder entity kind; EntityOpen is the callback
        /// handed over for opening entities of that kind.
        /// </summary>
        private void RegisterWithAppManager()
        {
            _appManager.RegisterApp(this);

            AppEntityKindDefinition def = new AppEntityKindDefinition();
            def.AppId = Id;
            def.AppTitle = Title;
            def.DisplayNamePlural = "Local Folders";
            def.DisplayNameSingular = "Local Folder";
            def.FullTextAliases = "Local Folder Directory";
            def.Kind = LocalFoldersConstants.Kinds.Folder;
            def.ParentKind = "DalviRia.Kinds.Folder";
            def.IsDataOrganizationalType = true;
            // The pack URI is built from this assembly's name, so the image must be embedded as a
            // resource at Images/local-folder.png in this same assembly.
            def.DefaultThumbnail = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/" + typeof(LocalFoldersApp).Assembly.GetName().Name + ";component/Images/local-folder.png"));

            _appManager.RegisterKind(EntityOpen, def);
        }

        private void EntityOpen(IEntity entity)
        {
            System.Windows.MessageBox.Show("Not Yet Implemented", Title);
        }


        /// <summary>
        /// The account id is this app's Id lowercased, the same form every AppId filter in this
        /// class compares against; the account is added to the settings list and persisted straight
        /// away.
        /// </summary>
        private void CreateDefaultAccount()
        {
            //create account
            var account = _appManager.CreateAppAccount(Id.ToString().ToLowerInvariant(), "Local Files & Folders", this, ShellUserProfileHelper.GetUserMicrosoftAccount(), string.Empty, string.Empty, Environment.UserName, ShellUserProfileHelper.GetUserDisplayName(), string.Empty, CurrentModelContext.UID, CurrentModelContext.UID, DateTime.UtcNow, DateTime.MaxValue);

            _settings.Accounts.Add(account);

            SaveSettings();
        }

        /// <summary>
        /// Invokes modal UI for a user to add service account to his Callavio Universe
        /// </summary>
        /// <returns>if successful, true</returns>
        public bool ShowAddDialog()
        {
            System.Windows.MessageBox.Show("Not Implemented Yet", Title + ": Add");

            return false;
        }

        /// <summary>
        /// Shows dialog (modal UI) for this MelneVex settings. This method will not return until settings dialog is closed.
        /// </summary>
        public void ShowSettingsDialog()
        {
            System.Windows.MessageBox.Show("Not Implemented Yet", Title + ": Settings");
        }

        /// <summary>
        /// The current user is passed as editor with byCurrentUser true, so LinkedFileCreated does
        /// not mark the containing list as unread.
        /// </summary>
        public void OnShellItemCreated(string filePath, List<Tuple<string, IEntity>> listsToUpdate)
        {
            var editor = _SIM.GetCurrentUserEntity();

            LinkedFileCreated(this, filePath, listsToUpdate, true, editor);
        }

        public void OnShellItemChanged(string filePath, List<Tuple<string, string, string, bool>> watchedItems)
        {
        }

        public void OnShellItemDeleted(string filePath, List<Tuple<string, string, string, bool>> watchedItems)
        {
        }

        /// <summary>
        /// For each watched tuple, the entity is resolved from its entity id (Item2) and model id
        /// (Item3) and its Uri is replaced with the new path before saving.
        /// </summary>
        public void OnShellItemRenamed(string filePath, string oldFilePath, List<Tuple<string, string, string, bool>> watchedItems)
        {
            Log.Info("Local Folders file renamed");

            foreach (var w in watchedItems)
            {
                if (_SIM.TryResolve(w.Item2, w.Item3, out var ent))
                {
                    ent.Uri = filePath;
                    ent.SaveChanges(SemanticActionKinds.Update | SemanticActionKinds.UpdateRelationships | SemanticActionKinds.UpdateClassification);
                }
            }
        }

        /// <summary>
        /// Saves settings file
        /// </summary>
        public void SaveSettings()
        {
            // Persistence is delegated to the app manager with the same settings object the
            // Accounts property edits.
            _appManager.TrySaveAppSettings(_settings);
        }

        public void ProcessGenericNotification()
        {
        }


        /// <summary>
        /// Validates the model, the source file, the model's file-store list and its folder path,
        /// computes the file's hash, refuses an existing name, then creates the linked entity on
        /// the UI thread and starts the copy. Each failure shows a message box, logs, and returns
        /// without throwing.
        /// </summary>
        public async Task ImportShellItem(string localFileNamePath, IAppAccount account, IModel holdingModel, Rect pos)
        {
            #region Input Validation

            if (holdingModel == null)
            {
                System.Windows.MessageBox.Show("Failed to add file: project space is broken", "Callavio Universe");

                Log.Error("Project Space's Model Context is null: either application is shutting down or memory is corrupted.");

                return;
            }

            //local server path
            var fileInfo = new FileInfo(localFileNamePath);
            if (!fileInfo.Exists)
            {
                System.Windows.MessageBox.Show("Failed to add file: project space is broken", "Callavio Universe");

                Log.Error("File at \"{0}\" is no longer available.", localFileNamePath);

                return;
            }
            // The extension is dropped from the title, for example "report.final.docx" becomes
            // "report.final".
            var fileTitle = Path.GetFileNameWithoutExtension(fileInfo.Name);

            #endregion

            //some code work hereafter in this method happens in the context of this model. 

            //need to get a list entity that represents Local Folders' Holding List inside of the model
            //it will help obtaining folder path
            var defaultLists = holdingModel.SpaceEntity.DefaultAppSourceBoundListsIds;
            if (defaultLists == null)
            {
                System.Windows.MessageBox.Show("Failed to add file: project space is broken", "Callavio Universe");

                Log.Error("App Source-Bound Holding List's Id isn't specified in the Model's Space Entity.");

                return;
            }

            string appSourceListId = string.Empty;


            //use app source list  
            //we need to get list id that represents a file store instance for this account
            var allFileStores = defaultLists.Where(dl => dl.Key.Equals("DalviRia.Apps.FileStore")).ToList();

            // Among the "DalviRia.Apps.FileStore" entries, the first whose list exists in this
            // model and is owned by this app wins; the loop stops there.
            foreach (var fileStore in allFileStores)
            {
                var sourceId = fileStore.Value;

                //such list instance might not exists inside of the model
                var appSourceList = holdingModel.AppSourceBoundLists.FirstOrDefault(a => a.ListEntity.Id == sourceId);
                if(appSourceList != null)
                {
                    //just in case, who knows what user can do
                    if (appSourceList.ListEntity.AppId == Id.ToString().ToLowerInvariant())
                    {
                        appSourceListId = appSourceList.ListEntity.Id;

                        break;
                    }
                }
            }


            var holdingListEntity = holdingModel.GetEntityById(appSourceListId);

            if (holdingListEntity == null)
            {
                System.Windows.MessageBox.Show("Failed to add file: project space is broken", "Callavio Universe");

                Log.Error("There is no App Source-Bound Holding List wiht Id set in the Model's Space Entity.");

                return;
            }

            //path must be rooted, this is the path where all folders associated with list entities reside
            //all we have to do is just to append file name to the end of this string to get the absolute path to
            //file in the local file system
            string absoluteFolderPath = holdingListEntity.Uri;
            // The destination is formed by appending the file name to this path, so only a rooted
            // folder path gives an absolute destination.
            if (!Path.IsPathRooted(absoluteFolderPath))
            {
                System.Windows.MessageBox.Show("Failed to add file: project space is broken", "Callavio Universe");

                Log.Error("File Path in App Source-Bound Holding List URI property is relative; it should be rooted.");

                return;
            }

            //get settings
            var settings = _SIM.ConfigurationSettings;
            var skipLargeFiles = settings.SkipLargeFilesForIndexing;
            var largeFileSizeThreshold = settings.LargeFileSizeThreshold;

            var storedFileSize = fileInfo.Length;
            var newHash = string.Empty;

            // The result tuple is (success, hash); when no hash can be computed the import stops
            // before anything is created in the model.
            var hashRes = fileInfo.TryComputeSHAChecksum(skipLargeFiles, largeFileSizeThreshold);
            if (hashRes.Item1)
                newHash = hashRes.Item2;
            else
            {
                System.Windows.MessageBox.Show("Failed to add file: file is not accessible or doesn't exist", "Callavio Universe");

                Log.Error("Failed to compute SHA checksum.");

                return;
            }

            //we must check that file doesn't already exist

            string fullDirPath = absoluteFolderPath.ToLowerInvariant();
            // Both sides of the name check are lowercased, so "C:\Docs\A.txt" and "c:\docs\a.txt"
            // count as the same file.
            string fullPath = Path.Combine(absoluteFolderPath, fileInfo.Name).ToLowerInvariant();

            var exist = Directory.EnumerateFiles(fullDirPath).Where(ex=> ex.ToLowerInvariant() == fullPath).FirstOrDefault();

            // An existing file with the same name ends the import whichever button the user
            // presses.
            if (exist != null)
            {
                var res = System.Windows.MessageBox.Show("File with same name exists.", "Dropbox app for Callavio Universe");

                if (res == System.Windows.MessageBoxResult.OK)
                {
                    return;
                }

                return;
            }


            //add file link to a holding model and model this link belongs to

            var ent = holdingListEntity;
            var disp = _SIM.Dispatcher;
            var relativeChildPath = Path.Combine(absoluteFolderPath, fileInfo.Name);

            // Entity creation and the property writes run through Platform.InvokeInUI; CopyFile is
            // started inside the lambda and its task is not awaited, and this method itself
            // contains no await.
            Platform.InvokeInUI(() =>
            {
                var childEntity = holdingModel.AddEntityLinkToFile(relativeChildPath, fileTitle, string.Empty, account, pos,
                    disp, ent, true, true, false);
                if (childEntity == null)
                {
                    System.Windows.MessageBox.Show("Failed to add file: failed to create entity metadata file.", "Callavio Universe");

                    Log.Error("Child entity wasn't created.");

                    return;
                }

                // InProgress marks the copy as pending; FileCopyToDropboxProgressChanged sets the
                // status back to Off once the copy reports completion.
                childEntity.LinkedItemNetworkOperationStatus = LinkedItemNetworkOperationStatus.InProgress;

                // Stored hash and size are what TryWatchShellItem later compares against to detect
                // content changes and to look for the file after a move.
                childEntity.Props.LocalFileHash = newHash;
                childEntity.Props.LocalFileSize = storedFileSize;

                childEntity.SaveChanges(SemanticActionKinds.Create | SemanticActionKinds.UpdateProperties |
                                        SemanticActionKinds.UpdateRelationships);
                var added = holdingModel.TryAddEntityToAppSourceBoundList(holdingListEntity, childEntity);

                CopyFile(localFileNamePath, fileInfo, fileTitle, holdingListEntity, absoluteFolderPath, childEntity);
            });
        }

        /// <summary>
        /// Runs XCopy.Copy on a thread-pool thread; the destination is the list's folder plus the
        /// original file name. Guid.Parse throws a FormatException inside the task if the entity id
        /// is not a Guid. Id.ToString() yields lowercase hex, which is why it matches the
        /// lowercased app id in the progress handler.
        /// </summary>
        private async Task CopyFile(string localFileNamePath, FileInfo fileInfo, string fileTitle, IEntity holdingListEntity, string relativeFolderPath, IEntity childEntity)
        {
            await Task.Run(() =>
            {
                var dest = Path.Combine(relativeFolderPath, fileInfo.Name);

                var uid = Guid.Parse(childEntity.Id);

                XCopy.Copy(localFileNamePath, dest, childEntity, uid, Id.ToString(), true, true, false, FileCopyToDropboxProgressChanged);
            });
        }

        /// <summary>
        /// Only completion reports are handled, and only those carrying this app's lowercased id
        /// with an entity payload; the status reset and save run on the UI thread, and the cached
        /// thumbnail for the entity is cleared.
        /// </summary>
        private void FileCopyToDropboxProgressChanged(object sender, EntityCopyProgressChangedEventArgs e)
        {
            if (e.Completed)
            {
                if (string.IsNullOrEmpty(e.AppId) || e.AppId != Id.ToString().ToLowerInvariant())
                    return;

                var entity = e.Entity as IEntity;
                if (entity == null)
                    return;


                if (entity != null)
                {
                    Platform.InvokeInUI(() =>
                    {
                        entity.LinkedItemNetworkOperationStatus = LinkedItemNetworkOperationStatus.Off;
                        entity.SaveChanges(SemanticActionKinds.Update | SemanticActionKinds.UpdateRelationships | SemanticActionKinds.UpdateProperties);

                        ZALVIRIO.WPF.ThumbnailProviderFactory.Instance?.ClearThumbnail(entity);
                    });
                }
            }
        }

        /// <summary>
        /// The account is ignored; the one pane created in Initialize is returned for every
        /// account.
        /// </summary>
        public AppPaneBase GetAppPane(IAppAccount account)
        {
            return _appPane;
        }

        /// <summary>
        /// Stops and disposes every drive watcher before disposing the pane.
        /// </summary>
        public void Dispose()
        {
            StopWatchers();

            if (_appPane != null)
                _appPane.Dispose();
        }

        /// <summary>
        /// Schedules a repeating check every minute (TimeSpan of 0 days, 0 hours, 1 minute, 0
        /// seconds) at background dispatcher priority; before each run the trigger calls
        /// IsLocalFilesOperationsCheckNeeded.
        /// </summary>
        private void InitFileOperationProgressChecker()
        {
            var id = Guid.NewGuid();
            var scheduled = new TimeSpan(0, 0, 1, 0);
            var ts = _SIM.GetTaskSchedulerFactory();
            var repeatableTrigger =  ts.CreateRepeatableTrigger(scheduled, true, IsLocalFilesOperationsCheckNeeded);
            var st = ts.CreateScheduledTask(id, CheckAllLocalFoldersBasedEntitiesForOperationProgressTask, true, this, System.Windows.Threading.DispatcherPriority.Background, repeatableTrigger);

            st.Title = "Local Folders: File Copy/Move Operations Progress Checker";

            _SIM.AddScheduledTask(st);
        }

        /// <summary>
        /// Rechecks entities previously flagged as unavailable in every live Space model and clears
        /// the flag for each whose path exists again as a file or directory; the method contains no
        /// await, so it runs to completion on the thread that invokes it.
        /// </summary>
        private async void CheckAllLocalFoldersBasedEntitiesForOperationProgressTask()
        {
            _isCheckForNetworkOperationInProgress = true;
            

            if (_SIM == null)
                return;

            if (_SIM.Models == null)
                return;

            try
            {
                // Only models whose space entity is live and of kind "DalviRia.Kinds.Space" are
                // scanned.
                foreach (var model in _SIM.Models.Where(m =>  m.SpaceEntity.IsLive == true && m.SpaceEntity.Kind == "DalviRia.Kinds.Space"))
                {
                    if (model.Entities == null)
                        continue;

                    // Only entities already flagged unavailable are rechecked. Availability is
                    // restored when the file or folder is found at the path again.
                    var allEntities = model.Entities.Where(e => e.IsLive == true).Where(e => e.AppId == Accounts.FirstOrDefault().AccountId.ToString().ToLowerInvariant()).Where(e => e.IsLinkedItemNoLongerAvailable == true);

                    // Entities whose path is still missing are flagged and saved again, so every
                    // run writes each still-unavailable entity once more.
                    foreach (var entity in allEntities)
                    {
                        if (File.Exists(entity.FullPath) || Directory.Exists(entity.FullPath))
                        {
                            entity.IsLinkedItemNoLongerAvailable = false;
                            entity.SaveChanges(SemanticActionKinds.Update | SemanticActionKinds.UpdateRelationships | SemanticActionKinds.UpdateClassification);

                            Log.Info("Local Folders MelneVex: External file tracked via Local Folders, \"{0}\", is now available", entity.FullPath);
                        }
                        else
                        {
                            entity.IsLinkedItemNoLongerAvailable = true;
                            entity.SaveChanges(SemanticActionKinds.UpdateProperties | SemanticActionKinds.Update | SemanticActionKinds.UpdateRelationships | SemanticActionKinds.UpdateClassification);

                            Log.Info("Local Folders MelneVex: External file tracked via Local Folders, \"{0}\", is no longer available", entity.FullPath);
                        }
                    }
                }
            }
            catch (System.InvalidOperationException ioe)
            {
                Log.Exception("Collection changed", ioe);
            }


            _isCheckForNetworkOperationInProgress = false;
        }

        /// <summary>
        /// Returns false while a check is running, so the scheduler skips that tick.
        /// </summary>
        private bool IsLocalFilesOperationsCheckNeeded()
        {
            if (_isCheckForNetworkOperationInProgress == true)
                return false;

            return true;
        }

        #endregion

        #region File Operations

        /// <summary>
        /// Reads the entity's stored hash (empty when absent) and size (-1 when absent). Since no
        /// real file length is -1, a never-recorded size always differs from the file's length, so
        /// TryWatchShellItem recomputes the hash. Throws when the model or entity cannot be found.
        /// </summary>
        private string GetLocalFileHashAndFileSize(string entityId, string modelId, out IEntity entity, out long fileSize)
        {
            entity = null;
            var model = _SIM.Models.Where(m => m.Id == modelId).FirstOrDefault();

            if (model == null)
                throw new Exception("Model was not found. Cancelling adding item to watcher.");

            entity = model.Entities.Where(e => e.Id == entityId).FirstOrDefault();

            if (entity == null)
                throw new Exception("Entity was not found. Cancelling adding item to watcher.");

            var oldHash = entity.GetProp<string>("LocalFileHash", string.Empty);
            fileSize = entity.GetProp<long>("LocalFileSize", -1);

            return oldHash;
        }

        /// <summary>
        /// For each found file, creates a linked entity in the list's model at the list's ZPos on
        /// the UI thread, adds it to the list, and registers a watch with scanning blocked.
        /// </summary>
        private async Task ImportNewlyFoundFilesForGivenList(string filePath, IModel holdingModel, IEntity holdingListEntity, List<Tuple<string, long, string>> newFiles)
        {
            Log.Info("import Newly Found Files procedure is running for list \"{0}\" in project space \"{1}\"", holdingListEntity.Title, holdingModel.Title);

            foreach (var file in newFiles)
            {
                var fileTitle = Path.GetFileNameWithoutExtension(file.Item1);

                var pos = holdingListEntity.ZPos;

                var ent = holdingListEntity;
                var disp = _SIM.Dispatcher;

                Platform.InvokeInUI(() =>
                {
                    var newlyFoundFile = holdingModel.AddEntityLinkToFile(file.Item1, fileTitle, string.Empty, Accounts.FirstOrDefault(), pos, disp, ent, true, false, true);
                    if (newlyFoundFile != null)
                    {
                        holdingModel.TryAddEntityToAppSourceBoundList(ent, newlyFoundFile, true); //will add link file to a model, then add newly file to list                    

                        Log.Info("New file, \"{0}\", was found and added to the list, \"{1}\", watching file's parent folder, in project space \"{2}\"", fileTitle, holdingListEntity.Title, holdingListEntity.ModelContext.Title);

                        TryWatchShellItem(file.Item1, newlyFoundFile.Id, newlyFoundFile.ModelContext.Id, true);
                    }
                });
            }
        }

        /// <summary>
        /// Scans only the top level of the folder, since Directory.GetFiles without a SearchOption
        /// does not recurse; files rejected by FileShouldBeProcessed, already referenced by any
        /// model, or without a computable hash are left out. Each result is (path, length, hash).
        /// </summary>
        private async Task<List<Tuple<string, long, string>>> ScanForNewFiles(string fullPath, string entityId, string modelId)
        {
            var results = new List<Tuple<string, long, string>>();

            var settings = _SIM.ConfigurationSettings;
            var skipLargeFiles = settings.SkipLargeFilesForIndexing;
            var largeFileSizeThreshold = settings.LargeFileSizeThreshold;

            string[] allFiles = Directory.GetFiles(fullPath);
            foreach (var file in allFiles)
            {
                if (!_SIM.FileShouldBeProcessed(file))
                {
                    continue;
                }

                if (!TryGetHoldingEntity(file, out IEntity holdingEntity))
                {
                    var fi = new FileInfo(file);
                    string fileHash = string.Empty;
                    var hashRes = fi.TryComputeSHAChecksum(skipLargeFiles, largeFileSizeThreshold);
                    if (hashRes.Item1)
                    {
                        fileHash = hashRes.Item2;

                        results.Add(new Tuple<string, long, string>(file, fi.Length, fileHash));

                        Log.Info("LocalFoldersMelneVex.ScanForNewFiles(): New file found: \"" + file + "\"");
                    }
                }
            }

            return results;
        }

        /// <summary>
        /// Collapses each pair of backslashes into one, so "C:\Docs\\a.txt" becomes
        /// "C:\Docs\a.txt", then returns the entity of the first model whose Uri lookup knows the
        /// path. Throws if the lookup reports the path but no entity has that Uri, compared
        /// case-insensitively.
        /// </summary>
        private bool TryGetHoldingEntity(string file, out IEntity holdingEntity)
        {
            holdingEntity = null;

            var relPath = file.Replace("\\\\", "\\");

            foreach (var m in _SIM.Models)
            {
                if (m.ContainsKeyInLookupUriEntity(relPath))
                {
                    var en = m.Entities.Where(e => e.Uri.ToLowerInvariant() == relPath.ToLowerInvariant()).FirstOrDefault();
                    if (en == null)
                        throw new Exception("Mismatch: Model believes it has an entity pointing to this file, but there is no such entity inside it: \"" + relPath + "\"");

                    holdingEntity = en;

                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Collects (model id, folder entity) pairs for live Local Folders folder entities owned by
        /// this account whose Uri text occurs inside the given path, ignoring case. Containment
        /// rather than a direct parent check means a file in a nested subfolder, such as
        /// "c:\docs\sub\a.txt" for a folder "c:\docs", also matches.
        /// </summary>
        private List<Tuple<string, IEntity>> GetListsLinkedToFoldersContainingFile(string fullPath)
        {
            var listsWithPossibleMatch = new List<Tuple<string, IEntity>>();

            var modelWithLists = _SIM.Models.Where(m => m.SpaceEntity.IsLive);
            foreach (var model in modelWithLists)
            {
                var listsInModel = model.Entities.ToList().Where(l => l.IsLive == true).Where(l => l.Kind == LocalFoldersConstants.Kinds.Folder)
                    .Where(l => l.AppId == Accounts.FirstOrDefault().AccountId.ToString().ToLowerInvariant())
                    .Where(l => !string.IsNullOrEmpty(l.Uri));

                var allModelLists = listsInModel.ToList();

                foreach (var list in allModelLists)
                {
                    var uri = list.Uri;

                    if (fullPath.ToLowerInvariant().Contains(uri.ToLowerInvariant()))
                    {
                        listsWithPossibleMatch.Add(new Tuple<string, IEntity>(model.Id, list));
                    }
                }
            }

            return listsWithPossibleMatch;
        }

        /// <summary>
        /// The out parameter shares the field's name, so the field is read through this.; a ToList
        /// snapshot is filtered by case-insensitive path equality. Returns false with an empty list
        /// when nothing matches.
        /// </summary>
        private bool GetWatchedItemsFromFile(string fullPath, out List<Tuple<string, string, string, bool>> watchedItems)
        {
            watchedItems = new List<Tuple<string, string, string, bool>>();

            var items = this.watchedItems.ToList();
            var foundWatchedItems = items.Where(w => w.Item1.ToLowerInvariant() == fullPath.ToLowerInvariant()).ToList();
            if (foundWatchedItems.Count == 0)
                return false;
            else
            {
                watchedItems = foundWatchedItems;
                return true;
            }
        }

        /// <summary>
        /// For each (model id, list) pair, resolves the model and the list entity, skipping pairs
        /// that no longer resolve. If any entity in that model already has this exact Uri, compared
        /// case-sensitively, it is marked available, its thumbnail is cleared, it is watched again,
        /// and the whole method returns, leaving any remaining pairs unvisited. Otherwise a linked
        /// entity is created on the UI thread and added to the list.
        /// </summary>
        private void LinkedFileCreated(object sender, string fullPath, List<Tuple<string, IEntity>> listsToUpdate, bool byCurrentUser, IEntity changedBy = null)
        {
            Log.Info("Local Folders MelneVex: Linked File, \"{0}\", was found", fullPath);

            var title = string.Empty;
            title = Path.GetFileNameWithoutExtension(fullPath);

            foreach (var list in listsToUpdate)
            {
                Log.Info("Local Folders MelneVex: Linked File, \"{0}\": iterating through lists to update", fullPath);

                var modelsEnumerable = _SIM.Models.Where(m => m.Id == list.Item1);
                var model = modelsEnumerable.ToList().FirstOrDefault();

                if (model == null)
                    continue;

                var allModelEntitiesEnumerable = model.Entities.Where(l => l.Id == list.Item2.Id);
                var listFromModel = allModelEntitiesEnumerable.ToList().FirstOrDefault();

                if (listFromModel == null)
                    continue; //should never happen since we track all lists

                //if entity for this file already exists, just try to enable watcher for it and save changes
                var existingEntity = model.Entities.Where(en => en.Uri == fullPath).FirstOrDefault();
                if (existingEntity != null)
                {
                    existingEntity.IsLinkedItemNoLongerAvailable = false;
                    existingEntity.SaveChanges(SemanticActionKinds.Update | SemanticActionKinds.UpdateRelationships |
                                            SemanticActionKinds.UpdateProperties | SemanticActionKinds.UpdateAssociations);

                    ZALVIRIO.WPF.ThumbnailProviderFactory.Instance?.ClearThumbnail(existingEntity);

                    TryWatchShellItem(fullPath, existingEntity.Id, existingEntity.ModelContext.Id, true);

                    Log.Info("New file, \"{0}\", was added to the list, \"{1}\", watching file's parent folder, in project space \"{2}\"", existingEntity.Title, existingEntity.ModelContext.Title);

                    return;
                }

                //this happens in the context of a model

                var pos = listFromModel.ZPos;

                Platform.InvokeInUI(() =>
                {
                    var addedEntity = model.AddEntityLinkToFile(fullPath, title, string.Empty, Accounts.FirstOrDefault(), pos, _SIM.Dispatcher, listFromModel, true, true, true);
                    if (addedEntity != null)
                    {
                        Log.Info("Local Folders MelneVex: Linked File, \"{0}\": entity for Linked File was successfully created", fullPath);

                        List<IEntity> entitiesToList = new List<IEntity>();
                        
                        entitiesToList.Add(addedEntity);

                        // App source-bound lists and ordinary lists are filled through different
                        // model calls.
                        if (listFromModel.IsAppSourceBoundList)
                        {
                            model.TryAddEntitiesToAppSourceBoundList(listFromModel, entitiesToList, true); //will add link file to a model, then add newly file to list
                            Log.Info("Local Folders MelneVex: Entity for newly found file, \"{0}\", was created and added to the model", fullPath);
                        }
                        else
                        {
                            model.TryAddEntitiesToList(listFromModel, entitiesToList);
                        }

                        // Changes made by someone other than the current user mark the list as
                        // unread so the user is notified.
                        if (!byCurrentUser) //this will handle user friendly notification logic
                        {
                            listFromModel.UnreadStatus = true;
                            listFromModel.SaveChanges(SemanticActionKinds.Update | SemanticActionKinds.UpdateAssociations | SemanticActionKinds.UpdateProperties);
                        }

                        addedEntity.IsChanged = true;
                    }
                    else
                    {
                        Log.Info("Local Folders MelneVex: Linked File, \"{0}\": entity for Linked File failed to create", fullPath);
                    }
                });
            }
        }

        /// <summary>
        /// For each watched tuple, resolves the model by id and the live entity, requests a
        /// thumbnail update when the change was a last-write, then saves the entity and marks it
        /// for full-text indexing. A model or live entity that cannot be found returns from the
        /// method, ending the loop for any remaining tuples.
        /// </summary>
        private void LinkedFileChanged(object sender, string relativePath, List<Tuple<string, string, string, bool>> watchedItems, bool byCurrentUser, bool isLastWrite)
        {
            if (_SIM == null)
                return;

            Log.Info("Local Folders MelneVex: Linked File, \"{0}\", changed", relativePath);

            foreach (var item in watchedItems)
            {
                var fullPath = item.Item1;
                var entityId = item.Item2;
                var modelId = item.Item3;
                var isItemFolder = item.Item4;

                var models = _SIM.Models.Where(m => m.Id == modelId);
                var model = models.FirstOrDefault();
                if (model == null)
                    return;

                var allEntriesEnumerable = model.Entities.Where(e => (e.Id == entityId && e.IsLive));
                var entity = allEntriesEnumerable.FirstOrDefault();
                if (entity == null)
                    return;

                {
                    if (isLastWrite)
                    {
                        Log.Info("Local Folders MelneVex: Linked File, \"{0}\", changed; change was Last Write", relativePath);

                        if (ZALVIRIO.WPF.ThumbnailProviderFactory.Instance != null)
                        {
                            ZALVIRIO.WPF.ThumbnailProviderFactory.Instance.NotifyEntityToUpdateThumbnail(entity);
                            Log.Info("Local Folders MelneVex: Sent request to update thumbnail for Linked File, \"{0}\"", relativePath);
                        }
                    }

                    entity.SaveChanges(SemanticActionKinds.Update | SemanticActionKinds.UpdateRelationships | SemanticActionKinds.UpdateProperties | SemanticActionKinds.UpdateAssociations);
                    entity.IsFTIndexingRequired = true;
                }
            }
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Title of the MelneVex (as seen by Callavio Universe user). 
        /// Will be displayed in Add dialog, 
        /// Options, at status for each account etc…
        /// </summary>
        public string Title => "Local Folders";

        /// <summary>
        /// Publisher of this extension.
        /// </summary>
        public string Publisher
        {
            // Reads the first AssemblyCompanyAttribute of this assembly and returns an empty
            // string when it is absent.
            get
            {
                var myAssembly = System.Reflection.Assembly.GetExecutingAssembly();

                object[] attributes = myAssembly.GetCustomAttributes(typeof(System.Reflection.AssemblyCompanyAttribute), true);

                // Check that attributes are not null and that we have the required info in the first one
                if (attributes != null && attributes.Length > 0
                    && attributes[0] is System.Reflection.AssemblyCompanyAttribute ifvAttribute)
                {
                    string publisher = ifvAttribute.Company;

                    return publisher;
                }

                return string.Empty;
            }
        }

        /// <summary>
        /// Version of this MelneVex
        /// </summary>
        public Version Version => System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;

        /// <summary>
        /// Gets the button information component of this MelneVex
        /// </summary>
        public IAppButtonInfo AppButtonInfo => _appButtonInfo;

        /// <summary>
        /// Property is settings interface.
        /// </summary>
        public List<IAppAccount> Accounts 
        {
            // A direct pass-through to _settings, so reading or writing before Initialize assigns
            // _settings throws a NullReferenceException.
            get
            {
                return _settings.Accounts; 
            }
            set
            {
                _settings.Accounts = value;
            }
        }

        /// <summary>
        /// Property defines whether multiple accounts for this service are allowed.
        /// Local folders use a single account.
        /// </summary>
        public bool AreMultipleAccountsAllowed { get { return false; } }

        /// <summary>
        /// True if this MelneVex's account is signed in, false otherwise. 
        /// Will be reflected as a status in the options window.
        /// </summary>
        public bool IsSignedIn { get { return true; } }

        /// <summary>
        /// True if account for this MelneVex is added to Callavio Universe
        /// </summary>
        public bool IsAdded { get { return true; } }

        /// <summary>
        /// Client can import files from local folder
        /// </summary>
        public bool IsDataImportSupported { get { return true; } }

        /// <summary>
        /// Initialization state
        /// </summary>
        public bool IsInitialized { get { return _IsInitialized; } }

        /// <summary>
        /// Status field for this object
        /// </summary>
        public string Status
        {
            // IsAdded and IsSignedIn both return true, so the getter returns "Signed In".
            get
            {
                if (IsAdded)
                {
                    if (IsSignedIn)
                    {
                        return "Signed In";
                    }
                    else
                        return "Not Signed In";
                }
                else
                {
                    return "Not added";
                }
            }

            set
            {
                if (value != _Status)
                {
                    _Status = value;
                    SetProperty<string>(value, ref _Status, nameof(Status));
                }
            }
        }

        /// <summary>
        /// Unique id of this MelneVex
        /// </summary>
        public Guid Id => new Guid("B1ED7952-DCD2-42F9-8A6F-334B33083741");


        /// <summary>
        /// Raised when account is added to the MelneVex
        /// </summary>
        public event AppAccountAddedEventHandler Added;
        /// <summary>
        /// Raised once by Initialize, with empty RoutedEventArgs.
        /// </summary>
        internal delegate void AppLoadedEventHandler(object sender, System.Windows.RoutedEventArgs e);

        internal event AppLoadedEventHandler Loaded;
        /// <summary>
        /// Raised by the watcher handlers with the raw watcher arguments before any path filtering,
        /// so subscribers see events for entire drives.
        /// </summary>
        public event OnInformationStructureChangedEventHandler OnInformationStructureChanged;

        /// <summary>
        /// Accepts only an existing, local directory that IsFolderSupported approves; note that
        /// check may show message boxes. The folder name comes from GetFileNameWithoutExtension, so
        /// a folder "Project.v2" is named "Project". account must not be null, since its AccountId
        /// is read.
        /// </summary>
        public bool TryGetSharedFolderAppItemDataContainerFromShellItem(string shellItemPath, IAppAccount account, out ZALVIRIO.WPF.Data.SharedFolderAppItemDataContainer container)
        {
            container = null;

            if (string.IsNullOrEmpty(shellItemPath))
                return false;

            if (!Directory.Exists(shellItemPath))
                return false;

            if (!shellItemPath.IsDirectory())
                return false;

            if (!shellItemPath.IsLocalPath())
                return false;

            if (!IsFolderSupported(shellItemPath))
                return false;

            var folderName = Path.GetFileNameWithoutExtension(shellItemPath);

            container = new ZALVIRIO.WPF.Data.SharedFolderAppItemDataContainer(shellItemPath, folderName, string.Empty, true, account.AccountId.ToString(), LocalFoldersConstants.Kinds.Folder);

            return true;
        }

        /// <summary>
        /// Every local path is treated as belonging to this app, and the single account is returned
        /// for it.
        /// </summary>
        public bool IsShellItemRootedInAppRoot(string shellItemPath, out List<IAppAccount> accounts)
        {
            accounts = new List<IAppAccount>();

            if (!shellItemPath.IsLocalPath())
                return false;

            accounts.Add(this.Accounts.FirstOrDefault());

            return true;
        }

        /// <summary>
        /// Rejects a drive root, then counts files recursively under the folder: more than 100 and
        /// fewer than 500 asks a Yes/No question, more than 500 up to 1000 asks another, and above
        /// 1000 refuses. For example, 250 files prompts once, 1200 refuses, and 80 passes silently.
        /// Only UnauthorizedAccessException is caught; any other exception reaches the caller.
        /// </summary>
        internal static bool IsFolderSupported(string parsingName)
        {
            bool res = true;

            //invokes exception if some folders are not accessible
            //UnauthorizedAccessException is actually expected to be raised in some cases due to Access Control Lists in Windows
            //which for now has not been investigated or addressed in this code.
            try
            {
                DirectoryInfo di = new DirectoryInfo(parsingName);
                if (di.Parent == null)
                {
                    System.Windows.MessageBox.Show("Sorry but I can't track entire disk drives. Please choose an individual folder.", @"Callavio Universe");
                    res = false;
                }

                string[] files = Directory.GetFiles(parsingName, "*", SearchOption.AllDirectories);
                var numberOfItems = files.Count();
                if (numberOfItems > 100 && numberOfItems < 500)
                {
                    var sbres = System.Windows.MessageBox.Show("There are more than 100 items in this folder. Do you want to track the entire folder?", "Callavio Universe", System.Windows.MessageBoxButton.YesNo);
                    if (sbres == System.Windows.MessageBoxResult.No)
                        res = false;
                }
                if (numberOfItems > 500 && numberOfItems <= 1000)
                {
                    var sbres = System.Windows.MessageBox.Show("There are more than 500 items in this folder. Do you want to track the entire folder?", "Callavio Universe", System.Windows.MessageBoxButton.YesNo);
                    if (sbres == System.Windows.MessageBoxResult.No)
                        res = false;
                }
                else if (numberOfItems > 1000)
                {
                    System.Windows.MessageBox.Show("Sorry but I can't track more than 1000 items within one folder for now. Please check back after another update.", "Callavio Universe");
                    res = false;
                }

                
            }

            catch (UnauthorizedAccessException uae)
            {
                Log.Exception("Tried to access inaccessable directory \"{0}\"", uae, parsingName);

                res = false;
            }

            return res;
        }

        #endregion

        #region Local Files Processing

        /// <summary>
        /// One entry per watched drive; the DriveInfo is kept so CreateAndStartWatcherIfNotExists
        /// can detect an existing watcher by drive name.
        /// </summary>
        List<Tuple<Watcher, DriveInfo>> fileWatchers = new List<Tuple<Watcher, DriveInfo>>();

        /// <summary>
        /// Each fixed or removable drive gets a watcher; a drive whose root is missing is logged
        /// here and then skipped, since CreateAndStartWatcherIfNotExists returns when the root does
        /// not exist.
        /// </summary>
        private void InitWatchers()
        {
            var allDisks = DriveInfo.GetDrives().ToList();
            foreach (var disk in allDisks.Where(d => d.DriveType == DriveType.Fixed || d.DriveType == DriveType.Removable))
            {
                if (!Directory.Exists(disk.RootDirectory.FullName))
                {
                    Log.Info("Root directory doesn't exist for \"{0}\". Local Folders App will not track changes in this disk drive.", disk.Name);
                }

                CreateAndStartWatcherIfNotExists(disk);
            }
        }

        /// <summary>
        /// Creates a Watcher object that reacts to Windows Path change notifications, instantiates for it event handlers and applies specific settings and Watches flags.
        /// </summary>
        /// <param name="disk">Disk to watch</param>
        /// <returns>configured instance of the Watcher class.</returns>
        private Watcher CreateWatcher(DriveInfo disk)
        {
            // Watches the whole drive recursively for every change type, with a 64 KB buffer;
            // handlers are attached before the watcher joins fileWatchers. On any exception the
            // failure is logged, nothing is added, and null is returned, which the caller checks
            // before starting.
            Watcher watcher = null;

            try
            {
                WatcherInfo wsi = new WatcherInfo();
                wsi.ChangesFilters =
                    NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Attributes |
                    NotifyFilters.Size | NotifyFilters.LastWrite | NotifyFilters.LastAccess |
                    NotifyFilters.CreationTime | NotifyFilters.Security;
                wsi.IncludeSubFolders = true;
                wsi.WatchesFilters = WatcherChangeTypes.All;
                wsi.WatchForDisposed = true;
                wsi.WatchForError = false;
                wsi.WatchPath = disk.RootDirectory.FullName;
                wsi.BufferKBytes = 64;

                watcher = new Watcher(wsi);

                //Declare the FileWatcher event handlers.
                ManageEventHandlers(watcher, true);

                fileWatchers.Add(new Tuple<Watcher, DriveInfo>(watcher, disk));
            }
            catch (Exception e)
            {
                Log.Exception("Failed to create FileWatcher for disk \"{0}\", which root directory is \"{1}\"", e, disk.Name, disk.RootDirectory.FullName);
            }

            return watcher;
        }

        /// <summary>
        /// Attaches or detaches the same set of handlers; every change kind goes to
        /// fileWatcher_EventChanged except LastWrite, which goes to fileWatcher_LastWrite so the
        /// shared handler can tell the two apart.
        /// </summary>
        private void ManageEventHandlers(Watcher fileWatcher, bool add)
        {
            if (fileWatcher != null)
            {
                if (add)
                {
                    fileWatcher.EventChangedAttribute += fileWatcher_EventChanged;
                    fileWatcher.EventChangedCreationTime += fileWatcher_EventChanged;
                    fileWatcher.EventChangedDirectoryName += fileWatcher_EventChanged;
                    fileWatcher.EventChangedFileName += fileWatcher_EventChanged;
                    fileWatcher.EventChangedLastAccess += fileWatcher_EventChanged;
                    fileWatcher.EventChangedLastWrite += fileWatcher_LastWrite;
                    fileWatcher.EventChangedSecurity += fileWatcher_EventChanged;
                    fileWatcher.EventChangedSize += fileWatcher_EventChanged;
                    fileWatcher.EventCreated += fileWatcher_EventCreated;
                    fileWatcher.EventDeleted += fileWatcher_EventDeleted;
                    fileWatcher.EventRenamed += fileWatcher_EventRenamed;
                }
                else
                {
                    fileWatcher.EventChangedAttribute -= fileWatcher_EventChanged;
                    fileWatcher.EventChangedCreationTime -= fileWatcher_EventChanged;
                    fileWatcher.EventChangedDirectoryName -= fileWatcher_EventChanged;
                    fileWatcher.EventChangedFileName -= fileWatcher_EventChanged;
                    fileWatcher.EventChangedLastAccess -= fileWatcher_EventChanged;
                    fileWatcher.EventChangedLastWrite -= fileWatcher_LastWrite;
                    fileWatcher.EventChangedSecurity -= fileWatcher_EventChanged;
                    fileWatcher.EventChangedSize -= fileWatcher_EventChanged;
                    fileWatcher.EventCreated -= fileWatcher_EventCreated;
                    fileWatcher.EventDeleted -= fileWatcher_EventDeleted;
                    fileWatcher.EventRenamed -= fileWatcher_EventRenamed;
                }
            }
        }

        /// <summary>
        /// Each watcher is stopped before it is disposed.
        /// </summary>
        private void StopWatchers()
        {
            foreach (var wd in fileWatchers)
            {
                var fileWatcher = wd.Item1;

                fileWatcher.Stop();
                fileWatcher.Dispose();
            }
        }

        /// <summary>
        /// Drive names are compared ignoring case, so "C:\" and "c:\" count as one drive;
        /// TryWatchShellItem calls this for the drive of every watched path, so a drive without a
        /// watcher yet gets one on demand.
        /// </summary>
        private void CreateAndStartWatcherIfNotExists(DriveInfo disk)
        {
            if (!disk.RootDirectory.Exists)
                return;

            var alreadyWatching = fileWatchers.Any(t => t.Item2.Name.ToLowerInvariant() == disk.Name.ToLowerInvariant());

            if (!alreadyWatching)
            {
                Watcher watcher = CreateWatcher(disk);
                if (watcher != null)
                {
                    watcher.Start();
                }
            }
        }

        /// <summary>
        /// Ignores cache paths, files rejected by FileShouldBeProcessed and paths outside every
        /// watched folder. For each folder list containing the path, watched entities for the same
        /// model and path are marked available again; lists with no such entity are passed to
        /// OnShellItemCreated to get a new entity. When no folder list contains the path, nothing
        /// further happens even if the file itself is watched.
        /// </summary>
        private void fileWatcher_EventCreated(object sender, WatcherEventArgs e)
        {
            if (e == null || e.Arguments == null)
                return;

            OnInformationStructureChanged?.Invoke(this, e);

            string fullPath = e.Arguments.FullPath;

            // Paths containing the cache marker text, in any letter case, are ignored.
            if (fullPath.ToLower().Contains(".dropbox.cache") || fullPath.EndsWith(".dropbox.cache"))
                return;

            if (!_SIM.FileShouldBeProcessed(fullPath))
                return;

            //check if a watched item location matches part of a path for a newly found item
            if (!IsWatchedFolderItemsContainingItemPath(fullPath))
                return; //so there must be a watched folder having this item as a child

            Log.Info("Local Folders MelneVex: New file, \"{0}\", was found", fullPath);

            //check if there is a List entity in a model that represents file's folder
            var listsToUpdate = GetListsLinkedToFoldersContainingFile(fullPath);

            //check if this is a file that's being watched (as well as containing list's watch)
            bool watchedItemsExist = GetWatchedItemsFromFile(fullPath, out var watchedItems);

            int listsToUpdateCount = listsToUpdate.Count;
            if (listsToUpdateCount == 0 && !watchedItemsExist)
                return;

            //iterate through folders tracked by Local Folders and see if there's a match but until there is call created entity

            if (listsToUpdateCount > 0)
            {
                var listsForWhichNoEntityExists = new List<Tuple<string, IEntity>>();

                foreach (var list in listsToUpdate)
                {
                    var ent = list.Item2;

                    var uhh = watchedItems.Where(ent => ent.Item3 == list.Item2.ModelContext.Id && ent.Item1 == fullPath);
                    var watchedItemsForGivenList = uhh.ToList();
                    if (watchedItemsForGivenList.Count > 0)
                    {
                        //send update signal, no need to send create
                        using (List<Tuple<string, string, string, bool>>.Enumerator en = watchedItemsForGivenList.GetEnumerator())
                        {
                            while (en.MoveNext())
                            {
                                Tuple<string, string, string, bool> item = en.Current;
                                var models = _SIM.Models.Where(m => m.SpaceEntity.Id == item.Item3);
                                var model = models.FirstOrDefault();
                                if (model == null)
                                    continue;

                                var allEntriesEnumerable = model.Entities.Where(entry => (entry.Id == item.Item2));
                                var entityToUpdate = allEntriesEnumerable.FirstOrDefault();
                                if (entityToUpdate == null)
                                    continue;

                                entityToUpdate.IsLinkedItemNoLongerAvailable = false;
                                entityToUpdate.SaveChanges(SemanticActionKinds.UpdateProperties | SemanticActionKinds.Update | SemanticActionKinds.UpdateRelationships | SemanticActionKinds.UpdateClassification);
                            }
                        }
                    }
                    else
                    {
                        listsForWhichNoEntityExists.Add(list);
                    }
                }

                // When every matching list already had a watched entity for this path, no new
                // entities are needed.
                if (listsForWhichNoEntityExists.Count == 0)
                    return;

                Log.Info("Local Folders MelneVex: New Shell Item, \"{0}\", was found", fullPath);

                //this code will:
                //create entity for a file
                //add entity to a list
                OnShellItemCreated(fullPath, listsForWhichNoEntityExists);
            }
        }

        /// <summary>
        /// Paths longer than 255 characters are rejected outright, so a 300-character path inside a
        /// watched folder is ignored; otherwise the lowercased path is tested against every
        /// lowercased folder key with IsParentPathOf.
        /// </summary>
        private bool IsWatchedFolderItemsContainingItemPath(string fullPath)
        {
            if (fullPath.Length > 255)
                return false;

            string normalizedItemPath = fullPath.ToLowerInvariant();

            if (normalizedItemPath.Length > 255)
                return false;

            return watchedFolders.Any(d => d.Key.IsParentPathOf(normalizedItemPath));
        }

        /// <summary>
        /// Continues only if the old or new path lies inside a watched folder and both pass
        /// FileShouldBeProcessed; renames reported by IsRenameOfOfficeFileToTmpFile and cache paths
        /// are skipped. Watched entities are found by the old path, since that is the path they
        /// were registered under.
        /// </summary>
        private void fileWatcher_EventRenamed(object sender, WatcherEventArgs e)
        {
            OnInformationStructureChanged?.Invoke(this, e);

            if (e == null || e.Arguments == null)
                return;

            var oldFullPath = e.Arguments.OldFullPath;
            var fullPath = e.Arguments.FullPath;

            bool newItemIsWatched = IsWatchedFolderItemsContainingItemPath(fullPath);
            bool oldItemIsWatched = IsWatchedFolderItemsContainingItemPath(oldFullPath);

            if (!newItemIsWatched && !oldItemIsWatched)
                return;

            if (!_SIM.FileShouldBeProcessed(fullPath))
                return;

            if (!_SIM.FileShouldBeProcessed(oldFullPath))
                return;

            if (oldFullPath.IsRenameOfOfficeFileToTmpFile(fullPath))
                return;

            if (fullPath.ToLower().Contains(".dropbox.cache") || fullPath.EndsWith(".dropbox.cache"))
                return;

            if (GetWatchedItemsFromFile(oldFullPath, out var watchedItems))
            {
                OnShellItemRenamed(fullPath, oldFullPath, watchedItems);
            }
        }

        /// <summary>
        /// Every watched entity for the deleted path is flagged unavailable but kept; the periodic
        /// availability check clears the flag once the path exists again.
        /// </summary>
        private void fileWatcher_EventDeleted(object sender, WatcherEventArgs e)
        {
            if (e == null || e.Arguments == null)
                return;

            OnInformationStructureChanged?.Invoke(this, e);

            string fullPath = e.Arguments.FullPath;

            if (fullPath.ToLower().Contains(".dropbox.cache") || fullPath.EndsWith(".dropbox.cache"))
                return;

            if (!IsWatchedFolderItemsContainingItemPath(fullPath))
                return;

            if (!_SIM.FileShouldBeProcessed(fullPath))
                return;

            if (GetWatchedItemsFromFile(fullPath, out var watchedItems))
            {
                foreach (var item in watchedItems)
                {
                    var entityId = item.Item2;
                    var modelId = item.Item3;

                    var models = _SIM.Models.Where(m => m.SpaceEntity.Id == modelId);
                    var model = models.FirstOrDefault();
                    if (model == null)
                        continue;

                    var allEntriesEnumerable = model.Entities.Where(en => (en.Id == entityId));
                    var entity = allEntriesEnumerable.FirstOrDefault();
                    if (entity == null)
                        continue;

                    entity.IsLinkedItemNoLongerAvailable = true;
                    entity.SaveChanges(SemanticActionKinds.UpdateProperties | SemanticActionKinds.Update | SemanticActionKinds.UpdateRelationships | SemanticActionKinds.UpdateClassification);
                }

                this.OnShellItemDeleted(fullPath, watchedItems);
            }
        }

        /// <summary>
        /// All change kinds except last-write end up here with isLastWrite false.
        /// </summary>
        private void fileWatcher_EventChanged(object sender, WatcherEventArgs e)
        {
            FileChangedEventHandler(e, false);
        }

        /// <summary>
        /// Handles change notifications for files inside watched folders and updates the entities linked to them.
        /// Errors are logged.
        /// </summary>
        private void FileChangedEventHandler(WatcherEventArgs e, bool isLastWrite)
        {
            // Exceptions raised while updating entities are caught and logged, so a failure on one
            // path does not propagate into the watcher's event dispatch.
            if (e == null || e.Arguments == null)
                return;

            OnInformationStructureChanged?.Invoke(this, e);

            string fullPath = e.Arguments.FullPath;

            if (fullPath.ToLower().Contains(".dropbox.cache") || fullPath.EndsWith(".dropbox.cache"))
                return;

            if (!IsWatchedFolderItemsContainingItemPath(fullPath))
                return;

            if (!_SIM.FileShouldBeProcessed(fullPath))
                return;

            try
            {
                if (GetWatchedItemsFromFile(fullPath, out var watchedItems))
                {
                    LinkedFileChanged(this, fullPath, watchedItems, true, isLastWrite);
                }
            }
            catch (Exception ex)
            {
                Log.Exception("Error while trying to process file updates at \"" + fullPath + "\"", ex);
            }
        }

        /// <summary>
        /// Last-write changes use the same path with isLastWrite true, which additionally triggers
        /// a thumbnail update in LinkedFileChanged.
        /// </summary>
        private void fileWatcher_LastWrite(object sender, WatcherEventArgs e)
        {
            FileChangedEventHandler(e, true);
        }

        /// <summary>
        /// Registers a watch for an entity's file or folder and brings the entity up to date first.
        /// An existing file has its hash recomputed when its size differs from the stored size, an
        /// existing folder may be scanned for new files, and a missing item is searched for by
        /// stored hash and size; if it is found, the entity follows it, and otherwise it is flagged
        /// unavailable and not watched. Returns true only when a watch is registered or already
        /// exists.
        /// </summary>
        public async Task<bool> TryWatchShellItem(string shellItemPath, string entityId, string modelId, bool blockNewShellItemsScan)
        {
            // A relative path throws straight away; the throw lands in the returned task, since
            // the method is async.
            if (!Path.IsPathRooted(shellItemPath))
                throw new Exception("File Path shall be absolute for Local Folders files");

            var disk = new DriveInfo(shellItemPath);
            CreateAndStartWatcherIfNotExists(disk);

            var fullPath = shellItemPath;
            // Throws if the model or entity cannot be found, before any file-system work is done.
            var fileHash = GetLocalFileHashAndFileSize(entityId, modelId, out var entity, out var fileSize);

            bool isFolder = false;
            bool add = false;

            var holdingModel = _SIM.Models.Where(m => m.Id == modelId).FirstOrDefault();
            if (holdingModel == null)
                throw new Exception("Holding model for a list entity linked to folder at \"" + fullPath + "\" no longer exists.");

            var holdingEntity = holdingModel.Entities.Where(e => e.Id == entityId).FirstOrDefault();
            if (holdingEntity == null)
                throw new Exception("Holding entity linked to file (or folder) at \"" + fullPath + "\" in model \"" + holdingModel.Title + "\" not found.");

            var settings = _SIM.ConfigurationSettings;
            var skipLargeFiles = settings.SkipLargeFilesForIndexing;
            var largeFileSizeThreshold = settings.LargeFileSizeThreshold;

            if (File.Exists(fullPath) || Directory.Exists(fullPath))
            {
                if (fullPath.IsDirectory())
                    isFolder = true;

                if (!isFolder)
                {
                    FileInfo fi = new FileInfo(fullPath);
                    if (fi == null)
                        throw new Exception("Failed to obtain FileInfo instance for file at  \"" + fullPath + "\" while trying to obtain its size.");

                    var storedFileSize = fi.Length;
                    // When the sizes match, the hash is not recomputed at all; for example, stored
                    // 1024 bytes against a current 2048 leads to a new hash, while 1024 against
                    // 1024 skips it.
                    if (fileSize != storedFileSize)
                    {
                        var newHash = string.Empty;
                        var hashRes = fi.TryComputeSHAChecksum(skipLargeFiles, largeFileSizeThreshold);
                        if (hashRes.Item1)
                        {
                            newHash = hashRes.Item2;

                            // Props are rewritten when the hashes differ or when no hash was
                            // stored, so an entity with an empty stored hash always receives the
                            // new one.
                            if ((!string.IsNullOrEmpty(fileHash) && fileHash != newHash) || string.IsNullOrEmpty(fileHash)) //Unlikely but must handle case with hash-less file (i.e: empty file uploaded)
                            {
                                entity.InitProps();

                                entity.Props.LocalFileHash = newHash;
                                entity.Props.LocalFileSize = fi.Length;

                                entity.SaveChanges(SemanticActionKinds.Create | SemanticActionKinds.UpdateProperties |
                                                SemanticActionKinds.UpdateRelationships);
                            }

                        }
                    }
                }
                else
                {
                    //If entity is connected to folder, we check if there are new files and import them
                    Log.Info("currently processed entity represents a folder, \"{0}\". If Scan for New files is allowed, system will try to scan and import new files in this folder.", fullPath);

                    // Callers pass true when the item was just created or imported, which prevents
                    // this scan from running again.
                    if (!blockNewShellItemsScan)
                    {
                        var newFiles = await ScanForNewFiles(fullPath, entityId, modelId);

                        await ImportNewlyFoundFilesForGivenList(shellItemPath, holdingModel, holdingEntity, newFiles);
                    }
                }

                add = true;
            }
            else
            {
                //Let see if another file in the system has the same hash and fileSize as the original file did
                //if file with the same hash and size as its old file path had is found, it likely means user moved it
                var tuple = await FileInfoExtensions.TryFindMovedFile(fileHash, fileSize, fullPath, skipLargeFiles, largeFileSizeThreshold);
                if (tuple.Item1)
                {
                    var newFullPath = tuple.Item2;

                    if (newFullPath.IsDirectory())
                        isFolder = true;

                    // The entity, and the watch below, follow the item to where it was moved.
                    shellItemPath = newFullPath;
                    entity.Uri = shellItemPath;

                    entity.SaveChanges(SemanticActionKinds.Update | SemanticActionKinds.UpdateClassification |
                                            SemanticActionKinds.UpdateRelationships);

                    add = true;
                }
                else
                {
                    entity.IsLinkedItemNoLongerAvailable = true;
                    entity.SaveChanges(SemanticActionKinds.UpdateProperties | SemanticActionKinds.Update | SemanticActionKinds.UpdateClassification |
                                            SemanticActionKinds.UpdateRelationships);

                    add = false;
                }
            }

            if (add)
            {
                // The duplicate check keys on lowercased path, model id and folder flag; the
                // entity id is not part of the key, so a second entity in the same model for the
                // same path adds no new tuple.
                var watched = watchedItems.Where(w => w.Item1 == shellItemPath.ToLowerInvariant()).Where(w => w.Item3 == modelId).Where(w => w.Item4 == isFolder).FirstOrDefault();
                if (watched == null)
                {
                    watchedItems.Add(new Tuple<string, string, string, bool>(shellItemPath.ToLowerInvariant(), entityId, modelId, isFolder));

                    //lets add item to a second watch list for fast resolution: we sometimes need to quickly filter out files that aren't even in a folder
                    //this list is only for folders
                    if (isFolder) watchedFolders.TryAdd(shellItemPath.ToLowerInvariant(), entity.SystemWideUniqueId);
                }

                return true;
            }

            return false;
        }

        #endregion

        #region SAL.Flatbed.IPlugin Interface

        /// <summary>
        /// Set by the plugin host; OnConnection requires it to be non-null.
        /// </summary>
        public SAL.Flatbed.IHost Host
        { get; set; }

        public IAppSettings GetCurrentAppSettings()
        {
            return _settings;
        }

        /// <summary>
        /// Shutting down is the same as disposing: watchers are stopped and the pane is released.
        /// </summary>
        public void Shutdown()
        {
            Dispose();
        }

        public object Invoke(string message, params object[] args)
        {
            // Invoke is used to transmit instructions from host to melnevex; this MelneVex doesn't handle any.
            return null;
        }

        public bool OnConnection(SAL.Flatbed.ConnectMode mode)
        {
            // Host must be set and must implement ICallavioHost. Either failure throws and the
            // plugin does not connect.
            if (Host == null)
                throw new System.NotImplementedException("Host is not available");

            CallavioHost = Host as ICallavioHost;
            if (CallavioHost == null)
                throw new System.PlatformNotSupportedException("This build of Callavio Universe platform is not supported. Host doesn't implement ZALVIRIO.Plugins.ICallavioHost interface");

            // Result blocks until the app manager returns the settings; a fault in that task
            // surfaces here as an AggregateException, and Initialize is not reached.
            IAppSettings settings = CallavioHost.AppManager.GetAppSettings(this).Result;
            this.Initialize(settings, CallavioHost.SIM, CallavioHost.AppManager);

            return true;
        }

        /// <summary>
        /// Disconnecting shuts the app down and always reports success.
        /// </summary>
        public bool OnDisconnection(SAL.Flatbed.DisconnectMode mode)
        {
            Shutdown();

            return true;
        }

        /// <summary>
        /// Assigned in OnConnection from Host; null until the plugin has connected.
        /// </summary>
        internal ICallavioHost? CallavioHost;

        #endregion
    }
}
