/*
 * Tests a WebSocket client against a node server that is started once per test class. The fixture
 * picks a free loopback port, hands it to the server through an environment variable, and blocks
 * until the server prints a line starting with "listening", so no test connects too early. Each
 * test builds its URL from that port. Connected() returns a client only after its OnConnected
 * callback has fired. Disposing the fixture kills the server after all tests in the class finish.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Core.Models;
using Newtonsoft.Json.Linq;
using WebSocketClientLib;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Runs the socket server's stand-in (stubs/websocket-server) on a free loopback port.
    /// </summary>
    public sealed class WebSocketServerFixture : IDisposable
    {
        private readonly Process server;

        public WebSocketServerFixture()
        {
            // Binding to port 0 makes the OS choose a free port; the listener is stopped right
            // away so the server process can bind that same number.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            var startinfo = new ProcessStartInfo("node", "server.js")
            {
                WorkingDirectory = Path.Combine(Directory.GetParent(TestPaths.Root).FullName, "stubs", "websocket-server"),
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            startinfo.EnvironmentVariables["WEBSOCKET_SERVER_PORT"] = Port.ToString();
            server = Process.Start(startinfo);
            // ReadLine works only because standard output is redirected; it blocks until the
            // server writes its first line.
            Assert.StartsWith("listening", server.StandardOutput.ReadLine());
        }

        public int Port { get; private set; }

        public void Dispose()
        {
            // WaitForExit after Kill keeps Dispose from returning while the server process is
            // still running.
            server.Kill();
            server.WaitForExit();
        }
    }

    public class WebSocketClientTests : IClassFixture<WebSocketServerFixture>
    {
        private readonly string url;

        public WebSocketClientTests(WebSocketServerFixture fixture)
        {
            url = "ws://127.0.0.1:" + fixture.Port + "/SocketController";
        }

        private WebSocketClient Connected()
        {
            var client = new WebSocketClient(url, "http://127.0.0.1");
            var opened = new ManualResetEventSlim();
            // The callback only sets the event; if the handshake doesn't complete within 20
            // seconds, the Wait below returns false and the assertion fails.
            client.OnConnected = result => opened.Set();
            client.Connect();
            Assert.True(opened.Wait(TimeSpan.FromSeconds(20)));
            return client;
        }

        [Fact]
        public void ASubscriberGetsWhatAnotherClientSendsUntilItUnsubscribes()
        {
            var received = new BlockingCollection<JObject>();
            using (WebSocketClient subscriber = Connected())
            using (WebSocketClient sender = Connected())
            {
                Assert.False(subscriber.Subscribe("TestEvent", result => received.Add(result.Data)).HasError);
                // The pause gives the subscription time to take effect on the server before the
                // other client sends.
                Thread.Sleep(300);

                // The subscription used "TestEvent" but the send uses "testevent", so the test
                // expects event names to match regardless of case.
                Assert.False(sender.Send("testevent", new { Name = "scanner", Count = 2 }).HasError);
                JObject message;
                Assert.True(received.TryTake(out message, TimeSpan.FromSeconds(10)));
                Assert.Equal("scanner", (string)message["Name"]);
                Assert.Equal(2, (int)message["Count"]);
                // Besides the two sent fields, the delivered object is expected to carry a
                // non-empty ClientGuid.
                Assert.False(string.IsNullOrEmpty((string)message["ClientGuid"]));

                Assert.False(subscriber.UnSubscribe("testevent").HasError);
                Thread.Sleep(300);
                sender.Send("testevent", new { Name = "again" });
                // After unsubscribing, a one-second wait with nothing received counts as success.
                Assert.False(received.TryTake(out message, TimeSpan.FromSeconds(1)));

                var closed = new ManualResetEventSlim();
                sender.OnDisConnected = result => closed.Set();
                sender.DisConnect();
                Assert.True(closed.Wait(TimeSpan.FromSeconds(10)));
            }
        }

        [Fact]
        public void SendingBeforeConnectingOrWithoutAnEventNameFails()
        {
            using (var client = new WebSocketClient(url, "http://127.0.0.1"))
            {
                // Send is called without Connect, so the test expects an error result whose text
                // mentions the closed connection rather than an exception.
                Result result = client.Send("testevent", "early");
                Assert.True(result.HasError);
                Assert.Contains("Connection is closed", result.FormatErrorString());
            }

            using (WebSocketClient client = Connected())
            {
                // Both an empty event name and a null one must give an error result on a connected
                // client.
                Assert.True(client.Subscribe("", result => { }).HasError);
                Assert.True(client.Send(null, "data").HasError);
            }
        }
    }
}
