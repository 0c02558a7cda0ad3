using System;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;
using WebSocketSharp;

namespace NorriVo.SignalClient
{
    public delegate void ConnectionClosedDelegate(bool clientRequested, int code, string message);

    /// <summary>
    /// A singleton that implements the client side of the signal service
    /// and provides an API for use within the Unity client application.
    /// </summary>
    /// <remarks>
    /// ELEMENTS YOU ADD TO THE UNITY SCENE WILL GENERALLY ONLY COMMUNICATE WITH THIS CLASS.
    /// ONLY CHANGE THIS CLASS IF YOU ARE MODIFYING THE CLIENT-SERVER PROTOCOL.
    /// THIS CLASS IS A "NETWORK AGENT" THAT SUPPORTS A VARIETY OF FEATURES TO
    /// PROVIDE A RELIABLE NETWORK CONNECTION FROM OUTSIDE THE CORPORATE DMZ:
    /// - SSL/TLS SECURITY (VIA WEBSOCKET SECURE)
    /// - THUMBPRINT-BASED CERTIFICATE VALIDATION
    /// - CORPORATE HTTP PROXY SUPPORT
    /// - CONNECTION FAILURE AND SESSION LOSS RECOVERY SUPPORT
    /// YOU ARE WELCOME TO CHANGE APPLICATION LIBRARIES THAT SUPPORT THESE FEATURES, BUT
    /// PLEASE BE CAREFUL, ESPECIALLY WITH ASPECTS/SCOPES RELATED TO NETWORKING SECURITY.
    /// </remarks>
    public class SignalManager : MonoBehaviour
    {
        public event ConnectionErrorDelegate connectionErrorEvent;
        public event SessionRecoveryBeginDelegate sessionRecoveryBeginEvent;
        public event SessionRecoveryEndDelegate sessionRecoveryEndEvent;
        public event ConnectionClosedDelegate connectionClosedEvent;
        public event ResponsePendingStartDelegate responsePendingBeginEvent;
        public event ResponsePendingEndDelegate responsePendingEndEvent;

        public const int k_NoConnectionErrorCode = 300;
        public const int k_SessionRecoveryFailErrorCode = 301;

        public bool IsOpen { get { return (m_State == SignalState.Open); } }


        /// <summary>
        /// Query if the connection is in a completely closed state where
        /// the socket is not ready to connect or connecting, and no further
        /// responses should be processed.
        /// </summary>
        public bool IsClosed { get { return (m_State == SignalState.Closed); } }


        /// <summary>
        /// Query if the signal manager is in the process of connecting its underlying websocket,
        /// but has not finalized a response from the service.
        /// </summary>
        public bool IsConnecting { get { return (m_State == SignalState.Connecting) || (m_State == SignalState.WaitingForInitialization); } }


        /// <summary>
        /// Queries if the signal manager is currently awaiting responses from
        /// the network service. This is useful for determining if network activity
        /// in the application needs to happen. Note that this accounts for requests
        /// from the moment they are sent until responses are dispatched
        /// successfully, even if they are errors. A response of some kind should be
        /// sent for all sent signals even if the errorsor status is not what you
        /// want.
        /// </summary>
        public bool IsResponsePending { get { return m_PendingResponseCount > 0; } }

        private bool m_DisconnectRequested = false;
        private object m_CloseLock = new object();
        private int m_CloseCode = -1;
        private string m_CloseMessage = null;
        private int m_PendingResponseCount = 0;
        private string m_SessionId = null;
        
        /// <summary>
        /// Constructor for the signal manager, initializing its threading guard objects
        /// as well as its outgoing and incoming request/response queues.
        /// </summary>
        public SignalManager ()
        {
            this.m_RequestQueue = new Queue<SignalRequest> ();
            this.m_PendingResponseQueue = new Queue<SignalRequest> ();
            this.m_ResponseListFrontBuffer = new List<SignalResponse> ();
            this.m_ResponseListBackBuffer = new List<SignalResponse> ();
            this.m_ErrorMessages = new Queue<string> ();
            this.m_LockingObject = new object ();
            this.m_State = SignalState.Closed;
            this.m_RecoveryState = RecoveryState.Off;
        }

