/*
 * Finds runs of two to five capitalized or digit-led tokens, allowing up to two lowercase words of
 * 1–3 letters between tokens, and counts each exact run. One compiled regex is shared by all
 * calls; Extract tallies matches in a dictionary, then projects them to Title objects.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace ZALVIRIO.Semantic.Processors.Text.Extraction
{
	public static class TitleExtractor
	{
		private static Regex regtitle;

		static TitleExtractor()
		{
			// The token group is greedy, so "Data Mining and Data Mining" is one match with count
			// 1, not two.
			regtitle = new Regex("(?<=(\\s|^))[A-Z\\.0-9][A-Za-z0-9]*?[\\.\\-]*[A-Za-z0-9]+?((\\s[a-z]{1,3}){0,2}\\s[A-Z\\.0-9][A-Za-z0-9]*?[\\.\\-]*[A-Za-z0-9]+?){1,4}(?=(\\.|\\?|!|\\s|$))", RegexOptions.Compiled | RegexOptions.Multiline);
		}

		public static IEnumerable<ZALVIRIO.Semantic.Keyphrases.Title> Extract(string content)
		{
			Dictionary<string, int> aDictionary = new Dictionary<string, int>();
			MatchCollection matchCollection = ZALVIRIO.Semantic.Processors.Text.Extraction.TitleExtractor.regtitle.Matches(content);

			foreach (Match match in matchCollection)
			{
				if (!aDictionary.ContainsKey(match.Value))
					aDictionary.Add(match.Value, 0);

				aDictionary[match.Value]++;
			}

			// This query is deferred, so each enumeration builds new Title objects from the
			// finished dictionary.
			IEnumerable<ZALVIRIO.Semantic.Keyphrases.Title> enumerable = from n in aDictionary
																   select new ZALVIRIO.Semantic.Keyphrases.Title
																   {
																	   Text = n.Key,
																	   Count = n.Value
																   };
			return enumerable;
		}
	}
}
