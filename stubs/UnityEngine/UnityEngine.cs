// Stand-in for the Unity engine (not rebuilt): only the members that src/ calls, so that the scripts
// build and run outside Unity. The engine's own messages (OnEnable, Start, Update, OnDisable) are
// called by whatever plays the engine's part: the example and the tests.
using System;
using Newtonsoft.Json;

namespace UnityEngine {
  public class Object {
  }

  public class MonoBehaviour : Object {
  }

  public static class Debug {
    public static void Log(object message) {
      Console.WriteLine(message);
    }

    public static void Log(object message, Object context) {
      Log(message);
    }

    public static void LogWarning(object message) {
      Console.WriteLine("Warning: " + message);
    }

    public static void LogWarning(object message, Object context) {
      LogWarning(message);
    }

    public static void LogException(Exception exception) {
      Console.WriteLine("Exception: " + exception);
    }

    public static void LogException(Exception exception, Object context) {
      LogException(exception);
    }
  }

  public enum RuntimePlatform {
    OSXEditor,
    OSXPlayer,
    WindowsPlayer,
    WindowsEditor,
    IPhonePlayer,
    Android,
    LinuxPlayer,
  }

  public static class Application {
    // This machine's player platform until a caller sets another.
    public static RuntimePlatform platform { get; set; } = RuntimePlatform.LinuxPlayer;
  }

  public static class JsonUtility {
    // Public fields only, enums as numbers, as the engine's serializer writes them.
    public static string ToJson(object obj) {
      return JsonConvert.SerializeObject(obj);
    }
  }
}
