/*
 * Stand-in for the NDI runtime and its .NET binding (namespaces NewTek and NewTek.NDI), which no
 * registry serves. The runtime is a host and is not rebuilt: finding returns no sources, a
 * receiver gets no frames (capture returns frame_type_none). UTF.StringToUtf8 does the real UTF-8
 * conversion into unmanaged memory, which the caller frees with Marshal.FreeHGlobal.
 */
using System;

namespace NewTek
{
    public static class NDIlib
    {
        public enum frame_type_e { frame_type_none = 0, frame_type_video = 1, frame_type_audio = 2, frame_type_metadata = 3, frame_error = 4 }
        public enum recv_bandwidth_e { recv_bandwidth_lowest = 0, recv_bandwidth_highest = 100 }
        public enum recv_color_format_e { recv_color_format_fastest = 100 }
        public enum FourCC_type_e { }

        public struct source_t
        {
            public IntPtr p_ndi_name;
        }

        public struct find_create_t
        {
            public bool show_local_sources;
            public IntPtr p_groups;
            public IntPtr p_extra_ips;
        }

        public struct recv_create_v3_t
        {
            public source_t source_to_connect_to;
            public recv_color_format_e color_format;
            public recv_bandwidth_e bandwidth;
            public bool allow_video_fields;
            public IntPtr p_ndi_recv_name;
        }

        public struct video_frame_v2_t
        {
            public int xres;
            public int yres;
            public FourCC_type_e FourCC;
            public IntPtr p_data;
            public int line_stride_in_bytes;
        }

        public struct audio_frame_v3_t
        {
        }

        public struct metadata_frame_t
        {
        }

        /// <summary>A finder handle; no sources are ever found.</summary>
        public static IntPtr find_create_v2(ref find_create_t create) => new IntPtr(1);
        public static void find_destroy(IntPtr instance) { }

        /// <summary>The sources found so far, as an array of source_t, and their count: none.</summary>
        public static IntPtr find_get_current_sources(IntPtr instance, ref uint p_no_sources)
        {
            p_no_sources = 0;
            return IntPtr.Zero;
        }

        /// <summary>A receiver handle for the given source; it never receives frames.</summary>
        public static IntPtr recv_create_v3(ref recv_create_v3_t create) => new IntPtr(1);
        public static void recv_destroy(IntPtr instance) { }

        /// <summary>Waits up to timeout_in_ms for a frame; none arrives.</summary>
        public static frame_type_e recv_capture_v3(IntPtr instance, ref video_frame_v2_t video, ref audio_frame_v3_t audio, ref metadata_frame_t metadata, uint timeout_in_ms)
        {
            System.Threading.Thread.Sleep((int)Math.Min(timeout_in_ms, 100));
            return frame_type_e.frame_type_none;
        }

        public static void recv_free_video_v2(IntPtr instance, ref video_frame_v2_t video) { }
        public static void recv_free_audio_v3(IntPtr instance, ref audio_frame_v3_t audio) { }
        public static void recv_free_metadata(IntPtr instance, ref metadata_frame_t metadata) { }
    }
}

namespace NewTek.NDI
{
    public static class UTF
    {
        /// <summary>Null-terminated UTF-8 copy of the string in unmanaged memory; IntPtr.Zero for null.</summary>
        public static IntPtr StringToUtf8(string managedString)
        {
            if (managedString == null)
                return IntPtr.Zero;
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(managedString);
            IntPtr buffer = System.Runtime.InteropServices.Marshal.AllocHGlobal(bytes.Length + 1);
            System.Runtime.InteropServices.Marshal.Copy(bytes, 0, buffer, bytes.Length);
            System.Runtime.InteropServices.Marshal.WriteByte(buffer, bytes.Length, 0);
            return buffer;
        }
    }
}
