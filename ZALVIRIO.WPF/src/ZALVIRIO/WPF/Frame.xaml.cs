/*
 * Turns canvas context-menu and paste actions into entities of the current space and wires the
 * frame's ICommand properties to their handlers. Copied, pasted, cut and downloaded files go into
 * a folder made from Model.BaseFolder and the short string form of Model.UID, and each new entity
 * stores that folder-relative path as its Uri. A name clash is resolved by putting the current UTC
 * tick count before the extension. Paste handlers push file work onto ThreadPool work items, but
 * entities are always added to Model through Platform.InvokeInUI or Self.Dispatcher.Invoke. Each
 * file entity shares its Guid with the XCopy or RemoteXCopy call, so EntityCopyProgressChanged can
 * match progress reports to the right entity. InitCommands must run before any Cmd property is
 * used, because until then they are null.
 */
#region Using Directives

using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
#nullable enable
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Dialogs;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.WindowsAPICodePack.Dialogs;
using ZALVIRIO.Configuration.Settings;
using ZALVIRIO.Core;
using ZALVIRIO.Core.Apps;
using ZALVIRIO.Plugins;
using ZALVIRIO.Semantic;
using ZALVIRIO.Semantic.Core;
using ZALVIRIO.Telemetry;
using Point = System.Windows.Point;
using Rect = System.Windows.Rect;

#endregion Using Directives

namespace ZALVIRIO.WPF
{

    public partial class Frame : UserControl, IFrame
    {
        #region Context menu
        // ====================

        Point CopyFileBackedEntityToNewLocation(IEntity original,
           Point newCursorPosition)
        {
            // Target folder for this space's stored files, for example BaseFolder\<short UID>;
            // fnUri below is the same location relative to BaseFolder, which is the form stored in
            // the entity's Uri.
            string entityFilesC = System.IO.Path.Combine(Model.BaseFolder, EntityRefExtensions.IdToShortString(Model.UID));


            // original.Uri is read as a path relative to Model.BaseFolder, the same form fnUri is
            // written in below.
            string oldPath = System.IO.Path.Combine(Model.BaseFolder, original.Uri);

            // The tick suffix is always added here, even when there is no clash, so "report.pdf"
            // becomes "report.<ticks>.pdf" and a second copy of the same file gets a different
            // name.
            string oldName = System.IO.Path.GetFileNameWithoutExtension(oldPath) + "." + DateTime.UtcNow.Ticks + System.IO.Path.GetExtension(oldPath);

            string newPath = System.IO.Path.Combine(entityFilesC, oldName);
            string fnUri = System.IO.Path.Combine(EntityRefExtensions.IdToShortString(Model.UID), oldName);

            try
            {
                // The same Guid becomes the entity Id and the XCopy operation id, so progress
                // callbacks can be tied back to this entity.
                Guid entityId = Guid.NewGuid();

                bool useStatus = false;
                
                var originalFile = new FileInfo(oldPath);
                // Files over 10 × 1024 × 1024 = 10,485,760 bytes get a "Copying..." title and the
                // in-progress flag. If the source file is missing, FileInfo.Length throws, the
                // catch below logs it, and no entity is created.
                if (originalFile.Length > 10 * 1024 * 1024)
                    useStatus = true;
                 
                // The entity is built and committed inside this UI invocation; the file copy is
                // only started after this call.
                ZALVIRIO.Platform.InvokeInUI(() =>
                {
                    string entName = string.Empty; 

                    if ( useStatus )
                        entName = "Copying..." ; 
                    else
                        entName = "Copy of " + original.Title; // Create a new entity

                    // Rect is a struct, so this is a local copy: the new entity keeps the
                    // original's width and height but its top-left corner moves to the cursor.
                    Rect rectThere2 = original.ZPos;
                    rectThere2.X = newCursorPosition.X;
                    rectThere2.Y = newCursorPosition.Y;
                    DateTime utcNow = DateTime.UtcNow;
                    var entity = new Entity()
                    {
                        TLBirth = utcNow,
                        LastModified = utcNow,
                        TLDeath = DateTime.MaxValue,
                        UIdOwner = Model.UID,
                        Id = entityId.ToString(),
                        TLChange = utcNow,
                        Title = entName,
                        Uri = fnUri,
                        ZPos = rectThere2,
                        ZLod = 0,
                        Kind = "DalviRia.Kinds.File"
                    };
                    IEntity ent = entity;
                    ent.InitProps();
                    // All properties are carried over except the in-progress flag, so a copy made
                    // from a source that is still copying does not start out marked busy. The flag
                    // is set again below only if this copy is itself large.
                    foreach ( var p in original.Properties )
                    {
                        if ( p.Id != "IsFileCopyOperationInProgress" )
                            ent.Properties.Add(p);
                    } 
                    // The entity is added to the model before its Props are filled in, and
                    // SaveChanges then commits everything at once.
                    Model.Add(ent);
                    ent.Props.OriginalEntityId = original.Id;

                    if ( useStatus )
                        ent.Props.IsFileCopyOperationInProgress = true; 

                    ent.SaveChanges(SemanticActionKinds.All); // Commit

                });
                 
                // The copy starts after the entity exists, so the first progress report through
                // EntityCopyProgressChanged already has an entity with this id to update.
                Microsoft.Win32.XCopy.Copy(oldPath, newPath, entityId, true, true, false, original.Title, EntityCopyProgressChanged);
                 
            }
            catch (Exception e1)
            {
                ZALVIRIO.Log.Exception(e1);

                // The failure path returns the same point as success, so a caller cannot tell from
                // the result whether the copy happened.
                return newCursorPosition;
            }

            return newCursorPosition;

        }

