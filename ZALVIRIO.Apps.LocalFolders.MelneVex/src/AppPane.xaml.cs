/*
 * Shows a browsable list of local shell folders, starting at the Desktop, where the user can open
 * folders, go back up, create a folder, open the current folder in Explorer and drag entries out
 * with mouse or touch. Two fields hold the shared state: the root and the current location. Every
 * navigation assigns the current location and then calls UpdateCurrentLocation, which rebuilds the
 * list, applies the filter and the sorter, and switches the empty-state message. The constructor
 * subscribes to the app's Loaded event, which binds the root, and to model changes, which refilter
 * the list. Each item template loads its own 64x64 thumbnail through the native shell image
 * factory declared at the bottom.
 */
using Microsoft.WindowsAPICodePack.Shell;
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shell;
using System.ComponentModel;

namespace ZALVIRIO.Apps.LocalFolders
{
	using ZALVIRIO.Core.Apps;
	using System.Runtime.InteropServices;
	using ZALVIRIO.WPF.Data;
	using ZALVIRIO.Configuration.Settings;

	public partial class AppPane : AppPaneBase
	{
		#region enums
		/// <summary>
		/// Flags for IShellItemImageFactory.GetImage. SIIGBF_RESIZETOFIT is zero, so passing it
		/// alone sets no bit at all.
		/// </summary>
		[Flags]
		public enum SIIGBF
		{
			SIIGBF_RESIZETOFIT = 0,
			SIIGBF_BIGGERSIZEOK = 1,
			SIIGBF_MEMORYONLY = 2,
			SIIGBF_ICONONLY = 4,
			SIIGBF_THUMBNAILONLY = 8,
			SIIGBF_INCACHEONLY = 16
		}
		public enum SIGDN : uint
		{
			NORMALDISPLAY,
			PARENTRELATIVEPARSING = 0x80018001,
			PARENTRELATIVEFORADDRESSBAR = 0x8001c001,
			DESKTOPABSOLUTEPARSING = 0x80028000,
			PARENTRELATIVEEDITING = 0x80031001,
			DESKTOPABSOLUTEEDITING = 0x8004c000,
			FILESYSPATH = 0x80058000,
			URL = 0x80068000
		}
		#endregion

		#region DllImports
		/// <summary>
		/// PreserveSig = false turns a failing HRESULT into a thrown exception instead of a return
		/// code. IidParameterIndex = 2 tells the marshaller that riid names the interface returned
		/// in ppv.
		/// </summary>
		[DllImport("shell32.dll", CharSet = CharSet.Unicode, PreserveSig = false)]
		public static extern void SHCreateItemFromParsingName(
						[In][MarshalAs(UnmanagedType.LPWStr)] String pszPath,
						[In] IntPtr pbc,
						[In][MarshalAs(UnmanagedType.LPStruct)] Guid riid,
						[Out][MarshalAs(UnmanagedType.Interface, IidParameterIndex = 2)] out IShellItem ppv
					);
		#endregion

		#region private properties

		#region ListViewItem
		/// <summary>
		/// Set by an item's TouchDown and cleared by TouchUp or once a touch drag reads it. The
		/// touch drag takes its item from here rather than hit-testing the event source.
		/// </summary>
		private ListViewItem touchedListViewItem = null;
		#endregion

		#region bool
		/// <summary>
		/// Changed only by ShowPane and HidePane, at the moment the storyboard starts, so it does
		/// not track the progress of the animation.
		/// </summary>
		private bool _localFoldersPaneVisible = false;
		#endregion

		#region Point (other)
		/// <summary>
		/// Recorded on mouse left-button down. MouseMove measures the distance from here against
		/// the system drag thresholds.
		/// </summary>
		private Point dropboxItemDragStartPoint;
		/// <summary>
		/// Touch counterpart of the mouse start point, recorded on the list's TouchDown.
		/// </summary>
		private Point itemTouchDragStartPoint;
		#endregion

		#region LocalFoldersApp
		private LocalFoldersApp localFoldersApp;
		#endregion

