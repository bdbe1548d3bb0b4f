/*
 * Reclassifies incoming generic file entities by their file extension, as a plugin hosted by the
 * DalviRia platform. OnConnection checks that the host is an ICallavioHost with a semantic
 * pipeline processor, then calls Initialize, which creates the extension mapper and subscribes
 * OnFilePathChanged to the generic incoming-files channel. For each live entity with a path, the
 * generic file kind and an extension mapped to at least one kind, the handler sets and saves the
 * first mapped kind, publishes the entity to the classifications channel and reports success.
 * Every other live entity is reported as failed.
 */
namespace ZALVIRIO.Semantic.Processors.Ontology
{
    using System;
    using System.IO;
    using Newtonsoft.Json;
    using System.Windows.Threading;
    using SAL.Flatbed;
    using ZALVIRIO.Plugins;
    using ZALVIRIO.Core;
    using System.Linq;
    using ZALVIRIO.Semantic.Core;

    public class FileKindExtractionProcessor : ICallavioProcessor, IPlugin

    {
        #region Members

        /// <summary>
        /// Set only in OnConnection from the Host cast, so it stays null until the plugin is
        /// connected.
        /// </summary>
        internal ICallavioHost CallavioHost;

        private ISemanticPipelineProcessor semanticPipelineProcessor;
        private FileKindExtractor kindExtractor;
        private Dispatcher dispatcher;

        #endregion

        #region Public Methods
        /// <summary>
        /// Fixed value that also serves as the subscriber and publisher name; assigned values are
        /// discarded.
        /// </summary>
        public string Name
        {
            get
            {
                return "Windows Shell File Kind Extractor";
            }
            set
            {
            }
        }

        /// <summary>
        /// The pipeline field and extractor are set before registering and subscribing, so the
        /// handler reached through the subscription can use both.
        /// </summary>
        public void Initialize(ISemanticPipelineProcessor processor)
        {
            this.semanticPipelineProcessor = processor;
            this.dispatcher = processor.SIM.Dispatcher;

            // If the embedded JSON cannot be parsed, the extractor still exists but TryGetMapping
            // returns false, so every event is reported as failed.
            this.kindExtractor = new FileKindExtractor();

            this.semanticPipelineProcessor.RegisterProcessor(this);
            this.semanticPipelineProcessor.Subscribe(OnFilePathChanged, "/Incoming/Files/Generic/", Name);
        }
        private void OnFilePathChanged(IEntity entity)
        {
            // Entities that are not live return here without any success or failure report.
            if (!entity.IsLive)
                return;

            bool Succeeded = false;

            var filePath = entity.FullPath;
            if (!string.IsNullOrEmpty(filePath))
            {
                // Only entities still at the generic file kind are reclassified; after a kind is
                // saved, a later event for the same entity fails this check and is reported as
                // failed.
                if (entity.Kind == "DalviRia.Kinds.File")
                {
                    if (this.kindExtractor != null)
                    {
                        // The extension keeps its dot and case, e.g. "C:\a\Photo.JPG" gives
                        // ".JPG", which TryGetMapping lowercases to ".jpg" before matching.
                        var fileExt = Path.GetExtension(filePath);
                        KindToFileExtMapping kindExtMap = null;
                        if (this.kindExtractor.TryGetMapping(fileExt, out kindExtMap))
                        {
                            // A mapping with an empty Kinds list is treated as a failure.
                            if (kindExtMap.Kinds.Count > 0)
                            {
                                // The kind change and save run synchronously on the UI thread,
                                // so Succeeded is already set when the check below reads it.
                                Platform.InvokeInUI(() =>
                                {
                                    // Only the first listed kind is applied; an entry with an
                                    // empty shell kind resolves to the generic file kind, which is
                                    // saved and still counts as success.
                                    var kind = kindExtMap.Kinds.FirstOrDefault();
                                    var zuKind = kind.DalviRiaKind;
                                    entity.Kind = zuKind;
                                    entity.SaveChanges(SemanticActionKinds.Kind | SemanticActionKinds.Metadata);
                                    Succeeded = true;
                                });
                            }
                        }
                    }
                }
            }

            // The failure branch covers an empty path, a different kind, a missing extractor, an
            // unmapped extension and an empty kind list.
            if (Succeeded)
            {
                this.semanticPipelineProcessor.Publish(entity, "/Classifications/Kinds/", this.Name);
                this.semanticPipelineProcessor.ReportSuccessfulProcessing(entity, "/Incoming/Files/Generic/");
            }
            else
            {
                this.semanticPipelineProcessor.ReportFailedProcessing(entity, "/Incoming/Files/Generic/");
            }
        }

        /// <summary>
        /// Tests only whether Initialize has created the extractor, not its IsInitialized flag.
        /// </summary>
        public string Status { get => kindExtractor == null ? "Failed to initialize" : "Ready" ; }
        #endregion

        #region IPlugin implementation     
        public IHost Host { get; set; }
        public void Shutdown()
        {

        }

        public object Invoke(string message, params object[] args)
        {
            return null;
        }

        public bool OnConnection(ConnectMode mode)
        {
            // Connecting fails unless the host exists, implements ICallavioHost and exposes a
            // semantic pipeline processor.
            if (null == Host)
                throw new NotImplementedException("Host is not available");

            CallavioHost = Host as ICallavioHost;
            if (CallavioHost == null)
                throw new PlatformNotSupportedException("This build of DalviRia platform is not supported. Host doesn't implement ZALVIRIO.Plugins.ICallavioHost interface");

            var proc = CallavioHost.SIM.SemanticPipelineProcessor;
            if (proc == null)
                throw new PlatformNotSupportedException("This build of DalviRia platform is not supported. Host doesn't provide access to a functioning Semantic Processor");

            // Registration and subscription happen inside Initialize, so the handler only receives
            // events after this call.
            Initialize(proc);
            return true;
        }

        public bool OnDisconnection(DisconnectMode mode)
        {
            Shutdown();
            return true;
        }
        #endregion
    }
}
