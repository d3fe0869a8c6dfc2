// Stand-in for the PHP libraries Guzzle (GuzzleHttp) and PSR-7 (Psr.Http.Message), which NuGet does not serve:
// requests go through .NET's HttpClient, and a 5xx answer throws ServerException, as in Guzzle.
using Pchp.Core;
using Psr.Http.Message;

namespace Psr.Http.Message
{
    public interface ResponseInterface
    {
        PhpValue getBody();
    }
}

namespace GuzzleHttp
{
    public class Client
    {
        static readonly HttpClient http = new();
        readonly Context ctx;

        public Client(Context ctx, PhpArray config) => this.ctx = ctx;

        // Sends options['form_params'] form-encoded, a nested array as name[key]=value.
        public ResponseInterface request(string method, string uri, PhpArray options)
        {
            var form = new List<KeyValuePair<string, string>>();
            // Only form_params is read from the options; other Guzzle options, such as headers,
            // json or query, are ignored here.
            AddFields(form, null, options.GetItemValue(new IntStringKey("form_params")).ToArray());
            using var answer = http.Send(new HttpRequestMessage(new HttpMethod(method), uri) { Content = new FormUrlEncodedContent(form) });
            var response = new Response(new StreamReader(answer.Content.ReadAsStream()).ReadToEnd());
            var status = (int)answer.StatusCode;
            // A 4xx answer returns normally here, whereas Guzzle by default throws ClientException
            // for it.
            if (status >= 500)
                throw new Exception.ServerException($"Server error: `{method} {uri}` resulted in a `{status} {answer.ReasonPhrase}` response", response);
            return response;
        }

        void AddFields(List<KeyValuePair<string, string>> form, string prefix, PhpArray fields)
        {
            foreach (var (key, value) in fields)
            {
                var name = prefix == null ? key.ToString() : $"{prefix}[{key}]";
                if (value.Object is PhpArray nested) AddFields(form, name, nested);
                else form.Add(new(name, value.ToString(ctx)));
            }
        }
    }

    class Response(string body) : ResponseInterface
    {
        public PhpValue getBody() => body;
    }
}

namespace GuzzleHttp.Exception
{
    public class BadResponseException(string message, ResponseInterface response) : Pchp.Library.Spl.Exception(message, 0, null)
    {
        public ResponseInterface getResponse() => response;
    }

    public class ServerException(string message, ResponseInterface response) : BadResponseException(message, response);
}
