using System;
using ZALVIRIO.Apps.Dandelion.Schemas;
using ZALVIRIO.Core;
using ZALVIRIO.Core.Apps;

namespace ZALVIRIO.Apps.Dandelion.Store
{
    /// <summary>The Dandelion app's space, where each Dandelion entity it extracts is kept once (Uri "dandelion:&lt;id&gt;").</summary>
    public class LocalDandelionEntityStore : AppSpaceEntityStore
    {
        public LocalDandelionEntityStore(EntityAnalysisMelneVex app, ISystemInformationModel sim) : base(app, sim)
        {
        }

        public Tuple<bool, IEntity> GetOrCreate(DandelionEntity entity)
            => GetOrCreate("dandelion:" + entity.Id, entity.ZetaKind, entity.Title, entity.Description, entity.RelatedResourcesUrls);
    }
}
