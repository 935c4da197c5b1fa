// Stand-in for the Azure REST API: the token endpoint and the Resource Manager reads that
// AzureManager makes, served on HttpListener from one JSON data file (credentials, and objects
// that keep Azure's id form). Not Azure; it answers only those calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace AzureStub
{
    public class AzureStandIn : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly HashSet<string> issuedTokens = new HashSet<string>();
        private readonly JArray credentials;
        private readonly List<JObject> objects;
        private readonly int pageSize;
        private readonly int requestLimit;
        private int reads;

        /// <summary>
        /// Serves dataFile at prefix, e.g. "http://127.0.0.1:5080/". The file holds
        /// {"pageSize": n, "credentials": [{tenant, clientId, clientSecret}], "objects": [{"id": ...}]}, and
        /// may hold "requestLimit": n, the reads it answers before it throttles every later one (429).
        /// </summary>
        public AzureStandIn(string prefix, string dataFile)
        {
            JObject data = JObject.Parse(File.ReadAllText(dataFile));
            credentials = (JArray)data["credentials"];
            objects = data["objects"].Children<JObject>().ToList();
            pageSize = (int?)data["pageSize"] ?? 100;
            requestLimit = (int?)data["requestLimit"] ?? 0;
            listener.Prefixes.Add(prefix);
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public static void Main(string[] args)
        {
            string dataFile = args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "azure-data.json");
            string prefix = args.Length > 1 ? args[1] : "http://127.0.0.1:5080/";
            using (new AzureStandIn(prefix, dataFile))
            {
                Console.WriteLine("Azure stand-in serving " + dataFile + " at " + prefix);
                Thread.Sleep(Timeout.Infinite);
            }
        }

        public void Dispose()
        {
            listener.Close();
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                int status;
                string body;
                try
                {
                    status = Answer(context.Request, out body);
                }
                catch (Exception e)
                {
                    status = 500;
                    body = new JObject { ["error"] = e.Message }.ToString();
                }
                byte[] bytes = Encoding.UTF8.GetBytes(body);
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        private int Answer(HttpListenerRequest request, out string body)
        {
            string path = Uri.UnescapeDataString(request.Url.AbsolutePath).Trim('/');
            string[] segments = path.Split('/');

            if (request.HttpMethod == "POST" && segments.Length == 3 && segments[1] == "oauth2" && segments[2] == "token")
            {
                return Token(segments[0], ReadForm(request), out body);
            }

            body = Error("Unauthorized");
            string authorization = request.Headers["Authorization"] ?? "";
            if (request.HttpMethod != "GET" || !authorization.StartsWith("Bearer ") || !issuedTokens.Contains(authorization.Substring(7)))
            {
                return 401;
            }
            if (requestLimit > 0 && ++reads > requestLimit)
            {
                body = Error("TooManyRequests");
                return 429;
            }
            string apiVersion = request.QueryString["api-version"];
            if (string.IsNullOrEmpty(apiVersion))
            {
                body = Error("MissingApiVersionParameter");
                return 400;
            }

            List<JObject> found;
            if (segments.Length >= 5 && Same(segments[0], "subscriptions") && Same(segments[2], "providers"))
            {
                // Every resource of that type in the subscription, whatever its resource group.
                string type = string.Join("/", segments.Skip(3));
                string scope = "/subscriptions/" + segments[1] + "/";
                found = objects.Where(o => Id(o).StartsWith(scope, StringComparison.OrdinalIgnoreCase) && Same(TypeOf(Id(o)), type)).ToList();
            }
            else
            {
                string id = "/" + path;
                JObject single = objects.FirstOrDefault(o => Same(Id(o), id));
                if (single != null)
                {
                    body = single.ToString();
                    return 200;
                }
                found = objects.Where(o => Same(Id(o).Substring(0, Id(o).LastIndexOf('/')), id)).ToList();
            }

            // A list with no match gets 404 here, while Azure answers a list call under an
            // existing subscription or resource group with 200 and an empty value array.
            if (found.Count == 0)
            {
                body = Error("NotFound");
                return 404;
            }
            int skip = int.TryParse(request.QueryString["$skiptoken"], out int n) ? n : 0;
            JObject page = new JObject { ["value"] = new JArray(found.Skip(skip).Take(pageSize)) };
            if (skip + pageSize < found.Count)
            {
                page["nextLink"] = request.Url.GetLeftPart(UriPartial.Path) + "?api-version=" + Uri.EscapeDataString(apiVersion) + "&$skiptoken=" + (skip + pageSize);
            }
            body = page.ToString();
            return 200;
        }

        private int Token(string tenant, Dictionary<string, string> form, out string body)
        {
            bool known = form.TryGetValue("grant_type", out string grant) && grant == "client_credentials"
                && form.TryGetValue("client_id", out string id) && form.TryGetValue("client_secret", out string secret)
                && credentials.Any(c => (string)c["tenant"] == tenant && (string)c["clientId"] == id && (string)c["clientSecret"] == secret);
            if (!known)
            {
                body = new JObject { ["error"] = "invalid_client" }.ToString();
                return 401;
            }
            string token = Guid.NewGuid().ToString("N");
            issuedTokens.Add(token);
            body = new JObject { ["token_type"] = "Bearer", ["expires_in"] = 3599, ["access_token"] = token }.ToString();
            return 200;
        }

        private static Dictionary<string, string> ReadForm(HttpListenerRequest request)
        {
            string text;
            using (StreamReader reader = new StreamReader(request.InputStream, Encoding.UTF8))
            {
                text = reader.ReadToEnd();
            }
            return text.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(pair => pair.Split(new[] { '=' }, 2))
                .ToDictionary(kv => Decode(kv[0]), kv => kv.Length > 1 ? Decode(kv[1]) : "");
        }

        private static string Decode(string text)
        {
            return Uri.UnescapeDataString(text.Replace('+', ' '));
        }

        private static string Id(JObject o)
        {
            return (string)o["id"];
        }

        /// <summary>
        /// The resource type of an id: ".../providers/Ns/type/name/child/name" gives "Ns/type/child".
        /// </summary>
        private static string TypeOf(string id)
        {
            int at = id.LastIndexOf("/providers/", StringComparison.OrdinalIgnoreCase);
            if (at < 0)
            {
                return "";
            }
            string[] parts = id.Substring(at + "/providers/".Length).Split('/');
            return parts[0] + string.Concat(parts.Skip(1).Where((part, i) => i % 2 == 0).Select(part => "/" + part));
        }

        private static bool Same(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        private static string Error(string code)
        {
            return new JObject { ["error"] = new JObject { ["code"] = code } }.ToString();
        }
    }
}
