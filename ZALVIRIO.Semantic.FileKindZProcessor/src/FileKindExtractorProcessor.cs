/*
 * Turns file extensions into DalviRia kind strings using a JSON table embedded in the assembly.
 * FileKindExtractor deserializes that table at construction into KindToFileExtMapping entries,
 * each holding Kind objects. TryGetMapping finds an entry by lowercased extension.
 * Kind.DalviRiaKind passes the entry's shell kind through the static switch, which returns the
 * generic file kind for empty or unknown names.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using ZALVIRIO;

namespace ZALVIRIO.Semantic.Processors.Ontology
{
    public class Kind
    {
        public string WindowsShellKind { get; set; }

        /// <summary>
        /// Maps the shell kind to a DalviRia kind, falling back to the generic file kind when none
        /// is set.
        /// </summary>
        public string DalviRiaKind
        {
            get
            {
                // A null or empty shell kind skips the switch; both paths end in the generic file
                // kind for unrecognized input.
                if (!string.IsNullOrEmpty(this.WindowsShellKind))
                {
                    return WindowsShellToDalviRiaKindMap.GetDalviRiaKindFromWindowsShellKind(WindowsShellKind);
                }

                return "DalviRia.Kinds.File";
            }
        }

        public string Title { get; set; }

        public string Description { get; set; }

        public override string ToString()
        {
            return DalviRiaKind;
        }
    }

    public class FileKindExtractor
    {
        private List<KindToFileExtMapping> _kindMap = new List<KindToFileExtMapping>();

        public List<KindToFileExtMapping> KindMaps { get => _kindMap; internal set => _kindMap = value; }
        public bool IsInitialized { get; internal set; }

        /// <summary>
        /// Only deserialization sits inside the try; a missing resource or a read error escapes the
        /// constructor instead of clearing IsInitialized.
        /// </summary>
        public FileKindExtractor()
        {
            var assembly = Assembly.GetAssembly(typeof(FileKindExtractor));
            this.KindMaps = new List<KindToFileExtMapping>();
            
            // Read the JSON from the resource stream
            using (Stream stream = assembly.GetManifestResourceStream("ZALVIRIO.Semantic.Processors.Ontology.KindMap.txt"))
            using (StreamReader mappingReader = new StreamReader(stream))
            {              
                string jsonObj = mappingReader.ReadToEnd();

                try
                {
                    // On an exception _kindMap keeps the empty list assigned above; JSON text of
                    // "null" yields a null list, which TryGetMapping guards against.
                    _kindMap = JsonConvert.DeserializeObject<List<KindToFileExtMapping>>(jsonObj);
                    this.IsInitialized = true;
                }
                catch (Exception e)
                {
                    Log.Exception("FileKindExtractor failed to initialize: ", e);
                    this.IsInitialized = false;
                }
            }
        }

        /// <summary>
        /// Linear search in which the first matching entry wins, so duplicate extensions resolve to
        /// the earlier entry. The table's FileExtension values must be lowercase and include the
        /// dot, because only the argument is lowercased.
        /// </summary>
        public bool TryGetMapping(string fileExt, out KindToFileExtMapping mapping)
        {
            mapping = null;

            if (this.IsInitialized && _kindMap != null) 
            {
                mapping = _kindMap.Where(k => k.FileExtension == fileExt.ToLower()).FirstOrDefault();
                if (mapping != null)
                    return true;
            }
            
            return false;

        }
    }
    public class KindToFileExtMapping
    {
        public string FileExtension { get; set; }
        public List<Kind> Kinds { get; set; }

        public KindToFileExtMapping()
        {
            Kinds = new List<Kind>();
        }

        /// <summary>
        /// Joins shell kinds with semicolons, e.g. ".jpg" with picture and document gives ".jpg:
        /// picture;document"; an empty Kinds list gives ".jpg: ".
        /// </summary>
        public override string ToString()
        {
            string kindsDesc = string.Empty;

            foreach (var kind in Kinds)
            {
                if (kindsDesc.Length > 0)
                {
                    kindsDesc += ";" + kind.WindowsShellKind;
                    continue;
                }
       
                kindsDesc = kind.WindowsShellKind;
            }

            return FileExtension + ": " + kindsDesc;
        }
    }

    public static class WindowsShellToDalviRiaKindMap
    {
        /// <summary>
        /// Matching is exact and case-sensitive: "music" gives DalviRia.Kinds.Media.Music, while
        /// "Music" falls to the default generic file kind.
        /// </summary>
        public static string GetDalviRiaKindFromWindowsShellKind(string WindowsShellKind)
        {
            string DalviRiaKind = string.Empty;

            switch(WindowsShellKind)
            {
                case "picture":
                    DalviRiaKind = "DalviRia.Kinds.Media.Picture";
                    break;

                case "document":
                    DalviRiaKind = "DalviRia.Kinds.Documents.Document";
                    break;

                case "video":
                    DalviRiaKind = "DalviRia.Kinds.Media.Video";
                    break;

                case "calendar":
                    DalviRiaKind = "DalviRia.Kinds.Calendar.Appointment";
                    break;

                case "contact":
                    DalviRiaKind = "DalviRia.Kinds.People.Person";
                    break;

                case "email":
                    DalviRiaKind = "DalviRia.Kinds.Communications.Email";
                    break;

                case "music":
                    DalviRiaKind = "DalviRia.Kinds.Media.Music";
                    break;

                case "playlist":
                    DalviRiaKind = "DalviRia.Kinds.Media.Music.MusicalPlaylist";
                    break;
                
                case "recordedtv":
                    DalviRiaKind = "DalviRia.Kinds.Media.Video.RecordedTV";
                    break;

                default:
                    DalviRiaKind = "DalviRia.Kinds.File";
                    break;
            }

            return DalviRiaKind;
             
        }
    }
}
