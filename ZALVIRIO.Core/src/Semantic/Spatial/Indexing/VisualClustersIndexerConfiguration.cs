/*
 * Holds the settings for visual cluster indexing: four epsilon values, the model to index and an
 * entity reference.
 */
using ZALVIRIO.Core;
using ZALVIRIO.Core.Configuration;

namespace ZALVIRIO.Semantic.Spatial.Indexing
{
    public class VisualClustersIndexerConfiguration : IConfiguration
    {
        public double ProjectSpaceEpsilon { get; set; }
        public double MetaspaceEpsilon { get; set; }
        public double MidEpsilon { get; set; }
        public double BigEpsilon { get; set; }
        public IModel Model { get; set; }
        public EntityRef UID { get; set; }
    }
}
