/*
 * Runs one background indexing loop over a single Lucene index and serves searches on it, all
 * through static state shared by the whole process. Start opens the directory, one IndexWriter and
 * a SearcherManager, then starts the loop thread. Add enqueues jobs under a lock on the queue. The
 * loop takes jobs one at a time in queue order, hands each the writer, starts and counts it,
 * commits, and stops it when it ends or runs over time. IndexSearcher gives searches a searcher
 * refreshed to the latest commit, and Stop ends the loop, waits for it, then closes writer and
 * directory.
 */
using System;
using System.Collections.Generic;
using Lucene.Net.Analysis;
using Lucene.Net.Index;
using Lucene.Net.Search;
using Lucene.Net.Store;
using System.Timers;
using System.Threading;
using ZALVIRIO.Semantic.Ontology;
using Lucene.Net.Documents;

namespace ZALVIRIO.Semantic.Text.Indexing
{
    public static class FullTextSearchIndexingService
    {
        /// <summary>
        /// Read by the loop thread on each pass and set by Start and Stop. IsRunning reports its
        /// inverse, so IsRunning is also true before Start has run.
        /// </summary>
        private static bool stopped = false;

        private static Thread _loopThread;

        private static IndexSearcher _searcher;

        /// <summary>
        /// Returns a searcher that sees the latest commit. It is built on first use and swapped for
        /// a newer one when the manager reports it is out of date or the check throws. Requires
        /// Start to have created the SearcherManager.
        /// </summary>
        public static IndexSearcher IndexSearcher
        {
            get
            {
                if (_searcher == null)
                {
                    InitializeSearcher();
                }
                else
                {
                    try
                    {
                        // A searcher that no longer sees the latest commit is replaced.
                        if (!_searcherManager.IsSearcherCurrent())
                        {
                            InitializeSearcher();
                        }
                    }
                    catch (Exception x)
                    {
                        ZALVIRIO.Log.Exception(x);

                        InitializeSearcher();
                    }
                }

                return _searcher;
            }
        }

        private static Directory _directory;

        private static Analyzer _analyzer;

        private static SearcherManager _searcherManager;

        private static IndexWriter _writer;

        private static void InitializeSearcher()
        {
            // This branch runs only before Start has opened the directory; after Start the else
            // branch is taken.
            if (_directory == null)
            {
                _directory = FSDirectory.Open(LocalFullTextSearchIndexerCacheFolder);

                _searcher = _searcherManager.Acquire();
            }
            else
            {
                // Takes the manager's newest searcher, so what was indexed since the last one is found.
                _searcherManager.MaybeRefreshBlocking();
                // The old searcher is released before the new one is acquired, so the manager can
                // close readers no longer in use; each Acquire needs one matching Release.
                if (_searcher != null)
                    _searcherManager.Release(_searcher);
                _searcher = _searcherManager.Acquire();
            }
        }

        #region contructor, start, stop

        /// <summary>
        /// Must run before queued jobs are processed, before IndexSearcher is read and before Stop.
        /// Opens the directory, one IndexWriter with a Lucene 4.8 standard analyzer, and a
        /// SearcherManager on that writer, then starts the loop thread.
        /// </summary>
        public static void Start(string localFullTextSearchIndexerCacheFolder)        
        {
            LocalFullTextSearchIndexerCacheFolder = localFullTextSearchIndexerCacheFolder;

            _directory = FSDirectory.Open(LocalFullTextSearchIndexerCacheFolder);

            _analyzer =
                new Lucene.Net.Analysis.Standard.StandardAnalyzer(
                    Lucene.Net.Util.LuceneVersion.LUCENE_48);

            IndexWriterConfig indexWriterConfig = 
                new IndexWriterConfig(Lucene.Net.Util.LuceneVersion.LUCENE_48, _analyzer);

            _writer = new IndexWriter(_directory, indexWriterConfig);

            // applyAllDeletes is true, so refreshed searchers leave out documents deleted through
            // the writer. Clearing _searcher makes the next read of IndexSearcher acquire from
            // this manager.
            _searcherManager = new SearcherManager(_writer, true, null);
            _searcher = null;
            
            stopped = false;

            Thread thread = new Thread(Loop);

            // A background thread at lowest priority does not keep the process alive and yields to
            // other work; the folder is passed to it as its argument.
            thread.IsBackground = true;
            
            thread.Priority = ThreadPriority.Lowest;

            thread.Start(localFullTextSearchIndexerCacheFolder);

            _loopThread = thread;
        }

