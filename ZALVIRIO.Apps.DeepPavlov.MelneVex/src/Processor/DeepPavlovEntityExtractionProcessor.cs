/*
 * Supplies the DeepPavlov side of the base extraction processor. ExtractAsync reads the document's
 * full text through the app pane, has the app enrich it and converts each annotation to a
 * DPELEntity. It keeps those of a switched-on kind whose confidence reaches the app's threshold.
 * Store lookup, title and confidence go to the base class through the overrides. The public
 * methods forward to its linking and saving, with the caller choosing whether saved links are
 * predicted.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ZALVIRIO.Apps.DeepPavlov.Schemas;
using ZALVIRIO.Core;
using ZALVIRIO.Core.Apps;

namespace ZALVIRIO.Apps.DeepPavlov.Processor
{
    /// <summary>Extracts with DeepPavlov the people, organisations and places a classified document mentions, as the app's settings ask.</summary>
    public class DeepPavlovEntityExtractionProcessor : AppEntityExtractionProcessor<DPELEntity>
    {
        private static DeepPavlovEntityExtractionMelneVex App => DeepPavlovEntityExtractionMelneVex.Instance;

        public override string Name { get; set; } = "DeepPavlov Entity Extraction Processor";

        /// <summary>
        /// Only a bool stored under the key counts; anything else, or no entry, falls back to
        /// whenUnset.
        /// </summary>
        private static bool Setting(string key, bool whenUnset)
            => App.GetCurrentAppSettings().Settings.TryGetValue(key, out var value) && value is bool on ? on : whenUnset;

        /// <summary>
        /// Automatic extraction stays off until the setting is stored as true.
        /// </summary>
        protected override bool IsAutomaticExtractionEnabled => Setting(DeepPavlovConstants.Settings.EnableAutomaticEntityExtraction, false);

        protected override async Task<List<DPELEntity>> ExtractAsync(IEntity entity)
        {
            var text = await AppPane.TryExtractFullText(App, entity);
            if (!text.Item2)
                return null;
            var enriched = await App.TryEnrich(entity, text.Item1.FullText, true);
            // Returns null for a failed text read or enrich call, which callers can tell apart
            // from an empty result.
            if (enriched.StatusCode != ApiCallStatusCodes.OK)
                return null;
            var found = new List<DPELEntity>();
            foreach (var annotation in enriched.Result.annotations ?? new List<Annotation>())
            {
                var extracted = await App.TryGetDeepPavlovEntity(annotation);
                bool wanted = extracted.ZetaKind switch
                {
                    "DalviRia.Kinds.People.Person" => Setting(DeepPavlovConstants.Settings.ExtractPeople, true),
                    "DalviRia.Kinds.Organization" => Setting(DeepPavlovConstants.Settings.ExtractOrgs, true),
                    "DalviRia.Kinds.Locations.Place" => Setting(DeepPavlovConstants.Settings.ExtractPlaces, true),
                    "DalviRia.Kinds.Concept" => Setting(DeepPavlovConstants.Settings.ExtractProducts, false),
                    _ => false
                };
                // Inclusive threshold: at 0.5, an entity of confidence 0.5 passes.
                if (wanted && extracted.Confidence >= App.ExtractionConfidence)
                    found.Add(extracted);
            }
            return found;
        }

        protected override Tuple<bool, IEntity> GetOrCreate(DPELEntity extracted) => App.Store.GetOrCreate(extracted);
        protected override string TitleOf(DPELEntity extracted) => extracted.Title;
        protected override double ConfidenceOf(DPELEntity extracted) => extracted.Confidence;

        public Task<Tuple<bool, IEntity>> GetOrCreateEntityFromDeepPavlovEntity(IEntity source, string appId, DPELEntity entity)
            => GetOrCreateLinked(source, appId, entity);

        /// <summary>Keeps each extracted entity once and links it to the source, as a predicted link or (as the pane saves) a connected one.</summary>
        public Task<bool> SaveExtractedEntities(IEntity source, List<DPELEntity> extractedEntities, string ownerEntityId, bool isPredicted)
            => Save(source, extractedEntities, ownerEntityId, isPredicted);
    }
}
