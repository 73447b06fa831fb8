/*
 * These tests drive the Auth0, Azure B2C and Cognito sign-in clients and AWS signed calls against
 * one SignInStandIn server, started once for the class. The service host names are redirected to
 * it through SOLNOTECHttp.hosts. A second endpoint answers every request with 503 and counts the
 * requests in lost; it is used to check that a refresh whose reply is lost backs off. The server's
 * logins and nonces counters are shared across tests, so each test reads them before acting and
 * compares afterwards.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using SignIn;
using SOLNOTEC.Support;
using Xunit;

// The sign-in classes and AWS signing against the stand-in of stubs/SignIn.
public class SignInTests
{
    /// <summary>
    /// The static initializer runs once, before the first test uses the class, so every test shares
    /// one server.
    /// </summary>
    static readonly SignInStandIn standIn = Start();
    static string down;   // a token endpoint that answers every call 503, counted in lost
    static int lost;

    static SignInStandIn Start()
    {
        var s = SignInStandIn.Start();
        // User ann's password is "right". AWS key id AKIDSTANDIN maps to the secret "secret".
        s.users["ann"] = "right";
        s.awsKeys["AKIDSTANDIN"] = ("secret", "");
        // The hosts map is shared, so it is written only under its own lock.
        lock (SOLNOTECHttp.hosts)
            foreach (string host in new[] { "cognito-idp.us-east-1.amazonaws.com", "cognito-identity.us-east-1.amazonaws.com", "lambda.us-east-1.amazonaws.com", "lambda.eu-west-1.amazonaws.com", "api.standin.test", "b2c.standin.test" })
                SOLNOTECHttp.hosts[host] = s.url;
        down = MessagingServers.Web(null, app => app.Run(ctx => { Interlocked.Increment(ref lost); ctx.Response.StatusCode = 503; return Task.CompletedTask; })).Item2.Replace("ws://", "http://");
        lock (SOLNOTECHttp.hosts) SOLNOTECHttp.hosts["down.standin.test"] = down;
        return s;
    }

    // A refresh whose reply is lost backs off: the next access posts nothing.
    static void refreshBacksOff(System.Func<string> access)
    {
        // The first access must post at least once. The second must post nothing, so lost stays
        // equal to posted.
        int before = lost;
        Assert.Equal("", access());
        int posted = lost;
        Assert.Equal("", access());
        Assert.True(posted > before);
        Assert.Equal(posted, lost);
    }

    /// <summary>
    /// The url defaults to the shared server. onToken collects each saved token and onInvalidLogin
    /// records a refusal.
    /// </summary>
    static SOLNOTECAuth0 Auth0(bool dpop, List<string> saved, List<string> invalid, string url = null) =>
        new SOLNOTECAuth0(url ?? standIn.url, "client", standIn.url + "/callback", "api", "openid offline_access")
        { useDPoP = dpop, onToken = saved.Add, onInvalidLogin = () => invalid.Add("invalid") };

    [Fact]
    public void Auth0SignsInRefreshesFromSavedTokenAndLocksOutAWrongPassword()
    {
        var saved = new List<string>(); var invalid = new List<string>();
        var auth = Auth0(false, saved, invalid);
        auth.Link("ann", "right");
        Assert.NotEqual("", auth.access());
        Assert.Single(saved);

        int logins = standIn.logins;
        var next = Auth0(false, saved, invalid);
        // The password is ignored because the saved refresh token is used, so the server's login
        // count does not move.
        next.Link("ann", "not used", saved[0]);
        Assert.NotEqual("", next.access());                 // through the saved refresh token
        Assert.Equal(logins, standIn.logins);

        var wrong = Auth0(false, saved, invalid);
        wrong.Link("ann", "wrong");
        Assert.Equal("", wrong.access());
        Assert.Single(invalid);
        Assert.True(wrong.isRefused);
        Assert.Equal("", wrong.access());                   // locked out: no second try
        // Only the one wrong-password attempt reached the server; the second access after the
        // refusal posted nothing.
        Assert.Equal(logins + 1, standIn.logins);

        var unanswered = Auth0(false, saved, invalid, down);
        // A saved refresh token pointed at the 503 endpoint forces a refresh whose reply is lost.
        unanswered.Link("ann", "right", saved[0]);
        refreshBacksOff(unanswered.access);
    }

    [Fact]
    public void Auth0DPoPProofIsAcceptedAfterTheNonceAndBindsTheSavedKey()
    {
        var saved = new List<string>(); var invalid = new List<string>();
        int nonces = standIn.nonces;
        var auth = Auth0(true, saved, invalid);
        auth.Link("ann", "right");
        Assert.NotEqual("", auth.access());
        // A rise in the nonce counter shows the server demanded a DPoP nonce before it accepted
        // the proof.
        Assert.True(standIn.nonces > nonces);
        // With DPoP, the saved value carries the key as well as the token, separated by '|'.
        Assert.Contains("|", saved[0]);

        var next = Auth0(true, saved, invalid);
        next.Link("ann", "not used", saved[0]);
        Assert.NotEqual("", next.access());                 // the restored key matches the bound thumbprint
        Assert.Empty(invalid);
    }

    [Fact]
    public void AzureB2CSignsInReadsClaimsRefreshesAndReportsARefusal()
    {
        var invalid = new List<string>();
        SOLNOTECAzureB2C B2C(string host = "b2c.standin.test") => new SOLNOTECAzureB2C(host, "tenant", "B2C_1_signin", "client", standIn.url + "/callback", "openid offline_access")
        { onInvalidLogin = () => invalid.Add("invalid") };
        var b2c = B2C();
        b2c.Link("ann", "right");
        string first = b2c.access();
        Assert.NotEqual("", first);
        Assert.Equal("ann", b2c.claim("name"));
        // invalidate discards the access token, so the next access must refresh and returns a
        // different token.
        b2c.invalidate();
        Assert.NotEqual(first, b2c.access());               // renewed through the refresh token
        Assert.Empty(invalid);

        var wrong = B2C();
        wrong.Link("ann", "wrong");
        Assert.Equal("", wrong.access());
        Assert.Single(invalid);
        Assert.True(wrong.isRefused);

        var unanswered = B2C("down.standin.test");
        // "saved" serves as the refresh token, so the first access tries a refresh against the 503
        // endpoint.
        unanswered.Link("ann", "right", "saved");
        refreshBacksOff(unanswered.access);
    }

    [Fact]
    public void CognitoSrpSignInRefreshAndIdentityKeys()
    {
        var invalid = new List<string>();
        SOLNOTECCognito Cognito() => new SOLNOTECCognito("us-east-1", standIn.pool, "client") { onInvalidLogin = () => invalid.Add("invalid") };
        var cognito = Cognito();
        cognito.Link("ann", "right");
        Assert.StartsWith("id.", cognito.idToken());

        var next = Cognito();
        next.Link("ann", "not used", cognito.token);
        Assert.StartsWith("id.", next.idToken());           // REFRESH_TOKEN_AUTH with the saved token

        // Identity-pool keys begin with ASIA and include a session token, which getSigned uses.
        SOLNOTECAwsKeys keys = cognito.keys("us-east-1:identity-pool");
        Assert.StartsWith("ASIA", keys.AccessKey);
        Assert.NotNull(new SOLNOTECAws().getSigned("api.standin.test", "/stage/me", "execute-api", "us-east-1", keys));   // signed with the session token

        var wrong = Cognito();
        wrong.Link("ann", "wrong");
        Assert.Equal("", wrong.idToken());
        // refused is read from the error's __type field (NotAuthorizedException); the refusal is
        // reported once.
        Assert.True(wrong.refused);                         // NotAuthorizedException, read from __type
        Assert.Single(invalid);
    }

    [Fact]
    public void AwsLambdaAndSignedGetPassOnlyWithTheRightSecret()
    {
        var aws = new SOLNOTECAws();
        Assert.Contains("\"function\":\"echo\"", aws.invokeLambda("us-east-1", "echo", "{\"n\":1}", "AKIDSTANDIN", "secret"));
        // A wrong secret gives null, and Status keeps the 403 reply.
        Assert.Null(aws.invokeLambda("eu-west-1", "echo", "{\"n\":1}", "AKIDSTANDIN", "wrong"));   // a second host on the shared client
        Assert.Equal(403, aws.Status);

        var keys = new SOLNOTECAwsKeys { AccessKey = "AKIDSTANDIN", SecretKey = "secret" };
        Assert.Contains("/stage/items", aws.getSigned("api.standin.test", "/stage/items", "execute-api", "us-east-1", keys));
        keys.SecretKey = "wrong";
        Assert.Null(aws.getSigned("api.standin.test", "/stage/items", "execute-api", "us-east-1", keys));
        Assert.Equal(403, aws.Status);

        aws.Dispose();                                      // the next call links a new client
        // After Dispose, the next call links a new client and succeeds again.
        Assert.Contains("\"function\":\"echo\"", aws.invokeLambda("eu-west-1", "echo", "{}", "AKIDSTANDIN", "secret"));
    }
}
