/*
 * Checks that extracted titles are keyed by their exact text with a count for each. The repeated
 * phrase counts twice and the place name once, and nothing from the rest of the sentence or the
 * all-lowercase line counts.
 */
using System.Linq;
using Xunit;
using ZALVIRIO.Semantic.Processors.Text.Extraction;

namespace ZALVIRIO.Tests
{
    public class KeyphrasesTests
    {
        [Fact]
        public void TitlesAreCountedByExactText()
        {
            var titles = TitleExtractor.Extract("We read Lord of the Rings twice, and Lord of the Rings again, near New York.\nsmall words only here")
                .ToDictionary(t => t.Text, t => t.Count);

            Assert.Equal(2, titles["Lord of the Rings"]);
            Assert.Equal(1, titles["New York"]);
            Assert.Equal(2, titles.Count);
        }
    }
}
