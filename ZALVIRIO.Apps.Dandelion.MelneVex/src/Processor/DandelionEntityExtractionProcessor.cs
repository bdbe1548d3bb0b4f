/*
 * Supplies the Dandelion side of the base extraction processor. ExtractAsync gets the document's
 * full text through the app pane and sends it to the app's enrich call. It turns each annotation
 * into a DandelionEntity and keeps those whose kind is switched on and whose confidence reaches
 * the app's threshold. The overridden hooks hand store lookups, titles and confidences to the base
 * class, and the two public methods pass straight through to its linking and saving.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ZALVIRIO.Apps.Dandelion.Schemas;
using ZALVIRIO.Core;
using ZALVIRIO.Core.Apps;

namespace ZALVIRIO.Apps.Dandelion.Processor
{
    /// <summary>Extracts with Dandelion the people, organisations and places a classified document mentions, as the app's settings ask.</summary>
    public class DandelionEntityExtractionProcessor : AppEntityExtractionProcessor<DandelionEntity>
    {
        private static EntityAnalysisMelneVex App => EntityAnalysisMelneVex.Instance;

        public override string Name { get; set; } = "Dandelion Entity Extraction Processor";

        /// <summary>
        /// Returns the stored value only when it is a bool; a missing key or any other type gives
        /// whenUnset, so a stored string "true" counts as unset.
        /// </summary>
        private static bool Setting(string key, bool whenUnset)
            => App.GetCurrentAppSettings().Settings.TryGetValue(key, out var value) && value is bool on ? on : whenUnset;

        protected override bool IsAutomaticExtractionEnabled => Setting(DandelionConstants.Settings.EnableAutomaticEntityExtraction, false);

        protected override async Task<List<DandelionEntity>> ExtractAsync(IEntity entity)
        {
            var text = await AppPane.TryExtractFullText(App, entity);
            // Null, not an empty list, when there is no text or the enrich call fails; a reply
            // with no annotations gives an empty list.
            if (!text.Item2)
                return null;
            var enriched = await App.TryEnrich(entity, text.Item1.FullText, true);
            if (enriched.StatusCode != ApiCallStatusCodes.OK)
                return null;
            var found = new List<DandelionEntity>();
            foreach (var annotation in enriched.Result.annotations ?? new List<Annotation>())
            {
                // Annotations are converted one after another, each awaited before the next
                // starts.
                var extracted = await App.TryGetDandelionEntity(annotation);
                bool wanted = extracted.ZetaKind switch
                {
                    "DalviRia.Kinds.People.Person" => Setting(DandelionConstants.Settings.ExtractPeople, true),
                    "DalviRia.Kinds.Organization" => Setting(DandelionConstants.Settings.ExtractOrgs, true),
                    "DalviRia.Kinds.Locations.Place" => Setting(DandelionConstants.Settings.ExtractPlaces, true),
                    _ => false
                };
                // The threshold is inclusive: with ExtractionConfidence 0.6, an entity at 0.6 is
                // kept and one at 0.59 is dropped.
                if (wanted && extracted.Confidence >= App.ExtractionConfidence)
                    found.Add(extracted);
            }
            return found;
        }

        protected override Tuple<bool, IEntity> GetOrCreate(DandelionEntity extracted) => App.Store.GetOrCreate(extracted);
        protected override string TitleOf(DandelionEntity extracted) => extracted.Title;
        protected override double ConfidenceOf(DandelionEntity extracted) => extracted.Confidence;

        public Task<Tuple<bool, IEntity>> GetOrCreateEntityFromDandelionEntity(IEntity source, string appId, DandelionEntity dandelionEntity)
            => GetOrCreateLinked(source, appId, dandelionEntity);

        /// <summary>
        /// Always passes isPredicted false.
        /// </summary>
        public Task<bool> SaveExtractedEntities(IEntity source, List<DandelionEntity> extractedEntities, string ownerEntityId)
            => Save(source, extractedEntities, ownerEntityId, isPredicted: false);
    }
}
