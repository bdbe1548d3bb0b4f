/*
 * Shows a dictionary of objects and their display strings as a checkbox list with an extra leading
 * "all" entry, and keeps a second dictionary of checked items in step. The list binds to Node
 * objects built from ItemsSource. A click on a checkbox updates the nodes, rebuilds SelectedItems,
 * recomputes the summary Text and raises SelectionChanged. Changes made to SelectedItems from
 * outside flow the other way, ticking nodes whose titles match. Nodes are matched by title, and
 * the "all" node is found by comparing with AllText with its first letter upper-cased.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;

namespace System.Windows.Controls
{
    /// <summary>
    /// Interaction logic for MultiSelectComboBox.xaml
    /// </summary>
    public partial class MultiSelectComboBox : UserControl
    {
        /// <summary>
        /// Ensures the ItemsSource CollectionChanged handler is attached at most once; nothing here
        /// resets it.
        /// </summary>
        private bool _subscribedToItemsSourceCollectionChanged = false;
        private ObservableCollection<Node> _nodeList;

        public static new readonly DependencyProperty ItemsSourceProperty = DependencyProperty.Register("ItemsSource",
            typeof(ObservableDictionary<object, string>), typeof(MultiSelectComboBox), new FrameworkPropertyMetadata(null,new PropertyChangedCallback(OnItemsSourceChanged)));

        public static readonly new DependencyProperty SelectedItemsProperty = DependencyProperty.Register("SelectedItems",
            typeof(ObservableDictionary<object, string>), typeof(MultiSelectComboBox), new FrameworkPropertyMetadata(null, new PropertyChangedCallback(OnSelectedItemsChanged)));

        public static readonly DependencyProperty TextProperty = DependencyProperty.Register("Text",
            typeof(string), typeof(MultiSelectComboBox), new UIPropertyMetadata(string.Empty));

        public static readonly DependencyProperty DefaultTextProperty = DependencyProperty.Register("DefaultText",
            typeof(string), typeof(MultiSelectComboBox), new UIPropertyMetadata(string.Empty));

        /// <summary>
        /// Caption for the "all" node, with its first letter upper-cased, and, in lower case, the
        /// Text shown when everything is chosen.
        /// </summary>
        public string AllText { get; set; }

        /// <summary>The "all" node's title: AllText with an upper-case first letter.</summary>
        private string AllNodeTitle => FirstLetterToUpper(AllText);

        /// <summary>
        /// Text shown when SelectedItems is non-empty but not every item is checked.
        /// </summary>
        public string SomeText { get; set; }

        /// <summary>
        /// Text shown when SelectedItems is empty; if that is null or empty, DefaultText is used
        /// instead.
        /// </summary>
        public string NoText { get; set; }

        public event SelectionChangedEventHandler SelectionChanged;

        public MultiSelectComboBox()
        {
            InitializeComponent();
            _nodeList = new ObservableCollection<Node>();
        }

        public ObservableDictionary<object, string> ItemsSource
        {
            get => (ObservableDictionary<object, string>) GetValue(ItemsSourceProperty);
            set => SetValue(ItemsSourceProperty, value);
        }

        public ObservableDictionary<object, string> SelectedItems
        {
            get => (ObservableDictionary<object, string>) GetValue(SelectedItemsProperty);
            set => SetValue(SelectedItemsProperty, value);
        }

        public string Text
        {
            get => (string) GetValue(TextProperty);
            set => SetValue(TextProperty, value);
        }

        public string DefaultText
        {
            get => (string) GetValue(DefaultTextProperty);
            set => SetValue(DefaultTextProperty, value);
        }

        private static void OnItemsSourceChanged(DependencyObject d,
            DependencyPropertyChangedEventArgs e)
        {
            MultiSelectComboBox control = (MultiSelectComboBox) d;
            control.DisplayInControl();
        }

        /// <summary>
        /// Runs whenever SelectedItems is assigned, including when SetSelectedItems creates it, and
        /// brings the nodes and Text in line with it.
        /// </summary>
        private static void OnSelectedItemsChanged(DependencyObject d,
           DependencyPropertyChangedEventArgs e)
        {
            var control = (MultiSelectComboBox)d;
            control.SubscribeToSelectedItemsCollection();
            control.SelectNodes();
            control.SetText();
        }

        /// <summary>
        /// Attaches to the collection's changes once, guarded by the public flag, which stays true
        /// after the first attach.
        /// </summary>
        private void SubscribeToSelectedItemsCollection()
        {
            if (IsSelectedItemsCollectionChangedHandlerSet == false)
            {
                SelectedItems.CollectionChanged += SelectedItems_CollectionChanged;
                IsSelectedItemsCollectionChangedHandlerSet = true;
            }
        }

        private void SelectedItems_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            SelectNodes();
            SetText();
        }

        public bool IsSelectedItemsCollectionChangedHandlerSet { get; set; } = false;


        private void CheckBox_Click(object sender, RoutedEventArgs e)
        {
            CheckBox ckAll = (CheckBox)sender;
            // The "all" box is recognised by its caption; this compares with the upper-cased first
            // letter that the node itself is given.
            if (ckAll.Content.ToString() == AllNodeTitle)
            {
                // The "all" box copies its own state onto every node, itself included.
                if (ckAll.IsChecked.Value)
                {
                    foreach (Node node in _nodeList)
                    {
                        node.IsSelected = true;
                    }
                }
                else
                {
                    foreach (Node node in _nodeList)
                    {
                        node.IsSelected = false;
                    }
                }
            }
            else
            {
                // Counts checked real items; if that equals the node count minus the "all" node,
                // every item is checked, so the "all" node is ticked, otherwise cleared. With 3
                // items the list holds 4 nodes, and 3 checked items tick it.
                int nCounter = 0;
                foreach (Node node in _nodeList)
                {
                    if (node.IsSelected && node.Title != AllNodeTitle)
                        nCounter++;
                }
                if (nCounter == _nodeList.Count - 1)
                    _nodeList.Where(i => i.Title == AllNodeTitle).FirstOrDefault().IsSelected = true;
                else
                    _nodeList.Where(i => i.Title == AllNodeTitle).FirstOrDefault().IsSelected = false;
            }

            // SelectedItems is rebuilt from the nodes before the text is worked out, because
            // SetText reads it.
            SetSelectedItems();
            SetText();

            if (SelectionChanged != null)
            {
                List<object> objectList = new List<object>();


                foreach (var item in SelectedItems)
                {
                    objectList.Add(item.Key);
                }

                // The added-items list carries every key now selected, not just the change, and
                // the removed list is always empty.
                SelectionChangedEventArgs selectionChangedEventArgs = new SelectionChangedEventArgs(e.RoutedEvent,new List<object>(), objectList);
                SelectionChanged(this, selectionChangedEventArgs);
            }
        }

        /// <summary>
        /// Only ticks nodes and never clears one; a value shared by several nodes ticks only the
        /// first of them.
        /// </summary>
        private void SelectNodes()
        {
            foreach (var keyValue in SelectedItems)
            {
                var node = _nodeList.Where(i => i.Title == keyValue.Value).FirstOrDefault();
                if (node != null)
                {
                    node.IsSelected = true;
                }
            }
        }

        /// <summary>
        /// Empties SelectedItems and refills it with the Object and Title of each checked node
        /// other than the "all" node, creating a new dictionary first if none is set.
        /// </summary>
        private void SetSelectedItems()
        {
            if (SelectedItems == null)
                SelectedItems = new ObservableDictionary<object, string>();

            SelectedItems.Clear();

            foreach (Node node in _nodeList)
            {
                if (node.IsSelected && node.Title != AllNodeTitle)
                {
                    if (ItemsSource.Count > 0)
                        SelectedItems.Add(node.Object, node.Title);
                }
            }
        }

        private void DisplayInControl()
        {
            if (_subscribedToItemsSourceCollectionChanged == false && ItemsSource != null)
            {
                ItemsSource.CollectionChanged += ItemsSource_CollectionChanged;
                _subscribedToItemsSourceCollectionChanged = true;
            }

            UpdateItemsSource();
        }

        /// <summary>
        /// Rebuilds the nodes from scratch, so every checkbox starts unticked after any ItemsSource
        /// change; the "all" node comes first and is added only when there is at least one item.
        /// </summary>
        private void UpdateItemsSource()
        {
            _nodeList.Clear();

            if(ItemsSource != null && ItemsSource.Count > 0)
            {
                _nodeList.Add(new Node(AllNodeTitle, null));
            }

            foreach (var ko in ItemsSource ?? new ObservableDictionary<object, string>())
            {
                Node nd = new Node(ko.Value, ko.Key);
                _nodeList.Add(nd);
            }

            MultiSelectCombo.ItemsSource = _nodeList;
        }

        private void ItemsSource_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            UpdateItemsSource();
        }

        /// <summary>
        /// Derives the summary text from SelectedItems and the nodes; a null SelectedItems leaves
        /// Text as it is.
        /// </summary>
        private void SetText()
        {
            if (SelectedItems == null)
                return;
            if (SelectedItems.Count > 0)
            {
                StringBuilder sbText = new StringBuilder();
                var allitems = _nodeList.Where(s => s.Title == AllNodeTitle);
                
                var all = allitems.FirstOrDefault();
                // Without an "all" node the selection is shown as SomeText.
                if (all != null && all.IsSelected)
                {
                    sbText = new StringBuilder();
                    sbText.Append(AllText);
                }
                else
                {
                    // When every real item is checked but the "all" node is not yet ticked, the
                    // summary is still AllText, and the "all" node is ticked here.
                    if (all != null && _nodeList.Except(allitems).All(s => s.IsSelected))
                    {
                        sbText = new StringBuilder();
                        sbText.Append(AllText);
                        all.IsSelected = true;
                    }
                    else
                    {
                        sbText = new StringBuilder();
                        sbText.Append(SomeText);
                    }
                }

                // The all-text is shown in lower case: with AllText "All items", the node reads
                // "All items" and Text becomes "all items".
                if (sbText.ToString() == AllText)
                    Text = AllText.ToLowerInvariant();
                else
                    Text = sbText.ToString();
            }
            else
            {
                Text = NoText;
            }

            // Covers a null or empty NoText, SomeText or AllText by falling back to DefaultText.
            if (String.IsNullOrEmpty(Text) == true)
            {
                Text = DefaultText;
            }
        }

        /// <summary>
        /// Null gives null, and longer strings get only their first character upper-cased by the
        /// current culture. One-character or empty strings are upper-cased whole, so "a" gives "A"
        /// and "" stays "".
        /// </summary>
        public String FirstLetterToUpper(String str)
        {
            if (str == null)
                return null;

            if (str.Length > 1)
                return char.ToUpper(str[0]) + str.Substring(1);

            return str.ToUpper();
        }
    }

    /// <summary>
    /// Item bound to one checkbox row: Title is the caption, Object is the dictionary key (null for
    /// the "all" node), and IsSelected is the tick state. Title and IsSelected raise
    /// PropertyChanged on every set, even when the value is unchanged.
    /// </summary>
    public class Node : INotifyPropertyChanged
    {
        private string _title;
        private bool _isSelected;

        public Node(string title, object obj)
        {
            Title = title;
            Object = obj;
        }

        public object Object { get; set; }

        public string Title
        {
            get { return _title; }
            set
            {
                _title = value;
                NotifyPropertyChanged("Title");
            }
        }

        public bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                _isSelected = value;
                NotifyPropertyChanged("IsSelected");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void NotifyPropertyChanged(String propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
