/*
 * P/Invoke bindings to the libmpv C client API. Integer constants mirror its format, event and
 * end-file-reason enums, and sequential structs read the event payloads that mpv_wait_event
 * returns by pointer. The extern declarations create, configure, command, observe and poll a
 * player handle. ErrorString turns an error code into text with a fallback. Command marshals a
 * string list into the zero-terminated UTF-8 pointer array that mpv_command expects, then frees
 * every allocation.
 */
using System.Runtime.InteropServices;

namespace MimeLix.Windows.Services;

internal static class MpvNative
{
    /// <summary>
    /// Every DllImport below binds to this library name.
    /// </summary>
    public const string DllName = "libmpv-2.dll";

    // mpv_format constants
    public const int FORMAT_NONE     = 0;
    /// <summary>
    /// These are passed to mpv as raw ints, so each must equal libmpv's enum value. Gaps are
    /// formats not declared here.
    /// </summary>
    public const int FORMAT_STRING   = 1;
    public const int FORMAT_FLAG     = 3;
    public const int FORMAT_INT64    = 4;
    public const int FORMAT_DOUBLE   = 5;

    // mpv_event_id constants
    public const int MPV_EVENT_NONE           = 0;
    /// <summary>
    /// Values compared against MpvEvent.EventId; gaps are event ids not declared here.
    /// </summary>
    public const int MPV_EVENT_SHUTDOWN       = 1;
    public const int MPV_EVENT_LOG_MESSAGE    = 2;
    public const int MPV_EVENT_GET_PROPERTY_REPLY = 3;
    public const int MPV_EVENT_SET_PROPERTY_REPLY = 4;
    public const int MPV_EVENT_COMMAND_REPLY  = 5;
    public const int MPV_EVENT_START_FILE     = 6;
    public const int MPV_EVENT_END_FILE       = 7;
    public const int MPV_EVENT_FILE_LOADED    = 8;
    public const int MPV_EVENT_IDLE           = 11;
    public const int MPV_EVENT_TICK           = 14;
    public const int MPV_EVENT_PROPERTY_CHANGE = 22;

    // mpv_end_file_reason constants
    public const int MPV_END_FILE_REASON_EOF     = 0;
    public const int MPV_END_FILE_REASON_STOP    = 2;
    public const int MPV_END_FILE_REASON_QUIT    = 3;
    public const int MPV_END_FILE_REASON_ERROR   = 4;
    public const int MPV_END_FILE_REASON_REDIRECT = 5;

    /// <summary>
    /// Field order and widths must match libmpv's mpv_event: two ints, an 8-byte userdata and a
    /// pointer, 24 bytes on 64-bit. Data points to an event-specific payload such as
    /// MpvEventEndFileData or MpvEventProperty.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct MpvEvent
    {
        public int     EventId;
        public int     Error;
        public ulong   ReplyUserdata;
        public nint    Data;
    }

    /// <summary>
    /// Read from MpvEvent.Data; the layout must match mpv's struct field by field: two ints, two
    /// 64-bit ids, then an int.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct MpvEventEndFileData
    {
        public int  Reason;
        public int  Error;
        public long PlaylistEntryId;
        public long PlaylistInsertId;
        public int  PlaylistInsertNumEntries;
    }

    /// <summary>
    /// Data must be read according to Format, e.g. as a double when Format is FORMAT_DOUBLE.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct MpvEventProperty
    {
        public nint Name;    // const char*
        public int  Format;
        public nint Data;    // format-specific data pointer
    }

    /// <summary>
    /// Returns the handle that later calls take as ctx; zero means no handle was created.
    /// </summary>
    [DllImport(DllName, EntryPoint = "mpv_create", CallingConvention = CallingConvention.Cdecl)]
    public static extern nint mpv_create();

    [DllImport(DllName, EntryPoint = "mpv_initialize", CallingConvention = CallingConvention.Cdecl)]
    public static extern int mpv_initialize(nint ctx);

    /// <summary>
    /// Shuts the player down and frees the handle, so ctx must not be used afterwards.
    /// </summary>
    [DllImport(DllName, EntryPoint = "mpv_terminate_destroy", CallingConvention = CallingConvention.Cdecl)]
    public static extern void mpv_terminate_destroy(nint ctx);

    /// <summary>
    /// Makes a blocked mpv_wait_event on the same handle return early.
    /// </summary>
    [DllImport(DllName, EntryPoint = "mpv_wakeup", CallingConvention = CallingConvention.Cdecl)]
    public static extern void mpv_wakeup(nint ctx);

    [DllImport(DllName, EntryPoint = "mpv_set_option_string", CallingConvention = CallingConvention.Cdecl)]
    public static extern int mpv_set_option_string(nint ctx, [MarshalAs(UnmanagedType.LPUTF8Str)] string name, [MarshalAs(UnmanagedType.LPUTF8Str)] string data);

