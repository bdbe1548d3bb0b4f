#region using
#region System
using System;
#endregion
#region Custom
using ZALVIRIO.Core;
#endregion Custom
#endregion Using

namespace ZALVIRIO.WPF{
	/// <summary>
	/// This is a public class I use to convert a string object shorthand form to a Title case word.
	/// </summary>
	public class KindConverterForString : System.Windows.Data.IValueConverter{
		[System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
		[System.Security.SecurityCritical]
		public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture){
			string dName = "Kind";
			if (value == null){
				// Null gives "Kind", and so does any value that is not a string.
				return dName;
			}

			// Fixed en-US without user overrides, so casing does not follow the user's regional
			// settings.
			System.Globalization.TextInfo ti = new System.Globalization.CultureInfo("en-US", false).TextInfo;
			if (value.GetType() == typeof(string)){
				dName = (string)value;
				dName = SystemInformationModel.Instance.GetEntityKindDiplayName(dName);
			}

			// ToTitleCase leaves all-uppercase words as they are; "file" becomes "File".
			dName = ti.ToTitleCase(dName);
			return dName;
		}


		public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture){
			throw new NotSupportedException();
		}
	}
}
