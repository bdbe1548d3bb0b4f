// Stand-in for the LanguageDetection library, which no package registry serves. It tells the two languages
// the apps add, English ("eng") and Russian ("rus"), apart by their scripts.
using System.Collections.Generic;
using System.Linq;

namespace LanguageDetection
{
    public class LanguageDetector
    {
        private readonly List<string> _languages = new List<string>();

        public void AddLanguages(params string[] languages) => _languages.AddRange(languages);

        /// <summary>"rus" when most letters of the text are Cyrillic and Russian was added, else "eng" when English was added; null otherwise.</summary>
        public string Detect(string text)
        {
            var letters = (text ?? string.Empty).Where(char.IsLetter).ToList();
            bool cyrillic = letters.Count > 0 && letters.Count(c => c >= '\u0400' && c <= '\u04FF') * 2 > letters.Count;
            string language = cyrillic ? "rus" : "eng";
            return _languages.Contains(language) ? language : null;
        }
    }
}