        /// <summary>
        /// Writes the clipboard DIB image to a file through ClipboardImageHelper, then adds it as a
        /// file entity titled "Clipboard Image" at the default entity rectangle. Any failure is
        /// only logged.
        /// </summary>
        void DoSpacePasteImage(IDataObject data)
        {
            Rect defaultEntityRect = GetDefaultEntityRect(1);

            string bfi = string.Empty;
            try
            {

                bfi = Microsoft.Win32.ClipboardImageHelper.ImageFileFromClipboardDib();

                // The cut flag is true here, so AddEntityFile takes the same XCopy call it uses
                // for cut files, applied to the generated image file.
                AddEntityFile(bfi, "Clipboard Image", true, defaultEntityRect);

            }
            catch (Exception ex)
            {
                ZALVIRIO.Log.Exception(ex);


            }
        }

        /// <summary>
        /// Handles pasted text that names either a local file or a URL; any other text is silently
        /// ignored.
        /// </summary>
        private void DoSpacePasteFromFilePath(IDataObject data)
        {
            // The Replace below removes every double quote, not just surrounding ones, so a quoted
            // path such as "C:\a b.txt" becomes usable by File.Exists.
            string dataText = (string)data.GetData(DataFormats.Text);
            //fix for Windows 10, which wraps in " symbols copy result
            dataText = dataText.Replace("\"", string.Empty);

            string base64text = string.Empty;
            Uri remoteFile = null;
            // The rectangle is read here on the calling thread, so the queued work items below do
            // not need to query the frame.
            Rect position = GetDefaultEntityRect(1);
            //Case 1 : copied text is a file path (when copied we don't have that file as a file in OS file system)
            if (File.Exists(dataText))
            {
                // A local path is added as a copy (cut is false) on a pool thread, which keeps the
                // file copy off the UI thread.
                ThreadPool.QueueUserWorkItem(state =>
                {
                    AddEntityFile(dataText, false, position);
                });
            }
            //Case 2 : copied text is a url ( Web Page or file path)
            else if (Uri.TryCreate(dataText, UriKind.RelativeOrAbsolute, out remoteFile))
            {
                ThreadPool.QueueUserWorkItem(state =>
                {
                    if (remoteFile.IsWellFormedOriginalString())
                    {
                        try
                        {
                            // A HEAD request fetches only headers, so the content type can be
                            // checked before any body is downloaded.
                            HttpWebRequest webRequest = WebRequest.Create(dataText) as HttpWebRequest;
                            webRequest.Method = "HEAD";

                            // GetResponse throws a WebException for error status codes, which the
                            // catch below logs; of the statuses that do return, only 200 OK leads
                            // to an entity.
                            using (HttpWebResponse webResponse = (HttpWebResponse)webRequest.GetResponse())
                            {
                                HttpStatusCode httpStatusCode = webResponse.StatusCode;
                                if (httpStatusCode == HttpStatusCode.OK)
                                {
                                    string mimeType = webResponse.ContentType;
                                    // HTML-like content becomes a web-page entity that only stores
                                    // the URL; anything else is downloaded into the space as a
                                    // file entity.
                                    if (MimeTypeParser.IsWebPage(mimeType))
                                    {
                                        // Web Page
                                        CreateWebPageEntity(remoteFile, position);
                                    }
                                    else
                                    {
                                        AddEntityForRemoteFile(remoteFile, position);

                                    }
                                }
                            }
                            // The request is aborted after its response has been disposed, which
                            // ends the connection once the headers have been read.
                            webRequest.Abort();
                        }
                        catch (Exception e1)
                        {
                            ZALVIRIO.Log.Exception(e1);
                        }

                    }
                });
            }

        }

