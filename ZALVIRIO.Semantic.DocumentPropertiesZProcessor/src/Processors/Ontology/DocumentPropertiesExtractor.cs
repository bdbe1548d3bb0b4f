/*
 * Reads the author and page-count file properties of the file at an entity's FullPath through
 * PropertyExtractor. Each out value is reset first, so a false result leaves null or 0.
 */
using System;
using ZALVIRIO.Core;
using ZALVIRIO.Semantic.Properties.Extraction;
using static ZALVIRIO.Semantic.Properties.Extraction.COMTypeDef;

namespace ZALVIRIO.Semantic.Processors.Ontology
{
    internal class DocumentPropertiesExtractor
    {
        /// <summary>
        /// Returns true whenever the property read succeeds and passes the value through uncast,
        /// without checking its type.
        /// </summary>
        internal bool TryExtractAuthorValues (IEntity entity, out Object authorValues) {

            authorValues = null;
            Object propValue;
            if (PropertyExtractor.TryGetProperty(entity.FullPath, PropertyKey.PKEY_Author, out propValue)) {
                authorValues = propValue;
                return true;
            }
            else 
                return false;
        }

        internal bool TryExtractPagesCount(IEntity entity, out int pagesCount) {
            object propValue = null;
            pagesCount = 0;
            if (PropertyExtractor.TryGetProperty(entity.FullPath, PropertyKey.PKEY_Document_PageCount, out propValue)) {
                if (propValue != null) {
                    try {
                        // A direct unbox succeeds only when the value is boxed as int; any other
                        // type throws, the exception is caught, and the result is false with
                        // pagesCount left at 0.
                        pagesCount = (int)propValue;
                        return true;
                    }
                    catch (Exception) {
                    }
                }
            }

            return false;
        }
    }
}
