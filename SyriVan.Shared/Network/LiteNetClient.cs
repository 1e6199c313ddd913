using System.Collections.Concurrent;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using LiteNetLib;
using LiteNetLib.Utils;
using SyriVan.Shared.Messages;
using SyriVan.Shared.Serialization;
using SyriVan.Shared.Signaling;
using SyriVan.Shared.Telemetry;

namespace SyriVan.Shared.Network;

/// <summary>
/// SyriVan LiteNetLib Client - Viewer/Controller with NAT Traversal and Encryption
/// </summary>
public class LiteNetClient : INetEventListener, IDisposable
{
    private NetManager? _netManager;
    private NetPeer? _serverPeer;
    private bool _isRunning;
    private bool _isDisposed;

    // Connection state
    private LiteNetConnectionState _connectionState = LiteNetConnectionState.Disconnected;
    /// <summary>
    /// Counts consecutive auto-reconnects since the last successful connection. Up to 5 are made.
    /// </summary>
    private int _reconnectAttempts = 0;
    private System.Threading.Timer? _reconnectTimer;
    private string? _lastHostAddress;
    private int _lastHostPort;

    // Multi-Candidate Connect — when the controller has both
    // a LAN address and a STUN srflx from the WebSocket relay, we ask LiteNet
    // to dial every known endpoint in parallel and take the first peer that
    // answers. Without this the connect would be pinned to whichever candidate
    // the controller fancied first and would silently fail on the others.
    private readonly HashSet<NetPeer> _racingPeers = new();
    private readonly object _raceLock = new();

    // Encryption
    private SecureChannel? _secureChannel;
    private System.Security.Cryptography.ECDiffieHellman? _ecdh;

    // NAT Traversal
    private IPAddress? _publicIp;
    private int _publicPort;
    private bool _encryptionEnabled;
    private string? _sessionId;
    // ServerCapabilities are read by the UI
    // thread (SendInputWire) and populated by the network thread (handshake
    // complete). Volatile.Read below forces an actual load on every read.
    // Exposed as a public property so callers can branch on
    // DedicatedInputChannel before forwarding an event.
    private int _serverCapsRaw;
    /// <summary>
    /// The cast reads a single int that is written once per accepted handshake. Before that it
    /// reads 0, so no capability flag is set.
    /// </summary>
    public ServerCapabilities ServerCaps => (ServerCapabilities)Volatile.Read(ref _serverCapsRaw);
    private NatType _natType = NatType.Unknown; // Default until first STUN success

    // Cached network context. The profile key is computed once at
    // Initialize time (LAN + public IP are the inputs) and used to load and
    // store the per-network NAT profile.
    private string? _cachedNetworkKey;

    // Statistics
    private long _totalBytesSent = 0;
    private long _totalBytesReceived = 0;
    private int _framesReceived = 0;
    private long _tileFragmentRxCount;

    // Connection telemetry. Captured during STUN discovery +
    // handshake so the success / failure event payload is self-contained once
    // the connection settles. _stunServerUsed is copied from the shared-helper
    // result and exposed via DiscoveryMethod. _hasEverConnected gates the
    // failure event so a routine in-session disconnect is never reported as a
    // connect failure.
    private string? _stunServerUsed;
    private int _stunServersTried;
    private bool _hasEverConnected;
    private bool _connectionReported;

    // Set once the legacy WscTileBatch warning has been logged.
    private int _warnedLegacyBatch;

    // Events
    public event Action<string>? OnLog;
    public event Action? OnConnected;
    public event Action? OnDisconnected;

    /// <summary>
    /// Carries the LiteNetLib reason (ConnectionRejected vs
    /// HostUnreachable vs NetworkUnreachable), a user-readable description and
    /// whether an automatic reconnect will be attempted after 2 s.
    /// </summary>
    public event Action<LiteNetLib.DisconnectReason, string, bool>? OnDisconnectedDetailed;

    // Reassembled tiles are delivered as single-tile batches.
    public event Action<WscTileBatchMessage>? OnWscTileBatch;
    private readonly TileReassembler _tileReassembler = new();
    private DateTime _connectStartedAt = DateTime.MinValue;

    public LiteNetClient()
    {
        // Every reassembled tile is wrapped as a batch of one. The host timestamps are set to
        // zero, and only the client receive time is real.
        _tileReassembler.OnTileComplete += (frameNumber, tile) =>
        {
            var batch = new WscTileBatchMessage
            {
                Tiles = new List<WscTileUpdateMessage> { tile },
                BatchSize = 1,
                FrameNumber = frameNumber,
                HostCaptureTimestamp = 0,
                HostEncodeTimestamp = 0,
                HostSendTimestamp = 0,
                TotalCompressedSize = tile.CompressedSize,
                TotalOriginalSize = tile.OriginalSize
            };
            batch.ClientReceiveTimestamp = System.DateTime.UtcNow.Ticks;

            OnWscTileBatch?.Invoke(batch);
        };
    }
    public event Action<FrameCompleteMessage>? OnFrameComplete;
    public event Action<TileGridInfoMessage>? OnTileGridInfo;
    public event Action<TileManifestMessage>? OnTileManifest; // WSC
    public event Action<WscMoveRectMessage>? OnMoveRect; // WSC - MoveRect optimization
    public event Action<ConnectionEstablishedMessage>? OnConnectionEstablished;
    // Response to UnattendedAttestRequest. Subscribers
    // await this with a timeout to decide between flow branches.
    public event Action<UnattendedAttestResponseMessage>? OnUnattendedAttestResponse;
    // Bidirectional clipboard sync. Inbound side: Host
    // pushes its clipboard when the user copies on the host. Outbound side
    // wired through SendClipboardEvent.
    public event Action<ClipboardEventMessage>? OnClipboardEvent;
    // CaptureStatusMessage. Surfaces "host is using a fallback
    // display" so the UI can render an info banner.
    public event Action<CaptureStatusMessage>? OnCaptureStatus;
    // File transfer. Both directions of the
    // wire pass these events to the shared sender/receiver state machine.
    public event Action<FileTransferStartMessage>? OnFileTransferStart;
    public event Action<FileTransferChunkMessage>? OnFileTransferChunk;
    public event Action<FileTransferAckMessage>? OnFileTransferAck;
    public event Action<FileTransferCompleteMessage>? OnFileTransferComplete;
    public event Action<FileTransferCancelMessage>? OnFileTransferCancel;
    // Generic JSON-RPC tunnel.
    public event Action<RemoteRpcRequestMessage>? OnRemoteRpcRequest;
    public event Action<RemoteRpcResponseMessage>? OnRemoteRpcResponse;
    // Multi-monitor monitor-list response.
    public event Action<MonitorListResponseMessage>? OnMonitorListResponse;
    // Host-to-controller audio frames.
    public event Action<AudioFrameMessage>? OnAudioFrame;

    // Properties
    public LiteNetConnectionState ConnectionState => _connectionState;
    public bool IsConnected => _serverPeer?.ConnectionState == LiteNetLib.ConnectionState.Connected;
    public int Ping => _serverPeer?.Ping ?? 0;
    public IPAddress? PublicIp => _publicIp;
    public int PublicPort => _publicPort;

    /// <summary>
    /// STUN server hostname that actually answered during the
    /// last discovery attempt. Empty when STUN failed or has not yet been
    /// performed. Forwarded into the connection telemetry payload.
    /// </summary>
    public string DiscoveryMethod => _stunServerUsed ?? string.Empty;

    /// <summary>
    /// Symmetric-NAT port-allocation delta as measured by
    /// <see cref="StunClient.ProbeSymmetricDeltaAsync"/>. 0 on a cone NAT or
    /// when the probe did not run.
    /// </summary>
    public int PortAllocationDelta { get; private set; }

    /// <summary>
    /// LiteNetLib's socket port. The STUN reservation uses this same port,
    /// so <see cref="PublicPort"/> refers to this socket's mapping.
    /// </summary>
    public int LocalPort => _netManager?.LocalPort ?? 0;

