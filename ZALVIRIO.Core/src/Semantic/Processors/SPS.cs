/*
 * Runs a topic-based publish and subscribe pipeline for entities. SemanticPipelineProcessor keeps
 * topics, publishers, subscribers and per-topic counters, and creates a topic the first time
 * either side names it. Publish counts the entity and enqueues it on the static
 * TopicQueueProcessingService, whose background thread is started by the processor's constructor.
 * That thread drains the queue and calls back every subscriber whose topic matches
 * case-insensitively. The queue and the Subscribers list are shared between callers and that
 * thread, and they are locked while entries are added, taken or copied. Shutdown stops the thread
 * and then shuts down each registered processor.
 */
using System.Threading;
using System.Windows.Threading;
using ZALVIRIO.Core;
using ZALVIRIO.Core.Models;
using ZALVIRIO.Plugins;

namespace ZALVIRIO.Semantic.Processors
{
    /// <summary>
    /// Topics holds each topic name this publisher has published to, with repeats kept out by
    /// AddTopicToPublisher.
    /// </summary>
    public class Publisher
    {
        public string Name { get; set; }
        public List<string> Topics { get; set; }

        override public string ToString() { return Name; }
    }

    /// <summary>
    /// Callback runs on the queue's background thread, not through the Dispatcher, once for each
    /// entity published to Topic.
    /// </summary>
    public class Subscriber
    {
        public string Topic { get; set; }
        public OnPublishedDelegate Callback { get; set; }
        public string Name { get; set; }

        override public string ToString() { return Name; }
    }

    /// <summary>
    /// Its Publishers and Subscribers lists are filled only when a topic name matches Name exactly;
    /// routing in the queue ignores these lists and uses the processor's Subscribers.
    /// </summary>
    public class Topic
    {
        public List<Publisher> Publishers { get; set; }
        public List<Subscriber> Subscribers { get; set; }
        public string Name { get; set; }
        public string Id { get; set; }

        override public string ToString() { return Name; }
    }

    public class TopicEntity : ITopicEntity
    {
        public string Topic { get; set; }
        public IEntity Entity { get; set; }
    }

    /// <summary>
    /// TopicEntitiesSent rises in Publish, and the other two counters rise when a processor reports
    /// back; in every case the topic is found case-insensitively.
    /// </summary>
    public class TopicProcessingStats
    {
        public string Topic { get; set; }
        public int TopicEntitiesSent { get; set; }
        public int TopicEntitiesProcessed { get; set; }
        public int TopicEntitiesFailedToProcess { get; set; }
    }

    public class SemanticPipelineProcessor : ISemanticPipelineProcessor
    {
        #region Implementation of ISemanticPipelineProcessor
        /// <summary>
        /// Keyed by processor Name; RegisterProcessor adds entries and Shutdown walks all of them.
        /// </summary>
        Dictionary<string, ICallavioProcessor> _Processors = new Dictionary<string, ICallavioProcessor>();
        public Dictionary<string, ICallavioProcessor> Processors { get { return _Processors; }
        }

        #endregion Implementation of ISemanticPipelineProcessor

        /// <summary>
        /// Gets or sets the thread dispatcher used when callback to the main thread is called for.
        /// </summary>
        public Dispatcher Dispatcher
        {
            get;
            set;
        }

        List<Subscriber> _Subscribers = new List<Subscriber>();
        /// <summary>
        /// The queue thread rereads this property for every entity, so a replaced list changes
        /// routing from the next entity on; the loop locks whichever list instance it reads.
        /// </summary>
        public List<Subscriber> Subscribers
        {
            get { return _Subscribers; }
            set { _Subscribers = value; }
        }

        public List<Publisher> Publishers { get; internal set; }
        public List<Topic> Topics { get; internal set; }

        public List<TopicProcessingStats> TopicStats { get; internal set; }

        public bool IsRunning { get; internal set; }

        /// <summary>
        /// Starting the queue here means each processor constructed starts another loop thread over
        /// the same static queue and flags.
        /// </summary>
        public SemanticPipelineProcessor(Dispatcher dispatcher, ISystemInformationModel sim)
        {
            Dispatcher = dispatcher;

            SIM = sim;
            TopicStats = new List<TopicProcessingStats>();
            Publishers = new List<Publisher>();
            Topics = new List<Topic>();

            TopicQueueProcessingService.Start(this);
        }

