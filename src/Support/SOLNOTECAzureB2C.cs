using SOLNOTEC.Support;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace SOLNOTEC.Support
{
    // Azure B2C sign-in performed server-side through SOLNOTECHttp: the hosted sign-in page is driven
    // with the stored username and password and the authorization code is redeemed with PKCE.
    // The refresh token and the failed-login throttle live only in memory.
    public class SOLNOTECAzureB2C : IDisposable
    {
        public Action<string> onConsole;
        public Action<string, Exception> onException;
        public Action<string> onError;
        public Action onInvalidLogin;
        public Action<string> onToken;
        private readonly string b2cHost;
        private readonly string authorizeEndpoint;
        private readonly string tokenEndpoint;
        private readonly string b2cClientId;
        private readonly string b2cRedirectUri;
        private readonly string b2cScope;
        private readonly object sync = new object();
        private string loginName = string.Empty;
        private string loginPassword = string.Empty;
        public int refusedMinutes = 15;
        private string refreshToken = string.Empty;

        public const string cForm = "application/x-www-form-urlencoded";

        /// <summary> Agent reported to B2C on every request.</summary>
        public string pageAgent { get; set; } = "SimplSharpPro/1.53870.00017 (.Net NotSpecified; Win32NT 10.0.14393.0)";
        /// <summary> Timeout applied to B2C requests.</summary>
        public int timeout { get; set; } = 20;
        /// <summary> The most recent accessToken, or empty before the first successful login.</summary>
        public String accessToken { get; private set; } = string.Empty;
        /// <summary> The most recent idToken.</summary>
        public String idToken { get; private set; } = string.Empty;
        /// <summary> The most recent expiry of the accessToken.</summary>
        public DateTime expires { get; private set; } = DateTime.MinValue;

        /// <summary> The most recent refresh token, as last reported through onToken. </summary>
        public String token { get; private set; } = string.Empty;

        /// <summary> True while logins are refused by the failed-login throttle. </summary>
        public bool isRefused => elapsedSeconds() < refusedUntil;

        private static readonly Stopwatch clock = Stopwatch.StartNew();

        /// <summary> Removes the sockets this object holds. Call it when the object is no longer required. Note that any copies of this object need to be disposed seperately. </summary>
        public void Dispose()
        {
            onConsole?.Invoke("Dispose");
            accessToken = string.Empty;
            idToken = string.Empty;
        } // END public void Dispose()

        public SOLNOTECAzureB2C(string host, string tenant, string policy, string clientId, string redirectUri, string scope)
        {
            b2cHost = host;
            authorizeEndpoint = "https://" + host + "/" + tenant + "/" + policy + "/oauth2/v2.0/authorize";
            tokenEndpoint = "https://" + host + "/" + tenant + "/" + policy + "/oauth2/v2.0/token";
            b2cClientId = clientId;
            b2cRedirectUri = redirectUri;
            b2cScope = scope;
        }

        /// <summary> Makes a link available for subsequent access usage. Storage is purely in memory for the lifetime of this object. </summary>
        /// <param name="username"> The username for access to the provided DaikinOne account. </param>
        /// <param name="password"> The password associated with username for access to the provided DaikinOne account. </param>
        /// <param name="saved"> A refresh token saved from a prior onToken callback. </param>
        public void Link(string username, string password, string saved = "")
        {
            onConsole?.Invoke(String.Format("Link: username=[{0}] saved=[{1}]", username, !String.IsNullOrEmpty(saved)));
            lock (sync)
            {
                resetRefusal();
                loginName = (username ?? string.Empty).Trim();
                loginPassword = password ?? string.Empty;
                refreshToken = (saved ?? string.Empty).Trim();
                token = refreshToken;
                accessToken = string.Empty;
                idToken = string.Empty;
                expires = DateTime.MinValue;
            }
        } // END public void Link(string username, string password, string saved = "")

        /// <summary> Returns an accessToken to the DaikinOne service. </summary>
        public string access()
        {
            onConsole?.Invoke("access");
            string result;
            List<Action> callbacks;
            lock (sync)
            {
                result = this.acquire();
                callbacks = this.pending;
                this.pending = new List<Action>();
            }
            this.fire(callbacks);
            return result;
        } // END public string access()

        /// <summary> Returns a current token, renewing it through the refresh token or a new login as needed. </summary>
        /// <remarks> Called under sync. </remarks>
        private string acquire()
        {
            onConsole?.Invoke("access()");
            if (currentToken().Length > 0 && this.tokenFresh())
                return currentToken();
            if (refreshToken.Length > 0)
            {
                if (this.refresh())
                    return currentToken();
                // A refresh that was refused without clearing the refresh token is retried
                // until the retry budget is spent before a new login is attempted.
                if (refreshToken.Length > 0 && !this.refreshRetriesSpent())
                    return string.Empty;
            }

            if (!this.login())
                return string.Empty;
            return currentToken();
        } // END private string acquire()

        /// <summary> Clears the failed-login refusal window. </summary>
        public void clearRefusal()
        {
            onConsole?.Invoke("clearRefusal");
            lock (sync) resetRefusal();
        }

        private void resetRefusal() { onConsole?.Invoke("resetRefusal"); refusedUntil = 0; refusalNotified = 0; throttledUntil = 0; throttleSeconds = 0; refreshWindowStart = 0; refreshRetries = 0; }
        private static double elapsedSeconds() { return clock.Elapsed.TotalSeconds; }

        private bool tokenFresh()
        {
            double lifetime = (expires - DateTime.UtcNow).TotalSeconds;
            return lifetime > 0 && lifetime <= tokenLifetime + 5;
        }

        // Counts refused refreshes; true once at least 5 were refused over 15 minutes.
        private bool refreshRetriesSpent()
        {
            double now = elapsedSeconds();
            if (refreshRetries == 0) refreshWindowStart = now;
            refreshRetries++;
            onConsole?.Invoke(String.Format("refreshRetriesSpent: count={0} window={1:F0}s", refreshRetries, now - refreshWindowStart));
            if (refreshRetries < 5 || (now - refreshWindowStart) < 900) return false;
            refreshRetries = 0;
            return true;
        }

        private void backOff(SOLNOTECHttp http)
        {
            onConsole?.Invoke("backOff");
            int delay = http != null && http.Answered && http.Status == 429 ? 300 : 60;
            throttleSeconds = throttleSeconds <= 0 ? delay : Math.Min(900, Math.Max(delay, throttleSeconds * 2));
            throttledUntil = elapsedSeconds() + throttleSeconds;
            throttleSet = true;
            onConsole?.Invoke(String.Format("backOff: delaying {0} seconds", throttleSeconds));
        }

        private void fire(List<Action> callbacks)
        {
            onConsole?.Invoke(String.Format("fire: firing [{0}] callbacks", callbacks.Count));
            foreach (Action callback in callbacks)
            {
                try { callback(); }
                catch (Exception e) { onException?.Invoke("fire onException", e); }
            }
        } // END private void fire(List<Action> callbacks)

        private void report(string reason)
        {
            onConsole?.Invoke("report: " + reason);
            Action<string> handler = onError;
            if (handler != null) pending.Add(() => handler(reason));
        } // END private void report(string reason)

        /// <summary> Invalidates the last access; the next access renews the token. </summary>
        public void invalidate()
        {
            onConsole?.Invoke("invalidate");
            lock (sync)
            {
                expires = DateTime.MinValue;
            }
        } // END public void invalidate()

        /// <summary> A string claim from the most recent token, or an empty string. </summary>
        public String claim(string name)
        {
            lock (sync)
            {
                JToken token = tokenClaims[name];
                return token == null || token.Type == JTokenType.Null ? string.Empty : token.ToString();
            }
        } // END public String claim(string name)

        private string currentToken()
        {
            return accessToken.Length > 0 ? accessToken : idToken;
        } // END private string currentToken()

        private void clearTokens()
        {
            onConsole?.Invoke("clearTokens");
            refreshToken = string.Empty;
            accessToken = string.Empty;
            idToken = string.Empty;
            expires = DateTime.MinValue;
        } // END private void clearTokens()

        private bool acceptTokens(string raw)
        {
            onConsole?.Invoke("acceptTokens");
            JObject result = null;
            try { result = JObject.Parse(raw ?? string.Empty); } catch { }
            String token = (String)result?["id_token"] ?? string.Empty;
            String access = (String)result?["access_token"] ?? string.Empty;
            if (token.Length == 0 && access.Length == 0) return false;
            idToken = token;
            accessToken = access;
            throttledUntil = 0; throttleSeconds = 0; refreshRetries = 0;
            tokenClaims = claims(token.Length > 0 ? token : access);
            long value = (long?)tokenClaims["exp"] ?? 0;
            int seconds = (int?)result["expires_in"] ?? (int?)result["expires_in_seconds"] ?? 3600;
            expires = value > 0 ? DateTime.UnixEpoch.AddSeconds(value - 60) : DateTime.UtcNow.AddSeconds(Math.Max(60, seconds - 60));
            tokenLifetime = Math.Max(0, (expires - DateTime.UtcNow).TotalSeconds);
            String refresh = (String)result["refresh_token"] ?? string.Empty;
            if (refresh.Length > 0) refreshToken = refresh;
            if (refreshToken != this.token)
            {
                this.token = refreshToken;
                String replacement = this.token;
                Action<string> handler = onToken;
                if (handler != null) pending.Add(() => handler(replacement));
            }
            return true;
        } // END private bool acceptTokens(string raw)

        // Reads the unverified claim set of a JWT.
        public static JObject claims(string jwt)
        {
            try
            {
                string[] pieces = (jwt ?? string.Empty).Split('.');
                if (pieces.Length < 2) return new JObject();
                string payload = pieces[1].Replace('-', '+').Replace('_', '/');
                payload += new string('=', (4 - payload.Length % 4) % 4);
                return JObject.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(payload)));
            }
            catch { return new JObject(); }
        } // END public static JObject claims(string jwt)

        // Exchanges the stored refresh token for tokens (RFC 6749 section 6).
        private bool refresh()
        {
            onConsole?.Invoke("refresh: refresh token");
            if (elapsedSeconds() < throttledUntil)
            {
                onConsole?.Invoke(String.Format("refresh: backing off for {0:F0} seconds", throttledUntil - elapsedSeconds()));
                return false;
            }
            using (SOLNOTECHttp http = this.openHttp())
            {
                string raw = http.postString(tokenEndpoint, SOLNOTECAzureB2C.form(
                    "grant_type", "refresh_token",
                    "client_id", b2cClientId,
                    "refresh_token", refreshToken,
                    "scope", b2cScope),
                    null, cForm);
                if (this.acceptTokens(raw)) return true; // refreshed without user interaction
                if (SOLNOTECAuth0.lostReply(http))
                {
                    this.report("refresh refused: " + (http.Answered ? string.Format("status {0}", http.Status) : http.NoAnswerReason));
                    this.backOff(http);
                }
                else
                {
                    // The refresh token was rejected: clear it so that a new login follows.
                    onConsole?.Invoke(String.Format("refresh: refresh rejected (status {0}) resolving interactively", http.Status));
                    this.clearTokens();
                }
            }
            return false;
        } // END private bool refresh()

        private static string randomString(int bytes)
        {
            byte[] data = new byte[bytes];
            using (RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider())
                rng.GetBytes(data);
            return CPLLCP256.base64Url(data);
        }

        /// <summary> Builds an application/x-www-form-urlencoded body from name/value pairs. </summary>
        public static string form(params string[] pairs)
        {
            return SOLNOTECAuth0.form(pairs);
        }

        // Opens an HTTP client on the B2C host.
        private SOLNOTECHttp openHttp()
        {
            SOLNOTECHttp http = new SOLNOTECHttp(true, false);
            http.onConsole = onConsole;
            http.onException = onException;
            http.Link("https://" + b2cHost + "/", timeout, "");
            if (pageAgent.Length > 0) http.AddDefaultHeader("User-Agent", pageAgent);
            return http;
        }

        private bool refuse(string reason)
        {
            onConsole?.Invoke("refuse: " + reason);
            refusedUntil = elapsedSeconds() + (refusedMinutes * 60);
            refusalNotified = elapsedSeconds();
            throttledUntil = 0;
            throttleSeconds = 0;
            throttleSet = true;
            this.report(reason);
            if (onInvalidLogin != null) pending.Add(onInvalidLogin);
            return false;
        }

        private bool failed(SOLNOTECHttp http, String phase)
        {
            onConsole?.Invoke("failed: " + phase);
            if (!SOLNOTECAuth0.lostReply(http)) return false;
            this.report(http.Answered ? string.Format("HTTP {0} during {1}", http.Status, phase) : "no answer during " + phase + " (" + http.NoAnswerReason + ")");
            this.backOff(http);
            return true;
        }

        // Extracts the SETTINGS object embedded in the B2C sign-in page.
        private static JObject pageSettings(string html)
        {
            const string marker = "var SETTINGS = ";
            Match match = Regex.Match(html ?? string.Empty, marker);
            if (!match.Success) return null;
            int start = match.Index + match.Length;
            int depth = 0; bool quoted = false;
            for (int i = start; i < html.Length; i++)
            {
                char c = html[i];
                if (quoted)
                {
                    if (c == '\\') i++; else if (c == '"') quoted = false;
                }
                else if (c == '"') quoted = true;
                else if (c == '{') depth++;
                else if (c == '}' && --depth == 0)
                {
                    try { return JObject.Parse(html.Substring(start, i - start + 1)); }
                    catch { return null; }
                }
            }
            return null;
        }

        // Runs a login unless the failed-login refusal or the request throttle is active.
        /// <remarks> Called under sync. A failed login that set no delay of its own is throttled. </remarks>
        private bool login()
        {
            onConsole?.Invoke("login: Azure B2C Login and Consent " + loginName);
            double ellapsed = elapsedSeconds();
            if (ellapsed < refusedUntil)
            {
                onConsole?.Invoke(String.Format("invalid login lockout at {0:F0} seconds", refusedUntil - ellapsed));
                if ((ellapsed - refusalNotified) >= 60)
                {
                    refusalNotified = ellapsed;
                    if (onInvalidLogin != null) pending.Add(onInvalidLogin);
                }
                return false;
            }
            if (ellapsed < throttledUntil)
            {
                onConsole?.Invoke(String.Format("exceeded maximum http rate limiting for  {0:F0} seconds", throttledUntil - ellapsed));
                return false;
            }
            throttleSet = false;
            bool accepted = this.loginExchange();
            if (!accepted && !throttleSet) this.backOff(null);
            return accepted;
        }

        private bool loginExchange()
        {
            onConsole?.Invoke("loginExchange: login token " + loginName);
            SOLNOTECHttp http = null;
            try
            {
                // A second login from the same object must refetch, not return stale tokens.
                accessToken = string.Empty;
                idToken = string.Empty;
                expires = DateTime.MinValue;
                if (loginName.Length == 0 || loginPassword.Length == 0)
                    return this.refuse("missing login credentials. Link() must be issued first with non-empty username and password.");

                // RFC 7636 verifier plus OAuth state.
                string verifier = SOLNOTECAzureB2C.randomString(64);
                string state = SOLNOTECAzureB2C.randomString(32);
                string challenge;
                using (SHA256 sha = SHA256.Create())
                    challenge = CPLLCP256.base64Url(sha.ComputeHash(Encoding.ASCII.GetBytes(verifier)));

                // The authorize request answers with the sign-in page.
                http = this.openHttp();
                String defaultSigninPage = authorizeEndpoint + "?" + SOLNOTECAzureB2C.form(
                    "client_id", b2cClientId,
                    "response_type", "code",
                    "redirect_uri", b2cRedirectUri,
                    "scope", b2cScope,
                    "state", state,
                    "code_challenge", challenge,
                    "code_challenge_method", "S256",
                    "x-client-SKU", "MSAL.SOLNOTEC");
                string html = http.getString(defaultSigninPage, 1);
                if (this.failed(http, "signin page")) return false;
                // The page's SETTINGS object carries the values the sign-in form posts back.
                JObject result = pageSettings(html);
                String csrf = (String)result?["csrf"] ?? string.Empty;
                String transaction = (String)result?["transId"] ?? string.Empty;
                String tenantPath = (String)result?["hosts"]?["tenant"] ?? string.Empty;
                String policy = (String)result?["hosts"]?["policy"] ?? string.Empty;
                String api = (String)result?["api"] ?? string.Empty;
                if (csrf.Length == 0 || transaction.Length == 0 || tenantPath.Length == 0 || policy.Length == 0 || api.Length == 0)
                {
                    this.report(String.Format("login page unreadable, HTTP {0}", http.Status));
                    return false;
                }
                string escapedTransaction = Uri.EscapeDataString(transaction).Replace("%3A", ":");
                Dictionary<string, string> step1Headers = new Dictionary<string, string> { { "X-CSRF-TOKEN", csrf }, { "Accept", "application/json, text/javascript, */*; q=0.01" }, { "X-Requested-With", "XMLHttpRequest" }, { "Origin", "https://" + b2cHost }, { "Referer", defaultSigninPage } };
                String step1Body = SOLNOTECAzureB2C.form("request_type", "RESPONSE", "signInName", loginName, "password", loginPassword);

                // Step 1: post the username and password to the self-asserted page.
                string response = http.postString("https://" + b2cHost + tenantPath + "/SelfAsserted?tx=" + escapedTransaction + "&p=" + policy, step1Body, step1Headers, cForm);
                if (this.failed(http, "step 1")) return false;
                int step1Status = http.Status;

                string diagnose = String.Empty;
                try { diagnose = (String)JObject.Parse(response ?? string.Empty)["status"] ?? string.Empty; } catch { }
                if (step1Status == 400 || diagnose == "6000")
                    return this.refuse("Azure B2C refused the login (status 400/6000): username or password is incorrect.");
                if (step1Status != 200 || diagnose != "200")
                {
                    this.report(String.Format("login step 1 refused, HTTP {0}, body {1}", step1Status, response));
                    return false;
                }

                // Step 2: confirm the login; the answer redirects with the authorization code.
                http.getString("https://" + b2cHost + tenantPath + "/api/" + api + "/confirmed?rememberMe=false&csrf_token=" + Uri.EscapeDataString(csrf) + "&tx=" + escapedTransaction + "&p=" + policy, 1);
                if (this.failed(http, "step 2")) return false;

                Uri location = http.Location;
                if (location == null)
                {
                    if (http.Status == 200) return this.refuse("Azure B2C rejected the login: confirmation required no user account is registered for this application.");
                    this.report(String.Format("login confirmation refused, HTTP {0}", http.Status));
                    return false;
                }
                string query = location.Query;
                String code = Regex.Match(query, @"[?&]code=([^&]+)").Groups[1].Value;
                String issuedState = Regex.Match(query, @"[?&]state=([^&]+)").Groups[1].Value;
                if (code.Length == 0)
                {
                    String authorizationError = Regex.Match(query, @"[?&]error=([^&]*)").Groups[1].Value;
                    String authorizationError_description = Regex.Match(query, @"[?&]error_description=([^&]*)").Groups[1].Value;
                    if (authorizationError == "server_error" || authorizationError == "temporarily_unavailable")
                    {
                        this.report("Azure B2C authorization error " + authorizationError + " / " + authorizationError_description + ".");
                        this.backOff(http);
                        return false;
                    }
                    return this.refuse("Azure B2C refused the login (" + authorizationError_description + ")");
                }
                if (Uri.UnescapeDataString(issuedState) != state)
                {
                    this.report("authorization response state differs from the request.");
                    return false;
                }

                // Step 3: redeem the code at the token endpoint.
                string raw = String.Empty;
                for (int attempt = 0; attempt < 3; attempt++)
                {
                    raw = http.postString(tokenEndpoint, SOLNOTECAzureB2C.form("grant_type", "authorization_code",
                        "client_id", b2cClientId,
                        "code", Uri.UnescapeDataString(code),
                        "redirect_uri", b2cRedirectUri,
                        "code_verifier", verifier), null, cForm);
                    if (this.acceptTokens(raw))
                        return true;
                    if (!SOLNOTECAuth0.lostReply(http))
                        break;
                }
                this.backOff(http);
                this.report("token exchange refused: " + (http.Answered ? String.Format("HTTP {0}", http.Status) : http.NoAnswerReason) + " " + raw);
            }
            catch (Exception e) { onException?.Invoke("login exception", e); }
            finally { http?.Dispose(); }
            return false;
        } // END private bool loginExchange()

        private List<Action> pending = new List<Action>();
        private JObject tokenClaims = new JObject();
        private double refusedUntil = 0, refusalNotified = 0, throttledUntil = 0;
        private int throttleSeconds = 0; private bool throttleSet = false;
        private double refreshWindowStart = 0; private double tokenLifetime = 0; private int refreshRetries = 0;
    } // END public class SOLNOTECAzureB2C
} // END namespace SOLNOTEC.Support
