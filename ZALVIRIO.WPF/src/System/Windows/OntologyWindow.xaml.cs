/*
 * Window with a custom title bar that hosts ontologyView and lets the user extend the shared
 * ontology. Pressing the title area hands the press to Windows as a caption click, so the window
 * can be dragged. The window's DataContext, a kind name string, is forwarded to ontologyView, and
 * the root kind is used when none is set. A flag and two storyboards drive the hamburger pane. The
 * create buttons open dialogs, register the result on the shared ontology graph, save it, and
 * reload the view. Closing the window invokes the system model's CleanDefaultOntologyWindow
 * callback.
 */
using ZALVIRIO.Apps.Graph.Schemas;
using System.Windows.Input;
using GraphX.Controls;
using System.Windows.Media.Animation;
using ZALVIRIO.Core.Apps;
using System.Windows.Controls.Views;

using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Dialogs;



namespace System.Windows
{
	/// <summary>
	/// Interaction logic for OntologyWindow.xaml
	/// </summary>
	public partial class OntologyWindow : Window
	{
		/// <summary>
		/// Win32 message and hit-test values: sending WM_NCLBUTTONDOWN with HT_CAPTION makes
		/// Windows treat the press as a click on the title bar and start a window move.
		/// </summary>
		public const int WM_NCLBUTTONDOWN = 0xA1;
		public const int HT_CAPTION = 0x2;

		[System.Runtime.InteropServices.DllImportAttribute("user32.dll")]
		public static extern int SendMessage(
			IntPtr hWnd, // handle to destination window
			int Msg, // message
			int wParam, // first message parameter
			int lParam // second message parameter
		);

		[System.Runtime.InteropServices.DllImportAttribute("user32.dll")]
		public static extern bool ReleaseCapture();

		/// <summary>
		/// Both drag handlers do nothing while this is null.
		/// </summary>
		System.Windows.Interop.WindowInteropHelper _winHelper;

		bool _hamburgerPaneVisible;

		/// <summary>
		/// Captured in Loaded. LoadOrUpdateOntologyGraph and openSpatialAppButton_Click read it, so
		/// they rely on Loaded having run first.
		/// </summary>
		private ZALVIRIO.Core.SystemInformationModel _SIM;

		public ZALVIRIO.Core.Model CurrentModelContext { get; internal set; }

		public ZALVIRIO.Core.IEntity SelectedEntity { get; internal set; }

		private void closeButton_Click(object sender, RoutedEventArgs e)
		{
			// Close also raises Closing, whose handler invokes this same callback again.
			ZALVIRIO.Core.SystemInformationModel.Instance.CleanDefaultOntologyWindow.Invoke();
			Close();
		}

		private void windowIconAndTitle_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			if (_winHelper != null)
			{
				var h = _winHelper.Handle;
				IntPtr lParam = _winHelper.Handle;
				// Mouse capture is released first so the system, not the pressed element, receives
				// the drag that follows.
				ReleaseCapture();
				OntologyWindow.SendMessage(lParam, OntologyWindow.WM_NCLBUTTONDOWN, OntologyWindow.HT_CAPTION, 0);
			}
		}

		private void windowIconAndTitle_TouchDown(object sender, System.Windows.Input.TouchEventArgs e)
		{
			if (_winHelper != null)
			{
				var h = _winHelper.Handle;
				IntPtr lParam = _winHelper.Handle;
				// The touch variant releases touch captures instead of mouse capture before
				// sending the same message.
				this.ReleaseAllTouchCaptures();
				OntologyWindow.SendMessage(lParam, OntologyWindow.WM_NCLBUTTONDOWN, OntologyWindow.HT_CAPTION, 0);
			}
		}

		private void minimizeButton_Click(object sender, RoutedEventArgs e)
		{
			WindowState = WindowState.Minimized;
		}

		private void maximizeButton_Click(object sender, RoutedEventArgs e)
		{
			if (WindowState == WindowState.Normal)
				WindowState = WindowState.Maximized;
			else
				WindowState = WindowState.Normal;
		}


		public OntologyWindow()
		{
			InitializeComponent();
			this.Loaded += OntologyWindow_Loaded;
		}
	
		/// <summary>
		/// Wiring waits for Loaded so the named ontologyView exists. The kind set before Loaded
		/// (the Frame sets it right after Show) is kept; without one the root kind is shown.
		/// </summary>
		private void OntologyWindow_Loaded(object sender, RoutedEventArgs e)
		{
			// Because the subscription happens here, DataContext changes made before Loaded raise
			// no update; the single call below covers them.
			DataContextChanged += OntologyWindow_DataContextChanged;
			_SIM = ZALVIRIO.Core.SystemInformationModel.Instance;
			ontologyView.SIM = _SIM;

			ontologyView.ParentWindow = this;

			// The DataContext is a kind's short name as a string, not a model object;
			// LoadOrUpdateOntologyGraph expects a string.
			LoadOrUpdateOntologyGraph();
			this.Closing += OntologyWindow_Closing;
		}

