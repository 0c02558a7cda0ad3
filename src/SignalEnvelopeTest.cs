/*
 * A Unity component that, on Start, parses a sample header prefixed with a byte order mark and
 * logs its sequence id, its response code and the text from the header's end position onward.
 */
using UnityEngine;

namespace NorriVo.SignalClient {
	public sealed class SignalEnvelopeTest: MonoBehaviour {
    private const string k_ResponseHeaderJson = "\ufeff{\"I\":44,\"C\":200}";
    private const string k_ResponseDataJson = "{\"name\":\"Test Dude\",\"number\":11}";
    private const string k_ResponseJson = k_ResponseHeaderJson + k_ResponseDataJson;

    void Start() {
      SignalResponseHeader header = SignalResponseHeader.Parse(k_ResponseJson);

      string json = k_ResponseJson.Substring(header.endPosition);

      Debug.Log($"ID: {header.sequenceId} RC: {header.responseCode}\nData: {json}");
    }
	}
}
