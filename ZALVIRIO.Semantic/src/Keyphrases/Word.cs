/*
 * Holds one word's text and its Stem string; both stay null until assigned.
 */
namespace ZALVIRIO.Semantic.Keyphrases
{
	public class Word
	{
		public string Text { get; set; }

		public string Stem { get; set; }
	}
}