        /// <summary>
        /// Builds a single clipboard DataObject from the menu selection, holding plain text and a
        /// file-drop list at the same time, then closes the menu.
        /// </summary>
        public void DoEntityCopy(object sender, RoutedEventArgs e)
        {
            this.Telemetry(OperationKind.EntityCopy, "");

            // Concatenate text versions and put into clipboard

            StringBuilder allEntitiesTextRepresentationString = new StringBuilder();
            StringCollection copiedFiles = new StringCollection();

            // Multiple strings support
            var copiedEntitiesList = new List<string>();

            var selection = MenuSelection;

            foreach (var copiedIEntity in selection)
            {
                #region FoR EACH ENTITY SELECTED
                // Copied string accumulator, currently represents an ENTITY

                if (copiedIEntity is null)
                    continue;

                // Topics add their title followed by the first "ProjectArea" property value.
                // Entries are appended with no separator, so title "Plan" with area "Q1" gives
                // "PlanQ1", and the next entity's text follows directly after it.
                if ( copiedIEntity.Kind == "DalviRia.Kinds.Topic" )
                {
                    allEntitiesTextRepresentationString.Append(copiedIEntity.Title);

                    var projAreas = copiedIEntity.Properties.Where(p => p.Id == "ProjectArea").ToList(); 

                    if (projAreas.Count > 0)
                        allEntitiesTextRepresentationString.Append(projAreas.First().Value.ToString());

                }
                else if (copiedIEntity.Kind == "DalviRia.Kinds.WebPage")
                {
                    allEntitiesTextRepresentationString.Append(copiedIEntity.Title);
                    var s = copiedIEntity.Uri;
                    allEntitiesTextRepresentationString.Append(s);
                }
                else if (File.Exists(copiedIEntity.FullPath))
                {
                    // Subset of Files

                    string textPath = string.Empty;
                    string[]? filePaths = null;

                    string fltPath = copiedIEntity.FullPath;

                    bool hasFileSourceText = File.Exists(fltPath);
                   
                    if (hasFileSourceText)
                    {
                        filePaths = new string[] { copiedIEntity.FullPath };
                    }

                    if (filePaths != null)
                    {
                        copiedFiles.Add((filePaths)[0]); 
                        allEntitiesTextRepresentationString.Append(copiedIEntity.FullPath);
                    }


                }

                // Every non-null entity's id is collected, including ones that added no text or
                // file; the list is only used for the log count below.
                copiedEntitiesList.Add(copiedIEntity.Id);

                #endregion FoR EACH ENTITY SELECTED

            }

            ZALVIRIO.Log.Verbose("copiedEntitiesList.Count = {0}", copiedEntitiesList.Count);


            DataObject dataObj = new DataObject();
            // Each format is set only when it has content, so a selection that adds nothing still
            // replaces the clipboard with an empty DataObject.
            if (allEntitiesTextRepresentationString.Length > 0)
            {
                dataObj.SetText(allEntitiesTextRepresentationString.ToString());
            }
            if (copiedFiles.Count > 0)
            {
                // One or more Generic Files are copied
                dataObj.SetFileDropList(copiedFiles);
            }

            // SetDataObject replaces whatever was on the clipboard before.
            System.Windows.Clipboard.SetDataObject(dataObj);

            DoMenuHide(sender, e);
        }

