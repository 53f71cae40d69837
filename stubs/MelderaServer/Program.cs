// Stand-in for the Meldera API server, serving only what the sample calls: the authorization code
// and refresh token grants for one registered client, and a small list of assets.
// Usage: MelderaServer.exe PREFIX CLIENT_ID CLIENT_SECRET, e.g. http://localhost:8085/
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web;

namespace MelderaServer
{
    static class Program
    {
        private const int TokenLifeSeconds = 3600;
        private static readonly string[] Assets = { "Pump 1", "Pump 2", "Boiler", "Chiller", "Fan coil", "Heat meter", "Valve 7" };
        private static readonly Dictionary<string, string> Codes = new Dictionary<string, string>();
        private static readonly HashSet<string> RefreshTokens = new HashSet<string>();
        private static readonly Dictionary<string, DateTime> AccessTokens = new Dictionary<string, DateTime>();
        private static string _clientId;
        private static string _clientSecret;

        static void Main(string[] args)
        {
            _clientId = args[1];
            _clientSecret = args[2];
            var listener = new HttpListener();
            listener.Prefixes.Add(args[0]);
            listener.Start();
            Console.WriteLine("Meldera stand-in listening on " + args[0]);
            while (true)
            {
                var context = listener.GetContext();
                using (var response = context.Response)
                {
                    Serve(context.Request, response);
                    Console.WriteLine("{0} {1} -> {2}", context.Request.HttpMethod, context.Request.Url.PathAndQuery, response.StatusCode);
                }
            }
        }

        private static void Serve(HttpListenerRequest request, HttpListenerResponse response)
        {
            var path = request.Url.AbsolutePath.TrimEnd('/');
            if (request.HttpMethod == "GET" && path.EndsWith("/api/oauth2/authorize"))
                Authorize(request.QueryString, response);
            else if (request.HttpMethod == "POST" && path.EndsWith("/api/oauth2/token"))
                IssueToken(request, response);
            else if (request.HttpMethod == "GET" && path.EndsWith("/api/assets"))
                ListAssets(request, response);
            else
                Write(response, 404, "{\"error\":\"not_found\"}");
        }

        private static void Authorize(NameValueCollection query, HttpListenerResponse response)
        {
            var redirectUri = query["redirect_uri"];
            var answer = new NameValueCollection();
            if (query["client_id"] != _clientId)
                answer["error"] = "unauthorized_client";
            else if (query["response_type"] != "code")
                answer["error"] = "unsupported_response_type";
            else
            {
                answer["code"] = NewToken();
                Codes[answer["code"]] = redirectUri;
            }
            if (query["state"] != null) answer["state"] = query["state"];
            var pairs = answer.AllKeys.Select(key => key + "=" + HttpUtility.UrlEncode(answer[key]));
            response.Redirect(redirectUri + (redirectUri.Contains("?") ? "&" : "?") + string.Join("&", pairs));
        }

        private static void IssueToken(HttpListenerRequest request, HttpListenerResponse response)
        {
            var credentials = Encoding.ASCII.GetBytes(_clientId + ":" + _clientSecret);
            if (request.Headers["Authorization"] != "Basic " + Convert.ToBase64String(credentials))
            {
                Write(response, 401, "{\"error\":\"invalid_client\"}");
                return;
            }
            string body;
            using (var reader = new StreamReader(request.InputStream))
            {
                body = reader.ReadToEnd();
            }
            var form = HttpUtility.ParseQueryString(body);
            var code = form["code"] ?? "";
            var refreshToken = form["refresh_token"] ?? "";
            bool granted;
            if (form["grant_type"] == "authorization_code")
                granted = Codes.ContainsKey(code) && Codes[code] == form["redirect_uri"] && Codes.Remove(code);
            else
                granted = form["grant_type"] == "refresh_token" && RefreshTokens.Remove(refreshToken);
            if (!granted)
            {
                Write(response, 400, "{\"error\":\"invalid_grant\"}");
                return;
            }
            var accessToken = NewToken();
            refreshToken = NewToken();
            AccessTokens[accessToken] = DateTime.UtcNow.AddSeconds(TokenLifeSeconds);
            RefreshTokens.Add(refreshToken);
            Write(response, 200, string.Format(
                "{{\"access_token\":\"{0}\",\"refresh_token\":\"{1}\",\"expires_in\":{2},\"token_type\":\"bearer\"}}",
                accessToken, refreshToken, TokenLifeSeconds));
        }

        private static void ListAssets(HttpListenerRequest request, HttpListenerResponse response)
        {
            var header = request.Headers["Authorization"] ?? "";
            DateTime validUntil;
            if (!header.StartsWith("Bearer ") || !AccessTokens.TryGetValue(header.Substring(7), out validUntil) || validUntil < DateTime.UtcNow)
            {
                Write(response, 401, "{\"error\":\"invalid_token\"}");
                return;
            }
            int size;
            if (!int.TryParse(request.Headers["result-size"], out size)) size = Assets.Length;
            var items = Assets.Take(size).Select((name, i) => string.Format("{{\"id\":{0},\"name\":\"{1}\"}}", i + 1, name));
            Write(response, 200, "[" + string.Join(",", items) + "]");
        }

        private static string NewToken()
        {
            return Guid.NewGuid().ToString("N");
        }

        private static void Write(HttpListenerResponse response, int status, string json)
        {
            var data = Encoding.UTF8.GetBytes(json);
            response.StatusCode = status;
            response.ContentType = "application/json";
            response.ContentLength64 = data.Length;
            response.OutputStream.Write(data, 0, data.Length);
        }
    }
}
