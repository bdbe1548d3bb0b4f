/*
 * Describes an index field holding one string value, tagged as SingleValueFieldProperty.
 */
using Lucene.Net.Documents;

namespace ZALVIRIO.Semantic.Text.Indexing
{
    public class SingleValueField : IndexingField
    {
        public string FieldValue { get; internal set; }

        public SingleValueField(string fieldName, string fieldValue, Field.Index index) : base(fieldName, IndexingFieldKind.SingleValueFieldProperty, index)
        {
            FieldValue = fieldValue;
        }

        /// <summary>
        /// True only when both the field name and the value are non-null and non-empty; e.g. name
        /// "Title" with value "" gives false.
        /// </summary>
        public bool IsNotNullOrEmpty
        {
            get
            {
                if(!string.IsNullOrEmpty(FieldName) && !string.IsNullOrEmpty(FieldValue))
                    return true;

                return false;
            }
        }
    }
}
