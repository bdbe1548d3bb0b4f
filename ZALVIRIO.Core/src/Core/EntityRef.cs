using System;
using ZALVIRIO.Core;
using ZALVIRIO.Semantic.Core;

namespace ZALVIRIO.Semantic
{
    /// <summary>A reference to an entity of a model, with the relation it stands in and how sure that relation is.</summary>
    public class EntityRef : Timelined
    {
        public string EntityId { get; set; }
        public string ModelId { get; set; }
        public string Relation { get; set; }
        public RelationDirection Direction { get; set; }
        public double Confidence { get; set; }
        public EntityFragmentState State { get; set; }
        /// <summary>The id of the agent (a user or a processor) that made the reference.</summary>
        public string AgentIdChanger { get; set; }

        public bool IsLive()
        {
            var now = DateTime.UtcNow;
            return TLBirth <= now && now < TLDeath;
        }
    }

    public static class EntityRefExtensions
    {
        public static bool IsEmpty(this EntityRef entityRef)
            => entityRef == null || string.IsNullOrEmpty(entityRef.EntityId) || entityRef.EntityId == Guid.Empty.ToString();

        /// <summary>The entity id as a short folder-safe name: the GUID's digits alone.</summary>
        public static string IdToShortString(this EntityRef entityRef)
            => Guid.TryParse(entityRef?.EntityId, out var id) ? id.ToString("N") : entityRef?.EntityId ?? string.Empty;
    }
}

namespace ZALVIRIO
{
    using ZALVIRIO.Semantic;

    public static class EntityExtensions
    {
        /// <summary>A reference to the entity in its model, as the entity itself ("SameEntity"): the relation its proxy in another space keeps to it.</summary>
        public static EntityRef ToEntityRef(this IEntity entity)
            => new EntityRef { EntityId = entity.Id, ModelId = entity.ModelContext?.Id, Relation = "SameEntity", Confidence = 1.0, State = EntityFragmentState.Connected };
    }
}
