/*
 * Obtains and keeps an OAuth bearer token from Auth0 for a stored username and password. access()
 * takes the lock, and currentAccess() returns the cached token while it is within its lifetime,
 * else renews it with refresh(), else runs login(). login() walks the hosted authorize,
 * identifier, password and challenge pages, then trades the returned code for tokens with PKCE.
 * Every token-endpoint call goes through tokenCall(), which adds a DPoP proof when useDPoP is set,
 * and applyGrant() stores the result. Failures arm a refusal window or an escalating cool-off;
 * error, popup and new-token callbacks are queued under the lock and run only after access()
 * releases it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// Auth0 authentication (password login through the hosted login pages, optional DPoP). access()
    /// returns a usable access token, renewing it through the refresh grant or logging in again when
    /// needed. A rejected login is refused for refusedMinutes; a new token is handed to onToken.
    /// </summary>
    public class SOLNOTECAuth0 : IDisposable
    {
        /// <summary>
        /// Content type that submit() uses when posting the login pages' forms back.
        /// </summary>
        public const string cForm = "application/x-www-form-urlencoded";

        // ---- construction -------------------------------------------------------------------
        readonly string baseUrl, clientId, redirectUri, audience, scope;
        /// <summary>
        /// Guards all session and failure state; Link, access, clearRefusal and invalidate take it
        /// before touching any field.
        /// </summary>
        readonly object sync = new object();
        /// <summary>
        /// Link() trims the name; an empty name or password makes loginAttempt() refuse at once,
        /// with no network call.
        /// </summary>
        string loginName = String.Empty, loginPassword = String.Empty;

        /// <summary>
        /// Read at the moment refuse() runs, so a change applies to the next refusal only; 15 gives
        /// a window of 900 seconds.
        /// </summary>
        public int refusedMinutes = 15;
        /// <summary>
        /// Set this before Link(): restore() reads it to decide whether a saved entry must carry a
        /// key, and without one it loads no refresh token.
        /// </summary>
        public bool useDPoP { get; set; }
        public string pageAgent { get; set; } = String.Empty;
        public string tokenAgent { get; set; } = String.Empty;
        /// <summary>
        /// Passed unchanged to each new client's Link().
        /// </summary>
        public int timeout { get; set; } = 20;

        public SOLNOTECAuth0(string authUrl, string clientId, string redirectUri, string audience, string scope)
        {
            // Relative paths such as "oauth/token" and "authorize?" are appended to baseUrl, so it
            // must end in '/'; an authUrl of ".../auth" becomes ".../auth/".
            baseUrl = authUrl.EndsWith("/") ? authUrl : authUrl + "/";
            this.clientId = clientId; this.redirectUri = redirectUri; this.audience = audience; this.scope = scope;
        }

        // ---- the session --------------------------------------------------------------------
        public Dictionary<string, string> authorizeExtra { get; private set; } = new Dictionary<string, string>();

        /// <summary>
        /// Empty means no token is held; currentAccess() then skips straight to renewal or login.
        /// </summary>
        public string accessToken { get; private set; } = String.Empty;

        /// <summary>
        /// UTC; DateTime.MinValue makes accessValid() false and forces renewal on the next
        /// access().
        /// </summary>
        public DateTime expires { get; private set; } = DateTime.MinValue;

        /// <summary>
        /// This is the string passed to onToken, and the string Link() expects back as saved.
        /// </summary>
        public string token { get; private set; } = String.Empty;   // refresh_token, plus "|<privateKey>" for DPoP

        // ---- driver callbacks ---------------------------------------------------------------
        public Action<string> onConsole;                                       // console trace
        public Action<string, Exception> onException;                          // unexpected failures
        public Action<string> onError;                                         // error notice
        /// <summary>
        /// Queued by refuse(), and again at most once every 60 seconds while login() is blocked by
        /// an active refusal.
        /// </summary>
        public Action onInvalidLogin;                                          // "problem logging in" popup
        public Action<string> onToken;                                         // new token to save

        /// <summary>
        /// Kept apart from token: this is only the part sent in the refresh grant, without any key.
        /// </summary>
        string refreshToken = String.Empty;     // current refresh token
        /// <summary>
        /// Null when DPoP is off, or when no saved key has been loaded and no login has yet created
        /// one.
        /// </summary>
        CPLLCP256 key;                          // the DPoP keypair
        /// <summary>
        /// access() swaps this list for a new one under the lock, so each queued callback runs
        /// exactly once.
        /// </summary>
        List<Action> notifications = new List<Action>();   // callbacks run after the lock is released

        double refusedUntil;                    // monotonic-seconds point before which logins are refused
        double lastRefusalNotice;               // monotonic-seconds time of the last refusal popup
        double coolOffUntil;                    // monotonic-seconds point before which no login or renewal runs
        /// <summary>
        /// Escalation example: lost replies give 60, 120, 240, 480, then 900 seconds, where it
        /// stays; after a 429 the steps are 300, 600, 900. applyGrant, refuse and resetFailures set
        /// it back to 0.
        /// </summary>
        int coolOffSeconds;                     // current escalating cool-off (seconds); 0 = none pending
        /// <summary>
        /// Lets login() tell whether loginAttempt() already armed a refusal or cool-off; if it did
        /// not, login() arms the default cool-off itself.
        /// </summary>
        bool loginRejected;                     // whether the latest login attempt was refused or cooled off
        double streakStart;                     // monotonic-seconds start of the failed-renewal streak
        double lifetimeSeconds;                 // lifetime of the current access token
        int streakCount;                        // failed renewals since the last success

        /// <summary>
        /// Reads refusedUntil without taking the lock.
        /// </summary>
        public bool isRefused { get { return now() < refusedUntil; } }

        // ---- lifecycle ----------------------------------------------------------------------
        public void Dispose()
        { onConsole?.Invoke("SOLNOTECAuth0.Dispose()"); accessToken = String.Empty; }

        // ---- API ----------------------------------------------------------------------------
        public void Link(string username, string password, string saved = "")
        {
            // Logs only whether a saved token was supplied, never the password.
            onConsole?.Invoke($"SOLNOTECAuth0.Link({username}, {!String.IsNullOrEmpty(saved)})");
            // The access token is cleared, so the next access() tries the saved refresh token that
            // restore() loads, and logs in only if there is none.
            lock (sync) { resetFailures(); loginName = (username ?? String.Empty).Trim(); loginPassword = password ?? String.Empty; accessToken = String.Empty; expires = DateTime.MinValue; restore(saved); }
        }

        // the bearer token for protected API calls; notifications run after the lock is released
        public string access()
        {
            // The callbacks are taken under the lock but invoked after it is released, so a slow
            // handler does not hold up other callers of this object.
            onConsole?.Invoke("SOLNOTECAuth0.access()");
            string result;
            List<Action> callbacks;
            lock (sync) { result = currentAccess(); callbacks = notifications; notifications = new List<Action>(); }
            runNotifications(callbacks);
            return result;
        }

        // the current token, else a renewal through the refresh grant, else a fresh login
        string currentAccess()
        {
            onConsole?.Invoke("SOLNOTECAuth0.currentAccess()");
            // A non-empty token is returned only while accessValid() accepts its expiry.
            if (accessToken.Length > 0 && accessValid()) return accessToken;
            // If refresh() fails but the refresh token survives (lost reply or cool-off rather
            // than refusal), the caller gets an empty string until streakSettled() allows a fresh
            // login. Each call made during a cool-off also counts as a failure. If refresh()
            // dropped the session, control falls through to login().
            if (refreshToken.Length > 0) { if (refresh()) return accessToken; if (refreshToken.Length > 0 && !streakSettled()) return String.Empty; }
            // An empty string means no token for now: the login was refused, is cooling off, or
            // failed.
            if (!login()) return String.Empty;
            return accessToken;
        }

        /// <summary>
        /// Lets the user retry at once after a refusal; it also clears the cool-off and the renewal
        /// streak.
        /// </summary>
        public void clearRefusal() { onConsole?.Invoke("SOLNOTECAuth0.clearRefusal()"); lock (sync) { resetFailures(); } }

        /// <summary>
        /// loginRejected and lifetimeSeconds are not reset here.
        /// </summary>
        void resetFailures() { onConsole?.Invoke("SOLNOTECAuth0.resetFailures()"); refusedUntil = 0; lastRefusalNotice = 0; coolOffUntil = 0; coolOffSeconds = 0; streakStart = 0; streakCount = 0; }

        // monotonic seconds: unaffected by clock steps
        static readonly Stopwatch clock = Stopwatch.StartNew();
        /// <summary>
        /// The Stopwatch is static, so all instances share one time base, counted from the class's
        /// first use.
        /// </summary>
        static double now() => clock.Elapsed.TotalSeconds;

        bool accessValid()
        {
            // The upper bound catches a wall clock set backwards. For example, with a lifetime of
            // 3540 seconds, a clock moved back one hour leaves about 7140 seconds, which exceeds
            // 3545, so the token is renewed.
            double left = (expires - DateTime.UtcNow).TotalSeconds;
            return left > 0 && left <= lifetimeSeconds + 5;
        }

        // a failed renewal only gives way to a fresh login after 5 failures spread over 15 minutes
        bool streakSettled()
        {
            // The streak start is taken from the first failure only; applyGrant() resets
            // streakCount on success.
            double current = now();
            if (streakCount == 0) streakStart = current;
            streakCount++;
            onConsole?.Invoke(String.Format("SOLNOTECAuth0.streakSettled: {0} failures over {1:F0}s", streakCount, current - streakStart));
            // Example: failures at 0, 100, 300, 600 and 800 seconds give false, since 800 is below
            // 900; a sixth failure at 950 seconds returns true and restarts the count.
            if (streakCount < 5 || current - streakStart < 900) return false;
            streakCount = 0;
            return true;
        }

        // a fetch that lost its reply: arms the escalating login cool-off (5 minutes after a 429)
        void grantLost(SOLNOTECHttp r)
        {
            onConsole?.Invoke("SOLNOTECAuth0.grantLost()");
            // A null response, as login() passes after a failure that armed nothing, counts as a
            // plain lost reply and starts at 60 seconds.
            int cooloff = r != null && r.Answered && r.Status == 429 ? 300 : 60;
            coolOffSeconds = coolOffSeconds <= 0 ? cooloff : Math.Min(900, Math.Max(cooloff, coolOffSeconds * 2));
            coolOffUntil = now() + coolOffSeconds;
            loginRejected = true;
            onConsole?.Invoke(String.Format("SOLNOTECAuth0.grantLost: cooloff {0}s", coolOffSeconds));
        }

        void runNotifications(List<Action> callbacks)
        {
            onConsole?.Invoke($"SOLNOTECAuth0.runNotifications({callbacks.Count})");
            // A throwing handler is reported through onException and does not stop the handlers
            // after it.
            foreach (Action callback in callbacks) { try { callback(); } catch (Exception ex) { onException?.Invoke("SOLNOTECAuth0.runNotifications", ex); } }
        }

        void notifyError(string message)
        {
            onConsole?.Invoke("SOLNOTECAuth0.notifyError? " + message);
            // The handler is captured when the message is queued, so replacing onError later does
            // not affect notices already queued.
            Action<string> handler = onError;
            if (handler != null) notifications.Add(() => handler(message));
        }

        // no answer, a 429, or a server error: the reply was lost rather than refused
        internal static bool lostReply(SOLNOTECHttp response) { int status = response.Status; return !response.Answered || status == 429 || status >= 500; }

        // the next access() renews the token
        public void invalidate()
        {
            onConsole?.Invoke("SOLNOTECAuth0.invalidate()");
            // The access token itself is kept, but a MinValue expiry makes accessValid() false, so
            // the next access() renews it.
            lock (sync) { expires = DateTime.MinValue; }
        }

        // stored shape "<refreshToken>[|<private key>]"; loads nothing without a usable token
        void restore(string saved)
        {
            onConsole?.Invoke("SOLNOTECAuth0.restore()");
            // Clearing first ensures that a missing or unusable entry leaves no stale session
            // behind.
            refreshToken = String.Empty; key = null; token = String.Empty;
            // Split always yields at least one element, so parts[0] exists even for empty input.
            string[] parts = (saved ?? String.Empty).Trim().Split(new char[] { '|' });
            if (parts[0].Length == 0) return;
            // With DPoP a refresh token is only usable alongside its key, so an entry without a
            // loadable key loads nothing and forces a login.
            if (useDPoP) { key = parts.Length > 1 ? CPLLCP256.fromPrivate(parts[1]) : null; if (key == null) return; }
            refreshToken = parts[0];
            // Without DPoP, anything after '|' is ignored for the grant, but token keeps the whole
            // string. "abc|k" gives refreshToken "abc", and the next grant then reports "abc"
            // through onToken because it differs.
            token = saved.Trim();
        }

        // drop the refresh token and the access token
        void dropSession()
        { onConsole?.Invoke("SOLNOTECAuth0.revokeAndLogout()"); refreshToken = String.Empty; accessToken = String.Empty; expires = DateTime.MinValue; }

        // parse the token endpoint's answer; updates the session's refresh and access tokens
        bool applyGrant(string body)
        {
            onConsole?.Invoke("SOLNOTECAuth0.applyGrant()");
            SOLNOTECAuth0Token parsed = null;
            // Malformed JSON or an error body leaves parsed null or without access_token, and the
            // grant counts as failed.
            try { parsed = JsonConvert.DeserializeObject<SOLNOTECAuth0Token>(body ?? String.Empty); } catch { }
            if (String.IsNullOrEmpty(parsed?.access_token)) return false;
            accessToken = parsed.access_token;
            // The expiry keeps a 60-second safety margin, with a floor of 60 seconds. expires_in
            // 3600 gives 3540; 90 gives 60; a missing value gives 3540.
            lifetimeSeconds = Math.Max(60, parsed.expires_in.GetValueOrDefault(3600) - 60);
            expires = DateTime.UtcNow.AddSeconds(lifetimeSeconds);
            // Success clears the cool-off and the streak but not an active refusal window.
            coolOffUntil = 0; coolOffSeconds = 0; streakCount = 0;
            // When the server does not rotate the refresh token, the previous one stays in use.
            if (!String.IsNullOrEmpty(parsed.refresh_token)) refreshToken = parsed.refresh_token;
            string issued = useDPoP && key != null ? refreshToken + "|" + key.privateKey : refreshToken;
            // onToken is queued only when the string to be saved actually changes, so repeated
            // renewals with the same token stay quiet.
            if (issued != token)
            {
                token = issued;
                Action<string> handler = onToken;
                if (handler != null) notifications.Add(() => handler(issued));
            }
            return true;
        }

        // renew the access token through the refresh grant; a refused refresh token drops the session
        bool refresh()
        {
            onConsole?.Invoke("SOLNOTECAuth0.refresh()");
            // Checked before any network call, so a renewal during the cool-off costs nothing but
            // counts toward the streak in currentAccess().
            if (now() < coolOffUntil) { onConsole?.Invoke(String.Format("SOLNOTECAuth0.refresh: cooling off for {0:F0}s", coolOffUntil - now())); return false; }
            using (SOLNOTECHttp response = client())
            {
                var values = new Dictionary<string, string> { { "grant_type", "refresh_token" }, { "client_id", clientId }, { "refresh_token", refreshToken } };
                string body = tokenCall(response, values);
                if (applyGrant(body)) return true;
                int status = response.Status;
                // A lost reply keeps the refresh token for a later retry; a refused one drops the
                // session so that currentAccess() falls through to login().
                if (lostReply(response)) { notifyError("renewal lost its reply: " + (response.Answered ? String.Format("status {0}", status) : response.NoAnswerReason)); grantLost(response); }
                else { onConsole?.Invoke($"renew refused ({status}); session lost"); dropSession(); }
            }
            return false;
        }

        // one token-endpoint call, retried once when the server demands a DPoP nonce
        string tokenCall(SOLNOTECHttp response, Dictionary<string, string> values)
        {
            onConsole?.Invoke("SOLNOTECAuth0.tokenCall " + values["grant_type"]);
            string url = baseUrl + "oauth/token";
            // The grant is posted as a JSON body, not as a form.
            string json = JsonConvert.SerializeObject(values);
            string nonce = String.Empty, body = String.Empty;
            // A second attempt happens only when DPoP is on, the server answers 400 with "nonce"
            // in the body, and it sends a non-empty DPoP-Nonce header. The retry builds a new
            // proof that carries that nonce.
            for (int attempt = 0; attempt < 2; attempt++)
            {
                var headers = new Dictionary<string, string> { { "authorize", "application/json" } };
                if (tokenAgent.Length > 0) headers["embedded-agent"] = tokenAgent;
                if (useDPoP) headers["DPoP"] = proof("POST", url, nonce);
                // The same response object is reused, so Status and Response always describe the
                // latest attempt.
                body = response.postString(url, json, headers, "application/json");
                if (!useDPoP || response.Status != 400 || !body.Contains("nonce")) break;
                nonce = header(response, "DPoP-Nonce");
                if (nonce.Length == 0) break;
            }
            return body;
        }

        // first value of a response header, "" when absent
        static string header(SOLNOTECHttp response, string name)
        {
            IEnumerable<string> values;
            // An empty string is returned both when there is no response and when the header is
            // absent.
            return response.Response != null && response.Response.Headers.TryGetValues(name, out values) ? values.FirstOrDefault() ?? String.Empty : String.Empty;
        }

        // the device key's public JWK (the required members, sorted)
        string publicJwk()
        { return "{\"crv\":\"P-256\",\"kty\":\"EC\",\"x\":\"" + CPLLCP256.base64Url(key.x) + "\",\"y\":\"" + CPLLCP256.base64Url(key.y) + "\"}"; }

        // JWK thumbprint of the device key (RFC 7638)
        string thumbprint()
        { using (SHA256 sha = SHA256.Create()) return CPLLCP256.base64Url(sha.ComputeHash(Encoding.UTF8.GetBytes(publicJwk()))); }

        // DPoP proof JWT for one HTTP call
        string proof(string method, string target, string nonce)
        {
            onConsole?.Invoke("SOLNOTECAuth0.proof " + method + " " + target + " nonce:" + nonce);
            // iat is in whole Unix seconds, UTC.
            long issued = (long)(DateTime.UtcNow - DateTime.UnixEpoch).TotalSeconds;
            string header = "{\"alg\":\"ES256\",\"typ\":\"dpop+jwt\",\"jwk\":" + publicJwk() + "}";
            // A fresh GUID jti makes every proof unique, including the nonce retry. htm and htu
            // name the method and URL, and the nonce claim is added only when the server has
            // supplied one.
            string payload = String.Format("{{\"jti\":\"{0}\",\"htm\":\"{1}\",\"htu\":\"{2}\",\"iat\":{3}", Guid.NewGuid(), method, target, issued) + (nonce.Length > 0 ? ",\"nonce\":\"" + nonce + "\"" : String.Empty) + "}";
            string signingInput = CPLLCP256.base64Url(Encoding.UTF8.GetBytes(header)) + "." + CPLLCP256.base64Url(Encoding.UTF8.GetBytes(payload));
            // The key signs the ASCII bytes of "header.payload"; the result is appended as the
            // third base64url segment.
            byte[] signature = key.sign(Encoding.ASCII.GetBytes(signingInput));
            return signingInput + "." + CPLLCP256.base64Url(signature);
        }

        // random base64url string (PKCE verifier, state)
        static string randomString(int count)
        { byte[] bytes = new byte[count]; using (RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider()) { rng.GetBytes(bytes); } return CPLLCP256.base64Url(bytes); }

        /// <summary>
        /// Builds a query or form string from alternating name and value arguments, delegating to
        /// SOLNOTECHttp.form.
        /// </summary>
        public static string form(params string[] pairs) { return SOLNOTECHttp.form(pairs); }

        // a parameter from the landed URL's query, else from a form field of the document
        static string param(Uri landed, string doc, string parameter)
        { Match m = Regex.Match(landed?.Query ?? String.Empty, $"[?&]{parameter}=([^&#]+)"); if (m.Success) return Uri.UnescapeDataString(m.Groups[1].Value); m = Regex.Match(doc ?? String.Empty, $"name=['\"]{parameter}['\"][^>]*value=['\"]([^'\"]*)"); return m.Success ? WebUtility.HtmlDecode(m.Groups[1].Value) : String.Empty; }

        // one client across a login's pages (cookies matter)
        SOLNOTECHttp client()
        {
            // Each refresh and each login gets a new client, so cookies never carry over from one
            // attempt to the next.
            var handler = new SOLNOTECHttp(true, false);
            handler.onConsole = onConsole;
            handler.onException = onException;
            handler.Link(baseUrl, timeout, "SOLNOTECAuth0");
            if (pageAgent.Length > 0) handler.AddDefaultHeader("embedded-agent", pageAgent);
            return handler;
        }

        // post a login form back to the page it came from
        string submit(SOLNOTECHttp handler, Uri page, string body)
        { return handler.postString(page.AbsoluteUri, body, new Dictionary<string, string>() { { "request-id", page.Scheme + "://" + page.Host }, { "request-url", page.AbsoluteUri } }, cForm); }

        // a refused login: arms the refusal, reports it and shows the popup
        bool refuse(string message)
        {
            // Returns false so that callers can write "return refuse(...)".
            onConsole?.Invoke("SOLNOTECAuth0.refuse: " + message);
            refusedUntil = now() + refusedMinutes * 60d;
            lastRefusalNotice = now();
            // The cool-off is cleared because the refusal window now governs retries.
            coolOffUntil = 0; coolOffSeconds = 0;
            loginRejected = true;
            notifyError(message);
            Action notify = onInvalidLogin;
            if (notify != null) notifications.Add(notify);
            return false;
        }

        // a login step that lost its reply: reports it and arms the cool-off
        bool lostStep(SOLNOTECHttp response, string stage)
        {
            onConsole?.Invoke("SOLNOTECAuth0.lostStep " + stage);
            // An answered, non-transient status returns false and arms nothing, so the caller goes
            // on to inspect the page it landed on.
            if (!lostReply(response)) return false;
            notifyError(response.Answered ? String.Format("sign-in failed (status {0}; {1})", response.Status, stage) : "sign-in " + stage + " got no answer (" + response.NoAnswerReason + ")");
            grantLost(response);
            return true;
        }

        // a fresh login, unless refused or cooling off
        bool login()
        {
            onConsole?.Invoke("Starting login attempt for " + loginName);
            double current = now();
            if (current < refusedUntil)
            {
                onConsole?.Invoke(String.Format("setUser(new) refused: locked for {0:F0}s", refusedUntil - current));
                // While a refusal is active, repeated access() calls raise the popup at most once
                // a minute.
                if (current - lastRefusalNotice >= 60) { lastRefusalNotice = current; Action notify = onInvalidLogin; if (notify != null) notifications.Add(notify); }
                return false;
            }
            if (current < coolOffUntil) { onConsole?.Invoke(String.Format("setUser: renewal cooling off for {0:F0}s", coolOffUntil - current)); return false; }
            // loginAttempt() replaces the key when DPoP is on; restoring it on failure keeps the
            // key that goes with the stored refresh token.
            CPLLCP256 savedKey = key;
            loginRejected = false;
            bool ok = loginAttempt();
            if (!ok) key = savedKey;
            // Failures that armed nothing, such as an unexpected page or an exception, still get a
            // cool-off, so logins are not retried on every call.
            if (!ok && !loginRejected) grantLost(null);
            return ok;
        }

        // one pass of the hosted login: authorize, username, password, then the code exchange (PKCE)
        bool loginAttempt()
        {
            onConsole?.Invoke("SOLNOTECAuth0.loginAttempt() " + loginName);
            try
            {
                // Cleared first, so a failed login leaves no access token behind.
                accessToken = String.Empty;
                expires = DateTime.MinValue;
                if (loginName.Length == 0 || loginPassword.Length == 0) return refuse("sign-in needs a username and password");
                if (useDPoP) key = CPLLCP256.create();
                string verifier = randomString(32);
                string challenge;
                // The S256 challenge is the base64url SHA-256 of the verifier's ASCII bytes; the
                // verifier itself is sent only in the code exchange.
                using (SHA256 sha = SHA256.Create()) challenge = CPLLCP256.base64Url(sha.ComputeHash(Encoding.ASCII.GetBytes(verifier)));
                using (SOLNOTECHttp response = client())
                {
                    List<string> parameters = new List<string> { "response_type", "code", "client_id", clientId, "redirect_uri", redirectUri, "audience", audience, "scope", scope, "state", randomString(32), "code_challenge", challenge, "code_challenge_method", "S256" };
                    if (useDPoP) parameters.AddRange(new string[] { "dpop_jkt", thumbprint() });
                    // Extra authorize parameters are appended after the standard ones.
                    foreach (KeyValuePair<string, string> pair in authorizeExtra) parameters.AddRange(new string[] { pair.Key, pair.Value });
                    string body = response.getString("authorize?" + form(parameters.ToArray()), 1);
                    Uri landed = response.landed(ref body, 10);
                    if (lostStep(response, "authorize form replied")) return false;
                    // The authorize step must land on a page whose path contains "identifier".
                    if (landed == null || !landed.AbsolutePath.Contains("identifier")) { notifyError("sign-in did not reach the login form (landed on " + (landed?.AbsolutePath ?? "nothing") + ")"); return false; }

                    // the identifier step: submit the username, and the password screen follows
                    body = submit(response, landed, form(new string[] { "state", param(landed, body, "state"), "username", loginName, "web-download-uri", "", "download-uri", "", "rememberme", "on", "remember_me", "", "action", "default" }));
                    // Landing back on the identifier page means the username was not accepted,
                    // which counts as a refusal rather than a lost reply.
                    landed = response.landed(ref body, 10);
                    if (lostStep(response, "password step replied")) return false;
                    if (landed == null) { notifyError("sign-in did not reach the password step"); return false; }
                    if (!landed.AbsolutePath.Contains("password"))
                    {
                        if (landed.AbsolutePath.Contains("identifier")) return refuse("sign-in rejected the username");
                        notifyError("sign-in did not reach the password step (landed on " + landed.AbsolutePath + ")");
                        return false;
                    }

                    body = submit(response, landed, form(new string[] { "state", param(landed, body, "state"), "username", loginName, "password", loginPassword, "action", "default" }));
                    landed = response.landed(ref body, 10);
                    int round = 0;
                    // Up to three challenge screens are passed by posting their state with the
                    // default action; the loop stops early on a lost reply.
                    while (round < 3 && !lostReply(response) && (landed?.AbsolutePath ?? String.Empty).Contains("challenge"))
                    {
                        onConsole?.Invoke("continuing past the screen (" + landed.AbsolutePath + ")");
                        body = submit(response, landed, form(new string[] { "state", param(landed, body, "state"), "action", "default" }));
                        landed = response.landed(ref body, 10);
                        round++;
                    }
                    if (lostStep(response, "credentials step replied")) return false;
                    if (landed == null) { notifyError("sign-in did not reach the phone-app step"); return false; }

                    string path = landed?.AbsolutePath ?? String.Empty;
                    // The code is read only from the final URL's query; no document is passed.
                    string code = param(landed, null, "code");
                    // Checked in order: verification screen, password page, unlock page, then a
                    // missing code. The first three are refusals; the last is only an error
                    // notice.
                    if (path.Contains("mfa")) return refuse("sign-in is at the personal verification (PIN) screen; this login never issued one (check the username, password, and fingerprint)");
                    if (path.Contains("password"))
                        return refuse(response.Status != 400 || (body ?? String.Empty).Contains("etames") ? "too many sign-in attempts; Auth0 rejected this one as well (wait 15 minutes)" : "sign-in rejected as credentials (wrong password)");
                    if (path.Contains("unlock")) return refuse("sign-in blocked by an anomalous-attempt warning (" + path + "); the account must be unlocked");
                    if (code.Length == 0) { notifyError("sign-in did not collect its response (landed on " + path + ")"); return false; }

                    var values = new Dictionary<string, string> { { "grant_type", "authorization_code" }, { "client_id", clientId }, { "code", code }, { "code_verifier", verifier }, { "redirect_uri", redirectUri } };
                    string previous = refreshToken;
                    bool ok = false;
                    string answer = String.Empty;
                    // The refresh token is cleared during the exchange, so afterwards it holds
                    // only one that this exchange issued; the finally block restores the old one
                    // if the exchange fails.
                    try { refreshToken = String.Empty; answer = tokenCall(response, values); ok = applyGrant(answer); }
                    finally { if (!ok) refreshToken = previous; }
                    if (ok) return true;
                    // A failed exchange arms the cool-off whatever its status, so the next try
                    // waits.
                    grantLost(response);
                    notifyError("sign-in code exchange failed (" + (response.Answered ? String.Format("status {0}", response.Status) : response.NoAnswerReason) + "): " + answer);
                }
            }
            catch (Exception ex) { onException?.Invoke("sign-in", ex); }
            // An exception lands here after onException. login() then arms the cool-off, because
            // loginRejected stays false.
            return false;
        }
    }

    /// <summary>
    /// Shape of the token endpoint's JSON answer. expires_in is nullable, so a missing value falls
    /// back to 3600 in applyGrant(). token_type is not read anywhere in this document.
    /// </summary>
    public class SOLNOTECAuth0Token
    {
        [JsonProperty("access_token")] public string access_token { get; set; }
        [JsonProperty("refresh_token")] public string refresh_token { get; set; }
        [JsonProperty("expires_in")] public int? expires_in { get; set; }   // seconds
        [JsonProperty("token_type")] public string token_type { get; set; }
    }
}