        /// <summary>
        /// Allows to add one or more indexing jobs.
        /// </summary>
        /// <param name="jobs"></param>
        public static void Add(params IndexingJob[] jobs)
        {
            // A null array adds nothing. Because the loop locks on the same queue, a whole batch
            // is enqueued without the loop taking jobs in between.
            if (jobs != null)
            {
                lock (ToAdd)
                {
                    foreach (var job in jobs)
                        ToAdd.Enqueue(job);
                }
            }
        }

        /// <summary>
        /// To stop this service.
        /// </summary>
        public static void Stop()
        {
            // Requires Start to have run, because the loop thread, writer and directory are used
            // without checks. Setting the flag ends the loop after its current pass.
            stopped = true;

            // The loop runs its jobs and commits on its own thread; it ends its pass and sees the
            // stop flag before the writer is closed.
            _loopThread.Join();

            // The writer is closed only after the loop has ended, and before the directory it
            // writes to.
            _writer.Dispose();

            _directory.Dispose();
        }

        #endregion

        #region methods

        /// <summary>
        /// Runs on the background thread until Stop. Each pass takes queued jobs under the queue
        /// lock, starts and counts them and commits the writer, then checks running jobs for end or
        /// overtime, drops finished ones and sleeps 100 ms. A null or empty folder argument ends
        /// the thread at once.
        /// </summary>
        private static void Loop(object FT_Index_Cache)
        {
            string index_cache = FT_Index_Cache as string;

            if (!string.IsNullOrEmpty(index_cache))
            {
                List<IndexingJob> jobs = new List<IndexingJob>();

                List<int> doneOrTimeoutIndices = new List<int>();

                while (!stopped)
                {
                    bool open = false;

                    if (open)
                    {
                    }
                    else
                    {
                        lock (ToAdd)
                        {
                            // Jobs are taken only while none is in flight, so at most one job runs
                            // at a time and jobs run in queue order; a null entry is skipped and
                            // the next one is taken.
                            while (ToAdd.Count > 0 && jobs.Count == 0)
                            {
                                IndexingJob job = ToAdd.Dequeue();
                                
                                if (job != null)
                                {
                                    // Each job gets the one shared writer and directory, which the
                                    // service opens in Start and closes in Stop.
                                    job.IndexWriter = _writer;

                                    job.Directory = _directory;

                                    jobs.Add(job);
                                    
                                    ZALVIRIO.Log.Message(ZALVIRIO.Log.Level.Useless, "+ [FullTextSearchIndexingService] Job added \"{0}\"", job.Entity.Id);

                                    job.Start();

                                    AtomicIndexingJob ajob = job as AtomicIndexingJob;

                                    if (ajob != null)
                                    {
                                        // Counters record started jobs by kind; a partial job
                                        // counts as full text only when its field is named
                                        // "FullText". Initial-indexing and complex jobs also fire
                                        // EntityAddedToIndex on this thread while the queue lock
                                        // is held.
                                        switch (ajob.OperationKind)
                                        {
                                            case IndexingOperationKind.InitialIndexing:

                                                AddEntityToIndexJobsCount++;

                                                if (EntityAddedToIndex != null)
                                                    EntityAddedToIndex();

                                                break;
                                            case IndexingOperationKind.PartialIndexing:

                                                if (ajob.FieldToIndex.FieldName == "FullText")
                                                    FullTextIndexingJobsCount++;
                                                else
                                                    PropertyIndexingJobsCount++;

                                                break;
                                            case IndexingOperationKind.Removal:

                                                RemovalIndexingJobsCount++;

                                                break;
                                        }
                                    }
                                    else
                                    {
                                        ComplexIndexingJob cijob = job as ComplexIndexingJob;

                                        if (cijob != null)
                                        {
                                            ComplexIndexingJobsCount++;

                                            if (EntityAddedToIndex != null)
                                                EntityAddedToIndex();
                                        }

                                    }

                                    try
                                    {
                                        open = true;

                                        // Commits after each job is started. An exception from the
                                        // commit is caught and the loop goes on, with open reset
                                        // in finally.
                                        _writer.Commit();

                                        open = false;
                                    }
                                    catch (Exception x)
                                    {
                                    }
                                    finally
                                    {
                                        open = false;
                                    }
                                }

                                // When this step took the last queued job, the finish message is
                                // logged and listeners are notified once more.
                                if (ToAdd.Count == 0)
                                {
                                    ZALVIRIO.Log.Message(ZALVIRIO.Log.Level.Useless, "= [FullTextSearchIndexingService] Indexing finished!");

                                    if (EntityAddedToIndex != null)
                                        EntityAddedToIndex();
                                }
                            }
                        }

                        // Polls the started jobs and stops each one that has ended or run over
                        // time. Overtime is read before Stop so the log says which case applied.
                        for (int i = 0; i < jobs.Count; i++)
                        {
                            IndexingJob job = jobs[i];

                            if (job != null && (job.IsEnded || job.IsOvertime))
                            {
                                bool overtime = job.IsOvertime;

                                job.Stop();

                                doneOrTimeoutIndices.Add(i);

                                if (overtime)
                                {
                                    ZALVIRIO.Log.Message(ZALVIRIO.Log.Level.Useless, "- [FullTextSearchIndexingService] Job stopped \"{0}\"", job.Entity.Id);
                                }
                                else
                                {
                                    ZALVIRIO.Log.Message(ZALVIRIO.Log.Level.Useless, "= [FullTextSearchIndexingService] Job ended \"{0}\"", job.Entity.Id);
                                }

                                ZALVIRIO.Log.Info("---------------------------------------------------------------------------");
                            }
                        }

                        // Indices were collected in ascending order, so removing from the last one
                        // keeps the remaining indices valid.
                        while (doneOrTimeoutIndices.Count > 0)
                        {
                            int index = doneOrTimeoutIndices[doneOrTimeoutIndices.Count - 1];

                            jobs.RemoveAt(index);

                            doneOrTimeoutIndices.RemoveAt(doneOrTimeoutIndices.Count - 1);
                        }

                        doneOrTimeoutIndices.Clear();

                        // Holds the number of started jobs still running after this pass.
                        Count = jobs.Count;

                        Thread.Sleep(100);
                    }
                }

                Thread.Sleep(100);
            }
        }

        private static void j_FTIndexingJobDone(object sender, FTIndexingJobEventArgs e)
        {
            // 11.07.2019
        }

        #endregion

        #region properties

        public static string LocalFullTextSearchIndexerCacheFolder { get; set; }

        /// <summary>
        /// FIFO queue of pending jobs; Add and the loop both lock on this object.
        /// </summary>
        public static Queue<IndexingJob> ToAdd = new Queue<IndexingJob>();
                
        public static int Count = 0;

        /// <summary>
        /// Cumulative counts of started jobs by kind, written only by the loop thread and never
        /// reset in this class.
        /// </summary>
        public static int AddEntityToIndexJobsCount = 0;
        
        public static int FullTextIndexingJobsCount = 0;
        
        public static int PropertyIndexingJobsCount = 0;
        
        public static int RemovalIndexingJobsCount = 0;
        
        public static int ComplexIndexingJobsCount = 0;
                
        public static bool IsRunning
        {
            get
            {
                return !stopped;
            }
        }

        /// <summary>
        /// Invoked on the loop thread. FullTextSearchIndexer.Start sets it; until then it stays
        /// null and no call is made.
        /// </summary>
        public static Action EntityAddedToIndex = null;

        #endregion
    }
}