        /// <summary>
        /// Attempts to initialize the websocket and connect it to the server.
        /// </summary>
        /// <param name="url">The websocket URL to connect to.</param>
        /// <param name="successCallback">Optional delegate that can be set if
        /// the application wants to receive the final initialization success response
        /// message from the service, in additon to the connection success event.
        /// This is preferred if only one requester to the manager will ever
        /// exist, as it can transfer lifetime responsibilities in the app.
        /// </param>
        /// <param name="failCallback">Optional delegate that can be set if
        /// the application wants to receive the final initialization failure response
        /// message from the service, in additon to the connection fail event.
        /// This is preferred if only one requester to the manager will ever
        /// exist, as it can transfer lifetime responsibilities in the app.
        /// </param>
        /// <returns>True if the websocket was successfully initialized, false
        /// if there was a problem trying to set it up.</returns>
        public bool Connect(string url, AuthenticationPayload authPayload, ConnectionSuccessDelegate successCallback = null, ConnectionFailDelegate failCallback = null)
        {
            lock (m_LockingObject)
            {
                // Connect only works from Closed; in any other state it returns false and the
                // callbacks of the connection under way stay.
                if (m_State == SignalState.Closed)
                {
                    // test URL for good formatting, because WebSocketSharp doesn't seem to check it at all
                    var validatedUrl = default(Uri);
                    try
                    {
                        validatedUrl = new Uri (url);
                    }
                    catch (Exception)
                    {
                        if (this.connectionErrorEvent != null)
                        {
                            try {
                                this.connectionErrorEvent("invalid URL " + url);
                            } catch (Exception ex) {
                                Debug.LogException (ex, this);
                            }
                        }
                        return false;
                    }
                    // Only ws and wss are accepted; other schemes fail here and raise the error
                    // event.
                    if (!(validatedUrl.Scheme.Equals ("ws") || validatedUrl.Scheme.Equals ("wss")))
                    {
                        if (this.connectionErrorEvent != null)
                        {
                            try {
                                this.connectionErrorEvent (string.Format ("invalid websocket url sceheme '{0}'", validatedUrl.Scheme));
                            } catch (Exception ex) {
                                Debug.LogException (ex, this);
                            }
                        }
                        return false;
                    }

                    try {
                        this.m_Socket = new WebSocket (validatedUrl.AbsoluteUri);
                        this.m_Socket.Log.Level = LogLevel.Error;
                        this.m_Socket.Log.Output = LogOutput;
                    }
                    catch (Exception)
                    {
                        return false;
                    }

                    // The packed payload is sent as the user name of preemptive basic credentials,
                    // so it travels in the opening handshake.
                    this.m_Socket.SetCredentials (authPayload.Pack(), null, true);
                        
                    // if not localhost, use the corporate proxy if needed
                    if (validatedUrl.Scheme.Equals ("ws"))
                    {
                        // The proxy is used only for plain ws to non-loopback hosts outside the
                        // corp domain, and only on desktop players and editors.
                        if (!validatedUrl.IsLoopback && !validatedUrl.Host.EndsWith ("corp.example"))
                        {
                            if (   Application.platform == RuntimePlatform.WindowsPlayer
                                || Application.platform == RuntimePlatform.WindowsEditor
                                || Application.platform == RuntimePlatform.OSXPlayer
                                || Application.platform == RuntimePlatform.OSXEditor)
                            {
                                this.m_Socket.SetProxy ("http://webproxy.corp.example:3128", "", "");
                            }
                        }
                    }

                    // Trust rests only on the thumbprint check below, so chain revocation is not
                    // consulted and only TLS 1.2 is offered. A plain ws socket has no SSL
                    // configuration (reading it throws), so this is set for wss only.
                    if (validatedUrl.Scheme.Equals ("wss"))
                    {
                        this.m_Socket.SslConfiguration.CheckCertificateRevocation = false;
                        this.m_Socket.SslConfiguration.EnabledSslProtocols = System.Security.Authentication.SslProtocols.Tls12;
                        this.m_Socket.SslConfiguration.ServerCertificateValidationCallback = SocketCertificateValidation;
                    }
                    
                    // begin callback subscription
                    this.m_Socket.OnOpen += SocketOpen;
                    this.m_Socket.OnClose += SocketClose;
                    this.m_Socket.OnError += SocketError;
                    this.m_Socket.OnMessage += SocketMessage;

                    this.m_ConnectionSuccessCallback = successCallback;
                    this.m_ConnectionFailCallback = failCallback;
                    m_State = SignalState.Connecting;
                    
                    // restart sequence ordering for outgoing and incoming signal requests
                    this.m_NextOutgoingSequenceId = 0;
                    this.m_NextIncomingSequenceId = 0;

                    // connect socket asynchronously
                    this.m_Socket.ConnectAsync ();
                    return true;
                }
            }
            return false;
        }

        private void LogOutput (LogData ld, string message)
        {
            this.LogError ("{0} | {1}", Enum.GetName(typeof(LogLevel), ld.Level), ld.Message);
        }

        /// <summary>
        /// Requests the client to do a clean disconnect from the server. Elements
        /// of this signal manager take a while to transfer to the non-initialized,
        /// nonconnected state, so watch the client's IsClosed query read true before
        /// assuming the disconnection has completed.
        /// </summary>
        public void Disconnect()
        {
            lock (m_LockingObject)
            {
                if (this.m_State != SignalState.Closed && this.m_State != SignalState.Closing)
                {
                    this.m_DisconnectRequested = true;
                    if (this.m_State == SignalState.Recovery)
                    {
                        this.m_State = SignalState.Closing;
                        if (this.m_RecoveryState == RecoveryState.Delaying || this.m_RecoveryState == RecoveryState.Started)
                        {
                            // While waiting for the retry timer there is no live socket to close,
                            // so the run is marked InProgress with attempts exhausted and every
                            // queued request fails at once; DispatchRecoveryCallbacks then sees a
                            // non-Recovery state and ends the run as failed.
                            this.m_RecoveryState = RecoveryState.InProgress;
                            // Setting the count to the maximum stops QueryStartRecovery from
                            // starting another attempt if a late close event arrives.
                            this.m_RecoveryAttempCount = k_MaxRecoveryAttemptCount;
                            // The normal websocket close status makes DispatchCloseEvents report
                            // this as an ordinary client disconnect.
                            this.LogClose((ushort)CloseStatusCode.Normal, k_DisconnectRequestedMessage);
                            this.GenerateSRFailCallbacks();
                        } else
                        {
                            this.m_Socket.CloseAsync(CloseStatusCode.Normal, k_DisconnectRequestedMessage);
                        }

                    } else
                    {
                        this.m_State = SignalState.Closing;
                        this.m_Socket.CloseAsync(CloseStatusCode.Normal, k_DisconnectRequestedMessage);
                    }
                }
            }
        }