    /// <summary>
    /// Initialize client with encryption and NAT traversal
    /// </summary>
    public async Task InitializeAsync(bool enableEncryption = true, bool enableNatTraversal = true)
    {
        if (_isDisposed)
            throw new ObjectDisposedException(nameof(LiteNetClient));

        if (_isRunning)
        {
            OnLog?.Invoke("⚠️ Client already initialized");
            return;
        }

        try
        {
            // Initialize encryption
            _encryptionEnabled = enableEncryption;
            if (_encryptionEnabled)
            {
                _secureChannel = new SecureChannel();
                _ecdh = System.Security.Cryptography.ECDiffieHellman.Create();
                // KeySize 256 selects the P-256 curve. The host has to use the same curve for the
                // imported key to derive a shared secret.
                _ecdh.KeySize = 256; // P-256 for NIST compliance
                OnLog?.Invoke("🔐 Encryption enabled (AES-256-GCM + ECDH)");
            }

            // UnsyncedEvents and UnsyncedReceiveEvent make LiteNetLib raise these callbacks on its
            // own thread. PollEvents is then effectively a no-op, and the handlers here run off
            // the UI thread.
            _netManager = new NetManager(this)
            {
                AutoRecycle = true,
                IPv6Enabled = false,
                DisconnectTimeout = SyriVanProtocol.CONNECTION_TIMEOUT,
                PingInterval = SyriVanProtocol.PING_INTERVAL,
                UnconnectedMessagesEnabled = false,
                NatPunchEnabled = true,
                ChannelsCount = SyriVanProtocol.CHANNEL_COUNT,
                EnableStatistics = true,
                AllowPeerAddressChange = true,
                UpdateTime = 10,
                UnsyncedEvents = true,
                UnsyncedReceiveEvent = true,
                ReconnectDelay = 100,
                MaxConnectAttempts = 100_000
            };

            // Reserve the LiteNet port BEFORE STUN detection
            // so the NAT mapping we learn back from the STUN server actually
            // refers to the port LiteNetLib owns.
            int reservedPort = 0;
            if (enableNatTraversal)
            {
                try
                {
                    // A port is taken from the OS here and released when the using block ends.
                    // STUN then runs on it and LiteNetLib binds it afterwards, so the learned
                    // mapping refers to LiteNetLib's socket.
                    using var reservation = new UdpClient(0);
                    reservedPort = ((IPEndPoint)reservation.Client.LocalEndPoint!).Port;
                }
                catch (Exception ex)
                {
                    OnLog?.Invoke($"⚠️ Port reservation failed, falling back: {ex.Message}");
                }
            }

            // NAT failures are logged inside this block and never abort initialization. The client
            // still starts, with no public endpoint and NatType.Unknown.
            if (enableNatTraversal)
            {
                try
                {
                    // STUN discovery happens FIRST so we always know our public
                    // IP:Port, even if our own listen socket later fails to bind.
                    StunDiscoveryResult stun = await StunClient.DiscoverWithFallbackAsync(reservedPort);

                    _stunServersTried = stun.ServersTried.Count;
                    if (stun.Success)
                    {
                        _publicIp = stun.PublicIp;
                        _publicPort = stun.PublicPort;
                        _stunServerUsed = stun.ServerUsed;
                        OnLog?.Invoke($"🌐 Public endpoint: {stun.PublicIp}:{stun.PublicPort} via {stun.ServerUsed} (local port {reservedPort})");
                    }
                    else
                    {
                        OnLog?.Invoke($"⚠️ STUN discovery failed after {_stunServersTried} servers - NAT traversal may not work");

                        // There is no in-band UI signal for
                        // "STUN failed" — the user just sees a "waiting for host"
                        // hang. Send the failure telemetry NOW, before we attempt
                        // any signaling, so the dashboard shows a clean
                        // STUN_DISCOVERY_FAILED cause.
                        var stunError = $"Alle {_stunServersTried} STUN-Server nicht erreichbar — lokales Netzwerk blockiert vermutlich ausgehendes UDP (3478/19302).";
                        // The telemetry call is not awaited, so initialization continues while the
                        // report is sent. _sessionId is still null this early.
                        ConnectionTelemetryReporter.Instance?.ReportFailureAsync(
                            localRole: "client",
                            outcome: "STUN_DISCOVERY_FAILED",
                            sessionId: _sessionId,
                            natType: null,
                            timeToConnectMs: 0,
                            publicIp: null,
                            failureDetail: stunError,
                            platform: ConnectionTelemetryReporter.CurrentPlatform(),
                            hostVersion: ClientVersion(),
                            stunServersTried: _stunServersTried);
                    }

                    // Profile cache. For repeat connects at the same
                    // location we reuse the previously-detected NAT type and
                    // port-allocation delta instead of probing again.
                    _cachedNetworkKey = NetworkProfileCache.ComputeNetworkKey();
                    // Without a network key nothing is loaded or saved. In that case NAT detection
                    // runs on every initialization.
                    NetworkProfile? cachedProfile = _cachedNetworkKey is null
                        ? null
                        : NetworkProfileCache.TryLoad(_cachedNetworkKey);

                    // A cache hit skips both DetectNatTypeAsync and the symmetric probe. A stale
                    // profile is corrected only when a failed connect invalidates it.
                    if (cachedProfile is not null)
                    {
                        _natType            = cachedProfile.NatType;
                        PortAllocationDelta = cachedProfile.PortAllocationDelta;
                        OnLog?.Invoke($"🔍 NAT type cached: {_natType} delta={cachedProfile.PortAllocationDelta} (saved {cachedProfile.SavedAt:O})");
                    }
                    else
                    {
                        // Detect NAT type
                        _natType = await StunClient.DetectNatTypeAsync();
                        OnLog?.Invoke($"🔍 NAT type detected: {_natType}");

                        // On Symmetric NAT, measure the delta between
                        // consecutive port allocations.
                        try
                        {
                            StunClient.SymmetricProbeResult probe = await StunClient.ProbeSymmetricDeltaAsync();
                            // On a non-symmetric result PortAllocationDelta keeps its previous
                            // value, which is 0 on a fresh instance.
                            if (probe.IsSymmetric)
                            {
                                PortAllocationDelta = probe.Delta;
                                OnLog?.Invoke($"🔍 Symmetric NAT — port delta {probe.Delta}");
                            }
                        }
                        catch (Exception probeEx)
                        {
                            // Probe is best-effort — never block startup on it.
                            OnLog?.Invoke($"⚠️ Symmetric-NAT probe threw: {probeEx.Message}");
                        }

                        // Persist for the next connect from this network. We only cache
                        // a confident result; Unknown would just re-trigger probes.
                        if (_cachedNetworkKey is not null && _natType != NatType.Unknown)
                        {
                            NetworkProfileCache.Save(new NetworkProfile(
                                _cachedNetworkKey, _natType, PortAllocationDelta,
                                _stunServerUsed, DateTimeOffset.UtcNow));
                        }
                    }
                }
                catch (Exception ex)
                {
                    OnLog?.Invoke($"⚠️ NAT Traversal error: {ex.Message}");
                }
            }

            // Start on the port we reserved for STUN.
            // If the OS can't rebind the port fall back to 0 so LiteNet still
            // comes up.
            bool started = _netManager.Start(reservedPort);
            if (!started && reservedPort != 0)
            {
                OnLog?.Invoke($"⚠️ Port {reservedPort} taken after reservation; falling back to ephemeral bind");
                started = _netManager.Start();
                // On the ephemeral fallback the STUN-learned public port no longer belongs to this
                // socket, so it is cleared. _publicIp is kept.
                _publicPort = 0;
            }
            if (!started)
                throw new InvalidOperationException("LiteNetLib NetManager.Start returned false");

            _isRunning = true;
            OnLog?.Invoke($"✅ LiteNetClient initialized (local port {_netManager.LocalPort})");

            // Configure socket buffers
            ConfigureSocketBuffers();
        }
        catch (Exception ex)
        {
            OnLog?.Invoke($"❌ Error initializing LiteNetClient: {ex.Message}");
            throw;
        }
    }

