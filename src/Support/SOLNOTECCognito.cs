/*
 * Logs a user into a Cognito User Pool with the SRP password-verifier exchange, keeps the
 * resulting ID and refresh tokens, and can trade the ID token for temporary AWS credentials from
 * an Identity Pool. Link stores the credentials and may restore a saved "userId|refreshToken"
 * string. idToken returns the cached token, or tries a refresh-token login and then, unless the
 * credentials were refused, a full SRP login. keys builds on idToken and caches credentials for
 * one identity pool at a time. Token, identity and key fields are guarded by lockSync, and the
 * onToken, onError and onInvalidLogin callbacks raised during a login are queued and run only
 * after the lock is released. Every service call is a JSON POST through Request, and the error
 * text it returns decides whether a failure marks the login refused or only clears the token.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// Authenticates against an AWS Cognito User Pool using the secure remote password flow and, when an
    /// Identity Pool is supplied, exchanges the resulting ID token for temporary AWS credentials.
    /// Requests are issued directly against the Cognito JSON API.
    /// </summary>
    public class SOLNOTECCognito : IDisposable
    {
        #region Constants

        // modulus (the RFC 3526 3072-bit prime) and generator of the secure remote password group
        private static readonly BigInteger sN = HexToInt(
            "FFFFFFFFFFFFFFFFC90FDAA22168C234C4C6628B80DC1CD129024E088A67CC74" +
            "020BBEA63B139B22514A08798E3404DDEF9519B3CD3A431B302B0A6DF25F1437" +
            "4FE1356D6D51C245E485B576625E7EC6F44C42E9A637ED6B0BFF5CB6F406B7ED" +
            "EE386BFB5A899FA5AE9F24117C4B1FE649286651ECE45B3DC2007CB8A163BF05" +
            "98DA48361C55D39A69163FA8FD24CF5F83655D23DCA3AD961C62F356208552BB" +
            "9ED529077096966D670C354E4ABC9804F1746C08CA18217C32905E462E36CE3B" +
            "E39E772C180E86039B2783A2EC07A28FB5C55DF06F4C52C9DE2BCBF695581718" +
            "3995497CEA956AE515D2261898FA051015728E5A8AAAC42DAD33170D04507A33" +
            "A85521ABDF1CBA64ECFB850458DBEF0A8AEA71575D060C7DB3970F85A6E1E4C7" +
            "ABF5AE8CDB0933D71E8C94E04A25619DCEE3D2261AD2EE6BF12FFA06D98A0864" +
            "D87602733EC86A64521F2B18177B200CBBE117577A615D6C770988C0BAD946E2" +
            "08E24FA074E5AB3143DB5BFCE0FD108E4B82D120A93AD2CAFFFFFFFFFFFFFFFF");

        /// <summary>
        /// Static initializers run in textual order, so sK must stay declared after sN and sG;
        /// moved above them, it would hash fields that are still zero.
        /// </summary>
        private static readonly BigInteger sG = new BigInteger(2);

        // multiplier k = H(N | g)
        private static readonly BigInteger sK = HexToInt(HexHash(PadHex(sN) + PadHex(sG)));

        #endregion

        #region Constructors

        /// <summary>
        /// Initialize the helper with the Cognito User Pool configuration.
        /// </summary>
        /// <param name="region">AWS region hosting the User Pool.</param>
        /// <param name="userPoolId">Cognito User Pool id (us-east-1_Example).</param>
        /// <param name="clientId">Cognito User Pool application client id.</param>
        /// <param name="clientSecret">Cognito User Pool application client secret. Leave empty for public clients.</param>
        public SOLNOTECCognito(string region, string userPoolId, string clientId, string clientSecret = "")
        {
            // Null arguments become empty strings, so later concatenation and IsNullOrEmpty checks
            // need no null handling; an empty client secret means no SECRET_HASH is ever sent.
            mRegion = region ?? String.Empty;
            mUserPoolId = userPoolId ?? String.Empty;
            mClientId = clientId ?? String.Empty;
            mClientSecret = clientSecret ?? String.Empty;
        }

        #endregion

        #region Members

        /// <summary>
        /// Delegate method to be invoked when a console debug message is to be sent.
        /// </summary>
        public Action<string> onConsole;

        /// <summary>
        /// Delegate method to be invoked when an exception occurs.
        /// </summary>
        public Action<string, Exception> onException;

        /// <summary>
        /// Delegate method to be invoked when Cognito reports an error condition.
        /// </summary>
        public Action<string> onError;

        /// <summary>
        /// Delegate method to be invoked when the login credentials are rejected or a new password is required.
        /// </summary>
        public Action onInvalidLogin;

        /// <summary>
        /// Delegate method to be invoked when the token is updated.
        /// </summary>
        public Action<string> onToken;

        /// <summary>
        /// idToken and keys hold this lock across their network calls, so concurrent callers wait
        /// for one login instead of starting several.
        /// </summary>
        private readonly object lockSync = new object();
        private readonly string mRegion;
        private readonly string mUserPoolId;
        private readonly string mClientId;
        private readonly string mClientSecret;
        /// <summary>
        /// Set only by Link; Authenticate does nothing while either the username or the password is
        /// empty.
        /// </summary>
        private string mUsername = String.Empty;
        private string mPassword = String.Empty;
        /// <summary>
        /// The USERNAME returned in the SRP challenge, which can differ from mUsername; it is the
        /// SECRET_HASH subject for refresh logins and the prefix of token.
        /// </summary>
        private string mUserId = String.Empty;
        private string mRefreshToken = String.Empty;
        private string mIdToken = String.Empty;
        /// <summary>
        /// UTC instant after which the cached ID token counts as stale; MinValue forces renewal on
        /// the next idToken call.
        /// </summary>
        private DateTime mIdExpires = DateTime.MinValue;
        /// <summary>
        /// Pool that mIdentityId belongs to; asking keys for a different pool triggers a new GetId.
        /// </summary>
        private string mIdentityPool = String.Empty;
        private string mIdentityId = String.Empty;
        /// <summary>
        /// Set when Cognito rejects the credentials; while true, idToken skips the SRP login so a
        /// wrong password is not retried on every call, until Link resets it.
        /// </summary>
        private bool mRefused = false;
        /// <summary>
        /// Cached credentials; set to null whenever a new ID token is stored, because they were
        /// issued against the old one.
        /// </summary>
        private SOLNOTECAwsKeys mKeys = null;
        /// <summary>
        /// Seconds, handed to each SOLNOTECHttp created by Request.
        /// </summary>
        private int mTimeout = 20;

        #endregion

        #region Properties

        /// <summary>
        /// Overall HTTP response timeout in seconds.
        /// </summary>
        public int timeout
        {
            // No locking or range check; each later Request reads the current value.
            get { return mTimeout; }
            set { mTimeout = value; }
        }

        /// <summary>
        /// Current token, the user id and the refresh token separated by a pipe.
        /// </summary>
        public string token
        {
            get
            {
                // Empty until a refresh token exists; otherwise user id "abc" and refresh token
                // "xyz" give "abc|xyz", the form Link accepts back as saved.
                lock (lockSync)
                    return String.IsNullOrEmpty(mRefreshToken) ? String.Empty : mUserId + "|" + mRefreshToken;
            }
        }

        /// <summary>
        /// Whether Cognito has refused to issue tokens for the current login credentials.
        /// </summary>
        public bool refused
        {
            get
            {
                lock (lockSync)
                    return mRefused;
            }
        }

        #endregion

        #region USER_SRP_AUTH

        /// <summary>
        /// Store the login credentials, optionally restoring a previously saved refresh token pipe.
        /// </summary>
        /// <param name="username">Login username.</param>
        /// <param name="password">Login password.</param>
        /// <param name="saved">Previously stored user id pipe refresh token, may be empty.</param>
        public void Link(string username, string password, string saved = "")
        {
            onConsole?.Invoke("SOLNOTECCognito.Link() username: " + username);

            lock (lockSync)
            {
                // The username is compared ignoring case and the password exactly, so changing
                // "Alice" to "alice" with the same password keeps cached tokens, while any
                // password change discards them.
                bool credentialsChanged = !String.Equals(mUsername, username ?? String.Empty, StringComparison.OrdinalIgnoreCase)
                    || mPassword != (password ?? String.Empty);

                mUsername = username ?? String.Empty;
                mPassword = password ?? String.Empty;
                // Reset on every Link, even with unchanged credentials, so calling Link again
                // re-enables SRP attempts after a refusal.
                mRefused = false;

                if (credentialsChanged)
                {
                    // All per-login state is dropped, including the refresh token, so tokens
                    // obtained for the previous credentials are never reused.
                    mIdToken = String.Empty;
                    mIdExpires = DateTime.MinValue;
                    mKeys = null;
                    mIdentityId = String.Empty;
                    mRefreshToken = String.Empty;
                    mUserId = String.Empty;
                }

                // Split at the first pipe: "user1|tok|x" gives user id "user1" and refresh token
                // "tok|x".
                int pPipe = (saved ?? String.Empty).IndexOf('|');

                // The saved value is used only when no refresh token is held and the pipe sits
                // past index 0, so "|tok", a string without a pipe, and null are ignored.
                if (String.IsNullOrEmpty(mRefreshToken) && pPipe > 0)
                {
                    mUserId = saved.Substring(0, pPipe);
                    mRefreshToken = saved.Substring(pPipe + 1);
                }
            }
        }

        /// <summary>
        /// Get the current Cognito ID token, refreshing or re-authenticating as required.
        /// </summary>
        /// <returns>JWT id token string, or empty if not obtainable.</returns>
        public string idToken()
        {
            onConsole?.Invoke("SOLNOTECCognito.idToken()");

            // Callbacks gathered while the lock is held are run after it is released, so handler
            // code never executes inside the lock.
            List<Action> pInvokes = new List<Action>();
            string pToken;

            lock (lockSync)
            {
                // Returning here leaves the lock; no network call happens while the cached token
                // is unexpired.
                if (!String.IsNullOrEmpty(mIdToken) && DateTime.UtcNow < mIdExpires)
                    return mIdToken;

                // The refresh-token login runs first; only if it fails and the credentials have
                // not been refused does a full SRP login run, otherwise the current mIdToken,
                // possibly empty, is returned.
                if (!AuthenticateRefresh(pInvokes) && !mRefused)
                    Authenticate(pInvokes);

                // Copied inside the lock so the returned value is the one this call produced, even
                // if another thread changes mIdToken afterwards.
                pToken = mIdToken;
            }

            foreach (Action pInvoke in pInvokes)
                pInvoke();

            return pToken;
        }

        /// <summary>
        /// Invalidate the cached ID token and AWS credentials, forcing a fresh authentication on next use.
        /// </summary>
        public void invalidate()
        {
            onConsole?.Invoke("SOLNOTECCognito.invalidate()");

            lock (lockSync)
            {
                // The refresh token and identity id are kept, so the next idToken call can use the
                // refresh login instead of a full SRP exchange.
                mIdToken = String.Empty;
                mIdExpires = DateTime.MinValue;
                mKeys = null;
            }
        }

        /// <summary>
        /// Get temporary AWS credentials by exchanging the ID token with the Identity Pool.
        /// </summary>
        /// <param name="identityPoolId">Cognito Federated Identities pool id (us-east-1:guid).</param>
        /// <returns>Temporary AWS credentials, or null if unavailable.</returns>
        public SOLNOTECAwsKeys keys(string identityPoolId)
        {
            onConsole?.Invoke("SOLNOTECCognito.keys() for: " + identityPoolId);

            lock (lockSync)
            {
                // Cached keys are reused for the same pool until five minutes before they expire;
                // keys valid for one more hour are reused, keys valid for four more minutes are
                // renewed.
                if (mKeys != null && mIdentityPool == identityPoolId && DateTime.UtcNow < mKeys.Expires.AddMinutes(-5))
                    return mKeys;
            }

            // The lock is released first because idToken takes it itself and runs its queued
            // callbacks outside it; state may change between the two blocks.
            string pToken = idToken();

            if (String.IsNullOrEmpty(pToken))
                return null;

            lock (lockSync)
            {
                try
                {
                    // The Logins entry is keyed by the user pool's provider name and carries the
                    // ID token as proof of login.
                    Dictionary<string, string> pLogins = new Dictionary<string, string>
                    {
                        { "cognito-idp." + mRegion + ".amazonaws.com/" + mUserPoolId, pToken }
                    };

                    // GetId runs only when the pool changed or no identity id is held; otherwise
                    // the stored identity is reused.
                    if (mIdentityPool != identityPoolId || String.IsNullOrEmpty(mIdentityId))
                    {
                        JObject identity = Request(
                            "cognito-identity",
                            "AWSCognitoIdentityService.GetId",
                            new Dictionary<string, object>
                            {
                                { "IdentityPoolId", identityPoolId },
                                { "Logins", pLogins }
                            });

                        // A missing IdentityId leaves an empty id and the method returns null,
                        // while the pool id is still recorded.
                        mIdentityId = (string)identity?["IdentityId"] ?? String.Empty;
                        mIdentityPool = identityPoolId;

                        if (String.IsNullOrEmpty(mIdentityId))
                            return null;
                    }

                    JObject credentials = Request(
                        "cognito-identity",
                        "AWSCognitoIdentityService.GetCredentialsForIdentity",
                        new Dictionary<string, object>
                        {
                            { "IdentityId", mIdentityId },
                            { "Logins", pLogins }
                        },
                        out string pError);

                    JToken pContent = credentials?["Credentials"];

                    if (pContent == null)
                    {
                        // Any failed exchange drops the identity id, so the next call starts again
                        // with GetId.
                        mIdentityId = String.Empty;

                        // stored identity is no longer valid, force a full re-exchange
                        if (pError.Contains("NotAuthorizedException"))
                        {
                            // On NotAuthorizedException the ID token is dropped too, so the next
                            // idToken call refreshes or logs in again.
                            mIdToken = String.Empty;
                            mIdExpires = DateTime.MinValue;
                        }

                        return null;
                    }

                    mKeys = new SOLNOTECAwsKeys();
                    mKeys.AccessKey = (string)pContent["AccessKeyId"] ?? String.Empty;
                    mKeys.SecretKey = (string)pContent["SecretKey"] ?? String.Empty;
                    mKeys.SessionToken = (string)pContent["SessionToken"] ?? String.Empty;
                    // Default lifetime used when Expiration is missing, unparsable or not
                    // positive.
                    mKeys.Expires = DateTime.UtcNow.AddMinutes(55);

                    double pExpires;
                    string pValue = (pContent["Expiration"])?.ToString() ?? String.Empty;

                    // Expiration is read as seconds, possibly fractional, since the Unix epoch in
                    // UTC.
                    if (Double.TryParse(pValue, NumberStyles.Float, CultureInfo.InvariantCulture, out pExpires) && pExpires > 0)
                        mKeys.Expires = DateTime.UnixEpoch.AddSeconds(pExpires);

                    return mKeys;
                }
                catch (Exception pException)
                {
                    // Exceptions are reported and the method falls through to return null.
                    onException?.Invoke("SOLNOTECCognito.keys() Exception", pException);
                }
            }

            return null;
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Tries REFRESH_TOKEN_AUTH with the stored refresh token and returns true only when a new
        /// ID token was stored by ProcessTokens.
        /// </summary>
        private bool AuthenticateRefresh(List<Action> pInvokes)
        {
            onConsole?.Invoke("SOLNOTECCognito.AuthenticateRefresh()");

            if (String.IsNullOrEmpty(mRefreshToken))
                return false;

            Dictionary<string, string> pParameters = new Dictionary<string, string>
            {
                { "REFRESH_TOKEN", mRefreshToken }
            };

            // The hash subject is the challenge user id when one is known, otherwise the login
            // username.
            if (!String.IsNullOrEmpty(mClientSecret))
                pParameters["SECRET_HASH"] = SecretHash(String.IsNullOrEmpty(mUserId) ? mUsername : mUserId);

            JObject body = Request(
                "cognito-idp",
                "AWSCognitoIdentityProviderService.InitiateAuth",
                new Dictionary<string, object>
                {
                    { "AuthFlow", "REFRESH_TOKEN_AUTH" },
                    { "ClientId", mClientId },
                    { "AuthParameters", pParameters }
                },
                out string pError);

            // ProcessTokens keeps the current refresh token when the response carries none.
            if (ProcessTokens(body?["AuthenticationResult"]))
                return true;

            // A NotAuthorizedException discards the refresh token so later calls skip it; other
            // errors keep it for another try on the next call.
            if (pError.Contains("NotAuthorizedException"))
            {
                onConsole?.Invoke("SOLNOTECCognito.AuthenticateRefresh() refresh token expired, re-authenticating with password");
                mRefreshToken = String.Empty;
            }
            else
            {
                onConsole?.Invoke("SOLNOTECCognito.AuthenticateRefresh() failed, re-authenticating with password" + pError);
            }

            // False makes idToken fall through to the SRP login unless the credentials were
            // refused.
            return false;
        }

        /// <summary>
        /// Runs the two-request SRP login; every failure path either marks the credentials refused
        /// or clears the token, and queues the matching callbacks in pInvokes.
        /// </summary>
        private void Authenticate(List<Action> pInvokes)
        {
            onConsole?.Invoke("SOLNOTECCognito.Authenticate() username: " + mUsername);

            // Without credentials nothing happens and the existing token state is kept.
            if (String.IsNullOrEmpty(mUsername) || String.IsNullOrEmpty(mPassword))
                return;

            try
            {
                // SRP: send the public ephemeral A, then answer the PASSWORD_VERIFIER challenge
                // with a signature over the pool, user, secret block and timestamp
                BigInteger pRandom = RandomBigInt();
                // A = g^a mod N, where the secret a is pRandom, needed again when S is computed.
                BigInteger A = BigInteger.ModPow(sG, pRandom, sN);
                // SRP_A is sent as unpadded lowercase hex produced by Dump.
                Dictionary<string, string> pParameters = new Dictionary<string, string>
                {
                    { "USERNAME", mUsername },
                    { "SRP_A", Dump(A) }
                };

                if (!String.IsNullOrEmpty(mClientSecret))
                    pParameters["SECRET_HASH"] = SecretHash(mUsername);

                JObject challenge = Request(
                    "cognito-idp",
                    "AWSCognitoIdentityProviderService.InitiateAuth",
                    new Dictionary<string, object>
                    {
                        { "AuthFlow", "USER_SRP_AUTH" },
                        { "ClientId", mClientId },
                        { "AuthParameters", pParameters }
                    },
                    out string pError);

                // Failed returns true for any non-empty error after marking the login refused or
                // clearing the token.
                if (Failed(pError, pInvokes))
                    return;

                string pChallengeName = (string)challenge?["ChallengeName"] ?? String.Empty;
                JToken pChallenge = challenge?["ChallengeParameters"];

                // Any challenge other than PASSWORD_VERIFIER ends the login through Clear.
                if (pChallengeName != "PASSWORD_VERIFIER" || pChallenge == null)
                {
                    Clear("SOLNOTECCognito.Authenticate() unexpected challenge: " + (String.IsNullOrEmpty(pError) ? "ChallengeName=" + pChallengeName : pError), pInvokes);
                    return;
                }

                // Cognito's own name for the user; it is used in the password hash, the MAC and
                // the response, and mUsername is the fallback.
                string pId = (string)pChallenge["USERNAME"] ?? mUsername;
                BigInteger B = HexToInt((string)pChallenge["SRP_B"] ?? String.Empty);
                BigInteger salt = HexToInt((string)pChallenge["SALT"] ?? String.Empty);
                string pSecretBlock = (string)pChallenge["SECRET_BLOCK"] ?? String.Empty;

                // A value of B that is zero modulo N is not accepted in SRP; a missing SRP_B
                // parses to zero and also ends here.
                if (B % sN == 0)
                {
                    Clear("SOLNOTECCognito.Authenticate() invalid SRP_B", pInvokes);
                    return;
                }

                // the pool id suffix scopes the password hash
                string pPoolId = mUserPoolId.Substring(mUserPoolId.IndexOf('_') + 1);
                // u = H(pad(A) | pad(B)), hashed over the bytes of the padded hex values.
                BigInteger u = HexToInt(HexHash(PadHex(A) + PadHex(B)));
                // x = H(pad(salt) | H(poolSuffix + id + ":" + password)); when the pool id has no
                // underscore, IndexOf gives -1 and the whole pool id serves as the suffix.
                BigInteger x = HexToInt(HexHash(PadHex(salt) + BytesToHex(RawHash(Encoding.UTF8.GetBytes(pPoolId + pId + ":" + mPassword)))));
                // S = (B - k * g^x)^(a + u * x) mod N; BigInteger remainder keeps the dividend's
                // sign, so -5 % 7 is -5 and the added N turns it into (-5 + 7) % 7 = 2.
                BigInteger S = BigInteger.ModPow(((B - sK * BigInteger.ModPow(sG, x, sN)) % sN + sN) % sN, pRandom + u * x, sN);
                // The padded S is the input key material and the padded u the salt; the result is
                // the 16-byte signing key.
                byte[] pHkdf = Hkdf(HexToBytes(PadHex(S)), HexToBytes(PadHex(u)));

                // Invariant culture gives English day and month names, and the day has no leading
                // zero, so the 5th appears as "5"; the same string is signed and sent as
                // TIMESTAMP.
                string pTimestamp = DateTime.UtcNow.ToString("ddd MMM d HH:mm:ss 'UTC' yyyy", CultureInfo.InvariantCulture);
                // MAC input order: pool suffix, user id, decoded secret block bytes, then
                // timestamp.
                List<byte> pMac = new List<byte>();
                pMac.AddRange(Encoding.UTF8.GetBytes(pPoolId));
                pMac.AddRange(Encoding.UTF8.GetBytes(pId));
                // An invalid base64 secret block throws here and is caught by the outer handler.
                pMac.AddRange(Convert.FromBase64String(pSecretBlock));
                pMac.AddRange(Encoding.UTF8.GetBytes(pTimestamp));

                string pSignature;

                // The signature is the base64 HMAC-SHA256 of the MAC input under the HKDF key.
                using (HMACSHA256 hmac = new HMACSHA256(pHkdf))
                    pSignature = Convert.ToBase64String(hmac.ComputeHash(pMac.ToArray()));

                Dictionary<string, string> pResponse = new Dictionary<string, string>
                {
                    { "USERNAME", pId },
                    { "PASSWORD_CLAIM_SECRET_BLOCK", pSecretBlock },
                    { "PASSWORD_CLAIM_SIGNATURE", pSignature },
                    { "TIMESTAMP", pTimestamp }
                };

                if (!String.IsNullOrEmpty(mClientSecret))
                    pResponse["SECRET_HASH"] = SecretHash(pId);

                challenge = Request(
                    "cognito-idp",
                    "AWSCognitoIdentityProviderService.RespondToAuthChallenge",
                    new Dictionary<string, object>
                    {
                        { "ChallengeName", "PASSWORD_VERIFIER" },
                        { "ClientId", mClientId },
                        { "ChallengeResponses", pResponse }
                    },
                    out pError);

                // An error from the challenge response, such as a wrong password, is classified by
                // Failed like the first request.
                if (Failed(pError, pInvokes))
                    return;

                // Any further string challenge means the login did not finish; it is treated as
                // refused so the SRP login is not repeated until Link.
                if (challenge?["ChallengeName"] != null && challenge["ChallengeName"].Type == JTokenType.String)
                {
                    Refused("SOLNOTECCognito.Authenticate() device could not be verified, MAC/Processor username might have changed: " + (string)challenge["ChallengeName"], pInvokes);
                    return;
                }

                // Stored before ProcessTokens so that token, read below, starts with this user id.
                mUserId = pId;

                if (!ProcessTokens(challenge?["AuthenticationResult"]))
                {
                    Clear("SOLNOTECCognito.Authenticate() no AuthenticationResult: " + (String.IsNullOrEmpty(pError) ? String.Empty : ", " + pError), pInvokes);
                    return;
                }

                // Reads token inside the lock idToken already holds (Monitor locks are re-entrant)
                // and captures the value for the deferred onToken call.
                string pToken = token;
                pInvokes.Add(delegate ()
                {
                    onToken?.Invoke(pToken);
                });
            }
            catch (Exception pException)
            {
                // Exceptions, such as invalid hex or base64 in the challenge, are reported and
                // leave the token state as it was at that point.
                onException?.Invoke("SOLNOTECCognito.Authenticate() Exception", pException);
            }
        }

        /// <summary>
        /// Stores the ID token, expiry and refresh token from an AuthenticationResult; returns
        /// false and changes nothing when no IdToken is present.
        /// </summary>
        private bool ProcessTokens(JToken result)
        {
            onConsole?.Invoke("SOLNOTECCognito.ProcessTokens()");

            string pIdToken = (string)result?["IdToken"] ?? String.Empty;

            if (String.IsNullOrEmpty(pIdToken))
                return false;

            // ExpiresIn defaults to 3600 seconds.
            long pExpires = result?["ExpiresIn"]?.Value<long?>() ?? 3600;

            mIdToken = pIdToken;
            // Renewal one minute early with a 60-second floor: 3600 gives 3540 seconds, 90 gives
            // 60.
            mIdExpires = DateTime.UtcNow.AddSeconds(Math.Max(60, pExpires - 60));
            mKeys = null;

            string pRefresh = (string)result?["RefreshToken"] ?? String.Empty;

            if (!String.IsNullOrEmpty(pRefresh))
                mRefreshToken = pRefresh;

            return true;
        }

        /// <summary>
        /// Matching is by substring, so the ", ChallengeName: ..." text appended by Request does
        /// not stop a match.
        /// </summary>
        private bool Failed(string pError, List<Action> pInvokes)
        {
            if (String.IsNullOrEmpty(pError))
                return false;

            onConsole?.Invoke("SOLNOTECCognito.Failed() pError: " + pError);

            // These errors mean the credentials themselves were rejected or must be changed.
            if (pError.Contains("NotAuthorizedException") || pError.Contains("UserNotFoundException") ||
                pError.Contains("PasswordResetRequiredException") || pError.Contains("NEW_PASSWORD_REQUIRED")
            )
            {
                Refused("SOLNOTECCognito.Failed() credentials refused: " + pError, pInvokes);
                return true;
            }

            // Any other error is treated as temporary: only the token is cleared and the next
            // idToken call tries again.
            Clear("SOLNOTECCognito.Failed() " + pError, pInvokes);

            return true;
        }

        /// <summary>
        /// Sets the refused flag and queues the console message before onInvalidLogin, so they run
        /// in that order.
        /// </summary>
        private void Refused(string message, List<Action> pInvokes)
        {
            mRefused = true;
            pInvokes.Add(delegate ()
            {
                onConsole?.Invoke(message);
            });
            pInvokes.Add(delegate ()
            {
                onInvalidLogin?.Invoke();
            });
        }

        /// <summary>
        /// Drops only the ID token; the refresh token and the refused flag stay as they are, and
        /// onError is queued.
        /// </summary>
        private void Clear(string message, List<Action> pInvokes)
        {
            mIdToken = String.Empty;
            mIdExpires = DateTime.MinValue;
            pInvokes.Add(delegate ()
            {
                onError?.Invoke(message);
            });
        }

        /// <summary>
        /// Overload for callers that only need the parsed body.
        /// </summary>
        private JObject Request(string service, string target, Dictionary<string, object> payload)
        {
            return Request(service, target, payload, out string pError);
        }

        private JObject Request(string service, string target, Dictionary<string, object> payload, out string error)
        {
            onConsole?.Invoke("SOLNOTECCognito.Request() service: " + target);

            // The error stays empty on success; a failed HTTP exchange or status fills it, while a
            // successful response that fails to parse yields null with an empty error.
            error = String.Empty;

            // A new client per request, disposed in the finally block below.
            SOLNOTECHttp pHttp = new SOLNOTECHttp(false, true);

            try
            {
                pHttp.onConsole = onConsole;
                pHttp.onException = onException;
                pHttp.TimeOut = timeout;

                pHttp.Link("https://" + service + "." + mRegion + ".amazonaws.com/", timeout, "HTTP/1.1");

                string pJson = JsonConvert.SerializeObject(payload);
                string pResponse;

                // Posted to the root path; X-Amz-Target names the operation, and the body uses the
                // AWS JSON 1.1 content type.
                pResponse = pHttp.postString(String.Empty, pJson, new Dictionary<string, string>
                {
                    { "X-Amz-Target", target }
                }, "application/x-amz-json-1.1");

                if (!pHttp.Answered)
                {
                    error = "HTTP no answer: " + pHttp.NoAnswerReason;
                    return null;
                }

                JObject pBody = null;

                try
                {
                    // An empty successful response parses as "{}", giving an empty object instead
                    // of null.
                    pBody = JObject.Parse(String.IsNullOrEmpty(pResponse) ? "{}" : pResponse);
                }
                catch (Exception pException)
                {
                    onException?.Invoke("SOLNOTECCognito.Request() parse error " + target + ": ", pException);
                }

                if (!pHttp.Succeeded)
                {
                    // Cognito's "__type" is preferred; without a body the HTTP status is used
                    // instead.
                    string pError = (string)pBody?["__type"] ?? String.Format("HTTP Status: {0}", pHttp.Status);

                    // Keeps the text after the last '#': "prefix#NotAuthorizedException" becomes
                    // "NotAuthorizedException", and without '#', -1 + 1 = 0 keeps the whole
                    // string.
                    error = pError.Substring(pError.LastIndexOf('#') + 1);

                    // Any challenge name in the error body is appended so it appears in the error
                    // text that Failed matches.
                    string pChallenge = (string)pBody?["ChallengeName"] ?? (string)pBody?["ChallengeResponse"];

                    if (!String.IsNullOrEmpty(pChallenge))
                        error = error + ", ChallengeName: " + pChallenge + ", User not attached to devices?";

                    return null;
                }

                return pBody;
            }
            finally
            {
                // Runs even when postString throws; the exception itself still reaches the caller.
                pHttp.Dispose();
            }
        }

        /// <summary>
        /// SECRET_HASH = base64(HMAC-SHA256(key = client secret, data = message + client id)).
        /// </summary>
        private string SecretHash(string message)
        {
            using (HMACSHA256 hmac = new HMACSHA256(Encoding.UTF8.GetBytes(mClientSecret)))
                return Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(message + mClientId)));
        }

        private static BigInteger RandomBigInt()
        {
            // 128 random bytes form a 1024-bit value, then reduced modulo N.
            byte[] bytes = new byte[128];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
                rng.GetBytes(bytes);
            // Converting through hex with HexToInt keeps the number positive.
            return HexToInt(BytesToHex(bytes)) % sN;
        }

        // HKDF extract and expand, returns the first 16 bytes
        private static byte[] Hkdf(byte[] ikm, byte[] salt)
        {
            byte[] prk;

            // Extract step: the pseudorandom key is the HMAC of the input material keyed by the
            // salt.
            using (HMACSHA256 hmac = new HMACSHA256(salt))
                prk = hmac.ComputeHash(ikm);

            // A fixed label followed by counter byte 0x01 produces the single expand block, whose
            // 32 bytes cover the 16 needed.
            List<byte> info = new List<byte>(Encoding.UTF8.GetBytes("Caldera Derived Key")) { 0x01 };
            byte[] okm;

            using (HMACSHA256 hmac = new HMACSHA256(prk))
                okm = hmac.ComputeHash(info.ToArray());

            // Only the first 16 of the 32 output bytes are kept.
            byte[] key = new byte[16];
            Array.Copy(okm, key, 16);

            return key;
        }

        #endregion

        #region SRP Crypto

        private static BigInteger HexToInt(string hex)
        {
            if (String.IsNullOrEmpty(hex))
                return BigInteger.Zero;

            // The leading "0" matters because HexNumber parsing treats a high first digit as a
            // sign: "ff" alone parses as -1, "0ff" as 255.
            return BigInteger.Parse("0" + hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        }

        private static string Dump(BigInteger value)
        {
            // ToString("x") can add a sign zero, as 255 gives "0ff"; trimming gives "ff", and zero
            // becomes "0".
            string pHex = value.ToString("x", CultureInfo.InvariantCulture).TrimStart('0');

            return pHex.Length == 0 ? "0" : pHex;
        }

        private static string PadHex(BigInteger value)
        {
            string hex = Dump(value);

            // Even length, plus "00" when the top nibble is 8 or more so the bytes read as a
            // positive number: 0xabc gives "0abc", 0xff gives "00ff", 0x7f stays "7f".
            if (hex.Length % 2 == 1)
                hex = "0" + hex;
            else if ("89abcdef".IndexOf(hex[0]) >= 0)
                hex = "00" + hex;

            return hex;
        }

        private static string HexHash(string hex)
        {
            // Hex digits are turned into bytes, hashed with SHA-256 and returned as lowercase hex.
            return BytesToHex(RawHash(HexToBytes(hex)));
        }

        private static byte[] HexToBytes(string hex)
        {
            // An odd final digit would be dropped; every caller here passes even-length hex.
            byte[] bytes = new byte[hex.Length / 2];

            for (int i = 0; i < bytes.Length; ++i)
                bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);

            return bytes;
        }

        private static byte[] RawHash(byte[] bytes)
        {
            using (SHA256 sha = SHA256.Create())
                return sha.ComputeHash(bytes);
        }

        private static string BytesToHex(byte[] bytes)
        {
            StringBuilder sb = new StringBuilder(bytes.Length * 2);

            // Two lowercase digits per byte, matching the lowercase hex from Dump and PadHex.
            foreach (byte pByte in bytes)
                sb.Append(pByte.ToString("x2"));

            return sb.ToString();
        }

        #endregion

        /// <summary>
        /// Only logs; no connection is held between calls because Request disposes each client it
        /// creates.
        /// </summary>
        public void Dispose()
        {
            onConsole?.Invoke("SOLNOTECCognito.Dispose()");
        }
    }
}
