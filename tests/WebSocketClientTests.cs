/*
 * Tests the secure websocket client against a loopback broker built on websocket-sharp. It covers
 * connecting only after the broker's success message, text and binary in both directions,
 * disconnection on error or close, SocketCommunication framing over the websocket, and receive
 * timeouts. The constructor trusts the test certificate, starts a wss server on a free port,
 * builds a client and waits for the broker session to open. Dispose stops the server, clears
 * BrokerBehavior.Current and removes the trust, so each test gets a new session.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using WebSocketClient;
using WebSocketSharp;
using WebSocketSharp.Server;
using Xunit;

namespace ObbeZa.Tests
{
    /// <summary>A broker of our own on loopback: it records what it gets and lets the test send.</summary>
    public class BrokerBehavior : WebSocketBehavior
    {
        /// <summary>
        /// These members are static because websocket-sharp creates the behavior instance itself
        /// for each session. Tests reach that instance through Current, which is set when a client
        /// opens.
        /// </summary>
        public static readonly BlockingCollection<object> Received = new BlockingCollection<object>();
        public static BrokerBehavior Current;

        protected override void OnOpen() { Current = this; }
        /// <summary>
        /// Text frames are recorded as strings and binary frames as byte arrays, matching what the
        /// client sent.
        /// </summary>
        protected override void OnMessage(MessageEventArgs e) { Received.Add(e.IsText ? (object)e.Data : e.RawData); }
        public void SendText(string text) { Send(text); }
        public void SendBinary(byte[] data) { Send(data); }
        public void CloseSession() { Sessions.CloseSession(ID); }
    }

    /// <summary>
    /// The client speaks wss only and accepts only a certificate that validates, so the broker of
    /// the tests uses a loopback certificate (CN 127.0.0.1, SAN localhost) that is trusted for the user
    /// while the tests run.
    /// </summary>
    public class WebSocketClientTests : IDisposable
    {
        private readonly WebSocketServer server;
        private readonly JALVERAWebSocketClient client;
        private readonly X509Certificate2 certificate = LoadCertificate();

        private static X509Certificate2 LoadCertificate()
        {
            using (var stream = typeof(WebSocketClientTests).Assembly.GetManifestResourceStream("loopback-test.pfx"))
            using (var memory = new System.IO.MemoryStream())
            {
                stream.CopyTo(memory);
                return new X509Certificate2(memory.ToArray(), "test");
            }
        }

        // Mono's TLS reads the user's trusted roots from a folder of PEM files named by OpenSSL's subject hash.
        private static readonly string trustedRootFile = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".mono", "new-certs", "Trust", "88d0bdcb.0");

        private void Trust(bool trusted)
        {
            if (trusted)
            {
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(trustedRootFile));
                // The PEM file holds the certificate's DER bytes in base64 between PEM markers; it
                // holds only the certificate, not its key.
                System.IO.File.WriteAllText(trustedRootFile, "-----BEGIN CERTIFICATE-----\n"
                    + Convert.ToBase64String(certificate.RawData, Base64FormattingOptions.InsertLineBreaks) + "\n-----END CERTIFICATE-----\n");
            }
            else
                System.IO.File.Delete(trustedRootFile);
        }

        public WebSocketClientTests()
        {
            TestData.Use();
            Trust(true);
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            server = new WebSocketServer(IPAddress.Loopback, port, true);
            server.SslConfiguration.ServerCertificate = certificate;
            server.AddWebSocketService<BrokerBehavior>("/proxy");
            server.Start();
            client = new JALVERAWebSocketClient("wss://localhost:" + port + "/proxy", string.Empty, string.Empty, string.Empty, true, 3);
            // The broker opens its side after the TLS handshake, which is slow under Mono on a busy machine.
            Assert.True(SpinWait.SpinUntil(() => BrokerBehavior.Current != null, 60000), "the broker saw no client");
        }

        public void Dispose()
        {
            server.Stop();
            BrokerBehavior.Current = null;
            Trust(false);
        }

        [Fact]
        public void TextAndBinaryGoBothWaysOnceTheBrokerAccepts()
        {
            // The TLS session is open, but the client counts as connected only after the broker
            // sends success_code 202.
            Assert.False(client.isConnected);
            BrokerBehavior.Current.SendText("{\"success_code\":\"202\"}");
            Assert.True(SpinWait.SpinUntil(() => client.isConnected, 5000));

            BrokerBehavior.Current.SendText("{\"type\":\"listing\"}");
            BrokerBehavior.Current.SendBinary(new byte[] { 1, 2, 250 });
            // Text and binary are read with separate calls, and each returns the broker's message
            // of its kind.
            Assert.Equal("{\"type\":\"listing\"}", client.RecieveDataAsString());
            Assert.Equal(new byte[] { 1, 2, 250 }, client.RecieveDataAsBinary(3000));

            // The string overload goes out as a text frame and the byte overload as a binary
            // frame.
            Assert.True(client.SendData("hello host"));
            Assert.True(client.SendData(new byte[] { 9, 8 }));
            object first, second;
            Assert.True(BrokerBehavior.Received.TryTake(out first, 5000));
            Assert.True(BrokerBehavior.Received.TryTake(out second, 5000));
            Assert.Equal("hello host", first);
            Assert.Equal(new byte[] { 9, 8 }, second);
        }

        [Fact]
        public void BrokerNotFoundDisconnects()
        {
            bool disconnected = false;
            client.onDisconnected += (s, e) => disconnected = true;
            BrokerBehavior.Current.SendText("{\"success_code\":\"202\"}");
            Assert.True(SpinWait.SpinUntil(() => client.isConnected, 5000));

            // An error_code of 404 after connecting raises onDisconnected and clears isConnected.
            BrokerBehavior.Current.SendText("{\"error_code\":\"404\"}");
            Assert.True(SpinWait.SpinUntil(() => disconnected, 5000));
            Assert.False(client.isConnected);
        }

        [Fact]
        public void ServerCloseEndsTheConnectionAndSendsFail()
        {
            BrokerBehavior.Current.SendText("{\"success_code\":\"202\"}");
            Assert.True(SpinWait.SpinUntil(() => client.isConnected, 5000));

            BrokerBehavior.Current.CloseSession();
            Assert.True(SpinWait.SpinUntil(() => !client.isConnected, 5000));
            // After the broker closes the session, sending throws SocketException instead of
            // returning false.
            Assert.Throws<SocketException>(() => client.SendData("late"));
        }

        [Fact]
        public void SocketCommunicationOverTheWebSocketSplitsAndJoinsFrames()
        {
            int savedConnType = App.connType;
            App.connType = (int)ConnectionType.JALVERAPrivateDirect;
            try
            {
                SocketCommunication.GetInstance.SetSocketObject(client, 21);
                BrokerBehavior.Current.SendBinary(new byte[] { 5, 0, 0, 0, 1, 2 });
                BrokerBehavior.Current.SendBinary(new byte[] { 3, 4, 5 });

                byte[] length = new byte[4];
                // The first frame holds a 4-byte length of 5 plus data bytes 1 and 2. The 4-byte
                // read leaves 1 and 2 behind, and the 5-byte read takes them plus the second
                // frame's 3 bytes, so frames are read as one byte stream.
                SocketCommunication.GetInstance.Receive(ref length, 4, 0, 21);
                byte[] data = new byte[5];
                SocketCommunication.GetInstance.Receive(ref data, BitConverter.ToInt32(length, 0), 0, 21);
                Assert.Equal(new byte[] { 1, 2, 3, 4, 5 }, data);

                SocketCommunication.GetInstance.SendIntValue(7, 21);
                object sent;
                Assert.True(BrokerBehavior.Received.TryTake(out sent, 5000));
                // SendIntValue sends the value's four BitConverter bytes as one binary frame.
                Assert.Equal(BitConverter.GetBytes(7), sent);
            }
            finally
            {
                App.connType = savedConnType;
            }
        }

        [Fact]
        public void BinaryReceiveTimesOut()
        {
            Assert.Throws<SocketException>(() => client.RecieveDataAsBinary(2500));
        }

        [Fact]
        public async Task StringReceiveTimesOut()
        {
            // The receive runs on a pool thread and races a 30-second delay, so a call that never
            // times out fails the test instead of hanging it. Assert.Same checks that the receive
            // finished first.
            Task<string> receive = Task.Run(() => client.RecieveDataAsString(2500));
            Assert.Same(receive, await Task.WhenAny(receive, Task.Delay(30000)));
            await Assert.ThrowsAsync<SocketException>(() => receive);
        }
    }
}
