/*
 * Handles the space menu commands that create entities, links dropped shared-folder items into the
 * current space, and runs the zoom-in animation that precedes navigating into a space; it also
 * declares the state this control keeps for input, menus, panes, filters and notifications. Each
 * create command calls a private creator, then closes the menu with DoMenuHide. A creator looks up
 * the kind definition by its kind string in AppManager, builds a new Entity with a fresh GUID id
 * and UTC timestamp at the position from GetDefaultEntityRect, and adds it to Model. When a folder
 * link targets a metaspace, a new space is created and navigated to, and the list entity is added
 * only after arrival through OnFinishedNavigatingToSpace.
 */
using Microsoft.AspNet.SignalR.Client;
using Syncfusion.Windows.Controls.Navigation;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ZALVIRIO.Collections.ObjectModel;
using ZALVIRIO.Configuration.Settings;
using ZALVIRIO.Core;
using ZALVIRIO.Core.Apps;
using ZALVIRIO.Telemetry;
using ZALVIRIO.WPF.Data;
using DataFormats = ZALVIRIO.WPF.Data.DataFormats;
using InputType = System.Windows.Input.InputType;

namespace ZALVIRIO.WPF
{
	public partial class Frame : UserControl, IFrame, INotifyPropertyChanged
	{
		#region Viewports setup 26.07.2019 beg
		public void InitViewsPane()
		{
		}
		#endregion

		#region Spaces setup: process menu commands 14.07.2018
		
		/// <summary>
		/// Adds an equipment item entity at the default position, then hides the menu.
		/// </summary>
		public void DoSpaceAddEquipmentItem(object sender, RoutedEventArgs e)
		{
			DoCreateEnergyNetworkSystemsKind("EnergyNetworkSystem.Kinds.EnergyNetworkItem", "New Equipment Item (EO)");
			DoMenuHide(sender, e);
		}
		public void DoSpaceAddTechnicalLocation(object sender, RoutedEventArgs e)
		{
			DoCreateEnergyNetworkSystemsKind("EnergyNetworkSystem.Kinds.TechnicalLocation", "New Technical Location (TM)");
			DoMenuHide(sender, e);
		}
		/// <summary>
		/// Does nothing in the root model or when no kind definition with this exact kind string is
		/// registered. Only X and Y come from GetDefaultEntityRect; the size is always fixed at 100
		/// by 100.
		/// </summary>
		private void DoCreateEnergyNetworkSystemsKind(string kind, string title)
		{
			if (Model.IsRoot)
				return;
			var kindDefinition = AppManager.Instance.AppEntityKindDefinitions.FirstOrDefault(e => e.Kind == kind);
			if (kindDefinition == null)
				return;
			// Default to where the cursor is.
			var pos = GetDefaultEntityRect(1);
			var position = new Rect(pos.X, pos.Y, 100, 100);
			// Create the entity.
			var entity = new Entity(Guid.NewGuid().ToString(), DateTime.UtcNow, position, kindDefinition.Kind);
			// This ZIndex of 6 sits between concepts (5) and the people, group and sticky note
			// kinds (10).
			entity.ZIndex = 6;
			entity.Title = title;
			// Add to the model.
			Model.Add(entity);
		}
		public void DoSpaceAddPerson(object sender, RoutedEventArgs e)
		{
			DoCreatePeopleAndGroupsKind("DalviRia.Kinds.People.Person", "New Person");
			DoMenuHide(sender, e);
		}
		public void DoSpaceAddMeeting(object sender, RoutedEventArgs e)
		{
			DoCreatePeopleAndGroupsKind("DalviRia.Kinds.Calendar.Meeting", "New Meeting");
			DoMenuHide(sender, e);
		}
		public void DoSpaceAddPeopleGroup(object sender, RoutedEventArgs e)
		{
			DoCreatePeopleAndGroupsKind("DalviRia.Kinds.People.Group", "People Group");
			DoMenuHide(sender, e);
		}
		public void DoSpaceAddConcept(object sender, RoutedEventArgs e)
		{
			DoCreateConcept();
			DoMenuHide(sender, e);
		}
		public void DoSpaceAddOrganization(object sender, RoutedEventArgs e)
		{
			DoCreatePeopleAndGroupsKind("DalviRia.Kinds.Organization", "New Organization");
			DoMenuHide(sender, e);
		}
		/// <summary>
		/// Follows the same steps as DoCreateEnergyNetworkSystemsKind: it returns silently in the
		/// root model or for an unregistered kind, and gives the entity a fixed 100 by 100 size at
		/// the default position. Only the ZIndex differs.
		/// </summary>
		private void DoCreatePeopleAndGroupsKind(string kind, string title)
		{
			if (Model.IsRoot)
				return;
			var kindDefinition = AppManager.Instance.AppEntityKindDefinitions.FirstOrDefault(e => e.Kind == kind);
			if (kindDefinition == null)
				return;
			// Default to where the cursor is.
			var pos = GetDefaultEntityRect(1);
			var position = new Rect(pos.X, pos.Y, 100, 100);
			// Create the entity.
			var entity = new Entity(Guid.NewGuid().ToString(), DateTime.UtcNow, position, kindDefinition.Kind);
			entity.ZIndex = 10;
			entity.Title = title;
			// Add to the model.
			Model.Add(entity);
		}
		/// <summary>
		/// Creates a concept with a fixed kind and title, using the lowest ZIndex of the creators
		/// here (5).
		/// </summary>
		private void DoCreateConcept()
		{
			if (Model.IsRoot)
				return;
			var kind = "DalviRia.Kinds.Concept";
			var title = "New Concept";
			var kindDefinition = AppManager.Instance.AppEntityKindDefinitions.FirstOrDefault(e => e.Kind == kind);
			if (kindDefinition == null)
				return;
			// Default to where the cursor is.
			var pos = GetDefaultEntityRect(1);
			var position = new Rect(pos.X, pos.Y, 100, 100);
			// Create the entity.
			var entity = new Entity(Guid.NewGuid().ToString(), DateTime.UtcNow, position, kindDefinition.Kind);
			entity.ZIndex = 5;
			entity.Title = title;
			// Add to the model.
			Model.Add(entity);
		}
		public void DoSpaceAddStickyNote(object sender, RoutedEventArgs e)
		{
			DoCreateStickyNote();
			DoMenuHide(sender, e);
		}
		/// <summary>
		/// Unlike the other creators, this one sets no Title and uses a larger fixed size of 258 by
		/// 238.
		/// </summary>
		private void DoCreateStickyNote()
		{
			if (Model.IsRoot)
				return;
			var stickyNoteAppEntityKindDefinition = AppManager.Instance.AppEntityKindDefinitions.FirstOrDefault(e => e.Kind == "DalviRia.Apps.StickyNotes.Kinds.StickyNote");
			if (stickyNoteAppEntityKindDefinition == null)
				return;
			// Default to where the cursor is.
			var pos = GetDefaultEntityRect(1);
			var position = new Rect(pos.X, pos.Y, 258, 238);
			// Create the entity.
			var entity = new Entity(Guid.NewGuid().ToString(), DateTime.UtcNow, position, stickyNoteAppEntityKindDefinition.Kind);
			entity.ZIndex = 10;
			// Add to the model.
			Model.Add(entity);
		}
		#endregion

