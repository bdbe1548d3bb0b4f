using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using ZALVIRIO.Core;
using ZALVIRIO.WPF;

namespace System.Windows.Controls
{
    /// <summary>
    /// The side pane's search: the entities the full-text index finds for the query typed in the main view,
    /// best first, filtered by their relation to the current space; a double click shows one in the space.
    /// </summary>
    public class SearchPane : UserControl
    {
        public ListBox searchResultsListBox = new ListBox();
        private ZALVIRIO.WPF.Frame _frame;
        private SystemInformationModel _sim;
        private int _maxResults = 50;
        private string _externalSearch = string.Empty;
        private FilterByRelationToSpace _filter = FilterByRelationToSpace.Everything;

        public SearchPane()
        {
            searchResultsListBox.MouseDoubleClick += (s, e) =>
            {
                if (searchResultsListBox.SelectedItem is IEntity entity)
                    _sim?.ShowEntityInZoomableSpace?.Invoke(entity);
            };
            Content = searchResultsListBox;
        }

        public Action<EntityFilter> OnFilterChanged { get; set; }
        public Action SearchResultsRetrieved { get; set; }
        public Action<bool, string> OnSearch { get; set; }
        public IValueConverter DateTimeToHumanizedTimeConverter { get; set; }
        public IValueConverter ItemTitleToFirstLetterUpperCaseConverter { get; set; }
        public List<IEntity> LastSearchResults { get; private set; }

        /// <summary>The query; setting it searches, or clears the results when it is empty.</summary>
        public string ExternalSearch
        {
            get => _externalSearch;
            set
            {
                _externalSearch = value ?? string.Empty;
                Search();
            }
        }

        public void InitializeSearchPane(ZALVIRIO.WPF.Frame frame, SystemInformationModel sim, IFrame host, int maxResults)
        {
            _frame = frame;
            _sim = sim;
            _maxResults = maxResults;
            searchResultsListBox.DisplayMemberPath = nameof(IEntity.Title);
        }

        public void ShowSearchResults() => Visibility = Visibility.Visible;

        public void HideSearchResults() => Visibility = Visibility.Collapsed;

        public void SetFilter(FilterByRelationToSpace filter)
        {
            _filter = filter;
            ShowResults();
        }

        /// <summary>The pane lists by relevance; other orders belong to the main view's lists.</summary>
        public void SetScrollKind(ScrollByListKinds kind)
        {
            if (kind == ScrollByListKinds.ByRelevance) ShowResults();
        }

        private void Search()
        {
            if (_externalSearch.Length == 0 || _sim == null)
            {
                LastSearchResults = null;
                searchResultsListBox.ItemsSource = null;
                OnSearch?.Invoke(false, _externalSearch);
                return;
            }
            LastSearchResults = _sim.Search(_externalSearch, _maxResults).Keys.ToList();
            ShowResults();
            ShowSearchResults();
            OnSearch?.Invoke(true, _externalSearch);
            SearchResultsRetrieved?.Invoke();
        }

        private void ShowResults()
        {
            if (LastSearchResults == null) return;
            var model = _frame?.Model;
            searchResultsListBox.ItemsSource = LastSearchResults.Where(e =>
                _filter == FilterByRelationToSpace.Everything
                || (_filter == FilterByRelationToSpace.InSpace) == (model != null && e.ModelContext == model && !e.IsNotInSpace)).ToList();
        }
    }

    /// <summary>A bar of how far a job has come (Value of Maximum), with its rate and a caption.</summary>
    public class RateGraph : StackPanel
    {
        private readonly ProgressBar _bar = new ProgressBar { Height = 8 };
        private readonly TextBlock _caption = new TextBlock();
        private double _rate;

        public RateGraph()
        {
            Children.Add(_bar);
            Children.Add(_caption);
        }

        public double Maximum { get => _bar.Maximum; set => _bar.Maximum = value; }
        public double Value { get => _bar.Value; set => _bar.Value = value; }
        public double Rate { get => _rate; set { _rate = value; _caption.ToolTip = value.ToString("0.#", CultureInfo.CurrentCulture); } }
        public string Caption { get => _caption.Text; set => _caption.Text = value; }
    }
}

namespace System.Windows.Controls.Panels
{
    /// <summary>The side pane's graph views of the current space; a click opens one.</summary>
    public class GraphsPane : UserControl
    {
        private readonly ListBox _list = new ListBox { DisplayMemberPath = nameof(IEntity.Title) };
        private ZALVIRIO.WPF.Frame _frame;

        public GraphsPane()
        {
            _list.MouseDoubleClick += (s, e) =>
            {
                if (_list.SelectedItem is IEntity entity)
                    SystemInformationModel.Instance.EntityOpen(entity);
            };
            Content = _list;
            IsVisibleChanged += (s, e) => Refresh();
        }

        public ZALVIRIO.WPF.Frame Frame
        {
            get => _frame;
            set { _frame = value; Refresh(); }
        }

        private void Refresh()
            => _list.ItemsSource = _frame?.Model?.Entities.Where(e => e.IsLive && e.Kind == "DalviRia.Kinds.Views.GraphView").ToList();
    }
}

namespace ZALVIRIO.WPF
{
    using System;
    using System.Windows;
    using System.Windows.Controls;

    /// <summary>A title with its first letter in upper case.</summary>
    public class ItemTitleToFirstLetterUpperCaseConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            => value is string s && s.Length > 0 ? char.ToUpper(s[0], culture) + s.Substring(1) : value;

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
    }

    /// <summary>The settings of the rules and alerts; this version has none to set.</summary>
    public class RulesAndAlertsSettingsDialog : Window
    {
        public RulesAndAlertsSettingsDialog()
        {
            Title = "Rules and alerts";
            Width = 400;
            Height = 200;
            Content = new TextBlock { Text = "There are no rules or alerts to set yet.", Margin = new Thickness(16) };
        }
    }

    /// <summary>A list opened for editing.</summary>
    public class ListEditor
    {
    }
}
