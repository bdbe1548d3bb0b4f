/*
 * A plugin that, once connected, subscribes to the pipeline's kind-classification topic and reads
 * the author and page-count file properties of each live document entity that has a path. Author
 * names resolve to existing person entities, or new ones are created, and each is linked to the
 * document by an "IsAuthoredBy" relationship. The page count is stored as a "PageCount" property,
 * or updated when it has changed. Both saves are handed to Platform.InvokeInUI, and each extracted
 * result is published to its own topic before the entity's overall outcome is reported.
 * OnConnection must run first, because it calls Initialize, which sets up the state every handler
 * uses.
 */
using SAL.Flatbed;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Threading;
using ZALVIRIO.Core;
using ZALVIRIO.Core.Apps;
using ZALVIRIO.Plugins;
using ZALVIRIO.Semantic.Core;
using ZALVIRIO.Semantic.Entities.Extraction;
using ZALVIRIO.Semantic.Properties.Extraction;
using ZALVIRIO.Semantic.Text;
using CallavioEntity = ZALVIRIO.Core.IEntity;

namespace ZALVIRIO.Semantic.Processors.Ontology
{
    public class BasicProcessor : ICallavioProcessor, IPlugin
    {
        #region IPlugin

        /// <summary>
        /// Set in Initialize and used to publish results, report outcomes and reach SIM.
        /// </summary>
        ISemanticPipelineProcessor semanticPipelineProcessor;
        internal ICallavioHost CallavioHost;
        /// <summary>
        /// Holds the result of Subscribe and drives Status.
        /// </summary>
        internal bool subscribed;
        private string subscribedTopic;
        private string destinationTopic;
        private DocumentPropertiesExtractor docPropsExtractor;
        private Dispatcher dispatcher;

        public IHost Host { get; set; }
        public string AppId => CallavioProcessorId;
        /// <summary>
        /// Also used as the subscriber name for Subscribe and as the sender name for Publish.
        /// </summary>
        public string Name { get => "Document Properties Extraction Processor"; set => throw new NotImplementedException(); }

        public string Status
        {
            get
            {
                // Only two states exist: "Disabled" before a successful subscription and "Idle"
                // after it; there is no busy state.
                if (subscribed == false)
                        return "Disabled";
                else
                    return "Idle";
            }
        }

        public object Invoke(string message, params object[] args)
        {
            return null;
        }

        /// <summary>
        /// Serves as AppId, so the property definition registered in RegisterProperties is tied to
        /// this identifier.
        /// </summary>
        internal const string CallavioProcessorId = "F3627738-41F1-467B-B944-68DA9ABDA3CC";

        /// <summary>
        /// Throws instead of returning false when the host lacks the Callavio host interface or a
        /// semantic processor.
        /// </summary>
        public bool OnConnection(ConnectMode mode)
        {
            // The checks run in order: a missing host, then a host without the Callavio interface,
            // then a missing semantic processor, and each one throws.
            if (Host == null)   
                throw new NotImplementedException("Host is not available");

            CallavioHost = Host as ICallavioHost;
            if (CallavioHost == null)
                throw new PlatformNotSupportedException("This build of Callavio Universe platform is not supported. Host doesn't implement ZALVIRIO.Plugins.ICallavioHost interface");

            var semanticProcessor = CallavioHost.SIM.SemanticPipelineProcessor;
            if (semanticProcessor == null)
                   throw new PlatformNotSupportedException("This build of Callavio Universe platform is not supported. Host doesn't provide access to a functioning Semantic Processor");
                
            Initialize (semanticProcessor);

            return true;
        }

        /// <summary>
        /// Each field, PersonExtractor.SIM and the property registration are set up before
        /// Subscribe, so an entity delivered once subscribed finds them ready.
        /// </summary>
        public void Initialize (ISemanticPipelineProcessor processor) {

            semanticPipelineProcessor = processor;
            dispatcher = processor.SIM.Dispatcher;
            docPropsExtractor = new DocumentPropertiesExtractor();
            PersonExtractor.SIM = processor.SIM;
            semanticPipelineProcessor.RegisterProcessor(this);
            RegisterProperties();

            subscribedTopic = "/Classifications/Kinds/";
            subscribed = processor.Subscribe(r => OnEntityKindIdentified(r), subscribedTopic, Name);
            // The topic that author results are published to after a successful extraction.
            destinationTopic = "/Relationships/Documents/Author";
        }