		#region Links setup 31.07.2018

		/// <summary>
		/// Returns false when the data holds nothing of type SharedFolderAppItemDataContainer under
		/// that format, because the pattern match fails for null or for other types.
		/// </summary>
		private bool DoSpaceAddLinkToAppSourceBoundFileOrFolder(IDataObject data, bool isMetaspace)
		{
			if (data.GetData(DataFormats.SharedFolderAppItemDataContainer) is SharedFolderAppItemDataContainer container)
				return DoSpaceAddLinkToAppSourceBoundFileOrFolder(container, isMetaspace);

			return false;
		}

		/// <summary>
		/// Returns true when something was added. A folder becomes a new space in a metaspace and a
		/// list entity otherwise. A file is refused in a metaspace (false, nothing added) and
		/// otherwise becomes a linked entity at the default position.
		/// </summary>
		private bool DoSpaceAddLinkToAppSourceBoundFileOrFolder(SharedFolderAppItemDataContainer container, bool isMetaspace)
		{
			// Default to where the cursor is.
			var pos = GetDefaultEntityRect(1);

			if (container.IsFolder)
			{
				if (isMetaspace)
					AddSpaceForLinkToFolder(container.FileSystemPath, container.Title, container.AccountId, container.RootFolder, pos, container.ContainerEntityKind);
				else
					AddListEntityForLinkToFolder(container.FileSystemPath, container.Title, container.AccountId, container.RootFolder, pos, container.ContainerEntityKind);
			}
			else
			{
				if (isMetaspace)
				{
					return false;
				}

				AddEntityForLinkToFile(container.FileSystemPath, container.Title, container.AccountId, container.RootFolder, pos, null, false);
			}

			return true;
		}

