/*
 * Base for full-text indexing jobs built on Lucene.Net. It carries the writer, directory, entity
 * and cache string a subclass works with, plus a start time and a time limit for checking
 * overruns. Start and Stop are empty hooks for subclasses to override. It also hashes strings to
 * MD5 hex and looks up an entity's already indexed document through a term query on a combined
 * entity and model key.
 */
using System;
using Lucene.Net.Index;
using Lucene.Net.Store;
using Lucene.Net.Analysis.Standard;
using Lucene.Net.Util;
using Lucene.Net.Documents;
using Lucene.Net.Search;
using Lucene.Net.QueryParsers.Classic;
using System.Linq;
using System.IO;
using Lucene.Net.Analysis.Cn.Smart;
using System.Collections.Generic;
using ZALVIRIO.Core;
using System.Security.Cryptography;
using System.Text;

namespace ZALVIRIO.Semantic.Text.Indexing
{
    public abstract class IndexingJob : IFullTextIndexingJob
    {
        /// <summary>
        /// Compares the time elapsed since StartTime with MaxSecs; with the default 100, a job
        /// started 101 seconds ago is overtime.
        /// </summary>
        public bool IsOvertime => (DateTime.Now - StartTime).TotalSeconds > MaxSecs;

        /// <summary>
        /// Set when the job object is created, not when Start runs.
        /// </summary>
        public DateTime StartTime=DateTime.Now;

        public int MaxSecs=100;

        public bool IsEnded = false;
        public IndexWriter IndexWriter { get; set; }
        public Lucene.Net.Store.Directory Directory { get; set; }
        public IEntity Entity { get; set; }
        public string FTCache { get; set; }
        

        public delegate void FTIndexingJobDoneEventHandler(object sender, FTIndexingJobEventArgs e);

        public virtual void Start()
        {
            
        }
        public virtual void Stop()
        {
            
        }

        public string ComputeStringMD5Hash(string input)
        {
            // Step 1, calculate MD5 hash from input
            MD5 md5 = System.Security.Cryptography.MD5.Create();
            byte[] inputBytes = System.Text.Encoding.UTF8.GetBytes(input);
            byte[] hash = md5.ComputeHash(inputBytes);

            // Step 2, convert byte array to hex string
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < hash.Length; i++)
            {
                // Two uppercase hex digits per byte, so the 16-byte MD5 digest yields a
                // 32-character string.
                sb.Append(hash[i].ToString("X2"));
            }
            return sb.ToString();
        }

        public bool TryGetDocumentForEntity(out Document existingDocument)
        {
            bool result=false;
            existingDocument = null;

            if(Entity!=null && Entity.ModelContext != null)
            {
                // The key is the entity id, a plus sign, then the model id; e.g. entity 42 in
                // model 7 gives "42+7".
                string entityIdPlusModelId =Entity.Id + "+" + Entity.ModelContext.Id;
                var term = new Term("EntityIdPlusModelId", entityIdPlusModelId);


                try
                {
                    if (DirectoryReader.IndexExists(Directory))
                    {
                        var reader = DirectoryReader.Open(Directory);

                        var searcher = new IndexSearcher(reader);

                        Query query = new TermQuery(term);



                        // Only the first hit's stored document is returned, even though up to 1000
                        // hits are fetched.
                        var hits = searcher.Search(query, null, 1000);

                        List<ScoreDoc> results = hits.ScoreDocs.ToList();

                        if (results.Count > 0)
                        {
                            existingDocument = reader.Document(results.First().Doc);
                            result = true;
                        }

                        reader.Dispose();
                    }
                }
                catch (Exception E)
                {
                    // Any failure while opening or searching is logged, and the method then
                    // reports false with a null document.
                    Log.Exception(E);
                }


            }
            return result;
        }
    }
}