        /// <summary>
        /// Registers "PageCount" as a visible value property of document entities; it goes through
        /// CallavioHost, so it needs OnConnection to have set that host.
        /// </summary>
        void RegisterProperties () {
            AppPropertyDefinition pagesCountProperty = new AppPropertyDefinition()
            {
                AppId = AppId, 
                IsCustomOntologyType = false, 
                IsHidden = false, 
                PropertyKind = "PageCount", 
                PropertyKindDisplayNameSingular = "Pages Count",
                MeasurementUnit = "number",
                PropertyType = PropertyTypesEnum.ValueProperty,
                TargetKinds = new List<string>() { "DalviRia.Kinds.Documents.Document" },
            };
            pagesCountProperty.TargetKinds = new List<string>();
            pagesCountProperty.TargetKinds.Add("DalviRia.Kinds.Documents.Document");
            CallavioHost.AppManager.RegisterProperty(pagesCountProperty);
        }

        /// <summary>
        /// Entities that are not live return without any report; entities that are not documents or
        /// have no path are reported as failed. A document is reported as successful even when
        /// neither property could be read.
        /// </summary>
        void OnEntityKindIdentified (IEntity entity) {
            if (entity.IsLive == false)
                return;

            if (string.IsNullOrEmpty(entity.FullPath) == false && entity.Kind == "DalviRia.Kinds.Documents.Document") {
                {
                    object authorValues = null;
                    // The author value stays untyped here; ExtractAndSavePeopleReferences acts
                    // only when it is a string array.
                    if (docPropsExtractor.TryExtractAuthorValues(entity, out authorValues)) {
                
                        // The save is handed to the UI thread, and the publish follows the call
                        // straight away.
                        Platform.InvokeInUI(() => {
                            ExtractAndSavePeopleReferences(authorValues, entity);
                        });

                        semanticPipelineProcessor.Publish(entity, destinationTopic, this.Name);
                    }
                }

                {
                    // This block does not depend on the author block, so a document without
                    // authors can still get its page count.
                    int pagesCount = 0;
                    if (docPropsExtractor.TryExtractPagesCount(entity, out pagesCount)) {
                
                        Platform.InvokeInUI(() => {
                            SavePagesCountReferences(entity, pagesCount);
                        });

                        semanticPipelineProcessor.Publish(entity, "/Properties/Documents/PagesCount", this.Name);
                    }
                }

                semanticPipelineProcessor.ReportSuccessfulProcessing(entity, subscribedTopic);
            }
            else {
                semanticPipelineProcessor.ReportFailedProcessing(entity, subscribedTopic);
            }
        }

        private void SavePagesCountReferences(IEntity document, int pagesCount) {
            
            // Matches on the same "PageCount" id that SaveNewProperty writes and
            // RegisterProperties registers.
            var docPropertiesWithPageCount = document.Properties.Where(p => p.Id == "PageCount").ToList();

            if (docPropertiesWithPageCount.Count == 0) {
                // This is a new property, not defined in the document yet.
                SaveNewProperty(document, pagesCount, "PageCount", confidence: 1, weight: 1);
            }
            else if (docPropertiesWithPageCount.Count == 1) {
                // Exactly one existing property is compared and updated; two or more matches leave
                // the document untouched.
                var existingPropValue = docPropertiesWithPageCount.FirstOrDefault().Value;

                try {
                    // A value read back from storage is a long, so it is converted, not unboxed; a
                    // value that is not a number throws here and the update is skipped.
                    int existingPagesCount = Convert.ToInt32(existingPropValue);
                    // Writes only on a change: a stored 12 and an extracted 12 cause no save,
                    // while 12 against 14 stores 14.
                    if (existingPagesCount != pagesCount) {
                        docPropertiesWithPageCount.FirstOrDefault().Value = pagesCount;
                        // Same InitProps-then-SaveChanges sequence as SaveNewProperty.
                        document.InitProps();
                        document.SaveChanges(SemanticActionKinds.AllProperties);
                    }
                }
                catch (Exception) {
                }
            }
        }

