using System;
using System.Diagnostics;
using System.IO;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using LiteNetLib;
using LiteNetLib.Utils;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;
using System.Security.Cryptography;
using Mono.Nat;
using System.Net.NetworkInformation;
using SyriVan.Shared.Messages;
using SyriVan.Shared.Serialization;
using SyriVan.Shared.Diagnostics;
using SyriVan.Shared.Telemetry;

namespace SyriVan.Shared.Network
{
    /// <summary>
    /// LiteNetLib-based network host for reliable UDP communication
    /// </summary>
    public class LiteNetHost : INetEventListener, IDisposable, IHostTransport
    {
        private NetManager? _netManager;
        private NetPeer? _connectedClient;  // primary = remote_control owner (input + frame send)
        private bool _isRunning;
        private bool _isDisposed;
        // Input-from-peer adoption: while the primary is idle (no input yet, or none for
        // PRIMARY_CONTROL_IDLE_MS, or no longer connected), the first peer that actually sends
        // input takes over as primary. Covers the connect race where a dead path wins the
        // "first connection" slot (symptom: remote mouse does nothing although connected + streaming).
        private readonly object _primaryAdoptLock = new object();
        private long _lastPrimaryInputTick;
        private const long PRIMARY_CONTROL_IDLE_MS = 2000;
        private long _inputSeen; // input diagnostics counter

        // Capture state from client (persisted for consuming host)
        private (int FrameRate, int TileThreshold, bool AdaptiveQuality)? _lastQuality;
        private (string NatType, int RttMs, string LocalIp)? _lastNetworkProfile;
        private int? _lastMonitorIndex;
        private readonly object _captureStateLock = new();

        // Public endpoint for peer (NAT traversal)
        private System.Net.IPAddress? _publicIp;
        private int _publicPort;

        // Encryption state — per-peer SecureChannel stored in PeerSession,
        // keyed via ECDH with the flat WireKdfLabel.
        private bool _encryptionEnabled = false;
        private static readonly byte[] WireKdfLabel = System.Text.Encoding.UTF8.GetBytes("SyriVan-WireKey-v1");

        // Session info
        private string? _sessionId;
        // Connection telemetry: outcome aggregation of connection attempts.
        private NatType _natType = NatType.Unknown;
        private string? _cachedNetworkKey;          // NetworkProfileCache key of the active network (null when offline)
        private DateTime _connectStartedAt = DateTime.MinValue; // connect-begin for time-to-connect; set in StartAsync
        private string? _stunServerUsed;
        private int _stunServersTried;
        private bool _hasEverConnected;
        private int _currentFrameNumber;

        // Transport statistics
        private long _totalBytesSent;
        private long _totalBytesReceived;
        private int _framesSent;

        // E2E latency feedback from any peer (primary + observers),
        // handled in DispatchInbound.
        public event Action<E2ELatencyFeedbackMessage>? OnE2ELatencyFeedback;

        // Statistics events
        public event Action<string>? OnLog;
        public event Action? OnClientConnected;
        public event Action? OnClientDisconnected;
        public event Action<int>? OnPeerCountChanged;  // Fired whenever _peerSessions.Count changes
        public event Action? OnPrimaryPromoted;         // Fired ONLY when host promotes a new primary

        // Multi-peer host: non-primary peers are observers that receive the same
        // broadcast stream; their input is accepted only through MayInjectInputFrom.
        public int ConnectedPeerCount => _peerSessions.Count;

        // Mouse/keybd input, gated by MayInjectInputFrom.
        public event Action<SyriVanMessageType, int, int, MouseButton, int>? OnMouseEvent;
        public event Action<int, bool, bool, bool>? OnKeyboardEvent;
        public event Action<SyriVanMessageType, int, bool, bool, bool>? OnKeyboardEventEx; // KeyPress/KeyRelease (type, keyCode, shift, ctrl, alt)

        // Capture control from clients
        public event Action<int, int, bool>? OnQualitySettings;  // frameRate, tileThreshold, adaptiveQuality
        public event Action<string, int, string>? OnClientNetworkProfile;  // natType, rttMs, localIp
        public event Action? OnKeyframeRequest;  // forces full-frame capture at next frame
        public event Action? OnRequestSas;       // CTRL+ALT+DEL → guidance-helper SAS (Session0)
        public event Action? OnRequestServiceInstall; // convert-to-service background install

        /// <summary>True when the host process runs as the installed service (set by Program.cs).
        /// Carried to the client in the connection marker so status/UI can show "Service-Modus" without polling.</summary>
        public bool IsServiceMode { get; set; }

        public event Action<TileRequestMessage>? OnTileRequest;  // Tile request from client
        public event Action<UnattendedAttestRequestMessage>? OnUnattendedAttestRequest; // attest from a controlling peer
        public event Action<UnattendedPairCompletedMessage>? OnUnattendedPairCompleted; // token from controller
        public event Action<ClipboardEventMessage>? OnClipboardEvent; // clipboard push/pull
        public event Action<FileTransferStartMessage>? OnFileTransferStart;
        public event Action<FileTransferChunkMessage>? OnFileTransferChunk;
        public event Action<FileTransferAckMessage>? OnFileTransferAck;
        public event Action<FileTransferCompleteMessage>? OnFileTransferComplete;
        public event Action<FileTransferCancelMessage>? OnFileTransferCancel;

        // Remote-JS execution bridge
        public event Action<RemoteRpcRequestMessage>? OnRemoteRpcRequest;
        public event Action<RemoteRpcResponseMessage>? OnRemoteRpcResponse;

        // Multi-monitor selection
        public event Action<MonitorListRequestMessage>? OnMonitorListRequest;
        public event Action<MonitorSelectMessage>? OnMonitorSelect;

        /// <summary>Whether a client is currently connected</summary>
        public bool IsClientConnected => _connectedClient != null && _connectedClient.ConnectionState == ConnectionState.Connected;

        public bool IsRunning => _isRunning && _netManager != null && _netManager.IsRunning;
        public int Ping => _connectedClient?.Ping ?? 0;

        /// <summary>LiteNetLib's in-flight queue depth on the given reliable channel of the
        /// primary peer. Returns 0 when no client is connected.</summary>
        public int GetReliableQueueDepth(byte channel, bool ordered)
        {
            var p = _connectedClient;
            if (p == null) return 0;
            try { return p.GetPacketsCountInReliableQueue(channel, ordered); }
            catch { return 0; }
        }

        /// <summary>IPv4 address of the currently connected peer, or empty when none / IPv6 or unknown.</summary>
        public string ConnectedClientIpv4
        {
            get
            {
                var ip = _connectedClient?.Address;
                if (ip == null) return string.Empty;
                if (ip.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork) return string.Empty;
                return ip.ToString();
            }
        }

        /// <summary>True while the host has a client peer connected.</summary>
        public bool HasConnectedClient => _connectedClient != null;

        /// <summary>Last quality settings received from client (persisted for host UI consumption).</summary>
        public (int FrameRate, int TileThreshold, bool AdaptiveQuality)? LastQualitySettings
        {
            get { lock (_captureStateLock) { return _lastQuality; } }
        }
        /// <summary>Last network profile from client.</summary>
        public (string NatType, int RttMs, string LocalIp)? LastNetworkProfile
        {
            get { lock (_captureStateLock) { return _lastNetworkProfile; } }
        }
        /// <summary>Last monitor index selected by client.</summary>
        public int? LastMonitorIndex
        {
            get { lock (_captureStateLock) { return _lastMonitorIndex; } }
        }
        private bool IsPeerSameMachine(NetPeer peer)
        {
            // Compare by reference, but ONLY invalidate cache when peer ACTUALLY changes
            if (_cachedPeerIsSameMachine.HasValue && _cachedPeerForSameMachineCheck == peer)
                return _cachedPeerIsSameMachine.Value;

            _cachedPeerForSameMachineCheck = peer;  // Update cache reference

            try
            {
                var peerIp = peer.Address;
                if (peerIp == null)
                {
                    _cachedPeerIsSameMachine = false;
                    return false;
                }

                string peerIpStr = peerIp.ToString();

                // Check if it's loopback (always same machine)
                if (peerIpStr.StartsWith("127.") || peerIpStr == "::1")
                {
                    _cachedPeerIsSameMachine = true;
                    return true;
                }

                // Check if peer's IP is one of this machine's local interfaces
                foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (ni.OperationalStatus == OperationalStatus.Up)
                    {
                        var props = ni.GetIPProperties();
                        if (props != null)
                        {
                            foreach (var addr in props.UnicastAddresses)
                            {
                                if (addr.Address.ToString() == peerIpStr)
                                {
                                    _cachedPeerIsSameMachine = true;
                                    return true;
                                }
                            }
                        }
                    }
                }
            }
            catch { }

            _cachedPeerIsSameMachine = false;
            return false;
        }
        /// <summary>Public IP address for peer connection (from router mapping or STUN discovery)</summary>
        public System.Net.IPAddress? PublicIp => _publicIp;

        /// <summary>Public port for peer connection (mapped by NAT router)</summary>
        public int PublicPort => _publicPort;

        /// <summary>
        /// Which NAT-discovery path produced the public endpoint: "router:&lt;method&gt;" = router-mapped
        /// port, otherwise the STUN server used; empty = nothing worked.
        /// </summary>
        public string DiscoveryMethod => _stunServerUsed ?? string.Empty;

        /// <summary>
        /// Symmetric-NAT hint for the peer: if our probe showed the NAT allocating
        /// consecutive ports, the peer should punch to publicPort + this delta.
        /// </summary>
        public int PortAllocationDelta { get; private set; } // 0 = cone/unknown