		/// <summary>
		/// Creates the Spaces folder under RootFolderPath if needed; Directory.CreateDirectory also
		/// succeeds when the folder already exists. The new space file name comes from the title,
		/// and the combined path is used both as the space's source and as its path.
		/// </summary>
		private void AddSpaceForLinkToFolder(string folderPath, string title, string accountId, string appRootFolder, Rect pos, string containerEntityKind)
		{
			var spacesFolderPath = Directory.CreateDirectory(Path.Combine(ConfigurationManager.RootFolderPath, "Spaces")).FullName;
			var newSpaceFileName = ConfigurationManager.GetValidSpacePath(spacesFolderPath, title);
			var newSpacePath = Path.Combine(spacesFolderPath, newSpaceFileName);

			string source = newSpacePath;
			this.Telemetry(OperationKind.Create, "");
			var newSpace = CreateNewSpace(title, source, newSpacePath, accountId, InputType.Mouse);

			// The folder list is placed at a fixed point, 600 by 300, inside the new space rather
			// than at the drop position.
			var pos1 = new Rect(600, 300, 100, 100);
			this.Telemetry(OperationKind.FollowLink, newSpace.Kind);
			// This is assigned before DoNavigateToSpace, which may finish at once, so the folder
			// list goes into the new space, not the one being left.
			OnFinishedNavigatingToSpace = () =>
			{
				AddListEntityForLinkToFolder(folderPath, title, accountId, appRootFolder, pos1, containerEntityKind);
			};
			DoNavigateToSpace(newSpace, null);
		}

		/// <summary>
		/// Saves the current scale and offset in zoomOut_Scale and zoomOut_Offset, so the view can
		/// later return to this space. It then animates toward the item and navigates once the
		/// animation ends.
		/// </summary>
		public void DoNavigateToSpaceWithZoomInAnimation(IEntity item, Action action)
		{
			// Keep original zoom and offset to get back to the current Space
			zoomOut_Scale = CanvasControl.Scale;
			zoomOut_Offset = CanvasControl.Offset;

			// From here continue as regular
			Point entityPosition = item.ZPos.GetCenter();
			Rect viewPort = CanvasControl.ActualViewbox;
			double oldScale = CanvasControl.Scale;
			// Picks a scale at which the item's width fills one third of the viewport. For
			// example, a viewport 1200 wide and an item 100 wide give 1200 / 300 = 4.
			double newScale = viewPort.Width / (item.ZPos.Width * 3);
			// Moves the scaled item centre to the middle of the view. For example, centre X 500,
			// old scale 1, new scale 4 and viewport width 1200 give an X offset of 500·4 −
			// 1200·1/2 = 1400.
			Point newOffset = new Point((entityPosition.X * newScale) - ((viewPort.Width * oldScale) / 2), (entityPosition.Y * newScale) - ((viewPort.Height * oldScale) / 2));

			OnAnimationEnded = () =>
			{
					// The callback clears itself first, so a later animation end cannot repeat the
					// navigation.
					OnAnimationEnded = null;
					zoomOut = false;

					DoFinishNavigateToSpace(item, action);
			};

			// Sets the new scale and offset, passing 0.25 as the final argument.
			SetScaleAndOffsetBeforeNavigatingToNewSpace(newScale, newOffset, 0.25);
		}
		#endregion

		private DateTime LastTouchTimeInListView;

		private IEntity lastClickedInListView;

		#region Party Start

		/// <summary>
		/// Win32 call that returns the extra information attached to the calling thread's last
		/// input message.
		/// </summary>
		[DllImport("user32.dll")]
		private static extern uint GetMessageExtraInfo();

		bool _isTreeViewPaneVisible = false;

		Dictionary<IEntity, Point> originalPositions;

		private Point LastMousePosition;
		private Point FirstMousePosition;
		private const double k_MaxMoveDistance = 5.6;
		private const double k_DoubleClickSpeed = 0.5;

		#endregion Party End

		#region Touch events beg

		private Point LastTouchPosition;
		private Point FirstTouchPosition;

		// Touch properties.
		Point TouchZoomCenter; // The point being zoomed into or out of.
		Point TouchZoomOffset; // Original offset of control before zoom was invoked.
		Point TouchPanOffset;  // Offset of control before pan was invoked.

		#endregion Touch events end

