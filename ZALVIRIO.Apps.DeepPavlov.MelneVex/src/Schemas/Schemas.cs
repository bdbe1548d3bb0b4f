using System.Collections.Generic;

namespace ZALVIRIO.Apps.DeepPavlov.Schemas
{
    // The shapes of the DeepPavlov service's answers, as RestSharp reads them (public properties, names as sent).

    public class EnrichResult
    {
        public List<Annotation> annotations { get; set; }
    }

    public class FindEntitiesResult
    {
        public List<Entity> entities { get; set; }
    }

    /// <summary>An entity the service found in a text, with the entities it found beside it (extras).</summary>
    public class Annotation : Extra
    {
        public List<Extra> extras { get; set; }
    }

    /// <summary>An entity the service found; its id is "Q" and a number.</summary>
    public class Extra
    {
        public string id { get; set; }
        public string title { get; set; }
        public double confidence { get; set; }
        public List<string> types { get; set; }
        public string @abstract { get; set; }
        public Image image { get; set; }
        public Lod lod { get; set; }
    }

    public class Entity : Extra
    {
    }

    public class Image
    {
        public string thumbnail { get; set; }
    }

    /// <summary>Linked open data: where the entity is described.</summary>
    public class Lod
    {
        public string dbpedia { get; set; }
        public string wikipedia { get; set; }
    }

    /// <summary>An extracted entity as the app shows and stores it, with the kind its types give.</summary>
    public class DPELEntity
    {
        public DPELEntity(List<string> types, string id)
        {
            ZetaKind = ZALVIRIO.Constants.ExtractedEntityKinds.FromTypes(types);
            SourceId = id;
        }

        public string ZetaKind { get; }
        /// <summary>The id as the service gave it.</summary>
        public string SourceId { get; }
        public string Title { get; set; }
        public int Id { get; set; }
        public double Confidence { get; set; }
        public string Description { get; set; }
        public List<string> ImageUrls { get; } = new List<string>();
        public List<string> RelatedResourcesUrls { get; } = new List<string>();
        public Lod Lod { get; set; }
    }
}