        /// <summary>Update the frame number before initial connection marker</summary>
        public void UpdateCurrentFrameNumber(int frameNumber)
        {
            _currentFrameNumber = frameNumber;
        }

        /// <summary>Send connection established message to client</summary>
        public void SendConnectionEstablished()
        {
            if (_connectedClient == null || _connectedClient.ConnectionState != ConnectionState.Connected)
            {
                OnLog?.Invoke("[ CONNECTION-MARKER] Cannot send - no client connected!");
                return;
            }
            SendConnectionEstablishedTo(_connectedClient);
        }

        /// <summary>Send the connection marker to ONE specific peer (primary or observer).</summary>
        private void SendConnectionEstablishedTo(NetPeer peer)
        {
            if (peer.ConnectionState != ConnectionState.Connected) return;
            var establishedMsg = new ConnectionEstablishedMessage
            {
                CurrentFrameNumber = _currentFrameNumber,
                Timestamp = DateTime.UtcNow.Ticks,
                IsPrimary = (peer == _connectedClient),
                PeerCount = _peerSessions.Count,
                IsServiceMode = IsServiceMode
            };

            var writer = new NetDataWriter();
            writer.Put((byte)SyriVanMessageType.ConnectionEstablished);
            ConnectionEstablishedSerializer.Serialize(writer, establishedMsg);
            SendWire(peer, writer, SyriVanProtocol.FRAME_CHANNEL, DeliveryMethod.ReliableOrdered);
            OnLog?.Invoke($"[ CONNECTION-MARKER] Sent connection marker to {peer.Address}: Frame #{establishedMsg.CurrentFrameNumber}, role={(establishedMsg.IsPrimary ? "primary" : "observer")}, peers={establishedMsg.PeerCount}, serviceMode={establishedMsg.IsServiceMode}");
        }

        /// <summary>
        /// Start the host on specified port with optional encryption and NAT traversal.
        /// </summary>
        public async Task<bool> StartAsync(int port = SyriVanProtocol.DEFAULT_HOST_PORT, bool enableEncryption = true, bool enableNatTraversal = true)
        {
            if (_isDisposed) throw new ObjectDisposedException(nameof(LiteNetHost));
            if (_isRunning)
            {
                OnLog?.Invoke("⚠️ Host already running");
                return false;
            }

            try
            {
                try
                {
                    var vEnv = System.Environment.GetEnvironmentVariable("SYRIVAN_VERBOSE_NET_LOGS");
                    if (!string.IsNullOrEmpty(vEnv) && (vEnv == "1" || vEnv.Equals("true", StringComparison.OrdinalIgnoreCase)))
                        { SyriVanProtocol.VERBOSE_NET_LOGS = true; OnLog?.Invoke("🔎 VERBOSE_NET_LOGS enabled via ENV"); }
                }
                catch { /* ignore */ }

                _encryptionEnabled = enableEncryption;
                if (_encryptionEnabled)
                {
                    OnLog?.Invoke("🔐 Encryption enabled (AES-256-GCM + ECDH); per-peer SecureChannel");
                }

                _netManager = new NetManager(this)
                {
                    AutoRecycle = true,
                    IPv6Enabled = false,
                    DisconnectTimeout = SyriVanProtocol.CONNECTION_TIMEOUT,
                    PingInterval = SyriVanProtocol.PING_INTERVAL,
                    UnconnectedMessagesEnabled = false,
                    NatPunchEnabled = true,               // LiteNetLib built-in NAT punch
                    // Channels: 0 control, 1 unreliable tiles, 2 reliable frame control,
                    // 3 file transfer, 4 audio.
                    ChannelsCount = SyriVanProtocol.CHANNEL_COUNT,
                    EnableStatistics = true,
                    AllowPeerAddressChange = true,        // client can re-PUNCH to host after NAT remap
                    UpdateTime = 10,
                    UnsyncedEvents = true,
                    UnsyncedReceiveEvent = true,
                    ReconnectDelay = 100,                  // match LiteNetClient's aggressive 100ms (was LiteNetLib default 500ms)
                    MaxConnectAttempts = 100000            // Essentially infinite retries, avoid peer eviction
                };

                // Configure socket buffers AFTER the socket is bound (Start())

                // Router mapping FIRST — for symmetric NAT a router mapping makes public port ==
                // internal port regardless of the NAT's port-randomisation behaviour.
                if (enableNatTraversal)
                {
                    // Time-to-connect starts here — spans mapping + STUN/probe + client hole-punch.
                    _connectStartedAt = DateTime.UtcNow;
                    bool mapped = false;
                    try
                    {
                        var map = await PortMappingService.TryMapAsync(port, TimeSpan.FromMilliseconds(1500),
                            "SyriVan Host", msg => OnLog?.Invoke(msg));
                        if (map.Success && map.PublicIp != null)
                        {
                            _publicIp = map.PublicIp;
                            _publicPort = map.PublicPort;
                            _stunServerUsed = $"router:{map.Method}";
                            mapped = true;
                            OnLog?.Invoke($"🌐 Public endpoint via {map.Method.ToUpper()}: {map.PublicIp}:{map.PublicPort} (no STUN needed)");
                        }
                    }
                    catch (Exception ex)
                    {
                        OnLog?.Invoke($"⚠️ Port mapping probe threw: {ex.Message}");
                    }

                    if (!mapped)
                    {
                        try
                        {
                            var stunResult = await StunClient.DiscoverWithFallbackAsync(port);
                            _stunServersTried = stunResult.ServersTried.Count;
                            if (stunResult.Success)
                            {
                                _publicIp = stunResult.PublicIp;
                                _publicPort = stunResult.PublicPort;
                                _stunServerUsed = stunResult.ServerUsed;
                                OnLog?.Invoke($"🌐 Public endpoint via STUN: {stunResult.PublicIp}:{stunResult.PublicPort} ({stunResult.ServerUsed})");
                            }
                            else
                            {
                                OnLog?.Invoke($"⚠️ STUN discovery failed after {_stunServersTried} servers");
                                // Both discovery paths failed = most likely the local network blocks
                                // outbound UDP, not a host software defect.
                                var stunMsg = $"Alle {_stunServersTried} STUN-Server nicht erreichbar — lokales Netzwerk blockiert vermutlich ausgehendes UDP (3478/19302).";
                                SyriVan.Shared.Telemetry.ConnectionTelemetryReporter.Instance?.ReportFailureAsync(
                                    localRole: "host",
                                    outcome: "STUN_DISCOVERY_FAILED",
                                    sessionId: _sessionId,
                                    natType: null,
                                    timeToConnectMs: 0,
                                    publicIp: null,
                                    failureDetail: stunMsg,
                                    platform: SyriVan.Shared.Telemetry.ConnectionTelemetryReporter.CurrentPlatform(),
                                    hostVersion: HostVersion(),
                                    stunServersTried: _stunServersTried);
                            }
                        }
                        catch (Exception stunEx)
                        {
                            OnLog?.Invoke($"⚠️ STUN discovery threw: {stunEx.Message}");
                        }
                    }

                    // Symmetric-NAT probe: if the NAT allocates consecutive public ports,
                    // the peer should punch to publicPort+delta.
                    try
                    {
                        var probe = await StunClient.ProbeSymmetricDeltaAsync();
                        if (probe.IsSymmetric)
                        {
                            PortAllocationDelta = probe.Delta;
                            OnLog?.Invoke($"🔍 Symmetric NAT detected — port delta {probe.Delta}; predicting next allocations for peer");
                        }
                    }
                    catch (Exception probeEx)
                    {
                        OnLog?.Invoke($"⚠️ Symmetric-NAT probe threw: {probeEx.Message}");
                    }
                }

                bool socketBound = false;
                for (int attempt = 1; attempt <= 3; attempt++)
                {
                    socketBound = _netManager.Start(port);
                    if (socketBound) break;
                    if (attempt < 3)
                    {
                        OnLog?.Invoke($"⏳ Port {port} belegt (Versuch {attempt}/3) — warte und probiere erneut");
                        await Task.Delay(TimeSpan.FromSeconds(attempt * 2));
                    }
                }

                if (socketBound)
                {
                    _isRunning = true;
                    OnLog?.Invoke($"✅ LiteNetHost started on port {port}");

                    // Socket buffer tuning, skippable via ENV for A/B-testing.
                    var skipTune = System.Environment.GetEnvironmentVariable("SYRIVAN_DISABLE_SOCKET_TUNING");
                    if (!string.IsNullOrEmpty(skipTune) && (skipTune == "1" || skipTune.Equals("true", StringComparison.OrdinalIgnoreCase)))
                        OnLog?.Invoke("⚙️ Socket buffer tuning disabled via ENV");
                    else
                        ConfigureSocketBuffers();

                    // NAT type detection — short-circuited by per-network cache.
                    if (enableNatTraversal)
                    {
                        _cachedNetworkKey = NetworkProfileCache.ComputeNetworkKey();
                        var cached = _cachedNetworkKey is null ? null : NetworkProfileCache.TryLoad(_cachedNetworkKey);
                        if (cached is not null)
                        {
                            _natType = cached.NatType;
                            OnLog?.Invoke($"🔍 NAT type cached: {_natType} (saved {cached.SavedAt:O})");
                        }
                        else
                        {
                            try
                            {
                                _natType = await StunClient.DetectNatTypeAsync(0, StunClient.Servers[0]);
                                OnLog?.Invoke($"🔍 NAT type detected: {_natType}");
                                // Persist only when determinate (skip Unknown).
                                if (_cachedNetworkKey != null && _natType != NatType.Unknown)
                                {
                                    NetworkProfileCache.Save(new NetworkProfile(
                                        _cachedNetworkKey, _natType, 0, _stunServerUsed, DateTimeOffset.UtcNow));
                                }
                            }
                            catch (Exception ex)
                            {
                                OnLog?.Invoke($"⚠️ NAT type detection error: {ex.Message}");
                            }
                        }
                    }

                    return true;
                }
                else
                {
                    OnLog?.Invoke($"❌ Failed to start LiteNetHost on port {port}");
                    // Stop does nothing while not running, so a router mapping made above is released here.
                    _ = PortMappingService.ReleaseAsync(msg => OnLog?.Invoke(msg));
                    return false;
                }
            }
            catch (Exception ex)
            {
                OnLog?.Invoke($"❌ Error starting LiteNetHost: {ex.Message}");
                return false;
            }
        }

