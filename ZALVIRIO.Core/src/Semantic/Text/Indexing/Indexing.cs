/*
 * Runs Lucene index jobs for one entity, each finding the entity's document by an
 * "EntityIdPlusModelId" term that joins the entity Id and a model id with "+". AtomicIndexingJob
 * does one operation per run: an initial add, a partial update of one field, or a removal.
 * ComplexIndexingJob deletes the entity's whole document and writes it again in one run. In both,
 * Start does the index writes and records an IndexingResult. Stop reads that state to report to
 * the model's SemanticPipelineProcessor, store a file checksum and save the entity, then raises
 * FTIndexingJobDone, so Start has to run before Stop.
 */
using Lucene.Net.Documents;
using Lucene.Net.Index;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ZALVIRIO.Configuration.Settings;
using ZALVIRIO.Core;
using ZALVIRIO.Semantic.Core;
namespace ZALVIRIO.Semantic.Text.Indexing
{
    public partial class AtomicIndexingJob : IndexingJob
    {
        /// <summary>
        /// Backing store for FieldToIndex; a null value makes a PartialIndexing job fail without
        /// touching the index.
        /// </summary>
        private IndexingField fieldToIndex;
        /// <summary>
        /// Raised by Stop for every job, and also by Start when an initial add fails, before Stop
        /// runs.
        /// </summary>
        public event FTIndexingJobDoneEventHandler FTIndexingJobDone;

        public IndexingField FieldToIndex
        {
            get => fieldToIndex;
            set => fieldToIndex = value;
        }
        /// <summary>
        /// Selects the branch Start takes; a value not handled there ends the job with
        /// IndexingKindNotSpecified.
        /// </summary>
        public IndexingOperationKind OperationKind { get; set; }

        /// <summary>
        /// Outcome written by Start and read by Stop to choose between success and failure
        /// reporting; it keeps its default until Start assigns it.
        /// </summary>
        public IndexingResult IndexingResult { get; set; }

        /// <summary>
        /// Kind of work the job finished, set by Start on most paths, and Stop switches on it to
        /// pick the extra reporting and saving. The unsupported-field, entity-not-indexed,
        /// unknown-operation and generic-failure paths leave it holding whatever it held before.
        /// </summary>
        public IndexingFieldKind FieldKind { get; set; }

        /// <summary>
        /// FieldKind is not set here; it keeps its default or a caller-assigned value until Start
        /// overwrites it.
        /// </summary>
        public AtomicIndexingJob(IEntity entity,
            IndexingField fieldToIndex,
            IndexingOperationKind operationKind)
        {
            Entity = entity;
            FieldToIndex = fieldToIndex;
            OperationKind = operationKind;
        }

