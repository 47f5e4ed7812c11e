// Stand-in for the Jalnovel identity server and the Jalnovel Web API, for running and testing the
// Tool Tag Manager on this machine. It is not either server: sign-in succeeds at once, tokens are
// unsigned JWTs, and the Web API answers from a JSON data file.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace JalnovelServer
{
    /// <summary>
    /// Serves, on http://localhost:PORT/:
    /// GET /connect/authorize (signs in the user named by login_hint, else the data file's first
    /// user, and redirects to redirect_uri with code, id_token, access_token and state in the
    /// fragment); POST /connect/token (grant types authorization_code and refresh_token);
    /// and, with a bearer access token it issued, GET /api/resellers, /api/customers,
    /// /api/resellers/{id}/customers, /api/manufacturers, /api/customers/{id}/tools and
    /// POST /api/appuserversions.
    /// </summary>
    public class StandInServer : IDisposable
    {
        private const int TokenLifetimeSeconds = 3600;

        private readonly JObject data;
        private readonly string issuer;
        private readonly HttpListener listener = new HttpListener();
        private readonly ConcurrentDictionary<string, JObject> codes = new ConcurrentDictionary<string, JObject>();
        private readonly ConcurrentDictionary<string, string> refreshTokens = new ConcurrentDictionary<string, string>();
        private readonly ConcurrentDictionary<string, Tuple<string, DateTime>> accessTokens = new ConcurrentDictionary<string, Tuple<string, DateTime>>();

        public StandInServer(int port, string dataFile)
        {
            this.data = JObject.Parse(File.ReadAllText(dataFile));
            this.issuer = $"http://localhost:{port}";
            this.listener.Prefixes.Add(this.issuer + "/");
        }

        public void Start()
        {
            this.listener.Start();
            Task.Run(async () =>
            {
                while (this.listener.IsListening)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = await this.listener.GetContextAsync();
                    }
                    catch (Exception) when (!this.listener.IsListening)
                    {
                        return;
                    }

                    this.Handle(context);
                }
            });
        }

        public void Dispose()
        {
            this.listener.Close();
        }

        private static string Base64Url(string text)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(text)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        private static long Now()
        {
            return DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        }

        private static void Send(HttpListenerResponse response, int status, object body = null)
        {
            response.StatusCode = status;
            if (body != null)
            {
                var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(body));
                response.ContentType = "application/json";
                response.OutputStream.Write(bytes, 0, bytes.Length);
            }

            response.Close();
        }

        private void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            var path = request.Url.AbsolutePath.TrimEnd('/').Split('/').Skip(1).ToArray();
            Console.WriteLine($"{request.HttpMethod} {request.Url.AbsolutePath}");
            try
            {
                if (path.Length == 2 && path[0] == "connect" && path[1] == "authorize")
                {
                    this.Authorize(context);
                }
                else if (path.Length == 2 && path[0] == "connect" && path[1] == "token" && request.HttpMethod == "POST")
                {
                    this.Token(context);
                }
                else if (path.Length > 1 && path[0] == "api")
                {
                    this.Api(context, path.Skip(1).ToArray());
                }
                else
                {
                    Send(context.Response, 404);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                Send(context.Response, 500);
            }
        }

        private void Authorize(HttpListenerContext context)
        {
            var query = context.Request.QueryString;
            var users = (JArray)this.data["users"];
            var user = users.FirstOrDefault(u => (string)u["name"] == query["login_hint"]) ?? users.First();
            if (string.IsNullOrEmpty(query["redirect_uri"]))
            {
                Send(context.Response, 400, new { error = "invalid_request" });
                return;
            }

            var code = Guid.NewGuid().ToString("N");
            this.codes[code] = new JObject { ["user"] = user["name"], ["nonce"] = query["nonce"], ["scope"] = query["scope"] };
            var accessToken = this.IssueAccessToken((string)user["name"], query["client_id"], query["scope"]);
            var fragment = HttpUtility.ParseQueryString(string.Empty);
            fragment["code"] = code;
            fragment["id_token"] = this.IssueIdentityToken((string)user["name"], query["client_id"], query["nonce"], accessToken);
            fragment["access_token"] = accessToken;
            fragment["token_type"] = "Bearer";
            fragment["expires_in"] = TokenLifetimeSeconds.ToString();
            fragment["scope"] = query["scope"];
            fragment["state"] = query["state"];
            context.Response.Redirect(query["redirect_uri"] + "#" + fragment);
            context.Response.Close();
        }

        private void Token(HttpListenerContext context)
        {
            string body;
            using (var reader = new StreamReader(context.Request.InputStream))
            {
                body = reader.ReadToEnd();
            }

            var form = HttpUtility.ParseQueryString(body);
            var basic = context.Request.Headers["Authorization"] ?? string.Empty;
            // Only the client id is read from a Basic header, and the secret is dropped unchecked.
            // Nothing compares redirect_uri with the one the code was issued for. OAuth 2.0
            // requires a confidential client to authenticate here, and a redirect_uri sent at
            // authorize to match.
            var clientId = form["client_id"] ?? (basic.StartsWith("Basic ")
                ? Uri.UnescapeDataString(Encoding.UTF8.GetString(Convert.FromBase64String(basic.Substring(6))).Split(':')[0])
                : string.Empty);
            JObject grant;
            string user;
            if (form["grant_type"] == "authorization_code" && this.codes.TryRemove(form["code"] ?? string.Empty, out grant))
            {
                user = (string)grant["user"];
                var accessToken = this.IssueAccessToken(user, clientId, (string)grant["scope"]);
                var refreshToken = Guid.NewGuid().ToString("N");
                this.refreshTokens[refreshToken] = user;
                Send(context.Response, 200, new
                {
                    id_token = this.IssueIdentityToken(user, clientId, (string)grant["nonce"], accessToken),
                    access_token = accessToken,
                    expires_in = TokenLifetimeSeconds,
                    token_type = "Bearer",
                    refresh_token = refreshToken,
                });
            }
            else if (form["grant_type"] == "refresh_token" && this.refreshTokens.TryGetValue(form["refresh_token"] ?? string.Empty, out user))
            {
                // A refresh returns the same refresh token and a fixed scope list, not the scope
                // the code was granted, which OAuth 2.0 keeps when the refresh asks for no scope.
                Send(context.Response, 200, new
                {
                    access_token = this.IssueAccessToken(user, clientId, "openid jalnovelApi offline_access"),
                    expires_in = TokenLifetimeSeconds,
                    token_type = "Bearer",
                    refresh_token = form["refresh_token"],
                });
            }
            else
            {
                Send(context.Response, 400, new { error = "invalid_grant" });
            }
        }

        private string IssueAccessToken(string user, string clientId, string scope)
        {
            var now = Now();
            var token = this.Jwt(new JObject
            {
                ["aud"] = this.issuer + "/resources",
                ["amr"] = new JArray("pwd"),
                ["auth_time"] = now,
                ["client_id"] = clientId,
                ["exp"] = now + TokenLifetimeSeconds,
                ["idp"] = "local",
                ["iss"] = this.issuer,
                ["nbf"] = now,
                ["scope"] = new JArray((scope ?? string.Empty).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)),
                ["sub"] = user,
                ["jti"] = Guid.NewGuid().ToString("N"),
            });
            this.accessTokens[token] = Tuple.Create(user, DateTime.UtcNow.AddSeconds(TokenLifetimeSeconds));
            return token;
        }

        private string IssueIdentityToken(string user, string clientId, string nonce, string accessToken)
        {
            var now = Now();
            // OpenID Connect sets at_hash to the base64url of the left half of the access token's
            // hash, under the token's signing algorithm. Here it encodes the token's first 16
            // characters instead, so it will not match a value computed by that rule.
            return this.Jwt(new JObject
            {
                ["at_hash"] = Base64Url(accessToken.Substring(0, 16)),
                ["aud"] = clientId,
                ["amr"] = new JArray("pwd"),
                ["auth_time"] = now,
                ["exp"] = now + TokenLifetimeSeconds,
                ["iat"] = now,
                ["idp"] = "local",
                ["iss"] = this.issuer,
                ["nbf"] = now,
                ["nonce"] = nonce,
                ["sub"] = user,
            });
        }

        private string Jwt(JObject claims)
        {
            return Base64Url("{\"alg\":\"none\",\"typ\":\"JWT\"}") + "." + Base64Url(claims.ToString(Formatting.None)) + ".";
        }

        private void Api(HttpListenerContext context, string[] path)
        {
            var header = context.Request.Headers["Authorization"] ?? string.Empty;
            Tuple<string, DateTime> token;
            if (!header.StartsWith("Bearer ") || !this.accessTokens.TryGetValue(header.Substring(7), out token) || token.Item2 < DateTime.UtcNow)
            {
                Send(context.Response, 401);
                return;
            }

            var user = this.data["users"].First(u => (string)u["name"] == token.Item1);
            var resellerIds = (user["resellerIds"] ?? new JArray()).Values<int>().ToList();
            var customerIds = (user["customerIds"] ?? new JArray()).Values<int>().ToList();
            var customers = this.data["customers"].Where(c => resellerIds.Contains((int)c["resellerId"]) || customerIds.Contains((int)c["customerId"])).ToList();
            int id;
            if (context.Request.HttpMethod == "POST" && path[0] == "appuserversions")
            {
                using (var reader = new StreamReader(context.Request.InputStream))
                {
                    Console.WriteLine($"App version of {token.Item1}: {reader.ReadToEnd()}");
                }

                Send(context.Response, 200);
            }
            else if (path.Length == 1 && path[0] == "resellers")
            {
                Send(context.Response, 200, this.data["resellers"].Where(r => resellerIds.Contains((int)r["resellerId"])));
            }
            else if (path.Length == 1 && path[0] == "customers")
            {
                Send(context.Response, 200, customers);
            }
            else if (path.Length == 3 && path[0] == "resellers" && path[2] == "customers" && int.TryParse(path[1], out id))
            {
                Send(context.Response, resellerIds.Contains(id) ? 200 : 403, customers.Where(c => (int)c["resellerId"] == id));
            }
            else if (path.Length == 1 && path[0] == "manufacturers")
            {
                Send(context.Response, 200, this.data["manufacturers"]);
            }
            else if (path.Length == 3 && path[0] == "customers" && path[2] == "tools" && int.TryParse(path[1], out id))
            {
                var allowed = customers.Any(c => (int)c["customerId"] == id);
                Send(context.Response, allowed ? 200 : 403, this.data["tools"].Where(t => (int)t["customerId"] == id));
            }
            else
            {
                Send(context.Response, 404);
            }
        }
    }
}