    /// <summary>
    /// Connect to a host
    /// </summary>
    /// <param name="hostAddress">Host IP address</param>
    /// <param name="port">Host port (default: 9050)</param>
    public void Connect(string hostAddress, int port = SyriVanProtocol.DEFAULT_HOST_PORT)
    {
        if (!_isRunning)
        {
            OnLog?.Invoke("⚠️ Client not initialized - call Initialize() first");
            return;
        }

        if (IsConnected)
        {
            OnLog?.Invoke("⚠️ Already connected to host");
            return;
        }

        try
        {
            // Remember target so OnPeerDisconnected can schedule
            // an automatic reconnect if the session drops unexpectedly.
            _lastHostAddress = hostAddress;
            _lastHostPort = port;
            _connectionState = LiteNetConnectionState.Connecting;
            _connectStartedAt = DateTime.UtcNow;
            _connectionReported = false;
            OnLog?.Invoke($"🔌 Connecting to {hostAddress}:{port}...");

            // The returned peer is stored before the handshake, so IsConnected stays false until
            // LiteNetLib reports it connected.
            _serverPeer = _netManager!.Connect(hostAddress, port, string.Empty);
        }
        catch (Exception ex)
        {
            _connectionState = LiteNetConnectionState.Failed;
            OnLog?.Invoke($"❌ Connection failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Connect to a host using a list of <see cref="CandidateInfo"/> endpoints
    /// raced in parallel by LiteNetLib. The first peer to complete the
    /// handshake wins; all other peers are disconnected as soon as the winner
    /// is detected in <see cref="OnPeerConnected"/>.
    ///
    /// For LAN-only LiteNet there is at most ONE candidate, so this behaves
    /// exactly like <see cref="Connect"/>. For WAN connects the relay's
    /// candidate bundle is handed straight here.
    /// </summary>
    public void ConnectMultiple(IReadOnlyList<CandidateInfo> candidates)
    {
        if (!_isRunning)
        {
            OnLog?.Invoke("⚠️ Client not initialized - call Initialize() first");
            return;
        }
        if (IsConnected)
        {
            OnLog?.Invoke("⚠️ Already connected to host");
            return;
        }
        if (candidates == null || candidates.Count == 0)
        {
            OnLog?.Invoke("⚠️ ConnectMultiple called with no candidates");
            return;
        }

        // Highest-priority candidate first; it also becomes the reconnect target.
        var ordered = candidates
            .OrderByDescending(c => c.Priority)
            .ToList();

        var first = ordered[0];
        _lastHostAddress = first.Address;
        _lastHostPort = first.Port;
        _connectionState = LiteNetConnectionState.Connecting;
        _connectStartedAt = DateTime.UtcNow;
        _connectionReported = false;

        OnLog?.Invoke($"🏁 Racing {ordered.Count} candidate(s) in parallel...");

        // The race set is filled under the lock so OnPeerConnected cannot resolve the race before
        // every racer has been registered.
        lock (_raceLock)
        {
            // Clearing the set drops any racers from an earlier call without disconnecting them.
            _racingPeers.Clear();
            foreach (var c in ordered)
            {
                // Blank addresses and non-positive ports are skipped. If every candidate is
                // skipped, the state stays Connecting with nothing racing.
                if (string.IsNullOrWhiteSpace(c.Address) || c.Port <= 0) continue;
                try
                {
                    var peer = _netManager!.Connect(c.Address, c.Port, string.Empty);
                    if (peer != null)
                    {
                        _racingPeers.Add(peer);
                        OnLog?.Invoke($"   → [{c.Kind}] {c.Address}:{c.Port}");
                    }
                }
                catch (Exception racePeerEx)
                {
                    OnLog?.Invoke($"   → [{c.Kind}] {c.Address}:{c.Port} threw: {racePeerEx.Message}");
                }
            }
        }
    }

    /// <summary>
    /// Disconnect from host
    /// </summary>
    public void Disconnect()
    {
        if (_serverPeer != null)
        {
            _serverPeer.Disconnect();
            _serverPeer = null;
        }

        _connectionState = LiteNetConnectionState.Disconnected;
        _reconnectAttempts = 0;
        _reconnectTimer?.Dispose();
        _reconnectTimer = null;
        OnLog?.Invoke("🔌 Disconnected from host");
    }

    /// <summary>
    /// Stop client and cleanup
    /// </summary>
    public void Stop()
    {
        if (!_isRunning)
            return;

        Disconnect();
        _netManager?.Stop();
        _isRunning = false;
        OnLog?.Invoke("🛑 LiteNetClient stopped");
    }

    /// <summary>
    /// Fires an unconnected-message punch burst at every
    /// candidate. Must be called after the client has been initialized.
    /// The burst opens our NAT pinhole in cone-NAT setups so the host's
    /// response reaches us. Exceptions are swallowed inside the coordinator —
    /// punch failures must never fail the primary connect.
    /// </summary>
    public Task PunchBurstAsync(
        IEnumerable<IPEndPoint> targets,
        CancellationToken ct = default)
    {
        if (_netManager is null || !_isRunning)
        {
            OnLog?.Invoke("⚠️ PunchBurst skipped: NetManager not running");
            return Task.CompletedTask;
        }

        var mgr = _netManager;
        return NatTraversalCoordinator.PunchBurstAsync(
            (data, ep) => mgr.SendUnconnectedMessage(data, ep),
            targets,
            msg => OnLog?.Invoke($"🕳️ {msg}"),
            ct);
    }

    /// <summary>
    /// Update (poll) events - call this regularly
    /// </summary>
    public void PollEvents()
    {
        _netManager?.PollEvents();
    }

    // Input wire channel: dedicated channel 5 (ReliableUnordered) when the host
    // advertises DedicatedInputChannel, otherwise channel 0 (ReliableOrdered).
    private void SendInputWire(NetDataWriter writer)
    {
        // Channel 5 is used only once the host has advertised DedicatedInputChannel. Until then,
        // including before the handshake, input goes on channel 0 in order with the other control
        // traffic.
        if (ServerCaps.HasFlag(ServerCapabilities.DedicatedInputChannel))
        {
            // ReliableUnordered lets input avoid being held up behind other channel traffic, but
            // two input events can then arrive in either order.
            SendWire(_serverPeer!, writer, SyriVanProtocol.INPUT_CHANNEL, DeliveryMethod.ReliableUnordered);
            return;
        }

        SendWire(_serverPeer!, writer, SyriVanProtocol.CONTROL_CHANNEL, DeliveryMethod.ReliableOrdered);
    }

    /// <summary>
    /// Send mouse event to host. <paramref name="delta"/> carries the wheel
    /// delta (non-zero only for wheel events); other event types leave it at
    /// the default 0.
    /// </summary>
    public void SendMouseEvent(SyriVanMessageType eventType, int x, int y, MouseButton button = MouseButton.Left, int delta = 0)
    {
        if (!IsConnected)
            return;

        try
        {
            var writer = new NetDataWriter();
            MouseEventSerializer.Serialize(writer, eventType, x, y, button, delta);
            SendInputWire(writer);
            _totalBytesSent += writer.Length;
        }
        catch (Exception ex)
        {
            OnLog?.Invoke($"❌ Error sending mouse event: {ex.Message}");
        }
    }

    /// <summary>
    /// Send a mouse double-click as a single input message.
    /// </summary>
    public void SendMouseDoubleClick(int x, int y, MouseButton button = MouseButton.Left)
    {
        if (!IsConnected)
            return;

        try
        {
            var writer = new NetDataWriter();
            MouseEventSerializer.Serialize(writer, SyriVanMessageType.MouseDoubleClick, x, y, button, 0);
            SendInputWire(writer);
            _totalBytesSent += writer.Length;
        }
        catch (Exception ex)
        {
            OnLog?.Invoke($"❌ Error sending mouse double-click: {ex.Message}");
        }
    }

    /// <summary>Send keyboard event to host.</summary>
    public void SendKeyboardEvent(SyriVanMessageType eventType, int keyCode, bool shift, bool ctrl, bool alt)
    {
        if (!IsConnected)
            return;

        try
        {
            var writer = new NetDataWriter();
            KeyboardEventSerializer.Serialize(
                writer, eventType, keyCode, shift, ctrl, alt);
            SendInputWire(writer);
            _totalBytesSent += writer.Length;
        }
        catch (Exception ex)
        {
            OnLog?.Invoke($"❌ Error sending keyboard event: {ex.Message}");
        }
    }

    /// <summary>Send quality settings to host. Appends a NAT-profile tail
    /// (NatType + RttMs + ClientLocalIp) that the Host uses to pick a
    /// NAT-aware bandwidth ceiling — see QualitySettingsSerializer.</summary>
    public void SendQualitySettings(int targetFps, int tileSize, bool useAdaptiveTiles)
    {
        if (!IsConnected)
            return;

        try
        {
            string natLabel = _natType.ToString();
            // This is LiteNetLib's smoothed ping for the peer, not the Pong round trip, which is
            // discarded.
            int rtt = _serverPeer?.Ping ?? 0;
            // An empty string is sent when no IPv4 address is found or the enumeration throws.
            string localIp = GetFirstNonLoopbackIpv4();

            var writer = new NetDataWriter();
            QualitySettingsSerializer.Serialize(
                writer, targetFps, tileSize, useAdaptiveTiles,
                natLabel, rtt, localIp);
            SendWire(_serverPeer!, writer, channel: SyriVanProtocol.CONTROL_CHANNEL, DeliveryMethod.ReliableOrdered);

            OnLog?.Invoke($"📊 Sent quality settings: FPS={targetFps}, TileSize={tileSize}, Adaptive={useAdaptiveTiles} | NetProfile: NAT={natLabel}, RTT={rtt}ms, LocalIP={localIp}");
        }
        catch (Exception ex)
        {
            OnLog?.Invoke($"❌ Error sending quality settings: {ex.Message}");
        }
    }

    private static string GetFirstNonLoopbackIpv4()
    {
        try
        {
            foreach (var ni in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
            {
                if (ni.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up) continue;
                if (ni.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Loopback) continue;
                foreach (var addr in ni.GetIPProperties().UnicastAddresses)
                {
                    if (addr.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork
                        && !System.Net.IPAddress.IsLoopback(addr.Address))
                        return addr.Address.ToString();
                }
            }
        }
        catch { /* non-critical; host falls back to endpoint IP */ }
        return string.Empty;
    }

    /// <summary>
    /// Send E2E (closed-loop, input→pixel) latency telemetry back to the
    /// host. Counts the wire bytes against <see cref="_totalBytesSent"/> so
    /// the telemetry overhead is visible alongside the video stream.
    /// </summary>
    public void SendE2ELatencyFeedback(E2ELatencyFeedbackMessage feedback)
    {
        if (!IsConnected) return;
        try
        {
            var writer = new NetDataWriter();
            writer.Put((byte)SyriVanMessageType.E2ELatencyFeedback);
            E2ELatencyFeedbackSerializer.Serialize(writer, feedback);
            SendWire(_serverPeer!, writer, channel: SyriVanProtocol.FRAME_CHANNEL, DeliveryMethod.ReliableOrdered);
            _totalBytesSent += writer.Length;
        }
        catch (Exception ex)
        {
            OnLog?.Invoke($"❌ Error sending E2E latency feedback: {ex.Message}");
        }
    }

    /// <summary>
    /// Outbound clipboard push. Called whenever the
    /// controller's own clipboard changes. Reliable on channel 0 so a Ctrl+V
    /// on the host sees the freshest data.
    /// </summary>
    public void SendClipboardEvent(ClipboardEventMessage message)
    {
        if (!IsConnected) return;
        try
        {
            var writer = new NetDataWriter();
            writer.Put((byte)SyriVanMessageType.ClipboardEvent);
            ClipboardEventSerializer.Serialize(writer, message);
            SendWire(_serverPeer!, writer, channel: SyriVanProtocol.CONTROL_CHANNEL, DeliveryMethod.ReliableOrdered);
            _totalBytesSent += writer.Length;
        }
        catch (Exception ex)
        {
            OnLog?.Invoke($"❌ Error sending ClipboardEvent: {ex.Message}");
        }
    }

    // File-transfer senders.
    // ReliableOrdered on channel 3 so blocks land in order and acks aren't
    // dropped.

    public void SendFileTransferStart(FileTransferStartMessage m) =>
        SendFileWire(SyriVanMessageType.FileTransferStart,
                     w => FileTransferSerializers.SerializeStart(w, m));
    public void SendFileTransferChunk(FileTransferChunkMessage m) =>
        SendFileWire(SyriVanMessageType.FileTransferChunk,
                     w => FileTransferSerializers.SerializeChunk(w, m));
    public void SendFileTransferAck(FileTransferAckMessage m) =>
        SendFileWire(SyriVanMessageType.FileTransferAck,
                     w => FileTransferSerializers.SerializeAck(w, m));
    public void SendFileTransferComplete(FileTransferCompleteMessage m) =>
        SendFileWire(SyriVanMessageType.FileTransferComplete,
                     w => FileTransferSerializers.SerializeComplete(w, m));
    public void SendFileTransferCancel(FileTransferCancelMessage m) =>
        SendFileWire(SyriVanMessageType.FileTransferCancel,
                     w => FileTransferSerializers.SerializeCancel(w, m));

    private void SendFileWire(SyriVanMessageType type, Action<NetDataWriter> serialize)
    {
        if (!IsConnected) return;
        try
        {
            var writer = new NetDataWriter();
            writer.Put((byte)type);
            serialize(writer);
            SendWire(_serverPeer!, writer, channel: SyriVanProtocol.FILE_CHANNEL, DeliveryMethod.ReliableOrdered);
            _totalBytesSent += writer.Length;
        }
        catch (Exception ex)
        {
            OnLog?.Invoke($"❌ Error sending {type}: {ex.Message}");
        }
    }

    // Remote-RPC tunnel senders.

    public void SendRemoteRpcRequest(RemoteRpcRequestMessage m)
    {
        if (!IsConnected) return;
        try
        {
            var writer = new NetDataWriter();
            writer.Put((byte)SyriVanMessageType.RemoteRpcRequest);
            RemoteRpcSerializer.SerializeRequest(writer, m);
            SendWire(_serverPeer!, writer, channel: SyriVanProtocol.CONTROL_CHANNEL, DeliveryMethod.ReliableOrdered);
            _totalBytesSent += writer.Length;
        }
        catch (Exception ex)
        {
            OnLog?.Invoke($"❌ Error sending RemoteRpcRequest: {ex.Message}");
        }
    }

    public void SendRemoteRpcResponse(RemoteRpcResponseMessage m)
    {
        if (!IsConnected) return;
        try
        {
            var writer = new NetDataWriter();
            writer.Put((byte)SyriVanMessageType.RemoteRpcResponse);
            RemoteRpcSerializer.SerializeResponse(writer, m);
            SendWire(_serverPeer!, writer, channel: SyriVanProtocol.CONTROL_CHANNEL, DeliveryMethod.ReliableOrdered);
            _totalBytesSent += writer.Length;
        }
        catch (Exception ex)
        {
            OnLog?.Invoke($"❌ Error sending RemoteRpcResponse: {ex.Message}");
        }
    }

    /// <summary>
    /// Request FRESH keyframe from host (e.g., on binary sync error recovery)
    /// </summary>
    public void RequestKeyframe()
    {
        if (!IsConnected)
            return;

        try
        {
            // Send keyframe request message
            var writer = new NetDataWriter();
            writer.Put((byte)SyriVanMessageType.KeyframeRequest);

            SendWire(_serverPeer!, writer, channel: SyriVanProtocol.CONTROL_CHANNEL, DeliveryMethod.ReliableOrdered);
            OnLog?.Invoke("🔄 Keyframe requested");
        }
        catch (Exception ex)
        {
            OnLog?.Invoke($"❌ Error requesting keyframe: {ex.Message}");
        }
    }

    /// <summary>
    /// Ask the host to fire CTRL+ALT+DEL (secure attention
    /// sequence). Fire-and-forget.
    /// </summary>
    public void RequestSas()
    {
        if (!IsConnected) return;
        try
        {
            var writer = new NetDataWriter();
            writer.Put((byte)SyriVanMessageType.SasRequest);
            SendWire(_serverPeer!, writer, channel: SyriVanProtocol.CONTROL_CHANNEL, DeliveryMethod.ReliableOrdered);
            OnLog?.Invoke("⌨ CTRL+ALT+DEL (SAS) requested");
        }
        catch (Exception ex)
        {
            OnLog?.Invoke($"❌ Error requesting SAS: {ex.Message}");
        }
    }

    /// <summary>
    /// Viewer asks the host agent to convert itself into a
    /// service. The agent re-checks its preconditions locally.
    /// </summary>
    public void RequestServiceInstall()
    {
        if (!IsConnected) return;
        try
        {
            var writer = new NetDataWriter();
            writer.Put((byte)SyriVanMessageType.ServiceInstallRequest);
            SendWire(_serverPeer!, writer, channel: SyriVanProtocol.CONTROL_CHANNEL, DeliveryMethod.ReliableOrdered);
            OnLog?.Invoke("🛠 Service-install (convert-to-service) requested");
        }
        catch (Exception ex)
        {
            OnLog?.Invoke($"❌ Error requesting service-install: {ex.Message}");
        }
    }

    /// <summary>
    /// Send an UnattendedAttestRequest and await the matching
    /// UnattendedAttestResponse. Matches on RequestId; returns null on timeout
    /// or if the peer is disconnected.
    /// </summary>
    public async Task<UnattendedAttestResponseMessage?> RequestUnattendedAttestAsync(
        UnattendedAttestRequestMessage request,
        TimeSpan timeout,
        CancellationToken ct = default)
    {
        if (!IsConnected) return null;

        // RunContinuationsAsynchronously keeps the awaiting code off the network thread that
        // completes the task.
        var tcs = new TaskCompletionSource<UnattendedAttestResponseMessage>(
            TaskCreationOptions.RunContinuationsAsynchronously);

        // The handler checks RequestId, so responses to other concurrent requests do not complete
        // this task.
        Action<UnattendedAttestResponseMessage> handler = resp =>
        {
            if (resp.RequestId == request.RequestId) tcs.TrySetResult(resp);
        };
        // The handler is subscribed before the request is sent, so a very fast response cannot
        // arrive before anyone is listening.
        OnUnattendedAttestResponse += handler;

        try
        {
            var writer = new NetDataWriter();
            writer.Put((byte)SyriVanMessageType.UnattendedAttestRequest);
            UnattendedAttestSerializer.SerializeRequest(writer, request);
            SendWire(_serverPeer!, writer, channel: SyriVanProtocol.FRAME_CHANNEL, DeliveryMethod.ReliableOrdered);

            // The linked source cancels on either the caller's token or the timeout. Both end up
            // in the catch below and return null, so a caller cannot tell them apart.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(timeout);
            try
            {
                return await tcs.Task.WaitAsync(cts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return null;
            }
        }
        finally
        {
            OnUnattendedAttestResponse -= handler;
        }
    }

    /// <summary>
    /// Fire-and-forget: report that the unattended-pair handshake
    /// completed.
    /// </summary>
    public void SendUnattendedPairCompleted(UnattendedPairCompletedMessage message)
    {
        if (!IsConnected) return;
        try
        {
            var writer = new NetDataWriter();
            writer.Put((byte)SyriVanMessageType.UnattendedPairCompleted);
            UnattendedAttestSerializer.SerializePairCompleted(writer, message);
            SendWire(_serverPeer!, writer, channel: SyriVanProtocol.FRAME_CHANNEL, DeliveryMethod.ReliableOrdered);
        }
        catch (Exception ex)
        {
            OnLog?.Invoke($"❌ Error sending UnattendedPairCompleted: {ex.Message}");
        }
    }

    /// <summary>Multi-monitor — viewer asks host
    /// for the full monitor enumeration.</summary>
    public void SendMonitorListRequest(MonitorListRequestMessage request)
    {
        if (!IsConnected) return;
        try
        {
            var writer = new NetDataWriter();
            writer.Put((byte)SyriVanMessageType.MonitorListRequest);
            MonitorSelectorSerializer.SerializeRequest(writer, request);
            // Channel 2, ReliableOrdered (config-class traffic).
            SendWire(_serverPeer!, writer, channel: SyriVanProtocol.FRAME_CHANNEL, DeliveryMethod.ReliableOrdered);
            OnLog?.Invoke($"📺 MonitorListRequest sent (req#{request.RequestId})");
        }
        catch (Exception ex)
        {
            OnLog?.Invoke($"❌ Error sending MonitorListRequest: {ex.Message}");
        }
    }

    /// <summary>Multi-monitor — viewer requests a
    /// per-session switch to the selected monitor.</summary>
    public void SendMonitorSelect(MonitorSelectMessage select)
    {
        if (!IsConnected) return;
        try
        {
            var writer = new NetDataWriter();
            writer.Put((byte)SyriVanMessageType.MonitorSelect);
            MonitorSelectorSerializer.SerializeSelect(writer, select);
            SendWire(_serverPeer!, writer, channel: SyriVanProtocol.FRAME_CHANNEL, DeliveryMethod.ReliableOrdered);
            OnLog?.Invoke($"📺 MonitorSelect sent (index={select.MonitorIndex})");
        }
        catch (Exception ex)
        {
            OnLog?.Invoke($"❌ Error sending MonitorSelect: {ex.Message}");
        }
    }

    /// <summary>
    /// Send WSC tile request to host
    /// </summary>
    public void SendTileRequest(TileRequestMessage request)
    {
        if (!IsConnected)
            return;

        try
        {
            var writer = new NetDataWriter();
            writer.Put((byte)SyriVanMessageType.TileRequest);
            TileRequestSerializer.Serialize(writer, request);

            SendWire(_serverPeer!, writer, channel: SyriVanProtocol.CONTROL_CHANNEL, DeliveryMethod.ReliableOrdered);
        }
        catch (Exception ex)
        {
            OnLog?.Invoke($"❌ Error sending tile request: {ex.Message}");
        }
    }

    /// <summary>
    /// Get statistics
    /// </summary>
    public (long bytesSent, long bytesReceived, int framesReceived, int ping) GetStatistics()
    {
        return (_totalBytesSent, _totalBytesReceived, _framesReceived, Ping);
    }

    #region INetEventListener Implementation

    public void OnPeerConnected(NetPeer peer)
    {
        // Multi-candidate race resolution. The first raced peer to finish the
        // handshake becomes the authoritative _serverPeer and all other pending
        // candidates are disconnected so the host doesn't hold several
        // connection slots per controller. A late extra peer arriving while a
        // session already has a peer is rejected.
        NetPeer[] toDiscard = [];
        bool accept;
        lock (_raceLock)
        {
            // A non-empty race set means a ConnectMultiple is still pending. That is checked
            // first, so a raced winner is accepted even while _serverPeer still points at an older
            // peer.
            if (_racingPeers.Count > 0)
            {
                // Normal flow — one of the raced candidates just won.
                if (_racingPeers.Contains(peer))
                {
                    _racingPeers.Remove(peer);
                    // The losing racers are copied out under the lock and disconnected after it is
                    // released. This keeps Disconnect, and any callback it raises, outside
                    // _raceLock.
                    toDiscard = _racingPeers.ToArray();
                    _racingPeers.Clear();
                    OnLog?.Invoke($"🏆 Race winner: {peer.Address}:{peer.Port}");
                    accept = true;
                }
                else
                {
                    // Peer not part of the current race; clear the set and
                    // accept it.
                    _racingPeers.Clear();
                    // A peer that is not among the racers ends the race as well. The pending
                    // racers are dropped from the set without being disconnected, so their own
                    // later events fall through to the _serverPeer checks.
                    accept = true;
                }
            }
            else if (_serverPeer != null && _serverPeer != peer)
            {
                // Late extra connection while a session already holds a peer.
                accept = false;
            }
            else
            {
                // Single-connect flow or redundant event for the SAME peer.
                accept = true;
            }
        }

        if (!accept)
        {
            OnLog?.Invoke($"🛑 Late extra peer {peer.Address}:{peer.Port} rejected (session already has a peer)");
            try { peer.Disconnect(); } catch { }
            return;
        }

        foreach (var toDrop in toDiscard)
        {
            try { toDrop.Disconnect(); } catch { }
        }

        _serverPeer = peer;
        _connectionState = LiteNetConnectionState.Connected;
        _reconnectAttempts = 0;

        // Success telemetry.
        _hasEverConnected = true;
        OnLog?.Invoke($"✅ Connected to host: {peer.Address}:{peer.Port}");

        // _connectionReported is reset by Connect and ConnectMultiple. The success event is
        // therefore sent once per connect attempt, not once for every reconnect handshake.
        if (!_connectionReported)
        {
            _connectionReported = true;
            // The result is clamped at zero so a clock step, or a _connectStartedAt still at
            // MinValue, never produces a negative or overflowing duration.
            int connectMs = (int)Math.Max(0.0, (DateTime.UtcNow - _connectStartedAt).TotalMilliseconds);
            ConnectionTelemetryReporter.Instance?.ReportSuccessAsync(
                localRole: "client",
                sessionId: _sessionId,
                natType: _natType.ToString().ToLowerInvariant(),
                timeToConnectMs: connectMs,
                publicIp: _publicIp?.ToString(),
                publicPort: _publicPort != 0 ? (int?)_publicPort : null,
                stunServer: _stunServerUsed,
                stunServersTried: _stunServersTried,
                platform: ConnectionTelemetryReporter.CurrentPlatform(),
                hostVersion: ClientVersion());
        }

        // Send handshake request with encryption
        SendHandshakeRequest(peer);
    }

    /// <summary>
    /// The version is null when there is no entry assembly or it has no version, and the telemetry
    /// gets null.
    /// </summary>
    private static string? ClientVersion() =>
        Assembly.GetEntryAssembly()?.GetName().Version?.ToString();

    /// <summary>
    /// Turn LiteNetLib's terse DisconnectReason enum into something
    /// a user can actually act on.
    /// </summary>
    private static string HumanReadableDisconnectReason(DisconnectReason reason, bool willRetry)
    {
        // "Retrying" suffix only shows when the caller still has auto-retry
        // queued.
        string suffix = willRetry ? " — versuche Reconnect…" : string.Empty;

        // Rejections and host-initiated closes never get the retry suffix, even when willRetry is
        // true.
        return reason switch
        {
            DisconnectReason.Timeout              => "Verbindung unterbrochen (Timeout)" + suffix,
            DisconnectReason.HostUnreachable      => "Host nicht erreichbar"             + suffix,
            DisconnectReason.NetworkUnreachable   => "Netzwerk nicht erreichbar"         + suffix,
            DisconnectReason.ConnectionFailed     => "Verbindung fehlgeschlagen"         + suffix,
            DisconnectReason.ConnectionRejected   => "Host hat die Verbindung abgelehnt",
            DisconnectReason.DisconnectPeerCalled => "Verbindung wurde vom Host getrennt",
            DisconnectReason.RemoteConnectionClose=> "Host hat die Verbindung beendet",
            DisconnectReason.Reconnect            => "Verbindung wird neu aufgebaut…",
            DisconnectReason.PeerToPeerConnection => "Peer-to-Peer-Kanal geschlossen",
            _ => "Verbindung beendet" + suffix,
        };
    }

    private void SendHandshakeRequest(NetPeer peer)
    {
        try
        {
            var request = new HandshakeRequestMessage
            {
                ProtocolVersion = SyriVanProtocol.PROTOCOL_VERSION,
                Capabilities = ClientCapabilities.WscCodec | ClientCapabilities.RemoteControl | ClientCapabilities.Encryption | ClientCapabilities.NatTraversal,
                EncryptionEnabled = _encryptionEnabled
            };

            // Add ECDH public key if encryption enabled
            if (_encryptionEnabled && _ecdh != null)
            {
                // This is the SubjectPublicKeyInfo encoding. The host side has to import it with
                // the same format, just as this client imports the host key with
                // ImportSubjectPublicKeyInfo.
                request.PublicKey = _ecdh.PublicKey.ExportSubjectPublicKeyInfo();
            }

            var writer = new NetDataWriter();
            writer.Put((byte)SyriVanMessageType.HandshakeRequest);
            HandshakeSerializer.Serialize(writer, request);

            // The handshake request goes through peer.Send directly, not SendWire. It has to stay
            // plaintext because it carries the public key the encryption depends on.
            peer.Send(writer, channelNumber: SyriVanProtocol.CONTROL_CHANNEL, DeliveryMethod.ReliableOrdered);
            OnLog?.Invoke("🤝 Handshake request sent");
        }
        catch (Exception ex)
        {
            OnLog?.Invoke($"❌ Error sending handshake request: {ex.Message}");
            peer.Disconnect();
        }
    }

    public void OnPeerDisconnected(NetPeer peer, DisconnectInfo disconnectInfo)
    {
        bool raceFullyFailed = false;
        lock (_raceLock)
        {
            // A dropped racer counts as a failure only when it was the last one and no winner has
            // been taken. While others are still racing, the event is swallowed.
            if (_racingPeers.Contains(peer))
            {
                _racingPeers.Remove(peer);
                OnLog?.Invoke($"🏁 Race candidate {peer.Address}:{peer.Port} dropped ({disconnectInfo.Reason})");

                // Only treat this as a terminal failure once every racer is dead.
                if (_racingPeers.Count == 0 && _serverPeer == null)
                {
                    raceFullyFailed = true;
                }
                else
                {
                    // This return leaves the lock and skips the _serverPeer handling, because a
                    // losing racer was never the server peer.
                    return;
                }
            }
        }

        if (raceFullyFailed)
        {
            _connectionState = LiteNetConnectionState.Failed;
            OnLog?.Invoke($"❌ All candidates failed — race exhausted ({disconnectInfo.Reason})");
            OnDisconnected?.Invoke();
            OnDisconnectedDetailed?.Invoke(disconnectInfo.Reason,
                HumanReadableDisconnectReason(disconnectInfo.Reason, false),
                false);
            return;
        }

        // Drops of peers that are neither racers nor the current server peer, such as rejected
        // late extras, are ignored here.
        if (_serverPeer == peer)
        {
            _serverPeer = null;
            _connectionState = LiteNetConnectionState.Disconnected;
            OnLog?.Invoke($"🔌 Disconnected from host: {disconnectInfo.Reason}");

            // Will the auto-retry below fire? Decided BEFORE raising the events
            // so the UI can show it.
            bool willRetry = _reconnectAttempts < SyriVanProtocol.MAX_RECONNECT_ATTEMPTS && !string.IsNullOrEmpty(_lastHostAddress);

            OnDisconnected?.Invoke();
            OnDisconnectedDetailed?.Invoke(disconnectInfo.Reason,
                HumanReadableDisconnectReason(disconnectInfo.Reason, willRetry),
                willRetry);

            // Failure telemetry. Only reports a session that
            // never reached Connected.
            if (!_hasEverConnected && !_connectionReported)
            {
                _connectionReported = true;
                int connectMs = (int)Math.Max(0.0, (DateTime.UtcNow - _connectStartedAt).TotalMilliseconds);
                string cause = disconnectInfo.Reason switch
                {
                    DisconnectReason.Timeout => "HOLE_PUNCH_TIMEOUT",
                    DisconnectReason.ConnectionRejected => "PEER_UNREACHABLE",
                    DisconnectReason.HostUnreachable => "PEER_UNREACHABLE",
                    DisconnectReason.ConnectionFailed => "PEER_UNREACHABLE",
                    DisconnectReason.NetworkUnreachable => "PEER_UNREACHABLE",
                    _ => "UNKNOWN"
                };
                ConnectionTelemetryReporter.Instance?.ReportFailureAsync(
                    localRole: "client",
                    outcome: cause,
                    sessionId: _sessionId,
                    natType: _natType.ToString().ToLowerInvariant(),
                    timeToConnectMs: connectMs,
                    publicIp: _publicIp?.ToString(),
                    failureDetail: disconnectInfo.Reason.ToString(),
                    platform: ConnectionTelemetryReporter.CurrentPlatform(),
                    hostVersion: ClientVersion(),
                    stunServersTried: _stunServersTried);

                // After a reachability or timeout failure the cached NAT profile for this network
                // is dropped, so the next initialization probes again instead of reusing it.
                if (cause == "PEER_UNREACHABLE" || cause == "HOLE_PUNCH_TIMEOUT")
                {
                    NetworkProfileCache.Invalidate(_cachedNetworkKey);
                }
            }

            // Auto-reconnect on drops. Max 5 attempts 2 s apart
            // against the last known host address.
            if (_reconnectAttempts < SyriVanProtocol.MAX_RECONNECT_ATTEMPTS && !string.IsNullOrEmpty(_lastHostAddress))
            {
                _reconnectAttempts++;
                _connectionState = LiteNetConnectionState.Reconnecting;
                OnLog?.Invoke($"🔄 Reconnecting... (attempt {_reconnectAttempts}/5)");

                // The timer fires once, after 2000 ms. Each new drop replaces _reconnectTimer
                // without disposing the previous one.
                _reconnectTimer = new System.Threading.Timer(_ =>
                {
                    // The retry uses the plain single-target Connect to the stored address. For a
                    // raced connect that is the highest-priority candidate, not necessarily the
                    // one that won.
                    Connect(_lastHostAddress, _lastHostPort);
                }, null, SyriVanProtocol.RECONNECT_DELAY, Timeout.Infinite);
            }
            else
            {
                _connectionState = LiteNetConnectionState.Failed;
                OnLog?.Invoke("❌ Max reconnect attempts reached");
            }
        }
    }

    /// <summary>
    /// Send a wire-level NetDataWriter to a peer, transparently encrypting it
    /// when the secure channel is active. This is the single chokepoint every
    /// outbound packet after the handshake goes through. Encrypted frames are
    /// written as <c>[EncryptedMessage][length:4][ciphertext]</c>.
    /// </summary>
    private void SendWire(NetPeer peer, NetDataWriter inner, byte channel, DeliveryMethod delivery)
    {
        // Until the handshake response has initialized the channel, every packet goes out in
        // plaintext. That includes anything sent between OnPeerConnected and the key exchange.
        if (_secureChannel?.IsInitialized == true)
        {
            // Only inner.Length bytes are copied because inner.Data is the writer's whole backing
            // buffer, which can be larger than the bytes actually written.
            var innerBytes = new byte[inner.Length];
            Buffer.BlockCopy(inner.Data, 0, innerBytes, 0, inner.Length);
            var wrapped = _secureChannel.Encrypt(innerBytes);

            var outer = new NetDataWriter();
            outer.Put((byte)SyriVanMessageType.EncryptedMessage);
            // The 4-byte length is written before the ciphertext. OnNetworkReceive reads that
            // prefix and checks it against the remaining bytes, so both sides must keep this
            // layout.
            outer.Put(wrapped.Length);
            outer.Put(wrapped);
            peer.Send(outer, channel, delivery);
            return;
        }

        peer.Send(inner, channel, delivery);
    }

    /// <summary>
    /// Inbound packet entry point. Performs envelope unwrapping (decrypt when
    /// appropriate), enforces the no-downgrade invariant post-handshake, then
    /// hands off to <see cref="DispatchInbound"/>.
    /// <para>
    /// <b>SECURITY-CRITICAL:</b> never feed a plaintext post-handshake message
    /// directly into <see cref="DispatchInbound"/>. The check below is the
    /// downgrade-attack defense.
    /// </para>
    /// </summary>
    public void OnNetworkReceive(
        NetPeer peer,
        NetPacketReader reader,
        byte channelNumber,
        DeliveryMethod deliveryMethod)
    {
        // Ping is only a placeholder so the catch block can still name a type if GetByte itself
        // throws.
        SyriVanMessageType messageType = SyriVanMessageType.Ping; // sentinel; overwritten below
        try
        {
            // Bytes are counted before the type byte is read, so the total includes the header,
            // the encrypted wrapper and frames that are later dropped.
            _totalBytesReceived += reader.AvailableBytes;
            messageType = (SyriVanMessageType)reader.GetByte();

            if (messageType == SyriVanMessageType.EncryptedMessage)
            {
                // An EncryptedMessage that arrives before the handshake response has set up the
                // key cannot be decrypted, so it is dropped rather than parsed as plaintext.
                if (_secureChannel?.IsInitialized != true)
                {
                    OnLog?.Invoke("⚠️ Encrypted frame received before key exchange — dropping");
                    return;
                }

                int len = reader.GetInt();
                // The length prefix comes from the sender. Rejecting a negative value or one
                // larger than the remaining bytes stops an oversized allocation and a read past
                // the end of the packet.
                if (len < 0 || len > reader.AvailableBytes)
                {
                    OnLog?.Invoke($"⚠️ Encrypted frame with bad length {len} — dropping");
                    return;
                }

                var ct = new byte[len];
                reader.GetBytes(ct, 0, len);

                byte[] pt;
                try
                {
                    // Decrypt throws CryptographicException when the tag does not match. That is
                    // caught just below so one tampered or corrupted frame never tears down the
                    // receive loop.
                    pt = _secureChannel.Decrypt(ct);
                }
                catch (System.Security.Cryptography.CryptographicException)
                {
                    OnLog?.Invoke("⚠️ AES-GCM auth failed on inbound frame — dropping (possible MITM)");
                    return;
                }
                // An empty plaintext has no type byte to dispatch on, so it is dropped without
                // logging.
                if (pt == null || pt.Length < 1)
                {
                    return;
                }

                var innerType = (SyriVanMessageType)pt[0];
                // A wrapper may never contain another wrapper. Otherwise a nested frame could
                // recurse through decryption, or reach DispatchInbound still carrying an
                // EncryptedMessage type.
                if (innerType == SyriVanMessageType.EncryptedMessage)
                {
                    OnLog?.Invoke("⚠️ Nested EncryptedMessage — dropping (protocol violation)");
                    return;
                }

                // A new reader is used because the decrypted payload lives in its own array,
                // separate from the packet reader.
                var innerReader = new NetDataReader();
                // The source starts at offset 1 so the inner reader begins right after the type
                // byte already taken from pt[0].
                innerReader.SetSource(pt, 1, pt.Length);
                DispatchInbound(peer, innerType, innerReader, channelNumber, deliveryMethod);
            }
            else
            {
                // Downgrade defense: once the channel is encrypted,
                // sensitive message types MUST arrive inside a wrapper.
                // Ping/Pong + Handshake messages are control-plane and
                // allowed plain. Anything else plaintext = refuse.
                if (_secureChannel?.IsInitialized == true &&
                    messageType != SyriVanMessageType.HandshakeRequest &&
                    messageType != SyriVanMessageType.HandshakeResponse &&
                    messageType != SyriVanMessageType.Ping &&
                    messageType != SyriVanMessageType.Pong)
                {
                    OnLog?.Invoke($"⚠️ Plaintext {messageType} received post-handshake — refusing (downgrade defense)");
                    return;
                }
                DispatchInbound(peer, messageType, reader, channelNumber, deliveryMethod);
            }
        }
        catch (Exception ex)
        {
            OnLog?.Invoke($"❌ Error processing {messageType}: {ex.Message} | StackTrace: {ex.StackTrace}");
        }
    }

    /// <summary>
    /// Process the already-unwrapped (post-decrypt) message body.
    /// </summary>
    private void DispatchInbound(
        NetPeer peer,
        SyriVanMessageType messageType,
        NetDataReader reader,
        byte channelNumber,
        DeliveryMethod deliveryMethod)
    {
        try
        {
            switch (messageType)
            {
                case SyriVanMessageType.HandshakeResponse:
                    var response = HandshakeSerializer.DeserializeHandshakeResponse(reader);
                    if (response.Accepted)
                    {
                        _sessionId = response.SessionId;
                        // The capabilities are published with Volatile.Write so that the UI
                        // thread's Volatile.Read in ServerCaps sees them once the handshake
                        // completes.
                        Volatile.Write(ref _serverCapsRaw, (int)response.Capabilities);
                        OnLog?.Invoke($"🤝 Handshake accepted (Session: {_sessionId}, caps=0x{(uint)ServerCaps:X4})");

                        // Encryption is switched on only when both sides enabled it and both keys
                        // are present. In every other case the session carries on in plaintext and
                        // OnConnected still fires.
                        if (_encryptionEnabled && response.EncryptionEnabled && response.PublicKey != null && _ecdh != null && _secureChannel != null)
                        {
                            using var serverEcdh = System.Security.Cryptography.ECDiffieHellman.Create();
                            // The host's key is imported into a throwaway ECDiffieHellman only so
                            // its PublicKey can be passed to DeriveKeyMaterial. The using
                            // statement disposes it afterwards.
                            serverEcdh.ImportSubjectPublicKeyInfo(response.PublicKey, out _);

                            // HKDF-derive + init, then zero the shared secret.
                            var sharedSecret = _ecdh.DeriveKeyMaterial(serverEcdh.PublicKey);
                            // The label feeds the HKDF step. The host must derive with the same
                            // label bytes, or the two sides end up with different keys and every
                            // frame fails authentication.
                            _secureChannel.InitializeFromSharedSecret(sharedSecret, WireKdfLabel.AsSpan());
                            // The raw shared secret is zeroed as soon as the channel has derived
                            // its key from it, so the plain secret does not linger in memory.
                            Array.Clear(sharedSecret, 0, sharedSecret.Length);
                            OnLog?.Invoke("🔐 ECDH key exchange completed - encryption active (AES-256-GCM, HKDF-SHA256)");
                        }

                        // OnConnected is raised only after an accepted handshake (and after the
                        // key exchange, when encryption is negotiated), not when LiteNetLib
                        // reports the peer connected.
                        OnConnected?.Invoke();
                    }
                    else
                    {
                        OnLog?.Invoke($"❌ Handshake rejected: {response.ErrorMessage}");
                        peer.Disconnect();
                    }
                    break;

                case SyriVanMessageType.WscTileBatch:
                    // Legacy batch format; hosts send TileFragment instead.
                    // Log once and drop.
                    if (Interlocked.Exchange(ref _warnedLegacyBatch, 1) == 0)
                    {
                        OnLog?.Invoke("⚠️ Received legacy WscTileBatch message — ignoring (hosts use TileFragment). Further occurrences suppressed.");
                    }
                    break;

                case SyriVanMessageType.TileManifest:
                    var manifestMsg = TileManifestSerializer.Deserialize(reader);
                    System.Console.WriteLine($"[LITENET-CLIENT] 📋 TileManifest received: Frame #{manifestMsg.FrameNumber}, Part {manifestMsg.PartNumber}/{manifestMsg.TotalParts}, Tiles={manifestMsg.ChangedTiles.Count}");
                    OnTileManifest?.Invoke(manifestMsg);
                    break;

                case SyriVanMessageType.MoveRectBatch:
                    var moveRectMsg = MoveRectSerializer.Deserialize(reader);
                    if (moveRectMsg != null)
                    {
                        System.Console.WriteLine($"[LITENET-CLIENT] 🔄 MoveRectBatch received: Frame #{moveRectMsg.FrameNumber}, {moveRectMsg.MoveInstructions.Count} moves");
                        OnMoveRect?.Invoke(moveRectMsg);
                    }
                    break;

                case SyriVanMessageType.UnattendedAttestResponse:
                    // Host answered an UnattendedAttestRequest.
                    // Fire the event so an awaiting TaskCompletionSource can
                    // resolve on a matching RequestId.
                    var attestResponse = UnattendedAttestSerializer.DeserializeResponse(reader);
                    if (attestResponse.Success)
                        OnLog?.Invoke($"🔐 UnattendedAttest response (req#{attestResponse.RequestId}): success, storage={attestResponse.KeyStorage}");
                    else
                        OnLog?.Invoke($"🔐 UnattendedAttest response (req#{attestResponse.RequestId}): failed reason={attestResponse.Reason}");

                    OnUnattendedAttestResponse?.Invoke(attestResponse);
                    break;

                case SyriVanMessageType.ClipboardEvent:
                    // Host pushed its clipboard.
                    var clipMsg = ClipboardEventSerializer.Deserialize(reader);
                    OnClipboardEvent?.Invoke(clipMsg);
                    break;

                case SyriVanMessageType.CaptureStatus:
                    // Host reported its capture status.
                    var captureStatus = CaptureStatusSerializer.Deserialize(reader);
                    OnCaptureStatus?.Invoke(captureStatus);
                    break;

                // File-transfer inbound.
                case SyriVanMessageType.FileTransferStart:
                    OnFileTransferStart?.Invoke(FileTransferSerializers.DeserializeStart(reader));
                    break;
                case SyriVanMessageType.FileTransferChunk:
                    OnFileTransferChunk?.Invoke(FileTransferSerializers.DeserializeChunk(reader));
                    break;
                case SyriVanMessageType.FileTransferAck:
                    OnFileTransferAck?.Invoke(FileTransferSerializers.DeserializeAck(reader));
                    break;
                case SyriVanMessageType.FileTransferComplete:
                    OnFileTransferComplete?.Invoke(FileTransferSerializers.DeserializeComplete(reader));
                    break;
                case SyriVanMessageType.FileTransferCancel:
                    OnFileTransferCancel?.Invoke(FileTransferSerializers.DeserializeCancel(reader));
                    break;

                // Remote-RPC tunnel inbound.
                case SyriVanMessageType.RemoteRpcRequest:
                    OnRemoteRpcRequest?.Invoke(RemoteRpcSerializer.DeserializeRequest(reader));
                    break;
                case SyriVanMessageType.RemoteRpcResponse:
                    OnRemoteRpcResponse?.Invoke(RemoteRpcSerializer.DeserializeResponse(reader));
                    break;

                // Host→viewer audio frames.
                case SyriVanMessageType.AudioFrame:
                    var audioMsg = SyriVan.Shared.Serialization.AudioFrameSerializer.Deserialize(reader);
                    OnAudioFrame?.Invoke(audioMsg);
                    break;

                case SyriVanMessageType.TileFragment:
                    // Fragments are routed to the TileReassembler; progress is
                    // logged at the first, hundredth and every thousandth
                    // fragment.
                    _tileReassembler.ProcessFragment(reader);
                    _tileFragmentRxCount++;
                    // Logging happens at fragments 1 and 100 and then every 1000th, which keeps
                    // the log small at frame rates of thousands of fragments per second.
                    if (_tileFragmentRxCount == 1 || _tileFragmentRxCount == 100 || _tileFragmentRxCount % 1000 == 0)
                    {
                        OnLog?.Invoke($"📥 TileFragment #{_tileFragmentRxCount} received (reassembled tiles={_tileReassembler.TotalTilesCompleted}, dropped={_tileReassembler.TotalTilesDropped}, invalid={_tileReassembler.InvalidFragments}, dup={_tileReassembler.DuplicateFragments})");
                    }
                    break;

                case SyriVanMessageType.FrameComplete:
                    var fcMsg = FrameCompleteSerializer.Deserialize(reader);

                    // Drop reassembler state for frames that can no longer
                    // complete because they trail the delivered FrameComplete.
                    _tileReassembler.CleanupStaleFrames(fcMsg.FrameNumber);

                    OnFrameComplete?.Invoke(fcMsg);
                    _framesReceived++;
                    break;

                case SyriVanMessageType.TileGridInfo:
                    var gridMsg = TileGridInfoSerializer.Deserialize(reader);
                    OnTileGridInfo?.Invoke(gridMsg);
                    break;

                case SyriVanMessageType.MonitorListResponse:
                    // Host pushed its monitor list.
                    var monitorListResp = MonitorSelectorSerializer.DeserializeResponse(reader);
                    OnLog?.Invoke($"📺 MonitorListResponse: {monitorListResp.Monitors.Count} monitor(s), current={monitorListResp.CurrentIndex}");
                    OnMonitorListResponse?.Invoke(monitorListResp);
                    break;

                case SyriVanMessageType.ConnectionEstablished:
                    var estMsg = ConnectionEstablishedSerializer.Deserialize(reader);
                    OnConnectionEstablished?.Invoke(estMsg);
                    break;

                case SyriVanMessageType.Pong:
                    // Pong is consumed; the round-trip value is not used yet.
                    var (_, originalTicks) = PingPongSerializer.Deserialize(reader);
                    var now = DateTime.UtcNow.Ticks;
                    _ = now - originalTicks;
                    break;

                default:
                    OnLog?.Invoke($"⚠️ Unknown message type: {messageType}");
                    break;
            }
        }
        catch (Exception ex)
        {
            OnLog?.Invoke($"❌ Error processing {messageType}: {ex.Message} | StackTrace: {ex.StackTrace}");
        }
    }

    public void OnNetworkError(IPEndPoint endPoint, SocketError socketError)
    {
        OnLog?.Invoke($"❌ Network error: {socketError}");
    }

    public void OnNetworkReceiveUnconnected(IPEndPoint remoteEndPoint, NetPacketReader reader, UnconnectedMessageType messageType)
    {
        // Not used in client
    }

    public void OnNetworkLatencyUpdate(NetPeer peer, int latency)
    {
    }

    public void OnConnectionRequest(ConnectionRequest request)
    {
        // Client doesn't accept incoming connections
        request.Reject();
    }

    #endregion

    #region Cleanup

    public void Dispose()
    {
        if (_isDisposed)
            return;

        // Stop runs before the crypto objects are disposed so no send or receive can use them
        // after disposal.
        Stop();
        _reconnectTimer?.Dispose();
        _secureChannel?.Dispose();
        _ecdh?.Dispose();
        _isDisposed = true;
    }

    #endregion

    #region Socket Buffer Configuration

    private void ConfigureSocketBuffers()
    {
        try
        {
            // LiteNetLib doesn't expose socket buffer config publicly
            // Use Reflection to access internal UDP sockets
            var udpSocketv4Field = typeof(NetManager).GetField("_udpSocketv4",
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            var udpSocketv6Field = typeof(NetManager).GetField("_udpSocketv6",
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);

            bool configured = false;

            if (udpSocketv4Field != null)
            {
                var udpSocketv4 = udpSocketv4Field.GetValue(_netManager) as System.Net.Sockets.Socket;
                if (udpSocketv4 != null)
                {
                    var originalSendBuffer = udpSocketv4.SendBufferSize;
                    var originalReceiveBuffer = udpSocketv4.ReceiveBufferSize;
                    var (effSend, effReceive) = SyriVanProtocol.ApplySocketBuffersWithFallback(udpSocketv4);

                    OnLog?.Invoke($"✅ IPv4 Socket buffers configured:");
                    OnLog?.Invoke($"   Send:    {originalSendBuffer:N0} → {effSend:N0} bytes ({effSend / 1_000_000.0:F1} MB)");
                    OnLog?.Invoke($"   Receive: {originalReceiveBuffer:N0} → {effReceive:N0} bytes ({effReceive / 1_000_000.0:F1} MB)");
                    configured = true;
                }
            }

            // IPv6 is disabled in InitializeAsync, so this socket is normally null and only the
            // IPv4 branch applies.
            if (udpSocketv6Field != null)
            {
                var udpSocketv6 = udpSocketv6Field.GetValue(_netManager) as System.Net.Sockets.Socket;
                if (udpSocketv6 != null)
                {
                    var originalSendBuffer = udpSocketv6.SendBufferSize;
                    var originalReceiveBuffer = udpSocketv6.ReceiveBufferSize;
                    var (effSend, effReceive) = SyriVanProtocol.ApplySocketBuffersWithFallback(udpSocketv6);

                    OnLog?.Invoke($"✅ IPv6 Socket buffers configured:");
                    OnLog?.Invoke($"   Send:    {originalSendBuffer:N0} → {effSend:N0} bytes ({effSend / 1_000_000.0:F1} MB)");
                    OnLog?.Invoke($"   Receive: {originalReceiveBuffer:N0} → {effReceive:N0} bytes ({effReceive / 1_000_000.0:F1} MB)");
                    configured = true;
                }
            }

            if (!configured)
            {
                OnLog?.Invoke("⚠️ Socket Buffers: Could not configure socket buffers via Reflection!");
            }
        }
        catch (Exception ex)
        {
            OnLog?.Invoke($"❌ Failed to configure socket buffers: {ex.Message}");
        }
    }

    #endregion

    // Wire-tier KDF label for ECDH derivation.
    private static readonly byte[] WireKdfLabel = System.Text.Encoding.UTF8.GetBytes("SyriVan-WireKey-v1");
}
