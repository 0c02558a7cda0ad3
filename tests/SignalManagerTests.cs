/*
 * Runs SignalManager end to end against the signal server as a child process, with Update pumped
 * the way the engine would. Each test gets a fresh server on a free port and a freshly enabled
 * manager. Close events and connection errors go into one list, and signal answers join it through
 * Record, so tests compare exact ordered sequences.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Xunit;

namespace NorriVo.SignalClient.Tests {
  // Through SignalManager as the example joins it, against the server stand-in.
  public class SignalManagerTests : IDisposable {
    private readonly SignalServerProcess m_Server = new SignalServerProcess(Harness.FreePort());
    private readonly SignalManager m_Manager = Harness.NewManager();
    private readonly List<string> m_Events = new List<string>();

    public SignalManagerTests() {
      m_Manager.connectionClosedEvent += (clientRequested, code, message) => m_Events.Add($"closed {clientRequested} {code}");
      // A connection error is recorded only as "error", so tests count these events without
      // checking their message.
      m_Manager.connectionErrorEvent += message => m_Events.Add("error");
    }

    public void Dispose() {
      Harness.Message(m_Manager, "OnDisable");
      m_Server.Dispose();
    }

    private void ConnectOpen() {
      Assert.True(m_Manager.Connect(m_Server.url, new AuthenticationPayload(EAuthenticationMethod.Anonymous, null)));
      Harness.Pump(m_Manager, () => m_Manager.IsOpen);
    }

    /// <summary>
    /// Records a signal answer as its code and data; the elapsed time is left out so the result
    /// stays stable.
    /// </summary>
    private void Record(int code, TimeSpan time, string data) {
      m_Events.Add($"{code} {data}");
    }

    [Fact]
    public void ConnectGivesUserIdAndInitData() {
      string userId = null;
      Dictionary<string, string> initData = null;
      // With GameCenter the server uses authData as the user id and echoes platform and authMethod
      // in InitData as raw JSON numbers: 3 for GameCenter and 0 for the default LinuxPlayer
      // platform.
      Assert.True(m_Manager.Connect(m_Server.url, new AuthenticationPayload(EAuthenticationMethod.GameCenter, "player-7"),
          (user, data) => { userId = user; initData = data; }));
      // Waits for the connected callback itself, not for IsOpen.
      Harness.Pump(m_Manager, () => userId != null);
      Assert.Equal("player-7", userId);
      Assert.Equal("3", initData["authMethod"]);
      Assert.Equal("0", initData["platform"]);
      Assert.True(m_Manager.IsOpen);
    }

    [Fact]
    public void SignalsAreAnsweredInSendOrderWithinOnePendingSpan() {
      ConnectOpen();
      m_Manager.responsePendingBeginEvent += () => m_Events.Add("pending begin");
      m_Manager.responsePendingEndEvent += () => m_Events.Add("pending end");
      // Two signals sent together give one pending span: begin before the first answer, end after
      // the last, and the answers come in send order.
      m_Manager.SendSignal("game", "first", "{\"n\":1}", Record);
      m_Manager.SendSignal("game", "second", "[2,3]", Record);
      Harness.Pump(m_Manager, () => m_Events.Contains("pending end"));
      Assert.Equal(new[] { "pending begin", "200 [{\"n\":1}]", "200 [[2,3]]", "pending end" }, m_Events);
    }

    [Fact]
    public void SendSignalWhileClosedOrConnectingAnswers300() {
      // While closed, the signal is still answered through its callback with 300, but only during
      // Update, so pumping is needed.
      m_Manager.SendSignal("game", "first", "1", Record);
      Harness.Pump(m_Manager, () => m_Events.Count > 0);
      Assert.StartsWith("300 ", m_Events[0]);

      // Its 300 stands before the initialization response, which has arrived by the first Update.
      Assert.True(m_Manager.Connect(m_Server.url, new AuthenticationPayload(EAuthenticationMethod.Anonymous, null)));
      m_Manager.SendSignal("game", "second", "2", Record);
      // The second signal was sent while the manager was still connecting, so it gets 300 as well;
      // a count of 2 shows it got no other answer.
      Thread.Sleep(1000);
      Harness.Pump(m_Manager, () => m_Manager.IsOpen && !m_Manager.IsResponsePending);
      Assert.Equal(2, m_Events.Count);
      Assert.StartsWith("300 ", m_Events[1]);
    }

    [Fact]
    public void DisconnectClosesCleanly() {
      ConnectOpen();
      m_Manager.Disconnect();
      Harness.Pump(m_Manager, () => m_Manager.IsClosed);
      Assert.Equal(new[] { "closed True 1000" }, m_Events);
    }

    [Fact]
    public void OnDisableClosesBeforeItReturns() {
      ConnectOpen();
      Harness.Message(m_Manager, "OnDisable");
      Assert.Equal(new[] { "closed True 1000" }, m_Events);
      Assert.True(m_Manager.IsClosed);
    }

    [Theory]
    [InlineData("not a url")]
    [InlineData("http://127.0.0.1/")]
    public void ConnectRefusesWhatIsNotAWebsocketUrl(string url) {
      Assert.False(m_Manager.Connect(url, new AuthenticationPayload(EAuthenticationMethod.Anonymous, null)));
      Assert.Equal(new[] { "error" }, m_Events);
      Assert.True(m_Manager.IsClosed);
    }

    [Fact]
    public void ConnectWithNoServerFailsWith1006() {
      int failCode = 0;
      Assert.True(m_Manager.Connect($"ws://127.0.0.1:{Harness.FreePort()}/", new AuthenticationPayload(EAuthenticationMethod.Anonymous, null),
          null, (code, message) => failCode = code));
      Harness.Pump(m_Manager, () => m_Manager.IsClosed);
      Assert.Equal(1006, failCode);
      Assert.Contains("closed False 1006", m_Events);
    }
  }
}
