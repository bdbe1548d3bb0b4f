/*
 * Describes an index field that carries several string values, tagged as ListFieldProperty,
 * together with a RemoveExistingValues flag stored as given.
 */
using Lucene.Net.Documents;
using System.Collections.Generic;

namespace ZALVIRIO.Semantic.Text.Indexing
{
    public class ListValueField : IndexingField
    {
        public List<string> ListValue { get; internal set; }
        public bool RemoveExistingValues { get; internal set; }

        public ListValueField(string fieldName, List<string> fieldValue, bool removeExistingValues, Field.Index index) : base(fieldName, IndexingFieldKind.ListFieldProperty, index)
        {
            ListValue = fieldValue;
            RemoveExistingValues = removeExistingValues;
        }
    }
}