        public override void Start()
        {
            Log.Info($"Job started");
            // Every operation below dereferences Entity and its ModelContext, so if either is
            // missing the job ends as Failed before any index write.
            if (Entity != null && Entity.ModelContext != null)
            {
                var indexingStart = DateTime.Now;
                Log.Message(Log.Level.Performance, "Job \"" + 
                    this.OperationKind + "\" for entity: " + Entity.Id + ", \"" +
                    Entity.Title + "\" from \"" + Entity.ModelContext.Title + "\": started");

                // FieldKind is read here before Start assigns it, so the message appears only when
                // FieldKind already holds FullText on entry.
                if (FieldKind == IndexingFieldKind.FullText)
                {
                    Log.Info("Full-text indexing was requested.");
                }

                switch(OperationKind)
                {
                    case IndexingOperationKind.InitialIndexing:
                        Document existingDocumentI;
                        bool isNotAFreshEntity;
                        // A document that already exists means the entity was indexed before. A
                        // second initial add is refused as Failed instead of adding another
                        // document under the same key.
                        isNotAFreshEntity = TryGetDocumentForEntity(out existingDocumentI);
                        if (isNotAFreshEntity)
                        {
                            FieldKind = IndexingFieldKind.InitialIndexing;
                            IndexingResult = IndexingResult.Failed; // Unexpected
                            IsEnded = true;
                        }
                        else
                        {
                            // A failed add raises FTIndexingJobDone straight away with FieldKind
                            // InitialIndexing. FieldKind and IndexingResult are also set on this
                            // path, so Stop reports the failure.
                            if (TryAddEntityToIndex(Entity))
                            {
                                FieldKind = IndexingFieldKind.InitialIndexing;
                                IndexingResult = IndexingResult.Succeed;
                                IsEnded = true;
                            }
                            else
                            {
                                // These args carry FieldKind InitialIndexing, which the args
                                // raised later by Stop do not.
                                var eventArgs = new FTIndexingJobEventArgs();
                                eventArgs.Entity = Entity;
                                eventArgs.FieldKind = IndexingFieldKind.InitialIndexing;
                                eventArgs.Result = IndexingResult.Failed;
                                FieldKind = IndexingFieldKind.InitialIndexing;
                                IndexingResult = IndexingResult.Failed;
                                if (FTIndexingJobDone != null)
                                    FTIndexingJobDone(this, eventArgs);
                                IsEnded = true;
                            }
                        }
                        break;
                    case IndexingOperationKind.PartialIndexing:
                        // With no field there is nothing to write. The job is marked as a failed
                        // SingleValueFieldProperty, which makes Stop log a mismatch error because
                        // FieldToIndex is null.
                        if (FieldToIndex != null)
                        {
                            Document existingDocumentP = null;
                            // A document with Entity's <entityID, modelID> exist in the index.
                            // If that is the case, then we can simply arbitrary entity attributes into it.
                            // Otherwise, this entity is either bogus or non-existent in the index.
                            if (TryGetDocumentForEntity(out existingDocumentP))
                            {
                                // Dispatches on the field's own kind, not the job's FieldKind.
                                // Each branch casts with as, so in the single-value and full-text
                                // branches a field whose class does not match its kind arrives as
                                // null and the update returns false.
                                switch (FieldToIndex.FieldKind)
                                {
                                    case IndexingFieldKind.SingleValueFieldProperty:
                                        var svField = FieldToIndex as SingleValueField;
                                        if (TryAddOrUpdateSingleValueField(existingDocumentP, svField))
                                        {
                                            FieldKind = IndexingFieldKind.SingleValueFieldProperty;
                                            IndexingResult = IndexingResult.Succeed;
                                            IsEnded = true;
                                        }
                                        else
                                        {
                                            FieldKind = IndexingFieldKind.SingleValueFieldProperty;
                                            IndexingResult = IndexingResult.Failed;
                                            IsEnded = true;
                                        }
                                        break;
                                    
                                    // This is the case of a ListFieldProperty, which is currently not supported.
                                    case IndexingFieldKind.ListFieldProperty:
                                        var lvField = FieldToIndex as ListValueField;
                                        if (TryAddOrUpdateListValueField(existingDocumentP,lvField))
                                        {
                                            FieldKind = IndexingFieldKind.ListFieldProperty;
                                            IndexingResult = IndexingResult.Succeed;
                                            IsEnded = true;
                                        }
                                        else
                                        {
                                            FieldKind = IndexingFieldKind.ListFieldProperty;
                                            IndexingResult = IndexingResult.Failed;
                                            IsEnded = true;
                                        }
                                        break;

                                    case IndexingFieldKind.FullText:
                                        var ftField = FieldToIndex as FullTextField;
                                        if (TryAddOrUpdateFullText(existingDocumentP, ftField))
                                        {
                                            FieldKind = IndexingFieldKind.FullText;
                                            IndexingResult = IndexingResult.Succeed;
                                            IsEnded = true;
                                        }
                                        else
                                        {
                                            FieldKind = IndexingFieldKind.FullText;
                                            IndexingResult = IndexingResult.Failed;
                                            IsEnded = true;
                                        }
                                        break;
                                    default:
                                        // FieldKind is not updated here, so Stop's kind-specific
                                        // branch acts on the value FieldKind held before Start.
                                        // Its final report is a failure, since the result is not
                                        // Succeed.
                                        IndexingResult = IndexingResult.FieldNotSupported;
                                        IsEnded = true;
                                        break;
                                }
                            }
                            else
                            {
                                // A partial update needs a document to merge into, so an entity
                                // without one is refused; an initial indexing run has to come
                                // first.
                                IndexingResult = IndexingResult.EntityNotIndexed;
                                Log.Error($"Job field: {FieldToIndex.FieldName}; Entity, \"" +
                                    Entity.Title + "\", not in index!");
                                IsEnded = true;
                            }
                        }
                        else
                        {
                            FieldKind = IndexingFieldKind.SingleValueFieldProperty;
                            IndexingResult = IndexingResult.Failed;
                            IsEnded = true;
                        }
                        break;

                    case IndexingOperationKind.Removal:
                        if (TryRemoveEntity(Entity))
                        {
                            FieldKind = IndexingFieldKind.EntityRemoval;
                            IndexingResult = IndexingResult.Succeed;
                            IsEnded = true;
                        }
                        else
                        {
                            FieldKind = IndexingFieldKind.EntityRemoval;
                            IndexingResult = IndexingResult.Failed;
                            IsEnded = true;
                        }
                        break;
                    default:
                        IndexingResult = IndexingResult.IndexingKindNotSpecified;
                        IsEnded = true;
                        break;
                }
            }
            else
            {
                IndexingResult = IndexingResult.Failed;
                // The null-conditional accesses keep this log line from throwing when Entity or
                // its ModelContext is the missing piece.
                Log.Info("Generic Failure for entity \"{0}\" from \"{1}\"", Entity?.Title, Entity?.ModelContext?.Title);
                IsEnded = true;
            }
        }