        /// <summary>
        /// Queue a signal to be sent to the server with the specified scope and signal.
        /// </summary>
        /// <remarks>The signal and scope are restricted in valid character sets by
        /// the JSON format for their names in the server's OpenAPI spec.</remarks>
        /// <param name="signalScope">The wire "Signal Scope" of this request.</param>
        /// <param name="signalName">The wire "Signal Name" of this request.</param>
        /// <param name="data">The payload string to send with the signal, which must be
        /// JSON, but may be a JSON array.</param>
        /// <param name="callback">A delegate to invoke with the response to this signal
        /// once the service has sent a response. If no callback is sent, the service
        /// will not be able to respond to this signal.</param>
        public void SendSignal(string signalScope, string signalName, string data, SignalDelegate callback)
        {
            lock (m_LockingObject)
            {
                if (this.m_State == SignalState.Open || this.m_State == SignalState.Recovery)
                {
                    // The sequence ID is assigned at enqueue time under the lock, so IDs match the
                    // order callers entered SendSignal, even across threads.
                    this.m_RequestQueue.Enqueue(new SignalRequest(this.m_NextOutgoingSequenceId++, signalScope, signalName, data, callback));
                    // During Recovery requests are only queued; SocketOpen sends them after
                    // RestartRequestQueue once the session is back.
                    if (this.m_State == SignalState.Open)
                    {
                        this.ProcessRequestQueue();
                    }
                } else
                {
                    // With no usable connection the request gets an immediate client-side 300
                    // response on the next Update, so every call still produces exactly one
                    // callback and the pending count stays balanced.
                    this.m_ResponseListBackBuffer.Add(new SignalResponse(k_NoConnectionErrorCode, "Signal send attempt when connection invalid.", callback));
                }
            }
            // The counter is raised outside the lock for every call, including refused ones,
            // because DispatchResponseEvents lowers it once for every answered call, client-side
            // errors included.
            int pendingCount = Interlocked.Increment(ref this.m_PendingResponseCount);
            // Only the transition from 0 to 1 raises the begin event, pairing with the end event
            // raised when the count returns to 0.
            if (pendingCount == 1)
            {
                if (this.responsePendingBeginEvent != null)
                {
                    try
                    {
                        this.responsePendingBeginEvent();
                    }
                    catch (Exception ex)
                    {
                        Debug.LogException(ex, this);
                    }
                }
            }
        }

        /// <summary>
        /// Resets the manager to its closed, not-initialized state when it is enabled.
        /// </summary>
        void OnEnable ()
        {
            // atypical good time to enforce invariants
            this.m_SendInProgress = false;
            this.m_State = SignalState.Closed;
        }

        void OnDisable ()
        {
            // in a leaving-playmode scenario, we may still need to tell the server we are gone
            this.m_DisconnectRequested = true;
            this.CleanClose(CloseStatusCode.Normal, "Closing due to client application exit.");
        }

