using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Schema;
using System.Xml.Serialization;
using ZALVIRIO.Core;
using ZALVIRIO.Semantic;

namespace ZALVIRIO.Core {
    public static class EntitySearchExtentions {
        /// <summary>
        /// Returns the FileBased references, with the Path prepended to the 'Relative' Path of the base uri for files.
        /// Locates the full path for a File-base-type/webpage-based item. If no item is found a string.Empty value
        /// is returned.
        /// </summary>
        /// <param name="entity">The entity to get the file path from.</param>
        /// <returns>The full LocalUri according to the Model.BaseFolder base path.</returns>
        [Obsolete()]
        public static string GetFullLocalPath(this Entity entity, Model model) {
            // Stays empty for a null model or entity, for kinds other than File and WebPage, and
            // when the file is not on disk.
            string result = string.Empty;
            if (model != null && entity != null) {

                if (entity.IsFileBackingEntity()) {
                    if (entity.Kind == "DalviRia.Kinds.File") {
                        // Path.Combine drops BaseFolder when entity.Uri is already rooted, so
                        // absolute Uris are checked as they are.
                        string rootPath = System.IO.Path.Combine(model.BaseFolder, entity.Uri);
                        if (System.IO.File.Exists(rootPath)) {
                            result = rootPath;
                        }

                    } else if (entity.Kind == "DalviRia.Kinds.WebPage") {
                        // Only the first LocalPageUri property is used; later duplicates are
                        // ignored.
                        List<Property> props = entity.Properties.Where(p => p.Id == "LocalPageUri").ToList();
                        if (props.Count > 0) {
                            string rootLocPath = props.First().Value.ToString();
                            if (!(string.IsNullOrEmpty(rootLocPath))) {
                                string rootPath = System.IO.Path.Combine(model.BaseFolder, rootLocPath);
                                if (System.IO.File.Exists(rootPath)) {
                                    result = rootPath;
                                }
                            }
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Extension method that determines if an entity is backed by a physcal file.
        /// </summary>
        /// <param name="entity">Entity to be examained.</param>
        /// <returns>true or false, determining whether the entity is file/webpage backed item.</returns>
        public static bool IsFileBackingEntity(this Entity entity) {
            bool result = false;
            // Kind is compared case-sensitively, so only these two exact strings count as file
            // backed.
            if (entity.Kind == "DalviRia.Kinds.File") result = true;
            else if (entity.Kind == "DalviRia.Kinds.WebPage") result = true;
            return result;
        }

        /// <summary>
        /// Returns all the text elements of an entity object
        /// </summary>
        /// <param name="entity">The entity to return results emitting from.</param>
        /// <returns>A string with all the string property values appened.</returns>
        public static string GetAllSearchableTextProperties(this Entity entity) {
            string result = string.Empty;
            System.Text.StringBuilder sb = new System.Text.StringBuilder();

            foreach (Property p in entity.Properties) {
                // Only values whose runtime type is exactly String are collected; each is followed
                // by a line break, so "a" and "b" give "a", newline, "b", newline.
                if (p.Value != null && p.Value.GetType() == typeof(String)) {
                    sb.AppendLine(p.Value.ToString());
                }
            }
            result = sb.ToString();
            return result;
        }
    }
}

namespace ZALVIRIO.Items {
    public class RelationItem {

        #region Properties

        public String RelationName { get; set; }
        public String ItemToName { get; set; }
        public String RelatedItemKindName { get; set; }
        public String CurrentItemKindName { get; set; }

        public IEntity CurrentItem { get; set; }
        public IEntity RelatedItem { get; set; }

        public EntityRef Relation { get; set; }

        public String DisplayName { get; set; }
        public String RelatedItemDisplayName { get; set; }

        #endregion Properties
    }
}

namespace ZALVIRIO.Core {
    public static class ModelExtensions {
        /// <summary>
        /// Returns the entity whose LocalPageUri property points to the same file as the given local uri,
        /// searching the whole Model.
        /// </summary>
        /// <param name="Model">The Zu Model.</param>
        /// <param name="localPageUri">The local Uri to search for in all IEntity objects.</param>
        /// <param name="entity">returns the entity when it is found.</param>
        /// <returns>True when a match is found within the model.</returns>
        public static bool TryGetEntityByLocalPageUri(this Model Model, string localPageUri, out IEntity entity) {
            bool result = false;
            entity = null;
            if (!string.IsNullOrEmpty(localPageUri)) {
                // The entity list is copied first, so the loop walks a snapshot of Model.Entities.
                List<IEntity> entities = Model.Entities.ToList();
                foreach (IEntity e in entities) {
                    List<Property> props = e.Properties.Where(p => p.Id == "LocalPageUri").ToList();
                    if (props.Count > 0) {
                        var val = props.First().Value;
                        // Both sides are lowercased so the match ignores case; a relative entity path
                        // is resolved against Model.BaseFolder.
                        string sval = System.IO.Path.Combine(Model.BaseFolder, val.ToString()).ToLower();
                        string localpageuril = localPageUri.ToLower();

                        System.IO.FileInfo file1 = new System.IO.FileInfo(sval); // this file
                        System.IO.FileInfo file2 = new System.IO.FileInfo(localpageuril); // all this file

                        // A missing file is only logged; the paths are still compared, so a match
                        // does not need the files to exist.
                        if (!(file1.Exists && file2.Exists)) {
                            ZALVIRIO.Log.Exception(new System.IO.FileNotFoundException("Either " + file1.FullName + ", or " + file2.FullName + " file doesn't exist."));
                        }

                        // The first entity whose path matches wins and the search stops there.
                        if ((file1.FullName == file2.FullName)) {
                            entity = e;
                            result = true;
                            break;
                        }
                    }
                }
            }
            return result;
        }
    }
}
