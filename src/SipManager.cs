/*
 * Runs a SIP softphone over one UDP socket. Connect opens that socket, starts a background receive
 * loop and sends a REGISTER. A 401/407 challenge is answered with an MD5 Digest header, and a 2xx
 * schedules a refresh at 80% of the granted expiry. Outgoing calls are INVITEs built with
 * SIPSorcery types and sent to the proxy; HandleInviteResponse drives them through authentication,
 * PRACK, ACK and media start, and CANCEL or BYE ends them. Incoming INVITEs get 100/180 and then
 * 200 OK or 486, and ended calls are remembered so retransmissions get the same final answer.
 * After the SDP exchange, G.711 audio flows over a separate RTP socket, with microphone PCM
 * encoded into 20 ms packets and received packets decoded into a playback buffer, while three
 * locks guard the registration, incoming-call and media fields.
 */
using SIPSorcery.SIP;
using SIPSorcery.SIP.App;
using NAudio.Wave;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Softphone
{
    /// <summary>
    /// Gestor de conexión SIP para el login
    /// </summary>
    public class SipManager : IDisposable
    {
        /// <summary>
        /// Created in Connect only to back _userAgent and shut down in Dispose; every SIP message
        /// this class writes itself goes out through _udpListener instead.
        /// </summary>
        private SIPTransport _sipTransport;
        /// <summary>
        /// Used by MakeCall as a readiness check, by IsInCall through IsCallActive, and for its
        /// Hangup and OnCallHungup; outgoing INVITEs are built and sent by this class, not through
        /// it.
        /// </summary>
        private SIPUserAgent _userAgent;
        /// <summary>
        /// Microphone capture at 8 kHz, 16-bit mono. InitializeAudio creates it when null and
        /// StopAudio disposes and nulls it, so each call opens the capture device again.
        /// </summary>
        private WaveInEvent _waveIn;
        /// <summary>
        /// Speaker output with 100 ms latency; created lazily and released by StopAudio, so a new
        /// call rebinds it to a fresh playback buffer.
        /// </summary>
        private WaveOutEvent _waveOut;
        /// <summary>
        /// Set true only by a 2xx to a REGISTER whose Expires is not 0. MakeCall refuses to dial
        /// while it is false, and the refresh timer skips renewal.
        /// </summary>
        private bool _isRegistered;
        /// <summary>
        /// Read for every microphone buffer and whenever media starts; nothing resets it between
        /// calls, so a mute survives into the next call.
        /// </summary>
        private bool _isMuted;
        private string _username;
        private string _password;
        private string _proxy;
        private string _domain;
        /// <summary>
        /// Request-URI for REGISTER, user@domain; BuildRegisterRequest throws while it is null,
        /// which is the case until Connect sets it.
        /// </summary>
        private SIPURI _registerURI;
        /// <summary>
        /// One-shot timer; each successful registration replaces it with a new one, and Disconnect
        /// disposes it.
        /// </summary>
        private System.Threading.Timer _registrationTimer;
        /// <summary>
        /// The REGISTER most recently sent. The challenge handler re-signs and resends this same
        /// request, and a 2xx is taken as an unregister confirmation when its Expires is 0.
        /// </summary>
        private SIPRequest _lastRegisterRequest;
        /// <summary>
        /// Register resets it to 1; each refresh, signed resend and unregister increments it, so
        /// every REGISTER in a sequence carries a higher CSeq than the last.
        /// </summary>
        private int _registerCSeq = 1;
        /// <summary>
        /// Starts at 3600 and is replaced by the expiry the registrar grants; it drives the refresh
        /// delay and the Expires of later REGISTERs.
        /// </summary>
        private int _registrationExpiresSeconds = 3600;
        /// <summary>
        /// Guards only the CSeq counter and the retry and unregister flags that change together
        /// when a REGISTER is built.
        /// </summary>
        private readonly object _registrationLock = new object();
        /// <summary>
        /// Codec names from the caller; only PCMU and PCMA are recognised by GetEnabledG711Codecs,
        /// and their order decides the order offered in the SDP.
        /// </summary>
        private List<string> _enabledCodecs;
        /// <summary>
        /// The SIP socket, on a port the OS chooses. ListenForIncomingSipMessages reads from it and
        /// the send helpers write through it, so its port is the one advertised in Contact and Via.
        /// </summary>
        private System.Net.Sockets.UdpClient _udpListener;
        
        // ========== VARIABLES PARA AUTENTICACIÓN SIP ==========
        private SIPRequest _lastInviteRequest;
        /// <summary>
        /// Nonce, realm and qop are filled by ParseAuthChallenge and shared by REGISTER and INVITE
        /// authentication, so the latest challenge of either kind overwrites what the other used.
        /// </summary>
        private string _lastNonce;
        private string _lastRealm;
        private string _lastQop;
        /// <summary>
        /// Counts signed INVITE resends for the current call; once it reaches two, a further
        /// challenge ends the call instead of retrying.
        /// </summary>
        private int _inviteAuthAttempts;
        /// <summary>
        /// Set by the first provisional response, which shows the server accepted the INVITE;
        /// challenges that arrive afterwards are then checked as duplicates or as a fresh demand to
        /// re-authenticate.
        /// </summary>
        private bool _inviteAuthCompleted;
        /// <summary>
        /// Set when a final response is processed; it switches HangupAsync from CANCEL to BYE, and
        /// afterwards a repeated 2xx only gets ACKed again.
        /// </summary>
        private bool _inviteFinalResponseReceived;

        // ========== VARIABLES PARA DETECTAR COLGADOS EN LLAMADAS ==========
        private string _activeInviteCallId;
        /// <summary>
        /// Call-ID of the current outbound attempt; while set, IsOutboundDialing can be true.
        /// ClearOutboundCallState nulls it, while _lastOutboundCallId keeps the value.
        /// </summary>
        private string _outboundRemoteToTag;
        /// <summary>
        /// Set only after a 2xx to the INVITE has been ACKed; with it set, HangupAsync sends BYE
        /// and responses for the call are still routed to HandleInviteResponse.
        /// </summary>
        private bool _isOutboundCallActive;
        /// <summary>
        /// Kept through ClearOutboundCallState so that late responses and BYEs for the call just
        /// ended still pass MatchesOutboundCallId.
        /// </summary>
        private string _lastOutboundCallId;
        /// <summary>
        /// Normalized Call-IDs of outbound calls ended locally. Responses with these IDs are only
        /// ACKed or used to close the session, and a remote BYE for them just gets 200 OK; MakeCall
        /// clears the set at each new dial.
        /// </summary>
        private readonly HashSet<string> _terminatedOutboundCallIds = new HashSet<string>();
        /// <summary>
        /// The last INVITE of each ended outbound call, keyed by normalized Call-ID, so a late
        /// final response can still be ACKed with that request's URI, tags and CSeq.
        /// </summary>
        private readonly Dictionary<string, SIPRequest> _terminatedInviteRequests = new Dictionary<string, SIPRequest>();
        /// <summary>
        /// INVITE objects sent for the current call, one per CSeq; TrackSentInvite replaces any
        /// earlier entry with the same CSeq.
        /// </summary>
        private readonly List<SIPRequest> _sentInviteRequests = new List<SIPRequest>();
        /// <summary>
        /// Serialized text of each INVITE exactly as sent, keyed by CSeq; SendOutboundCancel builds
        /// one CANCEL per entry from this text so the Via, From and Call-ID lines match each
        /// transaction.
        /// </summary>
        private readonly Dictionary<int, string> _sentInviteRawByCSeq = new Dictionary<int, string>();
        /// <summary>
        /// Source address of the latest response to the active INVITE. CANCELs are sent there as
        /// well as to the proxy, and PRACK uses it when no response address is given.
        /// </summary>
        private System.Net.IPEndPoint? _outboundResponseEndpoint;
        /// <summary>
        /// Number of PRACKs sent in this call, added to the INVITE CSeq for each PRACK and for the
        /// BYE so the numbers keep rising. Example: INVITE CSeq 2 and two PRACKs give PRACK CSeqs 3
        /// and 4 and BYE CSeq 5.
        /// </summary>
        private int _outboundPrackCSeq;
        /// <summary>
        /// Raised while HangupAsync runs so that responses for the last Call-ID count as terminated
        /// even before that ID is in the terminated set; volatile because the receive loop reads it
        /// from another thread.
        /// </summary>
        private volatile bool _outboundHangupRequested;
        /// <summary>
        /// Allows one signed resend per REGISTER; a second challenge to the signed request is
        /// reported as rejected credentials.
        /// </summary>
        private bool _hasRetriedRegisterAuth;
        /// <summary>
        /// Set only while Disconnect sends the Expires 0 REGISTER, so that a repeated challenge is
        /// dropped quietly instead of raising a registration failure.
        /// </summary>
        private bool _isUnregistering;

        // ========== VARIABLES PARA LLAMADAS ENTRANTES ==========
        private SIPRequest _incomingInviteRequest;
        /// <summary>
        /// Address the INVITE came from; every response and the local BYE for that call go straight
        /// back there, not to the proxy.
        /// </summary>
        private System.Net.IPEndPoint _incomingRemoteEndPoint;
        /// <summary>
        /// The To tag carried by the 180 Ringing; it is reused on the 200, 486 and 487 and as the
        /// From tag of a local BYE, so all of them belong to the same dialog.
        /// </summary>
        private string _incomingToTag;
        /// <summary>
        /// The SDP sent in the 200 OK, kept so that a retransmitted INVITE gets an identical 200
        /// with the same media port.
        /// </summary>
        private string _incomingAnswerSdp;
        /// <summary>
        /// Answered and active are both set when the 200 OK goes out and both cleared by
        /// ClearIncomingCallState; HasPendingIncomingCall is the state in between.
        /// </summary>
        private bool _incomingCallAnswered;
        private bool _isIncomingCallActive;
        /// <summary>
        /// Guards every incoming-call field and the four terminated-call collections, which the
        /// receive loop and the answer, reject and hang-up tasks touch from different threads.
        /// </summary>
        private readonly object _incomingCallLock = new object();
        /// <summary>
        /// Decides which final response is replayed for a terminated incoming call: Busy resends
        /// 486 with a Contact, Cancelled resends 487 without one.
        /// </summary>
        private enum IncomingTerminationKind { Busy, Cancelled }
        /// <summary>
        /// Recently ended incoming calls. This set and the three dictionaries below share
        /// normalized Call-ID keys and are cleared together once ten entries exist.
        /// </summary>
        private readonly HashSet<string> _terminatedInboundCallIds = new HashSet<string>();
        private readonly Dictionary<string, SIPRequest> _terminatedInboundInviteRequests = new Dictionary<string, SIPRequest>();
        private readonly Dictionary<string, string> _terminatedInboundToTags = new Dictionary<string, string>();
        private readonly Dictionary<string, IncomingTerminationKind> _terminatedInboundReasons = new Dictionary<string, IncomingTerminationKind>();

        // ========== VARIABLES PARA CAPTURA Y REPRODUCCIÓN DE AUDIO REAL ==========
        private BufferedWaveProvider _audioWaveProvider;
        /// <summary>
        /// Media socket, separate from the SIP socket; EnsureRtpClientBound binds it on demand and
        /// StopRtpMedia closes it, so each call gets a new local port.
        /// </summary>
        private System.Net.Sockets.UdpClient _rtpClient;
        /// <summary>
        /// Starts as the address from the remote SDP and is then replaced by the source of each
        /// received packet, so outgoing audio follows wherever the peer's audio comes from.
        /// </summary>
        private System.Net.IPEndPoint _remoteRtpEndPoint;
        /// <summary>
        /// Port placed in the SDP m= line; EnsureRtpClientBound overwrites it with the bound port
        /// before any SDP is built on the calling paths.
        /// </summary>
        private int _localRtpPort = 5004;
        /// <summary>
        /// Sequence number and timestamp are reset to 0 whenever media starts and advance once per
        /// sent packet.
        /// </summary>
        private ushort _rtpSequence;
        private uint _rtpTimestamp;
        /// <summary>
        /// Chosen at random once per SipManager instance, so every call from the same instance uses
        /// the same SSRC.
        /// </summary>
        private readonly uint _rtpSsrc = (uint)Random.Shared.Next(1, int.MaxValue);
        /// <summary>
        /// The token source and task of the receive loop are stored so StopRtpMedia can cancel the
        /// loop and wait briefly for it.
        /// </summary>
        private CancellationTokenSource _rtpCts;
        private Task _rtpReceiveTask;
        /// <summary>
        /// Guards the media socket, remote endpoint, started flag and loop handles; the receive
        /// loop takes it briefly for each packet.
        /// </summary>
        private readonly object _rtpLock = new object();
        /// <summary>
        /// Collects captured PCM until whole 320-byte frames exist; the list also serves as its own
        /// lock, taken without _rtpLock on the capture thread.
        /// </summary>
        private readonly List<byte> _micSendBuffer = new List<byte>();
        /// <summary>
        /// 0 for PCMU or 8 for PCMA; it chooses the encoder for outgoing audio, while incoming
        /// packets are decoded by the type in each packet's own header.
        /// </summary>
        private int _rtpPayloadType;
        /// <summary>
        /// True from StartRtpMedia until StopRtpMedia; it makes repeated starts no-ops and gates
        /// sending in OnMicrophoneDataAvailable, and is volatile for the capture thread.
        /// </summary>
        private volatile bool _rtpMediaStarted;
        /// <summary>
        /// Null means the system default device; a value is passed as DeviceNumber when the capture
        /// or playback object is created.
        /// </summary>
        private int? _microphoneDeviceNumber;
        private int? _speakerDeviceNumber;
        
        // ========== EVENTOS ==========
        public event Action<bool> OnRegistrationStateChanged;
        /// <summary>
        /// Raised with true when a dial starts or a call is answered or connected, and with false
        /// by every teardown path.
        /// </summary>
        public event Action<bool> OnCallStateChanged;
        public event Action<string> OnStatusMessage;
        /// <summary>
        /// Human-readable progress lines for a call log, separate from the single-line status sent
        /// through OnStatusMessage.
        /// </summary>
        public event Action<string> OnCallLog;
        /// <summary>
        /// Raised after 100 Trying and 180 Ringing have been sent for a new INVITE, with the
        /// caller's user part or "Desconocido" when the From URI has none.
        /// </summary>
        public event Action<IncomingCallInfo> OnIncomingCall;
        /// <summary>
        /// Raised when a ringing or answered incoming call ends by reject, CANCEL, remote BYE or
        /// local hang-up.
        /// </summary>
        public event Action OnIncomingCallCancelled;
        /// <summary>
        /// INVITE enviado o en curso antes de recibir respuesta final (180 Ringing solo informa al usuario).
        /// </summary>
        public event Action OnOutgoingDialStarted;
        /// <summary>
        /// Fin del intento de llamada saliente (rechazo, cancelación, error o colgar) antes de establecer la llamada.
        /// </summary>
        public event Action OnOutgoingDialEnded;

        /// <summary>
        /// Indica si está registrado en el servidor SIP
        /// </summary>
        public bool IsRegistered => _isRegistered;

        /// <summary>
        /// Indica si hay una llamada activa
        /// </summary>
        public bool IsInCall => _isIncomingCallActive || _isOutboundCallActive || (_userAgent?.IsCallActive ?? false);

        /// <summary>
        /// Indica si hay un INVITE saliente en curso (timbrando o en autenticación).
        /// </summary>
        public bool IsOutboundDialing =>
            !string.IsNullOrEmpty(_activeInviteCallId) &&
            !_inviteFinalResponseReceived &&
            !_isOutboundCallActive;

        /// <summary>
        /// Sesión de señalización o llamada activa (entrante, saliente o establecida).
        /// </summary>
        public bool IsCallSessionActive =>
            IsOutboundDialing ||
            HasPendingIncomingCall ||
            IsInCall;

        /// <summary>
        /// Indica si hay una llamada entrante pendiente (INVITE recibido sin contestar)
        /// </summary>
        public bool HasPendingIncomingCall
        {
            // Read under the lock because the receive loop and the answer, reject and hang-up
            // tasks write these fields from other threads.
            get
            {
                lock (_incomingCallLock)
                {
                    // True from the stored INVITE until it is answered or cleared; once answered,
                    // the call counts only through IsInCall.
                    return _incomingInviteRequest != null && !_incomingCallAnswered;
                }
            }
        }

        /// <summary>
        /// Only stores the settings; no socket, registration or audio device is opened until
        /// Connect and a call start.
        /// </summary>
        public SipManager(string username, string password, string proxy, string domain, List<string> enabledCodecs = null, int? microphoneDeviceNumber = null, int? speakerDeviceNumber = null)
        {
            _username = username;
            _password = password;
            _proxy = proxy;
            _domain = domain;
            // A null codec list becomes PCMA then PCMU, and that order is the order in which
            // payload types are offered in the SDP.
            _enabledCodecs = enabledCodecs ?? new List<string> { "PCMA", "PCMU" };
            _microphoneDeviceNumber = microphoneDeviceNumber;
            _speakerDeviceNumber = speakerDeviceNumber;
            Console.WriteLine($"[SipManager] Códecs habilitados: {string.Join(", ", _enabledCodecs)}");
            
            if (_microphoneDeviceNumber.HasValue)
            {
                Console.WriteLine($"[SipManager] Micrófono seleccionado: dispositivo {_microphoneDeviceNumber.Value}");
            }
            else
            {
                Console.WriteLine($"[SipManager] Micrófono: dispositivo por defecto");
            }
            
            if (_speakerDeviceNumber.HasValue)
            {
                Console.WriteLine($"[SipManager] Altavoz seleccionado: dispositivo {_speakerDeviceNumber.Value}");
            }
            else
            {
                Console.WriteLine($"[SipManager] Altavoz: dispositivo por defecto");
            }
        }

        /// <summary>
        /// Conecta al servidor SIP y registra
        /// </summary>
        public void Connect()
        {
            // Connect is synchronous, but registration finishes later on another thread and its
            // outcome arrives through OnRegistrationStateChanged.
            Console.WriteLine($"[Connect] Iniciando conexión SIP...");
            Console.WriteLine($"[Connect] Usuario: '{_username}', Proxy: '{_proxy}', Domain: '{_domain}'");
            
            try
            {
                Console.WriteLine($"[Connect] Creando SIPTransport...");
                // The transport is only handed to SIPUserAgent; the REGISTER, INVITE and responses
                // written by this class bypass it and use _udpListener.
                _sipTransport = new SIPTransport();
                
                // ========== CREAR LISTENER UDP PARA RECIBIR DESAFÍOS 401 ==========
                Console.WriteLine($"[Connect] Creando listener UDP...");
                // Port 0 lets the OS pick a free port; BuildContactURI reads it back so the
                // Contact header points at the socket that the receive loop reads.
                _udpListener = new System.Net.Sockets.UdpClient(0); // Puerto dinámico
                if (_udpListener.Client.LocalEndPoint is System.Net.IPEndPoint localIPEndPoint)
                {
                    Console.WriteLine($"[Connect] Listener UDP creado en puerto: {localIPEndPoint.Port}");
                }

                // Escuchar mensajes SIP entrantes (401/180/200/486/INVITE/ACK/BYE/CANCEL)
                _ = Task.Run(() => ListenForIncomingSipMessages());

                // Establecer URI de registro ANTES de crear el UserAgent
                Console.WriteLine($"[Connect] Creando URI de registro con usuario: '{_username}', domain: '{_domain}'");
                // BuildRegisterRequest throws while this URI is null, so it has to be set before
                // Register runs.
                _registerURI = new SIPURI(_username, _domain, null, SIPSchemesEnum.sip);
                Console.WriteLine($"[Connect] URI de registro creado: {_registerURI}");
                
                Console.WriteLine($"[Connect] Creando SIPUserAgent...");
                // The user agent does not send this class's INVITEs; its hang-up event below only
                // tears down local audio and raises the end events.
                _userAgent = new SIPUserAgent(_sipTransport, null, false);
                Console.WriteLine($"[Connect] SIPUserAgent creado exitosamente");
                
                // Suscribir a eventos de llamada
                _userAgent.OnCallHungup += (dialogue) =>
                {
                    // Runs on SIPSorcery's event thread; it raises the same end events as the
                    // other teardown paths and then releases audio.
                    var message = "Llamada colgada";
                    Console.WriteLine($"[OnCallHungup] {message}");
                    OnCallLog?.Invoke(message);
                    OnOutgoingDialEnded?.Invoke();
                    OnCallStateChanged?.Invoke(false);
                    StopAudio();
                };

                // Iniciar registro - ya tenemos _userAgent inicializado
                Console.WriteLine($"[Connect] Iniciando registro...");
                // Returns at once; the REGISTER is sent on the thread pool and the reply is
                // handled by the receive loop.
                Register();
            }
            catch (Exception ex)
            {
                // The failure is reported through OnStatusMessage and rethrown; a socket already
                // opened before the failure stays open until Dispose.
                Console.WriteLine($"[Connect] EXCEPCIÓN: {ex.Message}");
                Console.WriteLine($"[Connect] StackTrace: {ex.StackTrace}");
                OnStatusMessage?.Invoke($"Error al conectar: {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Registra en el servidor SIP
        /// </summary>
        private void Register()
        {
            // Runs on the thread pool so Connect does not wait for the network; any exception is
            // turned into a failed registration state instead of being thrown.
            _ = Task.Run(async () =>
            {
                try
                {
                    lock (_registrationLock)
                    {
                        // A new registration sequence starts at CSeq 1 and allows one signed
                        // retry; the refresh path keeps the counter and only increments it.
                        _hasRetriedRegisterAuth = false;
                        _registerCSeq = 1;
                    }

                    OnStatusMessage?.Invoke("Enviando registro SIP...");

                    var registerRequest = BuildRegisterRequest(_registrationExpiresSeconds);
                    // Stored before sending so that HandleRegisterResponse can re-sign this same
                    // request when a challenge comes back.
                    _lastRegisterRequest = registerRequest;

                    Console.WriteLine("[Register] Enviando REGISTER inicial...");
                    // Only the send is awaited; success here means the datagram left, and whether
                    // registration worked is decided later in HandleRegisterResponse.
                    await SendSipRequest(registerRequest);
                }
                catch (Exception ex)
                {
                    OnStatusMessage?.Invoke("Error de registro: " + ex.Message);
                    Console.WriteLine("[Register] Error: " + ex.Message);
                    _isRegistered = false;
                    OnRegistrationStateChanged?.Invoke(false);
                }
            });
        }

        /// <summary>
        /// Builds an unsigned REGISTER for user@domain with the current CSeq, a Contact pointing at
        /// the SIP socket and the given Expires; 0 asks the registrar to drop the binding.
        /// </summary>
        private SIPRequest BuildRegisterRequest(int expiresSeconds)
        {
            if (_registerURI == null)
            {
                throw new InvalidOperationException("URI de registro no configurado.");
            }

            var sipAccountURI = new SIPURI(_username, _domain, null, SIPSchemesEnum.sip);
            var registerURI = new SIPURI(_username, _domain, null, SIPSchemesEnum.sip);

            var fromHeader = new SIPFromHeader(null, sipAccountURI, null);
            var toHeader = new SIPToHeader(null, registerURI, null);

            // From and To both carry the account URI, as a REGISTER for one's own address of
            // record.
            var sipRequest = SIPRequest.GetRequest(SIPMethodsEnum.REGISTER, _registerURI, toHeader, fromHeader);

            // Keeps any Call-ID the library already set and creates one only when it is missing.
            sipRequest.Header.CallId = sipRequest.Header.CallId ?? CallProperties.CreateNewCallId();
            // The CSeq comes from the shared counter, so callers increment it under
            // _registrationLock before building.
            sipRequest.Header.CSeq = _registerCSeq;
            sipRequest.Header.MaxForwards = 70;
            sipRequest.Header.UserAgent = "Softphone/1.0";
            var contactURI = BuildContactURI();
            var contactHeader = new SIPUserField(null, contactURI, null);
            sipRequest.Header.Contact = new List<SIPContactHeader> { new SIPContactHeader(contactHeader) };
            sipRequest.Header.Expires = expiresSeconds;

            return sipRequest;
        }

        private SIPURI BuildContactURI()
        {
            var localIP = GetLocalIPAddress();
            // The socket's real port is used; 5060 appears only when no SIP socket exists.
            var localPort = (_udpListener?.Client.LocalEndPoint as System.Net.IPEndPoint)?.Port ?? 5060;
            var uri = SIPURI.ParseSIPURI($"sip:{_username}@{localIP}:{localPort};transport=udp");
            Console.WriteLine($"[Register] Contact URI: {uri}");
            return uri;
        }

        /// <summary>
        /// Connecting a UDP socket sends nothing but makes the OS choose a route, so LocalEndPoint
        /// shows which local IPv4 address reaches the proxy, or the domain when no proxy is set.
        /// </summary>
        private string GetLocalIPAddress()
        {
            try
            {
                using (var socket = new System.Net.Sockets.Socket(System.Net.Sockets.AddressFamily.InterNetwork, System.Net.Sockets.SocketType.Dgram, System.Net.Sockets.ProtocolType.IP))
                {
                    // The same host GetProxyEndPoint sends to is used, so the address advertised
                    // in Contact and SDP is the one on the path to the server.
                    var destination = !string.IsNullOrWhiteSpace(_proxy) ? _proxy : _domain;
                    socket.Connect(destination, 5060);
                    if (socket.LocalEndPoint is System.Net.IPEndPoint endpoint)
                    {
                        return endpoint.Address.ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[GetLocalIPAddress] Fallback por error: {ex.Message}");
            }

            // Any failure, such as an unresolvable host, falls back to the loopback address, which
            // a remote party cannot reach, so Contact and SDP would then not be usable from
            // outside this machine.
            return "127.0.0.1";
        }

        /// <summary>
        /// Programa la renovación automática del registro antes de que expire
        /// </summary>
        private void ScheduleRegistrationRefresh()
        {
            // Disposing the previous timer first means at most one refresh is ever pending.
            _registrationTimer?.Dispose();

            // Renews at 80% of the expiry but never sooner than 60 s. Example: 3600 gives 2880 s;
            // 60 gives 48, which is raised to 60.
            var refreshIn = Math.Max(60, (int)(_registrationExpiresSeconds * 0.8));
            Console.WriteLine($"[Register] Programando renovación en {refreshIn} segundos");

            // One-shot timer: the next refresh is scheduled only when the renewed REGISTER gets a
            // 2xx, so a renewal that fails or gets no answer ends the refresh cycle.
            _registrationTimer = new System.Threading.Timer(_ =>
            {
                // After Disconnect or a failed registration the flag is false and the timer does
                // nothing.
                if (!_isRegistered)
                {
                    return;
                }

                Console.WriteLine("[Register] Renovando registro SIP...");

                _ = Task.Run(async () =>
                {
                    try
                    {
                        lock (_registrationLock)
                        {
                            _hasRetriedRegisterAuth = false;
                            // Unlike Register, the counter is incremented rather than reset, so
                            // the renewal carries a CSeq above the previous REGISTER's.
                            _registerCSeq++;
                        }

                        var registerRequest = BuildRegisterRequest(_registrationExpiresSeconds);
                        _lastRegisterRequest = registerRequest;
                        await SendSipRequest(registerRequest);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"[Register] Error al renovar: {ex.Message}");
                    }
                });
            }, null, TimeSpan.FromSeconds(refreshIn), Timeout.InfiniteTimeSpan);
        }

        /// <summary>
        /// Keeps only digits, '*' and '#'. Example: ' +34 (91) 555-12 ' becomes '349155512'; null,
        /// blank or letter-only input becomes empty, which MakeCall then rejects.
        /// </summary>
        private static string SanitizeDestination(string? destination)
        {
            if (string.IsNullOrWhiteSpace(destination))
            {
                return string.Empty;
            }

            var sanitized = new StringBuilder();
            foreach (var c in destination.Trim())
            {
                if (char.IsDigit(c) || c == '*' || c == '#')
                {
                    sanitized.Append(c);
                }
            }

            return sanitized.ToString();
        }

        /// <summary>
        /// Realiza una llamada SIP
        /// </summary>
        public async void MakeCall(string destination)
        {
            // MakeCall is async void, so callers cannot await it; every exception is caught inside
            // and the outcome is reported only through events.
            var rawDestination = destination;
            destination = SanitizeDestination(destination);
            Console.WriteLine($"[MakeCall] Iniciando llamada. Destino: '{rawDestination}' -> '{destination}'");
            Console.WriteLine($"[MakeCall] Estado registro: {_isRegistered}, UserAgent: {(_userAgent != null ? "OK" : "NULL")}");
            
            // Both registration and the user agent are required; without them the call is refused
            // with a status message and no state changes.
            if (!_isRegistered || _userAgent == null)
            {
                var error = $"No está registrado en el servidor SIP. Registrado: {_isRegistered}, UserAgent: {(_userAgent != null ? "OK" : "NULL")}";
                Console.WriteLine($"[MakeCall] ERROR: {error}");
                OnStatusMessage?.Invoke(error);
                return;
            }

            try
            {
                Console.WriteLine($"[MakeCall] Preparando llamada a: '{destination}'");
                Console.WriteLine($"[MakeCall] Domain: '{_domain}'");
                Console.WriteLine($"[MakeCall] Proxy: '{_proxy}'");

                // Checked after sanitizing, so input made only of letters or symbols is reported
                // as empty or invalid.
                if (string.IsNullOrWhiteSpace(destination))
                {
                    var emptyDestinationError = "El número de destino está vacío o tiene caracteres inválidos";
                    Console.WriteLine($"[MakeCall] ERROR: {emptyDestinationError}");
                    OnStatusMessage?.Invoke(emptyDestinationError);
                    OnCallLog?.Invoke(emptyDestinationError);
                    return;
                }

                // The call log shows the normalized number only when sanitizing changed the input.
                if (rawDestination != destination)
                {
                    OnCallLog?.Invoke("Número normalizado: " + destination);
                }
                
                var message = $"Llamando a {destination}...";
                OnStatusMessage?.Invoke(message);
                OnCallLog?.Invoke(message);

                // Inicializar audio antes de la llamada
                Console.WriteLine($"[MakeCall] Inicializando audio...");
                OnCallLog?.Invoke("Inicializando audio...");
                // Playback starts before the INVITE goes out; device errors inside InitializeAudio
                // are only logged, so a call can proceed without audio.
                InitializeAudio();
                // The RTP socket is bound now so that its real port is written into the SDP offer
                // below.
                EnsureRtpClientBound();

                // Crear URI de destino con formato: sip:<numero>@<dominio>
                var serverHost = !string.IsNullOrWhiteSpace(_domain) ? _domain : _proxy;
                // The To URI uses the same host choice as the Request-URI: domain first, proxy
                // otherwise.
                var destinationURI = new SIPURI(destination, serverHost, null, SIPSchemesEnum.sip);

                Console.WriteLine($"[MakeCall] URI destino: {destinationURI}");
                OnCallLog?.Invoke($"URI SIP creado: {destinationURI}");

                // Crear URI de origen (nuestra identidad)
                var fromURI = new SIPURI(_username, _domain, null, SIPSchemesEnum.sip);
                // The From URI is the account identity; its tag is carried into every ACK, CANCEL,
                // PRACK and BYE for this call.
                Console.WriteLine($"[MakeCall] From URI: {fromURI}");

                // Construir mensaje INVITE manualmente para tener control total
                Console.WriteLine($"[MakeCall] Construyendo mensaje INVITE...");
                
                var fromHeader = new SIPFromHeader(null, fromURI, null);
                var toHeader = new SIPToHeader(null, destinationURI, null);

                // Request-URI: si hay domain, usarlo directamente (como Zoiper); si no, usar proxy
                SIPURI requestURI;
                // The Request-URI host prefers the domain, then the proxy, then the To URI; the
                // datagram itself is always sent to the address GetProxyEndPoint resolves.
                if (!string.IsNullOrWhiteSpace(_domain))
                {
                    // Usar domain directamente - el servidor debería enrutar internamente según configuración
                    requestURI = new SIPURI(destination, _domain, null, SIPSchemesEnum.sip);
                    Console.WriteLine($"[MakeCall] Request-URI usando domain: {requestURI}");
                }
                else if (!string.IsNullOrWhiteSpace(_proxy))
                {
                    // Fallback a proxy si no hay domain
                    requestURI = new SIPURI(destination, _proxy, null, SIPSchemesEnum.sip);
                    Console.WriteLine($"[MakeCall] Request-URI usando proxy (fallback): {requestURI}");
                }
                else
                {
                    requestURI = destinationURI;
                    Console.WriteLine($"[MakeCall] Request-URI usando destinationURI: {requestURI}");
                }

                // The request is built with SIPSorcery types, then its headers are adjusted and it
                // is serialized and sent by this class.
                var inviteRequest = SIPRequest.GetRequest(SIPMethodsEnum.INVITE, requestURI, toHeader, fromHeader);
                
                // Añadir cabeceras importantes
                inviteRequest.Header.CallId = SIPSorcery.SIP.CallProperties.CreateNewCallId();
                // Each call starts at CSeq 1; every signed resend increments it, and that number
                // keys the tracking used to build CANCELs.
                inviteRequest.Header.CSeq = 1;
                inviteRequest.Header.MaxForwards = 70;
                inviteRequest.Header.UserAgent = "Softphone/1.0";
                // InsertHeader serializes and reparses the request, so the returned object
                // replaces the one built above.
                inviteRequest = InsertHeader(inviteRequest, "Supported", "100rel, timer");
                inviteRequest = InsertHeader(inviteRequest, "Allow", "INVITE, ACK, CANCEL, BYE, OPTIONS, PRACK");
                
                // Añadir Contact header (requerido por muchos servidores SIP)
                var contactURI = BuildContactURI();
                var contactHeader = new SIPUserField(null, contactURI, null);
                // The Contact points at the SIP socket so in-dialog requests such as a remote BYE
                // reach the receive loop.
                inviteRequest.Header.Contact = new List<SIPContactHeader> { new SIPContactHeader(contactHeader) };
                
                if (!string.IsNullOrWhiteSpace(_proxy))
                {
                    Console.WriteLine($"[MakeCall] Proxy configurado: {_proxy} (Route header se manejará automáticamente)");
                }

                // Añadir SDP body para anuncio de capacidades de audio (importante para códecs)
                var localIP = GetLocalIPAddress();
                // The offer lists the enabled G.711 codecs at the local address and the RTP port
                // bound above.
                var sdpContent = BuildAudioSdp(localIP, _localRtpPort);
                
                inviteRequest.Body = sdpContent;
                inviteRequest.Header.ContentType = "application/sdp";
                // Content-Length counts UTF-8 bytes of the SDP body, not characters.
                inviteRequest.Header.ContentLength = Encoding.UTF8.GetByteCount(sdpContent);

                Console.WriteLine($"[MakeCall] Mensaje INVITE construido:");
                Console.WriteLine($"[MakeCall] Request-URI: {requestURI}");
                Console.WriteLine($"[MakeCall] From: {fromHeader}");
                Console.WriteLine($"[MakeCall] To: {toHeader}");
                Console.WriteLine($"[MakeCall] Call-ID: {inviteRequest.Header.CallId}");
                
                // Guardar el INVITE para manejar autenticación si es necesario
                _lastInviteRequest = inviteRequest;
                // Every per-call field is reset before sending; values left from the previous call
                // would otherwise steer how this call's responses are matched, tagged or
                // cancelled.
                _inviteAuthAttempts = 0;
                _inviteAuthCompleted = false;
                _inviteFinalResponseReceived = false;
                _outboundHangupRequested = false;
                _outboundRemoteToTag = null;
                _sentInviteRequests.Clear();
                _sentInviteRawByCSeq.Clear();
                _outboundResponseEndpoint = null;
                _outboundPrackCSeq = 0;
                // Forgetting the ended calls here means late responses for them no longer count as
                // terminated once _lastOutboundCallId is overwritten just below.
                _terminatedOutboundCallIds.Clear();
                _terminatedInviteRequests.Clear();
                // _activeInviteCallId makes IsOutboundDialing true; _lastOutboundCallId keeps
                // matching this call after its state is cleared.
                _activeInviteCallId = inviteRequest.Header.CallId;
                _lastOutboundCallId = inviteRequest.Header.CallId;

                // Enviar el mensaje INVITE
                Console.WriteLine($"[MakeCall] Enviando mensaje INVITE...");
                // From here the call exists on the wire, so any later failure also has to clear
                // outbound state and release audio.
                OnCallLog?.Invoke("Enviando INVITE...");
                // Tracked before sending so that a hang-up racing the send can still CANCEL this
                // transaction.
                TrackSentInvite(inviteRequest);
                await SendSipRequest(inviteRequest);
                
                Console.WriteLine($"[MakeCall] INVITE enviado, esperando respuesta del servidor...");
                OnCallLog?.Invoke("INVITE enviado, esperando respuesta...");

                // Dial-started events fire after the send, so the UI sees "Marcando" only once the
                // INVITE has gone out.
                OnStatusMessage?.Invoke("Marcando...");
                OnCallStateChanged?.Invoke(true);
                OnOutgoingDialStarted?.Invoke();
            }
            catch (Exception ex)
            {
                var errorMsg = $"Error al realizar llamada: {ex.Message}";
                Console.WriteLine($"[MakeCall] EXCEPCIÓN: {errorMsg}");
                Console.WriteLine($"[MakeCall] Tipo de excepción: {ex.GetType().Name}");
                Console.WriteLine($"[MakeCall] StackTrace: {ex.StackTrace}");
                if (ex.InnerException != null)
                {
                    Console.WriteLine($"[MakeCall] InnerException: {ex.InnerException.Message}");
                    Console.WriteLine($"[MakeCall] InnerException StackTrace: {ex.InnerException.StackTrace}");
                }
                OnStatusMessage?.Invoke(errorMsg);
                OnCallLog?.Invoke(errorMsg);
                OnOutgoingDialEnded?.Invoke();
                OnCallStateChanged?.Invoke(false);
                // Failure cleanup mirrors a normal end: outbound state cleared, events raised and
                // audio and media released.
                ClearOutboundCallState();
                StopAudio();
            }
        }

        /// <summary>
        /// Inicializa la captura y reproducción de audio
        /// </summary>
        private void InitializeAudio()
        {
            // Creates only what is missing, so it can run for each call; any device error is
            // logged and swallowed and the call continues.
            try
            {
                // Capture and playback both use 8 kHz, 16-bit mono, the PCM format that G.711
                // encodes from and decodes to.
                if (_waveIn == null)
                {
                    // Configurar captura de audio del micrófono (8kHz, 16-bit, mono)
                    // Usar el dispositivo seleccionado si está disponible
                    if (_microphoneDeviceNumber.HasValue)
                    {
                        _waveIn = new WaveInEvent
                        {
                            DeviceNumber = _microphoneDeviceNumber.Value,
                            WaveFormat = new WaveFormat(8000, 16, 1)
                        };
                        Console.WriteLine($"[InitializeAudio] Usando micrófono dispositivo {_microphoneDeviceNumber.Value}");
                    }
                    else
                    {
                        _waveIn = new WaveInEvent
                        {
                            WaveFormat = new WaveFormat(8000, 16, 1)
                        };
                        Console.WriteLine($"[InitializeAudio] Usando micrófono por defecto");
                    }
                    // Captured buffers go to OnMicrophoneDataAvailable; recording itself starts
                    // only when media starts.
                    _waveIn.DataAvailable += OnMicrophoneDataAvailable;
                }

                if (_waveOut == null)
                {
                    // Configurar reproducción de audio en altavoz
                    // Usar el dispositivo seleccionado si está disponible
                    if (_speakerDeviceNumber.HasValue)
                    {
                        _waveOut = new WaveOutEvent
                        {
                            DeviceNumber = _speakerDeviceNumber.Value,
                            DesiredLatency = 100
                        };
                        Console.WriteLine($"[InitializeAudio] Usando altavoz dispositivo {_speakerDeviceNumber.Value}");
                    }
                    else
                    {
                        _waveOut = new WaveOutEvent
                        {
                            DesiredLatency = 100
                        };
                        Console.WriteLine($"[InitializeAudio] Usando altavoz por defecto");
                    }
                }

                // The provider is created once per playback object and Init binds it to _waveOut;
                // StopAudio nulls both, so the next call builds and binds them again.
                if (_audioWaveProvider == null)
                {
                    // Crear buffer para audio entrante (8kHz, 16-bit, mono)
                    _audioWaveProvider = new BufferedWaveProvider(new WaveFormat(8000, 16, 1))
                    {
                        BufferDuration = TimeSpan.FromSeconds(2),
                        DiscardOnBufferOverflow = true
                    };
                    
                    // Init is called only when a new provider is made; a _waveOut created earlier
                    // without a provider would not be initialised here.
                    _waveOut.Init(_audioWaveProvider);
                }

                // Playback runs from dial or answer onwards and plays silence until RTP packets
                // fill the buffer.
                if (_waveOut.PlaybackState != PlaybackState.Playing)
                {
                    _waveOut.Play();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[InitializeAudio] Error al inicializar audio: {ex.Message}");
            }
        }

        /// <summary>
        /// Detiene la reproducción y captura de audio
        /// </summary>
        private void StopAudio()
        {
            // Media stops first so the receive loop no longer writes into the provider when it is
            // released below.
            try
            {
                StopRtpMedia();

                if (_waveIn != null)
                {
                    // Unsubscribing before StopRecording keeps a late buffer from the device out
                    // of OnMicrophoneDataAvailable.
                    _waveIn.DataAvailable -= OnMicrophoneDataAvailable;
                    _waveIn.StopRecording();
                    _waveIn.Dispose();
                    _waveIn = null;
                }

                _waveOut?.Stop();
                _waveOut?.Dispose();
                _waveOut = null;
                // Dropping the provider forces InitializeAudio to create and bind a new one for
                // the next call.
                _audioWaveProvider = null;
            }
            catch (Exception)
            {
                // No relanzar
            }
        }

        /// <summary>
        /// Idempotent: once bound, the same socket and port are kept until StopRtpMedia closes it
        /// and sets the field to null.
        /// </summary>
        private void EnsureRtpClientBound()
        {
            if (_rtpClient != null)
            {
                return;
            }

            // Port 0 lets the OS pick a free port, which is then read back for the SDP.
            _rtpClient = new System.Net.Sockets.UdpClient(0);
            if (_rtpClient.Client.LocalEndPoint is System.Net.IPEndPoint localEp)
            {
                _localRtpPort = localEp.Port;
            }

            Console.WriteLine($"[EnsureRtpClientBound] RTP escuchando en puerto {_localRtpPort}");
        }

        /// <summary>
        /// Reads only the c=IN IP4 address and the m=audio line; a later c= or m=audio line
        /// overwrites an earlier one. Returns null unless both an IPv4 address and a port were
        /// found.
        /// </summary>
        private (System.Net.IPAddress address, int port, int payloadType)? ParseAudioMediaFromSdp(string sdp)
        {
            if (string.IsNullOrWhiteSpace(sdp))
            {
                return null;
            }

            System.Net.IPAddress? connectionAddress = null;
            int? mediaPort = null;
            var payloadType = 0;

            var lines = sdp.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var rawLine in lines)
            {
                var line = rawLine.Trim();
                // Only IPv4 connection lines are read; an IP6 c= line leaves the address null and
                // the parse fails.
                if (line.StartsWith("c=IN IP4 ", StringComparison.OrdinalIgnoreCase))
                {
                    var ipText = line["c=IN IP4 ".Length..].Trim();
                    if (System.Net.IPAddress.TryParse(ipText, out var ip))
                    {
                        connectionAddress = ip;
                    }
                }
                else if (line.StartsWith("m=audio ", StringComparison.OrdinalIgnoreCase))
                {
                    // Example: 'm=audio 40000 RTP/AVP 8 0 101' splits into port 40000 and format
                    // list '8 0 101' from index 3.
                    var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length >= 2 && int.TryParse(parts[1], out var port))
                    {
                        mediaPort = port;
                    }

                    // El primer formato remoto que es un códec habilitado; si no hay ninguno, el primero
                    var enabledPayloadTypes = GetEnabledG711Codecs().Select(c => c.payloadType.ToString()).ToList();
                    // Takes the first remote format that is an enabled G.711 code, else the first
                    // format. Example: with only PCMU enabled, '8 0 101' gives 0; '101 96' gives
                    // 101, which StartRtpMedia then maps to 0.
                    var format = parts.Skip(3).FirstOrDefault(enabledPayloadTypes.Contains) ?? parts.ElementAtOrDefault(3);
                    // A missing or non-numeric format leaves the payload type at 0.
                    if (int.TryParse(format, out var parsedPayloadType))
                    {
                        payloadType = parsedPayloadType;
                    }
                }
            }

            if (connectionAddress == null || mediaPort == null)
            {
                return null;
            }

            return (connectionAddress, mediaPort.Value, payloadType);
        }

        /// <summary>
        /// Called by the answer path, by the ACK of an incoming call and by the 2xx of an outgoing
        /// one; the started flag makes later calls no-ops, so whichever comes first starts media.
        /// </summary>
        private void StartRtpMedia(string? remoteSdp)
        {
            if (string.IsNullOrWhiteSpace(remoteSdp))
            {
                Console.WriteLine("[StartRtpMedia] SDP remoto vacío");
                return;
            }

            lock (_rtpLock)
            {
                // A second start for the same call returns here without touching the socket,
                // counters or loop.
                if (_rtpMediaStarted)
                {
                    return;
                }

                // If the SDP cannot be parsed the call stays up with no media and the flag stays
                // false, so a later call with valid SDP can still start it.
                var parsed = ParseAudioMediaFromSdp(remoteSdp);
                if (parsed == null)
                {
                    Console.WriteLine("[StartRtpMedia] No se pudo parsear SDP remoto");
                    return;
                }

                EnsureRtpClientBound();

                // The SDP address is only the first target; the receive loop switches it to the
                // real source of incoming packets.
                _remoteRtpEndPoint = new System.Net.IPEndPoint(parsed.Value.address, parsed.Value.port);
                // Any payload type other than 8 is sent as PCMU, so outgoing audio is always one
                // of the two G.711 variants.
                _rtpPayloadType = parsed.Value.payloadType == 8 ? 8 : 0;
                _rtpMediaStarted = true;
                // Sequence and timestamp restart at 0 for each media start, as seen by the remote
                // side.
                _rtpSequence = 0;
                _rtpTimestamp = 0;
                // Stale PCM from before this start is discarded so the first packet carries fresh
                // audio.
                lock (_micSendBuffer)
                {
                    _micSendBuffer.Clear();
                }
                _rtpCts = new CancellationTokenSource();
                // The loop gets the token from the new source; StopRtpMedia cancels it and waits
                // briefly for the task.
                _rtpReceiveTask = Task.Run(() => RtpReceiveLoopAsync(_rtpCts.Token));

                Console.WriteLine($"[StartRtpMedia] RTP -> {_remoteRtpEndPoint}, payload={parsed.Value.payloadType}");
                OnCallLog?.Invoke("Audio de llamada iniciado");
            }

            // The microphone starts outside _rtpLock and after the flag is set, so the first
            // captured buffer already finds the socket and remote endpoint.
            if (!_isMuted)
            {
                // Sin micrófono disponible la llamada sigue igualmente
                try
                {
                    // A null or failing capture device leaves the call running with receive-only
                    // audio.
                    _waveIn?.StartRecording();
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[StartRtpMedia] Error al iniciar el micrófono: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Swaps all media state out under the lock, then cancels and closes outside it so the
        /// receive loop, which also takes _rtpLock for each packet, can finish.
        /// </summary>
        private void StopRtpMedia()
        {
            CancellationTokenSource? cts;
            Task? receiveTask;
            System.Net.Sockets.UdpClient? rtpClient;

            lock (_rtpLock)
            {
                // Returns early when media never started and no socket is bound, so the several
                // teardown paths can call it repeatedly.
                if (!_rtpMediaStarted && _rtpClient == null)
                {
                    return;
                }

                cts = _rtpCts;
                receiveTask = _rtpReceiveTask;
                rtpClient = _rtpClient;

                _rtpCts = null;
                _rtpReceiveTask = null;
                // Nulling the field here makes the receive loop's next pass find no client and
                // exit.
                _rtpClient = null;
                _remoteRtpEndPoint = null;
                _rtpMediaStarted = false;
                lock (_micSendBuffer)
                {
                    _micSendBuffer.Clear();
                }
            }

            try
            {
                cts?.Cancel();
                // Waits at most 300 ms; a loop still blocked then is ended by the close below,
                // because its receive fails and the next pass finds _rtpClient null.
                receiveTask?.Wait(300);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[StopRtpMedia] Error al detener recepción RTP: {ex.Message}");
            }

            cts?.Dispose();

            try
            {
                // Closing also frees the port, so the next call binds a new one.
                rtpClient?.Close();
                rtpClient?.Dispose();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[StopRtpMedia] Error al cerrar socket RTP: {ex.Message}");
            }

            // Capture stops but the device object is kept, so unmuting or a later media start can
            // restart it.
            _waveIn?.StopRecording();
        }

        /// <summary>
        /// Re-reads _rtpClient on every pass, so once StopRtpMedia swaps the socket out the loop
        /// breaks.
        /// </summary>
        private async Task RtpReceiveLoopAsync(CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                System.Net.Sockets.UdpClient? client;
                lock (_rtpLock)
                {
                    client = _rtpClient;
                }

                if (client == null)
                {
                    break;
                }

                try
                {
                    // The token passed here lets cancellation interrupt a pending receive as
                    // OperationCanceledException.
                    var result = await client.ReceiveAsync(cancellationToken);
                    // Packets of 12 bytes or less carry nothing after the fixed header, and
                    // packets arriving before a playback buffer exists are dropped.
                    if (result.Buffer.Length <= 12 || _audioWaveProvider == null)
                    {
                        continue;
                    }

                    // The low 7 bits of byte 1 are the payload type; 8 is decoded as A-law and
                    // every other value as mu-law.
                    var payloadType = result.Buffer[1] & 0x7F;
                    // Everything after the 12-byte fixed header is treated as G.711, one byte per
                    // sample. Example: 160 payload bytes become 320 bytes of 16-bit PCM, 20 ms at
                    // 8 kHz.
                    var payloadLength = result.Buffer.Length - 12;
                    var pcm = new byte[payloadLength * 2];

                    for (int i = 0; i < payloadLength; i++)
                    {
                        short sample = payloadType == 8
                            ? NAudio.Codecs.ALawDecoder.ALawToLinearSample(result.Buffer[12 + i])
                            : NAudio.Codecs.MuLawDecoder.MuLawToLinearSample(result.Buffer[12 + i]);

                        // Each decoded sample is written as two bytes in the host's byte order.
                        BitConverter.TryWriteBytes(pcm.AsSpan(i * 2, 2), sample);
                    }

                    // The buffer discards on overflow, so a burst of audio beyond two seconds is
                    // dropped rather than blocking this loop.
                    _audioWaveProvider.AddSamples(pcm, 0, pcm.Length);

                    lock (_rtpLock)
                    {
                        // Outgoing packets go wherever the peer's audio actually comes from, which
                        // may differ from the SDP address when NAT rewrites it.
                        _remoteRtpEndPoint = result.RemoteEndPoint;
                    }
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (ObjectDisposedException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    // Other errors are logged and the loop continues with the next datagram.
                    Console.WriteLine($"[RtpReceiveLoopAsync] Error: {ex.Message}");
                }
            }
        }

        private void OnMicrophoneDataAvailable(object sender, WaveInEventArgs e)
        {
            // Audio is dropped, not buffered, while muted or before media starts, so nothing
            // captured earlier is sent later.
            if (_isMuted || !_rtpMediaStarted || _rtpClient == null || _remoteRtpEndPoint == null)
            {
                return;
            }

            lock (_micSendBuffer)
            {
                // Only the bytes actually recorded are added; the rest of the device buffer is
                // ignored.
                _micSendBuffer.AddRange(e.Buffer.Take(e.BytesRecorded));

                // 320 bytes = 160 samples × 2 bytes = 20 ms at 8 kHz, the frame size
                // BuildRtpPacket's timestamp step assumes.
                const int frameSize = 320; // 20 ms PCM16 @ 8kHz
                // Bytes short of a frame stay buffered for the next callback. Example: 800 bytes
                // give two packets and keep 160 bytes.
                while (_micSendBuffer.Count >= frameSize)
                {
                    var pcmFrame = _micSendBuffer.GetRange(0, frameSize).ToArray();
                    _micSendBuffer.RemoveRange(0, frameSize);

                    // G.711 uses one byte per 16-bit sample, so 320 PCM bytes become a 160-byte
                    // payload.
                    var g711Payload = new byte[pcmFrame.Length / 2];
                    for (int i = 0; i < g711Payload.Length; i++)
                    {
                        short sample = BitConverter.ToInt16(pcmFrame, i * 2);
                        g711Payload[i] = _rtpPayloadType == 8
                            ? NAudio.Codecs.ALawEncoder.LinearToALawSample(sample)
                            : NAudio.Codecs.MuLawEncoder.LinearToMuLawSample(sample);
                    }

                    try
                    {
                        var packet = BuildRtpPacket(g711Payload, payloadType: _rtpPayloadType);
                        // A send error is logged for that frame only; the loop continues with the
                        // next frame.
                        _rtpClient.Send(packet, packet.Length, _remoteRtpEndPoint);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"[OnMicrophoneDataAvailable] Error al enviar RTP: {ex.Message}");
                    }
                }
            }
        }

        /// <summary>
        /// Writes a 12-byte RTP header with version 2 and no padding, extension, CSRC or marker,
        /// followed by the sequence, timestamp and SSRC in big-endian order.
        /// </summary>
        private byte[] BuildRtpPacket(byte[] payload, int payloadType)
        {
            var packet = new byte[12 + payload.Length];
            packet[0] = 0x80; // V=2
            // Masking keeps the marker bit clear so byte 1 holds only the payload type.
            packet[1] = (byte)(payloadType & 0x7F);
            packet[2] = (byte)(_rtpSequence >> 8);
            packet[3] = (byte)(_rtpSequence & 0xFF);
            // The ushort sequence wraps from 65535 to 0.
            _rtpSequence++;

            packet[4] = (byte)(_rtpTimestamp >> 24);
            packet[5] = (byte)(_rtpTimestamp >> 16);
            packet[6] = (byte)(_rtpTimestamp >> 8);
            packet[7] = (byte)(_rtpTimestamp & 0xFF);
            // Advances by 160 per packet because each frame holds 160 samples; the uint wraps at
            // 2^32.
            _rtpTimestamp += 160; // 20ms a 8kHz

            packet[8] = (byte)(_rtpSsrc >> 24);
            packet[9] = (byte)(_rtpSsrc >> 16);
            packet[10] = (byte)(_rtpSsrc >> 8);
            packet[11] = (byte)(_rtpSsrc & 0xFF);

            Buffer.BlockCopy(payload, 0, packet, 12, payload.Length);
            return packet;
        }

        /// <summary>
        /// Cuelga una llamada activa (o cancela una saliente en curso)
        /// </summary>
        public void Hangup()
        {
            // Returns at once; the signalling and cleanup in HangupAsync run on the thread pool.
            _ = Task.Run(HangupAsync);
        }

        /// <summary>
        /// The call state is read before anything is sent, because sending and marking change the
        /// flags it tests.
        /// </summary>
        private async Task HangupAsync()
        {
            try
            {
                var hadPendingIncoming = HasPendingIncomingCall;
                var hadActiveSession = IsCallSessionActive;
                // An outbound attempt counts if it is dialing, connected, or still holds a Call-ID
                // and an INVITE after a final response.
                var hadOutbound = IsOutboundDialing || _isOutboundCallActive ||
                    (!string.IsNullOrEmpty(_activeInviteCallId) && _lastInviteRequest != null);

                // Only one kind of message is sent: a pending incoming call is rejected first,
                // else an answered incoming call gets BYE, else an outbound attempt gets BYE or
                // CANCEL.
                if (hadPendingIncoming)
                {
                    if (!await RejectIncomingCallAsync())
                    {
                        Console.WriteLine("[HangupAsync] No se pudo rechazar llamada entrante pendiente");
                    }
                }
                else if (_isIncomingCallActive)
                {
                    await SendIncomingBye();
                    StopRtpMedia();
                }
                else if (hadOutbound)
                {
                    // After a final response, or once connected, the dialog exists and BYE is
                    // used; before that only a CANCEL can stop the INVITE.
                    if (_isOutboundCallActive || _inviteFinalResponseReceived)
                    {
                        await SendOutboundBye();
                    }
                    else
                    {
                        await SendOutboundCancel();
                    }
                }

                if (hadOutbound)
                {
                    // Set after the BYE or CANCEL is sent, so responses arriving from here on,
                    // such as the 487 to the CANCEL, are treated as belonging to a terminated
                    // call.
                    _outboundHangupRequested = true;
                    MarkOutboundCallTerminated();
                }

                // With no session nothing further is torn down, which lets Disconnect call this
                // path every time.
                if (!hadActiveSession)
                {
                    return;
                }

                // Also hangs up the SIPSorcery agent in case it holds a call.
                _userAgent?.Hangup();
                ClearIncomingCallState();

                if (hadPendingIncoming)
                {
                    OnIncomingCallCancelled?.Invoke();
                }

                // EndOutboundCallSession raises the end events itself, so returning here avoids
                // raising them twice.
                if (hadOutbound)
                {
                    EndOutboundCallSession("Llamada finalizada");
                    return;
                }

                StopAudio();
                OnOutgoingDialEnded?.Invoke();
                OnCallLog?.Invoke("Llamada finalizada");
                // The status line falls back to the registration state once the call is gone.
                OnStatusMessage?.Invoke(_isRegistered ? "Conectado" : "Desconectado");
                OnCallStateChanged?.Invoke(false);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[HangupAsync] Error: {ex.Message}");
                OnCallLog?.Invoke($"Error al colgar: {ex.Message}");
            }
            finally
            {
                // Always lowered, even after an exception, so the next call's responses are not
                // mistaken for a terminated call.
                _outboundHangupRequested = false;
            }
        }

        /// <summary>
        /// Responde a la llamada entrante actual
        /// </summary>
        public void AnswerIncomingCall()
        {
            // Runs on the thread pool; the stored INVITE, its source and tag are copied under the
            // lock and used unlocked below.
            _ = Task.Run(async () =>
            {
                try
                {
                    SIPRequest incomingInvite;
                    System.Net.IPEndPoint remoteEndPoint;
                    string toTag;
                    string remoteSdp;

                    lock (_incomingCallLock)
                    {
                        incomingInvite = _incomingInviteRequest;
                        remoteEndPoint = _incomingRemoteEndPoint;
                        toTag = _incomingToTag;
                        remoteSdp = incomingInvite?.Body;

                        // No INVITE, no source or an already answered call makes the answer a
                        // no-op.
                        if (incomingInvite == null || remoteEndPoint == null || _incomingCallAnswered)
                        {
                            return;
                        }
                    }

                    // Leftover media is stopped before a fresh RTP socket is bound, whose port
                    // goes into the SDP answer.
                    StopRtpMedia();
                    InitializeAudio();
                    EnsureRtpClientBound();

                    var localIP = GetLocalIPAddress();
                    var sdpContent = BuildAudioSdp(localIP, _localRtpPort);

                    var okResponse = SIPResponse.GetResponse(incomingInvite, SIPResponseStatusCodesEnum.Ok, null);
                    // The 180's tag is reused so the 200 OK continues the same dialog the caller
                    // already saw.
                    if (!string.IsNullOrEmpty(toTag) && okResponse.Header.To != null)
                    {
                        okResponse.Header.To.ToTag = toTag;
                    }

                    // The Contact points at the SIP socket, so the caller's later BYE and ACK
                    // reach the receive loop.
                    var contactUser = new SIPUserField(null, BuildContactURI(), null);
                    okResponse.Header.Contact = new List<SIPContactHeader> { new SIPContactHeader(contactUser) };
                    okResponse.Body = sdpContent;
                    okResponse.Header.ContentType = "application/sdp";
                    okResponse.Header.ContentLength = Encoding.UTF8.GetByteCount(sdpContent);

                    // The call is marked answered before sending, so a retransmitted INVITE
                    // arriving meanwhile gets the stored 200 instead of another 180.
                    lock (_incomingCallLock)
                    {
                        _incomingCallAnswered = true;
                        _isIncomingCallActive = true;
                        _incomingAnswerSdp = sdpContent;
                    }

                    // Sent straight to the INVITE's source address, not to the proxy.
                    await SendRawSipMessage(okResponse.ToString(), remoteEndPoint);
                    // Media starts from the offer in the INVITE without waiting for the ACK; the
                    // ACK handler's own start is then a no-op.
                    StartRtpMedia(remoteSdp);

                    OnCallLog?.Invoke("Llamada entrante contestada");
                    OnStatusMessage?.Invoke("En llamada");
                    OnCallStateChanged?.Invoke(true);
                    Console.WriteLine("[AnswerIncomingCall] 200 OK enviado");
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[AnswerIncomingCall] Error: {ex.Message}");
                    OnCallLog?.Invoke($"Error al contestar: {ex.Message}");
                }
            });
        }
        /// <summary>
        /// Rechaza la llamada entrante actual
        /// </summary>
        public void RejectIncomingCall()
        {
            // Runs on the thread pool; UI events are raised only if a pending call was actually
            // rejected.
            _ = Task.Run(async () =>
            {
                try
                {
                    var rejected = await RejectIncomingCallAsync();
                    if (!rejected)
                    {
                        return;
                    }

                    // Clearing happens after the 486 retries finish, so the stored tag and address
                    // are still present while sending.
                    ClearIncomingCallState();
                    OnOutgoingDialEnded?.Invoke();
                    OnIncomingCallCancelled?.Invoke();
                    OnStatusMessage?.Invoke(_isRegistered ? "Conectado" : "Desconectado");
                    OnCallStateChanged?.Invoke(false);
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[RejectIncomingCall] Error: {ex.Message}");
                    OnCallLog?.Invoke($"Error al rechazar: {ex.Message}");
                }
            });
        }

        /// <summary>
        /// Returns false when no incoming INVITE is stored, so callers can skip their cleanup.
        /// </summary>
        private async Task<bool> RejectIncomingCallAsync()
        {
            SIPRequest incomingInvite;
            System.Net.IPEndPoint remoteEndPoint;
            string toTag;

            lock (_incomingCallLock)
            {
                incomingInvite = _incomingInviteRequest;
                remoteEndPoint = _incomingRemoteEndPoint;
                toTag = _incomingToTag;
            }

            if (incomingInvite == null || remoteEndPoint == null)
            {
                return false;
            }

            // Recorded before sending, so a retransmitted INVITE or a CANCEL arriving during the
            // retries gets the same 486.
            MarkIncomingCallTerminated(incomingInvite, toTag, IncomingTerminationKind.Busy);

            // 486 Busy Here al rechazar manualmente (no usar Decline 603)
            await SendIncomingFinalResponse(
                incomingInvite,
                toTag,
                remoteEndPoint,
                SIPResponseStatusCodesEnum.BusyHere,
                retries: 3,
                includeContact: true);
            // The method returns only after all three sends, about 400 ms with the delays between
            // them.
            OnCallLog?.Invoke("Llamada entrante rechazada (ocupado)");
            Console.WriteLine("[RejectIncomingCall] 486 Busy Here enviado");
            return true;
        }

        /// <summary>
        /// Silencia el micrófono
        /// </summary>
        public bool ToggleMute()
        {
            // The flag flips even with no call, so muting beforehand keeps the microphone off when
            // media starts.
            _isMuted = !_isMuted;
            
            if (_waveIn != null)
            {
                if (_isMuted)
                {
                    // Stopping capture is enough to mute, because OnMicrophoneDataAvailable also
                    // checks the flag.
                    _waveIn.StopRecording();
                }
                else
                {
                    // Unmuting restarts capture only while media runs; otherwise StartRtpMedia
                    // starts it later.
                    if (_rtpMediaStarted)
                    {
                        try
                        {
                            _waveIn.StartRecording();
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine($"[ToggleMute] Error al iniciar el micrófono: {ex.Message}");
                        }
                    }
                }
            }

            return _isMuted;
        }

        /// <summary>
        /// Desconecta del servidor SIP
        /// </summary>
        public void Disconnect()
        {
            // El BYE o CANCEL sale antes de limpiar el estado y cerrar el socket; la espera tiene
            // límite porque los manejadores de eventos pueden necesitar el hilo que llama
            Task.Run(HangupAsync).Wait(TimeSpan.FromSeconds(1));
            // Renewal stops before the unregister, so a refresh cannot register the contact again
            // after Expires 0 is sent.
            _registrationTimer?.Dispose();
            _registrationTimer = null;

            // Enviar REGISTER con Expires: 0 para reducir llamadas fantasma
            if (_registerURI != null && _udpListener != null && _isRegistered)
            {
                // The unregister is sent only after a successful registration and while the SIP
                // socket exists.
                try
                {
                    lock (_registrationLock)
                    {
                        _registerCSeq++;
                        _hasRetriedRegisterAuth = false;
                        // The three fields change together: a new CSeq, one allowed signed retry,
                        // and a repeated challenge dropped quietly.
                        _isUnregistering = true;
                    }

                    // Expires 0 asks the registrar to drop this binding; a 2xx for it is
                    // recognised in HandleRegisterResponse by that value.
                    var unregisterRequest = BuildRegisterRequest(0);
                    _lastRegisterRequest = unregisterRequest;
                    // Blocks until the datagram is sent; the registrar's reply is handled later by
                    // the receive loop.
                    SendSipRequest(unregisterRequest).GetAwaiter().GetResult();
                    Console.WriteLine("[Disconnect] REGISTER Expires:0 enviado");
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[Disconnect] Error al desregistrar: {ex.Message}");
                }
            }

            // The local state is cleared whether or not the unregister was sent.
            _isRegistered = false;
            _isUnregistering = false;
            // Both call states are cleared even when HangupAsync did not finish within its
            // one-second wait.
            ClearOutboundCallState();
            ClearIncomingCallState();
            OnRegistrationStateChanged?.Invoke(false);
            OnStatusMessage?.Invoke("Desconectado");
        }

        public void Dispose()
        {
            // Disconnect runs first so the BYE or CANCEL and the unregister go out while the SIP
            // socket is still open.
            Disconnect();
            StopAudio();
            // Closing the SIP socket ends ListenForIncomingSipMessages through
            // ObjectDisposedException.
            _udpListener?.Close();
            _udpListener?.Dispose();
            _sipTransport?.Shutdown();
        }

        /// <summary>
        /// Resuelve el host/IP del proxy a System.Net.IPEndPoint
        /// </summary>
        private System.Net.IPEndPoint GetProxyEndPoint()
        {
            // The host is resolved again on every send; nothing is cached.
            System.Net.IPAddress proxyIP;
            var proxyHost = !string.IsNullOrWhiteSpace(_proxy) ? _proxy : _domain;
            
            // Intentar resolver hostname a IP
            try
            {
                // Only IPv4 is used because the SIP socket was created for IPv4; if DNS fails or
                // returns no IPv4 address, First throws and the catch below runs.
                var hostEntry = System.Net.Dns.GetHostEntry(proxyHost);
                // El socket SIP es IPv4
                proxyIP = hostEntry.AddressList.First(a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork);
            }
            catch
            {
                // Si falla, intentar parsear como IP directamente
                if (!System.Net.IPAddress.TryParse(proxyHost, out proxyIP))
                {
                    // When the host is neither resolvable nor a literal IP, the send fails with
                    // this exception. The destination port is always 5060.
                    throw new InvalidOperationException($"No se pudo resolver el hostname: {proxyHost}");
                }
            }
            
            // Crear IPEndPoint con la IP del proxy y puerto SIP estándar 5060
            return new System.Net.IPEndPoint(proxyIP, 5060);
        }

        /// <summary>
        /// Envía un mensaje SIP (REGISTER, INVITE, etc.) al servidor
        /// </summary>
        private async Task SendSipRequest(SIPRequest sipRequest)
        {
            // If the socket is missing, a new one is created for sending only; the receive loop
            // does not read from it.
            if (_udpListener == null)
            {
                _udpListener = new System.Net.Sockets.UdpClient(0);
            }

            // The SIPSorcery object is serialized to text and sent as one UTF-8 datagram.
            var messageText = sipRequest.ToString();

            // Resolver el host del proxy a IP (usa proxy si está configurado, sino dominio)
            var destinationIPEndPoint = GetProxyEndPoint();
            var messageBytes = System.Text.Encoding.UTF8.GetBytes(messageText);

            // Requests always go to the proxy, or to the domain when no proxy is set, never
            // straight to a dialog peer.
            await _udpListener.SendAsync(messageBytes, messageBytes.Length, destinationIPEndPoint);
            Console.WriteLine($"[SendSipRequest] {sipRequest.Method} enviado a {destinationIPEndPoint}");
        }

        /// <summary>
        /// Envía un mensaje SIP en formato RAW al proxy
        /// </summary>
        private async Task SendRawToProxy(string message)
        {
            // Same creation rule as SendSipRequest, for messages that are already raw text.
            if (_udpListener == null)
            {
                _udpListener = new System.Net.Sockets.UdpClient(0);
            }

            // Resolver el host del proxy a IP (usa proxy si está configurado, sino dominio)
            var destinationIPEndPoint = GetProxyEndPoint();
            // SendRawSipMessage does the actual send, so a null socket here means nothing is sent.
            await SendRawSipMessage(message, destinationIPEndPoint);
            Console.WriteLine($"[SendRawToProxy] Mensaje enviado a {destinationIPEndPoint}");
        }

        /// <summary>
        /// Detecta si el mensaje es una respuesta SIP
        /// </summary>
        private static bool IsSipResponse(string message)
        {
            // Status lines start with 'SIP/2.0' and request lines with a method, so this prefix
            // separates responses from requests.
            return message.TrimStart().StartsWith("SIP/2.0", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Escucha mensajes SIP entrantes desde el listener local
        /// </summary>
        private async Task ListenForIncomingSipMessages()
        {
            // Without a socket there is nothing to read, so the loop never starts.
            if (_udpListener == null)
            {
                return;
            }

            Console.WriteLine($"[ListenForIncomingSipMessages] Listener SIP iniciado");

            try
            {
                // Runs until the socket is disposed; messages are handled one at a time, so a slow
                // handler, such as one waiting through response retries, delays the next datagram.
                while (true)
                {
                    System.Net.Sockets.UdpReceiveResult result;
                    try
                    {
                        // One datagram holds one whole SIP message over UDP.
                        result = await _udpListener.ReceiveAsync();
                    }
                    catch (System.Net.Sockets.SocketException ex)
                    {
                        // Un error de socket (p. ej. el ICMP de un envío a un puerto cerrado) no detiene el listener
                        Console.WriteLine($"[ListenForIncomingSipMessages] Error de socket: {ex.Message}");
                        // A socket error skips that datagram and keeps listening.
                        continue;
                    }

                    var messageText = System.Text.Encoding.UTF8.GetString(result.Buffer);

                    try
                    {
                        // During an outbound session, a raw BYE check runs before parsing so a
                        // remote hang-up is caught by its text.
                        if (HasActiveOutboundCallSession || _isOutboundCallActive)
                        {
                            LogOutboundSipMessage(messageText, result.RemoteEndPoint);

                            if (await TryHandleRawOutboundBye(messageText, result.RemoteEndPoint))
                            {
                                continue;
                            }
                        }

                        if (IsSipResponse(messageText))
                        {
                            // Parse errors fall to the catch below, which tries the text-level
                            // handlers.
                            var response = SIPResponse.ParseSIPResponse(messageText);
                            await HandleSIPResponse(response, result.RemoteEndPoint);
                            continue;
                        }

                        // Intentar parsear como petición SIP entrante
                        var request = SIPRequest.ParseSIPRequest(messageText);
                        // Anything not starting with 'SIP/2.0' is parsed as a request and
                        // dispatched by method.
                        await HandleIncomingSipRequest(request, result.RemoteEndPoint);
                    }
                    catch (Exception parseEx)
                    {
                        Console.WriteLine($"[ListenForIncomingSipMessages] Error al procesar mensaje: {parseEx.Message}");
                        Console.WriteLine($"[ListenForIncomingSipMessages] Mensaje: {messageText.Substring(0, Math.Min(120, messageText.Length))}...");

                        // When parsing fails, text matching is tried so a BYE or a failure
                        // response can still end the outbound call.
                        if (await TryHandleRawOutboundBye(messageText, result.RemoteEndPoint))
                        {
                            continue;
                        }

                        if (await TryHandleRawOutboundFailureResponse(messageText, result.RemoteEndPoint))
                        {
                            continue;
                        }
                    }
                }
            }
            catch (ObjectDisposedException)
            {
                // Dispose closes the socket, which ends the loop here.
                Console.WriteLine($"[ListenForIncomingSipMessages] Listener cerrado");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ListenForIncomingSipMessages] Error: {ex.Message}");
            }
        }

        /// <summary>
        /// Maneja peticiones SIP entrantes (INVITE, BYE, CANCEL, OPTIONS, ACK, NOTIFY)
        /// </summary>
        private async Task HandleIncomingSipRequest(SIPRequest request, System.Net.IPEndPoint remoteEndPoint)
        {
            // OPTIONS and NOTIFY get 200 OK and nothing else happens.
            if (request.Method == SIPMethodsEnum.OPTIONS)
            {
                var response = SIPResponse.GetResponse(request, SIPResponseStatusCodesEnum.Ok, null);
                await SendRawSipMessage(response.ToString(), remoteEndPoint);
                Console.WriteLine($"[HandleIncomingSipRequest] OPTIONS 200 OK -> {remoteEndPoint}");
            }
            else if (request.Method == SIPMethodsEnum.NOTIFY)
            {
                var response = SIPResponse.GetResponse(request, SIPResponseStatusCodesEnum.Ok, null);
                await SendRawSipMessage(response.ToString(), remoteEndPoint);
                Console.WriteLine($"[HandleIncomingSipRequest] NOTIFY 200 OK -> {remoteEndPoint}");
            }
            else if (request.Method == SIPMethodsEnum.INVITE)
            {
                await HandleIncomingInvite(request, remoteEndPoint);
            }
            else if (request.Method == SIPMethodsEnum.BYE)
            {
                var normalizedCallId = NormalizeCallId(request.Header.CallId);

                // A BYE for the current or previous outbound Call-ID ends that call, unless an
                // incoming call is active, in which case it falls to the incoming BYE handling.
                if (MatchesOutboundCallId(normalizedCallId) && !_isIncomingCallActive)
                {
                    await HandleOutboundRemoteBye(request, remoteEndPoint);
                }
                else if (_terminatedOutboundCallIds.Contains(normalizedCallId))
                {
                    // A BYE for a call already ended here is just acknowledged so the far end
                    // stops retransmitting.
                    var response = SIPResponse.GetResponse(request, SIPResponseStatusCodesEnum.Ok, null);
                    await SendRawSipMessage(response.ToString(), remoteEndPoint);
                    Console.WriteLine($"[HandleIncomingSipRequest] BYE 200 OK (llamada ya terminada localmente)");
                }
                else
                {
                    await HandleIncomingBye(request, remoteEndPoint);
                }
            }
            else if (request.Method == SIPMethodsEnum.CANCEL)
            {
                // CANCEL handling answers the CANCEL and, when it matches the ringing call, the
                // INVITE too.
                await HandleIncomingCancel(request, remoteEndPoint);
            }
            else if (request.Method == SIPMethodsEnum.ACK)
            {
                Console.WriteLine($"[HandleIncomingSipRequest] ACK recibido de {remoteEndPoint}");
                // The ACK confirms the 200 OK; media starts here only if the answer path has not
                // already started it.
                if (_isIncomingCallActive)
                {
                    string remoteSdp;
                    lock (_incomingCallLock)
                    {
                        // The remote SDP is taken from the stored INVITE's body, as for the
                        // answer.
                        remoteSdp = _incomingInviteRequest?.Body;
                    }
                    StartRtpMedia(remoteSdp);
                }
            }
            else
            {
                Console.WriteLine($"[HandleIncomingSipRequest] Petición {request.Method} recibida de {remoteEndPoint}");
            }
        }

        private async Task HandleIncomingInvite(SIPRequest request, System.Net.IPEndPoint remoteEndPoint)
        {
            var callId = request.Header.CallId;
            var normalizedCallId = NormalizeCallId(callId);
            // An outbound dial or call in progress makes any new INVITE get 486.
            var busyCurrentCall = HasActiveOutboundCallSession;

            // Retransmisión de INVITE para llamada ya terminada: reenviar respuesta final
            SIPRequest terminatedInvite = null;
            // First check: a retransmission of an INVITE already rejected or cancelled gets its
            // stored final response again, once, with the stored tag.
            string terminatedToTag = null;
            var terminatedReason = IncomingTerminationKind.Cancelled;
            lock (_incomingCallLock)
            {
                if (_terminatedInboundCallIds.Contains(normalizedCallId) &&
                    _terminatedInboundInviteRequests.TryGetValue(normalizedCallId, out terminatedInvite))
                {
                    _terminatedInboundToTags.TryGetValue(normalizedCallId, out terminatedToTag);
                    _terminatedInboundReasons.TryGetValue(normalizedCallId, out terminatedReason);
                }
            }

            if (terminatedInvite != null)
            {
                // Busy replays 486 with a Contact; Cancelled replays 487 without one.
                var statusCode = terminatedReason == IncomingTerminationKind.Busy
                    ? SIPResponseStatusCodesEnum.BusyHere
                    : SIPResponseStatusCodesEnum.RequestTerminated;
                await SendIncomingFinalResponse(
                    terminatedInvite,
                    terminatedToTag,
                    remoteEndPoint,
                    statusCode,
                    retries: 1,
                    includeContact: terminatedReason == IncomingTerminationKind.Busy);
                Console.WriteLine($"[HandleIncomingInvite] INVITE retransmitido para llamada terminada ({normalizedCallId}), {(int)statusCode} reenviado");
                return;
            }

            // Second check: 486 when an answered call exists, an outbound session exists, or a
            // different INVITE is still ringing; the same Call-ID passes on as a retransmission.
            lock (_incomingCallLock)
            {
                var sameIncomingCall = _incomingInviteRequest != null &&
                    NormalizeCallId(_incomingInviteRequest.Header.CallId) == normalizedCallId;
                var incomingBusy = _isIncomingCallActive ||
                    busyCurrentCall ||
                    (_incomingInviteRequest != null && !_incomingCallAnswered && !sameIncomingCall);

                if (incomingBusy)
                {
                    var busy = SIPResponse.GetResponse(request, SIPResponseStatusCodesEnum.BusyHere, null);
                    // Sent on a separate task because an await cannot appear inside a lock block.
                    _ = Task.Run(async () => await SendRawSipMessage(busy.ToString(), remoteEndPoint));
                    return;
                }
            }

            bool answeredRetransmission;
            string answerSdp;
            string existingToTag;

            // Copied under the lock for the retransmission check that follows.
            lock (_incomingCallLock)
            {
                answeredRetransmission = _incomingInviteRequest != null &&
                    NormalizeCallId(_incomingInviteRequest.Header.CallId) == normalizedCallId &&
                    _incomingCallAnswered;
                answerSdp = _incomingAnswerSdp;
                existingToTag = _incomingToTag;
            }

            // Third check: the same Call-ID as the stored INVITE means a retransmission, answered
            // below without creating a new call.
            if (_incomingInviteRequest != null &&
                NormalizeCallId(_incomingInviteRequest.Header.CallId) == normalizedCallId)
            {
                if (answeredRetransmission)
                {
                    // Resends a 200 with the stored SDP and tag for a caller that missed the first
                    // one.
                    if (!string.IsNullOrEmpty(answerSdp))
                    {
                        var okRetransmit = SIPResponse.GetResponse(request, SIPResponseStatusCodesEnum.Ok, null);
                        if (!string.IsNullOrEmpty(existingToTag) && okRetransmit.Header.To != null)
                        {
                            okRetransmit.Header.To.ToTag = existingToTag;
                        }
                        okRetransmit.Body = answerSdp;
                        okRetransmit.Header.ContentType = "application/sdp";
                        okRetransmit.Header.ContentLength = Encoding.UTF8.GetByteCount(answerSdp);
                        await SendRawSipMessage(okRetransmit.ToString(), remoteEndPoint);
                    }
                    return;
                }

                // Retransmisión de INVITE sin contestar: reenviar 180
                if (!string.IsNullOrEmpty(existingToTag))
                {
                    // An unanswered retransmission gets the 180 again with the same tag, so the
                    // caller sees one consistent dialog.
                    var ringingRetransmit = SIPResponse.GetResponse(request, SIPResponseStatusCodesEnum.Ringing, null);
                    // The 180 is built from the retransmitted request, and its To tag is replaced
                    // with the stored one.
                    ringingRetransmit.Header.To!.ToTag = existingToTag;
                    await SendRawSipMessage(ringingRetransmit.ToString(), remoteEndPoint);
                }

                // No new ringing event is raised for a retransmission.
                return;
            }

            lock (_incomingCallLock)
            {
                // A new call is stored before any reply, so a CANCEL or BYE arriving meanwhile can
                // match it.
                _incomingInviteRequest = request;
                _incomingRemoteEndPoint = remoteEndPoint;
                _incomingCallAnswered = false;
                _incomingAnswerSdp = null;
            }
            
            // Enviar 100 Trying
            var trying = SIPResponse.GetResponse(request, SIPResponseStatusCodesEnum.Trying, null);
            // 100 Trying stops the caller from retransmitting the INVITE while ringing begins.
            await SendRawSipMessage(trying.ToString(), remoteEndPoint);
            
            // Enviar 180 Ringing
            var ringing = SIPResponse.GetResponse(request, SIPResponseStatusCodesEnum.Ringing, null);
            // The tag on this 180 becomes the local dialog tag for every later response and for a
            // local BYE.
            var toTag = ringing.Header.To?.ToTag;
            lock (_incomingCallLock)
            {
                _incomingToTag = toTag;
            }
            await SendRawSipMessage(ringing.ToString(), remoteEndPoint);
            
            // Mostrar notificación en la UI
            var callerInfo = new IncomingCallInfo
            {
                CallerId = request.Header.From?.FromURI?.User ?? "Desconocido",
                DisplayName = request.Header.From?.FromName ?? string.Empty
            };
            
            // The UI is told only after both provisional responses have been sent.
            Console.WriteLine($"[HandleIncomingInvite] Llamada de {callerInfo.DisplayText}");
            OnCallLog?.Invoke($"Llamada entrante de {callerInfo.DisplayText}");
            OnStatusMessage?.Invoke("Llamada entrante");
            OnIncomingCall?.Invoke(callerInfo);
        }

        /// <summary>
        /// Answers 200 OK before checking the Call-ID, so a stray BYE is acknowledged too.
        /// </summary>
        private async Task HandleIncomingBye(SIPRequest request, System.Net.IPEndPoint remoteEndPoint)
        {
            // Responder 200 OK
            var response = SIPResponse.GetResponse(request, SIPResponseStatusCodesEnum.Ok, null);
            await SendRawSipMessage(response.ToString(), remoteEndPoint);
            
            // Marcar como terminada y limpiar estado de llamada entrante
            SIPRequest? incomingInvite;
            string? toTag;
            lock (_incomingCallLock)
            {
                incomingInvite = _incomingInviteRequest;
                toTag = _incomingToTag;
            }

            // Only a BYE for the stored incoming INVITE ends the incoming call; others stop after
            // the 200.
            if (incomingInvite == null ||
                NormalizeCallId(incomingInvite.Header.CallId) !=
                NormalizeCallId(request.Header.CallId))
            {
                Console.WriteLine($"[HandleIncomingBye] BYE ignorado (Call-ID no coincide con llamada entrante)");
                return;
            }

            // Recorded as Cancelled, so a later retransmitted INVITE for this call gets 487.
            MarkIncomingCallTerminated(incomingInvite, toTag, IncomingTerminationKind.Cancelled);

            ClearIncomingCallState();
            // StopAudio also calls StopRtpMedia; that second call returns early because media is
            // already stopped.
            StopRtpMedia();
            StopAudio();
            OnCallLog?.Invoke("Llamada entrante finalizada (BYE remoto)");
            OnStatusMessage?.Invoke("Conectado");
            OnCallStateChanged?.Invoke(false);
            OnIncomingCallCancelled?.Invoke();
            Console.WriteLine($"[HandleIncomingBye] BYE procesado");
        }

        /// <summary>
        /// The CANCEL always gets 200 OK; the INVITE it targets gets a separate final response.
        /// </summary>
        private async Task HandleIncomingCancel(SIPRequest request, System.Net.IPEndPoint remoteEndPoint)
        {
            // Responder 200 OK al CANCEL
            var response = SIPResponse.GetResponse(request, SIPResponseStatusCodesEnum.Ok, null);
            await SendRawSipMessage(response.ToString(), remoteEndPoint);

            var normalizedCancelCallId = NormalizeCallId(request.Header.CallId);
            SIPRequest? incomingInvite;
            string? toTag;
            bool alreadyAnswered;
            lock (_incomingCallLock)
            {
                incomingInvite = _incomingInviteRequest;
                toTag = _incomingToTag;
                // Copied under the lock because the answer task may set the answered flag at the
                // same time.
                alreadyAnswered = _incomingCallAnswered;
            }

            // Call-IDs are normalized on both sides so angle brackets or spaces do not break the
            // match.
            var matchesCurrentInvite = incomingInvite != null &&
                NormalizeCallId(incomingInvite.Header.CallId) == normalizedCancelCallId;

            // Enviar 487 Request Terminated al INVITE original (si no se había contestado)
            if (matchesCurrentInvite && !alreadyAnswered)
            {
                // Marked before the three 487 sends, so an INVITE retransmitted during those
                // roughly 400 ms hits the terminated path.
                MarkIncomingCallTerminated(incomingInvite, toTag, IncomingTerminationKind.Cancelled);
                await SendIncomingFinalResponse(
                    incomingInvite,
                    toTag,
                    remoteEndPoint,
                    SIPResponseStatusCodesEnum.RequestTerminated,
                    retries: 3,
                    includeContact: false);
            }
            else if (!string.IsNullOrEmpty(normalizedCancelCallId))
            {
                // A CANCEL for a call already ended gets that call's stored final response once.
                SIPRequest? storedInvite;
                string? storedToTag;
                IncomingTerminationKind storedReason;
                lock (_incomingCallLock)
                {
                    _terminatedInboundInviteRequests.TryGetValue(normalizedCancelCallId, out storedInvite);
                    _terminatedInboundToTags.TryGetValue(normalizedCancelCallId, out storedToTag);
                    _terminatedInboundReasons.TryGetValue(normalizedCancelCallId, out storedReason);
                }

                if (storedInvite != null)
                {
                    var statusCode = storedReason == IncomingTerminationKind.Busy
                        ? SIPResponseStatusCodesEnum.BusyHere
                        : SIPResponseStatusCodesEnum.RequestTerminated;
                    await SendIncomingFinalResponse(
                        storedInvite,
                        storedToTag,
                        remoteEndPoint,
                        statusCode,
                        retries: 1,
                        includeContact: storedReason == IncomingTerminationKind.Busy);
                }
            }

            // The cleanup below needs the CANCEL's Call-ID to match the stored incoming INVITE;
            // any other CANCEL stops here.
            if (!matchesCurrentInvite)
            {
                Console.WriteLine($"[HandleIncomingCancel] CANCEL sin llamada entrante correspondiente ({normalizedCancelCallId})");
                return;
            }

            ClearIncomingCallState();
            OnCallLog?.Invoke("Llamada entrante cancelada");
            OnStatusMessage?.Invoke("Conectado");
            OnIncomingCallCancelled?.Invoke();
            Console.WriteLine($"[HandleIncomingCancel] CANCEL procesado");
        }

        /// <summary>
        /// Códecs G.711 habilitados, en el orden de la configuración (PCMU = 0, PCMA = 8): los
        /// únicos que lleva el audio RTP. Sin ninguno habilitado se usan los dos.
        /// </summary>
        private List<(int payloadType, string name)> GetEnabledG711Codecs()
        {
            // Unknown names are skipped and duplicates are kept. Example: ['G729', 'PCMA'] gives
            // [(8, PCMA)]; ['G729'] gives both defaults.
            var codecs = new List<(int payloadType, string name)>();
            foreach (var codec in _enabledCodecs)
            {
                if (codec.Equals("PCMU", StringComparison.OrdinalIgnoreCase))
                {
                    codecs.Add((0, "PCMU"));
                }
                else if (codec.Equals("PCMA", StringComparison.OrdinalIgnoreCase))
                {
                    codecs.Add((8, "PCMA"));
                }
            }

            // With no G.711 codec enabled, PCMU and PCMA are both offered, so the SDP always
            // carries at least one payload type.
            return codecs.Count > 0 ? codecs : new List<(int payloadType, string name)> { (0, "PCMU"), (8, "PCMA") };
        }

        /// <summary>
        /// SDP de audio de la oferta (INVITE) y de la respuesta (200 OK): los códecs G.711 habilitados.
        /// </summary>
        private string BuildAudioSdp(string localIp, int rtpPort)
        {
            // Example: PCMA then PCMU at port 40000 give 'm=audio 40000 RTP/AVP 8 0' plus rtpmap
            // lines '8 PCMA/8000' and '0 PCMU/8000'; the same body serves the INVITE offer and the
            // 200 answer.
            var codecs = GetEnabledG711Codecs();
            return $"v=0\r\n" +
                   $"o=- 0 0 IN IP4 {localIp}\r\n" +
                   $"s=Softphone Call\r\n" +
                   $"c=IN IP4 {localIp}\r\n" +
                   $"t=0 0\r\n" +
                   $"m=audio {rtpPort} RTP/AVP {string.Join(" ", codecs.Select(c => c.payloadType))}\r\n" +
                   string.Concat(codecs.Select(c => $"a=rtpmap:{c.payloadType} {c.name}/8000\r\n")) +
                   $"a=sendrecv\r\n";
        }

        /// <summary>
        /// Builds the BYE from the stored INVITE with the roles swapped: the caller's From becomes
        /// To, and the INVITE's To with the local tag becomes From.
        /// </summary>
        private async Task SendIncomingBye()
        {
            SIPRequest incomingInvite;
            System.Net.IPEndPoint? remoteEndPoint;

            lock (_incomingCallLock)
            {
                incomingInvite = _incomingInviteRequest;
                remoteEndPoint = _incomingRemoteEndPoint;
            }

            if (incomingInvite == null || remoteEndPoint == null)
            {
                return;
            }

            try
            {
                // The Request-URI is the caller's From URI, falling back to the INVITE's
                // Request-URI; the datagram still goes to the INVITE's source address.
                var requestURI = incomingInvite.Header.From?.FromURI ?? incomingInvite.URI;
                var toHeader = new SIPToHeader(
                    incomingInvite.Header.From?.FromName,
                    incomingInvite.Header.From?.FromURI,
                    incomingInvite.Header.From?.FromTag);
                var fromHeader = new SIPFromHeader(
                    incomingInvite.Header.To?.ToName,
                    incomingInvite.Header.To?.ToURI,
                    _incomingToTag);

                var byeRequest = SIPRequest.GetRequest(SIPMethodsEnum.BYE, requestURI, toHeader, fromHeader);
                byeRequest.Header.CallId = incomingInvite.Header.CallId;
                // Example: an INVITE with CSeq 102 gives a BYE with CSeq 103.
                byeRequest.Header.CSeq = incomingInvite.Header.CSeq + 1;
                byeRequest.Header.MaxForwards = 70;
                byeRequest.Header.UserAgent = "Softphone/1.0";

                // Send errors are logged and swallowed, so HangupAsync continues its cleanup
                // either way.
                await SendRawSipMessage(byeRequest.ToString(), remoteEndPoint);
                Console.WriteLine($"[SendIncomingBye] BYE enviado");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[SendIncomingBye] Error: {ex.Message}");
            }
        }

        /// <summary>
        /// Resets only the live call; the terminated-call memory stays so retransmissions can still
        /// be answered.
        /// </summary>
        private void ClearIncomingCallState()
        {
            lock (_incomingCallLock)
            {
                _incomingInviteRequest = null;
                _incomingRemoteEndPoint = null;
                _incomingToTag = null;
                _incomingAnswerSdp = null;
                _incomingCallAnswered = false;
                _isIncomingCallActive = false;
            }
        }

        private void MarkIncomingCallTerminated(
            SIPRequest invite,
            string toTag,
            IncomingTerminationKind kind)
        {
            var normalized = NormalizeCallId(invite.Header.CallId);
            // A message without a Call-ID cannot be matched later, so it is not recorded.
            if (string.IsNullOrEmpty(normalized))
            {
                return;
            }

            lock (_incomingCallLock)
            {
                // Memory stays small: when ten entries exist, all are wiped before the new one is
                // added, so only recent calls are remembered.
                if (_terminatedInboundCallIds.Count >= 10)
                {
                    _terminatedInboundCallIds.Clear();
                    _terminatedInboundInviteRequests.Clear();
                    _terminatedInboundToTags.Clear();
                    _terminatedInboundReasons.Clear();
                }

                _terminatedInboundCallIds.Add(normalized);
                _terminatedInboundInviteRequests[normalized] = invite;
                _terminatedInboundReasons[normalized] = kind;

                // Without a tag the replayed response carries whatever tag SIPSorcery generates
                // for it.
                if (!string.IsNullOrEmpty(toTag))
                {
                    _terminatedInboundToTags[normalized] = toTag;
                }
            }

            Console.WriteLine($"[MarkIncomingCallTerminated] Call-ID marcado como terminado ({kind}): {normalized}");
        }

        /// <summary>
        /// Sends the same final response `retries` times, 200 ms apart, because a single UDP
        /// datagram may be lost. Example: retries 3 takes about 400 ms.
        /// </summary>
        private async Task SendIncomingFinalResponse(
            SIPRequest invite,
            string? toTag,
            System.Net.IPEndPoint remoteEndPoint,
            SIPResponseStatusCodesEnum statusCode,
            int retries = 1,
            bool includeContact = false)
        {
            for (int attempt = 1; attempt <= retries; attempt++)
            {
                // The response is rebuilt on each attempt, so the same tag and optional Contact
                // are applied every time.
                var response = SIPResponse.GetResponse(invite, statusCode, null);
                if (!string.IsNullOrEmpty(toTag) && response.Header.To != null)
                {
                    response.Header.To.ToTag = toTag;
                }

                if (includeContact)
                {
                    // The Contact is added only for 486, matching what the replay paths send for a
                    // Busy termination.
                    var contactHeader = new SIPUserField(null, BuildContactURI(), null);
                    response.Header.Contact = new List<SIPContactHeader>
                    {
                        new SIPContactHeader(contactHeader)
                    };
                }

                await SendRawSipMessage(response.ToString(), remoteEndPoint);
                if (attempt < retries)
                {
                    await Task.Delay(200);
                }
            }

            Console.WriteLine($"[SendIncomingFinalResponse] {(int)statusCode} enviado a {remoteEndPoint} (intentos={retries})");
        }

        /// <summary>
        /// _lastOutboundCallId, the terminated sets and _outboundPrackCSeq are left untouched;
        /// MakeCall resets the PRACK counter and sets a new Call-ID.
        /// </summary>
        private void ClearOutboundCallState()
        {
            _lastInviteRequest = null;
            _activeInviteCallId = null;
            _inviteAuthAttempts = 0;
            _inviteAuthCompleted = false;
            _inviteFinalResponseReceived = false;
            _outboundRemoteToTag = null;
            _isOutboundCallActive = false;
            _sentInviteRequests.Clear();
            _sentInviteRawByCSeq.Clear();
            _outboundResponseEndpoint = null;
        }

        private void MarkOutboundCallTerminated()
        {
            // Both a Call-ID and an INVITE are needed, because the stored INVITE is what late 2xx
            // or failure responses are ACKed against.
            if (string.IsNullOrEmpty(_activeInviteCallId) || _lastInviteRequest == null)
            {
                return;
            }

            var normalized = NormalizeCallId(_activeInviteCallId);
            _terminatedOutboundCallIds.Add(normalized);
            _terminatedInviteRequests[normalized] = _lastInviteRequest;

            if (_terminatedOutboundCallIds.Count > 10)
            {
                _terminatedOutboundCallIds.Clear();
                _terminatedInviteRequests.Clear();
            }

            Console.WriteLine($"[MarkOutboundCallTerminated] Call-ID marcado como terminado: {_activeInviteCallId}");
        }

        /// <summary>
        /// Single exit for outbound calls: records the Call-ID as ended, clears state, stops audio
        /// and raises the end events; a second call finds nothing active and returns.
        /// </summary>
        private void EndOutboundCallSession(string logMessage, string? statusMessage = null)
        {
            // Any of dialing, connected or a remaining Call-ID counts as a session to close.
            var wasActive = _isOutboundCallActive || IsOutboundDialing || !string.IsNullOrEmpty(_activeInviteCallId);
            _outboundHangupRequested = false;
            if (!wasActive)
            {
                return;
            }

            if (!string.IsNullOrEmpty(_activeInviteCallId))
            {
                // Recording the Call-ID first keeps late responses for it from being treated as an
                // active call once state is cleared.
                MarkOutboundCallTerminated();
            }

            ClearOutboundCallState();
            StopAudio();
            OnOutgoingDialEnded?.Invoke();
            OnCallLog?.Invoke(logMessage);
            OnStatusMessage?.Invoke(statusMessage ?? (_isRegistered ? "Conectado" : "Desconectado"));
            OnCallStateChanged?.Invoke(false);
        }

        private void TrackSentInvite(SIPRequest invite)
        {
            // Any earlier entry with the same CSeq is dropped, so each CSeq is tracked once.
            _sentInviteRequests.RemoveAll(r => r.Header.CSeq == invite.Header.CSeq);
            _sentInviteRequests.Add(invite);
            // The exact text sent is stored, so the CANCEL is built from the request as it went
            // out, including its own Via branch.
            _sentInviteRawByCSeq[invite.Header.CSeq] = invite.ToString();
        }

        /// <summary>
        /// Lines other than To pass through. When a tag is wanted, an existing tag is replaced or
        /// one is appended; otherwise every tag is removed. Example: 'To: &lt;sip:200@x&gt;;tag=a'
        /// becomes ';tag=b' with tag b, or 'To: &lt;sip:200@x&gt;' without.
        /// </summary>
        private static string AdjustToHeaderLine(string toLine, bool withToTag, string remoteToTag)
        {
            if (!toLine.StartsWith("To:", StringComparison.OrdinalIgnoreCase))
            {
                return toLine;
            }

            if (withToTag && !string.IsNullOrEmpty(remoteToTag))
            {
                if (toLine.Contains(";tag=", StringComparison.OrdinalIgnoreCase))
                {
                    return System.Text.RegularExpressions.Regex.Replace(
                        toLine,
                        @";tag=[^;\r\n]+",
                        ";tag=" + remoteToTag,
                        System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                }

                return toLine.TrimEnd() + ";tag=" + remoteToTag;
            }

            return System.Text.RegularExpressions.Regex.Replace(
                toLine,
                @";tag=[^;\r\n]+",
                string.Empty,
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Copies the INVITE's header lines up to the blank line, so Via, From, Call-ID and Route
        /// match the INVITE transaction, as a CANCEL requires.
        /// </summary>
        private string BuildCancelRawFromInviteRaw(string inviteRaw, bool withToTag)
        {
            var lines = inviteRaw.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
            var cancel = new StringBuilder();

            if (lines.Length == 0)
            {
                return string.Empty;
            }

            // Example: 'INVITE sip:200@pbx SIP/2.0' becomes 'CANCEL sip:200@pbx SIP/2.0'.
            var firstParts = lines[0].Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (firstParts.Length >= 3)
            {
                cancel.Append($"CANCEL {firstParts[1]} {firstParts[2]}\r\n");
            }
            else
            {
                cancel.Append(lines[0].Replace("INVITE", "CANCEL", StringComparison.OrdinalIgnoreCase));
                cancel.Append("\r\n");
            }

            var reasonAdded = false;
            for (int i = 1; i < lines.Length; i++)
            {
                var line = lines[i];
                // The blank line ends the headers; stopping there drops the SDP body.
                if (string.IsNullOrEmpty(line))
                {
                    break;
                }

                // Content headers are dropped and a zero Content-Length is added at the end.
                if (line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase) ||
                    line.StartsWith("Content-Type:", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (line.StartsWith("To:", StringComparison.OrdinalIgnoreCase))
                {
                    line = AdjustToHeaderLine(line, withToTag, _outboundRemoteToTag);
                }

                // Example: 'CSeq: 2 INVITE' becomes 'CSeq: 2 CANCEL'; the number must equal the
                // INVITE's for the CANCEL to match its transaction.
                if (line.StartsWith("CSeq:", StringComparison.OrdinalIgnoreCase))
                {
                    var cseqParts = line.Split(':', 2);
                    if (cseqParts.Length == 2)
                    {
                        var value = cseqParts[1].Trim();
                        var seqNo = value.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? value;
                        line = $"CSeq: {seqNo} CANCEL";
                    }
                }

                if (line.StartsWith("Reason:", StringComparison.OrdinalIgnoreCase))
                {
                    reasonAdded = true;
                }

                cancel.Append(line);
                cancel.Append("\r\n");
            }

            // A Reason header is added only when the INVITE did not already carry one.
            if (!reasonAdded)
            {
                cancel.Append("Reason: SIP;cause=487;text=Cancelled\r\n");
            }

            cancel.Append("Content-Length: 0\r\n\r\n");
            return cancel.ToString();
        }

        /// <summary>
        /// Each CANCEL is sent three times, 200 ms apart, to the proxy and also to the last
        /// response source when known, so up to six datagrams go out per variant.
        /// </summary>
        private async Task SendCancelRaw(string inviteRaw, bool withToTag, int cSeq)
        {
            string cancelRaw = BuildCancelRawFromInviteRaw(inviteRaw, withToTag);

            // An empty INVITE text yields nothing to send.
            if (string.IsNullOrWhiteSpace(cancelRaw))
            {
                return;
            }

            for (int attempt = 1; attempt <= 3; attempt++)
            {
                await SendRawToProxy(cancelRaw);
                if (_outboundResponseEndpoint != null)
                {
                    await SendRawSipMessage(cancelRaw, _outboundResponseEndpoint);
                }

                if (attempt < 3)
                {
                    await Task.Delay(200);
                }
            }

            Console.WriteLine($"[SendOutboundCancel] CANCEL enviado CSeq={cSeq}, ToTag={(withToTag ? _outboundRemoteToTag : "ninguno")}");
            Console.WriteLine($"[SendOutboundCancel] Mensaje:\n{cancelRaw}");
        }

        private async Task SendOutboundCancel()
        {
            // Enviar CANCEL para cada INVITE enviado (por CSeq), del más reciente al más antiguo
            if (_sentInviteRawByCSeq.Count == 0 && _lastInviteRequest != null)
            {
                // Falls back to the current INVITE when nothing was tracked.
                _sentInviteRawByCSeq[_lastInviteRequest.Header.CSeq] = _lastInviteRequest.ToString();
            }

            if (_sentInviteRawByCSeq.Count == 0)
            {
                return;
            }

            // Newest CSeq first; every tracked INVITE, including those answered by a challenge,
            // gets its own CANCEL.
            foreach (var entry in _sentInviteRawByCSeq.OrderByDescending(kvp => kvp.Key))
            {
                await SendCancelRaw(entry.Value, withToTag: false, cSeq: entry.Key);
                // Once a remote tag is known, a tagged copy is sent as well, so each CSeq is
                // cancelled in both forms.
                if (!string.IsNullOrEmpty(_outboundRemoteToTag))
                {
                    await SendCancelRaw(entry.Value, withToTag: true, cSeq: entry.Key);
                }
            }

            OnCallLog?.Invoke("Llamada cancelada");
        }

        private async Task SendOutboundBye()
        {
            if (_lastInviteRequest == null)
            {
                return;
            }

            // toHeader is the INVITE's own header object, so setting the tag also changes the
            // stored INVITE.
            var toHeader = _lastInviteRequest.Header.To;
            if (!string.IsNullOrEmpty(_outboundRemoteToTag) && toHeader != null)
            {
                toHeader.ToTag = _outboundRemoteToTag;
            }

            // The BYE reuses the INVITE's Request-URI and From; the remote Contact is not used.
            var byeRequest = SIPRequest.GetRequest(
                SIPMethodsEnum.BYE,
                _lastInviteRequest.URI,
                toHeader,
                _lastInviteRequest.Header.From);
            byeRequest.Header.CallId = _lastInviteRequest.Header.CallId;
            // Example: INVITE CSeq 2 with one PRACK sent gives BYE CSeq 4.
            byeRequest.Header.CSeq = _lastInviteRequest.Header.CSeq + _outboundPrackCSeq + 1;
            byeRequest.Header.CSeqMethod = SIPMethodsEnum.BYE;
            byeRequest.Header.MaxForwards = 70;
            byeRequest.Header.UserAgent = "Softphone/1.0";

            // Sent to the proxy like every other request.
            await SendSipRequest(byeRequest);
            Console.WriteLine("[SendOutboundBye] BYE enviado");
            OnCallLog?.Invoke("BYE enviado");
        }

        private async Task HandleOutboundRemoteBye(SIPRequest request, System.Net.IPEndPoint remoteEndPoint)
        {
            // The 200 OK goes to the BYE's source address before the Call-ID is checked again.
            var response = SIPResponse.GetResponse(request, SIPResponseStatusCodesEnum.Ok, null);
            await SendRawSipMessage(response.ToString(), remoteEndPoint);

            Console.WriteLine($"[HandleOutboundRemoteBye] BYE recibido Call-ID={request.Header.CallId}");

            // Checked again here although the dispatcher already matched the Call-ID.
            if (!MatchesOutboundCallId(request.Header.CallId))
            {
                Console.WriteLine("[HandleOutboundRemoteBye] BYE ignorado (Call-ID no coincide con llamada saliente)");
                return;
            }

            // Ends the session whether it was still ringing or connected.
            EndOutboundCallSession("Llamada finalizada (remoto colgó)");
        }

        private async Task SendRawSipMessage(string message, System.Net.IPEndPoint remoteEndPoint)
        {
            // Does nothing when the socket is gone, as after Dispose.
            if (_udpListener == null)
            {
                return;
            }

            var messageBytes = System.Text.Encoding.UTF8.GetBytes(message);
            await _udpListener.SendAsync(messageBytes, messageBytes.Length, remoteEndPoint);
        }

        /// <summary>
        /// Maneja respuestas SIP del servidor al REGISTER y otros request
        /// </summary>
        private async Task HandleSIPResponse(SIPResponse response, System.Net.IPEndPoint? remoteEndPoint = null)
        {
            // Routed by CSeq method, since one socket carries responses to REGISTER, INVITE,
            // CANCEL and BYE alike.
            var cSeqMethod = response.Header.CSeqMethod;
            var responseCallId = NormalizeCallId(response.Header.CallId);
            Console.WriteLine($"[HandleSIPResponse] {cSeqMethod} {response.StatusCode} {response.ReasonPhrase} Call-ID={responseCallId}");

            if (cSeqMethod == SIPMethodsEnum.REGISTER)
            {
                await HandleRegisterResponse(response);
            }
            else if (cSeqMethod == SIPMethodsEnum.INVITE && MatchesOutboundCallId(responseCallId) &&
                     (HasActiveOutboundCallSession || _isOutboundCallActive || IsTerminatedOutboundCall(responseCallId)))
            {
                // INVITE responses are handled only for the current or previous outbound Call-ID,
                // and only while dialing, connected or after local termination; all others are
                // dropped.
                await HandleInviteResponse(response, remoteEndPoint);
            }
            else if (cSeqMethod == SIPMethodsEnum.CANCEL)
            {
                if (response.StatusCode >= 200 && response.StatusCode < 300)
                {
                    Console.WriteLine("[HandleSIPResponse] CANCEL aceptado por el servidor");
                }
                else if (response.StatusCode == 481)
                {
                    // A 481 to the CANCEL leaves the call as it is and waits for the INVITE's own
                    // final response.
                    Console.WriteLine("[HandleSIPResponse] CANCEL 481 - el servidor no encontró la transacción");
                    OnCallLog?.Invoke("CANCEL rechazado (481), esperando 487 del INVITE...");
                }
            }
            else if (cSeqMethod == SIPMethodsEnum.BYE)
            {
                // BYE responses are only logged; the call was already torn down when the BYE was
                // sent.
                Console.WriteLine($"[HandleSIPResponse] BYE {response.StatusCode} {response.ReasonPhrase}");
            }
        }

        /// <summary>
        /// Procesa respuestas al REGISTER, incluyendo desafíos de autenticación
        /// </summary>
        private async Task HandleRegisterResponse(SIPResponse response)
        {
            // 401 comes from the registrar with WWW-Authenticate and 407 from a proxy with
            // Proxy-Authenticate; the matching authorization header is chosen from the same flag.
            if (response.StatusCode == 401 || response.StatusCode == 407)
            {
                // Desafío de autenticación
                var responseText = response.ToString();
                bool isProxyChallenge = response.StatusCode == 407;
                
                string challengeHeader = isProxyChallenge ? "Proxy-Authenticate" : "WWW-Authenticate";
                
                // Extraer directamente de la respuesta completa
                var authChallenge = ExtractHeaderValue(responseText, challengeHeader);
                
                Console.WriteLine($"[HandleRegisterResponse] {response.StatusCode} - {challengeHeader}: {authChallenge}");
                
                // Without a challenge header or a stored REGISTER there is nothing to sign, so
                // registration fails.
                if (string.IsNullOrEmpty(authChallenge) || _lastRegisterRequest == null)
                {
                    OnStatusMessage?.Invoke("Error: no se pudo autenticar el registro");
                    _isRegistered = false;
                    OnRegistrationStateChanged?.Invoke(false);
                    return;
                }

                // A second challenge after a signed resend means the credentials were refused.
                if (_hasRetriedRegisterAuth && !_isUnregistering)
                {
                    OnStatusMessage?.Invoke("Error: autenticación de registro rechazada");
                    OnCallLog?.Invoke("Error: autenticación de registro rechazada");
                    Console.WriteLine("[HandleRegisterResponse] Autenticación falló después de reintento");
                    _isRegistered = false;
                    OnRegistrationStateChanged?.Invoke(false);
                    return;
                }

                // During unregister a repeated challenge is dropped, since Disconnect does not
                // wait for the result.
                if (_hasRetriedRegisterAuth && _isUnregistering)
                {
                    Console.WriteLine("[HandleRegisterResponse] Desregistro sin autenticación adicional");
                    return;
                }

                // The flag is set before resending, so the next challenge to this REGISTER is
                // treated as a rejection.
                _hasRetriedRegisterAuth = true;
                ParseAuthChallenge(authChallenge);

                // Reenviar REGISTER con Authorization
                await ResendRegisterWithAuth(isProxyChallenge);
            }
            else if (response.StatusCode >= 200 && response.StatusCode < 300)
            {
                // A 2xx to the Expires 0 REGISTER only confirms removal and must not set
                // _isRegistered or schedule a refresh.
                if (_lastRegisterRequest?.Header.Expires == 0)
                {
                    Console.WriteLine("[HandleRegisterResponse] Desregistro confirmado");
                    return;
                }

                _isRegistered = true;
                // The expiry comes from the first Contact in the reply, else from the request,
                // else 3600. Example: 120 granted gives a refresh in 96 s.
                _registrationExpiresSeconds = response.Header.Contact?.Count > 0
                    ? response.Header.Contact[0].Expires
                    : _lastRegisterRequest?.Header.Expires ?? 3600;

                // Zero or a negative value becomes 3600, so the refresh delay stays positive.
                if (_registrationExpiresSeconds <= 0)
                {
                    _registrationExpiresSeconds = 3600;
                }

                OnStatusMessage?.Invoke($"Registrado exitosamente");
                OnCallLog?.Invoke($"Registro SIP exitoso (Expires={_registrationExpiresSeconds}s)");
                OnRegistrationStateChanged?.Invoke(true);
                Console.WriteLine($"[HandleRegisterResponse] Registro OK, Expires={_registrationExpiresSeconds}");

                // Each success replaces the pending timer, keeping the refresh cycle going.
                ScheduleRegistrationRefresh();
            }
            else
            {
                if (response.StatusCode == 403)
                {
                    OnStatusMessage?.Invoke("Error: credenciales de registro rechazadas (403)");
                    OnCallLog?.Invoke("Error: credenciales de registro rechazadas (403)");
                }
                else if (response.StatusCode >= 400)
                {
                    OnStatusMessage?.Invoke($"Error de registro: {response.StatusCode} {response.ReasonPhrase}");
                    OnCallLog?.Invoke($"Error de registro: {response.StatusCode} {response.ReasonPhrase}");
                }

                // Any other non-2xx marks registration as failed; the refresh timer then skips
                // renewal.
                _isRegistered = false;
                OnRegistrationStateChanged?.Invoke(false);
            }
        }

        /// <summary>
        /// Example: ' &lt;abc@host&gt; ' becomes 'abc@host'; null or empty becomes empty, which
        /// MatchesOutboundCallId rejects.
        /// </summary>
        private static string NormalizeCallId(string callId)
        {
            if (string.IsNullOrEmpty(callId))
            {
                return string.Empty;
            }

            return callId.Trim().Trim('<', '>');
        }

        /// <summary>
        /// Accepts the active Call-ID or the previous one, so responses and BYEs arriving after
        /// cleanup are still recognised.
        /// </summary>
        private bool MatchesOutboundCallId(string callId)
        {
            var normalized = NormalizeCallId(callId);
            if (string.IsNullOrEmpty(normalized))
            {
                return false;
            }

            if (!string.IsNullOrEmpty(_activeInviteCallId) &&
                normalized == NormalizeCallId(_activeInviteCallId))
            {
                return true;
            }

            return !string.IsNullOrEmpty(_lastOutboundCallId) &&
                normalized == NormalizeCallId(_lastOutboundCallId);
        }

        /// <summary>
        /// True while an INVITE awaits its final response or the call is connected.
        /// </summary>
        private bool HasActiveOutboundCallSession => IsOutboundDialing || _isOutboundCallActive;

        /// <summary>
        /// True only when the response's Call-ID matches and an outbound session is still open.
        /// </summary>
        private bool IsActiveInviteResponse(SIPResponse response)
        {
            var normalized = NormalizeCallId(response.Header.CallId);
            if (!MatchesOutboundCallId(normalized))
            {
                return false;
            }

            return HasActiveOutboundCallSession;
        }

        /// <summary>
        /// While HangupAsync runs, the last Call-ID counts as terminated even before it is added to
        /// the set.
        /// </summary>
        private bool IsTerminatedOutboundCall(string callId)
        {
            var normalized = NormalizeCallId(callId);
            return _terminatedOutboundCallIds.Contains(normalized) ||
                   (_outboundHangupRequested &&
                    normalized == NormalizeCallId(_lastOutboundCallId));
        }

        private static bool IsAuthChallenge(int statusCode) => statusCode == 401 || statusCode == 407;

        /// <summary>
        /// Order matters: challenges for the live call first, then responses for ended calls, which
        /// are only ACKed, then provisionals, then final responses.
        /// </summary>
        private async Task HandleInviteResponse(SIPResponse response, System.Net.IPEndPoint? remoteEndPoint = null)
        {
            var callId = NormalizeCallId(response.Header.CallId);
            var statusCode = response.StatusCode;

            // Records where responses come from so CANCEL and PRACK can also be sent there.
            if (MatchesOutboundCallId(callId) &&
                HasActiveOutboundCallSession &&
                remoteEndPoint != null)
            {
                _outboundResponseEndpoint = remoteEndPoint;
            }

            // A challenge is answered only for the live, matching and not terminated call.
            if (MatchesOutboundCallId(callId) &&
                HasActiveOutboundCallSession &&
                IsAuthChallenge(statusCode) &&
                !IsTerminatedOutboundCall(callId))
            {
                await HandleInviteAuthChallenge(response, statusCode);
                return;
            }

            // For a call ended locally, a late 2xx is ACKed without reviving the call, and a
            // failure is ACKed and closes the session; provisionals and challenges are ignored.
            if (IsTerminatedOutboundCall(callId))
            {
                if (statusCode >= 200 && statusCode < 300)
                {
                    if (_terminatedInviteRequests.TryGetValue(callId, out var invite))
                    {
                        await SendInviteAck(response, invite);
                    }
                    else if (_lastInviteRequest != null &&
                             callId == NormalizeCallId(_lastInviteRequest.Header.CallId))
                    {
                        await SendInviteAck(response, _lastInviteRequest);
                    }
                }
                else if (statusCode >= 400 && !IsAuthChallenge(statusCode))
                {
                    await AckTerminatedInviteIfPossible(response, callId);
                    // Closing here is a no-op when the session was already ended by the hang-up
                    // path.
                    EndOutboundCallSession(GetOutboundFailureMessage(response));
                }

                Console.WriteLine($"[HandleInviteResponse] Ignorando {statusCode} para llamada terminada ({callId})");
                return;
            }

            if (!MatchesOutboundCallId(callId) || !HasActiveOutboundCallSession)
            {
                return;
            }

            if (IsAuthChallenge(statusCode))
            {
                return;
            }

            // Provisionals only inform; a 1xx after a final response is dropped.
            if (statusCode >= 100 && statusCode < 200)
            {
                if (_inviteFinalResponseReceived)
                {
                    Console.WriteLine($"[HandleInviteResponse] Ignorando {statusCode} (respuesta final ya recibida)");
                    return;
                }

                // Any provisional shows the server accepted the INVITE, so a later challenge with
                // the same nonce is treated as a retransmission.
                _inviteAuthCompleted = true;
                if (statusCode == 100)
                {
                    OnCallLog?.Invoke("Servidor procesando llamada...");
                }
                else if (statusCode == 180 || statusCode == 183)
                {
                    OnCallLog?.Invoke($"Timbre: {statusCode} {response.ReasonPhrase}");
                    OnStatusMessage?.Invoke("Timbrando...");
                    // The tag from 180/183 is needed for PRACK, a tagged CANCEL and the BYE.
                    CaptureOutboundToTag(response);
                    // PRACK is sent only when the response carries RSeq, that is when it was sent
                    // reliably under the 100rel option the INVITE lists in Supported.
                    await TrySendPrackAsync(response, remoteEndPoint);
                }

                return;
            }

            // These failure codes end the call even after a final response was seen, ACKing first
            // as a non-2xx final response requires.
            if (statusCode == 486 || statusCode == 603 || statusCode == 487 ||
                statusCode == 480 || statusCode == 408 || statusCode == 404)
            {
                await SendInviteAck(response);
                EndOutboundCallSession(GetOutboundFailureMessage(response));
                return;
            }

            // A repeated 2xx, sent because an ACK was lost, is ACKed again; other repeats are
            // dropped.
            if (_inviteFinalResponseReceived)
            {
                // Un 200 repetido (se perdió el ACK) se confirma de nuevo
                if (statusCode >= 200 && statusCode < 300)
                {
                    await SendInviteAck(response);
                }
                return;
            }

            // Set before the ACK is sent, so a repeat of this response, or a hang-up meanwhile,
            // sees the final state.
            _inviteFinalResponseReceived = true;
            CaptureOutboundToTag(response);

            if (statusCode >= 200 && statusCode < 300)
            {
                await SendInviteAck(response);
                _isOutboundCallActive = true;
                // Media starts from the answer SDP in the 2xx body.
                StartRtpMedia(response.Body);
                OnCallLog?.Invoke($"Llamada establecida: {response.StatusCode}");
                OnStatusMessage?.Invoke("Llamada establecida");
                // OnOutgoingDialEnded marks the end of dialing, not the end of the call.
                OnOutgoingDialEnded?.Invoke();
                OnCallStateChanged?.Invoke(true);
            }
            else if (statusCode == 403)
            {
                await SendInviteAck(response);
                // A 403 to the INVITE ends the attempt with an authentication message rather than
                // the generic error text.
                EndOutboundCallSession("Error: Autenticación rechazada (403)",
                    _isRegistered ? "Conectado" : "Desconectado");
            }
            else if (statusCode >= 400 && !IsAuthChallenge(statusCode))
            {
                await SendInviteAck(response);
                EndOutboundCallSession($"Error: {statusCode} {response.ReasonPhrase}",
                    _isRegistered ? "Conectado" : "Desconectado");
            }
        }

        private async Task HandleInviteAuthChallenge(SIPResponse response, int statusCode)
        {
            // Compares the challenged CSeq with the live INVITE's, to tell old transactions from
            // the current one.
            int responseCSeq = response.Header.CSeq;
            int activeInviteCSeq = _lastInviteRequest?.Header.CSeq ?? 0;

            // Ignorar retransmisiones de 401/407 de transacciones antiguas (CSeq menor al activo)
            if (responseCSeq < activeInviteCSeq)
            {
                // A challenge with a lower CSeq belongs to an INVITE already re-signed.
                Console.WriteLine($"[HandleInviteAuthChallenge] Ignorando {statusCode} CSeq={responseCSeq} (transacción antigua, actual={activeInviteCSeq})");
                return;
            }

            var responseText = response.ToString();
            bool isProxyChallenge = statusCode == 407;
            string challengeHeader = isProxyChallenge ? "Proxy-Authenticate" : "WWW-Authenticate";
            var authChallenge = ExtractHeaderValue(responseText, challengeHeader);

            // Same CSeq after a provisional: a challenge with the same nonce while ringing is a
            // late duplicate; any other is a new demand, and authentication is redone.
            if (_inviteAuthCompleted && responseCSeq == activeInviteCSeq)
            {
                var newNonce = ExtractParameter(authChallenge, "nonce");
                if (!string.IsNullOrEmpty(newNonce) &&
                    newNonce == _lastNonce &&
                    !string.IsNullOrEmpty(_outboundRemoteToTag))
                {
                    Console.WriteLine($"[HandleInviteAuthChallenge] Ignorando {statusCode} retransmitido durante timbre");
                    return;
                }

                if (_inviteAuthCompleted)
                {
                    Console.WriteLine($"[HandleInviteAuthChallenge] Nuevo reto {statusCode} (CSeq={responseCSeq}), re-autenticando...");
                    _inviteAuthCompleted = false;
                }
            }
            else if (_inviteAuthCompleted)
            {
                // A challenge for another CSeq after a provisional is ignored.
                Console.WriteLine($"[HandleInviteAuthChallenge] Ignorando {statusCode} (autenticación ya completada)");
                return;
            }

            OnCallLog?.Invoke($"Autenticación requerida: {statusCode}");

            // Without a challenge header or a stored INVITE nothing can be signed, and the attempt
            // is left as it is.
            if (string.IsNullOrEmpty(authChallenge) || _lastInviteRequest == null)
            {
                OnCallLog?.Invoke("Error: No se puede autenticar la llamada");
                return;
            }

            // At most two signed resends per call. Example: 407, resend with CSeq 2, then 401,
            // resend with CSeq 3; a third challenge ends the call.
            if (_inviteAuthAttempts >= 2)
            {
                EndOutboundCallSession("Error: autenticación de llamada rechazada",
                    _isRegistered ? "Conectado" : "Desconectado");
                return;
            }

            _inviteAuthAttempts++;
            ParseAuthChallenge(authChallenge);
            // 407 means a proxy challenged, so Proxy-Authorization is used; the flag passed is
            // true for 401.
            await ResendInviteWithAuth(!isProxyChallenge);
        }

        private void CaptureOutboundToTag(SIPResponse response)
        {
            // The last non-empty tag is kept; an untagged response does not erase it.
            var toTag = response.Header.To?.ToTag;
            if (!string.IsNullOrEmpty(toTag))
            {
                _outboundRemoteToTag = toTag;
            }
        }

        /// <summary>
        /// Envía ACK para una respuesta INVITE (ACK de error o de confirmación 2xx)
        /// </summary>
        private Task SendInviteAck(SIPResponse response) => SendInviteAck(response, _lastInviteRequest);

        /// <summary>
        /// The ACK reuses the INVITE's URI, From, Call-ID and CSeq number with method ACK, and
        /// takes the To tag from the response so it matches that dialog; errors are logged and
        /// swallowed.
        /// </summary>
        private async Task SendInviteAck(SIPResponse response, SIPRequest? inviteRequest)
        {
            if (inviteRequest == null)
                return;

            try
            {
                // The tag is set on the INVITE's own To header object, so the stored request
                // changes too.
                var toHeader = inviteRequest.Header.To;
                var toTag = response.Header.To?.ToTag;
                if (!string.IsNullOrEmpty(toTag) && toHeader != null)
                {
                    toHeader.ToTag = toTag;
                }

                var ackRequest = SIPRequest.GetRequest(
                    SIPMethodsEnum.ACK, 
                    inviteRequest.URI, 
                    toHeader, 
                    inviteRequest.Header.From);
                ackRequest.Header.CallId = inviteRequest.Header.CallId;
                ackRequest.Header.CSeq = inviteRequest.Header.CSeq;
                ackRequest.Header.CSeqMethod = SIPMethodsEnum.ACK;
                ackRequest.Header.MaxForwards = 70;

                // Sent to the proxy like every other request.
                await SendSipRequest(ackRequest);
                Console.WriteLine($"[SendInviteAck] ACK enviado para respuesta {response.StatusCode}");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[SendInviteAck] Error: {ex.Message}");
            }
        }

        /// <summary>
        /// Procesa el desafío de autenticación Digest del servidor
        /// </summary>
        private void ParseAuthChallenge(string challengeHeader)
        {
            // Formato: Digest realm="ejemplo.com", nonce="abc123", qop="auth"
            _lastRealm = ExtractParameter(challengeHeader, "realm");
            // Values from the latest challenge replace those of any earlier one, whether it came
            // for REGISTER or INVITE.
            _lastNonce = ExtractParameter(challengeHeader, "nonce");
            _lastQop = ExtractParameter(challengeHeader, "qop");
            
            // Without a realm the domain is used, or the proxy when the domain is null.
            if (string.IsNullOrEmpty(_lastRealm))
            {
                _lastRealm = _domain ?? _proxy;
            }

            Console.WriteLine($"[ParseAuthChallenge] realm='{_lastRealm}', nonce='{_lastNonce}', qop='{_lastQop}'");
        }

        /// <summary>
        /// Reenvía el mensaje REGISTER con autenticación
        /// </summary>
        private async Task ResendRegisterWithAuth(bool useProxyAuth)
        {
            // Needs the stored request, a nonce and a realm; otherwise nothing is resent and the
            // registration stays pending.
            if (_lastRegisterRequest == null || string.IsNullOrEmpty(_lastNonce) || string.IsNullOrEmpty(_lastRealm))
            {
                Console.WriteLine("[ResendRegisterWithAuth] Faltan datos de autenticación");
                return;
            }

            // A signed resend is a new transaction, so CSeq rises. Example: 1 becomes 2.
            lock (_registrationLock)
            {
                _registerCSeq++;
                _lastRegisterRequest.Header.CSeq = _registerCSeq;
            }

            var authValue = BuildDigestAuthorization(_lastRegisterRequest, SIPMethodsEnum.REGISTER, useProxyAuth);
            var headerName = useProxyAuth ? "Proxy-Authorization" : "Authorization";
            // The header is spliced into the serialized text and reparsed, so _lastRegisterRequest
            // now holds the signed copy.
            _lastRegisterRequest = InsertAuthHeader(_lastRegisterRequest, headerName, authValue);
            
            Console.WriteLine($"[ResendRegisterWithAuth] Reenviando REGISTER con {headerName}");
            OnStatusMessage?.Invoke("Autenticando registro...");
            
            await SendSipRequest(_lastRegisterRequest);
        }

        /// <summary>
        /// Extrae el valor de un header SIP
        /// </summary>
        private string ExtractHeaderValue(string messageText, string headerName)
        {
            // Buscar el header (ej: WWW-Authenticate: Digest realm="...", nonce="...")
            var pattern = $@"^{headerName}:\s*(.+)$";
            
            // Dividir por \r\n o \n
            var lines = messageText.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
            
            // Each line is checked for 'Name:' at its start, case-insensitively, and the first
            // match is returned trimmed; empty means the header was not found.
            foreach (var line in lines)
            {
                var match = System.Text.RegularExpressions.Regex.Match(line, pattern, System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Multiline);
                if (match.Success)
                {
                    return match.Groups[1].Value.Trim();
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Extrae un parámetro del valor del header (realm, nonce, qop, etc)
        /// </summary>
        private string ExtractParameter(string header, string parameterName)
        {
            // Buscar: realm="valor"
            var pattern = $@"{parameterName}=""([^""]+)""";
            // The quoted form is tried first, then an unquoted value up to a comma or space.
            // Example: 'Digest realm="pbx", nonce="n1", qop="auth"' gives realm pbx, nonce n1 and
            // qop auth.
            var match = System.Text.RegularExpressions.Regex.Match(header, pattern, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            
            if (match.Success)
            {
                return match.Groups[1].Value;
            }

            // Patrón alternativo sin comillas
            pattern = $@"{parameterName}=([^,\s]+)";
            match = System.Text.RegularExpressions.Regex.Match(header, pattern, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            
            if (match.Success)
            {
                return match.Groups[1].Value;
            }

            return string.Empty;
        }

        /// <summary>
        /// Calcula la respuesta Digest para autenticación SIP
        /// </summary>
        private string CalculateDigestResponse(string username, string password, string realm, string nonce, 
                                              string method, string uri, string qop = "auth", 
                                              string nc = "00000001", string cnonce = "")
        {
            // HA1 = MD5(username:realm:password)
            var ha1Input = $"{username}:{realm}:{password}";
            // HA1 binds user, realm and password; HA2 binds method and Request-URI, so the
            // response is valid only for that request.
            var ha1 = CalculateMD5Hash(ha1Input);

            // HA2 = MD5(method:uri)
            var ha2Input = $"{method}:{uri}";
            var ha2 = CalculateMD5Hash(ha2Input);

            string response;
            // Without qop the short form MD5(HA1:nonce:HA2) is used; with qop, nc and cnonce are
            // mixed in.
            if (string.IsNullOrEmpty(qop))
            {
                // Sin qop: response = MD5(HA1:nonce:HA2)
                var responseInput = $"{ha1}:{nonce}:{ha2}";
                response = CalculateMD5Hash(responseInput);
            }
            else
            {
                // Con qop: generar cnonce si no existe
                if (string.IsNullOrEmpty(cnonce))
                {
                    // A 16-character random cnonce is drawn when the caller gave none.
                    cnonce = Guid.NewGuid().ToString("N").Substring(0, 16);
                }

                // response = MD5(HA1:nonce:nc:cnonce:qop:HA2)
                var responseInput = $"{ha1}:{nonce}:{nc}:{cnonce}:{qop}:{ha2}";
                response = CalculateMD5Hash(responseInput);
            }

            return response;
        }

        /// <summary>
        /// Calcula hash MD5
        /// </summary>
        private string CalculateMD5Hash(string input)
        {
            // Hashes the UTF-8 bytes and returns 32 lowercase hex characters, the form Digest
            // expects.
            using (var md5 = System.Security.Cryptography.MD5.Create())
            {
                byte[] inputBytes = System.Text.Encoding.UTF8.GetBytes(input);
                byte[] hashBytes = md5.ComputeHash(inputBytes);
                // Formato hexadecimal en minúsculas 
                return BitConverter.ToString(hashBytes).Replace("-", "").ToLower();
            }
        }

        /// <summary>
        /// Reenvía el INVITE con autenticación
        /// </summary>
        private async Task ResendInviteWithAuth(bool useAuthorizationHeader)
        {
            // Needs the stored INVITE, a nonce and a realm; otherwise nothing is resent and the
            // attempt waits for another response.
            if (_lastInviteRequest == null || string.IsNullOrEmpty(_lastNonce) || string.IsNullOrEmpty(_lastRealm))
            {
                Console.WriteLine("[ResendInviteWithAuth] Faltan datos para autenticación");
                return;
            }

            // Incrementar CSeq para nuevo mensaje
            _lastInviteRequest.Header.CSeq++;

            // The header name follows the challenge: Authorization for 401, Proxy-Authorization
            // for 407.
            string authHeaderName = useAuthorizationHeader ? "Authorization" : "Proxy-Authorization";
            var authValue = BuildDigestAuthorization(_lastInviteRequest, SIPMethodsEnum.INVITE, useAuthorizationHeader);
            // The reparsed copy replaces _lastInviteRequest, so later ACK, BYE and PRACK build on
            // the signed request.
            _lastInviteRequest = InsertAuthHeader(_lastInviteRequest, authHeaderName, authValue);
            
            Console.WriteLine($"[ResendInviteWithAuth] Reenviando INVITE con {authHeaderName} (CSeq={_lastInviteRequest.Header.CSeq})");
            OnCallLog?.Invoke($"Reenviando INVITE con autenticación ({authHeaderName})...");
            
            // Tracked under its new CSeq, so a later CANCEL covers this transaction too.
            TrackSentInvite(_lastInviteRequest);
            await SendSipRequest(_lastInviteRequest);
        }

        private async Task AckTerminatedInviteIfPossible(SIPResponse response, string callId)
        {
            var key = NormalizeCallId(callId);
            // The stored INVITE of the ended call is preferred; the current one serves if the
            // Call-ID still matches it.
            if (_terminatedInviteRequests.TryGetValue(key, out var invite))
            {
                await SendInviteAck(response, invite);
                return;
            }

            if (_lastInviteRequest != null &&
                key == NormalizeCallId(_lastInviteRequest.Header.CallId))
            {
                await SendInviteAck(response, _lastInviteRequest);
            }
        }

        /// <summary>
        /// Common final codes map to user text; any other code is shown as its number.
        /// </summary>
        private static string GetOutboundFailureMessage(SIPResponse response)
        {
            return response.StatusCode switch
            {
                486 => "Destino ocupado (486)",
                603 => "Llamada rechazada (603)",
                480 => "Destino no disponible (480)",
                487 => "Llamada cancelada (487)",
                408 => "Sin respuesta (408)",
                404 => "Número no encontrado (404)",
                _ => $"Llamada finalizada ({response.StatusCode})"
            };
        }

        private string GetDigestUri(SIPRequest request)
        {
            // The digest uri must equal the Request-URI, so the request's own URI string is used.
            return request.URI.ToString();
        }

        private string BuildDigestAuthorization(SIPRequest request, SIPMethodsEnum method, bool useProxyAuth)
        {
            var uri = GetDigestUri(request);
            // Only the first qop option offered is used. Example: 'auth,auth-int' gives 'auth'.
            var qop = string.IsNullOrWhiteSpace(_lastQop)
                ? string.Empty
                : _lastQop.Split(',')[0].Trim();
            // nc is fixed at 00000001 and a new cnonce is drawn for each header.
            var nc = "00000001";
            var cnonce = Guid.NewGuid().ToString("N").Substring(0, 16);
            var digestResponse = CalculateDigestResponse(
                _username, _password, _lastRealm, _lastNonce,
                method.ToString(), uri, qop, nc, cnonce);

            // With qop the header also carries qop, nc and cnonce, which the server needs to
            // recompute the response.
            if (!string.IsNullOrEmpty(qop))
            {
                return $"Digest username=\"{_username}\", realm=\"{_lastRealm}\", nonce=\"{_lastNonce}\", " +
                       $"uri=\"{uri}\", response=\"{digestResponse}\", algorithm=MD5, " +
                       $"qop={qop}, nc={nc}, cnonce=\"{cnonce}\"";
            }

            return $"Digest username=\"{_username}\", realm=\"{_lastRealm}\", nonce=\"{_lastNonce}\", " +
                   $"uri=\"{uri}\", response=\"{digestResponse}\", algorithm=MD5";
        }

        /// <summary>
        /// Works on the serialized text: strips earlier authorization headers, inserts the new one
        /// before Content-Length or at the end of the headers, and reparses, so the result is a new
        /// request object.
        /// </summary>
        private SIPRequest InsertAuthHeader(SIPRequest request, string headerName, string headerValue)
        {
            var rawMessage = request.ToString();

            // Eliminar encabezados de autenticación previos
            foreach (var existing in new[] { "Authorization", "Proxy-Authorization" })
            {
                var existingIndex = rawMessage.IndexOf(existing + ":", StringComparison.OrdinalIgnoreCase);
                while (existingIndex >= 0)
                {
                    var endLineIndex = rawMessage.IndexOf("\r\n", existingIndex, StringComparison.Ordinal);
                    if (endLineIndex <= existingIndex)
                    {
                        break;
                    }

                    // Removes through the line's CRLF. Example: 'Authorization: x\r\n' at index
                    // 120 removes 18 characters.
                    rawMessage = rawMessage.Remove(existingIndex, endLineIndex - existingIndex + 2);
                    existingIndex = rawMessage.IndexOf(existing + ":", StringComparison.OrdinalIgnoreCase);
                }
            }

            var newHeaderLine = headerName + ": " + headerValue + "\r\n";

            // Insertar el header de autenticación antes de Content-Length o antes del final
            var contentLengthIndex = rawMessage.IndexOf("Content-Length:", StringComparison.OrdinalIgnoreCase);
            // Inserting before Content-Length keeps the new line inside the header block.
            if (contentLengthIndex > 0)
            {
                rawMessage = rawMessage.Insert(contentLengthIndex, newHeaderLine);
            }
            else
            {
                // Si no hay Content-Length, insertar antes del final de los headers
                var endHeadersIndex = rawMessage.IndexOf("\r\n\r\n", StringComparison.Ordinal);
                // Without Content-Length, the line goes after the last header's CRLF, before the
                // blank line that ends the headers.
                rawMessage = endHeadersIndex > 0 ? rawMessage.Insert(endHeadersIndex + 2, newHeaderLine) : rawMessage.TrimEnd() + "\r\n" + newHeaderLine;
            }

            // Reparsear el mensaje con autenticación insertada
            return SIPRequest.ParseSIPRequest(rawMessage);
        }

        /// <summary>
        /// Inserta o reemplaza un encabezado SIP en un mensaje
        /// </summary>
        private SIPRequest InsertHeader(SIPRequest request, string headerName, string headerValue)
        {
            // Uses the same splice-and-reparse approach as InsertAuthHeader for one header name;
            // an existing header with that name is removed first, so the call replaces it.
            var rawMessage = request.ToString();

            var newHeaderLine = headerName + ": " + headerValue + "\r\n";

            // Eliminar encabezado existente (si ya está presente)
            var existingIndex = rawMessage.IndexOf(headerName + ":", StringComparison.OrdinalIgnoreCase);
            while (existingIndex >= 0)
            {
                var endLineIndex = rawMessage.IndexOf("\r\n", existingIndex, StringComparison.Ordinal);
                if (endLineIndex <= existingIndex)
                {
                    break;
                }

                // Each removal takes the line's CRLF with it, so no blank line is left inside the
                // headers.
                rawMessage = rawMessage.Remove(existingIndex, endLineIndex - existingIndex + 2);
                existingIndex = rawMessage.IndexOf(headerName + ":", StringComparison.OrdinalIgnoreCase);
            }

            // Insertar el encabezado antes de Content-Length o antes del final
            var contentLengthIndex = rawMessage.IndexOf("Content-Length:", StringComparison.OrdinalIgnoreCase);
            if (contentLengthIndex > 0)
            {
                rawMessage = rawMessage.Insert(contentLengthIndex, newHeaderLine);
            }
            else
            {
                // Si no hay Content-Length, insertar antes del final de los headers
                var endHeadersIndex = rawMessage.IndexOf("\r\n\r\n", StringComparison.Ordinal);
                rawMessage = endHeadersIndex > 0 ? rawMessage.Insert(endHeadersIndex + 2, newHeaderLine) : rawMessage.TrimEnd() + "\r\n" + newHeaderLine;
            }

            // Reparsing gives back a request whose Header object includes the inserted line.
            return SIPRequest.ParseSIPRequest(rawMessage);
        }

        private void LogOutboundSipMessage(string messageText, System.Net.IPEndPoint remoteEndPoint)
        {
            // Logs the first 280 characters on one line by replacing each CRLF with ' | '.
            var compact = messageText.Substring(0, Math.Min(280, messageText.Length))
                .Replace("\r\n", " | ", StringComparison.Ordinal);
            Console.WriteLine($"[SIP-RX] {remoteEndPoint} -> {compact}");
        }

        /// <summary>
        /// Text-level BYE detection used both before parsing and after a parse failure; returns
        /// true only when it consumed the message.
        /// </summary>
        private async Task<bool> TryHandleRawOutboundBye(string messageText, System.Net.IPEndPoint remoteEndPoint)
        {
            if (IsSipResponse(messageText) || (!HasActiveOutboundCallSession && !_isOutboundCallActive))
            {
                return false;
            }

            // Only messages starting with BYE are considered; other requests go on to normal
            // parsing.
            var startsWithBye = messageText.TrimStart().StartsWith("BYE", StringComparison.OrdinalIgnoreCase);
            if (!startsWithBye)
            {
                return false;
            }

            // The Call-ID is read from the raw text, so this works even when full parsing fails.
            var callId = NormalizeCallId(ExtractHeaderValue(messageText, "Call-ID"));
            if (!MatchesOutboundCallId(callId))
            {
                return false;
            }

            Console.WriteLine($"[TryHandleRawOutboundBye] BYE detectado Call-ID={callId}");

            try
            {
                // If parsing fails here the 200 OK is skipped, but the call still ends below.
                var request = SIPRequest.ParseSIPRequest(messageText);
                var response = SIPResponse.GetResponse(request, SIPResponseStatusCodesEnum.Ok, null);
                await SendRawSipMessage(response.ToString(), remoteEndPoint);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[TryHandleRawOutboundBye] Error al responder BYE: {ex.Message}");
            }

            // Ends the session whether it was ringing or connected.
            EndOutboundCallSession("Llamada finalizada (BYE remoto)");
            OnCallLog?.Invoke("Remoto colgó (BYE)");
            return true;
        }

        /// <summary>
        /// Used only for responses that SIPSorcery could not parse, reading the status and headers
        /// from the raw text.
        /// </summary>
        private Task<bool> TryHandleRawOutboundFailureResponse(string messageText, System.Net.IPEndPoint remoteEndPoint)
        {
            if (!IsSipResponse(messageText) ||
                (!HasActiveOutboundCallSession && !_isOutboundCallActive))
            {
                return Task.FromResult(false);
            }

            var callId = NormalizeCallId(ExtractHeaderValue(messageText, "Call-ID"));
            if (!MatchesOutboundCallId(callId))
            {
                return Task.FromResult(false);
            }

            var cSeqHeader = ExtractHeaderValue(messageText, "CSeq");
            // CANCEL replies are skipped, so a CANCEL error does not end the call; the INVITE's
            // own final response does.
            if (cSeqHeader.Contains("CANCEL", StringComparison.OrdinalIgnoreCase))
            {
                return Task.FromResult(false);
            }

            // Example: 'SIP/2.0 486 Busy Here' gives 486.
            var statusMatch = System.Text.RegularExpressions.Regex.Match(
                messageText,
                @"SIP/2\.0\s+(\d{3})",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);

            if (!statusMatch.Success || !int.TryParse(statusMatch.Groups[1].Value, out var statusCode))
            {
                return Task.FromResult(false);
            }

            // Provisional, success and challenge codes are left alone; any other code ends the
            // call.
            if (statusCode >= 100 && statusCode < 300 || statusCode == 401 || statusCode == 407)
            {
                return Task.FromResult(false);
            }

            Console.WriteLine($"[TryHandleRawOutboundFailureResponse] Respuesta final {statusCode} Call-ID={callId}");
            EndOutboundCallSession(GetOutboundFailureMessageFromCode(statusCode));
            OnCallLog?.Invoke($"Llamada finalizada ({statusCode})");
            return Task.FromResult(true);
        }

        private static string GetOutboundFailureMessageFromCode(int statusCode)
        {
            return statusCode switch
            {
                486 => "Destino ocupado (486)",
                603 => "Llamada rechazada (603)",
                480 => "Destino no disponible (480)",
                487 => "Llamada cancelada (487)",
                408 => "Sin respuesta (408)",
                404 => "Número no encontrado (404)",
                _ => $"Llamada finalizada ({statusCode})"
            };
        }

        /// <summary>
        /// Builds the PRACK as raw text; RAck carries the RSeq and the INVITE's CSeq. Example: a
        /// 180 with RSeq 1 to an INVITE with CSeq 2 gives 'RAck: 1 2 INVITE' and PRACK CSeq 3.
        /// </summary>
        private async Task TrySendPrackAsync(SIPResponse response, System.Net.IPEndPoint? remoteEndPoint)
        {
            var responseRaw = response.ToString();
            var rSeqHeader = ExtractHeaderValue(responseRaw, "RSeq");
            if (string.IsNullOrWhiteSpace(rSeqHeader) || _lastInviteRequest == null)
            {
                return;
            }

            // A non-numeric RSeq means no PRACK is sent.
            if (!int.TryParse(rSeqHeader.Trim(), out var rseq))
            {
                return;
            }

            // Incremented before use, so the first PRACK takes the INVITE CSeq plus one.
            _outboundPrackCSeq++;
            var prackCSeq = _lastInviteRequest.Header.CSeq + _outboundPrackCSeq;
            var inviteCSeq = response.Header.CSeq;
            var toTag = response.Header.To?.ToTag ?? _outboundRemoteToTag ?? string.Empty;
            var fromTag = _lastInviteRequest.Header.From?.FromTag ?? string.Empty;
            var callId = _lastInviteRequest.Header.CallId;
            // The Request-URI is the remote Contact from the provisional, falling back to the
            // INVITE's Request-URI.
            var contactUri = response.Header.Contact?.FirstOrDefault()?.ContactURI?.ToString()
                ?? _lastInviteRequest.URI.ToString();
            // To and From come from the INVITE, with the remote tag added to To.
            var requestUri = _lastInviteRequest.Header.To?.ToURI?.ToString() ?? string.Empty;
            var toDisplayName = _lastInviteRequest.Header.To?.ToName ?? string.Empty;
            var fromUri = _lastInviteRequest.Header.From?.FromURI?.ToString() ?? string.Empty;
            var fromDisplayName = _lastInviteRequest.Header.From?.FromName ?? string.Empty;
            var localIp = GetLocalIPAddress();
            var localPort = (_udpListener?.Client.LocalEndPoint as System.Net.IPEndPoint)?.Port ?? 5060;
            // The branch starts with the z9hG4bK prefix and is cut to 24 characters; a new one per
            // PRACK makes it a transaction of its own.
            var branch = $"z9hG4bK-{Guid.NewGuid():N}".Substring(0, 24);

            var prack = new StringBuilder();
            prack.Append($"PRACK {contactUri} SIP/2.0\r\n");
            prack.Append($"Via: SIP/2.0/UDP {localIp}:{localPort};branch={branch}\r\n");
            prack.Append(string.IsNullOrEmpty(fromDisplayName)
                ? $"From: <{fromUri}>;tag={fromTag}\r\n"
                : $"From: \"{fromDisplayName}\" <{fromUri}>;tag={fromTag}\r\n");
            var toHeader = string.IsNullOrEmpty(toDisplayName)
                ? $"<{requestUri}>"
                : $"\"{toDisplayName}\" <{requestUri}>";
            if (!string.IsNullOrEmpty(toTag))
            {
                toHeader += ";tag=" + toTag;
            }
            prack.Append($"To: {toHeader}\r\n");
            prack.Append($"Call-ID: {callId}\r\n");
            prack.Append($"CSeq: {prackCSeq} PRACK\r\n");
            prack.Append($"RAck: {rseq} {inviteCSeq} INVITE\r\n");
            prack.Append("Max-Forwards: 70\r\n");
            prack.Append("User-Agent: Softphone/1.0\r\n");
            prack.Append("Content-Length: 0\r\n\r\n");

            // Sent to the response's source, else the last known response address, else the proxy.
            var destination = remoteEndPoint ?? _outboundResponseEndpoint ?? GetProxyEndPoint();
            await SendRawSipMessage(prack.ToString(), destination);
            Console.WriteLine($"[TrySendPrack] PRACK enviado RSeq={rseq} CSeq={prackCSeq}");
            OnCallLog?.Invoke($"PRACK enviado (RSeq={rseq})");
        }
    }
}