        /// <summary>
        /// Pastes shell file-drop data. Each file is added on its own pool thread, as a move or a
        /// copy depending on the "Preferred DropEffect" value.
        /// </summary>
        void DoSpacePasteFiles(IDataObject data)
        {
            bool cut = false;
            // Starting with an empty array means the loop below does nothing if the file list
            // cannot be read.
            var fileNames = new List<string>().ToArray();
            try
            {
                // If there is no "Preferred DropEffect" stream, the cast gives null and ReadByte
                // throws. The catch then logs it, but fileNames is already set and cut is still
                // false, so the files are pasted as copies.
                fileNames = (string[]) data.GetData(DataFormats.FileDrop);
                var dataStream = (System.IO.MemoryStream) data.GetData("Preferred DropEffect", true);

                // See DROPEFFECT enum https://docs.microsoft.com/en-us/windows/desktop/shell/datascenarios
                // See also https://stackoverflow.com/questions/9968635/passing-multiple-file-names-via-clipboard-setdatadataformats-filedrop-in-net
                int dropEffect = dataStream.ReadByte();
                // Only effect bytes 2 and 5 are accepted; with any other value the paste is
                // abandoned without a message.
                if (dropEffect != 2 && dropEffect != 5) return;
                cut = dropEffect == 2; // else copy
            }
            catch (Exception exp)
            {
                
                ZALVIRIO.Log.Exception(exp);
            }

            Rect defaultEntityRect = GetDefaultEntityRect(1);

            foreach (var file in fileNames)
            {
                // Each file gets its own work item, and all of them share one rectangle, so
                // several pasted files are placed at the same spot.
                ThreadPool.QueueUserWorkItem(state =>
                {
                    AddEntityFile(file, cut, defaultEntityRect);
                });
            }
        }

        /// <summary>
        /// Adds a web page only when the dialog returns true; a cancelled dialog or a null result
        /// does nothing.
        /// </summary>
        void DoAddWebPage(Model model, Point position)
        {
            WebPagePinDialog dialog = new WebPagePinDialog();
            if (dialog.ShowDialog().GetValueOrDefault())
            {
                CreateWebPageEntity(dialog.Uri, GetEntityRect(position));
            }
        }

        /// <summary>
        /// Creates a 100×100 web-page entity whose title and Uri are both the full URI string. It
        /// can be called from a pool thread, so only the Model.Add step is sent to the UI thread.
        /// </summary>
        void CreateWebPageEntity(Uri uri, Rect userPosition)
        {
            Guid entityId = Guid.NewGuid();
            var imgsw = 100;
            var imgsh = 100;
            // Subtracting half the size from userPosition's top-left corner centres the entity on
            // that corner: a rectangle at (300, 200) gives an entity from (250, 150) to (350,
            // 250).
            Point newPosition = new Point(userPosition.X - imgsw / 2, userPosition.Y - imgsh / 2);
            string fnUri = uri.ToString();

            DateTime utcNow = DateTime.UtcNow;
            var entity = new Entity()
            {
                TLBirth = utcNow,
                LastModified = utcNow,
                TLDeath = DateTime.MaxValue,
                UIdOwner = Model.UID,
                Id = entityId.ToString(),
                TLChange = utcNow,
                Title = fnUri,
                Uri = fnUri,
                ZPos = new Rect(newPosition.X, newPosition.Y, imgsw, imgsh),
                ZLod = 0,
                Kind = "DalviRia.Kinds.WebPage"
            };
            IEntity ent = entity;
            ent.InitProps();

            ZALVIRIO.Platform.InvokeInUI(() =>
            {
                Model.Add(ent);

                // problematic to bind via property in constructor
                ent.Changed("Uri");  
            });

            // Telemetry is sent after the InvokeInUI call, from the same thread that called this
            // method.
            this.Telemetry(OperationKind.EntityCreate, "DalviRia.Kinds.WebPage");
        }

