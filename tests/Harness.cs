using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using NorriVo.SignalClient;
using Xunit;

// The manager, the engine stand-in's static platform and the console are shared: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NorriVo.SignalClient.Tests {
  // Plays the engine's part, as the example does.
  internal static class Harness {
    public static void Message(object component, string message) {
      component.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Invoke(component, null);
    }

    public static SignalManager NewManager() {
      var manager = new SignalManager();
      Message(manager, "OnEnable");
      return manager;
    }

    // Calls Update about every 16 ms until the condition holds; fails after the timeout.
    public static void Pump(SignalManager manager, Func<bool> until, int timeoutMs = 10000) {
      var watch = Stopwatch.StartNew();
      while(!until()) {
        Assert.True(watch.ElapsedMilliseconds < timeoutMs, "timed out pumping Update");
        Message(manager, "Update");
        Thread.Sleep(16);
      }
    }

    public static int FreePort() {
      var listener = new TcpListener(IPAddress.Loopback, 0);
      listener.Start();
      int port = ((IPEndPoint)listener.LocalEndpoint).Port;
      listener.Stop();
      return port;
    }
  }

  // The server stand-in as a child process: mono SignalServer.exe <port>.
  internal sealed class SignalServerProcess : IDisposable {
    private Process m_Process;

    public SignalServerProcess(int port) {
      this.port = port;
      string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SignalServer.exe");
      m_Process = Process.Start(new ProcessStartInfo("mono", $"\"{exe}\" {port}") {
        UseShellExecute = false,
        RedirectStandardOutput = true,
      });
      var listening = m_Process.StandardOutput.ReadLineAsync();
      Assert.True(listening.Wait(15000) && listening.Result != null && listening.Result.Contains("listening"), "server stand-in did not start");
    }

    public readonly int port;

    public string url => $"ws://127.0.0.1:{port}/";

    // Kills the process; a second call does nothing.
    public void Dispose() {
      if(m_Process == null) {
        return;
      }
      if(!m_Process.HasExited) {
        m_Process.Kill();
        m_Process.WaitForExit();
      }
      m_Process.Dispose();
      m_Process = null;
    }
  }
}
