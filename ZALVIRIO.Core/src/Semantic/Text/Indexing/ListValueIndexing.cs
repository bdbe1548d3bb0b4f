using System;
using System.Linq;
using Lucene.Net.Documents;
using Lucene.Net.Index;

namespace ZALVIRIO.Semantic.Text.Indexing
{
    public partial class AtomicIndexingJob
    {
        /// <summary>
        /// Adds each value of the list field to the entity's document, after dropping the values it had when
        /// the field says so. Any exception is logged and returned as false.
        /// </summary>
        private bool TryAddOrUpdateListValueField(Document existingDocument, ListValueField listValueField)
        {
            try
            {
                if (existingDocument == null || listValueField == null || string.IsNullOrEmpty(listValueField.FieldName) || listValueField.ListValue == null)
                    return false;
                var term = new Term("EntityIdPlusModelId", Entity.Id + @"+" + Entity.ModelContext.Id);
                if (listValueField.RemoveExistingValues)
                    existingDocument.RemoveFields(listValueField.FieldName);
                var known = existingDocument.GetValues(listValueField.FieldName);
                foreach (var value in listValueField.ListValue.Where(v => !string.IsNullOrEmpty(v) && !known.Contains(v)).Distinct())
                    existingDocument.Add(new Field(listValueField.FieldName, value, Field.Store.YES, listValueField.Index));
                IndexWriter.UpdateDocument(term, existingDocument);
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception("Job for entity: " + Entity.Id + ", \"" + Entity.Title + "\"", ex);
                return false;
            }
        }
    }
}
