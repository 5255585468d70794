/*
 * Sends JSON synchronously: Post builds a new HttpClient per call with the given Authorization
 * header and a JSON Accept header, posts the body as UTF-8 JSON, blocks until the reply text is
 * read and returns it. PostAndParseAsJObject parses that text into a JObject.
 */
namespace Renlerio.MPC.Utilities.DynamicServiceProxy
{
    public static class JsonHttpClient
    {
        public static string Post(string url, string body, string headerAuthorization)
        {
            using (var client = new System.Net.Http.HttpClient())
            {
                client.DefaultRequestHeaders.Add("Authorization", headerAuthorization);

                client.DefaultRequestHeaders.Accept.Add(
                   new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
                var content = new System.Net.Http.StringContent(body, System.Text.Encoding.UTF8, "application/json");

                // The status is not checked, so an error reply's body is returned like any other;
                // transport failures surface from Wait as AggregateException.
                var response = client.PostAsync(url, content);
                response.Wait();
                var result = response.Result.Content.ReadAsStringAsync();
                result.Wait();

                return result.Result;

            }
        }

        public static Newtonsoft.Json.Linq.JObject PostAndParseAsJObject(string url, string body, string headerAuthorization)
        {
            return Newtonsoft.Json.Linq.JObject.Parse(Post(url, body, headerAuthorization));
        }
    }
}
