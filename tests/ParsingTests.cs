/*
 * Tests the client's packing and parsing directly, with no server: the authentication payload is
 * decrypted with the client's own key and IV, read by reflection. Other checks cover response
 * headers, initialization envelopes and the log output of the envelope test component.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;
using Xunit;

namespace NorriVo.SignalClient.Tests {
  public class ParsingTests {
    /// <summary>
    /// Reads a private static byte array of AuthenticationPayload by field name; if no field has
    /// that name, GetField returns null and the test fails with a NullReferenceException.
    /// </summary>
    private static byte[] PayloadSecret(string name) {
      return (byte[])typeof(AuthenticationPayload).GetField(name, BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
    }

    [Fact]
    public void PackIsAesOverHashAndJsonWithThePlatformMapped() {
      try {
        // Android maps to its own client platform and LinuxPlayer to Unknown, so both a mapped
        // platform and an unmapped one are checked.
        foreach(var (unityPlatform, clientPlatform) in new[] { (RuntimePlatform.Android, EClientPlatform.Android), (RuntimePlatform.LinuxPlayer, EClientPlatform.Unknown) }) {
          // Application.platform is static and shared by every test, so the finally block at 435
          // puts back the default LinuxPlayer.
          Application.platform = unityPlatform;
          byte[] cipherText = Convert.FromBase64String(new AuthenticationPayload(EAuthenticationMethod.GameCenter, "player-7").Pack());
          byte[] plainText;
          using(Aes aes = Aes.Create()) {
            plainText = aes.CreateDecryptor(PayloadSecret("k_AuthKey"), PayloadSecret("k_AuthIv")).TransformFinalBlock(cipherText, 0, cipherText.Length);
          }
          // The first 32 bytes are the SHA-256 digest of the JSON that follows them.
          byte[] json = plainText.Skip(32).ToArray();
          Assert.Equal(SHA256.Create().ComputeHash(json), plainText.Take(32).ToArray());
          // The fields are in the order platform, authMethod, authData, with enums written as
          // numbers; GameCenter is written as 3.
          Assert.Equal($"{{\"platform\":{(int)clientPlatform},\"authMethod\":3,\"authData\":\"player-7\"}}", Encoding.UTF8.GetString(json));
        }
      } finally {
        Application.platform = RuntimePlatform.LinuxPlayer;
      }
    }

    [Fact]
    public void ResponseHeaderSkipsTheBomEndsAtTheDataAndNeedsTheCode() {
      // The response starts with a byte order mark, and endPosition must land on the opening
      // bracket of the data.
      const string response = "\ufeff{\"I\":7,\"C\":404}[{\"a\":1}]";
      SignalResponseHeader header = SignalResponseHeader.Parse(response);
      Assert.Equal(7, header.sequenceId);
      Assert.Equal(404, header.responseCode);
      Assert.Equal("[{\"a\":1}]", response.Substring(header.endPosition));

      // xUnit's Assert.Throws needs the exact type, so a missing code must throw Exception itself
      // and not a subclass.
      Assert.Throws<Exception>(() => SignalResponseHeader.Parse("{\"I\":7}[1]"));
    }

    [Fact]
    public void InitializationEnvelopeKeepsRawJsonAndNeedsBothIds() {
      // Each InitData value stays as raw JSON text: strings keep their quotes, objects and arrays
      // stay unparsed, and 1.5e+3 is not normalized.
      var envelope = SignalInitializationEnvelope.Parse(
          "{\"UserId\":\"u1\",\"SessionId\":\"s1\",\"InitData\":{\"name\":\"Bo\",\"level\":3,\"bag\":{\"a\":[1,2]},\"list\":[\"x\"],\"ok\":true,\"big\":1.5e+3}}");
      Assert.Equal("u1", envelope.userId);
      Assert.Equal("s1", envelope.sessionId);
      Assert.Equal("\"Bo\"", envelope.initData["name"]);
      Assert.Equal("3", envelope.initData["level"]);
      Assert.Equal("{\"a\":[1,2]}", envelope.initData["bag"]);
      Assert.Equal("[\"x\"]", envelope.initData["list"]);
      Assert.Equal("true", envelope.initData["ok"]);
      Assert.Equal("1.5e+3", envelope.initData["big"]);

      // InitData that is null gives a null dictionary, not an empty one.
      Assert.Null(SignalInitializationEnvelope.Parse("{\"UserId\":\"u1\",\"SessionId\":\"s1\",\"InitData\":null}").initData);
      // A missing UserId or a missing SessionId each throws exactly Exception.
      Assert.Throws<Exception>(() => SignalInitializationEnvelope.Parse("{\"SessionId\":\"s1\",\"InitData\":null}"));
      Assert.Throws<Exception>(() => SignalInitializationEnvelope.Parse("{\"UserId\":\"u1\",\"InitData\":null}"));
    }

    [Fact]
    public void EnvelopeTestComponentLogsItsSample() {
      var output = new StringWriter();
      TextWriter console = Console.Out;
      // Debug.Log writes to the console, so output is redirected to capture it and put back in the
      // finally block.
      Console.SetOut(output);
      try {
        Harness.Message(new SignalEnvelopeTest(), "Start");
      } finally {
        Console.SetOut(console);
      }
      // The header line and the data are separated by a newline.
      Assert.Contains("ID: 44 RC: 200\nData: {\"name\":\"Test Dude\",\"number\":11}", output.ToString());
    }
  }
}
