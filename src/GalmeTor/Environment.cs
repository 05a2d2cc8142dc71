/*
 * Holds one backend target as a fixed set of API endpoint, API key and web page address.
 */
namespace GalmeTor
{
    internal sealed class Environment
    {
        public readonly string Endpoint;
        public readonly string ApiKey;
        public readonly string WebUrl;

        public Environment(string endpoint, string apiKey, string webUrl)
        {
            Endpoint = endpoint;
            ApiKey = apiKey;
            WebUrl = webUrl;
        }
    }
}