    /// <summary>
    /// args is a pointer to a zero-terminated array of UTF-8 string pointers; Command below builds
    /// it.
    /// </summary>
    [DllImport(DllName, EntryPoint = "mpv_command", CallingConvention = CallingConvention.Cdecl)]
    public static extern int mpv_command(nint ctx, nint args);

    [DllImport(DllName, EntryPoint = "mpv_command_string", CallingConvention = CallingConvention.Cdecl)]
    public static extern int mpv_command_string(nint ctx, [MarshalAs(UnmanagedType.LPUTF8Str)] string args);

    [DllImport(DllName, EntryPoint = "mpv_set_property_string", CallingConvention = CallingConvention.Cdecl)]
    public static extern int mpv_set_property_string(nint ctx, [MarshalAs(UnmanagedType.LPUTF8Str)] string name, [MarshalAs(UnmanagedType.LPUTF8Str)] string data);

    // Typed getters — significantly cheaper than mpv_get_property_string
    // (no string allocation / UTF-8 conversion) and avoids per-tick GC pressure.

    [DllImport(DllName, EntryPoint = "mpv_get_property", CallingConvention = CallingConvention.Cdecl)]
    public static extern int mpv_get_property(nint ctx, [MarshalAs(UnmanagedType.LPUTF8Str)] string name, int format, out long data);

    /// <summary>
    /// All overloads share one entry point; the format must match the out type: long with
    /// FORMAT_INT64, double with FORMAT_DOUBLE, int with FORMAT_FLAG, or mpv writes the wrong
    /// width.
    /// </summary>
    [DllImport(DllName, EntryPoint = "mpv_get_property", CallingConvention = CallingConvention.Cdecl)]
    public static extern int mpv_get_property(nint ctx, [MarshalAs(UnmanagedType.LPUTF8Str)] string name, int format, out double data);

    [DllImport(DllName, EntryPoint = "mpv_get_property", CallingConvention = CallingConvention.Cdecl)]
    public static extern int mpv_get_property(nint ctx, [MarshalAs(UnmanagedType.LPUTF8Str)] string name, int format, out int data);

    /// <summary>
    /// The replyUserdata comes back in MpvEvent.ReplyUserdata on each property-change event,
    /// letting a caller tell observations apart.
    /// </summary>
    [DllImport(DllName, EntryPoint = "mpv_observe_property", CallingConvention = CallingConvention.Cdecl)]
    public static extern int mpv_observe_property(nint ctx, ulong replyUserdata, [MarshalAs(UnmanagedType.LPUTF8Str)] string name, int format);

    /// <summary>
    /// Blocks up to timeout seconds and returns a pointer to an mpv-owned MpvEvent. EventId
    /// MPV_EVENT_NONE means the wait timed out.
    /// </summary>
    [DllImport(DllName, EntryPoint = "mpv_wait_event", CallingConvention = CallingConvention.Cdecl)]
    public static extern nint mpv_wait_event(nint ctx, double timeout);

    [DllImport(DllName, EntryPoint = "mpv_error_string", CallingConvention = CallingConvention.Cdecl)]
    public static extern nint mpv_error_string(int error);

    public static string ErrorString(int error)
    {
        nint ptr = mpv_error_string(error);
        // A zero pointer or failed conversion falls back to "mpv-error:<code>", so callers always
        // get text.
        return ptr == 0 ? $"mpv-error:{error}" : Marshal.PtrToStringUTF8(ptr) ?? $"mpv-error:{error}";
    }

    public static int Command(nint ctx, params string[] args)
    {
        // There is one slot per argument plus a trailing zero that ends the list: Command(ctx,
        // "loadfile", url) builds three slots.
        nint[] ptrs = new nint[args.Length + 1];
        try
        {
            for (int i = 0; i < args.Length; i++)
                ptrs[i] = Marshal.StringToCoTaskMemUTF8(args[i]);
            ptrs[args.Length] = 0;

            // mpv reads the list as a C array, so the pointers are copied into unmanaged memory.
            nint arrayPtr = Marshal.AllocHGlobal(nint.Size * ptrs.Length);
            try
            {
                Marshal.Copy(ptrs, 0, arrayPtr, ptrs.Length);
                // The result is mpv's status code, negative on error and readable through
                // ErrorString.
                return mpv_command(ctx, arrayPtr);
            }
            finally
            {
                Marshal.FreeHGlobal(arrayPtr);
            }
        }
        finally
        {
            // Only allocated slots are freed. If a conversion throws partway, the later slots are
            // still zero and are skipped.
            for (int i = 0; i < args.Length; i++)
                if (ptrs[i] != 0)
                    Marshal.FreeCoTaskMem(ptrs[i]);
        }
    }
}
