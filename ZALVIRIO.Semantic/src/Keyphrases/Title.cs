/*
 * Pairs a text with a count; TitleExtractor stores each distinct match and its number of
 * occurrences here.
 */
namespace ZALVIRIO.Semantic.Keyphrases
{
	public class Title
	{
		public string Text { get; set; }

		public int Count { get; set; }
	}
}
