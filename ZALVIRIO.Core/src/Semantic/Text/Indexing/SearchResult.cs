/*
 * Holds one search hit: the entity and model identifiers plus its score.
 */
namespace ZALVIRIO.Semantic.Text.Indexing
{
    public struct SearchResult
    {
        public string EntityId { get; set; }
        public string ModelId { get; set; }
        public double Score { get; set; }
    }
}
