/*
 * Base for the fields handed to indexing jobs, carrying a Lucene field name, a field kind and a
 * Lucene index mode, all set at construction.
 */
using Lucene.Net.Documents;

namespace ZALVIRIO.Semantic.Text.Indexing
{
    public abstract class IndexingField
    {
        public string FieldName { get; internal set; }
     
        public IndexingFieldKind FieldKind { get; internal set; }

        /// <summary>
        /// The mode decides analysis: ANALYZED for Kind, NOT_ANALYZED for the exact-match
        /// ClusterId.
        /// </summary>
        public Field.Index Index 
        { 
            get; 
            internal set;
        } 

        public IndexingField(string fieldName, 
            IndexingFieldKind fieldKind,
            Field.Index index)
        {
            FieldName = fieldName;

            FieldKind = fieldKind;

            Index = index;
        }
    }
}