		private void OntologyWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			ZALVIRIO.Core.SystemInformationModel.Instance.CleanDefaultOntologyWindow.Invoke();
		}

		private void OntologyWindow_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			LoadOrUpdateOntologyGraph();
		}

		/// <summary>
		/// Forwards the window's DataContext to ontologyView. A null, empty or non-string
		/// DataContext is first replaced by the root kind's short name. After Loaded, that
		/// assignment raises DataContextChanged, so this method runs again nested and finds the
		/// name already set.
		/// </summary>
		internal void LoadOrUpdateOntologyGraph()
		{
			var contextAgent = this.DataContext as string;
			if (string.IsNullOrEmpty(contextAgent) == true)
				DataContext = _SIM.OntologyGraph.Root.Value.ShortName;
			this.ontologyView.DataContext = this.DataContext;
		}

		private void hamburgerButton_Click(object sender, RoutedEventArgs e)
		{
			this.ToggleHamburgerPaneVisibility();
		}

		private void ToggleHamburgerPaneVisibility()
		{
			// Opening the pane hides the settings pane first; closing it only collapses the
			// hamburger pane.
			if (_hamburgerPaneVisible == false)
			{
				this.HideSettingsPane();
				this.ShowHamburgerPane();
			}
			else
				this.HideHamburgerPane();
		}

		public void DoHamburgerMenuHide()
		{
			this.HideHamburgerPane();
		}

		internal void HideHamburgerPane()
		{
			// The flag stops the collapse storyboard from replaying when the pane is already
			// hidden.
			if (_hamburgerPaneVisible == true)
			{
				this.BeginStoryboard((Storyboard)this.Resources["collapseHamburgerPaneStoryBoard"]);
				_hamburgerPaneVisible = false;
			}
		}

		private void ShowHamburgerPane()
		{
			this.BeginStoryboard((Storyboard)this.Resources["expandHamburgerPaneStoryBoard"]);
			_hamburgerPaneVisible = true;
		}

		private void HideSettingsPane()
		{
		}

		private void settingsButtonClicked(object sender, RoutedEventArgs e)
		{
			MessageBox.Show("Not Yet Implemented", "DalviRia");
		}

		private void showOntologyViewAllItems_Click(object sender, RoutedEventArgs e)
		{
			this.ontologyView.ShowAllItems();
		}

		private void showOntologyViewProperties_Click(object sender, RoutedEventArgs e)
		{
			this.ontologyView.ShowProperties();
		}

		private void showOntologyViewRelationships_Click(object sender, RoutedEventArgs e)
		{
			this.ontologyView.ShowRelationships();
		}

		private void openGraphAppButton_Click(object sender, RoutedEventArgs e)
		{

		}

		private void openSpatialAppButton_Click(object sender, RoutedEventArgs e)
		{
			this._SIM.ShowDefaultZoomableSpaceWindow.Invoke();
		}

		private void openProjectHeartBeatApp_Click(object sender, RoutedEventArgs e)
		{
		}

		private void createNewKindButton_Click(object sender, RoutedEventArgs e)
		{
			var addyKindDlg = new AddNewOrEditKindDialog(null);
			// ShowDialog returns bool?, and a null result counts as cancelled.
			var response = addyKindDlg.ShowDialog() ?? false;
			if (response == true)
			{
				var defintios = new List<AppEntityKindDefinition>();
				defintios.Add(addyKindDlg.Kind.ToAppEntityKindDefinition());

				// The new kind is registered on the shared ontology graph before saving. Only a
				// successful save reloads the view; otherwise the user sees a message box.
				ZALVIRIO.Core.SystemInformationModel.Instance.OntologyGraph.RegisterKinds(defintios, false);

				if (ZALVIRIO.Core.SystemInformationModel.Instance.OntologyGraph.TrySaveCustomOntologies() == true)
				{
					this.LoadOrUpdateOntologyGraph();
				} else
				{
					MessageBox.Show("Sorry but I was unable to save your custom kind", "DalviRia");
				}
			}
		}

		private void createNewRelationshipButton_Click(object sender, RoutedEventArgs e)
		{
			var addyRelationshipDlg = new AddNewOrEditRelationshipDialog("", "");
			var response = addyRelationshipDlg.ShowDialog() ?? false;
			if (response == true)
			{
				var defintios = new List<AppRelationshipDefinition>();
				defintios.Add(addyRelationshipDlg.Relationship);

				// Same register-then-save sequence as for kinds, plus a refresh of the
				// relationships list when the save succeeds.
				ZALVIRIO.Core.SystemInformationModel.Instance.OntologyGraph.RegisterRelationships(defintios);

				if (ZALVIRIO.Core.SystemInformationModel.Instance.OntologyGraph.TrySaveCustomOntologies() == true)
				{
					this.LoadOrUpdateOntologyGraph();
					ontologyView.RefreshRelationships();
				}
				else
				{
					MessageBox.Show("Sorry but I was unable to save your custom relationship", "DalviRia");
				}
			}
		}

		private void createNewPropertyButton_Click(object sender, RoutedEventArgs e)
		{
			var addyPropertyDlg = new AddNewOrEditPropertyDialog(null);
			var response = addyPropertyDlg.ShowDialog() ?? false;
			if (response == true)
			{
				var defintios = new List<AppPropertyDefinition>();
				defintios.Add(addyPropertyDlg.Property);

				// Same sequence again, refreshing the properties list when the save succeeds.
				ZALVIRIO.Core.SystemInformationModel.Instance.OntologyGraph.RegisterProperties(defintios);

				if (ZALVIRIO.Core.SystemInformationModel.Instance.OntologyGraph.TrySaveCustomOntologies() == true)
				{
					this.LoadOrUpdateOntologyGraph();
					ontologyView.RefreshProperties();
				}
				else
				{
					MessageBox.Show("Sorry but I was unable to save your custom property", "DalviRia");
				}
			}
		}

		private void maximizeButton_Loaded(object sender, RoutedEventArgs e)
		{

		}

		private void backButton_Click(object sender, RoutedEventArgs e)
		{
		}
	}
}