		#region Notifications by SignalR: info about client updates 26.03.2018

		/// <summary>
		/// SignalR connection to the notifications hub and the proxy used to call it.
		/// </summary>
		HubConnection _callavioNotificationsHubConnection;
		IHubProxy _callavioNotificationsHubProxy;


		#endregion

		#region Context menu beg 14.07.2018

		/// <summary>
		/// This is a delegate field, not an event, so any assignment replaces every handler already
		/// attached.
		/// </summary>
		internal System.EventHandler<List<IEntity>> SelectionChanged;

		#endregion Context menu end

		#region RadialMenu 04.09.2020 beg

		/// <summary>
		/// Separate radial menus are kept for the space, an entity, the root space and a root
		/// entity.
		/// </summary>
		private Syncfusion.Windows.Controls.Navigation.SfRadialMenu menu_MenuSpace;
		private Syncfusion.Windows.Controls.Navigation.SfRadialMenu menu_MenuEntity;

		private Syncfusion.Windows.Controls.Navigation.SfRadialMenu menu_MenuRootSpace;
		private Syncfusion.Windows.Controls.Navigation.SfRadialMenu menu_MenuRootEntity;

		private Syncfusion.Windows.Controls.Navigation.SfRadialMenuItem emptySpaceInMenuSpace;

		private Syncfusion.Windows.Controls.Navigation.SfRadialMenuItem energyNetworkSystemMenuItem;
		#endregion

		#region Window bar left 01.07.2019 beg

		private Style windowBarLeftToggleButtonStyle;
		private Style windowBarLeftAppSourceToggleButtonStyle;

		#endregion
		private Point itemMouseDragStartPoint;
		private Point itemTouchDragStartPoint;

		private bool _useRendering = false;

		private Point _lastMousePositionForMinimap = new Point();

		#region ButtonColors
		//Since we are keeping a primary and secondary accent color for gradient effects
		//Need a second variable to store the second accent color
		Color m_accentColor;
		Color m_secondAccentColor;
		/// <summary>
		/// These scroll viewers may be null until they are assigned.
		/// </summary>
		private ScrollViewer? _nameScrollViewer;
		private ScrollViewer? _dateScrollViewer;
		private ScrollViewer? _clusterScrollViewer;
		private ScrollByListKinds _currentScrollKind;
		private ICollectionView _orderedByNameEntitiesView;
		private ICollectionView _orderedByLastModifiedEntitiesView;
		#endregion

		#region (Found/Searched) entities scroll/list view
		private bool _scrollByPaneVisible;
		#endregion

		#region XAML objects

		/// <summary>
		/// These collections are static, so all Frame instances share the same account, kind,
		/// project and app source filters.
		/// </summary>
		private static ObservableDictionary<object, string> _availableAccounts = new ObservableDictionary<object, string>();

		private static ObservableDictionary<object, string> _selectedAccountItems = new ObservableDictionary<object, string>();

		/// <summary>
		/// Unlike its neighbours, this field has no initializer and stays null until it is
		/// assigned.
		/// </summary>
		private static ObservableDictionary<object, string> _availableKinds;

		private static ObservableDictionary<object, string> _selectedKinds = new ObservableDictionary<object, string>();

		private static ObservableDictionary<object, string> _availableProjects = new ObservableDictionary<object, string>();

		private static ObservableDictionary<object, string> _selectedProjects = new ObservableDictionary<object, string>();

		private static ObservableDictionary<object, IAppAccount> _availableAppSources = new ObservableDictionary<object, IAppAccount>();

		/// <summary>
		/// This field also starts as null.
		/// </summary>
		private static IRangeObservableCollection<IAppSourceBoundList> _selectedAppSources;
		#endregion XAML objects

		#region Visibility of Panes 10.08.2018 beg
		private bool _searchPaneVisible;

		private bool _notificationsPaneVisible;


		#endregion

		/// <summary>
		/// Public field, so code outside the class can read or replace the canvas.
		/// </summary>
		public ZoomableCanvas LinksCanvas;

		private bool _migrationInProgress = false;
		private bool _legacyStorageMode = false;
		private SystemInformationModel _SIM;
		private DateTime _timeFormCreated;
		private DateTime _timeFormCreationDone;

		#region event delegate property
		/// <summary>
		/// Holds one callback at a time; a new assignment replaces any pending one.
		/// </summary>
		private System.Action OnFinishedNavigatingToSpace;
		#endregion event delegate property end
	}
}
