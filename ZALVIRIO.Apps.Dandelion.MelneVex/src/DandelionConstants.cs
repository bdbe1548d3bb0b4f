/*
 * Holds the fixed strings and images used by the Dandelion code: two service paths, setting key
 * names and one thumbnail per kind of item.
 */
using System;
using System.Windows.Media.Imaging;

namespace ZALVIRIO.Apps.Dandelion
{
	internal class DandelionConstants
	{
		#region Endpoints
		/// <summary>
		/// These are paths only, with no scheme or host, so a request needs a base address in front
		/// of them.
		/// </summary>
		internal static string ExtractEntities = "/datatxt/nex/v1/";
		internal static string FindEntities = "/datagraph/wikisearch/v1";
		#endregion

		#region Settings
		internal static class Settings
		{
			/// <summary>
			/// Each value is a key name, not a setting value; the key for BaseUrl differs from its
			/// field name.
			/// </summary>
			internal static string EnableAutomaticEntityExtraction = "EnableAutomaticEntityExtraction";
			internal static string ExtractPeople = "ExtractPeople";
			internal static string ExtractOrgs = "ExtractOrgs";
			internal static string ExtractPlaces = "ExtractPlaces";
			internal static string ExtractionConfidence = "ExtractionConfidence";
			internal static string BaseUrl = "DandelionBaseUrl";
		}
		#endregion

		#region Images
		internal static class Thumbnails
		{
			/// <summary>
			/// Each image is created once, no later than the first use of Thumbnails, and every
			/// caller shares that one instance.
			/// </summary>
			internal static BitmapImage Document = new BitmapImage(new Uri("Images/NewsArticle.png", UriKind.Relative));
			internal static BitmapImage Person = new BitmapImage(new Uri("Images/Person.png", UriKind.Relative));
			internal static BitmapImage UnknownKind = new BitmapImage(new Uri("Images/UnknownKind.png", UriKind.Relative));
			internal static BitmapImage Organization = new BitmapImage(new Uri("Images/Org.png", UriKind.Relative));
			internal static BitmapImage Concept = new BitmapImage(new Uri("Images/Concept.png", UriKind.Relative));
			internal static BitmapImage Place = new BitmapImage(new Uri("Images/Place.png", UriKind.Relative));
		}
		#endregion
	}
}