        /// <summary>
        /// The main loop, called by Unity every frame.
        /// Handles the initialization response and dispatches already-received signal responses
        /// and pending events.
        /// </summary>
        void Update ()
        {
            lock (m_LockingObject)
            {
                // just open
                if (this.m_State == SignalState.WaitingForInitialization)
                {
                    // Client-side 300 responses to signals sent while connecting can stand before the
                    // initialization response, so the first framework response (code under 200) is
                    // taken for it.
                    var initIndex = this.m_ResponseListBackBuffer.FindIndex(response => response.responseCode < 200);
                    if (initIndex >= 0)
                    {
                        // check for first signal response and fire open or fail events
                        SignalResponse initSignalResponse = this.m_ResponseListBackBuffer[initIndex];
                        this.m_ResponseListBackBuffer.RemoveAt(initIndex);
                        if (initSignalResponse.responseCode == 0)
                        {
                            var connectionSuccessCallback = this.m_ConnectionSuccessCallback;
                            // The state becomes Open before the envelope is parsed, and the
                            // callbacks are cleared so neither can fire twice; the fail callback
                            // only once the envelope is parsed, so that a parse failure, which
                            // closes with InvalidData, reaches it on the close path.
                            this.m_State = SignalState.Open;
                            this.m_ConnectionSuccessCallback = null;
                            try
                            {
                                var initEnvelope = SignalInitializationEnvelope.Parse(initSignalResponse.data);
                                this.m_ConnectionFailCallback = null;
                                this.m_SessionId = initEnvelope.sessionId;
                                if (connectionSuccessCallback != null)
                                {
                                    try
                                    {
                                        connectionSuccessCallback(initEnvelope.userId, initEnvelope.initData);
                                    }
                                    catch (Exception ex)
                                    {
                                        Debug.LogException(ex, this);
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                Debug.LogException(ex, this);
                                // The socket may already be closing or closed on its own, in which
                                // case nothing is sent and the close event runs as usual.
                                if (this.m_Socket != null && (this.m_Socket.ReadyState == WebSocketState.Connecting || this.m_Socket.ReadyState == WebSocketState.Open)) {
                                        this.m_State = SignalState.Closing;
                                        this.m_Socket.CloseAsync(CloseStatusCode.InvalidData, "Invalid initialization data passed at connection start.");
                                }
                            }
                        }
                        else
                        {
                            this.LogError ("Initialization was not first message recieved from server.");
                        }
                    }
                }
            }
            // Dispatch runs outside the lock so user callbacks never run while holding it.
            this.DispatchAllEvents ();
        }


        private void SocketOpen(object sender, EventArgs e)
        {
            lock (m_LockingObject)
            {
                // retry flag restarter
                this.m_RecoveryAttempCount = 0;
                if (this.m_State == SignalState.Recovery)
                {
                    // The queue must be rebuilt before the state flips to Open and sending
                    // resumes, otherwise new requests could go out ahead of unanswered older ones
                    // and break the sequence order.
                    this.RestartRequestQueue();
                    this.m_State = SignalState.Open;
                    this.ProcessRequestQueue();
                } else
                {
                    // The first open is not usable yet; the service's initialization response,
                    // read in Update, decides whether the connection becomes Open.
                    this.m_State = SignalState.WaitingForInitialization;
                }
            }
        }

        private void SocketClose(object sender, CloseEventArgs e)
        {
            lock(m_LockingObject)
            {
                // A close while still Connecting means the first connection never opened; it is
                // not recovered and no pending-request failures are generated.
                if (m_State == SignalState.Connecting)
                {
                    this.LogClose(e.Code, "Failed to connect to server.");
                }
                else if (!this.QueryStartRecovery(e)) {
                    this.LogClose(e.Code, e.Reason);
                    // Recovery was not possible, so every request still waiting is answered with
                    // 301 so callers are never left without a callback.
                    this.GenerateSRFailCallbacks();
                }
            }
        }

        private void SocketError(object sender, ErrorEventArgs e)
        {
            if (e.Exception == null)
            {
                LogError("Connection error: {0}", e.Message);
            }
            else
            {
                LogError("Connection error: {0}\nException: {1}", e.Message, (e.Exception).ToString());
            }
        }

        private void SocketMessage(object sender, MessageEventArgs e) {
            var tickCounterAtReceive = System.DateTime.UtcNow.Ticks;
            
            if (e.IsText) {
                try {
                    // Parse throws on malformed or incomplete headers; the catch below only closes
                    // the socket while still connecting or waiting for initialization, and drops
                    // the message otherwise.
                    var responseHeader = SignalResponseHeader.Parse (e.Data);
                    lock (m_LockingObject)
                    {
                        // Codes under 200 are reserved for the framework; only 0, the session
                        // initialization, is accepted, and any other value closes the socket with
                        // ProtocolError, which also blocks recovery.
                        if (responseHeader.responseCode < 200) {
                            // framework response - the first signal response carries the session initialization
                            if (responseHeader.responseCode == 0)
                            {
                                // The initialization response has no callback; Update removes it
                                // from the back buffer before responses are dispatched.
                                this.m_ResponseListBackBuffer.Add (new SignalResponse (responseHeader.responseCode, e.Data.Substring (responseHeader.endPosition)));
                            } else {
                                // out of range on the server control codes
                                // shut down the connection - if it comes up again, we will have lost our state
                                this.m_Socket.CloseAsync (CloseStatusCode.ProtocolError, "Unknown response code sent from server.");
                            }
                        }
                        else {
                            // standard pattern for checking sequential ID
                            if (this.m_NextIncomingSequenceId == responseHeader.sequenceId) {
                                // Responses are matched to requests only by arrival order: the
                                // head of the pending queue is the request this sequence ID
                                // answers, which holds because requests are sent one at a time and
                                // enqueued here in send order. The response can arrive before
                                // ProcessRequestComplete has moved the request in flight there, in
                                // which case it answers that request.
                                if (this.m_PendingResponseQueue.Count == 0 && this.m_CurrentRequest != null)
                                {
                                    this.m_PendingResponseQueue.Enqueue(this.m_CurrentRequest);
                                    this.m_CurrentRequest = null;
                                }
                                var sentSignalRequest = this.m_PendingResponseQueue.Dequeue();
                                // Round-trip time is measured from the moment SendAsync was called
                                // to the moment this message arrived on the socket thread, not to
                                // when the callback runs; Ticks are 100 ns units, so 2,500,000
                                // ticks reads as 250 ms.
                                var responseTime = new System.TimeSpan(tickCounterAtReceive - sentSignalRequest.sendTickMark);
                                this.m_ResponseListBackBuffer.Add (new SignalResponse(responseHeader.responseCode, e.Data.Substring (responseHeader.endPosition), sentSignalRequest.responseCallback, responseTime));
                                this.m_NextIncomingSequenceId++;
                            } else if (this.m_NextIncomingSequenceId < responseHeader.sequenceId) {
                                // at least one response was missed
                                this.m_Socket.CloseAsync(CloseStatusCode.PolicyViolation, "Client detected skipped sequence ID.");
                            }
                        }
                    }
                } catch (Exception ex) {
                    LogError ("Exception retrieving message: {0}", ex);
                    lock (m_LockingObject)
                    {
                        if (this.IsConnecting)
                        {
                            this.m_Socket.CloseAsync (CloseStatusCode.ProtocolError, "Error receiving initialization header.");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// This security callback lets the signal manager ensure that if we have loaded
        /// a wss:// service URL, that we are definitely talking to a server with one of the known
        /// certificates on it, defeating DMZ man-in-the-middle threats.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="certificate"></param>
        /// <param name="chain"></param>
        /// <param name="policyErrors"></param>
        /// <returns>True if the certificate thumbprint is one of the known server thumbprints.</returns>
        private bool SocketCertificateValidation(System.Object sender, System.Security.Cryptography.X509Certificates.X509Certificate certificate,
            System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors policyErrors)
        {
            var clientValidation = new System.Security.Cryptography.X509Certificates.X509Certificate2 (certificate);
            // Thumbprints are compared as hex text ignoring case; only an exact match with a
            // listed one is accepted, and policy errors from the chain are not considered.
            for (int i = 0; i < k_ValidServerThumbprints.Length; i++)
            {
                if (k_ValidServerThumbprints [i].Equals (clientValidation.Thumbprint, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Error responses are produced in order: requests awaiting a response, then the one in
        /// flight, then unsent ones, each timed from its own send mark, which is 0 for requests
        /// never sent.
        /// </summary>
        private void GenerateSRFailCallbacks()
        {
            var currentTickCount = System.DateTime.UtcNow.Ticks;
            // generate defaults for everything in this request
            lock(this.m_LockingObject)
            {
                foreach (var request in this.m_PendingResponseQueue)
                {
                    this.QueueSRErrorResponse(request, currentTickCount);
                }
                this.m_PendingResponseQueue.Clear();

                if (this.m_CurrentRequest != null)
                {
                    this.QueueSRErrorResponse(this.m_CurrentRequest, currentTickCount);
                    this.m_CurrentRequest = null;
                }

                foreach (var request in this.m_RequestQueue)
                {
                    this.QueueSRErrorResponse(request, currentTickCount);
                }
                this.m_RequestQueue.Clear();
            }
        }

        private void QueueSRErrorResponse(SignalRequest request, long tickMark)
        {
            lock (this.m_LockingObject)
            {
                var responseTime = new System.TimeSpan(tickMark - request.sendTickMark);
                this.m_ResponseListBackBuffer.Add(new SignalResponse(k_SessionRecoveryFailErrorCode, "Error sending; session recovery failed.", request.responseCallback, responseTime));
            }
        }

        /// <summary>
        /// Dispatches all received responses, recovery notifications, errors and close events.
        /// </summary>
        private void DispatchAllEvents ()
        {
            this.DispatchResponseEvents ();
            this.DispatchRecoveryCallbacks ();
            this.DispatchErrorEvents ();
            this.DispatchCloseEvents();
        }

        /// <summary>
        /// Responses are collected on socket threads into the back buffer and run on the Unity main
        /// thread; swapping the lists under the lock lets callbacks run without holding it, so a
        /// callback may call SendSignal safely.
        /// </summary>
        private void DispatchResponseEvents ()
        {
            // flip buffers into the frontbuffer
            lock (this.m_LockingObject) {
                var responseFlippedBuffer = this.m_ResponseListFrontBuffer;
                this.m_ResponseListFrontBuffer = this.m_ResponseListBackBuffer;
                this.m_ResponseListBackBuffer = responseFlippedBuffer;
            }

            var answeredCount = 0;
            foreach (var signalResponse in this.m_ResponseListFrontBuffer) {
                // Codes under 200 are framework responses; in practice only code 0 lands here,
                // when an initialization response arrives after the state has moved on, and it is
                // logged instead of invoked and not counted, as SendSignal never counted it.
                if (signalResponse.responseCode >= 200) {
                    answeredCount++;
                    try {
                        signalResponse.InvokeCallback ();
                    } catch (Exception ex) {
                        Debug.LogException (ex, this);
                    }
                } else {
                    this.LogError ("Unknown or unexpected signal response code {0}.", signalResponse.responseCode);
                }
            }
            if (answeredCount > 0)
            {
                // Every answered call, including client-side errors, counts against the pending
                // total, so the end event fires only once all outstanding calls have been
                // answered.
                var newPendingCount = Interlocked.Add(ref this.m_PendingResponseCount, -answeredCount);
                if (newPendingCount == 0)
                {
                    if (this.responsePendingEndEvent != null)
                    {
                        try
                        {
                            this.responsePendingEndEvent();
                        }
                        catch (Exception ex)
                        {
                            Debug.LogException(ex, this);
                        }
                    }
                }
            }
            this.m_ResponseListFrontBuffer.Clear ();
        }

        private void LogError(string format, params object[] args)
        {
            lock (this.m_ErrorMessages)
            {
                this.m_ErrorMessages.Enqueue(string.Format(format, args));
            }
        }

        private void DispatchErrorEvents()
        {
            lock (this.m_ErrorMessages)
            {
                while (this.m_ErrorMessages.Count > 0)
                {
                    var message = this.m_ErrorMessages.Dequeue();
                    if (this.connectionErrorEvent != null)
                    {
                        try
                        {
                            this.connectionErrorEvent(message);
                        }
                        catch (Exception ex)
                        {
                            Debug.LogException(ex, this);
                        }
                    }
                    Debug.LogWarning(message, this);
                }
            }
        }

        private void LogClose(int statusCode, string reason)
        {
            lock (this.m_CloseLock)
            {
                this.m_CloseCode = statusCode;
                // The ?? never applies because string concatenation never yields null; for a code
                // not in CloseStatusCode, GetName returns null and the text reads "(code)".
                var statusString = Enum.GetName(typeof(CloseStatusCode), statusCode) + "(" + statusCode.ToString() + ")" ?? statusCode.ToString();
                this.m_CloseMessage = string.Format("Connection closed! Code: {0} Reason: {1}", statusString, reason);
            }
        }

        private void DispatchCloseEvents()
        {
            var doFullCleanup = false;
            lock (this.m_CloseLock)
            {
                // m_CloseCode stays -1 until LogClose runs, so this block runs at most once per
                // close and then resets the fields.
                if (this.m_CloseCode > 0)
                {
                    doFullCleanup = true;
                    // The fail callback is read and cleared first so it can fire only once, and
                    // only if initialization never completed, because Update clears it on success.
                    ConnectionFailDelegate connectionFailCallback = this.m_ConnectionFailCallback;
                    this.m_ConnectionSuccessCallback = null;
                    this.m_ConnectionFailCallback = null;
                    if (connectionFailCallback != null)
                    {
                        try
                        {
                            connectionFailCallback(this.m_CloseCode, this.m_CloseMessage);
                        }
                        catch (Exception ex)
                        {
                            Debug.LogException(ex, this);
                        }
                    }
                    if (this.connectionClosedEvent != null)
                    {
                        try
                        {
                            this.connectionClosedEvent(this.m_DisconnectRequested, this.m_CloseCode, this.m_CloseMessage);
                        }
                        catch (Exception ex)
                        {
                            Debug.LogException(ex, this);
                        }
                    }
                    this.m_DisconnectRequested = false;
                    this.m_CloseCode = -1;
                    this.m_CloseMessage = null;
                }
            }
            // The socket is released only after the close events have run, so handlers can still
            // read state while the manager is not yet Closed.
            if (doFullCleanup)
            {
                lock (m_LockingObject)
                {
                    this.m_Socket.OnOpen -= this.SocketOpen;
                    this.m_Socket.OnClose -= this.SocketClose;
                    this.m_Socket.OnError -= this.SocketError;
                    this.m_Socket.OnMessage -= this.SocketMessage;
                    ((IDisposable)this.m_Socket).Dispose ();
                    this.m_Socket = null;
                    this.m_State = SignalState.Closed;
                }
            }
        }


        private bool QueryStartRecovery(CloseEventArgs e)
        {
            lock(this.m_LockingObject)
            {
                // Recovery is skipped for a client-initiated close, after
                // k_MaxRecoveryAttemptCount tries, for a clean close, and for ProtocolError, which
                // this class itself sends when the server's framing or control codes cannot be
                // trusted.
                if (m_State != SignalState.Closing && this.m_RecoveryAttempCount < k_MaxRecoveryAttemptCount && !e.WasClean && e.Code != (ushort)CloseStatusCode.ProtocolError)
                {
                    this.m_State = SignalState.Recovery;
                    // Started is only set on the first loss so DispatchRecoveryCallbacks raises
                    // the begin event once per recovery run; later losses during the same run go
                    // straight to Delaying.
                    if (this.m_RecoveryState == RecoveryState.Off)
                    {
                        this.m_RecoveryState = RecoveryState.Started;
                    } else
                    {
                        this.m_RecoveryState = RecoveryState.Delaying;
                    }
                    // randomized delay whose upper bound grows with the square of the attempt count
                    var randomMax = k_MinRecoveryDelay + this.m_RecoveryAttempCount * this.m_RecoveryAttempCount * k_MaxRecoveryDelayGrowth;
                    var recoveryDelay = this.m_RecoveryRandom.Next(k_MinRecoveryDelay, randomMax);
                    Debug.Log("Settings session recovery delay of " + recoveryDelay + " mlliseconds.", this);
                    this.m_NextRecovery = System.DateTime.UtcNow + System.TimeSpan.FromMilliseconds(recoveryDelay);
                    this.m_RecoveryAttempCount++;
                    return true;
                }
                return false;
            }
        }

        private void DispatchRecoveryCallbacks()
        {
            bool doBeginEvent = false;
            bool doEndEvent = false;
            bool recoverySuccess = false;
            lock(m_LockingObject)
            {
                if (this.m_RecoveryState == RecoveryState.Started)
                {
                    doBeginEvent = true;
                    this.m_RecoveryState = RecoveryState.Delaying;
                }
                switch (this.m_RecoveryState)
                {
                    case RecoveryState.Delaying:
                        // The reconnect is made on the same socket with a session-restore payload
                        // built from the saved session ID, so the server can resume the session.
                        if (System.DateTime.UtcNow > this.m_NextRecovery)
                        {
                            this.m_RecoveryState = RecoveryState.InProgress;
                            Debug.Log("Starting session recovery attempt.", this);
                            var recoveryAuthPayload = new AuthenticationPayload(EAuthenticationMethod.SessionRestore, this.m_SessionId);
                            this.m_Socket.SetCredentials(recoveryAuthPayload.Pack(), null, true);
                            this.m_Socket.ConnectAsync();
                        }
                        break;
                    case RecoveryState.InProgress:
                        // The run ends once SocketOpen sets Open or the close path leaves
                        // Recovery; success is reported only when the state is Open.
                        if (this.m_State != SignalState.Recovery)
                        {
                            this.m_RecoveryState = RecoveryState.Off;
                            doEndEvent = true;
                            recoverySuccess = (this.m_State == SignalState.Open);
                        }
                        break;
                }
            }
            if (doBeginEvent)
            {
                if (this.sessionRecoveryBeginEvent != null)
                {
                    // Begin and end handlers run without a try/catch, unlike the other events, so
                    // an exception from them stops the rest of this frame's dispatch.
                    this.sessionRecoveryBeginEvent();
                } else
                {
                    Debug.Log("Session recovery beginning...", this);
                }
            }
            if (doEndEvent)
            {
                if (this.sessionRecoveryEndEvent != null)
                {
                    this.sessionRecoveryEndEvent(recoverySuccess);
                } else
                {
                    if (recoverySuccess)
                    {
                        Debug.Log("Session recovery succeeded!", this);
                    }
                    else
                    {
                        Debug.Log("Session recovery fail!", this);
                    }
                }
            }
        }

        /// <summary>
        /// Attempts to send the next request to the server if it is ready and the websocket is open.
        /// </summary>
        private void ProcessRequestQueue()
        {
            lock (this.m_LockingObject)
            {
                // Only one request is on the wire at a time; ProcessRequestComplete clears the
                // flag and sends the next one, which keeps send order equal to sequence order.
                if (!this.m_SendInProgress && this.m_Socket != null && this.m_Socket.ReadyState == WebSocketState.Open)
                {
                    if (this.m_CurrentRequest == null && m_RequestQueue.Count > 0)
                    {
                        this.m_CurrentRequest = this.m_RequestQueue.Dequeue();
                    }
                    if (this.m_CurrentRequest != null)
                    {
                        var signalHeader = new SignalRequestHeader();
                        signalHeader.sequenceId = this.m_CurrentRequest.sequenceId;
                        signalHeader.signalScope = m_CurrentRequest.scope;
                        signalHeader.signalName = m_CurrentRequest.signal;
                        m_SendInProgress = true;
                        // The tick mark is set just before sending; resent requests are stamped
                        // again, so their reported time covers only the last send.
                        this.m_CurrentRequest.sendTickMark = System.DateTime.UtcNow.Ticks;
                        // The payload is wrapped in brackets so the server always receives a JSON
                        // array, which is why a single value or an array may be passed.
                        this.m_Socket.SendAsync(signalHeader.Pack() + "[" + m_CurrentRequest.data + "]", ProcessRequestComplete);
                    }
                }
            }
        }

        private void ProcessRequestComplete(bool success)
        {
            lock (this.m_LockingObject)
            {
                this.m_SendInProgress = false;
                if (this.m_CurrentRequest != null)
                {
                    if (success)
                    {
                        // The request moves to the pending queue after the send succeeds, unless its
                        // response came first; on failure it stays current and is resent if the
                        // session is recovered, or failed with 301.
                        this.m_PendingResponseQueue.Enqueue(this.m_CurrentRequest);
                        this.m_CurrentRequest = null;
                        this.ProcessRequestQueue();
                    }
                    else
                    {
                        LogError("Error sending request {0}/{1}", this.m_CurrentRequest.scope, this.m_CurrentRequest.signal);
                    }
                }
                else
                {
                    // Its response came first and SocketMessage took the request; send the next.
                    this.ProcessRequestQueue();
                }
            }
        }

        /// <summary>
        /// Restarts the request queue by putting any requests awaiting a response and the
        /// request currently being sent back at the front of the request queue, so that they
        /// are sent again once the session has been recovered.
        /// </summary>
        private void RestartRequestQueue()
        {
            lock (this.m_LockingObject)
            {
                // Capacity covers every request: those awaiting a response, the one being sent,
                // and those not yet sent.
                var newRequestQueue = new Queue<SignalRequest>(this.m_RequestQueue.Count + 1 + m_PendingResponseQueue.Count);
                // Resent requests keep their original sequence IDs and go out in the original
                // order: unanswered first, then the one in flight, then the unsent ones, so the
                // server sees the same sequence it saw before the loss.
                foreach (var request in this.m_PendingResponseQueue)
                {
                    newRequestQueue.Enqueue(request);
                }
                this.m_PendingResponseQueue.Clear();
                if (this.m_CurrentRequest != null)
                {
                    newRequestQueue.Enqueue(this.m_CurrentRequest);
                    this.m_CurrentRequest = null;
                }
                foreach (var request in this.m_RequestQueue)
                {
                    newRequestQueue.Enqueue(request);
                }
                this.m_RequestQueue = newRequestQueue;
            }
        }

        /// <summary>
        /// Attempts a clean close. It is only valid in the OnDisable callback for the manager GameObject as long as we have sessions.
        /// It dispatches remaining events in the system as a LAST-GASP method, in case we were able to
        /// work out our pending requests, but couldn't close the connection due to application termination.
        /// There may be some strange behavior in the actual response dispatching when this occurs unless
        /// application termination happens normally.
        /// </summary>
        private void CleanClose(CloseStatusCode code, string reason)
        {
            var needsClose = false;
            lock(this.m_LockingObject)
            {
                if (this.m_State == SignalState.Open || this.m_State == SignalState.WaitingForInitialization)
                {
                    this.m_State = SignalState.Closing;
                    needsClose = true;
                }
            }
            if (needsClose)
            {
                var locksToMonitorCount = 0;
                while (true)
                {
                    lock (this.m_LockingObject)
                    {
                        // Waits at most k_WaitRepeatCount rounds of k_WaitSleepTime, about 10 ×
                        // 100 ms = 1 s, for unsent requests to leave, blocking the main thread
                        // while it waits.
                        if ((this.m_CurrentRequest == null && this.m_RequestQueue.Count == 0) || ++locksToMonitorCount > k_WaitRepeatCount)
                        {
                            break;
                        }
                    }
                    Thread.Sleep(k_WaitSleepTime);
                }
                lock (this.m_LockingObject)
                {
                    this.m_Socket.Close(code, reason);
                }
            }
            // Events are dispatched here directly because Update may not run again once the
            // component is disabled.
            this.DispatchAllEvents();
        }


        #region PRIVATE_MEMBERS
        private Queue<SignalRequest> m_RequestQueue;
        private SignalRequest m_CurrentRequest;

        private Queue<SignalRequest> m_PendingResponseQueue;
        private List<SignalResponse> m_ResponseListFrontBuffer;
        private List<SignalResponse> m_ResponseListBackBuffer;
        private Queue<string> m_ErrorMessages;
        
        private int m_NextOutgoingSequenceId;
        private int m_NextIncomingSequenceId;
        private WebSocketSharp.WebSocket m_Socket;
        private object m_LockingObject;
        private SignalState m_State;

        private DateTime m_NextRecovery;
        private RecoveryState m_RecoveryState;

        private ConnectionSuccessDelegate m_ConnectionSuccessCallback;
        private ConnectionFailDelegate m_ConnectionFailCallback;

        private readonly System.Random m_RecoveryRandom = new System.Random ();
        private const int k_MaxRecoveryAttemptCount = 5;
        private const int k_MinRecoveryDelay = 500;
        private const int k_MaxRecoveryDelayGrowth = 5000;
        private int m_RecoveryAttempCount = 0;

        private bool m_SendInProgress;

        private const string k_DisconnectRequestedMessage = "Disconnection requested by client.";
        private const int k_WaitSleepTime = 100;
        private const int k_WaitRepeatCount = 10;

        private readonly string[] k_ValidServerThumbprints = new string[] { "E8373FC55B91CF3BF60DFD36CF997E78B671BD71", "3E81B51AFF41826F4EB44229B1A1169AF8D1A618" };

        private enum RecoveryState
        {
            Off,
            Started,
            Delaying,
            InProgress,
        }

        private enum SignalState
        {
            Connecting,
            WaitingForInitialization,
            Open,
            Closing,
            Closed,
            Recovery
        }

        /// <summary>
        /// This sealed class just wraps parameters for sending normal signals. It
        /// adds a ticgk mark field for pending signal requests, used to calculate
        /// round-trip time before invoking their callbacks.
        /// </summary>
        private sealed class SignalRequest
        {
            public readonly int sequenceId;
            public readonly string scope;
            public readonly string signal;
            public readonly string data;
            public readonly SignalDelegate responseCallback;
            public long sendTickMark;

            public SignalRequest(int sequenceId, string scope, string signal, string data, SignalDelegate responseCallback)
            {
                this.sequenceId = sequenceId;
                this.scope = scope;
                this.signal = signal;
                this.data = data;
                this.responseCallback = responseCallback;
                this.sendTickMark = 0;
            }
        }

        /// <summary>
        /// This class extends the concept of response events sometimes being from the normal
        /// client-server flow, and sometimes not. For example, we sometimes respond with error
        /// conditions generated on the client, such as when no connection is available or
        /// session recovery failed.
        /// </summary>
        private sealed class SignalResponse
        {
            public readonly int responseCode;
            public readonly string data;
            public readonly SignalDelegate callback;
            public readonly System.TimeSpan responseTime;

            public SignalResponse(int responseCode, string data, SignalDelegate callback = null, System.TimeSpan responseTime = default(System.TimeSpan))
            {
                this.responseCode = responseCode;
                this.data = data;
                this.callback = callback;
                this.responseTime = responseTime;
            }

            public void InvokeCallback()
            {
                if (this.callback != null)
                {
                    try
                    {
                        this.callback(this.responseCode, this.responseTime, this.data);
                    }
                    catch (Exception e)
                    {
                        Debug.LogException(e);
                    }
                }
            }
        }
        #endregion
    }

    /// <summary>
    /// PRIVATE STRUCTURE FOR SENDING SIGNALS TO THE SERVER. AVOID SENDING 
    /// MESSAGES DIRECTLY - USE SIGNAL MANAGER INSTEAD.
    /// THIS CLASS CAN SERIALIZE REGARDLESS OF THE CONNECTION STATE.
    /// </summary>
    sealed class SignalRequestHeader {
        /// <summary>
        /// The sequential ID of the message, used for sequential ordering on the server.
        /// </summary>
        public int sequenceId;

        /// <summary>
        /// The scope of the signal on the server, used for isolating its events from others.
        /// The scope is an intrinsic member of the communication structure with the NorriVo
        /// Signal API server.
        /// </summary>
        public string signalScope;

        /// <summary>
        /// The name of the signal on the server.
        /// </summary>
        public string signalName;
        /// <summary>
        /// Doubled braces are literal braces in string.Format; the scope and name are inserted
        /// without escaping, so they must not contain quotes or backslashes.
        /// </summary>
        private const string k_EnvelopFormat = "{{\"G\":\"{0}\",\"C\":\"{1}\",\"I\":{2}}}";

        /// <summary>
        /// Packs a message into JSON format
        /// </summary>
        /// <returns>A JSON-formatted string that can be used by NorriVo to process JSON signals.</returns>
        public string Pack() {
            return string.Format (k_EnvelopFormat, signalScope, signalName, sequenceId);
        }
    }

    /// <summary>
    /// PRIVATE STRUCTURE FOR PARSING SERVER REPONSES DURING THE SIGNAL MANAGER's
    /// UPDATE LOOP. USE THE SIGNAL MANAGER CALLBACK OBJECT TO REQUEST A RESPONSE.
    /// </summary>
    sealed class SignalResponseHeader {
        /// <summary>
        /// As with the client, the sequential ID of the response helps the client and server
        /// keep requests and responses in sync.
        /// </summary>
        public readonly int sequenceId;

        /// <summary>
        /// The response code, encoded from the HTTP status code namespaces, such as
        /// 200 for success (OK), 404 for not found, etc.
        /// </summary>
        public readonly int responseCode;

        /// <summary>
        /// A position in the response string to clip out the JSON data of the response.
        /// </summary>
        public readonly int endPosition;

        private SignalResponseHeader(int sequenceId, int responseCode, int endPosition) {
            this.sequenceId = sequenceId;
            this.responseCode = responseCode;
            this.endPosition = endPosition;
        }


        /// <summary>
        /// Parses the envelope at the start of a response coming from the server.
        /// </summary>
        /// <param name="input">The raw response text.</param>
        /// <returns>The parsed header, including the position where the response data starts.</returns>
        public static SignalResponseHeader Parse(string input) {
            int? sequenceId = null;
            int? responseCode = null;
            JsonMicroParser jsonParser = new JsonMicroParser(input);
            jsonParser.ExpectObjectStart();
            while (jsonParser.HasNextObjectValue()) {
                string mapKey = jsonParser.ExpectKey();
                switch(mapKey) {
                    case "I":
                        sequenceId = jsonParser.ExpectInt();
                        break;
                    case "C":
                        responseCode = jsonParser.ExpectInt();
                        break;
                    default:
                        throw new Exception("unexpected key " + mapKey);
                }
            }
            if (!sequenceId.HasValue) {
                throw new Exception("signal response envelope lacked required signal ID field");
            }
            if (!responseCode.HasValue) {
                throw new Exception("signal response envelope lacked required response code field");
            }
            // The cursor position marks where the envelope parsing stopped, and everything after
            // it is passed to callbacks as the response data.
            return new SignalResponseHeader(sequenceId.Value, responseCode.Value, jsonParser.cursorPosition);
        }
    }
}