		#region ShellFolder (for the app)
		/// <summary>
		/// The folder the pane binds to. Navigation compares parsing names against it to decide
		/// when to hide the back button.
		/// </summary>
		private ShellFolder localFoldersRoot;	
		/// <summary>
		/// The folder whose children are listed. It is null until the root is bound, and
		/// UpdateCurrentLocation does nothing while it is null.
		/// </summary>
		private ShellFolder currentLocalFoldersAppLocation;
		#endregion

		#region ShellItemSorter
		/// <summary>
		/// Reused as CustomSort each time the list is rebuilt.
		/// </summary>
		private ShellItemSorter _shellItemSorter;
		#endregion

		#endregion

		#region constructors
		/// <summary>
		/// account.App must be a LocalFoldersApp. Otherwise the as-cast yields null and the event
		/// subscription below throws. Both subscriptions are removed again in Dispose.
		/// </summary>
		public AppPane(IAppAccount account)
			: base(account)
		{
			Account = account;
			localFoldersApp = account.App as LocalFoldersApp;

			localFoldersApp._SIM.SystemPropertyChanged += _SIM_SystemPropertyChanged;

			localFoldersApp.Loaded += dropboxApp_Loaded;

			_shellItemSorter = new ShellItemSorter();

			InitializeComponent();

			// The list view's mouse and touch handlers are attached on the pane's Loaded event,
			// after InitializeComponent has created the list.
			Loaded += AppPane_Loaded;
		}

