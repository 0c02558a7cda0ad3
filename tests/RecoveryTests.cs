/*
 * Each test starts with a connection to the server process that was open, then lost: the
 * constructor kills the server, pumps until recovery begins and sends a signal that has to wait.
 * One test restarts the server so the session is restored; the other disconnects during the retry
 * delay.
 */
using System;
using System.Collections.Generic;
using Xunit;

namespace NorriVo.SignalClient.Tests {
  // The server stand-in process is killed under an open connection.
  public class RecoveryTests : IDisposable {
    /// <summary>
    /// Not readonly, because the restore test replaces it with a new process on the same port.
    /// </summary>
    private SignalServerProcess m_Server = new SignalServerProcess(Harness.FreePort());
    private readonly SignalManager m_Manager = Harness.NewManager();
    private readonly List<string> m_Events = new List<string>();

    public RecoveryTests() {
      m_Manager.sessionRecoveryBeginEvent += () => m_Events.Add("begin");
      m_Manager.sessionRecoveryEndEvent += success => m_Events.Add($"end {success}");
      m_Manager.connectionClosedEvent += (clientRequested, code, message) => m_Events.Add($"closed {clientRequested} {code}");
      Assert.True(m_Manager.Connect(m_Server.url, new AuthenticationPayload(EAuthenticationMethod.Anonymous, null)));
      Harness.Pump(m_Manager, () => m_Manager.IsOpen);
      // Kills the process; the later call in Dispose on this same object does nothing.
      m_Server.Dispose();
      Harness.Pump(m_Manager, () => m_Events.Contains("begin"));
      // The server echoes the data after the header, and the client reports it wrapped in
      // brackets, so "1" comes back as "[1]".
      m_Manager.SendSignal("game", "lost", "1", (code, time, data) => m_Events.Add($"{code} {data}"));
    }

    public void Dispose() {
      Harness.Message(m_Manager, "OnDisable");
      m_Server.Dispose();
    }

    [Fact]
    public void RestartedServerRestoresTheSessionAndAnswersWhatWaited() {
      // Using the same port keeps the URL the manager is retrying valid.
      m_Server = new SignalServerProcess(m_Server.port);
      Harness.Pump(m_Manager, () => m_Events.Contains("end True") && m_Events.Contains("200 [1]"), 20000);
      Assert.Equal("begin", m_Events[0]);
      // Exactly begin, end True and the answer: no close event is raised.
      Assert.Equal(3, m_Events.Count);
      Assert.True(m_Manager.IsOpen);
    }

    [Fact]
    public void DisconnectDuringTheRetryDelayFailsWhatWaited() {
      m_Manager.Disconnect();
      Harness.Pump(m_Manager, () => m_Manager.IsClosed);
      // The waiting signal is answered with 301 before recovery ends unsuccessfully, and the close
      // then reports that the client asked for it, with code 1000.
      Assert.Equal(new[] { "begin", "301 Error sending; session recovery failed.", "end False", "closed True 1000" }, m_Events);
    }
  }
}
