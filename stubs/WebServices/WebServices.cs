// Local replacements of the web services the apps call, which can't be reached from here: Dandelion's entity
// extraction and wiki search, a DeepPavlov entity extraction service, and the part of the Slack Web API the
// Slack app calls. Each answers on 127.0.0.1 in the service's own shapes; the extraction services compute their
// answers from the text they are sent: the entities are the text's capitalised phrases, typed by simple cues, and
// Dandelion's wiki search finds among the entities it has extracted.
// Start one with:  ZALVIRIO.WebServices dandelion <port> <token>
//                  ZALVIRIO.WebServices deeppavlov <port>
//                  ZALVIRIO.WebServices slack <port> <bot token> [channel ...]
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ZALVIRIO.WebServices
{
    /// <summary>The entities of a text: its runs of capitalised words, typed by the words around them, each with its sentence.</summary>
    public static class TextAnalyzer
    {
        // Within a sentence a full stop before the next word ends an abbreviation ("Dr. Smith"), so it joins the phrase.
        private static readonly Regex Phrase = new Regex(@"\b\p{Lu}[\p{L}'-]*(?:\.\p{Lu}[\p{L}'-]*)*(?:\.?\s+(?:(?:of|de|van|von|the)\s+)?\p{Lu}[\p{L}'-]*(?:\.\p{Lu}[\p{L}'-]*)*)*");
        private static readonly Regex SentenceBreak = new Regex(@"(?<=[.!?])(?<!\b(?:Mr|Mrs|Ms|Dr|Prof|St)\.)\s+|[\r\n]+");
        private static readonly string[] OrganisationWords = { "Inc", "Ltd", "Corp", "Company", "University", "Bank", "Group", "Institute", "Council" };
        private static readonly string[] PlaceCues = { "in", "at", "from", "to", "near", "в", "во", "на", "из" };
        // Words that are capitalised only because they begin a sentence.
        private static readonly string[] SentenceStarts =
        {
            "The", "A", "An", "This", "That", "These", "Those", "It", "He", "She", "We", "They", "I", "His", "Her", "Its", "Our", "Their", "My",
            "In", "At", "From", "To", "Near", "On", "After", "Before", "When", "While", "Then", "There", "Here", "But", "And", "So", "If", "As",
            "Also", "Yesterday", "Today", "Tomorrow", "Last", "Next", "Every", "Some", "However", "Recently", "Finally",
            "В", "Во", "На", "Из", "Вчера", "Сегодня", "Завтра", "Потом", "Когда", "Но", "И", "А", "Он", "Она", "Они", "Мы", "Это"
        };

        public static IEnumerable<(string Title, string Type, double Confidence, string Sentence)> Entities(string text)
        {
            foreach (string sentence in SentenceBreak.Split(text ?? string.Empty).Select(s => s.Trim()).Where(s => s.Length > 0))
                foreach (Match match in Phrase.Matches(sentence))
                {
                    var words = match.Value.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                    string before = sentence.Substring(0, match.Index).TrimEnd().Split(' ').LastOrDefault()?.ToLowerInvariant();
                    if (match.Index == 0 && SentenceStarts.Contains(words[0]))
                    {
                        before = words[0].ToLowerInvariant();
                        words.RemoveAt(0);
                    }
                    if (words.Count == 0)
                        continue;
                    string type = words.Any(w => OrganisationWords.Contains(w)) ? "Organisation"
                        : PlaceCues.Contains(before) ? "Place"
                        : words.Count >= 2 ? "Person"
                        : "Thing";
                    yield return (string.Join(" ", words), type, type == "Thing" ? 0.5 : 0.8, sentence);
                }
        }

        /// <summary>The language of a sentence, told by its script: Russian when it has Cyrillic letters, else English.</summary>
        public static string LanguageOf(string text) => Regex.IsMatch(text ?? string.Empty, @"\p{IsCyrillic}") ? "ru" : "en";

        public static int IdOf(string title) => Math.Abs(title.ToLowerInvariant().Aggregate(17, (h, c) => unchecked(h * 31 + c))) % 10000000;

        public static JObject Describe(string title, string type, string id, string sentence)
            => new JObject
            {
                ["id"] = id,
                ["title"] = title,
                ["types"] = new JArray("http://dbpedia.org/ontology/" + type),
                ["abstract"] = sentence,
                ["image"] = new JObject { ["thumbnail"] = "" },
                ["lod"] = new JObject
                {
                    ["dbpedia"] = "http://dbpedia.org/resource/" + title.Replace(' ', '_'),
                    ["wikipedia"] = "http://en.wikipedia.org/wiki/" + title.Replace(' ', '_')
                }
            };
    }

    /// <summary>An HTTP server on 127.0.0.1 that answers each request with a status and a JSON body.</summary>
    public abstract class LocalService : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();

        protected LocalService(int port)
        {
            Port = port;
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        }

        public int Port { get; }
        public string BaseAddress => $"http://127.0.0.1:{Port}";

        public LocalService Start()
        {
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
            return this;
        }

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = _listener.GetContext(); }
                catch (HttpListenerException) { return; }
                catch (ObjectDisposedException) { return; }
                try
                {
                    string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
                    var (status, answer) = Answer(context.Request, body);
                    byte[] bytes = Encoding.UTF8.GetBytes(answer.ToString(Formatting.None));
                    context.Response.StatusCode = (int)status;
                    context.Response.ContentType = "application/json";
                    context.Response.ContentLength64 = bytes.Length;
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    context.Response.Close();
                }
                // A request the listener has already answered (one with no length, say) or a client gone.
                catch (Exception exc) when (exc is ObjectDisposedException || exc is HttpListenerException || exc is IOException)
                {
                }
            }
        }

        protected abstract (HttpStatusCode, JToken) Answer(HttpListenerRequest request, string body);

        public void Dispose() => _listener.Close();

        /// <summary>A free port on this machine.</summary>
        public static int FreePort()
        {
            var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public static void Main(string[] args)
        {
            int port = args.Length > 1 ? int.Parse(args[1]) : FreePort();
            string token = args.Length > 2 ? args[2] : "token";
            using LocalService service = args.FirstOrDefault() == "deeppavlov" ? new DeepPavlovService(port)
                : args.FirstOrDefault() == "slack" ? new SlackService(port, token, args.Skip(3).DefaultIfEmpty("general").ToArray())
                : (LocalService)new DandelionService(port, token);
            service.Start();
            Console.WriteLine("Listening on " + service.BaseAddress + "; Ctrl+C stops.");
            Thread.Sleep(Timeout.Infinite);
        }
    }

    /// <summary>
    /// Dandelion: entity extraction (/datatxt/nex/v1) and wiki search (/datagraph/wikisearch/v1), for one token. The
    /// search finds, in the language asked for, the entities extracted so far whose titles hold every word searched.
    /// </summary>
    public class DandelionService : LocalService
    {
        private readonly string _token;
        private readonly System.Collections.Concurrent.ConcurrentDictionary<string, (string Type, string Sentence, string Language)> _known
            = new System.Collections.Concurrent.ConcurrentDictionary<string, (string, string, string)>();

        public DandelionService(int port, string token) : base(port) => _token = token;

        protected override (HttpStatusCode, JToken) Answer(HttpListenerRequest request, string body)
        {
            var form = HttpUtility.ParseQueryString(body);
            string Value(string name) => form[name] ?? request.QueryString[name];
            if (Value("token") != _token)
                return (HttpStatusCode.Unauthorized, new JObject { ["error"] = true, ["message"] = "Invalid token" });
            string text = Value("text") ?? string.Empty;
            string path = request.Url.AbsolutePath.TrimEnd('/');
            if (path == "/datatxt/nex/v1")
            {
                if (text.Length > 1048576)
                    return (HttpStatusCode.RequestEntityTooLarge, new JObject());
                var entities = TextAnalyzer.Entities(text).GroupBy(e => e.Title).Select(g => g.First()).ToList();
                foreach (var entity in entities)
                    _known.TryAdd(entity.Title, (entity.Type, entity.Sentence, TextAnalyzer.LanguageOf(entity.Sentence)));
                return (HttpStatusCode.OK, new JObject { ["annotations"] = new JArray(entities.Select(e => Item(e.Title, e.Type, e.Sentence, e.Confidence))) });
            }
            if (path == "/datagraph/wikisearch/v1")
            {
                string lang = Value("lang") ?? "en";
                var terms = text.ToLowerInvariant().Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                int limit = int.TryParse(Value("limit"), out int l) ? l : 50;
                var found = _known.Where(k => k.Value.Language == lang && terms.Length > 0
                        && terms.All(t => k.Key.ToLowerInvariant().Split(' ').Any(w => w.StartsWith(t))))
                    .OrderBy(k => k.Key).Take(limit).Select(k => Item(k.Key, k.Value.Type, k.Value.Sentence, null));
                return (HttpStatusCode.OK, new JObject { ["entities"] = new JArray(found) });
            }
            return (HttpStatusCode.NotFound, new JObject());
        }

        private static JObject Item(string title, string type, string sentence, double? confidence)
        {
            var item = TextAnalyzer.Describe(title, type, null, sentence);
            item["id"] = TextAnalyzer.IdOf(title);
            if (confidence != null)
                item["confidence"] = confidence;
            return item;
        }
    }

    /// <summary>DeepPavlov: entity extraction from the JSON text posted to its address.</summary>
    public class DeepPavlovService : LocalService
    {
        public DeepPavlovService(int port) : base(port)
        {
        }

        protected override (HttpStatusCode, JToken) Answer(HttpListenerRequest request, string body)
        {
            JObject query;
            try { query = JObject.Parse(body); }
            catch (JsonException) { return (HttpStatusCode.BadRequest, new JObject()); }
            var items = new JArray(TextAnalyzer.Entities((string)query["text"]).GroupBy(e => e.Title).Select(g =>
            {
                var item = TextAnalyzer.Describe(g.Key, g.First().Type, "Q" + TextAnalyzer.IdOf(g.Key), g.First().Sentence);
                item["confidence"] = g.First().Confidence;
                item["extras"] = new JArray();
                return item;
            }));
            return (HttpStatusCode.OK, new JObject { ["annotations"] = items, ["entities"] = items.DeepClone() });
        }
    }

    /// <summary>The Slack Web API: auth.test for the bot token, and conversations.list of the channels it keeps (the bot is a member of each).</summary>
    public class SlackService : LocalService
    {
        private readonly string _botToken;
        private readonly string[] _channels;

        public SlackService(int port, string botToken, params string[] channels) : base(port)
        {
            _botToken = botToken;
            _channels = channels;
        }

        protected override (HttpStatusCode, JToken) Answer(HttpListenerRequest request, string body)
        {
            if (request.Headers["Authorization"] != "Bearer " + _botToken)
                return (HttpStatusCode.OK, new JObject { ["ok"] = false, ["error"] = "invalid_auth" });
            switch (request.Url.AbsolutePath.TrimEnd('/'))
            {
                case "/api/auth.test":
                    return (HttpStatusCode.OK, new JObject { ["ok"] = true, ["url"] = BaseAddress + "/", ["team"] = "Workspace", ["user"] = "bot", ["team_id"] = "T1", ["user_id"] = "U1" });
                case "/api/conversations.list":
                    int limit = int.TryParse(HttpUtility.ParseQueryString(body)["limit"], out int l) ? l : 100;
                    var channels = _channels.Take(limit).Select((name, i) => new JObject
                    {
                        ["id"] = "C" + (i + 1), ["name"] = name, ["is_channel"] = true, ["is_member"] = true, ["is_archived"] = false
                    });
                    return (HttpStatusCode.OK, new JObject { ["ok"] = true, ["channels"] = new JArray(channels), ["response_metadata"] = new JObject { ["next_cursor"] = "" } });
                default:
                    return (HttpStatusCode.OK, new JObject { ["ok"] = false, ["error"] = "unknown_method" });
            }
        }
    }
}