		/// <summary>
		/// Only a CurrentModel change triggers a refresh, because the filter and the choice of
		/// empty-state text both read CurrentModel.
		/// </summary>
		private void _SIM_SystemPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName == "CurrentModel")
			{
				Platform.InvokeInUI(() =>
				{
					UpdateCurrentLocation();
				});
			}
		}

		private void AppPane_Loaded(object sender, RoutedEventArgs e)
		{
			dropboxListView.MouseMove += new MouseEventHandler(dropboxListView_MouseMove);
			dropboxListView.MouseLeftButtonDown += new MouseButtonEventHandler(dropboxListView_MouseLeftButtonDown);
			dropboxListView.TouchMove += new EventHandler<TouchEventArgs>(dropboxListView_TouchMove);
			dropboxListView.TouchDown += new EventHandler<TouchEventArgs>(dropboxListView_TouchDown);
		}

		private void dropboxApp_Loaded(object sender, RoutedEventArgs e)
		{
			BindToLocalFoldersRoot();
		}
		#endregion

		#region public methods
		public override bool IsPaneVisible
		{
			get { return _localFoldersPaneVisible; }
		}

		/// <summary>
		/// Unlike HidePane this does not marshal to the UI thread. It must therefore be called on
		/// the pane's dispatcher thread, which WPF requires for BeginStoryboard.
		/// </summary>
		public override void ShowPane()
		{
			BeginStoryboard(Resources["expandLocalFoldersPaneStoryBoard"] as Storyboard);
			_localFoldersPaneVisible = true;
		}

		public override void HidePane()
		{
			Platform.InvokeInUI(() =>
			{
				BeginStoryboard(Resources["collapseLocalFoldersPaneStoryBoard"] as Storyboard);
				_localFoldersPaneVisible = false;
			});
		}
		#endregion

		#region private methods
		/// <summary>
		/// Always binds to the Desktop known folder and resets the root and the current location
		/// together, so going to root also discards the place navigation had reached. If the cast
		/// to ShellFolder fails, both fields stay as they were.
		/// </summary>
		private void BindToLocalFoldersRoot()
		{
			var folder = KnownFolders.Desktop;

			Platform.InvokeInUI(() =>
			{
				ShellFolder dropboxHome = folder as ShellFolder;
				if (dropboxHome != null)
				{
					this.localFoldersRoot = dropboxHome;
					this.currentLocalFoldersAppLocation = dropboxHome;
					UpdateCurrentLocation();
				}
			});
		}

		/// <summary>
		/// ToList enumerates the folder once, so later changes on disk appear only on the next
		/// call. The view for a List is a ListCollectionView, which makes the cast safe to rely on.
		/// Items.Count is taken after the filter runs. Example: a folder that holds only three
		/// files yields zero visible items, so the no-results box is shown.
		/// </summary>
		private void UpdateCurrentLocation()
		{
			if (currentLocalFoldersAppLocation == null) return;

			dropboxListView.ItemsSource = currentLocalFoldersAppLocation.ToList();
			ListCollectionView listCollectionView = (ListCollectionView)CollectionViewSource.GetDefaultView(dropboxListView.ItemsSource);
			listCollectionView.Filter = ContextualFilter;
			listCollectionView.CustomSort = _shellItemSorter;
			dropboxListView.Items.Refresh();
			
			if (dropboxListView.Items.Count == 0)
			{
				// With no current model the empty-state box is left as it is and nothing is shown.
				if (localFoldersApp._SIM.CurrentModel == null) return;
				noResultsBox.Visibility = Visibility.Visible;

				if (localFoldersApp._SIM.CurrentModel.IsRoot)
				{
					noResultsInMetaspaceTextBlock.Visibility = Visibility.Visible;
				}
				else
				{
					noResultsTextBlock.Visibility = Visibility.Visible;
				}
			}
			else
			{
				noResultsBox.Visibility = Visibility.Hidden;
				noResultsInMetaspaceTextBlock.Visibility = Visibility.Hidden;
				noResultsTextBlock.Visibility = Visibility.Hidden;
			}
		}

		/// <summary>
		/// Accepts an entry only if it is the Computer item, or an existing local directory whose
		/// drive is not a network, CD-ROM, no-root or unknown drive. Files never pass, because
		/// Directory.Exists is false for them. When CurrentModel is null every entry is rejected,
		/// so the list is empty.
		/// </summary>
		private bool ContextualFilter(object obj)
		{
			ShellObject item = obj as ShellObject;
			if (obj == null) return false;
			if (item == null) return false;
			if (localFoldersApp._SIM.CurrentModel == null) return false;
			if (localFoldersApp._SIM == null) return false;

			string sp = item.ParsingName;

			if (sp == KnownFolders.Computer.ParsingName)
				return true;

			if (sp == KnownFolders.ControlPanel.ParsingName)
				return false;

			if (sp == KnownFolders.RecycleBin.ParsingName)
				return false;

			// These fixed parsing names are excluded, like the known folders above.
			if (sp == "::{5399E694-6CE5-4D6C-8FCE-1D8870FDCBA0}"
				|| sp == "::{26EE0668-A00A-44D7-9371-BEB064C98683}")
				return false;

			if (sp == "::{B4FB3F98-C1EA-428D-A78A-D1F5659CBA93}")
				return false;

			if (sp == KnownFolders.Network.ParsingName)
				return false;

			if (sp == KnownFolders.Libraries.ParsingName)
				return false;

			// Entries whose parsing name begins with "uuid:" are rejected before any file-system
			// call is made.
			if (sp.StartsWith("uuid:"))
				return false;

			// Non-file-system items and shortcuts are dropped here, so only real paths reach
			// Directory.Exists and File.GetAttributes.
			if (item.IsFileSystemObject == false)
				return false;

			if (item.IsLink)
				return false;


			if (Directory.Exists(sp))
			{
				// in case we got LAN Paths and such
				if (sp.IsLocalPath() == false) return false;

				FileAttributes fileAttributes = System.IO.File.GetAttributes(item.ParsingName);
				if ((fileAttributes & FileAttributes.Directory) == FileAttributes.Directory)
				{
					// it is a directory
					DirectoryInfo dirInfo = new DirectoryInfo(sp);
					string root = string.Empty;
					// A null Parent means sp is a drive root itself. Example: "C:\" gives "c:\",
					// and "C:\Users\x" gives its Root "C:\", lowercased to "c:\". The result is
					// compared with each drive's RootDirectory, lowercased the same way.
					if (dirInfo.Parent == null)
					{
						root = sp.ToLowerInvariant();
					}
					else
					{
						root = dirInfo.Root.FullName.ToLowerInvariant();
					}


					DriveInfo driveInfo = (from d in DriveInfo.GetDrives()
										   where d.RootDirectory.ToString().ToLowerInvariant() == root.ToLowerInvariant()
										   select d).FirstOrDefault();

					if (driveInfo == null)
					{
						return false;
					}

					// Fixed, removable and RAM drives fall through to true. Example: a folder on a
					// drive reported as DriveType.Network is hidden.
					if (driveInfo.DriveType == DriveType.Network ||
						driveInfo.DriveType == DriveType.CDRom ||
						driveInfo.DriveType == DriveType.NoRootDirectory ||
						driveInfo.DriveType == DriveType.Unknown)
					{
						return false;
					}
					else
					{
						return true;
					}
				}

				return false;
			}
			else
			{
				return false;
			}
		}

		/// <summary>
		/// Re-creates the current folder from its parsing name so the next enumeration starts from
		/// a fresh object, then refreshes. If the name no longer resolves to a ShellFolder, the
		/// current location becomes null and UpdateCurrentLocation returns without changing the
		/// list.
		/// </summary>
		private void localFoldersApp_OnInformationStructureChanged(object sender, EventArgs e)
		{
			try
			{
				Platform.InvokeInUI(() =>
				{
					ShellFolder shellfolder = ShellFolder.FromParsingName(this.currentLocalFoldersAppLocation.ParsingName) as ShellFolder;
					currentLocalFoldersAppLocation = shellfolder;
					UpdateCurrentLocation();
				});
			}
			catch (Exception ex)
			{
				Log.Exception("In dropboxApp_OnInformationStructureChanged(object sender, EventArgs e)", ex);
			}
		}

		#endregion

		#region event handlers

		/// <summary>
		/// While the create-folder pane is open, this button only closes that pane. Otherwise it
		/// moves to the parent and hides the back button once the parent is the root.
		/// </summary>
		public void upOneLevelDropbox_Click(object sender, RoutedEventArgs e)
		{
			if (createFolderTaskPane.Visibility == Visibility.Visible)
			{
				BackToDropboxListBoxView();
			}
			else
			{
				ShellFolder shellFolder = currentLocalFoldersAppLocation.Parent as ShellFolder;
				// The Desktop, at the top of the shell's namespace, has no parent to go up to.
				if (shellFolder == null)
					return;
				if (shellFolder.ParsingName == this.localFoldersRoot.ParsingName)
					this.backButtonArea.Visibility = Visibility.Hidden;

				this.currentLocalFoldersAppLocation = shellFolder;
				UpdateCurrentLocation();
			}
		}

		public void goToRoot_Click(object sender, RoutedEventArgs e)
		{
			BindToLocalFoldersRoot();
		}

		/// <summary>
		/// Only a double-click on an entry backed by a ShellFolder navigates. A missing path is
		/// allowed through only if its name starts with "::{", which marks a virtual shell
		/// location. An existing directory must also pass IsDirectoryAccessable.
		/// </summary>
		public void ShellObjectView_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			if (e.ClickCount == 2)
			{
				Grid itemTemplateRootGrid = sender as Grid;
				ShellFolder shellFolder = itemTemplateRootGrid.DataContext as ShellFolder;
				if (shellFolder != null)
				{
					string parsingName = shellFolder.ParsingName;
					if (System.IO.Directory.Exists(parsingName) == false)
					{
						if (parsingName.StartsWith("::{") == false)
						{
							MessageBox.Show("I can't open this folder for you. It might have been deleted or renamed. Try again.", "Callavio Universe");
							return;
						}
					}
					else
					{
						if (parsingName.IsDirectoryAccessable() == false)
						{
							MessageBox.Show("I can't open this folder for you. You don't have enough rights to open it. Please contact your system administrator.", "Callavio Universe");
							return;
						}
					}
					try
					{
						// The count itself is not used. Enumerating here makes an unreadable
						// folder fail now, before it becomes the current location.
						int count = shellFolder.Count();
					}
					catch (Exception)
					{
						MessageBox.Show("I can't open this location for you. Sorry.", "Callavio Universe");
						return;
					}
					if (backButtonArea.Visibility == Visibility.Hidden) backButtonArea.Visibility = Visibility.Visible;
					currentLocalFoldersAppLocation = shellFolder;
					UpdateCurrentLocation();
				}
			}
		}

		/// <summary>
		/// Switches to the create-folder pane and shows the back button, which then acts as cancel,
		/// because upOneLevelDropbox_Click routes to BackToDropboxListBoxView while the pane is
		/// visible.
		/// </summary>
		private void Hyperlink_Click(object sender, RoutedEventArgs e)
		{
			noResultsBox.Visibility = Visibility.Hidden;
			dropboxListView.Visibility = Visibility.Hidden;
			toolbarStackPanel.Visibility = Visibility.Hidden;
			tbValue.Clear();
			createFolderTaskPane.Visibility = Visibility.Visible;
			backButtonArea.Visibility = Visibility.Visible;
			tbValue.Focus();
		}
		#endregion


		/// <summary>
		/// Shell-executes the folder path with the open verb. A location whose parsing name is not
		/// an existing directory gets the "doesn't exist" message instead.
		/// </summary>
		private void openInExplorer_Click(object sender, RoutedEventArgs e)
		{
			if (Directory.Exists(currentLocalFoldersAppLocation.ParsingName))
			{
				try
				{
					var proc = new System.Diagnostics.Process
					{
						StartInfo = new System.Diagnostics.ProcessStartInfo
						{
							FileName = currentLocalFoldersAppLocation.ParsingName,
							UseShellExecute = true,
							Verb = "open"
						}
					};
					proc.Start();
				}
				catch (Exception ex)
				{
					Log.Exception(ex);
					MessageBox.Show("Failed to open this folder:\n" + ex.Message, "Callavio Universe");
				}
			}
			else
			{
				MessageBox.Show("Failed to open this folder as it doesn't exist anymore or has been renamed.", "Callavio Universe");
			}
		}

		#region CreateFolderTaskPane

		private void bCreateFolderOk_Click(object sender, RoutedEventArgs e)
		{
			TryCreateFolder();
		}

		/// <summary>
		/// Empty text does nothing and the pane stays open. The name comes from GetValidSpacePath
		/// for the current folder and the typed text. Whether creation fails or succeeds, the pane
		/// closes and the list refreshes. Directory.CreateDirectory does not fail for a directory
		/// that already exists.
		/// </summary>
		private void TryCreateFolder()
		{
			if (tbValue.Text.Length > 0)
			{
				// create the folder
				string validName = localFoldersApp._SIM.GetValidSpacePath(currentLocalFoldersAppLocation.ParsingName, tbValue.Text);
				string path = System.IO.Path.Combine(currentLocalFoldersAppLocation.ParsingName, validName);

				try
				{
					System.IO.Directory.CreateDirectory(path);
					
				}
				catch (Exception ex)
				{
					Log.Exception(ex);
					MessageBox.Show("I couldn't create a new folder for you:\n" + ex.Message, "Callavio Universe");
				}

				// show the dropboxlistview with the new content in it
				BackToDropboxListBoxView();

				this.UpdateCurrentLocation();
			}
		}

		/// <summary>
		/// The back button is hidden only when the current location is the root, so inside a
		/// subfolder it stays visible for going up.
		/// </summary>
		private void BackToDropboxListBoxView()
		{
			createFolderTaskPane.Visibility = Visibility.Hidden;
			dropboxListView.Visibility = Visibility.Visible;
			toolbarStackPanel.Visibility = Visibility.Visible;

			if (currentLocalFoldersAppLocation.ParsingName == this.localFoldersRoot.ParsingName)
				this.backButtonArea.Visibility = Visibility.Hidden;
		}

		/// <summary>
		/// Enter submits and Escape cancels. Handled stops the key from routing further.
		/// </summary>
		private void tbFolderName_KeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Enter)
			{
				TryCreateFolder();
				e.Handled = true;
			}
			else if (e.Key == Key.Escape)
			{
				BackToDropboxListBoxView();
				e.Handled = true;
			}
		}

		/// <summary>
		/// Detaches the two handlers added in the constructor and disposes both shell folders. It
		/// assumes the root was bound, since both fields are dereferenced.
		/// </summary>
		public override void Dispose()
		{
			dropboxListView.ItemsSource = null;
			localFoldersApp._SIM.SystemPropertyChanged -= _SIM_SystemPropertyChanged;
			localFoldersApp.Loaded -= dropboxApp_Loaded;
			currentLocalFoldersAppLocation.Dispose();
			localFoldersRoot.Dispose();
		}

		private void refreshCurrentLocation_Click(object sender, RoutedEventArgs e)
		{
			UpdateCurrentLocation();
		}

		private void dropboxListView_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			dropboxItemDragStartPoint = e.GetPosition(dropboxListView);
		}

		/// <summary>
		/// A drag starts once the left button is held and the pointer has moved beyond the system
		/// threshold on either axis. Example: with a threshold of 4, a start at (10,10) and a
		/// position of (10,15) give |diff.Y| = 5, so the drag begins. DragDrop.DoDragDrop blocks
		/// until the drop ends.
		/// </summary>
		private void dropboxListView_MouseMove(object sender, MouseEventArgs e)
		{
			Point p = e.GetPosition(dropboxListView);
			Vector diff = dropboxItemDragStartPoint - p;

			if (e.LeftButton == MouseButtonState.Pressed)
			{
				if (Math.Abs(diff.X) > SystemParameters.MinimumHorizontalDragDistance ||
					 Math.Abs(diff.Y) > SystemParameters.MinimumVerticalDragDistance)
				{
					// get the listview
					ListView lv = sender as ListView;

					// get the item
					ListViewItem item = FindAnchestor<ListViewItem>((DependencyObject)e.OriginalSource);
					if (item == null) return;

					// get the ShellObject
					ShellObject shellObject = (ShellObject)lv.ItemContainerGenerator.ItemFromContainer(item);
					if (shellObject == null) return;

					if (shellObject.IsFileSystemObject == false) return;

					bool isFolder = false;
					FileAttributes fileAttributes = System.IO.File.GetAttributes(shellObject.ParsingName);
					if ((fileAttributes & FileAttributes.Directory) == FileAttributes.Directory)
						isFolder = true;
					else
						isFolder = false;

					if (isFolder)
					{
						// Folders must also pass LocalFoldersApp.IsFolderSupported. Files need
						// only be file-system objects.
						if (!LocalFoldersApp.IsFolderSupported(shellObject.ParsingName))
							return;
					}

					// The display name drops anything after the last dot, even for folders.
					// Example: "C:\a\my.dir" becomes "my", and a drive root such as "C:\" gives an
					// empty name. Files and folders alike are sent with Kinds.Folder.
					var dropboxItemToMapView = new SharedFolderAppItemDataContainer(shellObject.ParsingName,
																						  System.IO.Path.GetFileNameWithoutExtension(shellObject.ParsingName),
																						  String.Empty,
																						  isFolder,
																						  Account.AccountId.ToString(), LocalFoldersConstants.Kinds.Folder);


					DataObject dataObject = new DataObject(DataFormats.SharedFolderAppItemDataContainer, dropboxItemToMapView);

					DragDrop.DoDragDrop(item, dataObject, DragDropEffects.Move);
				}
			}
		}

		/// <summary>
		/// Walks up the visual tree from current, which is itself tested first, and returns the
		/// first element of type T, or null once the top is reached with no match.
		/// </summary>
		static T FindAnchestor<T>(DependencyObject current)
										where T : DependencyObject
		{
			do
			{
				if (current is T)
				{
					return (T)current;
				}
				current = VisualTreeHelper.GetParent(current);
			}
			while (current != null);
			return null;
		}

		private void dropboxListViewItem_TouchDown(object sender, TouchEventArgs e)
		{
			touchedListViewItem = FindAnchestor<ListViewItem>((DependencyObject)sender);
		}

		private void dropboxListViewItem_TouchUp(object sender, TouchEventArgs e)
		{
			touchedListViewItem = null;
		}

		private void dropboxListView_TouchDown(object sender, TouchEventArgs e)
		{
			itemTouchDragStartPoint = e.GetTouchPoint(dropboxListView).Position;
		}

		/// <summary>
		/// Unlike the mouse path there is no button check. The stored item is cleared before any
		/// further test, so each touch-down starts at most one drag attempt. Folders are refused if
		/// they are drive roots, and are sized by counting every file in all subfolders.
		/// </summary>
		private void dropboxListView_TouchMove(object sender, TouchEventArgs e)
		{
			Point p = e.GetTouchPoint(dropboxListView).Position;
			Vector diff = itemTouchDragStartPoint - p;

			if (Math.Abs(diff.X) > SystemParameters.MinimumHorizontalDragDistance ||
				Math.Abs(diff.Y) > SystemParameters.MinimumVerticalDragDistance)
			{
				// get the listview
				ListView lv = sender as ListView;

				// get the item
				ListViewItem item = touchedListViewItem;
				if (item == null) return;

				// get the ShellObject
				ShellObject shellObject = lv.ItemContainerGenerator.ItemFromContainer(item) as ShellObject;
				touchedListViewItem = null;
				if (shellObject == null) return;

				if (shellObject.IsFileSystemObject == false) return;

				ShellObject ShellObject = (ShellObject)shellObject;

				bool isFolder = false;
				FileAttributes fileAttributes = System.IO.File.GetAttributes(ShellObject.ParsingName);
				if ((fileAttributes & FileAttributes.Directory) == FileAttributes.Directory)
					isFolder = true;
				else
					isFolder = false;

				if (isFolder)
				{
					DirectoryInfo dirInfo = new DirectoryInfo(ShellObject.ParsingName);
					if (dirInfo.Parent == null)
					{
						MessageBox.Show("Sorry but I can't track entire disk drives. Please choose an individual folder.", "Callavio Universe");
						return;
					}
					string[] filesInFolder;
					try
					{
						filesInFolder = Directory.GetFiles(ShellObject.ParsingName, "*",
														   SearchOption.AllDirectories);
					}
					catch (UnauthorizedAccessException uae)
					{
						// A subfolder the user can't read refuses the folder, as on the mouse path.
						Log.Exception("Tried to access inaccessable directory \"{0}\"", uae, ShellObject.ParsingName);
						return;
					}
					int itemCount = filesInFolder.Count();
					// Thresholds for the folder's file count: up to 100 passes silently, 101–500
					// asks with the first message, 501–1000 asks with the second, and above 1000
					// refuses. Example: 750 files gives the second question, and exactly 1000
					// still asks.
					if (itemCount > 100 && itemCount <= 500)
					{
						if (MessageBox.Show("There are more than 100 items in this folder. Do you want to track the entire folder?", "Callavio Universe", MessageBoxButton.YesNo) == MessageBoxResult.No)
							return;
					}
					if (itemCount > 500 && itemCount <= 1000)
					{
						if (MessageBox.Show("There are more than 500 items in this folder. Do you want to track the entire folder?", "Callavio Universe", MessageBoxButton.YesNo) == MessageBoxResult.No)
							return;
					}
					else if (itemCount > 1000)
					{
						MessageBox.Show("Sorry but I can't track more than 1000 items within one folder for now. Please check back after another update.", "Callavio Universe");
						return;
					}
				}

				var dropboxItemToMapView = new SharedFolderAppItemDataContainer(ShellObject.ParsingName,
																						  System.IO.Path.GetFileNameWithoutExtension(ShellObject.ParsingName),
																						  String.Empty,
																						  isFolder, 
						Account.AccountId.ToString(), LocalFoldersConstants.Kinds.Folder);

				DataObject dataObject = new DataObject(DataFormats.SharedFolderAppItemDataContainer, dropboxItemToMapView);

				DragDrop.DoDragDrop(item, dataObject, DragDropEffects.Move);
			}
		}



		/// <summary>
		/// Searches only the grid's direct children for the named Image and TextBlock, and returns
		/// quietly if either one or the data item is missing. The native work is queued with
		/// BeginInvoke, so it runs after the current load pass and not inside it.
		/// </summary>
		private void itemTemplateRoot_Loaded(object sender, RoutedEventArgs e)
		{
			Grid itemTemplateRoot = sender as Grid;
			if (itemTemplateRoot == null) return;

			Image itemThumbnail = itemTemplateRoot.Children.OfType<Image>().FirstOrDefault(i => i.Name == "itemThumbnail");
			if (itemThumbnail == null) return;

			TextBlock itemDisplayName = itemTemplateRoot.Children.OfType<TextBlock>().FirstOrDefault(i => i.Name == "itemDisplayName");
			if (itemDisplayName == null) return;

			ShellObject so = itemTemplateRoot.DataContext as ShellObject;
			if (so == null) return;

			string fileName = so.ParsingName;

			Dispatcher.BeginInvoke(
					new Action(() =>
					{
						IShellItem nativeShellItem = null;
						IntPtr nativeHBitmap = IntPtr.Zero;
						// Same GUID as the GuidAttribute on IShellItem below, so riid asks for
						// that interface.
						Guid shellItemGuid = new Guid("43826d1e-e718-42ee-bc55-a1e261c37bfe");

						// The cast to IShellItemImageFactory queries the COM object for that
						// interface. Both calls throw on a failing HRESULT, and that exception is
						// not caught inside this callback.
						SHCreateItemFromParsingName(fileName, IntPtr.Zero, shellItemGuid, out nativeShellItem);
						((IShellItemImageFactory)nativeShellItem).GetImage(new SIZE(64, 64), SIIGBF.SIIGBF_RESIZETOFIT, out nativeHBitmap);

						BitmapSource image = System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(nativeHBitmap, IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
						// The BitmapSource holds a copy, so the native bitmap is freed.
						new ZALVIRIO.WPF.SafeHBitmapHandle(nativeHBitmap, ownsHandle: true).Dispose();
						itemThumbnail.Source = image;

						itemDisplayName.Text = so.GetDisplayName(DisplayNameType.Default);
					}
					));

		}

		/// <summary>
		/// Fields stay in cx, cy order to match the native SIZE layout, which GetImage receives by
		/// value.
		/// </summary>
		public struct SIZE
		{
			public int cx;
			public int cy;

			public SIZE(int cx, int cy)
			{
				this.cx = cx;
				this.cy = cy;
			}
		}

		/// <summary>
		/// COM interop binds these methods by their position in the vtable. Reordering, removing or
		/// inserting a method therefore makes calls land on the wrong native function.
		/// </summary>
		[ComImportAttribute()]
		[GuidAttribute("43826d1e-e718-42ee-bc55-a1e261c37bfe")]
		[InterfaceTypeAttribute(ComInterfaceType.InterfaceIsIUnknown)]
		public interface IShellItem
		{
			void BindToHandler(IntPtr pbc,
				[MarshalAs(UnmanagedType.LPStruct)]Guid bhid,
				[MarshalAs(UnmanagedType.LPStruct)]Guid riid,
				out IntPtr ppv);

			void GetParent(out IShellItem ppsi);

			void GetDisplayName(SIGDN sigdnName, out IntPtr ppszName);

			void GetAttributes(uint sfgaoMask, out uint psfgaoAttribs);

			void Compare(IShellItem psi, uint hint, out int piOrder);
		};

		/// <summary>
		/// GetImage returns an HBITMAP that the caller owns and must free. A failing HRESULT
		/// surfaces as an exception, because PreserveSig is not set.
		/// </summary>
		[ComImportAttribute()]
		[GuidAttribute("bcc18b79-ba16-442f-80c4-8a59c30c463b")]
		[InterfaceTypeAttribute(ComInterfaceType.InterfaceIsIUnknown)]
		public interface IShellItemImageFactory
		{
			void GetImage(
				[In, MarshalAs(UnmanagedType.Struct)] SIZE size,
				[In] SIIGBF flags,
				out IntPtr phbm
				);
		}
		#endregion

	}
}
