/*
 * Modal picker that lets the user choose one entity from the shared SystemInformationModel. On
 * load the list box is bound to a filtered view of all entities. A search replaces it with a
 * filtered view of the model's search results, computed off the UI thread and bound back through
 * the dispatcher, while an empty search restores the full list. Clicking or tapping an item's Grid
 * stores its entity in SelectedEntity and closes the dialog with true, and Escape closes it with
 * false. The title area drags the window through Win32 messages, which needs a window handle in
 * _winHelper.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Threading;
using System.Threading;
using System.Windows.Controls.Primitives;

using ZALVIRIO.Core;
using ZALVIRIO.Core.Apps;

namespace System.Windows.Controls.Dialogs
{
    public partial class EntityPickerDialog
    {
        /// <summary>
        /// Win32 message for a left-button press in a window's non-client area, followed by the
        /// hit-test code that marks that press as being on the caption.
        /// </summary>
        public const int WM_NCLBUTTONDOWN = 0xA1;
        public const int HT_CAPTION = 0x2;
        /// <summary>
        /// Supplies the native handle for the drag messages; while it is null the title area does
        /// not drag.
        /// </summary>
        private System.Windows.Interop.WindowInteropHelper _winHelper;
        private Window parentWindow;

        [System.Runtime.InteropServices.DllImportAttribute("user32.dll")]
        public static extern int SendMessage(IntPtr hWnd, int Msg, int wParam, int lParam);

        [System.Runtime.InteropServices.DllImportAttribute("user32.dll")]
        public static extern bool ReleaseCapture();

        public Model CurrentModelContext { get; internal set; }
        /// <summary>
        /// Set only when an item is clicked or tapped; the caller reads it after ShowDialog returns
        /// true.
        /// </summary>
        public IEntity SelectedEntity { get; internal set; }

        private void closeButton_Click( object sender, RoutedEventArgs e )
        {
            this.Close();
        }

        /// <summary>
        /// Releasing mouse capture and then sending a caption press hands the drag to the system's
        /// own move loop, so this title area moves the window like a normal title bar.
        /// </summary>
        private void windowIconAndTitle_MouseLeftButtonDown( object sender, MouseButtonEventArgs e )
        {
            if (_winHelper != null)
            {
                var fixedHandle = _winHelper.Handle;

                ReleaseCapture();
                SendMessage(fixedHandle, WM_NCLBUTTONDOWN, HT_CAPTION, 0);
            }
        }

        /// <summary>
        /// Touch version of the same drag: touch captures are released instead of the mouse capture
        /// before the caption press is sent.
        /// </summary>
        private void windowIconAndTitle_TouchDown( object sender, TouchEventArgs e )
        {
            if (_winHelper != null)
            {
                var fixedHandle = _winHelper.Handle;

                ReleaseAllTouchCaptures();
                SendMessage(fixedHandle, WM_NCLBUTTONDOWN, HT_CAPTION, 0);
            }
        }

        private void minimizeButton_Click( object sender, RoutedEventArgs e )
        {
            WindowState = WindowState.Minimized;
        }

        private void maximizeButton_Click( object sender, RoutedEventArgs e )
        {
            WindowState = WindowState.Maximized;
        }

        public bool IsMultipleChoiceAllowed { get; internal set; }
        /// <summary>
        /// Cap passed to model.Search on every query; the constructor fixes it at 50.
        /// </summary>
        public int MaxResults { get; private set; }

        public ObservableCollection<IEntity> SearchResults { get; private set; }

        public EntityPickerDialog()
        {
            MaxResults = 50;

            Loaded += EntityPickerDialog_Loaded;
            KeyDown += EntityPickerDialog_KeyDown;
            InitializeComponent();
        }

        /// <summary>
        /// Setting Owner keeps the picker in front of its parent window and minimizes it along with
        /// the parent.
        /// </summary>
        public EntityPickerDialog( Window parentWindow ) : this()
        {
            this.parentWindow = parentWindow;
            Owner = parentWindow;
        }

        private void EntityPickerDialog_KeyDown( object sender, KeyEventArgs e )
        {
            if (e.Key.Equals(Key.Escape))
                DialogResult = false;
        }

        private void EntityPickerDialog_Loaded( object sender, RoutedEventArgs e )
        {
            BindToAllEntities();
        }

        /// <summary>
        /// A new CollectionViewSource gives this list a view of its own, so the filter does not
        /// change other controls bound to model.AllEntities. Rebinding replaces any search results
        /// that were shown.
        /// </summary>
        private void BindToAllEntities()
        {
            var model = SystemInformationModel.Instance;

            CollectionViewSource viewSource = new CollectionViewSource()
            {
                Source = model.AllEntities
            };

            ICollectionView allEntityCV = viewSource.View;

            allEntityCV.Filter = FilterAllEntities;

            scrollByNameListBox.ItemsSource = allEntityCV;
        }

        /// <summary>
        /// Keeps only live, visible entities whose kind is not one of the six listed below. For
        /// example, a live, visible entity of the topic kind is still rejected. Null items and
        /// items that are not entities are rejected too.
        /// </summary>
        private bool FilterAllEntities( object obj )
        {
            if (obj == null)
            {
                return false;
            }

            var ent = obj as IEntity;

            if (ent == null)
            {
                return false;
            }

            if (ent.IsHidden)
            {
                return false;
            }

            if (!ent.IsLive)
            {
                return false;
            }

            switch (ent.Kind)
            {
                case "DalviRia.Kinds.AppSpace":
                case "DalviRia.Kinds.System.Application":
                case "DalviRia.Kinds.List":
                case "DalviRia.Kinds.UserIdentificator":
                case "DalviRia.Kinds.System":
                case "DalviRia.Kinds.Topic":
                    return false;
            }

            return true;
        }

        private void searchTextBox_TextChanged( object sender, TextChangedEventArgs e )
        {

        }

        /// <summary>
        /// An empty box restores the full filtered list; any other text starts a background search.
        /// </summary>
        private void searchTextBox_Search( object sender, RoutedEventArgs e )
        {
            if (searchTextBox.Text.Length == 0)
            {
                BindToAllEntities();
            }
            else
            {
                BindToSearchResults(searchTextBox.Text);
            }
        }

        private void BindToSearchResults( string searchQuery )
        {
            // model.Search runs on a thread-pool thread so a slow query does not block input;
            // everything that touches controls or SearchResults is marshalled back with
            // Dispatcher.Invoke.
            ThreadPool.QueueUserWorkItem(state =>
            {
                var model = SystemInformationModel.Instance;

                var searchResults = model.Search(searchQuery, MaxResults);

                Boolean isSearchTextPresent = false;

                // Dispatcher.Invoke blocks until the delegate runs, so the flag is set before the
                // check below reads it.
                Dispatcher.Invoke(DispatcherPriority.Input, new Action(() =>
                {
                    isSearchTextPresent = searchQuery.Length > 0;
                }));

                if (isSearchTextPresent)
                {
                    Dispatcher.Invoke(DispatcherPriority.Input, new Action(() =>
                    {
                        // An empty result set leaves the list showing whatever it showed before
                        // the search.
                        if (searchResults.Count > 0)
                        {
                            SearchResults = ToObservableCollection(searchResults);

                            CollectionViewSource viewSource = new CollectionViewSource()
                            {
                                Source = SearchResults
                            };

                            ICollectionView allEntityCV = viewSource.View;

                            // The same filter is applied again, so hidden, non-live and
                            // excluded-kind entities also stay out of search results.
                            allEntityCV.Filter = FilterAllEntities;

                            scrollByNameListBox.ItemsSource = allEntityCV;

                        }
                    }));
                }
                else
                {
                    Dispatcher.Invoke(DispatcherPriority.Input, new Action(() =>
                    {
                    }));
                }
            });
        }

        /// <summary>
        /// Copies only the keys and drops the scores; items come out in the dictionary's key order,
        /// not ranked by score.
        /// </summary>
        private ObservableCollection<IEntity> ToObservableCollection( SortedDictionary<IEntity, double> searchResults )
        {
            var observableCollection = new ObservableCollection<IEntity>();

            foreach (var kvp in searchResults)
            {
                observableCollection.Add(kvp.Key);
            }

            return observableCollection;
        }

        private void scrollByNameListBox_MouseMove( object sender, MouseEventArgs e )
        {

        }

        private void scrollByNameListBox_TouchDown( object sender, TouchEventArgs e )
        {

        }

        private void scrollByNameListBox_TouchMove( object sender, TouchEventArgs e )
        {

        }

        private void scrollByNameListBox_PreviewMouseDown( object sender, MouseButtonEventArgs e )
        {

        }

        private void EntityListViewItem_TouchDown( object sender, TouchEventArgs e )
        {

        }

        /// <summary>
        /// Lifting a finger on an item picks it and closes the dialog with true; the mouse handler
        /// below does the same for a left-button release.
        /// </summary>
        private void EntityListViewItem_TouchUp( object sender, TouchEventArgs e )
        {
            IEntity entity;

            if (TryGetEntityFromGridSender(sender, out entity))
            {
                SelectedEntity = entity;

                DialogResult = true;
            }
        }

        private void EntityListViewItem_MouseLeftButtonUp( object sender, MouseButtonEventArgs e )
        {
            IEntity entity;

            if (TryGetEntityFromGridSender(sender, out entity))
            {
                SelectedEntity = entity;

                DialogResult = true;
            }
        }

        /// <summary>
        /// Succeeds only when the sender is a Grid whose DataContext is an IEntity; otherwise
        /// entity stays null and false is returned.
        /// </summary>
        private bool TryGetEntityFromGridSender( object sender, out IEntity entity )
        {
            var success = false;

            entity = null;

            if (sender is Grid)
            {
                var g = (Grid)sender;

                if (g.DataContext != null)
                {
                    if (g.DataContext is IEntity)
                    {
                        entity = (IEntity)g.DataContext;

                        if (entity != null)
                        {
                            success = true;
                        }
                    }
                }
            }

            return success;
        }
    }
}