        /// <summary>
        /// Calls Refresh on every entity in the menu selection, then hides the menu.
        /// </summary>
        void DoEntityRefresh(object sender, RoutedEventArgs e)
        {
            if ( MenuSelection.Count > 0 )
            {
                foreach ( var no in MenuSelection )
                {
                    no.Refresh(); 
                }
            }
             
              
            DoMenuHide(sender, e);
        }   

        #endregion Context menu

        #region Command Handlers
        // ========================

        public ICommand CmdSpaceShare { get; set; }
        /// <summary>
        /// These command properties stay null until InitCommands assigns them.
        /// </summary>
        public ICommand CmdAddWebPage { get; set; }
        public ICommand CmdAddGraphView { get; set; }
        public ICommand CmdLassoSelection { get; set; }
        public ICommand? CmdFullDelete { get; set; }
        public ICommand? CmdAddTopic { get; set; }
        public ICommand? CmdAddFile { get; set; }
        public ICommand CmdOpen { get; set; }
        public ICommand CmdOpenPreview { get; set; }
        public ICommand CmdRename { get; set; }
        public ICommand CmdCopy { get; set; }
        public ICommand CmdPaste { get; set; }
        public ICommand CmdDelete { get; set; }
        public ICommand CmdDeleteNoPrompt { get; set; }
        public ICommand CmdZoomIn { get; set; }
        public ICommand CmdZoomOut { get; set; }
        public ICommand CmdDefaultZoomLevel { get; set; }
        public ICommand CmdGoToCenterOfSpace { get; set; }
        public ICommand CmdFind { get; set; }
        public ICommand CmdFocusOnCanvas { get; set; }
        public ICommand CmdCleanup { get; set; }
        public ICommand CmdBuildFTIndex { get; set; }
        public ICommand CmdExtractKindsForAllGenericFiles { get; set; }
        public ICommand CmdShowStats { get; set; }
        public ICommand CmdShowEntitySemanticProperties { get; set; }
        public ICommand CmdMarkAsReadOrUnread { get; set; }
        public ICommand CmdRemindAbout { get; set; }

        //====
        public void InitCommands()
        {
            // Each RelayCommand ignores its command parameter and calls its handler with null
            // event args; some pass this as the sender and others pass null.
            CmdAddGraphView = new RelayCommand(ao => DoSpaceAddGraphView(this,null));

            CmdAddFile = new RelayCommand(ao => DoSpaceAddFile(this, null));
            CmdOpen = new RelayCommand(ao => { DoEntityOpen(this, null);});
            CmdOpenPreview = new RelayCommand(ao => { DoEntityPreview(this, null);});
            CmdRename = new RelayCommand(ao => { DoEntityRename(this, null);});
            CmdCopy = new RelayCommand(ao => { DoEntityCopy(this, null);});
            CmdPaste = new RelayCommand(ao => { DoSpacePaste(this, null);});
            CmdDelete = new RelayCommand(ao => { DoEntityUnpin(this, null);});
            // Unlike CmdDelete, this passes null as the sender to DoEntityUnpin; that is the only
            // difference between the two commands here.
            CmdDeleteNoPrompt = new RelayCommand(ao =>
            {
                DoEntityUnpin(null, null);});
            CmdFullDelete = new RelayCommand(ao => { DoEntityDelete(this, null);});
            CmdLassoSelection = new RelayCommand(ao => { DoLassoSelection(null, null); });
            CmdAddWebPage = new RelayCommand(ao => { DoSpaceAddWebPage(this, null); });
            CmdSpaceShare = new RelayCommand(ao => { DoSpaceShare(this, null); });
            CmdZoomIn = new RelayCommand(ao => { DoZoomIn(this, null); });
            CmdZoomOut = new RelayCommand(ao => { DoZoomOut(this, null); });
            CmdDefaultZoomLevel = new RelayCommand(ao => { DoZoomHundredPercent(this, null); });
            CmdGoToCenterOfSpace = new RelayCommand(ao => { DoGoToCenterOfSpace(this, null); });
            CmdFind = new RelayCommand(ao => { DoFind(this, null); });
            CmdFocusOnCanvas = new RelayCommand(ao => { DoFocusOnCanvas(this, null); });
            CmdCleanup = new RelayCommand(ao => { DoCleanup(this, null); });
            CmdBuildFTIndex = new RelayCommand(ao => { DoBuildFTIndex(null, null); });
            CmdExtractKindsForAllGenericFiles = new RelayCommand(ao => { DoExtractKindsForAllGenericFiles(null, null); });
            CmdShowStats = new RelayCommand(ao => { DoShowStats(null, null); }); 
            CmdShowEntitySemanticProperties = new RelayCommand(ao => { DoEntityShowProperties(null, null); }); 
            CmdMarkAsReadOrUnread = new RelayCommand(ao => { DoEntityToggleRead(null, null); }); 
            CmdRemindAbout = new RelayCommand(ao => { DoEntityRemindAbout(null, null); });  

        }
        #endregion Command Handlers

