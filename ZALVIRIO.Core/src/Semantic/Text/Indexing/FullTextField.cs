/*
 * Holds an entity's extracted text for indexing and passes the field name "FullText", the FullText
 * kind and Lucene's analyzed index mode to its base.
 */
using ZALVIRIO.Core;
namespace ZALVIRIO.Semantic.Text.Indexing
{
    public class FullTextField : IndexingField
    {
        public string FullText { get; internal set; }

        public FullTextField(string fullText) : base("FullText",
            IndexingFieldKind.FullText, Lucene.Net.Documents.Field.Index.ANALYZED)
        {
            FullText = fullText;
            FieldKind = IndexingFieldKind.FullText;
        }
    }
}
