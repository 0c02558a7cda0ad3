// Stand-in for the game's signal server (not rebuilt): it speaks the client's wire protocol on
// 127.0.0.1 so that the client can be run and tested. It unpacks the authentication payload from
// the handshake, opens a new session or goes on with a restored one, and answers every signal
// with code 200 and the signal's own data.
using System;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace NorriVo.SignalServer {
  public static class Program {
    public static void Main(string[] args) {
      int port = int.Parse(args[0]);
      var server = new WebSocketServer(IPAddress.Loopback, port);
      server.AddWebSocketService<SignalSession>("/");
      server.Start();
      Console.WriteLine("Signal server stand-in listening on ws://127.0.0.1:" + port + "/");
      // Runs until the process is stopped.
      Thread.Sleep(Timeout.Infinite);
    }
  }

  public class SignalSession : WebSocketBehavior {
    // The same placeholder key and IV as the client's AuthenticationPayload.
    private static readonly byte[] k_AuthKey = new byte[32];
    private static readonly byte[] k_AuthIv = new byte[16];

    private const int k_SessionRestore = 1;
    private const int k_GameCenter = 3;

    protected override void OnOpen() {
      JObject payload;
      try {
        payload = Unpack(Context.Headers["Authorization"]);
      } catch(Exception ex) {
        Console.WriteLine("Refused a connection: " + ex.Message);
        Context.WebSocket.Close(CloseStatusCode.PolicyViolation, "Invalid authentication payload.");
        return;
      }

      int authMethod = (int)payload["authMethod"];
      Console.WriteLine("Connection opened, authMethod " + authMethod);
      if(authMethod == k_SessionRestore) {
        // The session named by authData goes on: no initialization message.
        return;
      }

      var envelope = new JObject {
        ["UserId"] = authMethod == k_GameCenter ? (string)payload["authData"] : Guid.NewGuid().ToString("N"),
        ["SessionId"] = Guid.NewGuid().ToString("N"),
        ["InitData"] = new JObject { ["platform"] = payload["platform"], ["authMethod"] = payload["authMethod"] },
      };
      Send("{\"I\":0,\"C\":0}" + envelope.ToString(Formatting.None));
    }

    protected override void OnMessage(MessageEventArgs e) {
      // {"G":<scope>,"C":<name>,"I":<sequence id>} followed by [<data>]
      int headerEnd = HeaderEnd(e.Data);
      int sequenceId = (int)JObject.Parse(e.Data.Substring(0, headerEnd))["I"];
      Send("{\"I\":" + sequenceId + ",\"C\":200}" + e.Data.Substring(headerEnd));
    }

    // Authorization: Basic base64("<packed payload>:"), the packed payload being
    // Base64(AES-256-CBC(SHA-256(json) followed by json)).
    private static JObject Unpack(string authorization) {
      string credentials = Encoding.UTF8.GetString(Convert.FromBase64String(authorization.Substring("Basic ".Length)));
      byte[] cipherText = Convert.FromBase64String(credentials.Substring(0, credentials.IndexOf(':')));
      byte[] plainText;
      using(Aes aes = Aes.Create()) {
        plainText = aes.CreateDecryptor(k_AuthKey, k_AuthIv).TransformFinalBlock(cipherText, 0, cipherText.Length);
      }
      byte[] json = plainText.Skip(32).ToArray();
      using(SHA256 sha256 = SHA256.Create()) {
        if(!sha256.ComputeHash(json).SequenceEqual(plainText.Take(32))) {
          throw new CryptographicException("payload hash mismatch");
        }
      }
      return JObject.Parse(Encoding.UTF8.GetString(json));
    }

    // The position just past the first JSON object of the message.
    private static int HeaderEnd(string message) {
      int depth = 0;
      bool inString = false;
      for(int i = 0; i < message.Length; i++) {
        char c = message[i];
        if(inString) {
          if(c == '\\') {
            i++;
          } else if(c == '"') {
            inString = false;
          }
        } else if(c == '"') {
          inString = true;
        } else if(c == '{') {
          depth++;
        } else if(c == '}' && --depth == 0) {
          return i + 1;
        }
      }
      throw new FormatException("signal header is not a complete JSON object");
    }
  }
}
