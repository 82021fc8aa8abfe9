/*
 * Runs ApiClient against an HttpListener on loopback that serves canned JSON replies. The tests
 * check how error statuses turn into exceptions and how update checks compare versions. The
 * constructor picks a free port, starts the listener and starts a background loop that answers
 * each request from Replies. Dispose closes the listener, which stops that loop. Every URL is
 * _baseUrl plus a route key, so the route alone chooses the status and body.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace BrateLin.Tests
{
    public class ApiClientTests : IDisposable
    {
        // Answers each path's first segment as "status body", e.g. /402/... gets 402 with that body.
        private readonly HttpListener _server = new HttpListener();
        private readonly string _baseUrl;

        public ApiClientTests()
        {
            // Port 0 makes the OS assign a free port. The probe is stopped again so that
            // HttpListener can register a prefix on that same port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            // HttpListener prefixes must end in '/', hence the trailing slash.
            _baseUrl = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            _server.Prefixes.Add(_baseUrl);
            _server.Start();
            // The loop is never awaited. Once Dispose closes the listener, IsListening turns false
            // and the pending GetContextAsync fails, so the loop ends.
            Task.Run(async () =>
            {
                while (_server.IsListening)
                {
                    var context = await _server.GetContextAsync();
                    // Segments[1] is the first path segment, e.g. '/payment' gives 'payment' and
                    // '/payment/x' gives 'payment/', which is trimmed to 'payment'. A route
                    // missing from Replies throws inside the loop.
                    var answer = Replies[context.Request.Url.Segments[1].TrimEnd('/')];
                    var bytes = Encoding.UTF8.GetBytes(answer.Body);
                    context.Response.StatusCode = answer.Status;
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    context.Response.Close();
                }
            });
        }

        /// <summary>
        /// The error bodies carry the fields the exception asserts read back. The 200 bodies set
        /// latestVersion against the client version 1.2.10 that the update test passes.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, (int Status, string Body)> Replies = new System.Collections.Generic.Dictionary<string, (int, string)>
        {
            ["unauthorized"] = (401, "{\"code\":\"invalid_api_key\",\"error\":\"Invalid API key\"}"),
            ["payment"] = (402, "{\"error\":\"Out of credits\",\"billingUrl\":\"http://127.0.0.1/billing\"}"),
            ["unverified"] = (403, "{\"code\":\"email_not_verified\",\"error\":\"Verify first\",\"verificationUrl\":\"http://127.0.0.1/verify\"}"),
            ["failure"] = (500, "{\"error\":\"Model overloaded\"}"),
            ["newer"] = (200, "{\"latestVersion\":\"1.3.0\",\"updateUrl\":\"http://127.0.0.1/download\"}"),
            ["same"] = (200, "{\"latestVersion\":\"1.2.10\"}"),
            ["required"] = (200, "{\"latestVersion\":\"2.0.0\",\"isRequired\":true}"),
            ["gone"] = (404, "{}")
        };

        public void Dispose() => _server.Close();

        /// <summary>
        /// Each call builds a new client with the same small image and prompt, so only the reply
        /// differs between calls.
        /// </summary>
        private Task Send(string route) =>
            new ApiClient(_baseUrl + route, "key").SendRequestAsync(new ApiRequest { Image = TestHost.Png(2, 2, System.Drawing.Color.Red), Prompt = "p" });

        [Fact]
        public async Task ErrorAnswersBecomeTheExceptionsThePanelCatches()
        {
            // Expected mapping: 401 gives UnauthorizedAccessException with the body's error text,
            // 402 and 403 give exceptions that expose the billing and verification URLs, and 500
            // gives InvalidOperationException with the error text.
            Assert.Equal("Invalid API key", (await Assert.ThrowsAsync<UnauthorizedAccessException>(() => Send("unauthorized"))).Message);
            Assert.Equal("http://127.0.0.1/billing", (await Assert.ThrowsAsync<PaymentRequiredException>(() => Send("payment"))).BillingUrl);
            Assert.Equal("http://127.0.0.1/verify", (await Assert.ThrowsAsync<EmailVerificationRequiredException>(() => Send("unverified"))).VerificationUrl);
            Assert.Equal("Model overloaded", (await Assert.ThrowsAsync<InvalidOperationException>(() => Send("failure"))).Message);
        }

        [Fact]
        public async Task UpdateIsAvailableOnlyForANewerVersion()
        {
            // 1.3.0 against 1.2.10 counts as an update. Since the body has no isRequired,
            // IsRequired reads as false.
            var newer = await ApiClient.CheckForUpdateAsync("1.2.10", _baseUrl + "newer", 10000);
            Assert.True(newer.IsUpdateAvailable);
            Assert.False(newer.IsRequired);
            Assert.Equal("http://127.0.0.1/download", newer.UpdateUrl);
            Assert.False((await ApiClient.CheckForUpdateAsync("1.2.10", _baseUrl + "same", 10000)).IsUpdateAvailable);
            var required = await ApiClient.CheckForUpdateAsync("1.2.10", _baseUrl + "required", 10000);
            Assert.True(required.IsUpdateAvailable && required.IsRequired);
            // A 404 yields null rather than throwing, so callers must handle a null result.
            Assert.Null(await ApiClient.CheckForUpdateAsync("1.2.10", _baseUrl + "gone", 10000));
        }
    }
}
