using System.Collections.Generic;
using ZALVIRIO.Core;

namespace ZALVIRIO.Plugins
{
    public delegate void OnPublishedDelegate(IEntity entity);

    /// <summary>A plug-in that extracts the text of an entity's file.</summary>
    public interface IFullTextSearchExtractionProcessor
    {
        bool CanExtractFromKind(string kind, string fullPath);
        System.Threading.Tasks.Task<FullTextExtractionResult> TryExtract(IEntity entity);
    }

    public class FullTextExtractionResult
    {
        public bool Succeeded { get; set; }
        public string FullText { get; set; }
    }

    /// <summary>A processor plug-in of the semantic pipeline.</summary>
    public interface ICallavioProcessor
    {
        string Name { get; set; }
        string Status { get; }
        void Initialize(ISemanticPipelineProcessor processor);
        void Shutdown();
    }

    /// <summary>The semantic pipeline: processors subscribe to topics, and entities published on a topic reach its subscribers.</summary>
    public interface ISemanticPipelineProcessor
    {
        Dictionary<string, ICallavioProcessor> Processors { get; }
        ISystemInformationModel SIM { get; set; }
        bool IsPaused { get; }
        bool Subscribe(OnPublishedDelegate onPublishedDelegate, string topic, string subscriberName);
        void Publish(IEntity entity, string topic, string publisherName);
        void ReportSuccessfulProcessing(IEntity Entity, string topic);
        void ReportFailedProcessing(IEntity Entity, string topic);
        void RegisterProcessor(ICallavioProcessor processor);
        void Pause();
        void Continue();
        void Shutdown();
    }
}

namespace ZALVIRIO.Core.Models
{
    public interface ITopicEntity
    {
        string Topic { get; set; }
        IEntity Entity { get; set; }
    }
}