        /// <summary>Stop the host and cleanup</summary>
        public void Stop()
        {
            if (!_isRunning) return;

            _netManager?.Stop();
            _isRunning = false;
            _connectedClient = null;
            _lastPrimaryInputTick = 0;
            // Fire-and-forget router-mapping cleanup so Stop() does not block on the gateway.
            _ = PortMappingService.ReleaseAsync(msg => OnLog?.Invoke(msg));
            OnLog?.Invoke($"🛑 LiteNetHost stopped");
        }

        /// <summary>NAT punch: burst of connectionless probes so two peers behind different
        /// NATs open mutual UDP holes, sent from the host's own socket.</summary>
        public Task PunchBurstAsync(IEnumerable<System.Net.IPEndPoint> targets, CancellationToken ct = default)
        {
            var mgr = _netManager;
            if (mgr == null || !_isRunning) { OnLog?.Invoke("⚠️ PunchBurst skipped: NetManager not running"); return Task.CompletedTask; }
            return NatTraversalCoordinator.PunchBurstAsync(
                (data, ep) => mgr.SendUnconnectedMessage(data, ep),
                targets,
                msg => OnLog?.Invoke("🕳️ " + msg),
                ct);
        }

        /// <summary>
        /// CRITICAL: Process network events. Must be called regularly (e.g., in capture loop).
        /// LiteNetLib requires PollEvents to be called frequently to handle I/O and processing network events.
        /// </summary>
        public void PollEvents()
        {
            _netManager?.PollEvents();

            // Check for high packet loss (indicates network problems).
            CheckPacketLoss();
        }

        /// <summary>
        /// Monitor packet loss and warn if excessive (indicates network congestion)
        /// </summary>
        private void CheckPacketLoss()
        {
            if (_connectedClient == null || _netManager == null)
                return;

            var now = DateTime.UtcNow;
            if ((now - _lastPacketLossCheckTime).TotalSeconds < PACKET_LOSS_CHECK_INTERVAL_SEC)
                return; // Only check every 5 seconds

            _lastPacketLossCheckTime = now;

            var stats = _connectedClient.Statistics;
            long packetsSent = stats.PacketsSent;
            long packetsLost = stats.PacketLoss;
            double lossPercent = packetsSent > 0 ? (packetsLost * 100.0) / packetsSent : 0;

            if (lossPercent > PACKET_LOSS_WARNING_THRESHOLD)
            {
                OnLog?.Invoke($"⚠️ [PACKET-LOSS] High packet loss: {lossPercent:F2}% (Lost={packetsLost}, Sent={packetsSent}, RTT={_connectedClient.Ping}ms)");
                Console.WriteLine($"[PACKET-LOSS] ⚠️ Loss={lossPercent:F2}%, PacketsLost={packetsLost}, PacketsSent={packetsSent}, RTT={_connectedClient.Ping}ms, BytesSent={stats.BytesSent:N0}, BytesRecv={stats.BytesReceived:N0}");
            }
            else if (SyriVanProtocol.VERBOSE_NET_LOGS)
            {
                // Healthy connection - log periodically for baseline
                Console.WriteLine($"[PACKET-LOSS] ✅ Loss={lossPercent:F2}%, PacketsLost={packetsLost}, PacketsSent={packetsSent}, RTT={_connectedClient.Ping}ms");
            }
        }

        /// <summary>
        /// Get detailed network statistics for debugging
        /// </summary>
        public string GetNetworkStatistics()
        {
            if (_connectedClient == null || _netManager == null)
                return "No client connected";

            var stats = _connectedClient.Statistics;
            long packetsSent = stats.PacketsSent;
            long packetsLost = stats.PacketLoss;
            double lossPercent = packetsSent > 0 ? (packetsLost * 100.0) / packetsSent : 0;

            return $"📊 Network Stats: " +
                   $"RTT={_connectedClient.Ping}ms, " +
                   $"Loss={lossPercent:F2}% ({packetsLost}/{packetsSent}), " +
                   $"Sent={stats.BytesSent:N0} bytes, " +
                   $"Recv={stats.BytesReceived:N0} bytes, " +
                   $"Resent={stats.PacketLossPercent:F2}%";
        }

        /// <summary>Send tile batch via WSC codec. WscTileBatchMessage is the canonical frame-diff path.</summary>
        public bool SendWscTileBatch(WscTileBatchMessage batch)
        {
            if (_connectedClient == null || !IsClientConnected) { OnLog?.Invoke("⚠️ No client connected - cannot send tiles"); return false; }
            try
            {
                // Throughput measurement for adaptive pacing
                var stats = _connectedClient.Statistics;
                var now = DateTime.UtcNow;
                var timeSpan = now - _lastThroughputMeasureTime;
                var timeSinceLastMeasure = timeSpan.TotalSeconds;
                
                // Update throughput measurement every 100ms (for responsive adaptation)
                if (timeSinceLastMeasure >= 0.1)
                {
                    var bytesSentDelta = stats.BytesSent - _lastBytesSent;
                    _currentThroughputBytesPerSec = bytesSentDelta / timeSinceLastMeasure;
                    _lastBytesSent = stats.BytesSent;
                    _lastThroughputMeasureTime = now;
                }

                // Periodic stats logging (every 2 seconds)
                timeSpan = now - _lastStatsLogTime;
                if (timeSpan.TotalMilliseconds >= SyriVanProtocol.LITENET_STATS_INTERVAL_MS)
                {
                    double throughputMbps = (_currentThroughputBytesPerSec * 8) / (1024 * 1024); // Mbps
                    Console.WriteLine($"[LITENET-STATS] Throughput={throughputMbps:F2} Mbps, " +
                                     $"PacketsSent={stats.PacketsSent}, PacketLoss={stats.PacketLoss}, BytesSent={stats.BytesSent:N0}");
                    _lastStatsLogTime = now;
                }

                // Calculate max payload for Unreliable channel
                if (_maxFragmentPayload <= 0)
                {
                    try
                    {
                        int maxPacketWithOverhead = _connectedClient.GetMaxSinglePacketSize(DeliveryMethod.Unreliable);
                        _maxFragmentPayload = TileFragmenter.CalculateMaxPayload(maxPacketWithOverhead);
                    }
                    catch
                    {
                        _maxFragmentPayload = TileFragmenter.CalculateMaxPayload(SyriVanProtocol.MAX_PACKET_SIZE);
                    }
                    
                    if (_maxFragmentPayload <= 0)
                        _maxFragmentPayload = Math.Max(256, Math.Min(900, 987));
                    
                    // Safe fallback bound to stay below the 1023 byte Unreliable cap
                    _maxFragmentPayload = Math.Min(_maxFragmentPayload, 900);
                }

                // Stamp host send-time if not already stamped (caller can pre-stamp for tighter measurement)
                if (batch.HostSendTimestamp == 0)
                    batch.HostSendTimestamp = DateTime.UtcNow.Ticks;

                // Pacing is DISABLED by default except on macOS and same-machine Windows links.
                // Can be forced on/off via ENV.
                int flushInterval = 50;
                bool pacingEnabled;
                int pacingSleepMs = 1;

                bool isMac = System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.OSX);
                bool isSameMachine = System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows)
                                     && _connectedClient != null && IsPeerSameMachine(_connectedClient);

                var disableEnv = System.Environment.GetEnvironmentVariable("SYRIVAN_DISABLE_PACING");
                if (!string.IsNullOrEmpty(disableEnv))
                {
                    pacingEnabled = false;
                }
                else if (!string.IsNullOrEmpty(System.Environment.GetEnvironmentVariable("SYRIVAN_FORCE_PACING")))
                {
                    pacingEnabled = true;
                }
                else
                {
                    pacingEnabled = isMac || isSameMachine;
                }

                if (isSameMachine)
                {
                    flushInterval = 10;
                    pacingSleepMs = 2;
                }
                
                var pacingEnv = System.Environment.GetEnvironmentVariable("SYRIVAN_PACING_MS");
                if (!string.IsNullOrEmpty(pacingEnv) && int.TryParse(pacingEnv, out int p) && p >= 0 && p <= 50)
                {
                    pacingSleepMs = p;
                }

                var flushEnv = System.Environment.GetEnvironmentVariable("SYRIVAN_FLUSH_INTERVAL");
                if (!string.IsNullOrEmpty(flushEnv) && int.TryParse(flushEnv, out int fi) && fi >= 1 && fi <= 1000)
                {
                    flushInterval = fi;
                }