        #region Misc
        // ============
        public void Save()
        {
            // Does nothing when no model is loaded; force is false, so Model.Save decides for
            // itself whether anything needs writing.
            if (Model != null)
            {
                Model.Save(force: false);

            }
        }

        /// <summary>
        /// Asks for confirmation with a modal Yes/No TaskDialog, and calls _SIM.PerformCleanup only
        /// when the answer is Yes.
        /// </summary>
        public void DoCleanup(object sender, RoutedEventArgs e)
        {
            TaskDialog taskDialog = new TaskDialog();
            taskDialog.Text = "Do you want to delete all files not linked to entities in this space?";
            taskDialog.InstructionText = "Ghost Entities and Unlinked Files Cleanup";
            taskDialog.Caption = "Callavio Universe: Metadata Model Cleanup";
            taskDialog.Icon = TaskDialogStandardIcon.Information;
            taskDialog.Cancelable = true;
            taskDialog.DetailsExpanded = false;
            taskDialog.DetailsCollapsedLabel = "Show Details";
            taskDialog.DetailsExpandedLabel = "Hide Details";
            taskDialog.DetailsExpandedText = "All entities pointing to non-existent files, as well as all files" + Environment.NewLine + "not linked to entities, will be deleted";
            taskDialog.ExpansionMode = TaskDialogExpandedDetailsLocation.ExpandFooter;
            taskDialog.StandardButtons = TaskDialogStandardButtons.Yes | TaskDialogStandardButtons.No;

            // Show blocks until the dialog closes; No, cancel or closing the dialog all leave the
            // space untouched.
            TaskDialogResult tdResult = taskDialog.Show();
            if (tdResult == TaskDialogResult.Yes)
            {
                Debug.WriteLine("User confirmed metadata cleanup");

                _SIM.PerformCleanup(); 
            }
        }

        /// <summary>
        /// The empty entity name makes the main overload take the title from the file name, or
        /// "Copying..." for large files.
        /// </summary>
        void AddEntityFile(string file, bool cut, Rect pos)
        {
            AddEntityFile(file, string.Empty, cut, pos); 
        }

