/*
 * Resolves the local folder that holds the Lucene full-text index, creating it under
 * LocalIndexersFolder when it is missing. FullTextSearchIndexer uses this folder as its index
 * location. Reading it returns an empty string when no base folder is set or the folder cannot be
 * created.
 */
using System;
using ZALVIRIO.Core.Configuration;
using ZALVIRIO.Semantic.Text.Indexing;
using ZALVIRIO.Semantic.Core;
using ZALVIRIO.Semantic.Core.Indexing;
using System.IO;

namespace ZALVIRIO.Semantic.Text.Indexing
{
    public class FullTextSearchIndexerConfiguration : LocalIndexerConfiguration
    {
        /// <summary>
        /// Each read may touch the disk and create the folder.
        /// </summary>
        public string LocalFullTextSearchIndexFolder
        {
            get
            {
                string localFullTextSearchFolder;

                if (GetOrCreateIndexInCallavioAppData(out localFullTextSearchFolder))
                    return localFullTextSearchFolder;

                return string.Empty;
            }
        }

        /// <summary>
        /// Returns true with the path LocalIndexersFolder/FT_Index_48 once the folder exists or has
        /// been created. A failed creation is logged and gives false; the out path is still filled,
        /// but the property then replaces it with an empty string.
        /// </summary>
        private bool GetOrCreateIndexInCallavioAppData(out string localFullTextSearchIndexFolder)
        {
            bool result = false;
            
            localFullTextSearchIndexFolder = string.Empty;
            
            if (!string.IsNullOrEmpty(LocalIndexersFolder))
            {
                // The "48" suffix matches the LUCENE_48 version used by the writer and analyzers,
                // so this index lives in a folder of its own.
                const string FT_INDEXER_LIB_VERSION_48 = "48";

                string FT_Index_48 = "FT_Index_" + FT_INDEXER_LIB_VERSION_48;

                localFullTextSearchIndexFolder =
                    Path.Combine(LocalIndexersFolder, FT_Index_48);
                
                if (Directory.Exists(localFullTextSearchIndexFolder))
                {
                    result = true;
                }
                else
                {
                    try
                    {
                        Directory.CreateDirectory(localFullTextSearchIndexFolder);
                        
                        result = true;
                    }
                    catch (Exception x)
                    {
                        ZALVIRIO.Log.Exception(x);
                    }
                }
            }

            return result;
        }

        
    }
}