                int totalFragmentsSent = 0;
                int totalBytesSent = 0;
                lock (_sendLock)
                {
                    int fragmentsSinceFlush = 0;

                    // Each tile is serialized and split into fragments; every fragment is
                    // broadcast unreliable on channel 1.
                    Action<NetDataWriter> sendFragment = w =>
                    {
                        BroadcastWire(w, SyriVanProtocol.VIDEO_CHANNEL, DeliveryMethod.Unreliable);
                        totalBytesSent += w.Length;
                        totalFragmentsSent++;
                        fragmentsSinceFlush++;
                        if (fragmentsSinceFlush >= flushInterval)
                        {
                            _netManager?.TriggerUpdate();
                            fragmentsSinceFlush = 0;

                            // Adaptive pacing — no Thread.Sleep (it rounds up to 15.6 ms on
                            // Windows and starves the capture cadence). Spin-yield for the
                            // requested wall clock instead.
                            if (pacingEnabled)
                            {
                                var sw = System.Diagnostics.Stopwatch.StartNew();
                                long targetTicks = (long)(pacingSleepMs * (System.Diagnostics.Stopwatch.Frequency / 1000.0));
                                while (sw.ElapsedTicks < targetTicks) Thread.Yield();
                            }
                        }
                    };

                    for (int ti = 0; ti < batch.Tiles.Count; ti++)
                    {
                        byte[] tileBytes = TileFragmenter.SerializeTile(batch.Tiles[ti]);
                        TileFragmenter.WriteFragments(_fragmentWriter, (byte)SyriVanMessageType.TileFragment,
                            batch.FrameNumber, (ushort)ti, tileBytes, _maxFragmentPayload, sendFragment);
                    }

                    // Final flush for remaining data
                    if (fragmentsSinceFlush > 0)
                        _netManager?.TriggerUpdate();
                }

                _totalBytesSent += totalBytesSent;
                if (DiagLog.IsEnabled)
                    DiagLog.Append($"[FRAG-SEND] Frame #{batch.FrameNumber}: {batch.Tiles.Count} tiles → {totalFragmentsSent} fragments, {totalBytesSent:N0} bytes via Unreliable");
                if (SyriVanProtocol.VERBOSE_NET_LOGS)
                    Console.WriteLine($"[FRAG-SEND] Frame #{batch.FrameNumber}: {batch.Tiles.Count} tiles → {totalFragmentsSent} fragments, {totalBytesSent:N0} bytes via Unreliable");

