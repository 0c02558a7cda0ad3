/*
 * Reads an initialization message, a JSON object with UserId, SessionId and an optional InitData
 * object, into readonly fields. Parse walks the top-level object with JsonMicroParser and stores
 * the strings for the known keys. It keeps each InitData member's raw JSON text, unparsed, in a
 * dictionary, and any other key throws. After the loop it rejects messages whose UserId or
 * SessionId is missing or empty.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

#nullable enable

namespace NorriVo.SignalClient {
  internal class SignalInitializationEnvelope {
    private SignalInitializationEnvelope(
        string userId,
        string sessionId,
        Dictionary<string, string> initData) {
      this.userId = userId;
      this.sessionId = sessionId;
      this.initData = initData;
    }
    
    public readonly string userId;
    public readonly string sessionId;
    public readonly Dictionary<string, string> initData;

    public static SignalInitializationEnvelope Parse(string input) {
      string userId = null;
      string sessionId = null;
      Dictionary<string, string> initData = null;

      var parser = new JsonMicroParser(input);
      parser.ExpectObjectStart();

      while(parser.HasNextObjectValue()) {
        string key = parser.ExpectKey();
        switch(key) {
          case "UserId":
            userId = parser.ExpectString();
            break;
          case "SessionId":
            sessionId = parser.ExpectString();
            break;
          case "InitData":
            // A null InitData leaves initData null, and continue moves straight on to the next
            // member.
            if(parser.ExpectObjectStart() == EJsonRef.Null) {
              continue;
            }
            
            initData = new Dictionary<string, string>();

            while(parser.HasNextObjectValue()) {
              var opaqueKey = parser.ExpectKey();
              var opaqueValue = parser.ExtractJson();
              // Add throws ArgumentException on a duplicate key inside InitData, while a repeated
              // top-level key simply overwrites the earlier value.
              initData.Add(opaqueKey, opaqueValue);
            }
            break;
          default:
            throw new Exception("unexpected key " + key);
        }
      }

      // The checks run after the loop, so the order of the keys in the message does not matter.
      if(string.IsNullOrEmpty(userId)) {
        throw new Exception("Initialization envelope lacked required UserId field.");
      }
      if(string.IsNullOrEmpty(sessionId)) {
        throw new Exception("Initialization envelope lacked required SessionId field.");
      }

      return new SignalInitializationEnvelope(userId, sessionId, initData);
    }
  }
}
