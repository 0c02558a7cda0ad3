/*
 * Tests how a connect fails or is refused when the first message from the server is unusable, when
 * a second connect comes while one is open, and when a wss handshake is refused. Each test starts
 * its own server on a free loopback port, connects anonymously and pumps Update until the manager
 * reaches the state it waits for. Fail callbacks and close events go into one list, so each test
 * checks both which events came and their order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using WebSocketSharp.Server;
using Xunit;

namespace NorriVo.SignalClient.Tests {
  // Against a small server of the test's own that sends a given first message.
  public class ConnectErrorPathTests : IDisposable {
    /// <summary>
    /// The initialization header, with sequence 0 and code 0, followed by an envelope that has both
    /// ids and null InitData, which is enough for the connect to open.
    /// </summary>
    private const string k_Initialization = "{\"I\":0,\"C\":0}{\"UserId\":\"u1\",\"SessionId\":\"s1\",\"InitData\":null}";

    private readonly SignalManager m_Manager = Harness.NewManager();
    private readonly List<string> m_Events = new List<string>();
    /// <summary>
    /// Every test calls StartServer, so Dispose always has a server to stop.
    /// </summary>
    private WebSocketServer m_Server;

    public ConnectErrorPathTests() {
      m_Manager.connectionClosedEvent += (clientRequested, code, message) => m_Events.Add($"closed {clientRequested} {code}");
    }

    /// <summary>
    /// The manager gets OnDisable before the server stops, so it is closed before its server goes
    /// away.
    /// </summary>
    public void Dispose() {
      Harness.Message(m_Manager, "OnDisable");
      m_Server.Stop();
    }

    /// <summary>
    /// The initializer passed at 284 sets firstMessage on each new session, and the session sends
    /// it as soon as the socket opens.
    /// </summary>
    private sealed class FirstMessageSession : WebSocketBehavior {
      public string firstMessage;

      protected override void OnOpen() {
        Send(firstMessage);
      }
    }

    private string StartServer(string firstMessage, bool secure = false) {
      int port = Harness.FreePort();
      m_Server = new WebSocketServer(IPAddress.Loopback, port, secure);
      if(secure) {
        // The certificate is loaded from the test output directory, and TLS 1.2 is the only
        // protocol enabled.
        m_Server.SslConfiguration.ServerCertificate = new X509Certificate2(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "selfsigned.pfx"), "test");
        m_Server.SslConfiguration.EnabledSslProtocols = SslProtocols.Tls12;
      }
      m_Server.AddWebSocketService<FirstMessageSession>("/", session => session.firstMessage = firstMessage);
      m_Server.Start();
      return $"{(secure ? "wss" : "ws")}://127.0.0.1:{port}/";
    }

    /// <summary>
    /// Connects anonymously with no connected callback; the manager's bool result is returned
    /// unchanged.
    /// </summary>
    private bool Connect(string url, ConnectionFailDelegate failCallback) {
      return m_Manager.Connect(url, new AuthenticationPayload(EAuthenticationMethod.Anonymous, null), null, failCallback);
    }

    private void RecordFail(int code, string message) {
      m_Events.Add($"fail {code}");
    }

    /// <summary>
    /// Without a UserId the connect fails with 1007; with a header that has no code it fails with
    /// 1002. In both cases the fail callback runs first, then the close event with clientRequested
    /// false and the same code.
    /// </summary>
    [Theory]
    [InlineData("{\"I\":0,\"C\":0}{\"SessionId\":\"s1\",\"InitData\":null}", 1007)]
    [InlineData("{\"I\":0}", 1002)]
    public void AnUnusableFirstMessageFailsTheConnect(string firstMessage, int failCode) {
      Assert.True(Connect(StartServer(firstMessage), RecordFail));
      Harness.Pump(m_Manager, () => m_Manager.IsClosed);
      Assert.Equal(new[] { $"fail {failCode}", $"closed False {failCode}" }, m_Events);
    }

    [Fact]
    public void ConnectWhileOpenKeepsTheCallbacksOfTheOpenConnection() {
      string url = StartServer(k_Initialization);
      Assert.True(Connect(url, null));
      Harness.Pump(m_Manager, () => m_Manager.IsOpen);
      // The second connect returns false and never calls its fail callback, so the only event is
      // the 1000 close from Disconnect.
      Assert.False(Connect(url, RecordFail));
      m_Manager.Disconnect();
      Harness.Pump(m_Manager, () => m_Manager.IsClosed);
      Assert.Equal(new[] { "closed True 1000" }, m_Events);
    }

    [Fact]
    public void WssRefusesACertificateWhoseThumbprintIsNotListed() {
      Assert.True(Connect(StartServer(k_Initialization, secure: true), RecordFail));
      Harness.Pump(m_Manager, () => m_Manager.IsClosed);
      // Only the first event is checked: the client refuses this server's certificate and fails
      // with 1015.
      Assert.Equal("fail 1015", m_Events[0]);
    }
  }
}
