using System;
using ZALVIRIO.Apps.DeepPavlov.Schemas;
using ZALVIRIO.Core;
using ZALVIRIO.Core.Apps;

namespace ZALVIRIO.Apps.DeepPavlov.Store
{
    /// <summary>The DeepPavlov app's space, where each entity it extracts is kept once (Uri "deeppavlov:&lt;id&gt;").</summary>
    public class LocalDeepPavlovEntityStore : AppSpaceEntityStore
    {
        public LocalDeepPavlovEntityStore(DeepPavlovEntityExtractionMelneVex app, ISystemInformationModel sim) : base(app, sim)
        {
        }

        public Tuple<bool, IEntity> GetOrCreate(DPELEntity entity)
            => GetOrCreate("deeppavlov:" + entity.SourceId, entity.ZetaKind, entity.Title, entity.Description, entity.RelatedResourcesUrls);
    }
}
