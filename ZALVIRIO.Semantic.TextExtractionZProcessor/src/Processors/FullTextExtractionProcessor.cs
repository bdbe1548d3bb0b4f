using System;
using System.IO;
using System.Threading.Tasks;
using SAL.Flatbed;
using ZALVIRIO.Core;
using ZALVIRIO.Plugins;
using ZALVIRIO.Semantic.Text.Extraction;

namespace ZALVIRIO.Semantic.Processors.FullTextExtraction
{
    /// <summary>The plug-in that extracts the text of the files behind entities, for the apps that look for one among the host's plug-ins.</summary>
    public class FullTextExtractionProcessor : IPlugin, IFullTextSearchExtractionProcessor
    {
        public IHost Host { get; set; }

        /// <summary>Whether text can be extracted from a file of that kind and extension: a file kind (the file kind or one under it in the ontology) with an extension.</summary>
        public static bool CanExtractFromKindStatic(string kind, string fileExtension)
            => !string.IsNullOrEmpty(fileExtension)
            && (SystemInformationModel.Instance?.IsKindSameOrChildOf(kind, "DalviRia.Kinds.File") ?? kind == "DalviRia.Kinds.File");

        public bool CanExtractFromKind(string kind, string fullPath) => CanExtractFromKindStatic(kind, Path.GetExtension(fullPath ?? string.Empty));

        public Task<FullTextExtractionResult> TryExtract(IEntity entity) => Task.Run(() =>
        {
            bool succeeded = FullTextExtractor.TryGetFullText(entity, out string fullText);
            return new FullTextExtractionResult { Succeeded = succeeded, FullText = fullText };
        });

        public bool OnConnection(ConnectMode mode) => true;

        public bool OnDisconnection(DisconnectMode mode) => true;
    }
}