        /// <summary>
        /// Stop raises a flag and waits 250 ms, and the loop checks that flag only between batches.
        /// </summary>
        public void Shutdown()
        {
            IsRunning = false;
            TopicQueueProcessingService.Stop();

            Log.Info(string.Format("Topic Queue Processing Service: Stop signal sent."));

            foreach (var processor in _Processors)
            {
                processor.Value.Shutdown();
            }
        }

        /// <summary>
        /// Does nothing if counters already exist for the name in any letter case, so adding "News"
        /// and then "news" yields one topic. Otherwise it adds the counters and the Topic together,
        /// keeping the two lists in step.
        /// </summary>
        public void AddTopic(string topic, string id)
        {
            var existingTopicStats = TopicStats
                .Where(t => t.Topic.ToLowerInvariant() == topic.ToLowerInvariant())
                .FirstOrDefault();

            if (existingTopicStats != null) return;

            var ts = new TopicProcessingStats
            {
                Topic = topic
            };
            TopicStats.Add(ts);

            var t = new ZALVIRIO.Semantic.Processors.Topic()
            {
                Name = topic,
                Id = id,
                Publishers = new List<Publisher>(),
                Subscribers = new List<Subscriber>()
            };
            Topics.Add(t);
            Log.Info("Added new Topic: \"" + topic + "\"");
        }

        /// <summary>
        /// Gives the topic a fresh GUID string as its Id.
        /// </summary>
        public void AddTopic(string topic)
        {
            var guid = Guid.NewGuid();
            AddTopic(topic, guid.ToString());
        }

        /// <summary>
        /// Method to subscribe or get notified on an event.
        /// </summary>
        /// <param name="onPublishedDelegate"></param>
        /// <param name="topic"></param>
        /// <param name="subscriberName"></param>
        public bool Subscribe(OnPublishedDelegate onPublishedDelegate, string topic, string subscriberName)
        {
           

            Subscriber subscriber = new Subscriber();
            subscriber.Callback = onPublishedDelegate;
            subscriber.Topic = topic;
            subscriber.Name = subscriberName;

            // With semantic processing turned off, the subscriber of this exact name is refused:
            // nothing is registered and false is returned.
            if (SIM.ConfigurationSettings.UseSemanticProcessing == false)
                if (subscriberName == "Keyphrase Extraction Processor") return false;

            // Called with isPublisher false, this only makes sure the topic exists before the
            // subscriber is recorded.
            PublishTopic(topic, subscriberName, false);

            // Each call adds an entry, even for a name already present, and the queue calls back
            // once per entry; only the Topic's own list skips a repeated name.
            lock (_Subscribers)
            {
                _Subscribers.Add(subscriber);
            }

            TryAddSubscriberToTopic(topic, subscriber);

            Log.Info("Added new Subscriber, \"" + subscriber.Name + "\", to Topic: \"" + topic + "\"");
            return true;
        }

        /// <summary>
        /// Looks up the topic by exact name, unlike the counters. A subscriber to "news" after
        /// topic "News" was created is still routed by the queue but is not listed under the Topic.
        /// </summary>
        void TryAddSubscriberToTopic(string topic, Subscriber subscriber)
        {
            var localTopic = Topics.Where(t => t.Name == topic).FirstOrDefault();
            if (localTopic != null)
            {
                if (!localTopic.Subscribers.Any(s => s.Name == subscriber.Name))
                {
                    localTopic.Subscribers.Add(subscriber);
                }
            }
        }

        void TryAddPublisherToTopic(string topic, Publisher publisher)
        {
            var localTopic = Topics.Where(t => t.Name == topic).FirstOrDefault();
            if (localTopic != null)
            {
                if (!localTopic.Publishers.Any(s => s.Name == publisher.Name))
                {
                    localTopic.Publishers.Add(publisher);
                }
            }
        }

        /// <summary>
        /// Creates the topic when no counters match in any case. When isPublisher is set, it also
        /// creates the named publisher or adds the topic to that publisher's list.
        /// </summary>
        void PublishTopic(string topic, string publisherName, bool isPublisher)
        {
            var topicStats = TopicStats.Where(s => s.Topic.ToLowerInvariant() == topic.ToLowerInvariant()).ToList();
            if (topicStats.Count == 0) { AddTopic(topic); }

            if (isPublisher)
            {
                if (!Publishers.Any(p => p.Name == publisherName)) { AddPublisher(publisherName, topic); }
                else
                {
                    AddTopicToPublisher(publisherName, topic);
                }
            }
        }

