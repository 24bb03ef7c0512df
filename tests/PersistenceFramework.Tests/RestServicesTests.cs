/*
 * Exercises IRestServices against the shared server from TestApp. Where a test needs a reply that
 * server would not give, it uses a CannedServer on a loopback port instead. Each test class
 * instance calls TestApp.Start first, which puts the settings back to their defaults, so a test
 * that points BaseApiUrl elsewhere or shortens the timeout does not carry that into the next test.
 * The tests cover the CRUD verbs, how failures map to status codes, values read from reply
 * headers, the authentication modes, byte downloads and the rooted-device check run when
 * RestServices is constructed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using PersistenceFramework.Stubs.RestServer;
using Xamarin.Essentials;
using Xamarin.Forms.RootCheck;
using Xunit;

namespace PersistenceFramework.Tests
{
    /// <summary>
    /// The session an app's login route answers with.
    /// </summary>
    public class Session
    {
        public string SessionId { get; set; }
        public string UserId { get; set; }
    }

    /// <summary>
    /// A listener on 127.0.0.1 that answers each request with one fixed raw reply, or never
    /// answers when the reply is null.
    /// </summary>
    public sealed class CannedServer : IDisposable
    {
        /// <summary>
        /// Port 0 lets the operating system pick a free port; BaseUrl reads the real port back from
        /// LocalEndpoint once the listener has started.
        /// </summary>
        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);

        /// <summary>
        /// Starts listening at once and serves connections on a background task; each connection
        /// has its headers read, its declared body skipped, the reply written verbatim and the
        /// socket closed.
        /// </summary>
        public CannedServer(string reply)
        {
            _listener.Start();
            Task.Run(async () =>
            {
                while (true)
                {
                    var client = await _listener.AcceptTcpClientAsync();
                    if (reply == null)
                    {
                        // With no reply, the accepted client is neither read nor closed, so the
                        // caller's request hangs until its own timeout fires; the timeout case
                        // below depends on this.
                        continue;
                    }
                    var stream = client.GetStream();
                    var reader = new StreamReader(stream, Encoding.ASCII);
                    var length = 0;
                    // Reads header lines until the empty line that ends them, noting the body
                    // length on the way.
                    for (var line = await reader.ReadLineAsync(); !string.IsNullOrEmpty(line); line = await reader.ReadLineAsync())
                    {
                        if (line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                        {
                            // "Content-Length:" is 15 characters, so for "Content-Length: 2"
                            // Substring gives " 2" and Trim leaves 2.
                            length = int.Parse(line.Substring(15).Trim());
                        }
                    }
                    // Consumes the request body before answering so the reply is not written while
                    // the client is still sending; with no Content-Length header the length stays
                    // 0 and nothing is read.
                    await reader.ReadAsync(new char[length], 0, length);
                    // The reply goes out exactly as given, status line and headers included, so a
                    // test controls every byte the client parses.
                    var bytes = Encoding.ASCII.GetBytes(reply);
                    await stream.WriteAsync(bytes, 0, bytes.Length);
                    client.Close();
                }
            });
        }

        public string BaseUrl => $"http://127.0.0.1:{((IPEndPoint)_listener.LocalEndpoint).Port}";

        public void Dispose() => _listener.Stop();
    }

    public class RestServicesTests
    {
        private readonly IRestServices _rest;

        public RestServicesTests()
        {
            TestApp.Start();
            _rest = TestApp.Rest;
        }

        [Fact]
        public async Task MakeRequestAsync_PostsGetsPutsPatchesAndDeletes()
        {
            // A fresh resource name per run means the userId filter below sees only the two
            // records created here; the N format gives 32 hex digits without hyphens.
            var resource = $"Widget{Guid.NewGuid():N}";
            var created = await _rest.MakeRequestAsync<CustomerDto>(resource, HttpMethodExtended.Post, new CustomerDto { Name = "w", UserId = "5" });
            // The second record has another userId so the filtered GET has something to leave out.
            await _rest.MakeRequestAsync<CustomerDto>(resource, HttpMethodExtended.Post, new CustomerDto { Name = "x", UserId = "6" });
            var id = created.Result.Id;
            Assert.True(created.HttpResponseMessage.IsSuccessStatusCode);
            Assert.NotNull(created.Result.LastUpdatedTimestamp);

            var found = await _rest.MakeRequestAsync<List<CustomerDto>>(resource, HttpMethodExtended.Get, new Dictionary<string, string> { { "userId", "5" } });
            Assert.Equal(id, Assert.Single(found.Result).Id);

            // This path starts with a slash and the later ones do not, so both forms have to reach
            // the same record.
            var put = await _rest.MakeRequestAsync<CustomerDto>($"/{resource}/{id}", HttpMethodExtended.Put, new CustomerDto { Name = "w2", UserId = "5" });
            Assert.Equal("w2", put.Result.Name);
            // An anonymous object as the body sends only UserId; the read below shows the name
            // from the PUT survives the PATCH.
            var patch = await _rest.MakeRequestAsync<CustomerDto>($"{resource}/{id}", HttpMethodExtended.Patch, new { UserId = "7" });
            Assert.True(patch.HttpResponseMessage.IsSuccessStatusCode);
            var read = await _rest.MakeRequestAsync<CustomerDto>($"{resource}/{id}", HttpMethodExtended.Get);
            Assert.Equal(("w2", "7"), (read.Result.Name, read.Result.UserId));

            var deleted = await _rest.MakeRequestAsync<CustomerDto>($"{resource}/{id}", HttpMethodExtended.Delete);
            Assert.True(deleted.HttpResponseMessage.IsSuccessStatusCode);
            // After DELETE, a GET of the same id must come back as 404 rather than throw.
            Assert.Equal(HttpStatusCode.NotFound, (await _rest.MakeRequestAsync<CustomerDto>($"{resource}/{id}", HttpMethodExtended.Get)).HttpResponseMessage.StatusCode);
        }

        [Fact]
        public async Task MakeRequestAsync_TakesAPlainTextPostReplyAsTheId()
        {
            using (var server = new CannedServer("HTTP/1.1 200 OK\r\nContent-Type: text/plain\r\nContent-Length: 2\r\nConnection: close\r\n\r\n42"))
            {
                TestApp.Settings.BaseApiUrl = server.BaseUrl;
                var reply = await _rest.MakeRequestAsync<CustomerDto>("Customer", HttpMethodExtended.Post, new CustomerDto());
                // A text/plain POST reply is taken as the new record's Id, so the body 42 ends up
                // in Result.Id.
                Assert.Equal("42", reply.Result.Id);
                // The canned reply has no processed-date header, so the run date stays null.
                Assert.Null(reply.ServerRunDate);
            }
        }

        [Fact]
        public async Task FailedRequests_MapToTheirStatus()
        {
            var missing = await _rest.MakeRequestAsync<CustomerDto>("Customer/nobody", HttpMethodExtended.Put, new CustomerDto());
            // The server's not-found reason phrase is carried through on the returned
            // HttpResponseMessage.
            Assert.Equal((HttpStatusCode.NotFound, "No Customer with Id nobody"), (missing.HttpResponseMessage.StatusCode, missing.HttpResponseMessage.ReasonPhrase));

            // GET of the collection returns a list, which cannot be read as one CustomerDto; that
            // case is expected as 409 Conflict.
            var notAnObject = await _rest.MakeRequestAsync<CustomerDto>("Customer", HttpMethodExtended.Get);
            Assert.Equal(HttpStatusCode.Conflict, notAnObject.HttpResponseMessage.StatusCode);

            // With no network access the request is answered with 503 without going out; access is
            // restored straight after so the following requests are sent.
            Connectivity.NetworkAccess = NetworkAccess.None;
            var offline = await _rest.MakeRequestAsync<CustomerDto>("Customer", HttpMethodExtended.Get);
            Assert.Equal(HttpStatusCode.ServiceUnavailable, offline.HttpResponseMessage.StatusCode);
            Connectivity.NetworkAccess = NetworkAccess.Internet;

            using (var silent = new CannedServer(null))
            {
                TestApp.Settings.BaseApiUrl = silent.BaseUrl;
                // Against the silent server, 300 ms keeps the timeout case short; it maps to 408
                // with the reason phrase checked below.
                TestApp.Settings.DefaultHttpTimeout = TimeSpan.FromMilliseconds(300);
                var timedOut = await _rest.MakeRequestAsync<CustomerDto>("Customer", HttpMethodExtended.Get);
                Assert.Equal((HttpStatusCode.RequestTimeout, "Request failed: Timeout"), (timedOut.HttpResponseMessage.StatusCode, timedOut.HttpResponseMessage.ReasonPhrase));
            }

            // A loopback port the test expects nothing to listen on, so the connection fails; that
            // failure comes back as 400.
            TestApp.Settings.BaseApiUrl = "http://127.0.0.1:1";
            var refused = await _rest.MakeRequestAsync<CustomerDto>("Customer", HttpMethodExtended.Post, new CustomerDto());
            Assert.Equal(HttpStatusCode.BadRequest, refused.HttpResponseMessage.StatusCode);
        }

        [Fact]
        public async Task ResponseHeaders_GiveTheServerRunDateAndChangeTheLogLevel()
        {
            // A separate server whose replies carry log level 4, against the default 2 in
            // TestSettings, so a changed LogLevel shows the header was read.
            using (var server = new RestServerStandIn(0, new string[0], logLevel: 4))
            {
                server.Start();
                TestApp.Settings.BaseApiUrl = server.BaseUrl;
                var before = DateTime.UtcNow.AddSeconds(-1);

                var reply = await _rest.MakeRequestAsync<List<CustomerDto>>("Customer", HttpMethodExtended.Get);

                // One second of slack either side allows for clock granularity between the server
                // stamping the reply and this check.
                Assert.InRange(reply.ServerRunDate.Value, before, DateTime.UtcNow.AddSeconds(1));
                // The run date must come back with UTC kind, not local.
                Assert.Equal(DateTimeKind.Utc, reply.ServerRunDate.Value.Kind);
                Assert.Equal(4, TestApp.Settings.LogLevel);
            }
        }

        [Fact]
        public async Task MakeAuthRequestAsync_SendsBasicCredentialsOrAnOAuthForm()
        {
            // Basic and BasicSession take user:password credentials, while oAuth takes a
            // form-encoded body.
            var basic = await _rest.MakeAuthRequestAsync<Session>("login", "ann:secret", AuthType.Basic);
            var session = await _rest.MakeAuthRequestAsync<Session>("login", "ann:secret", AuthType.BasicSession);
            var oAuth = await _rest.MakeAuthRequestAsync<Session>("login", "grant_type=password&username=ann&password=secret", AuthType.oAuth);

            Assert.Equal("1", basic.Result.UserId);
            Assert.False(string.IsNullOrEmpty(session.Result.SessionId));
            Assert.Equal("1", oAuth.Result.UserId);
            Assert.Equal(HttpStatusCode.Unauthorized, (await _rest.MakeAuthRequestAsync<Session>("login", "ann:wrong", AuthType.Basic)).HttpResponseMessage.StatusCode);
            // With the auth type argument left out, the same valid credentials get 400.
            Assert.Equal(HttpStatusCode.BadRequest, (await _rest.MakeAuthRequestAsync<Session>("login", "ann:secret")).HttpResponseMessage.StatusCode);
        }

        [Fact]
        public async Task MakeByteRequestAsync_DownloadsAFilesBytes()
        {
            var bytes = new byte[] { 0, 1, 2, 255 };
            // The shared server serves FilesFolder under the files/ path, so writing the file here
            // makes it downloadable.
            File.WriteAllBytes(Path.Combine(TestApp.FilesFolder, "logo.bin"), bytes);

            // The bytes include 0 and 255, so the round trip is checked at both ends of the byte
            // range.
            Assert.Equal(bytes, (await _rest.MakeByteRequestAsync("files/logo.bin")).Result);
            Assert.Equal(HttpStatusCode.NotFound, (await _rest.MakeByteRequestAsync("files/none.bin")).HttpResponseMessage.StatusCode);
        }

        [Fact]
        public void RootedDevice_DeletesTheLocalDatabaseAndStopsOutsideDebugMode()
        {
            var places = RootCheck.Current.SuPaths;
            // GetTempFileName creates the file, so one listed su path now exists and the root
            // check treats the device as rooted.
            RootCheck.Current.SuPaths = new List<string> { Path.GetTempFileName() };
            try
            {
                TestApp.Settings.DebugMode = true;
                new RestServices(TestApp.Settings, TestApp.Resolve<IReachability>(), TestApp.Data);
                // In debug mode construction succeeds and the database is left at version 1.
                Assert.Equal(1, TestApp.Data.GetDatabaseVersion());

                TestApp.Settings.DebugMode = false;
                // Outside debug mode the constructor throws a plain Exception, and the database
                // version then reads 0.
                var stop = Assert.Throws<Exception>(() => new RestServices(TestApp.Settings, TestApp.Resolve<IReachability>(), TestApp.Data));
                Assert.Equal("Jailbroken device, stop application", stop.Message);
                Assert.Equal(0, TestApp.Data.GetDatabaseVersion());
            }
            finally
            {
                // Puts the original paths back and rebuilds the database even when an assertion
                // fails, so later tests still find it.
                RootCheck.Current.SuPaths = places;
                TestApp.Data.InitialiseDatabase();
            }
        }
    }
}
