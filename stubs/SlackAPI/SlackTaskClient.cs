// Stand-in for the SlackAPI client library, which no package registry serves: the calls this program makes
// (auth.test and conversations.list), sent to the Slack Web API at APIBaseLocation with the bot token as a
// bearer token, and the answers read as the Web API gives them.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Newtonsoft.Json;
using SlackAPI.RPCMessages;

namespace SlackAPI
{
    public class Response
    {
        public bool ok;
        public string error;
    }

    public class AuthTestResponse : Response
    {
        public string url;
        public string team;
        public string user;
        public string team_id;
        public string user_id;
    }

    public class Channel
    {
        public string id;
        public string name;
        public bool is_channel;
        public bool is_member;
        public bool is_archived;
    }

    public class SlackTaskClient
    {
        private static readonly HttpClient Http = new HttpClient();
        private readonly string _token;

        /// <summary>The Web API's address, ending with a slash.</summary>
        public static string APIBaseLocation { get; set; } = "https://slack.com/api/";

        public SlackTaskClient(string token) => _token = token;

        private async Task<T> CallAsync<T>(string method, Dictionary<string, string> parameters)
        {
            var request = new HttpRequestMessage(parameters == null ? HttpMethod.Get : HttpMethod.Post, APIBaseLocation + method);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);
            if (parameters != null)
                request.Content = new FormUrlEncodedContent(parameters);
            using (var response = await Http.SendAsync(request))
                return JsonConvert.DeserializeObject<T>(await response.Content.ReadAsStringAsync());
        }

        public Task<AuthTestResponse> TestAuthAsync() => CallAsync<AuthTestResponse>("auth.test", null);

        public Task<ConversationsListResponse> GetConversationsListAsync(string cursor = "", bool ExcludeArchived = true, int limit = 100, string[] types = null)
        {
            var parameters = new Dictionary<string, string> { ["exclude_archived"] = ExcludeArchived ? "1" : "0", ["limit"] = limit.ToString() };
            if (!string.IsNullOrEmpty(cursor))
                parameters["cursor"] = cursor;
            if (types != null)
                parameters["types"] = string.Join(",", types);
            return CallAsync<ConversationsListResponse>("conversations.list", parameters);
        }
    }
}

namespace SlackAPI.RPCMessages
{
    public class ConversationsListResponse : Response
    {
        public Channel[] channels;
    }
}