        /// <summary>
        /// Only an existing publisher is updated, and a topic already in its list is left alone, so
        /// the Topic's publisher list changes once per new publisher and topic pair.
        /// </summary>
        void AddTopicToPublisher(string publisherName, string topic)
        {
            var publisher = Publishers.Where(p => p.Name == publisherName).FirstOrDefault();
            if (publisher != null)
            {
                if (!publisher.Topics.Any(t => t == topic))
                {
                    publisher.Topics.Add(topic);
                    TryAddPublisherToTopic(topic, publisher);
                }
            }
        }

        void AddPublisher(string publisherName, string topic)
        {
            Publisher publisher = new Publisher()
            {
                Name = publisherName,
                Topics = new List<string>() { topic }
            };
            this.Publishers.Add(publisher);
            TryAddPublisherToTopic(topic, publisher);
        }

        /// <summary>
        /// Method to publish or trigger an event.
        /// </summary>
        /// <param name="topic">Topic to push the notification</param>
        public void Publish(IEntity entity, string topic, string publisherName)
        {
            // Registering the topic and publisher first also creates the counters that the lookup
            // below needs.
            PublishTopic(topic, publisherName, true);

            TopicEntity topicEntity = new TopicEntity() { Entity = entity, Topic = topic };
            

            Log.Info("Published Entity to Topic: \"" + topic + "\"");

            var map = TopicStats
                .Where(s => s.Topic.ToLowerInvariant() == topic.ToLowerInvariant())
                .FirstOrDefault();
            // The entity is queued only when counters were found, so TopicEntitiesSent equals the
            // number of entities queued for the topic.
            if (map == null)
            {
                Log.Warning("No stats for topic: \"" + topic + "\"");
                return;
            }

            map.TopicEntitiesSent += 1;
            // Delivery happens later on the queue thread; this call returns without waiting for
            // subscribers.
            TopicQueueProcessingService.Add(topicEntity);

            return;
        }

        /// <summary>
        /// Method to notify the process publishing it was completed to release resources.
        /// </summary>
        /// <param name="topic"></param>
        public void ReportSuccessfulProcessing(IEntity Entity, string topic)
        {
            if (TopicStats != null)
            {
                var topicStats = TopicStats.ToList();
                var map = topicStats
                    .Where(s => s.Topic.ToLowerInvariant() == topic.ToLowerInvariant())
                    .FirstOrDefault();

                // Entity must not be null, since its Title is logged; a topic without counters
                // only produces a warning.
                Log.Info("Successful Processing of Entity \"" + Entity.Title + "\" in Topic: \"" + topic + "\"");

                if (map == null) { Log.Warning("No stats for topic: \"" + topic + "\""); }
                else
                    map.TopicEntitiesProcessed += 1;
            }
        }

        /// <summary>
        /// Method to notify the process publishing it failed to correctly complete.
        /// </summary>
        /// <param name="topic"></param>
        public void ReportFailedProcessing(IEntity Entity, string topic)
        {
            var map = TopicStats
                .Where(s => s.Topic.ToLowerInvariant() == topic.ToLowerInvariant())
                .FirstOrDefault();
            Log.Info("Failed Processing of Entity \"" + Entity.Title + "\" in Topic: \"" + topic + "\"");

            if (map == null)
                Log.Warning("No stats for topic: \"" + topic + "\"");
            else
                map.TopicEntitiesFailedToProcess += 1;
        }

        #region Implementation of ISemanticPipelineProcessor

        public ISystemInformationModel SIM { get; set; }

        #endregion Implementation of ISemanticPipelineProcessor

        /// <summary>
        /// Pausing is checked only between batches, so entities already being drained are still
        /// delivered.
        /// </summary>
        public void Pause()
        {
            TopicQueueProcessingService.Pause();
        }

        public void Continue()
        {
            TopicQueueProcessingService.Continue();
        }

        /// <summary>
        /// A Name that is already registered makes Dictionary.Add throw ArgumentException, and the
        /// log line is then skipped.
        /// </summary>
        public void RegisterProcessor(ICallavioProcessor processor)
        {
            Processors.Add(processor.Name, processor);
            Log.Info(string.Format("Information Processor loaded: \"{0}\"", processor.Name));
        }

        #region Implementation of ISemanticPipelineProcessor