        /// <summary>
        /// Adds a property with the given id, confidence and weight; the only caller passes 1 for
        /// both.
        /// </summary>
        private void SaveNewProperty(IEntity document, int pagesCount, string propertyId, double confidence, double weight) {
            var prop = new Property();

            prop.Id = propertyId;
            prop.Confidence = confidence;
            prop.Value = pagesCount;
            prop.Weight = weight;

            document.Properties.Add(prop);
            document.InitProps();
            document.SaveChanges(SemanticActionKinds.AllProperties);
        }

        /// <summary>
        /// For each author name: a single match in exactly one group is linked unless a constant
        /// link from the current user already exists; no match creates a new person and links it;
        /// any other result, such as one user-added plus one app-based match, leaves that name
        /// unlinked.
        /// </summary>
        private void ExtractAndSavePeopleReferences(object authorValues, IEntity entity) {

            var arrayOfValues = authorValues as string[];
            if (arrayOfValues != null) {
                var listOfValues = arrayOfValues.ToList();
                foreach (var author in listOfValues) {

                    List<IEntity> foundUserAddedPeople = new List<IEntity>();
                    List<IEntity> foundAppBasedPeople = new List<IEntity>();

                    if (PersonExtractor.TryResolvePersonName(author, out foundUserAddedPeople, out foundAppBasedPeople)) {

                        if ((foundUserAddedPeople.Count == 1 && foundAppBasedPeople.Count == 0)
                            ||
                            (foundAppBasedPeople.Count == 1 && foundUserAddedPeople.Count == 0)) {

                            // Merging lets FirstOrDefault pick the single match from whichever
                            // list held it.
                            foundUserAddedPeople.AddRange(foundAppBasedPeople);

                            var foundPerson = foundUserAddedPeople.FirstOrDefault();

                            // Check if a const/final-state relationship already exists between this person and document. 
                            if (semanticPipelineProcessor.SIM.ContainsLinkToEntity(entity, "IsAuthoredBy", foundPerson,
                                semanticPipelineProcessor.SIM.GetCurrentUserEntity().Id, EntityFragmentState.Const)) {
                                // yes, this relationship already exists, no need to do anything else
                            }
                            else {
                                // new document relationship. let's create it.
                                LinkDocumentToAuthor(entity, foundPerson);
                            }
                        }
                    }
                    else {
                        // we haven't found this person, create a new one under the same model as parent document
                        
                        var personEntity = semanticPipelineProcessor.SIM.CreateEntity(entity.ModelContext);
                        // The new person is created in the document's own model context and titled
                        // with the author string exactly as read.
                        personEntity.Kind = "DalviRia.Kinds.People.Person";
                        personEntity.Title = author;
                        personEntity.Unpin();
                        
                        LinkDocumentToAuthor(entity, personEntity);
                    }
                }
            }

        }

        /// <summary>
        /// Adds the relationship in the document's model on behalf of the current user with
        /// confidence 0.9, then saves the author entity's relationships; the document entity is not
        /// saved here.
        /// </summary>
        private void LinkDocumentToAuthor(IEntity document, IEntity author) {

            document.ModelContext.AddRelatedEntity(
                                document, author, "IsAuthoredBy",
                                semanticPipelineProcessor.SIM.GetCurrentUserEntity().Id, true, true, 0.9);

            author.InitProps();
            author.SaveChanges(SemanticActionKinds.AllRelationships);
        }

        public bool OnDisconnection(DisconnectMode mode)
        {
            Shutdown();
            return true;
        }

        public void Shutdown()
        {
        }

        #endregion IPlugin
    }
}
