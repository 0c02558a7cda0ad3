// Plays Unity's part for the signal client: creates the components and calls their Unity messages
// as the engine does (OnEnable, Start, Update about every 16 ms, OnDisable at the end).
// Usage: mono Example.exe <url> [authMethod] [authData]; each input line "scope name json" sends a signal.
using System;
using System.Collections.Concurrent;
using System.Reflection;
using System.Threading;
using NorriVo.SignalClient;

namespace NorriVo.SignalClient.Example {
  public static class Program {
    public static void Main(string[] args) {
      var manager = new SignalManager();
      var envelopeTest = new SignalEnvelopeTest();
      manager.connectionErrorEvent += message => Console.WriteLine("error: " + message);
      manager.connectionClosedEvent += (clientRequested, code, message) => Console.WriteLine($"closed: clientRequested {clientRequested}, code {code}, {message}");
      manager.responsePendingBeginEvent += () => Console.WriteLine("pending begin");
      manager.responsePendingEndEvent += () => Console.WriteLine("pending end");
      manager.sessionRecoveryBeginEvent += () => Console.WriteLine("recovery begin");
      manager.sessionRecoveryEndEvent += success => Console.WriteLine("recovery end: " + success);

      SendMessage(manager, "OnEnable");
      SendMessage(envelopeTest, "Start");

      var authMethod = args.Length > 1 ? (EAuthenticationMethod)Enum.Parse(typeof(EAuthenticationMethod), args[1]) : EAuthenticationMethod.Anonymous;
      manager.Connect(args[0], new AuthenticationPayload(authMethod, args.Length > 2 ? args[2] : null),
          (userId, initData) => Console.WriteLine($"connected: user {userId}, init data {(initData == null ? "null" : string.Join(", ", initData))}"),
          (code, message) => Console.WriteLine($"connect failed: {code} {message}"));

      var lines = new ConcurrentQueue<string>();
      var inputEnded = new ManualResetEventSlim();
      new Thread(() => {
        string line;
        while((line = Console.ReadLine()) != null) {
          lines.Enqueue(line);
        }
        inputEnded.Set();
      }) { IsBackground = true }.Start();

      // Signals go out once the connect has settled; the input ends once all are answered.
      while(manager.IsConnecting || manager.IsResponsePending || !lines.IsEmpty || !inputEnded.IsSet) {
        while(!manager.IsConnecting && lines.TryDequeue(out string line)) {
          string[] parts = line.Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
          if(parts.Length >= 2) {
            manager.SendSignal(parts[0], parts[1], parts.Length > 2 ? parts[2] : "",
                (code, time, data) => Console.WriteLine($"response: {code} in {time.TotalMilliseconds:0} ms: {data}"));
          }
        }
        SendMessage(manager, "Update");
        Thread.Sleep(16);
      }

      manager.Disconnect();
      while(!manager.IsClosed) {
        SendMessage(manager, "Update");
        Thread.Sleep(16);
      }
      SendMessage(manager, "OnDisable");
    }

    // Unity calls its messages whatever their access; they are private here.
    private static void SendMessage(object component, string message) {
      component.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Invoke(component, null);
    }
  }
}
