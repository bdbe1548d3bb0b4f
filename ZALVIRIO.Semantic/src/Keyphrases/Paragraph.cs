/*
 * Groups sentences in order; the list starts empty, so callers can add to it right away.
 */
using System.Collections.Generic;

namespace ZALVIRIO.Semantic.Keyphrases
{
	public class Paragraph
	{
		public List<Sentence> Sentences { get; set; }

		public Paragraph()
		{
			this.Sentences = new List<Sentence>();
		}
	}
}
