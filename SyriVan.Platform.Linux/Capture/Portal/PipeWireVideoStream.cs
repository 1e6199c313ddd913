using System.Runtime;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace SyriVan.Platform.Linux.Capture.Portal;

/// <summary>
/// High-level C# wrapper around libpipewire.
///
/// Owns the pw_thread_loop, pw_stream, and the inbound-frame buffer.
/// <see cref="Initialize"/> connects via the XDG Portal FD + node-id contract
/// returned by the previous steps.
///
/// Capture loop: PW drives a callback per frame on its own thread; those
/// callbacks copy the BGRx data into a C# byte[] which <see cref="PullLatestFrame"/>
/// can pick up.
/// </summary>
[SupportedOSPlatform("linux")]
internal sealed class PipeWireVideoStream : IDisposable
{
    /// <summary>
    /// pw_init is process-wide, so it runs once for every instance under this lock; later streams
    /// skip it.
    /// </summary>
    private static readonly object s_initLock = new object();
    private static bool s_initialized;

    private readonly int _portalFd;
    private readonly uint _nodeId;

    private IntPtr _threadLoop;
    private IntPtr _context;
    private IntPtr _core;
    private IntPtr _stream;
    /// <summary>
    /// Stays allocated until Dispose frees it after the stream is destroyed, because PipeWire links
    /// this memory into its listener list.
    /// </summary>
    private IntPtr _listenerHook; // pw_stream_add_listener target — must outlive the stream
    private IntPtr _eventsUnmanagedPtr;
    private GCHandle _podHandle; // pins the format POD bytes
    /// <summary>
    /// The delegates are kept in fields so the GC cannot collect them while native code still calls
    /// their function pointers.
    /// </summary>
    private OnProcessDelegate? _onProcess;
    private OnStateChangedDelegate? _onStateChanged;
    private OnParamChangedDelegate? _onParamChanged;

    // Latest-frame cache.
    private readonly object _frameLock = new();
    private byte[]? _latestFrame;
    /// <summary>
    /// Only ever incremented, so a consumer treats any seq above its own as a new frame; it starts
    /// at 0, which is why a consumer at 0 sees the first frame.
    /// </summary>
    private int _latestFrameSeq;
    private int _stride;

    public int Width { get; private set; }
    public int Height { get; private set; }
    public LibPipeWireNative.PwStreamState State { get; private set; }

    public event Action<string>? OnLog;

    public PipeWireVideoStream(int portalFd, uint nodeId)
    {
        _portalFd = portalFd;
        _nodeId = nodeId;
    }

