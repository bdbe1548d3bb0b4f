/*
 * Holds the shared constants the DeepPavlov app reads: the request path posted to for every entity
 * call, the key names used to look values up in the app's settings dictionary, and one thumbnail
 * image per entity kind.
 */
using RestSharp;
using System;
using System.Windows.Media.Imaging;
using ZALVIRIO.Apps.DeepPavlov.Schemas;
using ZALVIRIO.Core;

namespace ZALVIRIO.Apps.DeepPavlov
{
    internal class DeepPavlovConstants
    {
        #region External API Endpoints
        /// <summary>
        /// Resource path relative to the account's base URL; the sign-in probe, enrichment and
        /// entity search all post to it.
        /// </summary>
        internal static string ExtractEntities = "/";
        #endregion

        /// <summary>
        /// Keys into the app settings dictionary; where a key is absent, the readers shown fall
        /// back to a default or do nothing.
        /// </summary>
        internal static class Settings
        {
            internal static string EnableAutomaticEntityExtraction = "EnableAutomaticEntityExtraction";
            internal static string ExtractPeople = "ExtractPeople";
            internal static string ExtractOrgs = "ExtractOrgs";
            internal static string ExtractPlaces = "ExtractPlaces";
            internal static string ExtractProducts = "ExtractProducts";
            internal static string ExtractionConfidence = "ExtractionConfidence";
        }

        /// <summary>
        /// Images are built once, when the class is first used, and then shared by every use.
        /// </summary>
        internal static class Thumbnails
        {
            internal static BitmapImage Document = new BitmapImage(new Uri("Images/NewsArticle.png", UriKind.Relative));
            internal static BitmapImage Person = new BitmapImage(new Uri("Images/Person.png", UriKind.Relative));
            internal static BitmapImage UnknownKind = new BitmapImage(new Uri("Images/UnknownKind.png", UriKind.Relative));
            internal static BitmapImage Organization = new BitmapImage(new Uri("Images/Org.png", UriKind.Relative));
            internal static BitmapImage Concept = new BitmapImage(new Uri("Images/Concept.png", UriKind.Relative));
            internal static BitmapImage Place = new BitmapImage(new Uri("Images/Place.png", UriKind.Relative));
        }
    }
}