        /// <summary>
        /// Deletes every document holding the key Entity.Id + "+" + ModelContext.Id, but only after
        /// TryGetDocumentForEntity finds one. It returns true in both cases, so removing an entity
        /// that was never indexed still counts as success.
        /// </summary>
        private bool TryRemoveEntity(IEntity Entity)
        {
            Document existingDocumentR;
            bool isAFreshEntity;
            isAFreshEntity = TryGetDocumentForEntity(out existingDocumentR);
            if (isAFreshEntity)
            {
                var idString = Entity.Id + @"+" + Entity.ModelContext.Id;
                Term Term = new Term("EntityIdPlusModelId", idString);
                IndexWriter.DeleteDocuments(Term);
            }
            return true;
        }

        private bool TryAddEntityToIndex(IEntity Entity)
        {
            if (Entity != null && Entity.ModelContext != null &&
                !string.IsNullOrEmpty(Entity.Title))
            {
                // The model part of the key is the string form of Guid.Empty for a root context
                // and the space entity's Id otherwise. For example, entity "42" in a non-root
                // context whose space entity Id is "S7" gets the key "42+S7".
                var modelId = System.Guid.Empty.ToString();
                if(!Entity.ModelContext.IsRoot)
                    modelId = Entity.ModelContext.SpaceEntity.Id;

                var idString = Entity.Id + @"+" + modelId;
                Document Document = new Document();
                // The key is stored and NOT_ANALYZED so it stays one exact term that the delete
                // and update calls can match. Title is ANALYZED so its words can be searched.
                Document.Add(new Field("EntityIdPlusModelId", idString,
                    Field.Store.YES, Field.Index.NOT_ANALYZED));
                Document.Add(new Field("Title", Entity.Title,
                    Field.Store.YES, Field.Index.ANALYZED));
                IndexWriter.AddDocument(Document);
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Drains an enumerator into a new list, leaving the enumerator past its end. The update
        /// methods use it to take a snapshot of every field of a stored document before rebuilding
        /// it.
        /// </summary>
        public static List<T> ToList<T>(IEnumerator<T> e)
        {
            List<T> result = new List<T>();
            while (e.MoveNext())
            {
                result.Add(e.Current);
            }
            return result;
        }

        /// <summary>
        /// Sets or replaces the FullText and FullTextHash fields in the entity's existing document.
        /// The stored hash lets an unchanged text skip all index writes. A changed text forces a
        /// delete and a rebuild from the other fields, while a first full text is appended and
        /// written with UpdateDocument. It returns false only when the document or the field is
        /// null.
        /// </summary>
        private bool TryAddOrUpdateFullText(Document existingDocument, FullTextField fullTextField)
        {
            if (existingDocument != null && fullTextField != null)
            {
                var idString = Entity.Id + @"+" + Entity.ModelContext.Id;

                var Term = new Term("EntityIdPlusModelId", idString);
                var fullTextValue = fullTextField.FullText;
                // Add the field's value to the Document

                // We don't do a simple update here because we need 
                // to delete the existing FTI vector because we are
                // going to create a new one -- so we go the long way:
                // Remove the Document based on a given FieldValue.
                
                // Compute the hash of the new value of the fulltext field
                // and see if it differs from the hash of the stored old value.
                var hash = ComputeStringMD5Hash(fullTextField.FullText);
                // Whether a FullText field is present, not whether a hash is, decides between the
                // replace path and the first-time path.
                var fullText = existingDocument.GetField("FullText");
                if (fullText != null)
                {
                    var svField = new SingleValueField("FullTextHash", hash, Field.Index.NOT_ANALYZED);
                    var hashField = existingDocument.GetField("FullTextHash");
                    if (hashField != null)
                    {
                        // The update will lead to the same fulltext value 
                        // because the hash is the same
                        var existingFullTextHashValue = hashField.GetStringValue();
                        // Example: if the stored FullTextHash equals the hash of the new text, the
                        // method returns true without touching the index. An empty or missing
                        // stored hash never matches, so the document is rewritten.
                        if (!string.IsNullOrEmpty(existingFullTextHashValue))
                        {
                            if (existingFullTextHashValue == hash)
                                return true;
                        }
                    }

                    // Deleting by key before the rebuilt document is added leaves the entity with
                    // a single document. Without this delete the old document, with its old text,
                    // would stay in the index next to the new one.
                    IndexWriter.DeleteDocuments(Term);

                    // Every old FullText and FullTextHash field, repeats included, is dropped; all
                    // other fields of the fetched document are carried into the new one.
                    var allFields = ToList(existingDocument.GetEnumerator());
                    var fullTextFields = existingDocument.GetFields("FullText").ToList();
                    var fullTextHashFields = existingDocument.GetFields("FullTextHash").ToList();

                    var removeFields = new List<IIndexableField>();
                    removeFields.AddRange(fullTextFields);
                    removeFields.AddRange(fullTextHashFields);
                    var newFields = allFields.Except(removeFields).ToList();

                    Document newDocument = new Document();
                    foreach (var field in newFields)
                    {
                        newDocument.Add(field);
                    }
                    newDocument.Add(new Field("FullTextHash", hash, Field.Store.YES, Field.Index.NOT_ANALYZED));
                    // As in the first-time branch below, this field is added with a term
                    // vector.
                    newDocument.Add(new Field("FullText", fullTextValue, Field.Store.YES, Field.Index.ANALYZED, Field.TermVector.YES));
                    IndexWriter.AddDocument(newDocument);
                }
                else
                {
                    // First full text: the hash and text are appended to the fetched document, and
                    // UpdateDocument deletes whatever matches the key and adds this document in
                    // its place.
                    existingDocument.Add(new Field("FullTextHash", hash, Field.Store.YES, Field.Index.NOT_ANALYZED));
                    existingDocument.Add(new Field("FullText", fullTextValue, Field.Store.YES,
                        Field.Index.ANALYZED, Field.TermVector.YES));
                    IndexWriter.UpdateDocument(Term, existingDocument);
                }
                return true;
            }
            else return false;
        }

        /// <summary>
        /// Sets or replaces one named single-value field in the entity's existing document. It
        /// follows the same skip, rebuild or append pattern as the full-text update, but compares
        /// the stored value itself instead of a hash. It returns false for a null document or
        /// field, or when IsNotNullOrEmpty is false, and logs any exception and returns false.
        /// </summary>
        private bool TryAddOrUpdateSingleValueField(Document existingDocument, SingleValueField SFVField)
        {
            try
            {
                if (existingDocument != null && SFVField != null &&
                    SFVField.IsNotNullOrEmpty)
                {
                    var idString = Entity.Id + @"+" + Entity.ModelContext.Id;
                    var Term = new Term("EntityIdPlusModelId", idString);
                    // Add the field's value to the Document
                    var existingTitle = existingDocument.GetField(SFVField.FieldName);
                    if (existingTitle != null)
                    {
                        var existingFieldValue = existingTitle.GetStringValue();
                        if (!string.IsNullOrEmpty(existingFieldValue))
                        {
                            // Example: a stored Title "Report" and a new Title "Report" return
                            // true with no write, while a new value "Report v2" goes on to the
                            // rebuild below. An empty stored value is always replaced.
                            if (existingFieldValue == SFVField.FieldValue)
                                return true; // already existing, no new update
                        }
                        // Deleting by key before adding the rebuilt document keeps one document
                        // per entity.
                        IndexWriter.DeleteDocuments(Term);

                        var allFields = ToList(existingDocument.GetEnumerator());
                        // Every field with this name is removed, so repeated values collapse into
                        // the single new one; all other fields are carried over.
                        var testFields = existingDocument.GetFields(SFVField.FieldName).ToList();
                        var newFields = allFields.Except(testFields).ToList();

                        Document newDocument = new Document();
                        foreach (var field in newFields)
                        {
                            newDocument.Add(field);
                        }
                        newDocument.Add(new Field(SFVField.FieldName, SFVField.FieldValue, Field.Store.YES,
                            SFVField.Index));
                        IndexWriter.AddDocument(newDocument);
                    }
                    else
                    {
                        // Only a "Keyphrases" field added on this first-time path is stored with a
                        // term vector. Other names get none, and neither does any value written
                        // through the rebuild branch above.
                        if (SFVField.FieldName == "Keyphrases")
                        {
                            existingDocument.Add(new Field(SFVField.FieldName, SFVField.FieldValue, Field.Store.YES,
                                SFVField.Index, Field.TermVector.YES));
                        }
                        else
                        {
                            existingDocument.Add(new Field(SFVField.FieldName, SFVField.FieldValue, Field.Store.YES,
                                SFVField.Index));
                        }
                        IndexWriter.UpdateDocument(Term, existingDocument);
                    }
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                // The exception is logged with the entity's Id, Title and model title and turned
                // into a false result, which Start records as Failed.
                Log.Exception("Job for entity: " + this.Entity.Id + ", \"" + Entity.Title + "\" from \"" +
                    Entity.ModelContext.Title + "\"", ex);
                return false;
            }
        }
        /// <summary>
        /// Performs the extra work for the FieldKind that Start recorded, then reports the overall
        /// result under "/Properties/FullText/" and raises FTIndexingJobDone. It uses
        /// Entity.ModelContext directly, so it depends on Start having found both present.
        /// </summary>
        public override void Stop()
        {
            switch (FieldKind)
            {
                case IndexingFieldKind.SingleValueFieldProperty:
                    if (FieldToIndex == null)
                    {
                        Log.Error("FieldToIndex is null in the AtomicIndexingJob but it was set as SingleValueFieldProperty indexing job: a mismatch");
                    }
                    else
                    {
                        // We only check Kind and Title for now. This is probably a job 
                        // for adding a single value field
                        if (FieldToIndex.FieldName == "Kind")
                        {
                            // Semantic Pipeline Processor should know whether the event processing 
                            // succeeded or not.
                            if (IndexingResult == IndexingResult.Succeed)
                            {
                                // The path string tells the pipeline which step finished.
                                // Single-value fields other than "Kind" and "Title" get no
                                // step-specific report here, only the general one after the
                                // switch.
                                Entity.ModelContext.SIM.SemanticPipelineProcessor.ReportSuccessfulProcessing(Entity, "/Classifications/Kinds/");
                            }
                            else
                            {
                                Entity.ModelContext.SIM.SemanticPipelineProcessor.ReportFailedProcessing(Entity, "/Classifications/Kinds/");
                            }
                        }
                        else if (FieldToIndex.FieldName == "Title")
                        {
                            if (IndexingResult == IndexingResult.Succeed)
                            {
                                Entity.ModelContext.SIM.SemanticPipelineProcessor.ReportSuccessfulProcessing(Entity, "/Properties/Title/");
                            }
                            else
                            {
                                Entity.ModelContext.SIM.SemanticPipelineProcessor.ReportFailedProcessing(Entity, "/Properties/Title/");
                            }
                        }
                    }
                    break;
                case IndexingFieldKind.ListFieldProperty:
                    // Pass
                    break;
                // The checksum is stored only when IndexingResult is Succeed, so a failed index
                // leaves the file unmarked.
                case IndexingFieldKind.FullText:
                    // Update hash
                    IConfigurationSettings config = SystemInformationModel.Instance.ConfigurationSettings;
                    bool skipLargeFilesForIndexing = config.SkipLargeFilesForIndexing;
                    long largeFileSizeThreshold = config.LargeFileSizeThreshold;
                    // The checksum and the save both need indexing to have succeeded and the file
                    // to still exist at Entity.FullPath; otherwise neither happens.
                    if (IndexingResult == IndexingResult.Succeed && File.Exists(Entity.FullPath))
                    {
                        FileInfo fileInfo = new FileInfo(Entity.FullPath);
                        string computedSHAChecksum = string.Empty;
                        // The two settings are passed through to TryComputeSHAChecksum, whose
                        // tuple holds a success flag in Item1 and the checksum in Item2.
                        // Entity.Checksum changes only when Item1 is true.
                        var result = fileInfo.TryComputeSHAChecksum(skipLargeFilesForIndexing, largeFileSizeThreshold);
                        if (result.Item1)
                        {
                            computedSHAChecksum = result.Item2;
                            Entity.Checksum = computedSHAChecksum;
                        }
                        // The completed action is saved whenever indexing succeeded and the file
                        // exists, whether or not the checksum changed.
                        Entity.SaveChanges(SemanticActionKinds.TextExtractionPipelineCompleted);
                    }
                    break;
                case IndexingFieldKind.InitialIndexing:
                    break;

                case IndexingFieldKind.EntityRemoval:
                    break;
            }

            // This runs for every job whatever its FieldKind, so a Title, Kind, removal or
            // initial-indexing job is also reported under "/Properties/FullText/".
            if (IndexingResult == IndexingResult.Succeed)
            {
                Entity.ModelContext.SIM.SemanticPipelineProcessor.ReportSuccessfulProcessing(Entity, "/Properties/FullText/");
            }
            else
            {
                Entity.ModelContext.SIM.SemanticPipelineProcessor.ReportFailedProcessing(Entity, "/Properties/FullText/");
            }

            // These args carry only Entity and Result; FieldKind and OperationKind keep their
            // defaults.
            var eventArgs = new FTIndexingJobEventArgs();
            eventArgs.Entity = Entity;
            eventArgs.Result = IndexingResult;

            if (FTIndexingJobDone != null)
                FTIndexingJobDone(this, eventArgs);
        }
    }

    /// <summary>
    /// Replaces the entity's whole index document in one step. Start deletes any document under the
    /// key and writes a fresh one from Title and the listed fields, so fields of the old document
    /// that are not supplied again do not survive.
    /// </summary>
    public class ComplexIndexingJob : IndexingJob
    {
        public event FTIndexingJobDoneEventHandler FTIndexingJobDone;
        /// <summary>
        /// Fields to write; Start uses only the FullTextField and SingleValueField entries and
        /// skips other kinds.
        /// </summary>
        private List<IndexingField> fieldsToIndex;

        public List<IndexingField> FieldsToIndex
        {
            get => fieldsToIndex;
            set => fieldsToIndex = value;
        }

        public ComplexIndexingJob(IEntity entity, List<IndexingField> fieldsToIndex)
        {
            Entity = entity;
            FieldsToIndex = fieldsToIndex;
        }

        public override void Start()
        {
            // The key needs a non-empty ModelContext.Id, so a context without one fails the job
            // before any delete.
            if (Entity != null && Entity.ModelContext != null &&
                !string.IsNullOrEmpty(Entity.ModelContext.Id))
            {
                Log.Message(Log.Level.Performance, "Complex Job for entity: " + Entity.Id + ", \"" +
                     Entity.Title + "\" from \"" + Entity.ModelContext.Title + "\": started");

                // The key joins Entity.Id and ModelContext.Id, for example "42+M1". Deleting first
                // means an entity that was never indexed simply gets a new document, and one that
                // was indexed has its document replaced.
                var idString = Entity.Id + @"+" + Entity.ModelContext.Id;
                Term Term = new Term("EntityIdPlusModelId", idString);
                IndexWriter.DeleteDocuments(Term);

                // Index it again - update its fields

                Document Document = new Document();
                Document.Add(new Field("EntityIdPlusModelId", idString,
                    Field.Store.YES, Field.Index.NOT_ANALYZED));
                Document.Add(new Field("Title", Entity.Title,
                    Field.Store.YES, Field.Index.ANALYZED));

                // Only the first FullTextField is used and any further ones are ignored. Its hash
                // is stored next to it, as in the atomic update, so a later AtomicIndexingJob can
                // see that the text has not changed.
                var fullTextFieldQuery = from indexingField in FieldsToIndex.OfType<FullTextField>()
                                         select indexingField;
                var fullTextField = fullTextFieldQuery.FirstOrDefault();
                if (fullTextField != null)
                {
                    var hash = ComputeStringMD5Hash(fullTextField.FullText);
                    Document.Add(new Field("FullTextHash", hash, 
                        Field.Store.YES, Field.Index.NOT_ANALYZED));

                    Document.Add(new Field("FullText", fullTextField.FullText,
                    Field.Store.YES, Field.Index.ANALYZED, Field.TermVector.YES));
                }

                var singleValueFieldPropertiesQuery =
                    from indexingField in FieldsToIndex.OfType<SingleValueField>()
                    select indexingField;

                var singleValueFieldProperties = singleValueFieldPropertiesQuery.ToList();

                // Each SingleValueField is added as a stored field with its own index mode and no
                // term vector. Several entries with the same name all stay in the document.
                foreach (var sFVField in singleValueFieldProperties)
                {
                    if (sFVField != null)
                    {
                        Document.Add(new Field(sFVField.FieldName, sFVField.FieldValue,
                            Field.Store.YES, sFVField.Index));
                    }
                }

                // Add the document to the index
                IndexWriter.AddDocument(Document);
                Log.Info("Complex job is done for entity \"{0}\" from \"{1}\"", Entity.Title, Entity.ModelContext.Title);
                // Success is recorded once AddDocument returns; Start has no catch, so an
                // exception from the writer leaves Start without setting a result.
                IndexingResult = IndexingResult.Succeed;
                IsEnded = true;
            }
            else
            {
                IndexingResult = IndexingResult.Failed;
                IsEnded = true;
                // The null-conditional accesses keep this log line from throwing when Entity or
                // its ModelContext is the missing piece.
                Log.Message(Log.Level.Performance, "Complex Job for entity: " + Entity?.Id + ", \"" +
                    Entity?.Title + "\" from \"" + Entity?.ModelContext?.Title + "\": failed");
            }
        }

        /// <summary>
        /// Private here, so only Start and Stop of this job read it; other code learns the outcome
        /// from the FTIndexingJobDone args.
        /// </summary>
        private IndexingResult IndexingResult { get; set; }

        /// <summary>
        /// Unlike the atomic job, this Stop saves the entity on both outcomes. On success it saves
        /// TextExtractionPipelineCompleted after storing a fresh checksum when the file exists; on
        /// failure it saves TextExtractionPipelineFailed and then reports the failure. It then
        /// raises FTIndexingJobDone and marks the job ended.
        /// </summary>
        public override void Stop()
        {
            if (IndexingResult == IndexingResult.Succeed)
            {
                Entity.ModelContext.SIM.SemanticPipelineProcessor.ReportSuccessfulProcessing(Entity, "/Properties/FullText/");
                IConfigurationSettings config = SystemInformationModel.Instance.ConfigurationSettings;
                bool skipLargeFilesForIndexing = config.SkipLargeFilesForIndexing;
                long largeFileSizeThreshold = config.LargeFileSizeThreshold;

                // Check and compute Checksum ...
                if (File.Exists(Entity.FullPath))
                {
                    FileInfo fileInfo = new FileInfo(Entity.FullPath);
                    string computedSHAChecksum = string.Empty;

                    // The checksum is assigned only when Item1 reports success, and the save below
                    // runs even when the file is missing.
                    var result = fileInfo.TryComputeSHAChecksum(skipLargeFilesForIndexing, largeFileSizeThreshold);
                    if (result.Item1)
                    {
                        computedSHAChecksum = result.Item2;
                        Entity.Checksum = computedSHAChecksum; 
                    }
                }
                Entity.SaveChanges(SemanticActionKinds.TextExtractionPipelineCompleted);
            }
            else
            {
                Entity.SaveChanges(SemanticActionKinds.TextExtractionPipelineFailed);
                Entity.ModelContext.SIM.SemanticPipelineProcessor.ReportFailedProcessing(Entity, "/Properties/FullText/");
            }

            var eventArgs = new FTIndexingJobEventArgs();
            eventArgs.Entity = Entity;
            eventArgs.Result = IndexingResult;
            
            if (FTIndexingJobDone != null)
                FTIndexingJobDone(this, eventArgs);
            IsEnded = true;
        }

    }

    /// <summary>
    /// Payload for FTIndexingJobDone. Stop in both jobs fills Entity and Result, and FieldKind is
    /// set only by AtomicIndexingJob.Start when an initial add fails.
    /// </summary>
    public class FTIndexingJobEventArgs : EventArgs
    {
        public IndexingResult Result { get; set; }
        public IndexingFieldKind FieldKind { get; set; }
        public IEntity Entity { get; set; }
        public IndexingOperationKind OperationKind { get; set; }
    }
}