    public bool Initialize(string streamName = "SyriVan Host Capture")
    {
        try
        {
            lock (s_initLock)
            {
                if (!s_initialized)
                {
                    int argc = 0;
                    LibPipeWireNative.pw_init(ref argc, IntPtr.Zero);
                    s_initialized = true;
                }
            }

            _threadLoop = LibPipeWireNative.pw_thread_loop_new("syrivan-pw", IntPtr.Zero);
            if (_threadLoop == IntPtr.Zero)
            {
                OnLog?.Invoke("pw_thread_loop_new failed");
                return false;
            }

            IntPtr loop = LibPipeWireNative.pw_thread_loop_get_loop(_threadLoop);
            if (loop == IntPtr.Zero)
            {
                OnLog?.Invoke("pw_thread_loop_get_loop returned null");
                return false;
            }

            _context = LibPipeWireNative.pw_context_new(loop, IntPtr.Zero, UIntPtr.Zero);
            if (_context == IntPtr.Zero)
            {
                OnLog?.Invoke("pw_context_new failed");
                return false;
            }

            // The FD comes from the portal; a failed connect here usually means the FD or the
            // grant behind it is no longer usable.
            _core = LibPipeWireNative.pw_context_connect_fd(_context, _portalFd, IntPtr.Zero, UIntPtr.Zero);
            if (_core == IntPtr.Zero)
            {
                OnLog?.Invoke($"pw_context_connect_fd(fd={_portalFd}) failed");
                return false;
            }

            IntPtr props = LibPipeWireNative.pw_properties_new_string(
                "media.type=Video media.category=Capture media.role=Screen");
            _stream = LibPipeWireNative.pw_stream_new(_core, streamName, props);
            if (_stream == IntPtr.Zero)
            {
                OnLog?.Invoke("pw_stream_new failed");
                return false;
            }

            // Allocate a zeroed 128-byte unmanaged listener hook — large enough
            // to hold the hook structure PipeWire links into its listener list.
            _listenerHook = Marshal.AllocHGlobal(128);
            // The hook must start zeroed; PipeWire treats it as an unlinked list node when adding
            // the listener.
            for (int i = 0; i < 128; i++) Marshal.WriteByte(_listenerHook, i, 0);

            _onProcess = OnProcessCallback;
            _onStateChanged = OnStateChangedCallback;
            _onParamChanged = OnParamChangedCallback;

            var events = new LibPipeWireNative.PwStreamEvents
            {
                Version = 2,
                Process = Marshal.GetFunctionPointerForDelegate(_onProcess),
                StateChanged = Marshal.GetFunctionPointerForDelegate(_onStateChanged),
                ParamChanged = Marshal.GetFunctionPointerForDelegate(_onParamChanged),
            };

            // The events struct is copied to unmanaged memory because PipeWire keeps the pointer;
            // a managed struct could move or be collected.
            int sz = Marshal.SizeOf<LibPipeWireNative.PwStreamEvents>();
            _eventsUnmanagedPtr = Marshal.AllocHGlobal(sz);
            Marshal.StructureToPtr(events, _eventsUnmanagedPtr, fDeleteOld: false);
            LibPipeWireNative.pw_stream_add_listener(_stream, _listenerHook, _eventsUnmanagedPtr, IntPtr.Zero);

            byte[] pod = SpaPodFormatBuilder.BuildVideoFormatPod();
            // Pinned for the stream's lifetime so the address passed to pw_stream_connect stays
            // valid during and after negotiation.
            _podHandle = GCHandle.Alloc(pod, GCHandleType.Pinned);
            IntPtr[] paramsArr = { _podHandle.AddrOfPinnedObject() };

            uint flags = 5u; // AutoConnect | MapBuffers

            int connectRc = LibPipeWireNative.pw_stream_connect(
                _stream,
                LibPipeWireNative.PW_DIRECTION_INPUT,
                _nodeId,
                flags,
                paramsArr,
                1);

            if (connectRc < 0)
            {
                OnLog?.Invoke($"pw_stream_connect returned {connectRc}");
                return false;
            }

            // The loop starts only after the listener and connect are set up, so no callback can
            // fire on half-built state.
            int startRc = LibPipeWireNative.pw_thread_loop_start(_threadLoop);
            if (startRc < 0)
            {
                OnLog?.Invoke($"pw_thread_loop_start returned {startRc}");
                return false;
            }

            OnLog?.Invoke($"PipeWire stream initialized (fd={_portalFd}, node={_nodeId})");
            return true;
        }
        catch (DllNotFoundException ex)
        {
            OnLog?.Invoke("libpipewire-0.3.so not found (" + ex.Message + "). Install pipewire-libs.");
            return false;
        }
        catch (Exception ex)
        {
            OnLog?.Invoke("PipeWire init threw: " + ex.GetType().Name + ": " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Returns the latest frame and its row stride (bytes per row). Returns null frame if
    /// no new frame has arrived since the consumer's last seen sequence number.
    /// </summary>
    public (byte[]? Frame, int Stride) PullLatestFrame(ref int consumedSeq)
    {
        lock (_frameLock)
        {
            // A consumer whose seq has already reached the cache gets (null, 0), so the same frame
            // is never returned twice through this path.
            if (_latestFrame is null || _latestFrameSeq <= consumedSeq)
                return (null, 0);
            consumedSeq = _latestFrameSeq;
            // The array is handed out without copying; this is safe because the producer replaces
            // the reference and never writes into an array it has published.
            return (_latestFrame, _stride);
        }
    }

    /// <summary>
    /// Returns the most-recently-decoded frame regardless of consumedSeq.
    /// Third element is the current sequence number which the caller may stash
    /// to avoid re-deferring. Returns (null, 0, 0) only when no frame has been
    /// decoded yet in this stream's life.
    /// Used by the keyframe-fallback when PipeWire stops delivering frames
    /// on a static desktop.
    /// </summary>
    public (byte[]? Frame, int Stride, int Seq) PullCachedFrame()
    {
        lock (_frameLock)
        {
            if (_latestFrame is null)
                return (null, 0, 0);
            // Leaves the consumer's seq alone; the caller advances it from the returned Seq.
            return (_latestFrame, _stride, _latestFrameSeq);
        }
    }

    /// <summary>
    /// Sync the consumer's last-seen sequence number to the cache's latest seq.
    /// Used after the keyframe-fallback to avoid re-deferring the same frame
    /// on the next call.
    /// </summary>
    public void SyncConsumedSeq(ref int consumedSeq)
    {
        lock (_frameLock)
        {
            consumedSeq = _latestFrameSeq;
        }
    }

    /// <summary>
    /// Toggle the PipeWire stream's active state off/on. Called when we need a
    /// fresh frame because PipeWire is paused (idle desktop). Returns true if
    /// the toggle succeeded; the caller should wait a couple of ms for
    /// PipeWire to process the buffer.
    /// </summary>
    public bool ToggleActive()
    {
        if (_stream == IntPtr.Zero) return false;
        try
        {
            // rcOff and rcOn are both collected before logging, so one failed call still lets the
            // other run. The stream belongs to the loop thread, so it changes under the loop's lock.
            int rcOff, rcOn;
            LibPipeWireNative.pw_thread_loop_lock(_threadLoop);
            try
            {
                rcOff = LibPipeWireNative.pw_stream_set_active(_stream, false);
                rcOn = LibPipeWireNative.pw_stream_set_active(_stream, true);
            }
            finally { LibPipeWireNative.pw_thread_loop_unlock(_threadLoop); }
            OnLog?.Invoke($"PipeWire: toggle set_active(false→true) rc={rcOff}/{rcOn}");
            return rcOff == 0 && rcOn == 0;
        }
        catch (Exception ex)
        {
            OnLog?.Invoke("toggle_active threw: " + ex.Message);
            return false;
        }
    }

    // ---------------------------------------------------------------------
    // PipeWire callbacks (invoked on PW's own thread)
    // ---------------------------------------------------------------------

    private delegate void OnProcessDelegate(IntPtr data);
    private delegate void OnStateChangedDelegate(IntPtr data, int oldState, int newState, IntPtr error);
    private delegate void OnParamChangedDelegate(IntPtr data, uint id, IntPtr param);

    private void OnProcessCallback(IntPtr data)
    {
        if (_stream == IntPtr.Zero) return;
        // Every dequeued buffer is queued back in finally; returning early without that would
        // starve PipeWire of buffers.
        IntPtr pwBuffer = LibPipeWireNative.pw_stream_dequeue_buffer(_stream);
        if (pwBuffer == IntPtr.Zero) return;

        try
        {
            var pwBuf = Marshal.PtrToStructure<LibPipeWireNative.PwBuffer>(pwBuffer);
            if (pwBuf.SpaBuffer == IntPtr.Zero) return;

            var spaBuf = Marshal.PtrToStructure<LibPipeWireNative.SpaBuffer>(pwBuf.SpaBuffer);
            if (spaBuf.NDatas == 0 || spaBuf.Datas == IntPtr.Zero) return;

            var firstData = Marshal.PtrToStructure<LibPipeWireNative.SpaData>(spaBuf.Datas);
            if (firstData.Data == IntPtr.Zero || firstData.Chunk == IntPtr.Zero) return;

            var chunk = Marshal.PtrToStructure<LibPipeWireNative.SpaChunk>(firstData.Chunk);
            if (chunk.Size == 0) return;

            // A new array per frame, so readers holding the previous frame never see it
            // overwritten mid-read.
            var frame = new byte[(int)chunk.Size];
            // Only the first data plane is read; the offset and size come from the chunk, e.g.
            // offset 0 and size 8294400 for 1920×1080 BGRx with stride 7680.
            Marshal.Copy(IntPtr.Add(firstData.Data, (int)chunk.Offset), frame, 0, (int)chunk.Size);

            lock (_frameLock)
            {
                _latestFrame = frame;
                _latestFrameSeq++;
                // Frame, seq and stride change together under the lock, so a reader never pairs a
                // new frame with an old stride.
                _stride = chunk.Stride;
            }
        }
        catch (Exception ex)
        {
            OnLog?.Invoke("on_process threw: " + ex.GetType().Name + ": " + ex.Message);
        }
        finally
        {
            LibPipeWireNative.pw_stream_queue_buffer(_stream, pwBuffer);
        }
    }

    private void OnStateChangedCallback(IntPtr data, int oldState, int newState, IntPtr errorPtr)
    {
        var newS = (LibPipeWireNative.PwStreamState)newState;
        // The previous state is taken from our own cache rather than oldState, and it is the
        // cached value that the pause check compares.
        var oldS = State;
        State = newS;

        string? err = errorPtr != IntPtr.Zero ? Marshal.PtrToStringAnsi(errorPtr) : null;
        OnLog?.Invoke($"PipeWire state: {oldState} → {newS}" + (err is null ? "" : " (error=" + err + ")"));

        // PipeWire pauses the stream when no buffer has been queued for a while
        // (e.g. desktop never repaints), so the Host's CaptureFrame can time out
        // on idle screens.
        //
        // Proactively request set_active(true) once we transition streaming →
        // paused so PipeWire resumes delivering buffers.
        if (oldS == LibPipeWireNative.PwStreamState.Streaming
            && newS == LibPipeWireNative.PwStreamState.Paused
            && _stream != IntPtr.Zero)
        {
            try
            {
                int rc = LibPipeWireNative.pw_stream_set_active(_stream, true);
                OnLog?.Invoke($"PipeWire: requested reactivation after pause (rc={rc})");
            }
            catch (Exception ex)
            {
                OnLog?.Invoke("set_active threw: " + ex.Message);
            }
        }
    }

    private void OnParamChangedCallback(IntPtr data, uint id, IntPtr paramPtr)
    {
        // id 4 (SPA_PARAM_Format) signals the negotiated format; id 3
        // (SPA_PARAM_EnumFormat) also carries a parseable POD.
        if (id != SpaPodFormatBuilder.SPA_PARAM_EnumFormat && id != 4u)
        {
            return;
        }

        if (paramPtr == IntPtr.Zero)
        {
            // Some PipeWire builds deliver a null POD here. Ignore it.
            return;
        }

        try
        {
            ExtractSizeFromFormatPod(paramPtr);
            OnLog?.Invoke($"PipeWire negotiated format: {Width}×{Height}");
        }
        catch (Exception ex)
        {
            OnLog?.Invoke("param_changed parse threw: " + ex.Message);
        }
    }

    /// <summary>
    /// Minimal SPA POD walker that pulls width/height out of a Format object.
    /// SPA POD layout: header (uint32 size, uint32 type) then for OBJECT type:
    /// id (uint32) + class-id (uint32) + numbers of props.
    /// Each property: key (uint32) + flags (uint32) + value POD.
    /// </summary>
    private void ExtractSizeFromFormatPod(IntPtr podPtr)
    {
        // Offsets are relative to the POD start: size at 0, type at 4, object id at 8, class at
        // 12, properties from 16.
        uint podSize = (uint)Marshal.ReadInt32(podPtr, 0);
        uint podType = (uint)Marshal.ReadInt32(podPtr, 4);
        if (podType != 15u) return; // SPA_TYPE_Object

        // Object body: id (4) + class_id (4), then properties.
        IntPtr cur = IntPtr.Add(podPtr, 8);
        // The end is measured from the body start, because the POD size field excludes the 8-byte
        // header.
        IntPtr end = IntPtr.Add(cur, (int)podSize);

        // Skip the 8 bytes (id + class) at offset 8.
        IntPtr walker = IntPtr.Add(cur, 8);
        // The walk stops at the first size property it finds; if none is found, Width and Height
        // keep their old values.
        while ((long)walker < (long)end)
        {
            uint key = (uint)Marshal.ReadInt32(walker, 0);
            // flags at +4
            // value POD starts at walker+8
            uint valSize = (uint)Marshal.ReadInt32(walker, 8);
            uint valType = (uint)Marshal.ReadInt32(walker, 12);

            // 0x20003 = SPA_FORMAT_VIDEO_size, 10 = SPA_TYPE_Rectangle
            if (key == 0x20003u && valType == 10u)
            {
                Width = Marshal.ReadInt32(walker, 16);
                Height = Marshal.ReadInt32(walker, 20);
                return;
            }
            // Range values come wrapped in a Choice POD (SPA_TYPE_Choice = 19).
            if (key == 0x20003u
                && valType == 19u)
            {
                // Choice body at +16: choice type, flags, then child POD header
                // (size at +24, type at +28) followed by the values at +32.
                uint inner = (uint)Marshal.ReadInt32(walker, 28);
                if (inner == 10u)
                {
                    Width = Marshal.ReadInt32(walker, 32);
                    Height = Marshal.ReadInt32(walker, 36);
                    return;
                }
            }

            // Advance: 8 (key+flags) + 8 (size+type header) + valSize, padded to 8.
            int advance = 8 + 8 + (int)valSize;
            // Rounds up to the 8-byte POD alignment; e.g. a Rectangle value is 8 bytes, so
            // 8+8+8=24 is kept, while 21 would round to 24.
            advance = (advance + 7) & ~7;
            walker = IntPtr.Add(walker, advance);
        }
    }

    public void Dispose()
    {
        try
        {
            // The loop is stopped first so no callback can run while the stream and core below are
            // torn down.
            if (_threadLoop != IntPtr.Zero) LibPipeWireNative.pw_thread_loop_stop(_threadLoop);
            if (_stream != IntPtr.Zero)
            {
                LibPipeWireNative.pw_stream_disconnect(_stream);
                LibPipeWireNative.pw_stream_destroy(_stream);
                _stream = IntPtr.Zero;
            }
            if (_core != IntPtr.Zero)
            {
                LibPipeWireNative.pw_core_disconnect(_core);
                _core = IntPtr.Zero;
            }
            if (_context != IntPtr.Zero)
            {
                LibPipeWireNative.pw_context_destroy(_context);
                _context = IntPtr.Zero;
            }
            // The thread loop is destroyed after the context that was built on its loop.
            if (_threadLoop != IntPtr.Zero)
            {
                LibPipeWireNative.pw_thread_loop_destroy(_threadLoop);
                _threadLoop = IntPtr.Zero;
            }
            if (_listenerHook != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(_listenerHook);
                _listenerHook = IntPtr.Zero;
            }
            if (_eventsUnmanagedPtr != IntPtr.Zero)
            {
                // PW has already unlinked the listener by this point (disconnect
                // & destroy both ran). Freeing our events struct is safe.
                Marshal.FreeHGlobal(_eventsUnmanagedPtr);
                _eventsUnmanagedPtr = IntPtr.Zero;
            }
            // The POD is released last, once the stream that referenced it is gone.
            if (_podHandle.IsAllocated)
                _podHandle.Free();
        }
        catch (Exception ex)
        {
            OnLog?.Invoke("Dispose threw: " + ex.Message);
        }
    }
}
