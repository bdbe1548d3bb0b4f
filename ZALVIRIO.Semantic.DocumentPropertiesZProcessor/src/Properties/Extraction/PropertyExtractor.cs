using System;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Xml.Linq;

namespace ZALVIRIO.Semantic.Properties.Extraction
{
    /// <summary>The property keys of the Windows property system that the processors read.</summary>
    public static class COMTypeDef
    {
        /// <summary>
        /// Equals on this struct is the default value comparison of FormatId and PropertyId;
        /// TryGetProperty relies on it to choose a branch.
        /// </summary>
        public struct PropertyKey
        {
            public Guid FormatId;
            public int PropertyId;

            public PropertyKey(Guid formatId, int propertyId)
            {
                FormatId = formatId;
                PropertyId = propertyId;
            }

            /// <summary>
            /// Both keys share this format id and differ only in property id (4 versus 14).
            /// </summary>
            private static readonly Guid SummaryInformation = new Guid("F29F85E0-4FF9-1068-AB91-08002B27B3D9");
            /// <summary>The authors (string[]).</summary>
            public static readonly PropertyKey PKEY_Author = new PropertyKey(SummaryInformation, 4);
            /// <summary>The number of pages (int).</summary>
            public static readonly PropertyKey PKEY_Document_PageCount = new PropertyKey(SummaryInformation, 14);
        }
    }

    /// <summary>
    /// Reads a document's properties from the document's own metadata: for Office Open XML files (.docx, .xlsx,
    /// .pptx…) the authors from the package's core properties and the page (or slide) count from its
    /// extended properties.
    /// </summary>
    public static class PropertyExtractor
    {
        private static readonly XNamespace ExtendedProperties = "http://schemas.openxmlformats.org/officeDocument/2006/extended-properties";

        /// <summary>
        /// Only PKEY_Author and PKEY_Document_PageCount are handled; any other key opens the
        /// package and then returns false.
        /// </summary>
        public static bool TryGetProperty(string filePath, COMTypeDef.PropertyKey key, out object value)
        {
            value = null;
            if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
                return false;
            try
            {
                // A file that is not an Open Packaging Conventions package fails here; the catch
                // below logs it and the method returns false.
                using (var package = Package.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    if (key.Equals(COMTypeDef.PropertyKey.PKEY_Author))
                    {
                        string creator = package.PackageProperties.Creator;
                        if (string.IsNullOrWhiteSpace(creator))
                            return false;
                        // Example: "A; B ;" gives ["A", "B"]. A creator made only of separators,
                        // such as ";", gives an empty array and still returns true.
                        value = creator.Split(';').Select(a => a.Trim()).Where(a => a.Length > 0).ToArray();
                        return true;
                    }
                    if (key.Equals(COMTypeDef.PropertyKey.PKEY_Document_PageCount))
                    {
                        var partUri = new Uri("/docProps/app.xml", UriKind.Relative);
                        if (!package.PartExists(partUri))
                            return false;
                        XElement properties;
                        using (var stream = package.GetPart(partUri).GetStream(FileMode.Open, FileAccess.Read))
                            properties = XElement.Load(stream);
                        // Word-processing files store Pages and presentations store Slides. With
                        // neither element, the cast yields null, TryParse fails, and the method
                        // returns false.
                        string count = (string)(properties.Element(ExtendedProperties + "Pages") ?? properties.Element(ExtendedProperties + "Slides"));
                        if (!int.TryParse(count, out int pages))
                            return false;
                        value = pages;
                        return true;
                    }
                }
            }
            catch (Exception exc) when (exc is IOException || exc is InvalidDataException || exc is System.Xml.XmlException || exc is FileFormatException || exc is UnauthorizedAccessException)
            {
                // Exceptions of any type not listed in the filter propagate to the caller.
                Log.Exception("Properties of " + filePath + " could not be read", exc);
            }
            return false;
        }
    }
}
