/*
 * Holds a sentence's words in order, starting from an empty list.
 */
using System.Collections.Generic;

namespace ZALVIRIO.Semantic.Keyphrases
{
	public class Sentence
	{
		public List<Word> Words { get; set; }

		public Sentence()
		{
			this.Words = new List<Word>();
		}
	}
}
