/*
 * Stand-in for the sign-in services and AWS endpoints that SOLNOTECAuth0, SOLNOTECAzureB2C, SOLNOTECCognito
 * and SOLNOTECAws talk to, which cannot be reached here: Auth0's universal login and token endpoint (PKCE,
 * DPoP with a nonce), Azure AD B2C's hosted sign-in page and token endpoint, Cognito user pools (SRP as the
 * service computes it, refresh) and Cognito Identity, and a Lambda invoke and a signed GET that check AWS
 * Signature Version 4. Plain http on 127.0.0.1; users, codes, keys and tokens live in memory. It checks what
 * the services check, and serves only what those classes use. Run alone: dotnet run -- [port].
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

var standIn = SignIn.SignInStandIn.Start(args.Length > 0 ? int.Parse(args[0]) : 5080);
standIn.users["user"] = "password";
Console.WriteLine("sign-in stand-in on " + standIn.url);
Thread.Sleep(Timeout.Infinite);

namespace SignIn
{
    public class SignInStandIn : IDisposable
    {
        public string url { get; private set; }
        public readonly ConcurrentDictionary<string, string> users = new();                     // user -> password
        public readonly ConcurrentDictionary<string, (string secret, string token)> awsKeys = new(); // access key id -> secret, session token
        public string pool = "us-east-1_StandIn", clientId = "client", clientSecret = "";
        public int logins, nonces;   // Auth0 password posts; DPoP nonces handed out

        WebApplication app;
        string nonce;
        readonly ConcurrentDictionary<string, Dictionary<string, string>> grants = new();   // "s:" session, "c:" code, "r:" refresh, "t:" B2C transaction, "b:" SRP block, "i:" ID token, "d:" identity
        readonly ConcurrentDictionary<string, (BigInteger salt, BigInteger v)> verifiers = new();
        static readonly JsonSerializerOptions plain = new();

        public static SignInStandIn Start(int port = 0)
        {
            var s = new SignInStandIn();
            var builder = WebApplication.CreateSlimBuilder();
            builder.Logging.ClearProviders();
            s.app = builder.Build();
            s.app.Urls.Add("http://127.0.0.1:" + port);
            s.Routes(s.app);
            s.app.StartAsync().GetAwaiter().GetResult();
            s.url = s.app.Urls.First();
            return s;
        }

        public void Dispose() { app.StopAsync().GetAwaiter().GetResult(); }

        void Routes(WebApplication a)
        {
            // ---- Auth0: /authorize, the login pages, /oauth/token -----------------------------
            a.MapGet("/authorize", (HttpRequest r) =>
            {
                var q = r.Query;
                if (q["client_id"] != clientId || q["code_challenge_method"] != "S256") return Results.BadRequest();
                string s = Rand();
                grants["s:" + s] = new() { ["challenge"] = q["code_challenge"], ["redirect"] = q["redirect_uri"], ["state"] = q["state"], ["jkt"] = q["dpop_jkt"].ToString(), ["user"] = "" };
                return Results.Redirect("/u/login/identifier?state=" + s);
            });
            a.MapGet("/u/login/{step}", (string step, string state) => Page(step, state, 200));
            a.MapPost("/u/login/identifier", async (HttpRequest r) =>
            {
                var f = await r.ReadFormAsync();
                if (!grants.TryGetValue("s:" + f["state"], out var g) || !users.ContainsKey(f["username"].ToString())) return Page("identifier", f["state"], 200);
                g["user"] = f["username"];
                return Results.Redirect("/u/login/password?state=" + f["state"]);
            });
            a.MapPost("/u/login/password", async (HttpRequest r) =>
            {
                var f = await r.ReadFormAsync();
                Interlocked.Increment(ref logins);
                if (!grants.TryGetValue("s:" + f["state"], out var g) || g["user"] != f["username"] || !users.TryGetValue(g["user"], out var pw) || pw != f["password"])
                    return Page("password", f["state"], 400);
                string code = Rand();
                grants["c:" + code] = g;
                return Results.Redirect(g["redirect"] + "?code=" + code + "&state=" + Uri.EscapeDataString(g["state"]));
            });
            a.MapGet("/callback", () => Results.Text("signed in"));
            a.MapPost("/oauth/token", async (HttpRequest r, HttpResponse w) =>
            {
                var j = JsonNode.Parse(await Body(r));
                var g = Grant((string)j["grant_type"], (string)j["code"], (string)j["code_verifier"], (string)j["redirect_uri"], (string)j["refresh_token"], out string key);
                if (g == null) return J(new { error = "invalid_grant" }, 400);
                string proof = r.Headers["DPoP"];
                if (g["jkt"].Length > 0 || !string.IsNullOrEmpty(proof))
                {
                    string problem = DPoP(proof, r, out string jkt);
                    if (problem == "nonce") { w.Headers["DPoP-Nonce"] = nonce = Rand(); Interlocked.Increment(ref nonces); return J(new { error = "use_dpop_nonce", error_description = "Authorization server requires nonce in DPoP proof" }, 400); }
                    if (problem != null || (g["jkt"].Length > 0 && g["jkt"] != jkt)) return J(new { error = "invalid_dpop_proof", error_description = problem ?? "key differs" }, 400);
                    g["jkt"] = jkt;
                }
                string refresh = Issue(key, g);
                return J(new { access_token = Rand(), refresh_token = refresh, expires_in = 3600, token_type = g["jkt"].Length > 0 ? "DPoP" : "Bearer" });
            });

            // ---- Azure AD B2C: authorize page, SelfAsserted, confirmed, token ---------------------
            a.MapGet("/{tenant}/{policy}/oauth2/v2.0/authorize", (string tenant, string policy, HttpRequest r, HttpResponse w) =>
            {
                var q = r.Query;
                if (q["client_id"] != clientId || q["code_challenge_method"] != "S256") return Results.BadRequest();
                string t = Rand(), csrf = Rand();
                grants["t:" + t] = new() { ["challenge"] = q["code_challenge"], ["redirect"] = q["redirect_uri"], ["state"] = q["state"], ["csrf"] = csrf, ["jkt"] = "", ["user"] = "" };
                w.Cookies.Append("x-ms-cpim-trans", t);
                var settings = new { csrf, transId = "StateProperties=" + t, hosts = new { tenant = "/" + tenant, policy }, api = "CombinedSigninAndSignup" };
                return Results.Content("<html><script>var SETTINGS = " + JsonSerializer.Serialize(settings) + ";</script></html>", "text/html");
            });
            a.MapPost("/{tenant}/SelfAsserted", async (HttpRequest r) =>
            {
                var f = await r.ReadFormAsync();
                var g = Transaction(r, "X-CSRF-TOKEN", r.Headers["X-CSRF-TOKEN"]);
                if (g == null) return J(new { status = "400", message = "The request was not valid." }, 400);
                if (!users.TryGetValue(f["signInName"].ToString(), out var pw) || pw != f["password"]) return J(new { status = "400", message = "Your password is incorrect." }, 400);
                g["user"] = f["signInName"];
                return J(new { status = "200" });
            });
            a.MapGet("/{tenant}/api/{api}/confirmed", (HttpRequest r) =>
            {
                var g = Transaction(r, "csrf", r.Query["csrf_token"]);
                if (g == null) return Results.BadRequest();
                if (g["user"].Length == 0) return Results.Redirect(g["redirect"] + "?error=access_denied&error_description=not+signed+in");
                string code = Rand();
                grants["c:" + code] = g;
                return Results.Redirect(g["redirect"] + "?state=" + Uri.EscapeDataString(g["state"]) + "&code=" + code);
            });
            a.MapPost("/{tenant}/{policy}/oauth2/v2.0/token", async (HttpRequest r) =>
            {
                var f = await r.ReadFormAsync();
                var g = Grant(f["grant_type"], f["code"], f["code_verifier"], f["redirect_uri"], f["refresh_token"], out string key);
                if (g == null) return J(new { error = "invalid_grant" }, 400);
                string claims = JsonSerializer.Serialize(new { sub = g["user"], name = g["user"], exp = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 3600 });
                // The ID token here is unsigned, with an "alg" of "none" and only sub, name and
                // exp claims. Azure AD B2C, by contrast, signs its ID tokens with RS256 and also
                // includes claims such as iss, aud and iat.
                string id = B64u(Encoding.UTF8.GetBytes("{\"alg\":\"none\"}")) + "." + B64u(Encoding.UTF8.GetBytes(claims)) + ".";
                return J(new { id_token = id, access_token = Rand(), refresh_token = Issue(key, g), expires_in = 3600, token_type = "Bearer" });
            });

            // ---- Cognito user pools and Cognito Identity: POST / by X-Amz-Target -----------------
            a.MapPost("/", async (HttpRequest r) =>
            {
                if (r.ContentType != "application/x-amz-json-1.1") return Aws("UnknownOperationException", "content type");
                var j = JsonNode.Parse(await Body(r));
                switch (r.Headers["X-Amz-Target"].ToString())
                {
                    case "AWSCognitoIdentityProviderService.InitiateAuth": return InitiateAuth(j);
                    case "AWSCognitoIdentityProviderService.RespondToAuthChallenge": return Respond(j);
                    case "AWSCognitoIdentityService.GetId":
                        string user = Login(j);
                        if (user == null) return Aws("NotAuthorizedException", "Invalid login token.");
                        // The identity ID always starts with "us-east-1:" in this stub, and any
                        // IdentityPoolId in the request is ignored. Cognito Identity, by contrast,
                        // requires IdentityPoolId and prefixes the ID with that pool's region.
                        string identity = "us-east-1:" + Guid.NewGuid();
                        grants["d:" + identity] = new() { ["user"] = user };
                        return J(new { IdentityId = identity });
                    case "AWSCognitoIdentityService.GetCredentialsForIdentity":
                        if (!grants.TryGetValue("d:" + j["IdentityId"], out var d) || Login(j) != d["user"]) return Aws("NotAuthorizedException", "Invalid login token.");
                        string ak = "ASIA" + Rand()[..16].ToUpperInvariant(), sk = Rand(), st = Rand();
                        awsKeys[ak] = (sk, st);
                        return J(new { IdentityId = (string)j["IdentityId"], Credentials = new { AccessKeyId = ak, SecretKey = sk, SessionToken = st, Expiration = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 3600 } });
                }
                return Aws("UnknownOperationException", "unknown target");
            });

            // ---- AWS: Lambda invoke and signed GETs (Signature Version 4) -------------------------
            a.MapPost("/2015-03-31/functions/{fn}/invocations", async (string fn, HttpRequest r) =>
            {
                string body = await Body(r);
                string problem = SigV4(r, body, "lambda");
                // A successful invoke here echoes the function name and the raw request body back
                // as JSON. Lambda, by contrast, returns whatever payload the function itself
                // produces.
                return problem != null ? J(new { message = problem }, 403) : J(new { function = fn, input = body });
            });
            a.MapGet("/{**path}", (HttpRequest r) =>
            {
                string problem = SigV4(r, "", "execute-api");
                return problem != null ? J(new { message = problem }, 403) : J(new { path = r.Path.Value });
            });
        }

        // ---- OAuth helpers ---------------------------------------------------------------------
        // the grant a code (with its PKCE verifier) or a refresh token stands for, else null
        Dictionary<string, string> Grant(string type, string code, string verifier, string redirect, string refresh, out string key)
        {
            key = type == "authorization_code" ? "c:" + code : type == "refresh_token" ? "r:" + refresh : "";
            if (!grants.TryGetValue(key, out var g)) return null;
            if (type == "authorization_code" && (B64u(SHA256.HashData(Encoding.ASCII.GetBytes(verifier ?? ""))) != g["challenge"] || redirect != g["redirect"])) return null;
            return g;
        }

        // uses up the code or refresh token and issues a new refresh token
        string Issue(string key, Dictionary<string, string> g)
        {
            grants.TryRemove(key, out _);
            string refresh = Rand();
            grants["r:" + refresh] = g;
            return refresh;
        }

        // the B2C transaction of ?tx=StateProperties=T, when its cookie and csrf value match
        Dictionary<string, string> Transaction(HttpRequest r, string what, string csrf)
        {
            string t = r.Query["tx"].ToString().Replace("StateProperties=", "");
            return grants.TryGetValue("t:" + t, out var g) && r.Cookies["x-ms-cpim-trans"] == t && g["csrf"] == csrf ? g : null;
        }

        // checks an RFC 9449 proof; null when good, "nonce" when the current nonce is missing
        string DPoP(string proof, HttpRequest r, out string jkt)
        {
            jkt = "";
            try
            {
                string[] parts = (proof ?? "").Split('.');
                var h = JsonNode.Parse(UnB64u(parts[0]));
                var p = JsonNode.Parse(UnB64u(parts[1]));
                if ((string)h["typ"] != "dpop+jwt" || (string)h["alg"] != "ES256") return "typ or alg";
                byte[] x = UnB64u((string)h["jwk"]["x"]), y = UnB64u((string)h["jwk"]["y"]);
                using var ec = ECDsa.Create(new ECParameters { Curve = ECCurve.NamedCurves.nistP256, Q = new ECPoint { X = x, Y = y } });
                if (!ec.VerifyData(Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]), UnB64u(parts[2]), HashAlgorithmName.SHA256)) return "signature";
                if ((string)p["htm"] != r.Method || (string)p["htu"] != r.Scheme + "://" + r.Host + r.Path) return "htm or htu";
                if (Math.Abs(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - (long)p["iat"]) > 60) return "iat";
                jkt = B64u(SHA256.HashData(Encoding.UTF8.GetBytes("{\"crv\":\"P-256\",\"kty\":\"EC\",\"x\":\"" + B64u(x) + "\",\"y\":\"" + B64u(y) + "\"}")));
                return nonce != null && (string)p["nonce"] == nonce ? null : "nonce";
            }
            catch (Exception) { return "malformed"; }
        }

        // ---- Cognito: SRP over the RFC 3526 3072-bit group, g = 2 --------------------------------
        static readonly BigInteger N = Hex(
            "FFFFFFFFFFFFFFFFC90FDAA22168C234C4C6628B80DC1CD129024E088A67CC74020BBEA63B139B22514A08798E3404DD" +
            "EF9519B3CD3A431B302B0A6DF25F14374FE1356D6D51C245E485B576625E7EC6F44C42E9A637ED6B0BFF5CB6F406B7ED" +
            "EE386BFB5A899FA5AE9F24117C4B1FE649286651ECE45B3DC2007CB8A163BF0598DA48361C55D39A69163FA8FD24CF5F" +
            "83655D23DCA3AD961C62F356208552BB9ED529077096966D670C354E4ABC9804F1746C08CA18217C32905E462E36CE3B" +
            "E39E772C180E86039B2783A2EC07A28FB5C55DF06F4C52C9DE2BCBF6955817183995497CEA956AE515D2261898FA0510" +
            "15728E5A8AAAC42DAD33170D04507A33A85521ABDF1CBA64ECFB850458DBEF0A8AEA71575D060C7DB3970F85A6E1E4C7" +
            "ABF5AE8CDB0933D71E8C94E04A25619DCEE3D2261AD2EE6BF12FFA06D98A0864D87602733EC86A64521F2B18177B200C" +
            "BBE117577A615D6C770988C0BAD946E208E24FA074E5AB3143DB5BFCE0FD108E4B82D120A93AD2CAFFFFFFFFFFFFFFFF");
        static readonly BigInteger G = 2, K = Hex(H(Pad(N) + Pad(G)));
        string poolName => pool.Substring(pool.IndexOf('_') + 1);

        // the salt and verifier the pool keeps for a user: v = g^x, x = H(salt | SHA256(pool | user | ":" | password))
        (BigInteger salt, BigInteger v) Verifier(string user) => verifiers.GetOrAdd(user + "\n" + users[user], _ =>
        {
            BigInteger salt = Hex(Rand());
            BigInteger x = Hex(H(Pad(salt) + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(poolName + user + ":" + users[user]))).ToLowerInvariant()));
            return (salt, BigInteger.ModPow(G, x, N));
        });

        IResult InitiateAuth(JsonNode j)
        {
            var p = j["AuthParameters"];
            if ((string)j["ClientId"] != clientId) return Aws("ResourceNotFoundException", "User pool client does not exist.");
            if ((string)j["AuthFlow"] == "REFRESH_TOKEN_AUTH" || (string)j["AuthFlow"] == "REFRESH_TOKEN")
            {
                if (!grants.TryGetValue("r:" + p["REFRESH_TOKEN"], out var g)) return Aws("NotAuthorizedException", "Invalid Refresh Token");
                if (!SecretOk(p, g["user"])) return Aws("NotAuthorizedException", "Unable to verify secret hash for client");
                return J(new { AuthenticationResult = Tokens(g["user"], null) });
            }
            // Any flow other than USER_SRP_AUTH or a refresh flow is rejected here with
            // InvalidParameterException. Cognito, by contrast, also accepts flows such as
            // USER_PASSWORD_AUTH when the app client enables them.
            if ((string)j["AuthFlow"] != "USER_SRP_AUTH") return Aws("InvalidParameterException", "Missing required parameter PASSWORD");
            string user = (string)p["USERNAME"];
            if (!SecretOk(p, user)) return Aws("NotAuthorizedException", "Unable to verify secret hash for client");
            if (user == null || !users.ContainsKey(user)) return Aws("UserNotFoundException", "User does not exist.");
            BigInteger A = Hex((string)p["SRP_A"]);
            if (A % N == 0) return Aws("InvalidParameterException", "SRP_A");
            var (salt, v) = Verifier(user);
            BigInteger b = Hex(Rand() + Rand() + Rand() + Rand()) % N;
            BigInteger B = (K * v + BigInteger.ModPow(G, b, N)) % N;
            string block = Convert.ToBase64String(RandomNumberGenerator.GetBytes(48));
            grants["b:" + block] = new() { ["user"] = user, ["A"] = A.ToString("x"), ["b"] = b.ToString("x"), ["B"] = B.ToString("x") };
            return J(new { ChallengeName = "PASSWORD_VERIFIER", ChallengeParameters = new Dictionary<string, string> { ["USERNAME"] = user, ["USER_ID_FOR_SRP"] = user, ["SRP_B"] = Pad(B), ["SALT"] = Pad(salt), ["SECRET_BLOCK"] = block } });
        }

        IResult Respond(JsonNode j)
        {
            var c = j["ChallengeResponses"];
            if ((string)j["ChallengeName"] != "PASSWORD_VERIFIER" || !grants.TryRemove("b:" + c["PASSWORD_CLAIM_SECRET_BLOCK"], out var g) || (string)c["USERNAME"] != g["user"])
                return Aws("NotAuthorizedException", "Incorrect username or password.");
            if (!SecretOk(c, g["user"])) return Aws("NotAuthorizedException", "Unable to verify secret hash for client");
            var (_, v) = Verifier(g["user"]);
            BigInteger A = Hex(g["A"]), B = Hex(g["B"]), b = Hex(g["b"]);
            BigInteger u = Hex(H(Pad(A) + Pad(B)));
            BigInteger S = BigInteger.ModPow(A * BigInteger.ModPow(v, u, N) % N, b, N);
            byte[] key = HKDF.DeriveKey(HashAlgorithmName.SHA256, Convert.FromHexString(Pad(S)), 16, Convert.FromHexString(Pad(u)), Encoding.UTF8.GetBytes("Caldera Derived Key"));
            byte[] message = [.. Encoding.UTF8.GetBytes(poolName + g["user"]), .. Convert.FromBase64String((string)c["PASSWORD_CLAIM_SECRET_BLOCK"]), .. Encoding.UTF8.GetBytes((string)c["TIMESTAMP"] ?? "")];
            if (Convert.ToBase64String(HMACSHA256.HashData(key, message)) != (string)c["PASSWORD_CLAIM_SIGNATURE"])
                return Aws("NotAuthorizedException", "Incorrect username or password.");
            string refresh = Rand();
            grants["r:" + refresh] = new() { ["user"] = g["user"] };
            return J(new { ChallengeParameters = new { }, AuthenticationResult = Tokens(g["user"], refresh) });
        }

        Dictionary<string, object> Tokens(string user, string refresh)
        {
            // ID and access tokens in this stub are opaque random strings. Login later resolves an
            // ID token only by looking it up in grants. Cognito user pools, by contrast, issue
            // RS256-signed JWTs, and Cognito Identity validates their signature and issuer.
            string id = "id." + Rand();
            grants["i:" + id] = new() { ["user"] = user };
            var t = new Dictionary<string, object> { ["IdToken"] = id, ["AccessToken"] = Rand(), ["ExpiresIn"] = 3600, ["TokenType"] = "Bearer" };
            if (refresh != null) t["RefreshToken"] = refresh;
            return t;
        }

        bool SecretOk(JsonNode p, string user) => clientSecret.Length == 0 ||
            (string)p["SECRET_HASH"] == Convert.ToBase64String(HMACSHA256.HashData(Encoding.UTF8.GetBytes(clientSecret), Encoding.UTF8.GetBytes(user + clientId)));

        // the user whose ID token the Logins map of this pool carries, else null
        string Login(JsonNode j)
        {
            string token = (string)j["Logins"]?.AsObject().FirstOrDefault(l => l.Key.EndsWith("/" + pool)).Value;
            return token != null && grants.TryGetValue("i:" + token, out var g) ? g["user"] : null;
        }

        // ---- AWS Signature Version 4, recomputed from the request received ------------------------
        string SigV4(HttpRequest r, string body, string service)
        {
            var m = Regex.Match(r.Headers.Authorization.ToString(), @"^AWS4-HMAC-SHA256 Credential=([^/]+)/(\d{8})/([^/]+)/([^/]+)/aws4_request, SignedHeaders=([^,]+), Signature=([0-9a-f]{64})$");
            if (!m.Success) return "Missing Authentication Token";
            if (!awsKeys.TryGetValue(m.Groups[1].Value, out var key) || m.Groups[4].Value != service) return "The security token included in the request is invalid.";
            if (key.token.Length > 0 && r.Headers["X-Amz-Security-Token"] != key.token) return "The security token included in the request is invalid.";
            string date = r.Headers["X-Amz-Date"];
            if (!DateTime.TryParseExact(date, "yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var when)
                || Math.Abs((DateTime.UtcNow - when).TotalMinutes) > 15 || !date.StartsWith(m.Groups[2].Value)) return "Signature expired";
            string[] names = m.Groups[5].Value.Split(';');
            if (!names.Contains("host") || !names.Contains("x-amz-date")) return "host and x-amz-date must be signed";
            // Header values are only trimmed at the ends before signing here. The Signature
            // Version 4 canonical form also collapses runs of inner spaces into one, so a header
            // with repeated inner spaces gives a different signature here than AWS would compute.
            string headers = string.Concat(names.Select(n => n + ":" + r.Headers[n].ToString().Trim() + "\n"));
            string query = string.Join("&", r.Query.OrderBy(q => q.Key, StringComparer.Ordinal).Select(q => Uri.EscapeDataString(q.Key) + "=" + Uri.EscapeDataString(q.Value)));
            string canonical = r.Method + "\n" + r.Path.ToUriComponent() + "\n" + query + "\n" + headers + "\n" + m.Groups[5].Value + "\n" + HexSha(body);
            string scope = m.Groups[2].Value + "/" + m.Groups[3].Value + "/" + service + "/aws4_request";
            byte[] k = Encoding.UTF8.GetBytes("AWS4" + key.secret);
            foreach (string part in scope.Split('/')) k = HMACSHA256.HashData(k, Encoding.UTF8.GetBytes(part));
            string signature = Convert.ToHexString(HMACSHA256.HashData(k, Encoding.UTF8.GetBytes("AWS4-HMAC-SHA256\n" + date + "\n" + scope + "\n" + HexSha(canonical)))).ToLowerInvariant();
            return signature == m.Groups[6].Value ? null : "The request signature we calculated does not match the signature you provided. Check your AWS Secret Access Key and signing method.";
        }

        // ---- small helpers -------------------------------------------------------------------
        static IResult J(object o, int status = 200) => Results.Json(o, plain, statusCode: status);
        static IResult Aws(string type, string message) => J(new Dictionary<string, string> { ["__type"] = type, ["message"] = message }, 400);
        static IResult Page(string step, string state, int status) => Results.Content("<form method='post'><input type='hidden' name='state' value='" + state + "'>" + step + "</form>", "text/html", null, status);
        static async Task<string> Body(HttpRequest r) { using var reader = new StreamReader(r.Body); return await reader.ReadToEndAsync(); }
        static string Rand() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        static string B64u(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        static byte[] UnB64u(string s) { s = s.Replace('-', '+').Replace('_', '/'); return Convert.FromBase64String(s + new string('=', (4 - s.Length % 4) % 4)); }
        static string HexSha(string s) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(s))).ToLowerInvariant();
        static BigInteger Hex(string h) => BigInteger.Parse("0" + h, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        static string H(string hex) => Convert.ToHexString(SHA256.HashData(Convert.FromHexString(hex))).ToLowerInvariant();
        static string Pad(BigInteger v)
        {
            string h = v.ToString("x").TrimStart('0');
            return h.Length % 2 == 1 ? "0" + h : h.Length == 0 || "89abcdef".IndexOf(h[0]) >= 0 ? "00" + h : h;
        }
    }
}
