/*
 * Holds a display title together with the ontology Kind it targets.
 */
using ZALVIRIO.Semantic.Ontology;

namespace ZALVIRIO.Apps.OntologyApp.Schemas
{
	public class KindEntity
	{
		public string Title { get; set; }

		public Kind TargetKind {get;set;}
	}
}