        /// <summary>
        /// Adds a file to the space in one of two ways. If the space is bound to a
        /// "DalviRia.Apps.FileStore" list with a matching account, the file is handed to that app.
        /// Otherwise the file is copied or moved into the space folder and a file entity is created
        /// for it.
        /// </summary>
        public void AddEntityFile(string file, string entityName, bool cut, Rect pos)
        {
            // If a file store list is bound to this project space, the file is imported through its account

            if ( Model.SpaceEntity.DefaultAppSourceBoundListsIds != null && Model.SpaceEntity.DefaultAppSourceBoundListsIds.Count > 0 )
            {
                // Only bound lists keyed "DalviRia.Apps.FileStore" are considered, and the first
                // one found is used.
                var lists = Model.SpaceEntity.DefaultAppSourceBoundListsIds.Where(d => d.Key == "DalviRia.Apps.FileStore").ToList();

                if ( lists.Count > 0 )
                {
                    // Find associated account: 
                    var fileListId = lists.FirstOrDefault();

                    // here is the target list we need
                    var fileList = Model.AppSourceBoundLists.Where(a => a.ListEntity.Id == fileListId.Value).FirstOrDefault();

                    // If the bound list is not among the model's lists, adding stops only when
                    // SupportSavingFiles is false; otherwise the code goes on to the local copy
                    // below.
                    if ( fileList == null )
                    {
                        if (ConfigurationSettings.SupportSavingFiles == false)
                        {
                            MessageBox.Show(
                                "Sorry but I couldn't find default account for this project space. Callavio Universe is unable to add file to this project space.",
                                "Callavio Universe");
                            return ;
                        }
                    }

                    else // ( fileList != null )
                    {
                        // The account is found by matching its AccountId to the list entity's
                        // AppId.
                        var appAccountFile =
                            ZALVIRIO.Core.Apps.AppManager.Instance.Accounts.Where(a => a.AccountId == fileList.ListEntity.AppId)
                                .FirstOrDefault();

                        if ( appAccountFile == null ) // No matching account:
                        {
                            MessageBox.Show(
                                "Sorry but I couldn't find a working account for this project space. Callavio Universe is unable to add file to this project space.",
                                "Callavio Universe");
                            return;
                        }

                        // All is fine so far - we have a working account: both list and entity are also good


                        var app = appAccountFile.App as IFileStorageApp;
                        // An account whose app is not an IFileStorageApp stops the import with a
                        // warning instead of falling back to a local copy.
                        if ( app == null )
                        {
                            MessageBox.Show("Warning: file saving is no longer supported for this app: \"" + appAccountFile.App.Title + "\"", "Callavio Universe");
                            return;
                        }

                        else
                        {
                            app.ImportShellItem(file, appAccountFile, Model, pos);
                        }
                    

                        // After the app import no local copy or entity is made here, so
                        // ImportShellItem is responsible for the whole import.
                        return; 
                    }
                }
            } 

            #region Basic Metadata Model

            // Local route: the file keeps its own name inside the space folder.
            string entityFilesC =
            System.IO.Path.Combine(Model.BaseFolder, EntityRefExtensions.IdToShortString(Model.UID));

            string newPath = System.IO.Path.Combine(entityFilesC, System.IO.Path.GetFileName(file));
            string fnUri = System.IO.Path.Combine(EntityRefExtensions.IdToShortString(Model.UID), System.IO.Path.GetFileName(file));


            // The tick suffix is added only on a clash: if "a.txt" already exists, the new file
            // becomes "a.<ticks>.txt".
            if (File.Exists(newPath))
            {
                // another one with same file name - rename
                string nfx = System.IO.Path.GetFileNameWithoutExtension(file) + "." + DateTime.UtcNow.Ticks + System.IO.Path.GetExtension(file);

                newPath = System.IO.Path.Combine(entityFilesC, nfx);
                fnUri = System.IO.Path.Combine(EntityRefExtensions.IdToShortString(Model.UID), nfx);

            }


            try
            {
                Guid entityId = Guid.NewGuid();

                bool useStatus = false;
                // A missing source file makes Length throw FileNotFoundException, which is an
                // IOException and so ends in the error message below.
                var originalFile = new FileInfo(file);
                if ( originalFile.Length > 10 * 1024 * 1024 )
                    useStatus = true;

                // The cut and copy calls differ only in their sixth argument.
                if (cut)
                {
                    Microsoft.Win32.XCopy.Copy(file, newPath, entityId, true, true, true, EntityCopyProgressChanged);
                }
                else
                {
                    Microsoft.Win32.XCopy.Copy(file, newPath, entityId, true, true, false, EntityCopyProgressChanged);

                }


                // Dispatcher.Invoke runs the entity creation on the UI thread and waits for it,
                // after the copy call has returned.
                Self.Dispatcher.Invoke(DispatcherPriority.Input,
                    new Action(() =>
                   {

                       string entName = string.Empty;

                       // Title rule: a non-empty entityName always wins, otherwise files over 10
                       // MiB get "Copying..." and smaller ones their name without extension. So
                       // "Clipboard Image" from the image paste overrides both.
                       if ( useStatus )
                           entName = "Copying...";
                       else
                           entName = Path.GetFileNameWithoutExtension(file); // Create a new entity
                       if (entityName != string.Empty)
                       {
                           entName = entityName; 
                       }

                       DateTime utcNow = DateTime.UtcNow;
                       IEntity ent = new Entity(entityId.ToString(), utcNow, pos, "DalviRia.Kinds.File")
                       {
                           Title = entName,
                           Uri = fnUri
                       };

                       // Unlike the other creators in this class, the entity is added to the model
                       // before InitProps is called.
                       Model.Add(ent);
                       ent.InitProps();

                       // OriginalFileName keeps the source path the file was taken from.
                       ent.Props.OriginalFileName = file; 

                       // Tag set to true marks the entity for the progress display while the large
                       // copy runs.
                       if ( useStatus )
                           ent.Tag = true; // progressable binding

                       ent.SaveChanges(SemanticActionKinds.All); // Commit

                   }));
            }
            catch (IOException exp)
            {
                MessageBox.Show("Failed to perform the specified operation:\n\n" + exp.Message, "File operation failed",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }

        #endregion
        }

        /// <summary>
        /// Downloads a remote file into the space folder. The entity, titled "Downloading..." and
        /// marked for progress, is created first, and the download is started after it.
        /// </summary>
        void AddEntityForRemoteFile(Uri remoteFile, Rect pos)
        {

            Guid entityId = Guid.NewGuid();

            string entityFilesC =
            System.IO.Path.Combine(Model.BaseFolder, EntityRefExtensions.IdToShortString(Model.UID));

            string newPath = System.IO.Path.Combine(entityFilesC, System.IO.Path.GetFileName(remoteFile.GetLeftPart(UriPartial.Path)));
            string fnUri = System.IO.Path.Combine(EntityRefExtensions.IdToShortString(Model.UID), System.IO.Path.GetFileName(remoteFile.GetLeftPart(UriPartial.Path)));

            if (File.Exists(newPath))
            {
                // If that name already exists, the tick suffix makes it unique, for example
                // "b.<ticks>.pdf".
                string nfname = System.IO.Path.GetFileNameWithoutExtension(remoteFile.GetLeftPart(UriPartial.Path)) + "." + DateTime.UtcNow.Ticks + System.IO.Path.GetExtension(remoteFile.GetLeftPart(UriPartial.Path));
                newPath = System.IO.Path.Combine(entityFilesC, nfname);
                fnUri = System.IO.Path.Combine(EntityRefExtensions.IdToShortString(Model.UID), nfname);
            }

            
            Self.Dispatcher.Invoke(DispatcherPriority.Input,
                new Action(() =>
                {

                    string entName = "Downloading..."; // Create a new entity

                    DateTime utcNow = DateTime.UtcNow;
                    var entity = new Entity()
                    {
                        TLBirth = utcNow,
                        LastModified = utcNow,
                        TLDeath = DateTime.MaxValue,
                        UIdOwner = Model.UID,
                        Id = entityId.ToString(),
                        TLChange = utcNow,
                        Title = entName,
                        Uri = fnUri,
                        ZPos = pos,
                        ZLod = 0,
                        Kind = "DalviRia.Kinds.File"
                    };
                    IEntity ent = entity; 
                   
                    Model.Add(ent);
                    ent.InitProps();
                    // Here OriginalFileName is given the Uri object itself, not a string path as
                    // in AddEntityFile.
                    ent.Props.OriginalFileName = remoteFile; 
                    // Every remote download is marked for progress display, whatever its size,
                    // because its size is not known here.
                    ent.Tag = true; // progressable binding
                    ent.SaveChanges(SemanticActionKinds.All); // Commit

                }));
                

                string rpath = remoteFile.GetLeftPart(UriPartial.Path);

                // The download runs on the calling thread after the entity has been committed; it
                // uses the query-less path and reports progress under the entity's id.
                System.Net.RemoteXCopy.Download(rpath, newPath, entityId, EntityCopyProgressChanged);
        
        }
        #endregion Misc
    }
}