                return true;
            }
            catch (Exception ex)
            {
                OnLog?.Invoke($"❌ Error sending tile batch: {ex.Message}\n{ex.StackTrace}");
                Console.WriteLine($"❌ Error sending tile batch: {ex.Message}\n{ex.StackTrace}");
                return false;
            }
        }

        /// <summary>Reliable TileManifest. Send AFTER all fragments
        /// of THIS frame are queued; client uses it to splice replayTiles atomically.</summary>
        public void SendTileManifest(TileManifestMessage manifest)
        {
            if (_connectedClient == null || !IsClientConnected) return;
            try
            {
                var writer = new LiteNetLib.Utils.NetDataWriter();
                writer.Put((byte)SyriVanMessageType.TileManifest);
                TileManifestSerializer.Serialize(writer, manifest);
                // CRITICAL: Capture time BEFORE and AFTER Send to measure how long the queue is being serviced
                var sendStart = DateTime.UtcNow;
                BroadcastWire(writer, SyriVanProtocol.FRAME_CHANNEL, DeliveryMethod.ReliableOrdered);
                // Force immediate flush so manifest doesn't wait behind reliable-queue work.
                _netManager?.TriggerUpdate();
                var sendEnd = DateTime.UtcNow;
                var queueLag = (sendEnd - sendStart).TotalMilliseconds;
                if (SyriVanProtocol.VERBOSE_NET_LOGS && queueLag > 1.0)
                    Console.WriteLine($"[PRIORITY] TileManifest Frame #{manifest.FrameNumber}: Send+Flush={queueLag:F1}ms, Tiles={manifest.TileCount}");
            }
            catch (Exception ex)
            {
                OnLog?.Invoke($"❌ Error sending tile manifest: {ex.Message}");
            }
        }

        /// <summary>Send the host's verdict for a UnattendedAttestRequest to the primary peer.</summary>
        public void SendUnattendedAttestResponse(UnattendedAttestResponseMessage response)
        {
            if (_connectedClient == null || !IsClientConnected) return;
            try
            {
                var writer = new LiteNetLib.Utils.NetDataWriter();
                writer.Put((byte)SyriVanMessageType.UnattendedAttestResponse);
                UnattendedAttestSerializer.SerializeResponse(writer, response);
                SendWire(_connectedClient, writer, SyriVanProtocol.FRAME_CHANNEL, DeliveryMethod.ReliableOrdered);
                _netManager?.TriggerUpdate();
            }
            catch (Exception ex)
            {
                OnLog?.Invoke($"❌ Error sending UnattendedAttestResponse: {ex.Message}");
            }
        }

        /// <summary>Send one RTP/Opus audio frame to all peers on the AUDIO channel
        /// (channel 4, Sequenced), encrypted by the per-peer SecureChannel.
        /// Dropped frames are masked by PLC on the client, so never reliable.</summary>
        public bool SendAudioFrame(AudioFrameMessage frame)
        {
            if (_connectedClient == null || !IsClientConnected) return false;
            try
            {
                var writer = new NetDataWriter();
                writer.Put((byte)SyriVanMessageType.AudioFrame);
                AudioFrameSerializer.Serialize(writer, frame);
                BroadcastWire(writer, SyriVanProtocol.AUDIO_CHANNEL, DeliveryMethod.Sequenced);
                return true;
            }
            catch (Exception ex)
            {
                OnLog?.Invoke($"❌ SendAudioFrame failed: {ex.Message}");
                return false;
            }
        }

        /// <summary>Send a clipboard event to the client.</summary>
        public void SendClipboardEvent(ClipboardEventMessage message)
        {
            if (_connectedClient == null || !IsClientConnected) return;
            try
            {
                var writer = new LiteNetLib.Utils.NetDataWriter();
                writer.Put((byte)SyriVanMessageType.ClipboardEvent);
                ClipboardEventSerializer.Serialize(writer, message);
                BroadcastWire(writer, SyriVanProtocol.CONTROL_CHANNEL, DeliveryMethod.ReliableOrdered);
                _netManager?.TriggerUpdate();
            }
            catch (Exception ex)
            {
                OnLog?.Invoke($"❌ Error sending ClipboardEvent: {ex.Message}");
            }
        }

        /// <summary>Host→client capture-blackout signal (desktop lock →
        /// client overlay card).</summary>
        public void SendCaptureStatus(CaptureStatusMessage message)
        {
            if (_connectedClient == null || !IsClientConnected) return;
            try
            {
                var writer = new LiteNetLib.Utils.NetDataWriter();
                writer.Put((byte)SyriVanMessageType.CaptureStatus);
                CaptureStatusSerializer.Serialize(writer, message);
                BroadcastWire(writer, SyriVanProtocol.CONTROL_CHANNEL, DeliveryMethod.ReliableOrdered);
                _netManager?.TriggerUpdate();
            }
            catch (Exception ex)
            {
                OnLog?.Invoke($"❌ Error sending CaptureStatus: {ex.Message}");
            }
        }

        /// <summary>File transfer sends — ReliableOrdered on channel 3 to the primary peer;
        /// large chunks are fragmented by LiteNetLib.</summary>
        public void SendFileTransferStart(FileTransferStartMessage m)    => SendFileWire(SyriVanMessageType.FileTransferStart,   w => FileTransferSerializers.SerializeStart(w, m));
        public void SendFileTransferChunk(FileTransferChunkMessage m)    => SendFileWire(SyriVanMessageType.FileTransferChunk,   w => FileTransferSerializers.SerializeChunk(w, m));
        public void SendFileTransferAck(FileTransferAckMessage m)        => SendFileWire(SyriVanMessageType.FileTransferAck,     w => FileTransferSerializers.SerializeAck(w, m));
        public void SendFileTransferComplete(FileTransferCompleteMessage m) => SendFileWire(SyriVanMessageType.FileTransferComplete, w => FileTransferSerializers.SerializeComplete(w, m));
    public void SendFileTransferCancel(FileTransferCancelMessage m)  => SendFileWire(SyriVanMessageType.FileTransferCancel,  w => FileTransferSerializers.SerializeCancel(w, m));

        private void SendFileWire(SyriVanMessageType type, Action<NetDataWriter> serialize)
        {
            if (_connectedClient == null || !IsClientConnected) return;
            try
            {
                var writer = new NetDataWriter();
                writer.Put((byte)type);
                serialize(writer);
                var connected = _connectedClient;
                if (connected != null) SendWire(connected, writer, SyriVanProtocol.FILE_CHANNEL, DeliveryMethod.ReliableOrdered);
                _netManager?.TriggerUpdate();
            }
            catch (Exception ex)
            {
                OnLog?.Invoke($"❌ Error sending {type}: {ex.Message}");
            }
        }

        /// Remote-JS execution bridge send methods
        public void SendRemoteRpcRequest(RemoteRpcRequestMessage m)
        {
            if (_connectedClient == null || !IsClientConnected) return;
            try
            {
                var w = new NetDataWriter();
                w.Put((byte)SyriVanMessageType.RemoteRpcRequest);
                RemoteRpcSerializer.SerializeRequest(w, m);
                SendWire(_connectedClient, w, SyriVanProtocol.CONTROL_CHANNEL, DeliveryMethod.ReliableOrdered);
                _netManager?.TriggerUpdate();
            }
            catch (Exception ex)
            {
                OnLog?.Invoke($"❌ Error sending RemoteRpcRequest: {ex.Message}");
            }
        }

        public void SendRemoteRpcResponse(RemoteRpcResponseMessage m)
        {
            if (_connectedClient == null || !IsClientConnected) return;
            try
            {
                var w = new NetDataWriter();
                w.Put((byte)SyriVanMessageType.RemoteRpcResponse);
                RemoteRpcSerializer.SerializeResponse(w, m);
                SendWire(_connectedClient, w, SyriVanProtocol.CONTROL_CHANNEL, DeliveryMethod.ReliableOrdered);
                _netManager?.TriggerUpdate();
            }
            catch (Exception ex)
            {
                OnLog?.Invoke($"❌ Error sending RemoteRpcResponse: {ex.Message}");
            }
        }

        /// <summary>Send move rect message for scroll detection (OnlyOffice optimization).
        /// WscMoveRectMessage is the canonical frame-diff path (logs UI-only).</summary>
        public void SendMoveRect(WscMoveRectMessage moveRectMessage)
        {
            if (_connectedClient == null || !IsClientConnected) return;
            try
            {
                // Declaration order: FrameNumber, MoveInstructions
                var writer = new NetDataWriter();
                writer.Put((byte)SyriVanMessageType.MoveRectBatch);
                MoveRectSerializer.Serialize(writer, moveRectMessage);

                // Send as ReliableOrdered - must NOT race with tile batch delivery
                BroadcastWire(writer, SyriVanProtocol.FRAME_CHANNEL, DeliveryMethod.ReliableOrdered);
                _netManager?.TriggerUpdate();

                // Per-call log stays at debug-only verbosity.
                if (SyriVanProtocol.VERBOSE_NET_LOGS) Console.WriteLine($"[MOVE-RECT] Frame #{moveRectMessage.FrameNumber}: Sent {moveRectMessage.MoveInstructions.Count} move instructions");
            }
            catch (Exception ex)
            {
                OnLog?.Invoke($"❌ Error sending move rect: {ex.Message}");
            }
        }

        /// <summary>Per-frame WSC completion. capture-loop path — UI-only logging by design.</summary>
        public void SendFrameComplete(FrameCompleteMessage frameComplete)
        {
            if (_connectedClient == null || !IsClientConnected) return;
            try
            {
                // Flush any queued Unreliable fragments BEFORE sending
                // the reliable completion marker.
                _netManager?.TriggerUpdate();

                var writer = new NetDataWriter();
                writer.Put((byte)SyriVanMessageType.FrameComplete);
                FrameCompleteSerializer.Serialize(writer, frameComplete);

                var sendStart = DateTime.UtcNow;
                BroadcastWire(writer, SyriVanProtocol.FRAME_CHANNEL, DeliveryMethod.ReliableOrdered);
                _netManager?.TriggerUpdate();
                var sendEnd = DateTime.UtcNow;
                var queueLag = (sendEnd - sendStart).TotalMilliseconds;
                if (SyriVanProtocol.VERBOSE_NET_LOGS && queueLag > 1.0)
                    Console.WriteLine($"[PRIORITY] FrameComplete #{frameComplete.FrameNumber}: Send+Flush={queueLag:F1}ms");
                _framesSent++;
            }
            catch (Exception ex)
            {
                OnLog?.Invoke($"❌ Error sending frame complete: {ex.Message}\n{ex.StackTrace}");
            }
        }

        /// <summary>Send MonitorListResponse to the client.</summary>
        public void SendMonitorListResponse(MonitorListResponseMessage response)
        {
            if (_connectedClient == null || !IsClientConnected) return;
            try
            {
                var writer = new NetDataWriter();
                writer.Put((byte)SyriVanMessageType.MonitorListResponse);
                MonitorSelectorSerializer.SerializeResponse(writer, response);
                SendWire(_connectedClient, writer, SyriVanProtocol.FRAME_CHANNEL, DeliveryMethod.ReliableOrdered);
                _netManager?.TriggerUpdate();
                OnLog?.Invoke($"📺 Sent MonitorListResponse: {response.Monitors.Count} monitor(s), current={response.CurrentIndex}");
            }
            catch (Exception ex)
            {
                OnLog?.Invoke($"❌ Error sending MonitorListResponse: {ex.Message}");
            }
        }

        /// <summary>Send tile grid info (must be sent on connection)</summary>
        public void SendTileGridInfo(TileGridInfoMessage gridInfo)
        {
            if (_connectedClient == null || !IsClientConnected) return;
            try
            {
                var writer = new NetDataWriter();
                writer.Put((byte)SyriVanMessageType.TileGridInfo);
                TileGridInfoSerializer.Serialize(writer, gridInfo);
                // TileGridInfo defines the grid size that every subsequent tile batch depends on,
                // so it is sent ReliableOrdered for guaranteed first paint.
                BroadcastWire(writer, SyriVanProtocol.FRAME_CHANNEL, DeliveryMethod.ReliableOrdered);
                // Two extra unreliable copies for fast first paint.
                BroadcastWire(writer, SyriVanProtocol.VIDEO_CHANNEL, DeliveryMethod.Unreliable);
                BroadcastWire(writer, SyriVanProtocol.VIDEO_CHANNEL, DeliveryMethod.Unreliable);
                OnLog?.Invoke($"📐 Sent TileGridInfo: {gridInfo.TilesX}x{gridInfo.TilesY}, TileSize={gridInfo.TileSize} (reliable + 2x unreliable for fast first paint)");
            }
            catch (Exception ex)
            {
                OnLog?.Invoke($"❌ Error sending tile grid info: {ex.Message}\n{ex.StackTrace}");
            }
        }

        /// <summary>Get transport statistics</summary>
        public (long bytesSent, long bytesReceived, int framesSent, int rtt) GetStatistics()
        {
            return (_totalBytesSent, _totalBytesReceived, _framesSent, Ping);
        }

        // ===== Multi-peer host =====
        // First client becomes primary (_connectedClient); subsequent clients become observers
        // added to _peerSessions but never overwrite primary. Observers receive the same broadcast frames.
        // ConnectRequest rejected when _peerSessions.Count >= MaxConnectedPeers (4 hard cap).

        /// <summary>
        /// Hard cap on concurrent connected peers (primary + observers).
        /// </summary>
        public const int MaxConnectedPeers = 4;

        /// <summary>
        /// PERF: Cache whether connected peer is on same machine (avoids re-detection every frame).
        /// </summary>
        private bool? _cachedPeerIsSameMachine;
        private NetPeer? _cachedPeerForSameMachineCheck;

        /// <summary>
        /// PacketLoss instrumentation
        /// </summary>
        private DateTime _lastPacketLossCheckTime = DateTime.MinValue;
        private const double PACKET_LOSS_CHECK_INTERVAL_SEC = 5.0;
        private const double PACKET_LOSS_WARNING_THRESHOLD = 5.0; // percent

        /// <summary>
        /// Adaptive pacing instrumentation
        /// </summary>
        private long _lastBytesSent = 0;
        private DateTime _lastThroughputMeasureTime = DateTime.UtcNow;
        private double _currentThroughputBytesPerSec = 0;
        private DateTime _lastStatsLogTime = DateTime.MinValue;
        private int _maxFragmentPayload = 0;
        private readonly NetDataWriter _fragmentWriter = new NetDataWriter(true, 1200);
        private readonly object _sendLock = new object();

        private void ClearSameMachineCache()
        {
            _cachedPeerIsSameMachine = null;
            _cachedPeerForSameMachineCheck = null;
        }

        /// <summary>All connected peers (primary + observers) with their per-peer session state.</summary>
        private readonly ConcurrentDictionary<NetPeer, PeerSession> _peerSessions = new();

        /// <summary>SendWire diagnostics: Interlocked counters for Unreliable wire sizes.</summary>
        private static int _sendWireLogCount;
        private static long _sendWireMaxFragmentBytes;
        public void OnPeerConnected(NetPeer peer)
        {
            var session = new PeerSession(peer);
            if (_encryptionEnabled)
            {
                session.SecureChannel = new SecureChannel();
                session.Ecdh = ECDiffieHellman.Create();
                session.Ecdh.KeySize = 256;
            }
            _peerSessions[peer] = session;

            // The first peer becomes primary while no primary is set; later peers are observers.
            if (_connectedClient == null)
            {
                _connectedClient = peer;
                _lastPrimaryInputTick = 0;
                _hasEverConnected = true;
                ClearSameMachineCache();
                OnLog?.Invoke($"✅ Primary client connected: {peer.Address}:{peer.Port}");
                // Connection telemetry: report SUCCESS with the working path.
                {
                    var elapsedMs = _connectStartedAt == DateTime.MinValue
                        ? 0
                        : (int)Math.Max(0, (DateTime.UtcNow - _connectStartedAt).TotalMilliseconds);
                    // Fire-and-forget: never let telemetry delay the connection-established flow.
                    _ = SyriVan.Shared.Telemetry.ConnectionTelemetryReporter.Instance?.ReportSuccessAsync(
                        localRole: "host",
                        sessionId: _sessionId,
                        natType: _natType.ToString().ToLowerInvariant(),
                        timeToConnectMs: elapsedMs,
                        publicIp: _publicIp?.ToString(),
                        publicPort: _publicPort == 0 ? null : _publicPort,
                        stunServer: _stunServerUsed,
                        stunServersTried: _stunServersTried,
                        platform: SyriVan.Shared.Telemetry.ConnectionTelemetryReporter.CurrentPlatform(),
                        hostVersion: HostVersion());
                }

                SendConnectionEstablished();
                OnClientConnected?.Invoke();
            }
            else
            {
                OnLog?.Invoke($"✅ Observer client connected: {peer.Address}:{peer.Port} ({_peerSessions.Count} peers total)");
                // Send connection-established marker DIRECTLY to the new peer.
                SendConnectionEstablishedTo(peer);
            }
            OnPeerCountChanged?.Invoke(_peerSessions.Count);
        }

        /// <summary>Remove a peer from the session dict and close its per-peer SecureChannel.</summary>
        public void OnPeerDisconnected(NetPeer peer, DisconnectInfo disconnectInfo)
        {
            if (_peerSessions.TryRemove(peer, out var session))
                session.Dispose();

            if (_connectedClient == peer)
            {
                _connectedClient = null;
                _lastPrimaryInputTick = 0;
                ClearSameMachineCache();
                lock (_captureStateLock)
                {
                    _lastQuality = null;
                    _lastNetworkProfile = null;
                    _lastMonitorIndex = null;
                }
                OnLog?.Invoke($"🔌 Primary client disconnected: {disconnectInfo.Reason}");
                // Connection telemetry: a disconnect before any client ever connected counts as a
                // failed connection attempt; a drop after the first connect is a live-session problem.
                if (!_hasEverConnected)
                {
                    var outcome = disconnectInfo.Reason switch
                    {
                        DisconnectReason.Timeout          => "HOLE_PUNCH_TIMEOUT",
                        DisconnectReason.ConnectionRejected => "PEER_UNREACHABLE",
                        DisconnectReason.HostUnreachable   => "PEER_UNREACHABLE",
                        DisconnectReason.ConnectionFailed   => "PEER_UNREACHABLE",
                        DisconnectReason.NetworkUnreachable => "PEER_UNREACHABLE",
                        _                                   => "UNKNOWN",
                    };
                    var elapsedMs = _connectStartedAt == DateTime.MinValue
                        ? 0
                        : (int)Math.Max(0, (DateTime.UtcNow - _connectStartedAt).TotalMilliseconds);
                    // Fire-and-forget: never let telemetry delay the disconnect flow.
                    _ = SyriVan.Shared.Telemetry.ConnectionTelemetryReporter.Instance?.ReportFailureAsync(
                        localRole: "host",
                        outcome: outcome,
                        sessionId: _sessionId,
                        natType: _natType.ToString().ToLowerInvariant(),
                        timeToConnectMs: elapsedMs,
                        publicIp: _publicIp?.ToString(),
                        failureDetail: disconnectInfo.Reason.ToString(),
                        platform: SyriVan.Shared.Telemetry.ConnectionTelemetryReporter.CurrentPlatform(),
                        hostVersion: HostVersion(),
                        stunServersTried: _stunServersTried);
                    // The path reached nobody — drop the cached network profile so the next
                    // launch does not reuse the same dead link.
                    if (outcome == "PEER_UNREACHABLE" || outcome == "HOLE_PUNCH_TIMEOUT")
                        NetworkProfileCache.Invalidate(_cachedNetworkKey);
                }

                // Promote oldest observer to primary if any remain — no host restart required.
                var oldestObserver = _peerSessions.Values.OrderBy(s => s.ConnectedAt).FirstOrDefault();
                if (oldestObserver != null)
                {
                    _connectedClient = oldestObserver.Peer;
                    _lastPrimaryInputTick = 0;
                    OnLog?.Invoke($"🎖️ Observer {oldestObserver.Peer.Address}:{oldestObserver.Peer.Port} promoted to primary ({_peerSessions.Count} peers total)");
                    SendConnectionEstablished();
                    OnPrimaryPromoted?.Invoke();
                }
                else
                {
                    OnClientDisconnected?.Invoke();
                }
            }
            else
            {
                OnLog?.Invoke($"🔌 Observer client disconnected: {disconnectInfo.Reason} ({_peerSessions.Count} peers remaining)");
            }

            OnPeerCountChanged?.Invoke(_peerSessions.Count);
        }

        private static string? HostVersion()
            => System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString();

        private sealed class PeerSession : IDisposable
        {
            public NetPeer Peer { get; }
            public SecureChannel? SecureChannel { get; set; }
            public ECDiffieHellman? Ecdh { get; set; }
            public bool HandshakeAccepted { get; set; }
            public DateTime ConnectedAt { get; }

            public PeerSession(NetPeer peer)
            {
                Peer = peer;
                ConnectedAt = DateTime.UtcNow;
            }

            public void Dispose()
            {
                try { SecureChannel?.Dispose(); } catch { }
                try { Ecdh?.Dispose(); } catch { }
                SecureChannel = null;
                Ecdh = null;
            }
        }

        /// <summary>Send a wire payload to every connected peer.</summary>
        private void BroadcastWire(NetDataWriter inner, byte channel, DeliveryMethod delivery)
        {
            foreach (var session in _peerSessions.Values)
            {
                var peer = session.Peer;
                if (peer.ConnectionState == ConnectionState.Connected)
                    SendWire(peer, inner, channel, delivery);
            }
        }

        /// <summary>Send a wire payload to ONE peer. Encrypts iff that peer's SecureChannel completed
        /// its handshake; otherwise plaintext on the supplied channel.</summary>
        private void SendWire(NetPeer peer, NetDataWriter inner, byte channel, DeliveryMethod delivery)
        {
            _peerSessions.TryGetValue(peer, out var session);
            int wireLen;
            if (session?.SecureChannel?.IsInitialized == true)
            {
                var plain = new byte[inner.Length];
                Buffer.BlockCopy(inner.Data, 0, plain, 0, inner.Length);
                var cipher = session.SecureChannel!.Encrypt(plain);
                var wrapped = new NetDataWriter();
                wrapped.Put((byte)SyriVanMessageType.EncryptedMessage);
                wrapped.Put(cipher.Length);
                wrapped.Put(cipher);
                wireLen = wrapped.Length;
                peer.Send(wrapped, channel, delivery);
            }
            else
            {
                wireLen = inner.Length;
                peer.Send(inner, channel, delivery);
            }

            if (delivery != DeliveryMethod.Unreliable) return;

            if (wireLen > Interlocked.Read(ref _sendWireMaxFragmentBytes))
                Interlocked.Exchange(ref _sendWireMaxFragmentBytes, wireLen);

            if (wireLen > 1023)
            {
                int count = Interlocked.Increment(ref _sendWireLogCount);
                if (count <= 5 || count % 200 == 0)
                    Console.WriteLine($"[wire] ⚠️ Unreliable packet {wireLen}B exceeds LiteNetLib 1023B cap (count={count}, channel={channel})");
            }
            else if (Interlocked.Increment(ref _sendWireLogCount) % 500 == 1)
            {
                Console.WriteLine($"[wire] Unreliable wireLen={wireLen}B max={_sendWireMaxFragmentBytes}B");
            }
        }

        // ===== Host inbound receive pipeline =====
        /// <summary>Common receive entry for all peers. Unwraps EncryptedMessage
        /// wrappers using the per-peer SecureChannel; for plaintext packets, dispatches
        /// to inbound handler (before an accepted handshake only handshake and ping/pong).
        ///
        /// Downgrade defense: once a SecureChannel reports IsInitialized, the peer MUST
        /// send all non-handshake messages wrapped in EncryptedMessage. A plaintext
        /// frame post-handshake is dropped — without this, an active MITM could strip
        /// the wrapper envelope and inject frames in the clear.</summary>
        public void OnNetworkReceive(NetPeer peer, NetPacketReader reader, byte channelNumber, DeliveryMethod deliveryMethod)
        {
            try
            {
                _totalBytesReceived += reader.AvailableBytes;
                _peerSessions.TryGetValue(peer, out var session);
                var messageType = (SyriVanMessageType)reader.GetByte();

                if (messageType == SyriVanMessageType.EncryptedMessage)
                {
                    // EncryptedMessage MUST come from an initialized peer session
                    if (session?.SecureChannel?.IsInitialized != true)
                    {
                        OnLog?.Invoke("⚠️ Encrypted frame received before key exchange — dropping");
                        return;
                    }

                    int encLen = reader.GetInt();
                    if (encLen < 0 || encLen > reader.AvailableBytes)
                    {
                        OnLog?.Invoke($"⚠️ Encrypted frame with bad length {encLen} — dropping");
                        return;
                    }

                    var encBytes = new byte[encLen];
                    reader.GetBytes(encBytes, 0, encLen);
                    byte[] plain;
                    try
                    {
                        plain = session.SecureChannel!.Decrypt(encBytes);
                    }
                    catch (System.Security.Cryptography.CryptographicException)
                    {
                        OnLog?.Invoke("⚠️ AES-GCM auth failed on inbound frame — dropping (possible MITM)");
                        return;
                    }

                    if (plain == null || plain.Length < 1) return;
                    var inner = (SyriVanMessageType)plain[0];
                    if (inner == SyriVanMessageType.EncryptedMessage)
                    {
                        OnLog?.Invoke("⚠️ Nested EncryptedMessage — dropping (protocol violation)");
                        return;
                    }
                    var innerReader = new NetDataReader();
                    innerReader.SetSource(plain, 1, plain.Length);
                    DispatchInbound(peer, inner, innerReader, channelNumber, deliveryMethod);
                    return;
                }

                // Before an accepted handshake only handshake + ping/pong messages are taken, so a peer
                // that never handshakes cannot inject input or requests.
                if (session?.HandshakeAccepted != true &&
                    messageType != SyriVanMessageType.HandshakeRequest &&
                    messageType != SyriVanMessageType.Ping &&
                    messageType != SyriVanMessageType.Pong)
                {
                    OnLog?.Invoke($"⚠️ Plaintext {messageType} received before the handshake — dropping");
                    return;
                }

                // Plaintext after the handshake is refused, except handshake + ping/pong messages.
                if (session?.SecureChannel?.IsInitialized == true &&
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
            catch (Exception ex)
            {
                OnLog?.Invoke($"❌ Error processing message: {ex.Message}");
            }
        }

        /// <summary>Decides whether a message from `peer` may be injected as INPUT.
        /// Input from the primary is always accepted; input from an untracked peer is dropped.
        /// A tracked non-primary peer adopts control when the primary is disconnected, has
        /// never sent input, or has been silent for more than PRIMARY_CONTROL_IDLE_MS.</summary>
        private bool MayInjectInputFrom(NetPeer peer)
        {
            long seen = Interlocked.Increment(ref _inputSeen);
            if (seen <= 5 || seen % 200 == 0)
            {
                var primary = _connectedClient;
                OnLog?.Invoke($"🖱️ input #{seen} from {peer.Address}:{peer.Port} | primary={(primary == null ? "none" : $"{primary.Address}:{primary.Port}")} | isPrimary={peer == primary} | peers={_peerSessions.Count}");
            }

            if (peer == _connectedClient)
            {
                _lastPrimaryInputTick = Environment.TickCount64;
                return true;
            }

            if (!_peerSessions.ContainsKey(peer))
                return false;

            lock (_primaryAdoptLock)
            {
                if (peer == _connectedClient)
                {
                    _lastPrimaryInputTick = Environment.TickCount64;
                    return true;
                }

                var primary = _connectedClient;
                long idleMs = Environment.TickCount64 - _lastPrimaryInputTick;
                bool primaryActive = primary != null
                    && primary.ConnectionState == ConnectionState.Connected
                    && _lastPrimaryInputTick != 0
                    && idleMs <= PRIMARY_CONTROL_IDLE_MS;
                if (primaryActive)
                    return false;

                _connectedClient = peer;
                _lastPrimaryInputTick = Environment.TickCount64;
            }

            OnLog?.Invoke($"🎮 Control adopted by input-sending peer {peer.Address}:{peer.Port} (previous primary silent during connect-race)");
            SendConnectionEstablished();
            OnPrimaryPromoted?.Invoke();
            return true;
        }

        /// <summary>Dispatch one decoded inbound message to its handler or event.</summary>
        private void DispatchInbound(NetPeer peer, SyriVanMessageType messageType, NetDataReader reader, byte channelNumber, DeliveryMethod deliveryMethod)
        {
            try
            {
                // Clipboard, file pushes and remote RPC requests act on the host as input does, so an
                // observer's pass the same gate.
                if (messageType is SyriVanMessageType.ClipboardEvent or SyriVanMessageType.FileTransferStart
                        or SyriVanMessageType.FileTransferChunk or SyriVanMessageType.FileTransferComplete
                        or SyriVanMessageType.FileTransferCancel or SyriVanMessageType.RemoteRpcRequest
                    && !MayInjectInputFrom(peer))
                {
                    OnLog?.Invoke($"🔒 {messageType} from non-controlling peer {peer.Address} dropped (input-lock)");
                    return;
                }

                switch (messageType)
                {
                    case SyriVanMessageType.HandshakeRequest:
                    {
                        var handshakeRequest = HandshakeSerializer.DeserializeHandshakeRequest(reader);
                        OnLog?.Invoke($"🤝 Handshake request received (Protocol: {handshakeRequest.ProtocolVersion})");
                        SendHandshakeResponse(peer, handshakeRequest);
                        break;
                    }

                    case SyriVanMessageType.MouseMove:
                    case SyriVanMessageType.MouseWheel:
                    case SyriVanMessageType.MouseDown:
                    case SyriVanMessageType.MouseUp:
                    case SyriVanMessageType.MouseDoubleClick:
                    {
                        var (x, y, button, data) = MouseEventSerializer.Deserialize(reader);
                        if (!MayInjectInputFrom(peer))
                            OnLog?.Invoke($"🔒 Mouse input from non-primary peer {peer.Address} dropped (input-lock)");
                        else
                            OnMouseEvent?.Invoke(messageType, x, y, button, data);
                        break;
                    }

                    case SyriVanMessageType.KeyPress:
                    case SyriVanMessageType.KeyRelease:
                    {
                        var (keyCode, shift, ctrl, alt) = KeyboardEventSerializer.Deserialize(reader);
                        if (!MayInjectInputFrom(peer))
                        {
                            OnLog?.Invoke($"🔒 Keyboard input from non-primary peer {peer.Address} dropped (input-lock)");
                        }
                        else
                        {
                            OnKeyboardEvent?.Invoke(keyCode, shift, ctrl, alt);
                            OnKeyboardEventEx?.Invoke(messageType, keyCode, shift, ctrl, alt);
                        }
                        break;
                    }

                    case SyriVanMessageType.QualitySettings:
                    {
                        var (frameRate, tileThreshold, adaptiveQuality, natType, rttMs, localIp) = QualitySettingsSerializer.Deserialize(reader);
                        lock (_captureStateLock)
                        {
                            _lastQuality = (frameRate, tileThreshold, adaptiveQuality);
                            _lastNetworkProfile = (natType, rttMs, localIp);
                        }
                        OnQualitySettings?.Invoke(frameRate, tileThreshold, adaptiveQuality);
                        OnClientNetworkProfile?.Invoke(natType, rttMs, localIp);
                        OnLog?.Invoke($"📋 Client NetProfile: NAT={natType}, RTT={rttMs}ms, LocalIP={localIp}");
                        break;
                    }

                    case SyriVanMessageType.KeyframeRequest:
                        OnLog?.Invoke("🔄 Keyframe requested by client");
                        OnKeyframeRequest?.Invoke();
                        break;

                    case SyriVanMessageType.RequestSas:
                        if (!MayInjectInputFrom(peer))
                        {
                            OnLog?.Invoke("⌨ CTRL+ALT+DEL ignored — not from the controlling peer");
                        }
                        else
                        {
                            OnLog?.Invoke("⌨ CTRL+ALT+DEL (SAS) requested by client");
                            OnRequestSas?.Invoke();
                        }
                        break;

                    case SyriVanMessageType.RequestServiceInstall:
                        if (!MayInjectInputFrom(peer))
                        {
                            OnLog?.Invoke("🛠 Service-install ignored — not from the controlling peer");
                        }
                        else
                        {
                            OnLog?.Invoke("🛠 Service-install requested by client (convert-to-service)");
                            OnRequestServiceInstall?.Invoke();
                        }
                        break;

                    case SyriVanMessageType.E2ELatencyFeedback:
                        OnE2ELatencyFeedback?.Invoke(E2ELatencyFeedbackSerializer.Deserialize(reader));
                        break;

                    case SyriVanMessageType.ClipboardEvent:
                        OnClipboardEvent?.Invoke(ClipboardEventSerializer.Deserialize(reader));
                        break;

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

                    case SyriVanMessageType.RemoteRpcRequest:
                        OnRemoteRpcRequest?.Invoke(RemoteRpcSerializer.DeserializeRequest(reader));
                        break;

                    case SyriVanMessageType.RemoteRpcResponse:
                        OnRemoteRpcResponse?.Invoke(RemoteRpcSerializer.DeserializeResponse(reader));
                        break;

                    case SyriVanMessageType.TileRequest:
                    {
                        var tileRequest = TileRequestSerializer.Deserialize(reader);
                        OnLog?.Invoke($"📥 Tile request received: {tileRequest}");
                        OnTileRequest?.Invoke(tileRequest);
                        break;
                    }

                    case SyriVanMessageType.UnattendedAttestRequest:
                    {
                        var attestRequest = UnattendedAttestSerializer.DeserializeRequest(reader);
                        OnLog?.Invoke($"🔐 Unattended-attest request from client (req#{attestRequest.RequestId})");
                        OnUnattendedAttestRequest?.Invoke(attestRequest);
                        break;
                    }

                    case SyriVanMessageType.UnattendedPairCompleted:
                    {
                        var pairCompleted = UnattendedAttestSerializer.DeserializePairCompleted(reader);
                        OnLog?.Invoke($"🔑 Unattended-pair token delivered (req#{pairCompleted.RequestId}, pair#{pairCompleted.PairingId}, tokenLen={pairCompleted.DeviceToken?.Length ?? 0})");
                        OnUnattendedPairCompleted?.Invoke(pairCompleted);
                        break;
                    }

                    case SyriVanMessageType.MonitorListRequest:
                    {
                        var listRequest = MonitorSelectorSerializer.DeserializeRequest(reader);
                        OnLog?.Invoke($"📺 MonitorListRequest received (req#{listRequest.RequestId})");
                        OnMonitorListRequest?.Invoke(listRequest);
                        break;
                    }

                    case SyriVanMessageType.MonitorSelect:
                    {
                        var select = MonitorSelectorSerializer.DeserializeSelect(reader);
                        lock (_captureStateLock)
                        {
                            _lastMonitorIndex = select.MonitorIndex;
                        }
                        OnLog?.Invoke($"📺 MonitorSelect received (index={select.MonitorIndex})");
                        OnMonitorSelect?.Invoke(select);
                        break;
                    }

                    case SyriVanMessageType.Ping:
                    {
                        var (sequence, timestamp) = PingPongSerializer.Deserialize(reader);
                        var pongWriter = new NetDataWriter();
                        PingPongSerializer.Serialize(pongWriter, SyriVanMessageType.Pong, sequence, timestamp);
                        SendWire(peer, pongWriter, SyriVanProtocol.CONTROL_CHANNEL, DeliveryMethod.ReliableOrdered);
                        break;
                    }

                    default:
                        OnLog?.Invoke($"⚠️ Unknown message type: {messageType}");
                        break;
                }
            }
            catch (Exception ex)
            {
                OnLog?.Invoke($"❌ Error processing message: {ex.Message}");
            }
        }

        /// <summary>
        /// Configure send/receive buffer sizes of LiteNetLib's sockets (found via reflection).
        /// </summary>
        private void ConfigureSocketBuffers()
        {
            try
            {
                var type = typeof(NetManager);
                var udpSocketv4Field = type.GetField("_udpSocketv4", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                var udpSocketv6Field = type.GetField("_udpSocketv6", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);

                bool socketConfigured = false;

                // IPv4 socket
                if (udpSocketv4Field != null)
                {
                    var socketv4 = udpSocketv4Field.GetValue(_netManager) as System.Net.Sockets.Socket;
                    if (socketv4 != null)
                    {
                        int oldSend = socketv4.SendBufferSize;
                        int oldRecv = socketv4.ReceiveBufferSize;

                        // Fallback-safe socket buffer configuration
                        var (newSend, newRecv) = SyriVanProtocol.ApplySocketBuffersWithFallback(socketv4);

                        OnLog?.Invoke($"✅ IPv4 Socket buffers configured:");
                        OnLog?.Invoke($"   Send:    {oldSend:N0} → {newSend:N0} bytes ({newSend / 1000000.0:F1} MB)");
                        OnLog?.Invoke($"   Receive: {oldRecv:N0} → {newRecv:N0} bytes ({newRecv / 1000000.0:F1} MB)");
                        socketConfigured = true;
                    }
                }

                // IPv6 socket (if enabled)
                if (udpSocketv6Field != null)
                {
                    var socketv6 = udpSocketv6Field.GetValue(_netManager) as System.Net.Sockets.Socket;
                    if (socketv6 != null)
                    {
                        int oldSend = socketv6.SendBufferSize;
                        int oldRecv = socketv6.ReceiveBufferSize;

                        // Fallback-safe socket buffer configuration
                        var (newSend, newRecv) = SyriVanProtocol.ApplySocketBuffersWithFallback(socketv6);

                        OnLog?.Invoke($"✅ IPv6 Socket buffers configured:");
                        OnLog?.Invoke($"   Send:    {oldSend:N0} → {newSend:N0} bytes ({newSend / 1000000.0:F1} MB)");
                        OnLog?.Invoke($"   Receive: {oldRecv:N0} → {newRecv:N0} bytes ({newRecv / 1000000.0:F1} MB)");
                        socketConfigured = true;
                    }
                }

                if (!socketConfigured)
                {
                    OnLog?.Invoke($"⚠️ Socket Buffers: Could not configure socket buffers via Reflection!");
                }
            }
            catch (Exception ex)
            {
                OnLog?.Invoke($"❌ Failed to configure socket buffers: {ex.Message}");
            }
        }

        /// <summary>INetEventListener implementation</summary>
        public void OnNetworkError(IPEndPoint endPoint, System.Net.Sockets.SocketError socketError)
        {
            OnLog?.Invoke($"❌ Network error: {socketError}");
        }

        public void OnNetworkReceiveUnconnected(IPEndPoint remoteEndPoint, NetPacketReader reader, UnconnectedMessageType messageType)
        {
            // No-op (UnconnectedMessagesEnabled = false).
        }

        public void OnNetworkLatencyUpdate(NetPeer peer, int latency)
        {
        }

        public void OnConnectionRequest(ConnectionRequest request)
        {
            // Hard cap on concurrent connected peers: 1 primary + 3 observers.
            int cap = MaxConnectedPeers;
            if (_peerSessions.Count >= cap)
            {
                OnLog?.Invoke($"⛔ Connection request from {request.RemoteEndPoint} rejected — peer cap reached ({_peerSessions.Count}/{cap})");
                request.Reject();
                return;
            }

            // MULTI-PEER HOST: accept all connection requests below the cap.
            // Each connected peer beyond the primary becomes an observer with its own SecureChannel,
            // receiving the same broadcast fragments + reliable manifests as the primary.
            OnLog?.Invoke($"📥 Connection request from {request.RemoteEndPoint} ({_peerSessions.Count} existing peers, cap={cap})");
            request.Accept();
        }

        /// <summary>Send handshake response to client</summary>
        private void SendHandshakeResponse(NetPeer peer, HandshakeRequestMessage handshakeRequest)
        {
            try
            {
                // === PROTOCOL VERSION ENFORCEMENT ===
                // With encryption on, a request without a public key is refused too: the channel
                // would stay plaintext while the response says encryption is enabled.
                bool keyMissing = _encryptionEnabled && handshakeRequest.PublicKey == null;
                if (!SyriVanProtocol.IsCompatibleVersion(handshakeRequest.ProtocolVersion) || keyMissing)
                {
                    var reject = new HandshakeResponseMessage
                    {
                        Accepted = false,
                        ProtocolVersion = SyriVanProtocol.PROTOCOL_VERSION,
                        Capabilities = ServerCapabilities.WscCodec,
                        EncryptionEnabled = false,
                        SessionId = string.Empty,
                        ErrorMessage = keyMissing
                            ? "Encryption required: the handshake request carried no public key."
                            : $"Incompatible protocol version: client sent '{handshakeRequest.ProtocolVersion}', host requires '{SyriVanProtocol.PROTOCOL_VERSION}'. Please update both sides."
                    };
                    var rejectWriter = new NetDataWriter();
                    rejectWriter.Put((byte)SyriVanMessageType.HandshakeResponse);
                    HandshakeSerializer.Serialize(rejectWriter, reject);
                    peer.Send(rejectWriter, SyriVanProtocol.CONTROL_CHANNEL, DeliveryMethod.ReliableOrdered);
                    OnLog?.Invoke($"⛔ Handshake REJECTED: {reject.ErrorMessage}");
                    _netManager?.TriggerUpdate();
                    _ = Task.Run(async () =>
                    {
                        await Task.Delay(50).ConfigureAwait(false);
                        try { peer.Disconnect(); } catch { }
                    });
                    return;
                }

                // Generate unique session ID for client-host pairing
                _sessionId = Guid.NewGuid().ToString();

                var response = new HandshakeResponseMessage
                {
                    Accepted = true,
                    ProtocolVersion = SyriVanProtocol.PROTOCOL_VERSION,
                    Capabilities = ServerCapabilities.WscCodec
                        | ServerCapabilities.RemoteControl
                        | ServerCapabilities.Encryption
                        | ServerCapabilities.NatTraversal
                        | ServerCapabilities.MultiPeerHost
                        | ServerCapabilities.MouseDoubleClick
                        | ServerCapabilities.DedicatedInputChannel,
                    EncryptionEnabled = _encryptionEnabled,
                    SessionId = _sessionId
                };

                // Look up the sender's per-peer session — its SecureChannel + Ecdh drive the
                // per-peer handshake. 'peer' is whatever NetPeer was passed in; primary OR observer.
                _peerSessions.TryGetValue(peer, out var session);

                // Key exchange with the per-peer Ecdh
                if (_encryptionEnabled)
                {
                    if (session?.Ecdh != null && session.SecureChannel != null)
                    {
                        // Per-peer ECDH/HKDF handshake with the flat label WireKdfLabel.
                        response.PublicKey = session.Ecdh.PublicKey.ExportSubjectPublicKeyInfo();

                        if (handshakeRequest.PublicKey != null)
                        {
                            using var remotePublicKey = ECDiffieHellman.Create();
                            int bytesRead;
                            remotePublicKey.ImportSubjectPublicKeyInfo(handshakeRequest.PublicKey, out bytesRead);

                            byte[] sharedSecret = session.Ecdh.DeriveKeyMaterial(remotePublicKey.PublicKey);
                            session.SecureChannel.InitializeFromSharedSecret(sharedSecret, WireKdfLabel);
                            System.Array.Clear(sharedSecret, 0, sharedSecret.Length);

                            OnLog?.Invoke($"🔐 ECDH key exchange completed for {peer.Address} — encryption active (AES-256-GCM, HKDF-SHA256)");
                        }
                    }
                    // else: client without per-peer Ecdh — handshake proceeds unencrypted
                }
                if (session != null) session.HandshakeAccepted = true;

                var writer = new NetDataWriter();
                writer.Put((byte)SyriVanMessageType.HandshakeResponse);
                HandshakeSerializer.Serialize(writer, response);
                peer.Send(writer, SyriVanProtocol.CONTROL_CHANNEL, DeliveryMethod.ReliableOrdered);

                OnLog?.Invoke($"🤝 Handshake response sent (Session: {_sessionId})");
            }
            catch (Exception ex)
            {
                OnLog?.Invoke($"❌ Error sending handshake response: {ex.Message}");
                peer.Disconnect();
            }
        }

        public void Dispose()
        {
            if (_isDisposed)
                return;

            Stop();

            // Tear down the per-peer sessions and their SecureChannels
            foreach (var session in _peerSessions.Values)
                try { session.Dispose(); } catch { }
            _peerSessions.Clear();

            _isDisposed = true;
        }
    }
}
