/*
 * Builds a client's authentication record (detected platform, method and data) and packs it into
 * one Base64 string. Pack serializes the public fields to JSON with Unity's JsonUtility and
 * computes a SHA-256 digest of that JSON. It AES-encrypts the digest followed by the JSON under
 * the class's static key and IV, then Base64-encodes the ciphertext. Any exception along the way
 * yields null.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

namespace NorriVo.SignalClient {

  [Serializable]
  public class AuthenticationPayload {
    // Placeholder: supply the shared 256-bit key.
    private static readonly byte[] k_AuthKey = new byte[32];

    // Placeholder: supply the shared 128-bit IV.
    private static readonly byte[] k_AuthIv = new byte[16];

    public EClientPlatform platform;
    public EAuthenticationMethod authMethod;
    public string authData;

    public AuthenticationPayload(EAuthenticationMethod authMethod, string authData) {
      this.platform = ClientPlatformFromUnity();
      this.authMethod = authMethod;
      this.authData = authData;
    }

    /// <summary>
    /// Maps Unity's runtime platform onto the client enum; any platform not listed, such as a Linux
    /// or WebGL player, falls through to Unknown.
    /// </summary>
    public static EClientPlatform ClientPlatformFromUnity() {
      switch(Application.platform) {
        case RuntimePlatform.IPhonePlayer:
          return EClientPlatform.iOS;
        case RuntimePlatform.Android:
          return EClientPlatform.Android;
        case RuntimePlatform.WindowsPlayer:
          return EClientPlatform.Windows;
        case RuntimePlatform.WindowsEditor:
          return EClientPlatform.WindowsEditor;
        case RuntimePlatform.OSXPlayer:
          return EClientPlatform.MacOS;
        case RuntimePlatform.OSXEditor:
          return EClientPlatform.MacOSEditor;
      }

      return EClientPlatform.Unknown;
    }

    public string Pack() {
      // Serialize the to JSON then turn it into a byte sequence.
      try {
        byte[] jsonBytes = Encoding.UTF8.GetBytes(JsonUtility.ToJson(this));

        // Hash the DTO and combine it with the payload to help prevent
        // tampering.
        byte[] hashBytes;
        // The 32-byte digest is written ahead of the JSON, so the plaintext is digest bytes
        // followed by JSON bytes.
        using(SHA256 sha256 = SHA256.Create()) {
          hashBytes = sha256.ComputeHash(jsonBytes);
        }

        byte[] cipherText;
        // Aes.Create defaults to CBC with PKCS7 padding, so the 32+N byte plaintext is padded up
        // to a 16-byte multiple: 32 + 50 JSON bytes = 82, which becomes 96.
        using(Aes aes = Aes.Create()) { 
          aes.Key = k_AuthKey;
          aes.IV = k_AuthIv;
          ICryptoTransform encryptor = aes.CreateEncryptor();

          using (var ms = new MemoryStream()) {
            using (var cs = new CryptoStream(ms, encryptor, CryptoStreamMode.Write)) {
              cs.Write(hashBytes, 0, hashBytes.Length);
              cs.Write(jsonBytes, 0, jsonBytes.Length);
            }
            // The buffer is read only after the CryptoStream is disposed, which flushes the final
            // padded block into it; ToArray still works on a closed MemoryStream.
            cipherText = ms.ToArray();
          }
          return Convert.ToBase64String(cipherText);
        }
      } catch(Exception) {
        // Callers get null on any failure, whether in serialization, hashing or key setup, rather
        // than an exception.
        return null;
      }
    }
  }
}