        public bool IsPaused { get { return TopicQueueProcessingService.IsPaused; } }

        #endregion Implementation of ISemanticPipelineProcessor
    }

    /// <summary>
    /// Holds one process-wide queue and its run flags. All of its state is static, so it is shared
    /// by every processor.
    /// </summary>
    public static class TopicQueueProcessingService
    {
        public static int Count = 0;
        private static bool stopped = false;
        private static bool paused = false;
        public static Queue<TopicEntity> ToAdd = new Queue<TopicEntity>();

        public static bool IsStarted { get { return !stopped; } }

        public static bool IsBusy { get; set; }

        public static bool IsPaused { get { return paused; } }

        public static void Add(TopicEntity topicEntity)
        {
            if (topicEntity != null)
            {
                // Publishers enqueue from any thread; the loop dequeues under the same lock.
                lock (ToAdd)
                {
                    ToAdd.Enqueue(topicEntity);
                }
            }
        }

        /// <summary>
        /// Clears the stop flag and starts a background thread at lowest priority, so the thread
        /// does not keep the process alive; the processor reaches Loop as its argument.
        /// </summary>
        public static void Start(SemanticPipelineProcessor processor)
        {
            stopped = false;
            var thread = new Thread(new ParameterizedThreadStart(Loop));
            thread.IsBackground = true;
            thread.Priority = ThreadPriority.Lowest;
            thread.Start(processor);
        }

        public static void Pause()
        {
            paused = true;
        }

        public static void Continue()
        {
            paused = false;
        }

        /// <summary>
        /// Polls every 100 ms. On each pass that is not paused, it drains the whole queue before
        /// sleeping again, so the stop and pause flags are seen only between passes.
        /// </summary>
        private static void Loop(object obj)
        {
            if (obj == null)
            {
                Log.Warning("No SemanticPipelineProcessor was found while starting TopicQueueProcessingService.");
                return;
            }

            // A non-processor argument ends the thread at once, just as null does.
            var processor = obj as SemanticPipelineProcessor;
            if (processor == null)
            {
                Log.Warning("No SemanticPipelineProcessor was found while starting TopicQueueProcessingService.");
                return;
            }

            while (!stopped)
            {
                if (paused)
                {
                    Thread.Sleep(100);
                    continue;
                }

                // The lock is held only to take an entity, so a callback may publish, or wait on a
                // thread that publishes, while it runs.
                if (ToAdd.Count > 0)
                {
                    while (ToAdd.Count > 0)
                    {
                        TopicEntity topicEntity;
                        lock (ToAdd)
                            topicEntity = ToAdd.Dequeue();
                        var subscriberList = processor.Subscribers;
                        List<Subscriber> subscribers;
                        lock (subscriberList)
                        {
                            // The matching subscribers are copied under the list's lock, so
                            // callbacks can subscribe without changing the list being iterated.
                            subscribers = subscriberList
                                .Where(s => s.Topic.ToLowerInvariant() == topicEntity.Topic.ToLowerInvariant())
                                .ToList();
                        }

                        foreach (var subscriber in subscribers)
                        {
                            // An exception from a callback is logged and does not end the loop thread.
                            try
                            {
                                subscriber.Callback(topicEntity.Entity);
                            }
                            catch (Exception ex)
                            {
                                Log.Warning("Subscriber \"" + subscriber.Name + "\" failed on topic \"" + topicEntity.Topic + "\": " + ex.Message);
                            }
                        }

                        Log.Message(Log.Level.Debug, "= [TopicQueueProcessingService] Topic entity \"" + topicEntity.Entity.Title + "\" sent to " + subscribers.Count.ToString() + " \"" + topicEntity.Topic + "\" subscribers.");

                        if (ToAdd.Count == 0)
                            Log.Message(Log.Level.Debug, "= [TopicQueueProcessingService] All topic entities sent to respective subscribers.");

                        // IsBusy stays true from the first delivered entity until the queue is
                        // empty; it is false while the loop is idle or paused.
                        IsBusy = true;
                    }

                    IsBusy = false;
                }

                Thread.Sleep(100);
            }

            Thread.Sleep(100);
        }

        /// <summary>
        /// The 250 ms wait is longer than one 100 ms sleep of the loop, giving an idle loop time to
        /// see the flag; it does not wait for a drain that is running.
        /// </summary>
        public static void Stop()
        {
            stopped = true;
            Thread.Sleep(250);
        }
    }
}
