/*
 * Binds libpipewire 0.3 and libc close through P/Invoke, and mirrors the native structs a stream
 * consumer reads. Setup runs in this order: pw_init, a thread loop, its inner loop for a context,
 * the context connected to a descriptor to get a core, then a stream on that core with a listener
 * before it connects. Frames are read by dequeuing a pw_buffer, walking SpaBuffer to SpaData and
 * SpaChunk, and queuing the buffer back.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace SyriVan.Platform.Linux.Capture.Portal {
  [SupportedOSPlatform("linux")]
  internal static class LibPipeWireNative {
    private const string PipeWire = "libpipewire-0.3.so.0";

    /// <summary>
    /// pw_init must come before every other pw_ call here, and pw_deinit undoes it.
    /// </summary>
    [DllImport(PipeWire)] public static extern void pw_init(ref int argc, IntPtr argv);
    [DllImport(PipeWire)] public static extern void pw_deinit();
    [DllImport(PipeWire)] public static extern IntPtr pw_thread_loop_new(string name, IntPtr propsDictOrNull);
    [DllImport(PipeWire)] public static extern void pw_thread_loop_destroy(IntPtr loop);
    [DllImport(PipeWire)] public static extern int pw_thread_loop_start(IntPtr loop);
    [DllImport(PipeWire)] public static extern void pw_thread_loop_stop(IntPtr loop);
    /// <summary>
    /// Calls that touch the loop's objects from other threads belong between lock and unlock,
    /// because the loop thread runs callbacks concurrently.
    /// </summary>
    [DllImport(PipeWire)] public static extern void pw_thread_loop_lock(IntPtr loop);
    [DllImport(PipeWire)] public static extern void pw_thread_loop_unlock(IntPtr loop);
    [DllImport(PipeWire)] public static extern IntPtr pw_thread_loop_get_loop(IntPtr threadLoop);
    [DllImport(PipeWire)] public static extern IntPtr pw_context_new(IntPtr mainLoop, IntPtr propsOrNull, nuint userDataSize);
    [DllImport(PipeWire)] public static extern void pw_context_destroy(IntPtr context);
    [DllImport(PipeWire)] public static extern IntPtr pw_context_connect_fd(IntPtr context, int fd, IntPtr propsOrNull, nuint userDataSize);
    [DllImport(PipeWire)] public static extern int pw_core_disconnect(IntPtr core);
    /// <summary>
    /// Parses a string of key=value pairs into a native property set. pw_stream_new takes ownership
    /// of the set it is given, so that set is not freed separately.
    /// </summary>
    [DllImport(PipeWire)] public static extern IntPtr pw_properties_new_string(string args);
    [DllImport(PipeWire)] public static extern void pw_properties_free(IntPtr props);
    [DllImport(PipeWire)] public static extern IntPtr pw_stream_new(IntPtr core, string name, IntPtr properties);
    [DllImport(PipeWire)] public static extern void pw_stream_destroy(IntPtr stream);
    [DllImport(PipeWire)] public static extern int pw_stream_disconnect(IntPtr stream);
    /// <summary>
    /// The listener argument is spa_hook storage that the library links into its list. It and the
    /// events table must stay at fixed addresses until the stream is destroyed.
    /// </summary>
    [DllImport(PipeWire)] public static extern void pw_stream_add_listener(IntPtr stream, IntPtr listener, IntPtr eventsPtr, IntPtr data);
    [DllImport(PipeWire)] public static extern int pw_stream_connect(IntPtr stream, int direction, uint targetId, uint flags, IntPtr[] paramsArr, uint nParams);
    /// <summary>
    /// Returns zero when no buffer is ready. Each buffer obtained must go back through
    /// pw_stream_queue_buffer, or the stream runs out of buffers.
    /// </summary>
    [DllImport(PipeWire)] public static extern IntPtr pw_stream_dequeue_buffer(IntPtr stream);
    [DllImport(PipeWire)] public static extern int pw_stream_queue_buffer(IntPtr stream, IntPtr pwBuffer);

    /// <summary>
    /// Values match the native pw_stream_state, so the int returned by pw_stream_get_state casts
    /// directly to this enum.
    /// </summary>
    public enum PwStreamState : int { Error = -1, Unconnected = 0, Connecting = 1, Paused = 2, Streaming = 3 }

    [DllImport(PipeWire)] public static extern int pw_stream_get_state(IntPtr stream, out IntPtr error);
    [DllImport(PipeWire)] public static extern int pw_stream_set_active(IntPtr stream, bool active);
    [DllImport(PipeWire)] public static extern int pw_stream_trigger_process(IntPtr stream);

    [DllImport("libc")] public static extern int close(int fd);

    public const int PW_DIRECTION_INPUT = 0;
    public const int PW_DIRECTION_OUTPUT = 1;

    /// <summary>
    /// All bits set means no specific target node, which leaves the choice of node to the session.
    /// </summary>
    public const uint PW_ID_ANY = 0xffffffffu;

    [Flags] public enum PwStreamFlags : uint {
      None = 0, AutoConnect = 1 << 0, Inactive = 1 << 1, MapBuffers = 1 << 2, Driver = 1 << 3, RtProcess = 1 << 4
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct PwBuffer {
      public IntPtr SpaBuffer;
      public IntPtr UserData;
      public ulong Size;
      public ulong RequestedSize;
    }

    /// <summary>
    /// Field order must match the native pw_stream_events exactly, because the library finds each
    /// callback by its position. Every field after Version is a function pointer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct PwStreamEvents {
      public uint Version;
      public IntPtr Destroy, StateChanged, ControlInfo, IoChanged, ParamChanged;
      public IntPtr AddBuffer, RemoveBuffer, Process, Drained, Command, TriggerDone;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct SpaBuffer {
      public uint NMetas, NDatas;
      public IntPtr Metas, Datas;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct SpaData {
      public uint Type, Flags;
      /// <summary>
      /// Fd is 64-bit in the native struct, so MapOffset follows an 8-byte field.
      /// </summary>
      public long Fd;
      public uint MapOffset, MaxSize;
      public IntPtr Data, Chunk;
    }

    /// <summary>
    /// Offset and Size bound the valid bytes in the data region, and Stride is the number of bytes
    /// per row. For example, a 1920-pixel row at 4 bytes per pixel gives a stride of 7680, so row
    /// 10 starts at Offset + 76800.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SpaChunk {
      public uint Offset, Size;
      public int Stride;
      public int Flags;
    }
  }
}
