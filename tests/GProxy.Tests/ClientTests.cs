/*
 * Drives a Client end to end over loopback. Each test points it at a gateway URL through two
 * environment variables, then sends GET requests to command/<name> with the arguments in request
 * headers. All tests share one echo gateway, started once when the class is first used. That
 * gateway answers with the method, the path, a fixed set of headers and the body it got, so each
 * assertion reads what the Client actually forwarded. Tests start a Client on a fresh port and
 * stop it before they end.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

namespace GProxy.Tests
{
    // One class, so that the tests run one at a time: each Client reads GPROXY_PREFIX and GPROXY_URL when it is made.
    public class ClientTests
    {
        private static readonly HttpClient Http = new HttpClient();
        /// <summary>
        /// Started once, when the class is first used, and shared by every test; the appended path
        /// makes forwarded requests show up as /gateway/deal/ followed by the command's url header.
        /// </summary>
        private static readonly string GatewayURL = StartGateway();

        private static int FreePort()
        {
            // Port 0 lets the operating system pick an unused loopback port; the probe is stopped
            // at once so the port can be given to an HttpListener prefix.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private static string StartGateway()
        {
            var prefix = $"http://127.0.0.1:{FreePort()}/";
            Stubs.Gateway.Start(prefix);
            return prefix + "gateway/deal/";
        }

        // start the proxy as Program does, against the given gateway
        private static Client StartClient(string gatewayURL, out string prefix)
        {
            prefix = $"http://127.0.0.1:{FreePort()}/";
            // Both variables must be set before the Client is constructed, since it reads them
            // when it is made; setting them afterwards would not affect this Client.
            Environment.SetEnvironmentVariable("GPROXY_PREFIX", prefix);
            Environment.SetEnvironmentVariable("GPROXY_URL", gatewayURL);
            var client = new Client();
            client.StartWebServer();
            return client;
        }

        private static async Task<HttpResponseMessage> Send(string url, params (string Name, string Value)[] headers)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, url);
            foreach (var header in headers)
            {
                // TryAddWithoutValidation lets values such as a JSON body travel as headers
                // without HttpClient's header format checks.
                request.Headers.TryAddWithoutValidation(header.Name, header.Value);
            }
            return await Http.SendAsync(request);
        }

        private static async Task<string> Answer(string url, params (string Name, string Value)[] headers)
        {
            // Reads the whole body as text and disposes the response, for tests that only check
            // the answer string.
            using (var response = await Send(url, headers))
            {
                return await response.Content.ReadAsStringAsync();
            }
        }

        [Fact]
        public async Task SendGetRelaysAGetWithTheGatewayHeaders()
        {
            var client = StartClient(GatewayURL, out var prefix);
            using (var response = await Send(prefix + "command/sendget", ("url", "markets/EURUSD"), ("time", "3"), ("version", "3"), ("c", "cst-1"), ("x", "sec-1")))
            {
                Assert.Equal("text/plain", response.Content.Headers.ContentType!.MediaType);
                // Traced: url markets/EURUSD is appended to the gateway URL, giving
                // /gateway/deal/markets/EURUSD. Version, c and x come back as Version, CST and
                // X-SECURITY-TOKEN in the gateway's echo order. The empty body leaves the text
                // ending in a blank line.
                Assert.Equal("GET /gateway/deal/markets/EURUSD\nVersion: 3\nX-IG-API-KEY: YOUR_API_KEY\nCST: cst-1\nX-SECURITY-TOKEN: sec-1\n\n",
                    await response.Content.ReadAsStringAsync());
            }
            client.StopWebServer();
        }

        [Fact]
        public async Task SendPostRelaysTheBodyAsJson()
        {
            var client = StartClient(GatewayURL, out var prefix);
            var answer = await Answer(prefix + "command/sendpost", ("url", "positions/otc"), ("body", "{\"epic\":\"A\",\"size\":1}"));
            // The body header is expected to arrive as the POST body, labelled application/json.
            Assert.StartsWith("POST /gateway/deal/positions/otc\n", answer);
            Assert.Contains("\nContent-Type: application/json\n", answer);
            Assert.EndsWith("\n\n{\"epic\":\"A\",\"size\":1}", answer);
            client.StopWebServer();
        }

        [Fact]
        public async Task SendDeleteRelaysAPostMarkedDelete()
        {
            var client = StartClient(GatewayURL, out var prefix);
            var answer = await Answer(prefix + "command/senddelete", ("url", "positions/otc"), ("body", "{\"dealId\":\"D1\"}"));
            // A delete is expected as a POST carrying a _method: DELETE header, with the body
            // passed through.
            Assert.StartsWith("POST /gateway/deal/positions/otc\n", answer);
            Assert.Contains("\n_method: DELETE\n", answer);
            Assert.EndsWith("\n\n{\"dealId\":\"D1\"}", answer);
            client.StopWebServer();
        }

        [Fact]
        public async Task StopWebServerClosesThePrefix()
        {
            var client = StartClient(GatewayURL, out var prefix);
            // Proves the prefix was serving before it is stopped.
            Assert.Equal("Error: Not valid command: nosuch", await Answer(prefix + "command/nosuch"));
            client.StopWebServer();
            // A new HttpClient has no pooled connection from the earlier request, so it must open
            // a new connection, which fails once the prefix is closed.
            using (var fresh = new HttpClient())
            {
                await Assert.ThrowsAsync<HttpRequestException>(() => fresh.GetAsync(prefix + "command/nosuch"));
            }
        }

        [Fact]
        public async Task VersionAndTokensCarryOverToLaterCommands()
        {
            var client = StartClient(GatewayURL, out var prefix);
            await Answer(prefix + "command/sendget", ("url", "session"), ("version", "2"), ("c", "cst-2"), ("x", "sec-2"));
            // This command sends no version or tokens, so the echoed values must be the ones the
            // Client kept from the first command.
            var answer = await Answer(prefix + "command/sendpost", ("url", "positions/otc"), ("body", "{}"));
            Assert.Contains("\nVersion: 2\n", answer);
            Assert.Contains("\nCST: cst-2\n", answer);
            Assert.Contains("\nX-SECURITY-TOKEN: sec-2\n", answer);
            client.StopWebServer();
        }

        [Fact]
        public async Task UnknownCommandsAndOtherRequestsAreRefused()
        {
            var client = StartClient(GatewayURL, out var prefix);
            Assert.Equal("Error: Not valid command: nosuch", await Answer(prefix + "command/nosuch"));
            // Only GET requests under command/ are served: another path gets 404 and so does a
            // POST. A non-numeric time and a missing command name get 500.
            using (var response = await Send(prefix + "other"))
            {
                Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
            }
            using (var response = await Http.PostAsync(prefix + "command/sendget", new StringContent("")))
            {
                Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
            }
            using (var response = await Send(prefix + "command/sendget", ("url", "markets"), ("time", "abc")))
            {
                Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
            }
            using (var response = await Send(prefix + "command"))
            {
                Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
            }
            client.StopWebServer();
        }

        [Fact]
        public async Task GatewayFailuresComeBackAsErrors()
        {
            // Started but never accepting, so connections still complete while no reply ever
            // comes; with time set to 1 the Client is expected to give up with a timeout error.
            var silent = new TcpListener(IPAddress.Loopback, 0);
            silent.Start();
            var client = StartClient($"http://127.0.0.1:{((IPEndPoint)silent.LocalEndpoint).Port}/", out var prefix);
            Assert.StartsWith("Error: Timeout: ", await Answer(prefix + "command/sendget", ("url", "markets"), ("time", "1")));
            client.StopWebServer();
            silent.Stop();

            // FreePort releases its port, so nothing listens there and the connection is refused.
            client = StartClient($"http://127.0.0.1:{FreePort()}/", out prefix);
            Assert.StartsWith("Error: Connection refused", await Answer(prefix + "command/sendget", ("url", "markets")));
            client.StopWebServer();
        }
    }
}
