using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace FFMpegVideoConvert
{
    /// <summary>
    /// The SDL 2 calls, types and constants the player uses: threads, mutexes and conditions,
    /// events, a window over a native control with a renderer and YUV textures, and callback audio.
    /// "SDL2" is mapped to the platform library (libSDL2-2.0.so.0 on Linux) by the dllmap in the
    /// program's .config.
    /// </summary>
    public static class SDL
    {
        private const string lib = "SDL2";

        /// <summary>SDL_Init flag for the timer subsystem.</summary>
        public const uint SDL_INIT_TIMER = 0x00000001;
        /// <summary>SDL_Init flag for the video subsystem (implies events).</summary>
        public const uint SDL_INIT_VIDEO = 0x00000020;
        /// <summary>The planar Y, U, V 4:2:0 pixel format (fourcc IYUV).</summary>
        public const uint SDL_PIXELFORMAT_IYUV = 0x56555949;
        /// <summary>Renderer flag: the software renderer, which draws into the window surface.</summary>
        public const uint SDL_RENDERER_SOFTWARE = 0x00000001;
        /// <summary>Signed 16-bit samples in native byte order.</summary>
        public const ushort AUDIO_S16SYS = 0x8010;
        /// <summary>The full volume of SDL_MixAudioFormat.</summary>
        public const int SDL_MIX_MAXVOLUME = 128;

        /// <summary>Event types.</summary>
        public enum SDL_EventType : uint
        {
            SDL_FIRSTEVENT = 0,
            SDL_QUIT = 0x100,
            SDL_WINDOWEVENT = 0x200,
            SDL_KEYDOWN = 0x300,
            SDL_KEYUP = 0x301,
            SDL_USEREVENT = 0x8000,
            SDL_LASTEVENT = 0xFFFF
        }

        /// <summary>What SDL_PeepEvents does with the queue.</summary>
        public enum SDL_eventaction
        {
            SDL_ADDEVENT,
            SDL_PEEKEVENT,
            SDL_GETEVENT
        }

        /// <summary>Kinds of window event.</summary>
        public enum SDL_WindowEventID : byte
        {
            SDL_WINDOWEVENT_NONE,
            SDL_WINDOWEVENT_SHOWN,
            SDL_WINDOWEVENT_HIDDEN,
            SDL_WINDOWEVENT_EXPOSED,
            SDL_WINDOWEVENT_MOVED,
            SDL_WINDOWEVENT_RESIZED,
            SDL_WINDOWEVENT_SIZE_CHANGED
        }

        /// <summary>Window flags.</summary>
        [Flags]
        public enum SDL_WindowFlags : uint
        {
            SDL_WINDOW_FULLSCREEN = 0x00000001,
            SDL_WINDOW_MAXIMIZED = 0x00000080
        }

        /// <summary>Virtual key codes (the arrow keys are scancodes with bit 30 set).</summary>
        public enum SDL_Keycode : int
        {
            SDLK_ESCAPE = 27,
            SDLK_SPACE = 32,
            SDLK_a = 'a',
            SDLK_c = 'c',
            SDLK_f = 'f',
            SDLK_p = 'p',
            SDLK_q = 'q',
            SDLK_s = 's',
            SDLK_RIGHT = 79 | (1 << 30),
            SDLK_LEFT = 80 | (1 << 30)
        }

        /// <summary>A rectangle with its origin at the upper left.</summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct SDL_Rect
        {
            public int x, y, w, h;
        }

        /// <summary>A point.</summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct SDL_Point
        {
            public int x, y;
        }

        /// <summary>The leading fields of SDL 2's internal texture, read for its size.</summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct SDL_Texture
        {
            public IntPtr magic;
            public uint format;
            public int access;
            public int w;
            public int h;
        }

        /// <summary>A key; unicode is the 32-bit field SDL 2 left unused, free for the pusher's data.</summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct SDL_Keysym
        {
            public int scancode;
            public SDL_Keycode sym;
            public ushort mod;
            public uint unicode;
        }

        /// <summary>A key press or release.</summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct SDL_KeyboardEvent
        {
            public SDL_EventType type;
            public uint timestamp;
            public uint windowID;
            public byte state;
            public byte repeat;
            public byte padding2;
            public byte padding3;
            public SDL_Keysym keysym;
        }

        /// <summary>A window state change; data1/data2 hold the new size for a resize.</summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct SDL_WindowEvent
        {
            public SDL_EventType type;
            public uint timestamp;
            public uint windowID;
            public SDL_WindowEventID windowEvent;
            public byte padding1;
            public byte padding2;
            public byte padding3;
            public int data1;
            public int data2;
        }

        /// <summary>An application-defined event.</summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct SDL_UserEvent
        {
            public SDL_EventType type;
            public uint timestamp;
            public uint windowID;
            public int code;
            public IntPtr data1;
            public IntPtr data2;
        }

        /// <summary>The 56-byte event union.</summary>
        [StructLayout(LayoutKind.Explicit, Size = 56)]
        public struct SDL_Event
        {
            [FieldOffset(0)] public SDL_EventType type;
            [FieldOffset(0)] public SDL_KeyboardEvent key;
            [FieldOffset(0)] public SDL_WindowEvent window;
            [FieldOffset(0)] public SDL_UserEvent user;
        }

        /// <summary>An audio output format; callback is a native function pointer.</summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct SDL_AudioSpec
        {
            public int freq;
            public ushort format;
            public byte channels;
            public byte silence;
            public ushort samples;
            public ushort padding;
            public uint size;
            public IntPtr callback;
            public IntPtr userdata;
        }

        /// <summary>Fills len bytes of stream with audio; called on SDL's audio thread.</summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void SDL_AudioCallback(IntPtr userdata, IntPtr stream, int len);

        /// <summary>The body of a thread started by SDL_CreateThread.</summary>
        public delegate int SDL_ThreadFunction2(object data);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int SDL_ThreadFunction(IntPtr data);

        /// <summary>Thread bodies handed to native code, kept alive until the thread is joined.</summary>
        private static readonly Dictionary<IntPtr, SDL_ThreadFunction> threads = new Dictionary<IntPtr, SDL_ThreadFunction>();

        /// <summary>Hint: "0" makes the window surface X11's own image, not an OpenGL texture.</summary>
        public const string SDL_HINT_FRAMEBUFFER_ACCELERATION = "SDL_FRAMEBUFFER_ACCELERATION";

        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern int SDL_Init(uint flags);

        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern int SDL_SetHint([MarshalAs(UnmanagedType.LPStr)] string name, [MarshalAs(UnmanagedType.LPStr)] string value);

        [DllImport(lib, EntryPoint = "SDL_GetError", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr GetError();

        /// <summary>The message of the last SDL error.</summary>
        public static string SDL_GetError()
        {
            return Marshal.PtrToStringAnsi(GetError());
        }

        [DllImport(lib, EntryPoint = "SDL_CreateThread", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr CreateThread(SDL_ThreadFunction fn, [MarshalAs(UnmanagedType.LPStr)] string name, IntPtr data);

        /// <summary>Starts fn(data) on a new SDL thread; returns the thread or IntPtr.Zero.</summary>
        public static IntPtr SDL_CreateThread(SDL_ThreadFunction2 fn, string name, object data)
        {
            SDL_ThreadFunction body = p => fn(data);
            lock (threads)
            {
                IntPtr thread = CreateThread(body, name, IntPtr.Zero);
                if (thread != IntPtr.Zero)
                    threads[thread] = body;
                return thread;
            }
        }

        [DllImport(lib, EntryPoint = "SDL_WaitThread", CallingConvention = CallingConvention.Cdecl)]
        private static extern void WaitThread(IntPtr thread, IntPtr status);

        [DllImport(lib, EntryPoint = "SDL_WaitThread", CallingConvention = CallingConvention.Cdecl)]
        private static extern void WaitThread(IntPtr thread, ref int status);

        /// <summary>Waits for the thread to end; status may be IntPtr.Zero.</summary>
        public static void SDL_WaitThread(IntPtr thread, IntPtr status)
        {
            WaitThread(thread, status);
            Forget(thread);
        }

        /// <summary>Waits for the thread to end and gives its return value.</summary>
        public static void SDL_WaitThread(IntPtr thread, ref int status)
        {
            WaitThread(thread, ref status);
            Forget(thread);
        }

        private static void Forget(IntPtr thread)
        {
            lock (threads)
            {
                threads.Remove(thread);
            }
        }

        /// <summary>Lets the thread end on its own; its body stays referenced.</summary>
        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SDL_DetachThread(IntPtr thread);

        /// <summary>The id of the calling thread.</summary>
        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern UIntPtr SDL_ThreadID();

        /// <summary>The id of the thread (of the calling thread for IntPtr.Zero).</summary>
        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern UIntPtr SDL_GetThreadID(IntPtr thread);

        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SDL_Delay(uint ms);

        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr SDL_CreateMutex();

        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern int SDL_LockMutex(IntPtr mutex);

        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern int SDL_UnlockMutex(IntPtr mutex);

        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SDL_DestroyMutex(IntPtr mutex);

        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr SDL_CreateCond();

        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern int SDL_CondSignal(IntPtr cond);

        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern int SDL_CondWait(IntPtr cond, IntPtr mutex);

        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern int SDL_CondWaitTimeout(IntPtr cond, IntPtr mutex, uint ms);

        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SDL_DestroyCond(IntPtr cond);

        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern int SDL_PushEvent(ref SDL_Event e);

        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SDL_PumpEvents();

        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern int SDL_PeepEvents(ref SDL_Event events, int numevents, SDL_eventaction action, SDL_EventType minType, SDL_EventType maxType);

        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SDL_FlushEvents(SDL_EventType minType, SDL_EventType maxType);

        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern int SDL_ShowCursor(int toggle);

        /// <summary>Makes an SDL window of an existing native window (an X11 window id, a HWND).</summary>
        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr SDL_CreateWindowFrom(IntPtr data);

        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SDL_DestroyWindow(IntPtr window);

        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SDL_GetWindowSize(IntPtr window, out int w, out int h);

        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SDL_SetWindowSize(IntPtr window, int w, int h);

        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern int SDL_SetWindowFullscreen(IntPtr window, uint flags);

        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr SDL_CreateRenderer(IntPtr window, int index, uint flags);

        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SDL_DestroyRenderer(IntPtr renderer);

        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern int SDL_SetRenderDrawColor(IntPtr renderer, byte r, byte g, byte b, byte a);

        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern int SDL_RenderClear(IntPtr renderer);

        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern int SDL_RenderCopy(IntPtr renderer, IntPtr texture, IntPtr srcrect, ref SDL_Rect dstrect);

        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern int SDL_RenderFillRect(IntPtr renderer, ref SDL_Rect rect);

        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern int SDL_RenderDrawLines(IntPtr renderer, [In] SDL_Point[] points, int count);

        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SDL_RenderPresent(IntPtr renderer);

        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr SDL_CreateTexture(IntPtr renderer, uint format, int access, int w, int h);

        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern int SDL_QueryTexture(IntPtr texture, out uint format, out int access, out int w, out int h);

        /// <summary>For IYUV, pixels holds the Y plane (pitch per row), then U and V (pitch/2 per row).</summary>
        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern int SDL_UpdateTexture(IntPtr texture, IntPtr rect, IntPtr pixels, int pitch);

        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SDL_DestroyTexture(IntPtr texture);

        /// <summary>Opens the audio device; obtained receives the format it really has.</summary>
        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern int SDL_OpenAudio(ref SDL_AudioSpec desired, out SDL_AudioSpec obtained);

        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SDL_PauseAudio(int pause_on);

        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SDL_CloseAudio();

        /// <summary>Adds len bytes of src to dst at volume 0..SDL_MIX_MAXVOLUME.</summary>
        [DllImport(lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SDL_MixAudioFormat(IntPtr dst, IntPtr src, ushort format, uint len, int volume);
    }
}
