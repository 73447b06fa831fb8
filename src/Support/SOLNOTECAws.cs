using SOLNOTEC.Support;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace SOLNOTEC.Support
{
    // AWS Signature Version 4 utilities used to invoke Lambda functions and API Gateway endpoints.
    public class SOLNOTECAws : IDisposable
    {
        private SOLNOTECHttp sharedHttp;
        private readonly object httpLock = new object();
        private string linkedHost = string.Empty;
        public Action<string> onConsole;
        public Action<string, Exception> onException;

        /// <summary> Invokes an AWS Lambda function (RequestResponse) via the regional lambda endpoint. </summary>
        /// <param name="region"> AWS region, e.g. us-east-1. </param>
        /// <param name="function"> The Lambda function name. </param>
        /// <param name="payload"> The JSON payload to send to the function. </param>
        /// <param name="accessKey"> AWS access key id. </param>
        /// <param name="secretKey"> AWS secret access key. </param>
        /// <param name="sessionToken"> Optional session token. </param>
        /// <returns> The function result, or null on refusal. set onConsole to trace invocation details. </returns>
        public string invokeLambda(string region, string function, string payload, string accessKey, string secretKey, string sessionToken = "")
        {
            onConsole?.Invoke("invokeLambda: " + region + " / " + function);
            string host = "lambda." + region + ".amazonaws.com";
            string path = "/2015-03-31/functions/" + function + "/invocations";
            return invokeAws(host, path, "lambda", region, payload, accessKey, secretKey, sessionToken,
                new Dictionary<string, string>
                {
                    { "X-Amz-Invocation-Type", "RequestResponse" }
                });
        }

        /// <summary> True when the last invokeLambda/getSigned invocation was answered. </summary>
        public bool Answered { get; private set; }

        /// <summary> The status of the last invokeLambda/getSigned invocation. </summary>
        public int Status { get; private set; }

        /// <summary> True when the last invokeLambda/getSigned invocation succeeded. </summary>
        public bool Succeeded { get; private set; }

        /// <summary> Why the last invokeLambda/getSigned invocation produced no answer. </summary>
        public string NoAnswerReason { get; private set; } = string.Empty;

        /// <summary> Makes a GET request to an AWS API Gateway endpoint with Signature V4 signed headers. </summary>
        /// <param name="host"> The API Gateway host, e.g. abc123.execute-api.us-east-1.amazonaws.com. </param>
        /// <param name="path"> The request path, e.g. /stage/resource. </param>
        /// <param name="service"> The AWS signing service, execute-api for API Gateway. </param>
        /// <param name="region"> AWS region, e.g. us-east-1. </param>
        /// <param name="keys"> AWS credentials used to sign the request. </param>
        /// <returns> The response body, or null on refusal. </returns>
        public string getSigned(string host, string path, string service, string region, SOLNOTECAwsKeys keys)
        {
            onConsole?.Invoke("getSigned: https://" + host + path);
            Answered = false;
            Status = 0;
            Succeeded = false;
            NoAnswerReason = string.Empty;
            if (keys == null)
                return null;
            try
            {
                Dictionary<string, string> headers = signHeaders("GET", host, path, string.Empty, string.Empty,
                    service, region, keys.AccessKey, keys.SecretKey, keys.SessionToken);

                using (SOLNOTECHttp http = new SOLNOTECHttp(false, true))
                {
                    http.onConsole = onConsole;
                    http.onException = onException;
                    http.Link("https://" + host + "/", 0, "");
                    foreach (KeyValuePair<string, string> header in headers)
                        http.AddDefaultHeader(header.Key, header.Value);
                    string body = http.getString(path.TrimStart('/'), 1);
                    Answered = http.Answered;
                    Status = http.Status;
                    Succeeded = http.Succeeded;
                    NoAnswerReason = http.NoAnswerReason;
                    return Succeeded ? body : null;
                }
            }
            catch (Exception e)
            {
                onException?.Invoke("getSigned exception", e);
                return null;
            }
        }

        private string invokeAws(string host, string path, string service, string region, string payload,
            string accessKey, string secretKey, string sessionToken, Dictionary<string, string> extraHeaders)
        {
            onConsole?.Invoke("invokeAws: https://" + host + path);
            Answered = false;
            Status = 0;
            Succeeded = false;
            NoAnswerReason = string.Empty;
            try
            {
                Dictionary<string, string> headers = signHeaders("POST", host, path, string.Empty, payload,
                    service, region, accessKey, secretKey, sessionToken);
                if (extraHeaders != null)
                    foreach (KeyValuePair<string, string> header in extraHeaders)
                        headers[header.Key] = header.Value; // caller overrides (e.g. X-Amz-Invocation-Type)
                lock (httpLock)
                {
                    if (sharedHttp == null)
                    {
                        sharedHttp = new SOLNOTECHttp(false, true);
                        sharedHttp.onConsole = onConsole;
                        sharedHttp.onException = onException;
                    }
                    if (linkedHost != host)
                    {
                        sharedHttp.Link("https://" + host + "/", 0, "");
                        linkedHost = host;
                    }
                    string body = sharedHttp.postString(path.TrimStart('/'), payload ?? string.Empty, headers, "");
                    Answered = sharedHttp.Answered;
                    Status = sharedHttp.Status;
                    Succeeded = sharedHttp.Succeeded;
                    NoAnswerReason = sharedHttp.NoAnswerReason;
                    return Succeeded ? body : null;
                }
            }
            catch (Exception e)
            {
                onException?.Invoke("invokeAws exception", e);
            }
            return null;
        }

        /// <summary> Builds SigV4 authorization headers for a request. </summary>
        /// <param name="method"> The HTTP method, e.g. GET or POST. </param>
        /// <param name="host"> The request host. </param>
        /// <param name="canonicalUri"> The canonical URI path, e.g. /stage/resource. </param>
        /// <param name="canonicalQuery"> The canonical query string, usually empty string. </param>
        /// <param name="body"> The UTF-8 request body. </param>
        /// <param name="service"> The signing service, e.g. sts. </param>
        /// <param name="region"> The AWS region. </param>
        /// <param name="accessKey"> The AWS access key id. </param>
        /// <param name="secretKey"> The AWS secret access key. </param>
        /// <param name="sessionToken"> The optional AWS session token. </param>
        /// <returns> Headers ready for a request, including Authorization. </returns>
        public Dictionary<string, string> signHeaders(string method, string host, string canonicalUri,
            string canonicalQuery, string body, string service, string region,
            string accessKey, string secretKey, string sessionToken = "")
        {
            onConsole?.Invoke("signHeaders: " + service);

            // canonicalQuery is interpolated into the canonical request as the
            // query-string component and must be pre-sorted by the caller.

            DateTime now = DateTime.UtcNow;
            string amzDate = now.ToString("yyyyMMddTHHmmssZ", CultureInfo.InvariantCulture);
            string dateStamp = now.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
            string credentialScope = dateStamp + "/" + region + "/" + service + "/aws4_request";
            string payloadHash = toHex(sha256(body ?? string.Empty));
            bool security = !string.IsNullOrEmpty(sessionToken);
            string signedHeaders = security ? "host;x-amz-date;x-amz-security-token" : "host;x-amz-date";
            string headers = "host:" + host + "\n" + "x-amz-date:" + amzDate + "\n";
            if (security)
                headers += "x-amz-security-token:" + sessionToken + "\n";

            string canonicalRequest = method + "\n" + canonicalUri + "\n" + canonicalQuery + "\n" +
                headers + "\n" + signedHeaders + "\n" + payloadHash;
            string stringToSign = "AWS4-HMAC-SHA256\n" + amzDate + "\n" + credentialScope + "\n" +
                toHex(sha256(canonicalRequest));
            byte[] signingKey = hmac(
                hmac(
                    hmac(
                        hmac(Encoding.UTF8.GetBytes("AWS4" + secretKey), dateStamp),
                        region),
                    service),
                "aws4_request");
            string signature = toHex(hmac(signingKey, stringToSign));

            Dictionary<string, string> signed = new Dictionary<string, string>();
            signed.Add("X-Amz-Date", amzDate);
            signed.Add("Authorization", "AWS4-HMAC-SHA256 Credential=" + accessKey + "/" + credentialScope +
                ", SignedHeaders=" + signedHeaders + ", Signature=" + signature);
            if (security)
                signed["X-Amz-Security-Token"] = sessionToken;
            return signed;
        }

        private byte[] sha256(string input)
        {
            using (SHA256 hash = SHA256.Create())
                return hash.ComputeHash(Encoding.UTF8.GetBytes(input));
        }

        private byte[] hmac(byte[] key, string text)
        {
            using (HMACSHA256 hash = new HMACSHA256(key))
                return hash.ComputeHash(Encoding.UTF8.GetBytes(text));
        }

        private string toHex(byte[] bytes)
        {
            StringBuilder builder = new StringBuilder(bytes.Length * 2);
            foreach (byte b in bytes)
                builder.Append(b.ToString("x2"));
            return builder.ToString();
        }

        /// <summary> Removes the sockets this object holds. Call it when the object is no longer required. Note that any copies of this object need to be disposed seperately. </summary>
        public void Dispose()
        {
            onConsole?.Invoke("Dispose");
            sharedHttp?.Dispose();
            sharedHttp = null;
            linkedHost = string.Empty;
        }

    }

    /// <summary> AWS credentials used to sign requests. </summary>
    public class SOLNOTECAwsKeys
    {
        public SOLNOTECAwsKeys()
        {
        }

        private string accessKey = string.Empty;
        private string secretKey = string.Empty;
        private string sessionToken = string.Empty;
        private DateTime expires = DateTime.MinValue;

        /// <summary> The AWS access key id.</summary>
        public string AccessKey { get { return accessKey; } set { accessKey = value; } }

        /// <summary> The AWS secret access key.</summary>
        public string SecretKey { get { return secretKey; } set { secretKey = value; } }

        /// <summary> The optional AWS session token.</summary>
        public string SessionToken { get { return sessionToken; } set { sessionToken = value; } }

        /// <summary> The moment the credentials expire.</summary>
        public DateTime Expires { get { return expires; } set { expires = value; } }

    }
}
