using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using SAL.Flatbed;
using ZALVIRIO.Plugins;
using ZALVIRIO.Semantic.Core;

namespace ZALVIRIO.Core.Apps
{
    /// <summary>
    /// An app's own space (an app space whose entity's Uri is the app's id), where the entities the app extracts
    /// are kept, one per extracted entity, found again by its Uri.
    /// </summary>
    public class AppSpaceEntityStore
    {
        public AppSpaceEntityStore(ICallavioApp app, ISystemInformationModel sim)
        {
            SIM = sim;
            AppSpace = sim.Models.FirstOrDefault(m => m.ModelKind == ModelKind.ZSpace && m.SpaceEntity?.Uri == app.Id.ToString());
            if (AppSpace == null && sim is SystemInformationModel concreteSim && sim.RootModel != null)
            {
                var spaceEntity = concreteSim.CreateSpaceEntity(app.Title, app.Id.ToString(), ModelKind.ZSpace, app.Id.ToString());
                sim.RootModel.Add(spaceEntity);
                AppSpace = concreteSim.CreateAndLoadNewModel(spaceEntity);
            }
        }

        public ISystemInformationModel SIM { get; }
        public IModel AppSpace { get; }

        /// <summary>The app space's live entity with that Uri, made when there is none yet; true when it was made.</summary>
        public Tuple<bool, IEntity> GetOrCreate(string uri, string kind, string title, string description, IEnumerable<string> relatedResourcesUrls)
        {
            var known = AppSpace.Entities.FirstOrDefault(e => e.IsLive && e.Uri == uri);
            if (known != null)
                return new Tuple<bool, IEntity>(false, known);
            var entity = SIM.CreateEntity(AppSpace);
            entity.Kind = kind;
            entity.Uri = uri;
            entity.Title = title;
            entity.UIdOwner = CurrentModelContext.UID;
            entity.InitProps();
            entity.Props.Description = description;
            if (relatedResourcesUrls?.Any() == true)
                entity.Props.RelatedResourcesUrls = string.Join(" ", relatedResourcesUrls);
            Platform.InvokeInUI(() => AppSpace.Add(entity));
            return new Tuple<bool, IEntity>(true, entity);
        }
    }

    /// <summary>
    /// An app's entity extraction processor: while it runs, each classified entity with a file is sent to the app's
    /// service, and what it finds is kept in the app's space and linked to the entity ("Mentions").
    /// </summary>
    public abstract class AppEntityExtractionProcessor<TExtracted> : ICallavioProcessor
    {
        private const string SubscribedTopic = "/Classifications/Kinds/";
        private ISemanticPipelineProcessor _pipeline;

        public IHost Host { get; set; }
        public ICallavioHost CallavioHost { get; set; }
        public abstract string Name { get; set; }
        public string Status { get; private set; } = "Stopped";

        /// <summary>Whether the app's settings ask for extraction as entities come in.</summary>
        protected abstract bool IsAutomaticExtractionEnabled { get; }

        /// <summary>What the app's service finds in the entity, as far as the app's settings want it.</summary>
        protected abstract Task<List<TExtracted>> ExtractAsync(IEntity entity);

        protected abstract Tuple<bool, IEntity> GetOrCreate(TExtracted extracted);
        protected abstract string TitleOf(TExtracted extracted);
        protected abstract double ConfidenceOf(TExtracted extracted);

        /// <summary>Registers with the pipeline and subscribes to classified entities; starts when the app's settings ask for it.</summary>
        public void Initialize(ISemanticPipelineProcessor processor)
        {
            _pipeline = processor;
            if (!processor.Processors.ContainsKey(Name))
                processor.RegisterProcessor(this);
            processor.Subscribe(OnEntityKindIdentified, SubscribedTopic, Name);
            if (IsAutomaticExtractionEnabled)
                Start();
        }

        public void Start() => Status = "Running";
        public void Stop() => Status = "Stopped";
        public void Shutdown() => Stop();

        private async void OnEntityKindIdentified(IEntity entity)
        {
            if (Status != "Running" || !entity.IsLive || string.IsNullOrEmpty(entity.FullPath))
                return;
            try
            {
                var found = await ExtractAsync(entity);
                if (found == null)
                {
                    _pipeline.ReportFailedProcessing(entity, SubscribedTopic);
                    return;
                }
                await Save(entity, found, CurrentModelContext.UID?.EntityId, isPredicted: true);
                _pipeline.ReportSuccessfulProcessing(entity, SubscribedTopic);
            }
            catch (Exception exc)
            {
                Log.Exception(Name + " failed for \"" + entity.Title + "\"", exc);
                _pipeline.ReportFailedProcessing(entity, SubscribedTopic);
            }
        }

        /// <summary>
        /// The app space's entity for what was extracted (made if need be), linked to the source entity when there is
        /// one: a predicted link when the processor made it, a connected one when the user did.
        /// </summary>
        protected Task<Tuple<bool, IEntity>> GetOrCreateLinked(IEntity source, string agentId, TExtracted extracted, bool isPredicted = false)
        {
            var result = GetOrCreate(extracted);
            if (source != null && source.AddRelatedEntity(result.Item2, "Mentions", agentId, isDirected: true, isPredicted, ConfidenceOf(extracted)))
                Platform.InvokeInUI(() => source.SaveChanges(SemanticActionKinds.UpdateRelationships));
            return Task.FromResult(result);
        }

        /// <summary>Keeps each extracted entity once (by title, whatever the case) and links it to the source entity.</summary>
        protected async Task<bool> Save(IEntity source, List<TExtracted> extractedEntities, string ownerEntityId, bool isPredicted)
        {
            if (source == null || extractedEntities == null)
                return false;
            foreach (var extracted in extractedEntities.Where(e => TitleOf(e) != null).GroupBy(e => TitleOf(e).ToLowerInvariant()).Select(g => g.First()))
                await GetOrCreateLinked(source, ownerEntityId, extracted, isPredicted);
            return true;
        }
    }
}

namespace ZALVIRIO.Constants
{
    public static class ExtractedEntityKinds
    {
        /// <summary>
        /// The kind of an entity an app's service found, by the types it gives (DBpedia classes or named-entity tags):
        /// people, organisations, places, else a concept; "owl:Thing" when it gives no type.
        /// </summary>
        public static string FromTypes(IList<string> types)
        {
            if (types == null || types.Count == 0)
                return "owl:Thing";
            bool Any(params string[] names) => types.Any(t => names.Any(n => t.EndsWith("/" + n) || t == n));
            if (Any("Person", "PER"))
                return "DalviRia.Kinds.People.Person";
            if (Any("Organisation", "Organization", "Company", "ORG"))
                return "DalviRia.Kinds.Organization";
            if (Any("Place", "Location", "LOC", "GPE"))
                return "DalviRia.Kinds.Locations.Place";
            return "DalviRia.Kinds.Concept";
        }
    }
}
