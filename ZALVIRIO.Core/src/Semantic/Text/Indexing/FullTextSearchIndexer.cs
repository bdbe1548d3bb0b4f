/*
 * Turns entities into queued Lucene indexing jobs and answers search text against the index those
 * jobs build. Each add, update or remove method checks the entity and its model context, wraps it
 * in one or more jobs and hands them to the static FullTextSearchIndexingService, whose background
 * thread does the writing; a true result means the jobs are queued, not yet indexed. Search
 * rewrites user shortcuts into field names, pulls out field clauses, builds a Lucene query from
 * those clauses and the remaining free text, and runs it on the service's shared searcher. Start
 * must run before jobs are processed or searches can use that searcher. Stop and Dispose stop the
 * one static service that all instances share.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Lucene.Net.Analysis;
using Lucene.Net.Analysis.Standard;
using Lucene.Net.Analysis.TokenAttributes;
using Lucene.Net.Index;
using Lucene.Net.Store;
using Lucene.Net.QueryParsers.Classic;
using Lucene.Net.Search;
using Lucene.Net.Documents;
using ZALVIRIO.Core;
using ZALVIRIO.Core.Configuration;
using ZALVIRIO.Semantic.Core.Indexing;
using ZALVIRIO.Semantic.Core;
using ZALVIRIO.Semantic.Ontology;

namespace ZALVIRIO.Semantic.Text.Indexing
{
    /// <summary>
    /// The core FullTextSearchIndexer class.
    /// </summary>
    public class FullTextSearchIndexer : Configurable, IIndexer, IDisposable,
        IFullTextSearchIndexer
    {
        /// <summary>
        /// Set to true by the constructor only when the configuration is exactly a
        /// FullTextSearchIndexerConfiguration with a non-empty index folder; otherwise it stays
        /// false.
        /// </summary>
        public bool IsInitialized { get; internal set; }
        /// <summary>
        /// Opens the configured folder as an FSDirectory on each read and asks Lucene whether it
        /// holds an index; false when no configuration is set or it is of another type.
        /// </summary>
        public bool IndexExists
        {
            get
            {
                bool exists = false;

                if (Configuration != null)
                {
                    FullTextSearchIndexerConfiguration FTSIC = Configuration as FullTextSearchIndexerConfiguration;

                    if (FTSIC != null)
                    {
                        // Reading this property may create the folder on disk, as the
                        // configuration class shows.
                        string index = FTSIC.LocalFullTextSearchIndexFolder;

                        exists = DirectoryReader.IndexExists(FSDirectory.Open(index));
                    }
                }

                return exists;
            }
        }

        /// <summary>
        /// The full-text index cache.
        /// </summary>
        public string FTIndexCache { get; internal set; }

        /// <summary>
        /// Requires a non-null configuration, since GetType is called on it. Because exact types
        /// are compared, any other configuration type, including a subclass, is accepted without
        /// setting FTIndexCache or IsInitialized.
        /// </summary>
        public FullTextSearchIndexer(IConfiguration configuration)
            : base(configuration)
        {
            if (configuration.GetType() == typeof(FullTextSearchIndexerConfiguration))
            {
                FullTextSearchIndexerConfiguration FTSIC =
                    configuration as FullTextSearchIndexerConfiguration;

                if (FTSIC != null)
                {                        
                    // An empty folder here means LocalIndexersFolder was empty or the folder could
                    // not be created, and construction fails with an exception.
                    if (!string.IsNullOrEmpty(FTSIC.LocalFullTextSearchIndexFolder))
                    {
                        FTIndexCache = FTSIC.LocalFullTextSearchIndexFolder;

                        IsInitialized = true;
                    }
                    else
                    {
                        throw new Exception("Local Full-Text Search Indexer Cache Folder is inaccessible");
                    }
                }
            }
        }

        #region ILiveIndexer

        /// <summary>
        /// Takes the single combined-job path rather than the step-by-step one.
        /// </summary>
        public bool TryUpdateIndex(IEntity entity)
        {
            return TryUpdateIndex(entity, false);
        }

        /// <summary>
        /// Returns false and queues nothing when the entity or its model context is null; otherwise
        /// returns true as soon as the jobs are queued, before any of them runs.
        /// </summary>
        public bool TryUpdateIndex(IEntity entity, bool stepByStep)
        {
            if (entity != null && entity.ModelContext != null)
            {
                // Step-by-step mode queues separate atomic jobs in this order: removal, fresh
                // initial indexing, then one partial job per field. The service loop takes one job
                // at a time in queue order, so the removal runs before the entity is indexed
                // again.
                if (stepByStep)
                {
                    // remove
                    AtomicIndexingJob ij1 = 
                        new AtomicIndexingJob(entity, null, IndexingOperationKind.Removal);

                    FullTextSearchIndexingService.Add(ij1);

                    // add new entity
                    AtomicIndexingJob ij2 = 
                        new AtomicIndexingJob(entity, null, IndexingOperationKind.InitialIndexing);

                    FullTextSearchIndexingService.Add(ij2);

                    // Full text is queued only when the entity allows it and the text is
                    // non-empty, while Kind is queued in every case.
                    if (entity.IsFullTextIndexable)
                    {
                        if (!string.IsNullOrEmpty(entity.FullText))
                        {
                            FullTextField ftft = new FullTextField(entity.FullText);

                            AtomicIndexingJob aij3 = 
                                new AtomicIndexingJob(entity, ftft, 
                                    IndexingOperationKind.PartialIndexing);
                            
                            FullTextSearchIndexingService.Add(aij3);
                        }
                    }

                    string kind = 
                        KindFullTextIndexingHelper.GetFullTextName(entity.Kind);
                    
                    // Kind is stored analyzed, so its name is split into searchable terms;
                    // ClusterId below is NOT_ANALYZED and matches only its exact value.
                    SingleValueField svft = 
                        new SingleValueField("Kind", kind, Lucene.Net.Documents.Field.Index.ANALYZED);
                                        
                    AtomicIndexingJob aij4 =
                        new AtomicIndexingJob(entity, svft, IndexingOperationKind.PartialIndexing);

                    FullTextSearchIndexingService.Add(aij4);

                    if (!string.IsNullOrEmpty(entity.ClusterId))
                    {
                        string clusterId = entity.ClusterId;

                        SingleValueField svft1 = 
                            new SingleValueField("ClusterId", clusterId, Lucene.Net.Documents.Field.Index.NOT_ANALYZED);

                        AtomicIndexingJob ij6 = 
                            new AtomicIndexingJob(entity, svft1, IndexingOperationKind.PartialIndexing);

                        FullTextSearchIndexingService.Add(ij6);
                    }

                    // Properties are no longer indexed apart - we only index Kind, FullText and ClusterId
                }
                else
                {
                    // The default path puts all fields into one ComplexIndexingJob, so a single
                    // queued job carries the entity with its FullText, Kind and optional
                    // ClusterId. Unlike the step-by-step path, IsFullTextIndexable is not
                    // consulted here.
                    List<IndexingField> fields = new List<IndexingField>();

                    string clusterId = string.Empty;

                    if (!string.IsNullOrEmpty(entity.FullText))
                    {
                        FullTextField ftft = new FullTextField(entity.FullText);

                        fields.Add(ftft);
                    }

                    string kind =
                        KindFullTextIndexingHelper.GetFullTextName(entity.Kind);

                    SingleValueField svft =
                        new SingleValueField("Kind", kind, Lucene.Net.Documents.Field.Index.ANALYZED);

                    fields.Add(svft);

                    if (!string.IsNullOrEmpty(entity.ClusterId))
                    {
                        clusterId = entity.ClusterId;

                        SingleValueField svft1 =
                            new SingleValueField("ClusterId", clusterId, Lucene.Net.Documents.Field.Index.NOT_ANALYZED);

                        fields.Add(svft1);
                    }

                    ComplexIndexingJob cij = new ComplexIndexingJob(entity, fields);

                    FullTextSearchIndexingService.Add(cij);
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Queues only an initial-indexing job with no field; returns false and queues nothing when
        /// the entity or its model context is null.
        /// </summary>
        public bool TryAddToIndex(IEntity entity)
        {
            if (entity != null && entity.ModelContext != null)
            {
                AtomicIndexingJob ij =
                    new AtomicIndexingJob(entity, null, IndexingOperationKind.InitialIndexing);

                FullTextSearchIndexingService.Add(ij);

                return true;
            }

            return false;
        }

        /// <summary>
        /// Queues one partial job for the given field only; the entity's other fields are not
        /// touched by this call.
        /// </summary>
        public bool TryUpdateIndex(IEntity entity, IndexingField fieldToIndex)
        {
            if (entity != null && entity.ModelContext != null)
            {
                AtomicIndexingJob ij =
                    new AtomicIndexingJob(entity, fieldToIndex, 
                        IndexingOperationKind.PartialIndexing);

                FullTextSearchIndexingService.Add(ij);

                return true;
            }

            return false;
        }

        /// <summary>
        /// Queues a removal job, which the service loop runs in its turn after any jobs queued
        /// before it.
        /// </summary>
        public bool TryRemove(IEntity entity)
        {
            if (entity != null && entity.ModelContext != null)
            {
                AtomicIndexingJob ij =
                    new AtomicIndexingJob(entity, null, IndexingOperationKind.Removal);

                FullTextSearchIndexingService.Add(ij);

                return true;
            }

            return false;
        }

        /// <summary>
        /// Reports whether an index already exists in the configured folder; it neither opens nor
        /// reads the index.
        /// </summary>
        internal bool TryReadIndex()
        {
            bool tryReadIndex = false;

            if (IndexExists)
                return true;

            return tryReadIndex;
        }

        /// <summary>
        /// Requires a non-null entity with a model context, because both ids are read before any
        /// check. Opens its own reader on FTIndexCache, so it sees only committed changes, and
        /// returns the first document whose key matches; false when there is no index or no match.
        /// </summary>
        public bool TryGetDocument(IEntity entity, out Document document)
        {
            document = null;

            FSDirectory fsdirectory = FSDirectory.Open(FTIndexCache);

            // The key is the entity id, a plus sign and the model id. The private Search splits
            // this same layout back into the two ids by position.
            string s =
                entity.Id + "+" + entity.ModelContext.Id;

            Term term =
                new Term("EntityIdPlusModelId", s);

            if (DirectoryReader.IndexExists(fsdirectory))
            {
                DirectoryReader directoryReader =
                    DirectoryReader.Open(fsdirectory);

                IndexSearcher indexSearcher =
                    new IndexSearcher(directoryReader);

                // The key is matched as one exact term.
                Query query = new TermQuery(term);

                // int.MaxValue asks for every match, though only the first one is used.
                TopDocs topDocs =
                    indexSearcher.Search(query, int.MaxValue);

                int count = topDocs.ScoreDocs.Length;

                if (count > 0)
                {
                    // On a hit the reader and directory are disposed before returning.
                    document = indexSearcher.Doc(topDocs.ScoreDocs[0].Doc);

                    directoryReader.Dispose();

                    fsdirectory.Dispose();

                    return true;
                }

                directoryReader.Dispose();

                fsdirectory.Dispose();
            }

            return false;
        }
        #endregion
        #region inherite from LiveIndexer

        /// <summary>
        /// Splits the query into field clauses and free text. For example, "kind:Person john smith"
        /// becomes "Kind:Person john smith"; the clause Kind=Person turns into a MUST filter, and
        /// "john smith" is matched in Title, Keyphrases and FullText. A ParseException is logged
        /// and the list comes back empty.
        /// </summary>
        public List<SearchResult> Search(string originalSearchQuery, int maxResults)
        {
            string tempSearchQuery = ParseSearchQuery(originalSearchQuery);

            List<SearchResult> results = new List<SearchResult>();

            FSDirectory fsDirectory = 
                FSDirectory.Open(FTIndexCache);

            // Marks which special fields were given an explicit clause. True entries become MUST
            // filters, and false ones are searched with the free text.
            Dictionary<string, bool> filterFields =
                new Dictionary<string, bool>()
            {
                { "Kind", false },
                { "Title", false },
                { "Keyphrases", false },
                { "FullText", false }
            };

            // 24.02.2020
            List<string> specializedClausesInOrder =
                new List<string>() { "Kind", "Title", "Keyphrases", "FullText" };

            // Tokenizes the free text and is also handed to MultiFieldQueryParser and the default
            // parser; it is disposed at the end.
            StandardAnalyzer standardAnalyzer =
                new StandardAnalyzer(Lucene.Net.Util.LuceneVersion.LUCENE_48);

            // 24.02.2020
            Dictionary<string, string> specializedClausesAndValues =
                new Dictionary<string, string>();

            // Only the first clause per field is taken, in the fixed order Kind, Title,
            // Keyphrases, FullText. Each clause is cut out of tempSearchQuery before the next
            // field is looked for, so a second clause for the same field stays in the free text.
            foreach (var specialField in specializedClausesInOrder)
            {
                string def = specialField + ":";

                string term = GetFirstFilterTerm(tempSearchQuery, def, out tempSearchQuery);

                if (!string.IsNullOrEmpty(term))
                {
                    Lucene.Net.Index.Term q = new Lucene.Net.Index.Term(specialField, term);

                    TermQuery termQuery = new TermQuery(q);

                    specializedClausesAndValues.Add(specialField, term);

                    filterFields[specialField] = true;
                }
            }

            // 24.02.2020
            List<string> tokens = new List<string>();
            
            string tempSearchQueryWithoutStopWords = string.Empty;

            // The analyzer tokenizes and lowercases the free text and drops stop words; here the
            // token count and the raw text decide whether the text gets parentheses.
            if (tempSearchQuery.Trim().Length > 0)
            {
                // Reset before the first IncrementToken and End before Dispose follow the Lucene
                // TokenStream contract.
                StringReader tokenStream =
                    new StringReader(tempSearchQuery);

                TokenStream tokenizedStream =
                    standardAnalyzer.GetTokenStream(null, tokenStream);

                ICharTermAttribute termAttribute =
                    tokenizedStream.AddAttribute<ICharTermAttribute>();

                tokenizedStream.Reset();

                while (tokenizedStream.IncrementToken())
                {
                    try
                    {
                        string token = termAttribute.ToString();

                        tokens.Add(token);

                        tempSearchQueryWithoutStopWords +=
                            token + " ";                       
                    }                    
                    catch (Exception x)
                    {
                       
                    }
                }

                tokenizedStream.End();

                tokenizedStream.Dispose();
            }

            tempSearchQueryWithoutStopWords =
                tempSearchQueryWithoutStopWords.Trim();

            // Main Query Adaptation
            List<string> queryParserFields =
                new List<string>();

            List<string> queryParserValues =
                new List<string>();

            List<Occur> occurs =
                new List<Occur>();

            // Each explicit clause becomes a field, value and MUST entry for
            // MultiFieldQueryParser, so every given filter has to match.
            foreach (var filterField in filterFields.Where(p => p.Value == true))
            {
                if (!specializedClausesAndValues.ContainsKey(filterField.Key))
                    continue;

                string value =
                    specializedClausesAndValues[filterField.Key];

                queryParserFields.Add(filterField.Key);

                queryParserValues.Add(value);

                occurs.Add(Occur.MUST);
            }

            BooleanQuery booleanQuery =
                new BooleanQuery();

            // Free text with several tokens or inner whitespace is wrapped in parentheses. The
            // TermQuery below prints as Field:(text), and when the whole query is parsed again at
            // the end, the parentheses keep every word bound to that field. Without them,
            // "Title:john smith" would leave only john on Title and send smith to FullText.
            if (tempSearchQuery.Trim().Length > 0)
            {
                // 24.02.2020
                if (tokens.Count > 1 || tempSearchQuery.Trim().Any(char.IsWhiteSpace))
                    tempSearchQuery = "(" + tempSearchQuery.Trim() + ")";
                else
                    tempSearchQuery = tempSearchQuery.Trim();

                // For each field without a clause, one sub-query requires the text in that field
                // and lets the other such fields add to the score. All sub-queries are SHOULD, so
                // a match in any one is enough. For example, with only Kind given, three
                // sub-queries cover Title, Keyphrases and FullText; with no clause, four do.
                foreach (var f in filterFields.Where(p => p.Value == false))
                {                  
                    var otherClausesIWantToCheck =
                        filterFields.Where(p => p.Value == false).ToList().Where(p1 => p1.Key != f.Key);

                    var booleanQueryComplex =
                        new BooleanQuery();

                    // The term holds the raw text and is not analyzed here; analysis happens when
                    // the whole query is parsed again further down.
                    var tq = new TermQuery(new Term(f.Key, tempSearchQuery));

                    booleanQueryComplex.Add(tq, Occur.MUST);

                    foreach (var c in otherClausesIWantToCheck)
                    {
                        var t = new TermQuery(new Term(c.Key, tempSearchQuery));

                        booleanQueryComplex.Add(t, Occur.SHOULD);
                    }

                    booleanQuery.Add(booleanQueryComplex, Occur.SHOULD);
                }
            }            

            // Full-Search Query Adaptation - case sensitive
            // tempSearchQuery - only terms minus specialized clauses

            tempSearchQuery = tempSearchQuery.Trim();

            Query query;

            try
            {
                // 24.02.2020
                Query queryWithoutUsed =
                    MultiFieldQueryParser.Parse(Lucene.Net.Util.LuceneVersion.LUCENE_48,
                        queryParserValues.ToArray(), queryParserFields.ToArray(),
                        occurs.ToArray(), standardAnalyzer);
                // if the search query contains terms except specialized clauses - i.e. normal terms
                if (tempSearchQuery.Trim().Length > 0)
                {                    
                    // With free text present, the clause filters, when there are any, and the
                    // free-text query must both match.
                    var t1 = new BooleanQuery();

                    if (queryParserFields.Count > 0)
                    {                        
                        t1.Add(queryWithoutUsed, Occur.MUST);
                    }

                    t1.Add(booleanQuery, Occur.MUST);

                    query = t1;
                }
                else
                {
                    // With no free text and no clauses, the original unrewritten string is parsed
                    // with FullText as the default field. If that fails, the string is escaped and
                    // parsed again, so special characters are taken literally.
                    if (queryParserFields.Count == 0)
                    {
                        // Default query
                        QueryParser queryParserDefault =
                            new QueryParser(Lucene.Net.Util.LuceneVersion.LUCENE_48,    
                                "FullText", standardAnalyzer);
                        try
                        {                            
                            query = queryParserDefault.Parse(originalSearchQuery);
                        }
                        catch (Exception x)
                        {                            
                            query = queryParserDefault.Parse(QueryParser.Escape(originalSearchQuery));
                        }                            
                    }
                    else
                        query = queryWithoutUsed;
                }

                StandardAnalyzer queryAnalyzer =
                    new StandardAnalyzer(Lucene.Net.Util.LuceneVersion.LUCENE_48);

                QueryParser queryParser =
                    new QueryParser(Lucene.Net.Util.LuceneVersion.LUCENE_48,    
                        "FullText", queryAnalyzer);

                // Every branch ends here. The built query is printed and parsed again with
                // FullText as the default field and a fresh analyzer, which turns the raw
                // TermQuery text from above into analyzed, lowercased terms. A ParseException from
                // this or any earlier parse lands in the catch below.
                query = queryParser.Parse(query.ToString());

                ZALVIRIO.Log.Info($"Parsed search query: {query.ToString()}");

                // The private overload appends the hits to results.
                Search(query, maxResults, 
                    results, fsDirectory);

                ZALVIRIO.Log.Info($"Found {results.Count.ToString()} results for \"{query}\"");
            }
            catch (ParseException x)
            {
                ZALVIRIO.Log.Exception(x);
            }

            // Reached both after a successful search and after a caught ParseException.
            fsDirectory.Dispose();

            standardAnalyzer.Dispose();

            return results;
        }

        /// <summary>
        /// Finds the first occurrence of clauseDef, such as "Kind:", returns its value and gives
        /// back the query with the clause removed. Matching is case-sensitive. When clauseDef is
        /// absent, returns an empty string and the unchanged query.
        /// </summary>
        private string GetFirstFilterTerm(string searchQuery, string clauseDef, out string updatedSearchQuery)
        {
            updatedSearchQuery = searchQuery;

            int indexOfStart =
                searchQuery.IndexOf(clauseDef);

            string term = string.Empty;

            if (indexOfStart != -1)
            {
                string searchQueryAfterTerm = string.Empty;

                string searchQueryBeforeTerm = string.Empty;

                // The character just before the clause, normally the separating space, is dropped
                // with it. For example, "john Kind:Person" gives before "john", term "Person" and
                // updated query "john ".
                if (indexOfStart != 0)
                    searchQueryBeforeTerm =
                        searchQuery.Substring(0, indexOfStart - 1);

                string importantSearchQueryPart =
                    searchQuery.Substring(indexOfStart + clauseDef.Length);

                // A quoted value runs to the next quote and keeps its quotes. For example,
                // 'Title:"big data" x' gives the term '"big data"' and leaves ' x' after it.
                if (importantSearchQueryPart.StartsWith("\""))
                {
                    string sinceQuote =
                        importantSearchQueryPart.Substring(1, importantSearchQueryPart.Length - 1);

                    string untilQuote =
                        sinceQuote.Split('"').FirstOrDefault();

                    if (!string.IsNullOrEmpty(untilQuote))
                    {
                        term = "\"" + untilQuote + "\"";
                    }
                }
                else
                {
                    // An unquoted value runs to the first space. For example, 'Kind:Person john'
                    // gives term 'Person' and rest ' john', so the updated query is two spaces
                    // followed by 'john'.
                    string untilSpace =
                        importantSearchQueryPart.Split(' ').FirstOrDefault();

                    if (!string.IsNullOrEmpty(untilSpace))
                    {
                        term = untilSpace;
                    }
                }

                // The rest is cut by the term's length, so a quoted term loses both its quotes
                // along with it. When the term covers all the remaining text, the rest stays
                // empty.
                if (importantSearchQueryPart.Length > term.Length)
                    searchQueryAfterTerm =
                        importantSearchQueryPart.Substring(term.Length);

                updatedSearchQuery = 
                    searchQueryBeforeTerm + " " +
                    searchQueryAfterTerm;
            }
            else
            {
                // no filter found, just return the original search string
            }

            return term;
        }

        /// <summary>
        /// Maps user shortcuts onto the indexed field names with case-sensitive ordinal
        /// replacements, so a form such as 'TITLE:' passes through unchanged. The "Text:"
        /// replacement also matches inside 'FullText:' and 'fulltext:', producing 'FullFullText:'
        /// or 'fullFullText:', which the last two replacements turn back into 'FullText:'.
        /// </summary>
        private string ParseSearchQuery(string originalSearchQuery)
        {
            // 31.10.2020 added "Body:" and "body"
            string tempSearchQuery =
                originalSearchQuery.Replace("title:", "Title:")
                    .Replace("name:", "Title:")
                    .Replace("Name:", "Title:")
                    .Replace("kind:", "Kind:")
                    .Replace("keyword:", "Keyphrases:")
                    .Replace("Keyword:", "Keyphrases:")
                    .Replace("keyphrase:", "Keyphrases:")
                    .Replace("Keyphrase:", "Keyphrases:")
                    .Replace("keyphrases:", "Keyphrases:")
                    .Replace("Text:", "FullText:")
                    .Replace("text:", "FullText:")
                    .Replace("fulltext:", "FullText:")
                    .Replace("Fulltext:", "FullText:")
                    .Replace("fullText:", "FullText:")
                    .Replace("body:", "FullText:")
                    .Replace("Body:", "FullText:")
                    .Replace("FullFullText:", "FullText:")
                    .Replace("fullFullText:", "FullText:");

            return tempSearchQuery;
        }

        /// <summary>
        /// Runs the query on the shared searcher from FullTextSearchIndexingService, which is first
        /// refreshed to the latest commit, and appends up to maxResults hits in score order. Any
        /// exception is logged, and results added before it are kept.
        /// </summary>
        private void Search(Query query, int maxResults, List<SearchResult> results, Lucene.Net.Store.Directory directory)
        {
            IndexSearcher searcher =
                FullTextSearchIndexingService.IndexSearcher;

            try
            {
                TopDocs topDocs =
                     searcher.Search(query, maxResults);

                int topDocsLength =
                    topDocs.ScoreDocs.Length;

                if (topDocsLength < maxResults)
                    maxResults = topDocsLength;

                for (int i = 0; i < maxResults; i++)
                {
                    ScoreDoc scoreDoc = topDocs.ScoreDocs[i];

                    float score = scoreDoc.Score;

                    int docId = scoreDoc.Doc;

                    Document doc = searcher.Doc(docId);

                    string entityIdPlusModelId =
                        doc.GetField("EntityIdPlusModelId").GetStringValue();

                    // The key is read by position: the first 36 characters are the entity id, and
                    // the 36 after the one-character separator are the model id. Both ids must be
                    // exactly 36 characters long; otherwise Substring throws or an id is cut
                    // short.
                    string entityId = entityIdPlusModelId.Substring(0, 36);

                    string modelId = entityIdPlusModelId.Substring(37, 36);

                    SearchResult result = default(SearchResult);

                    result.EntityId = entityId;

                    result.ModelId = modelId;

                    result.Score = score;
                                        
                    results.Add(result);                    
                }
            }
            catch (Exception x)
            {
                ZALVIRIO.Log.Exception("Exception in FullTextSearchIndexer.Search(..)\n", x);
            }
        }

        /// <summary>
        /// Returns every match, since maxResults is int.MaxValue.
        /// </summary>
        public List<SearchResult> Search(string query)
        {
            return Search(query, int.MaxValue);
        }
        #endregion
        #region TotalIndexedEntitiesCount

        /// <summary>
        /// Leaves number at -1 when the shared searcher or its reader is unavailable. Otherwise it
        /// sets Lucene's live document count, which excludes deleted documents.
        /// </summary>
        internal bool TryGetTotalIndexedEntitiesCount(out int number)
        {
            number = -1;

            bool result = false;

            if (FullTextSearchIndexingService.IndexSearcher != null)
                if (FullTextSearchIndexingService.IndexSearcher.IndexReader != null)
                    number = FullTextSearchIndexingService.IndexSearcher.IndexReader.NumDocs;

            return result;
        }

        public int TotalIndexedEntitiesCount
        {
            get
            {
                int i = -1;

                // Only the out value is used, so -1 means no count was available.
                TryGetTotalIndexedEntitiesCount(out i);

                return i;
            }

            // The assigned value is discarded. Setting the property only raises a change
            // notification, which EntityAddedToIndex uses to signal that the count may have moved.
            set { Changed("TotalIndexedEntitiesCount"); }
        }

        /// <summary>
        /// Copies the service's cumulative job counters. The loop thread raises them as it takes
        /// each job, and they are shared by all indexers.
        /// </summary>
        internal void GetJobsNumber(
            out int addEntityToIndexJobsNumber,
            out int fullTextIndexingJobsNumber,
            out int propertyIndexingJobsNumber,
            out int removalJobsCount,
            out int complexJobsCount)
        {
            addEntityToIndexJobsNumber = FullTextSearchIndexingService.AddEntityToIndexJobsCount;

            fullTextIndexingJobsNumber = FullTextSearchIndexingService.FullTextIndexingJobsCount;

            propertyIndexingJobsNumber = FullTextSearchIndexingService.PropertyIndexingJobsCount;

            removalJobsCount = FullTextSearchIndexingService.RemovalIndexingJobsCount;

            complexJobsCount = FullTextSearchIndexingService.ComplexIndexingJobsCount;
        }

        /// <summary>
        /// Stops the shared static service, waiting for its loop and closing its writer.
        /// </summary>
        void IDisposable.Dispose()
        {
            FullTextSearchIndexingService.Stop();
        }

        /// <summary>
        /// Counts jobs still waiting in the queue that the service loop has not yet taken; -1 when
        /// the queue is null.
        /// </summary>
        public int JobsInProgressCount
        {
            get
            {
                if (FullTextSearchIndexingService.ToAdd != null)
                    return FullTextSearchIndexingService.ToAdd.Count();
                else
                    return -1;
            }
        }

        public bool IsRunning
        {
            get
            {
                return FullTextSearchIndexingService.IsRunning;
            }
        }

        #endregion

        #region Service manager

        /// <summary>
        /// Starts the service's writer and loop on FTIndexCache, then routes the service's callback
        /// to EntityAddedToIndex so count changes are announced.
        /// </summary>
        internal void Start()
        {            
            FullTextSearchIndexingService.Start(FTIndexCache);

            FullTextSearchIndexingService.EntityAddedToIndex = EntityAddedToIndex;
        }

        private void EntityAddedToIndex()
        {
            TotalIndexedEntitiesCount = 0;
        }

        /// <summary>
        /// Does the same as Dispose: stops the shared service and waits for its loop to end.
        /// </summary>
        internal void Stop()
        {
            FullTextSearchIndexingService.Stop();
        }

        #endregion
    }
}
