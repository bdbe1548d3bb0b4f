using System;
using System.Linq;

namespace System.Windows
{
	using System;
	using System.Linq;
	using System.Windows;
	using System.Windows.Controls;
	using System.Windows.Data;


	using ZALVIRIO.Apps.Graph.Schemas;
	using System.Windows.Controls.Dialogs;
	using ZALVIRIO;
	using ZALVIRIO.Core;
	using ZALVIRIO.Storage;

	/// <summary>
	/// Null or empty becomes WORKSPACE; anything else is trimmed and upper-cased with the current
	/// culture.
	/// </summary>
	public class WorkspaceTitleConverter : ValueConverter<string, string>
	{
		private const string WORKSPACE_TITLE = "WORKSPACE";
		public WorkspaceTitleConverter() : base(s => string.IsNullOrEmpty(s) ? WORKSPACE_TITLE : s.Trim().ToUpper())
		{
		}
	}

	public class ToLowerTitleConverter : ValueConverter<string, string>
	{
		private const string WORKSPACE_TITLE = "WORKSPACE";
		/// <summary>
		/// Null or empty still returns upper-case WORKSPACE, not a lower-cased form.
		/// </summary>
		public ToLowerTitleConverter() : base(s => string.IsNullOrEmpty(s) ? WORKSPACE_TITLE : s.Trim().ToLower())
		{
		}
	}

	public class IsUserIdentificatorTypeConverter : System.Windows.Data.IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			var result = false;

			if (value == null) result = false;

			if (value != null)
			{
				if (value.GetType() == typeof(System.Windows.Controls.ListBoxItem))
				{
					var lvItem = (System.Windows.Controls.ListBoxItem)value;
					// The exact-type comparison skips subclasses of Entity. A null Content gives false.
					if (lvItem.Content?.GetType() == typeof(ZALVIRIO.Core.Entity))
					{
						var lvItemData = (ZALVIRIO.Core.Entity)lvItem.Content;
						return lvItemData.IsUserIdentifactor();
					}
				}
			}

			return result;
		}

		public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			throw new NotSupportedException();
		}
	}

	public class IsCurrentUserTypeConverter : System.Windows.Data.IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			var result = false;

			if (value == null) result = false;

			if (value != null)
			{
				if (value.GetType() == typeof(System.Windows.Controls.ContentPresenter))
				{
					var lvItem = (System.Windows.Controls.ContentPresenter)value;
					if (lvItem.Content != null)
					{
						if (lvItem.Content.GetType() == typeof(ZALVIRIO.Core.Entity))
						{
							var lvItemData = (ZALVIRIO.Core.Entity)lvItem.Content;
							return lvItemData.IsCurrentUser();
						}
					}
				}
			}

			return result;
		}

		public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			throw new NotSupportedException();
		}
	}

	/// <summary>
	/// Size grows 5% per edge from a base radius of 15. With 10 edges the radius is 15 * 1.05^10 ≈
	/// 24.4, so the width is ≈ 48.9 and the center is (24.4, 24.4).
	/// </summary>
	public class DataVertexSizeConverter : System.Windows.Data.IValueConverter
	{
		static double radius = 15;
		static double r = 0.05;

		public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			string param = parameter as string;
			// Missing parameters, non-vertex values and unknown parameters yield 0.
			if (string.IsNullOrEmpty(param)) return 0d;
			DataVertex shape = value as DataVertex;
			if (shape == null)
			{
				return 0d;
			}
			VertexSizeKind type = VertexSizeKind.Width;
			bool needsRefresh = false;
			if (param == "ellipseSize")
			{
			}
			else if (param == "radiusSize")
			{
				type = VertexSizeKind.Radius;
			}
			else if (param == "centerPosition")
			{
				type = VertexSizeKind.CenterPosition;
			}
			else return 0d;
			switch (type)
			{
				case VertexSizeKind.Radius:
					{
						// With zero edges, 1.05^0 is 1, so this branch gives the same value as the
						// formula below.
						if (shape.EdgesCount == 0)
						{
							return radius;
						}
						return (radius) * System.Math.Pow(1 + r, shape.EdgesCount);
					}
				case VertexSizeKind.Width:
					{
						if (shape.EdgesCount == 0)
						{
							return (radius) * 2;
						}
						return (radius) * System.Math.Pow(1 + r, shape.EdgesCount) * 2;
					}
				case VertexSizeKind.CenterPosition:
					{
						if (shape.EdgesCount == 0)
						{
							return new Point(radius, radius);
						}
						double val = (radius) * System.Math.Pow(1 + r, shape.EdgesCount);
						return new Point(val, val);
					}
			}
			return null;
		}

		public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			throw new NotSupportedException();
		}
	}

	public class ItemTitleToFirstCapitalLettersConverter : System.Windows.Data.IValueConverter
	{
		static ItemTitleToFirstCapitalLettersConverter instance;

		internal static ItemTitleToFirstCapitalLettersConverter Instance
		{
			get
			{
				if (instance == null)
					instance = new ItemTitleToFirstCapitalLettersConverter();
				return instance;
			}
		}

		/// <summary>
		/// Initials come from the first two space-separated words. "graph view" gives "GV", "x"
		/// gives "X", and null or empty gives "??".
		/// </summary>
		public string ToFirstTwoUpperSymbols(string title)
		{
			if (string.IsNullOrEmpty(title)) return "??";

			if (title.Length == 1) return title.First().ToString().ToUpperInvariant();
			var splitted = title.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
			if (splitted.Length == 1)
			{
				return splitted[0].First().ToString().ToUpperInvariant();
			}
			else if (splitted.Length > 1)
			{
				var f = splitted[0].First();
				var s = splitted[1].First();
				return f.ToString().ToUpperInvariant() + s.ToString().ToUpperInvariant();
			}
			else return title;
		}

		public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			if (!(value is string)) return "??";
			var title = value as string;
			title = ToFirstTwoUpperSymbols(title);
			return title;
		}

		public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			throw new NotSupportedException();
		}
	}
}
