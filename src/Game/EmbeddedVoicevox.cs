/*
 * Turns text into WAV bytes with a native speech synthesis library. WarmUp and Speak hand Load and
 * Synthesize to the thread pool. One lock serializes loading and every synthesis, and the native
 * handles stay in static fields for the life of the process. Synthesize loads if needed, asks the
 * library for an audio query in JSON, rewrites its speedScale, then synthesizes and copies the
 * native WAV buffer into a managed array. Every native result code goes through Check, which turns
 * a nonzero code into an InvalidOperationException carrying the library's own message.
 */
using System;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using static System.Runtime.InteropServices.CallingConvention;
using static System.Runtime.InteropServices.UnmanagedType;

namespace RepoClientTools.Game
{
    // The bundled VOICEVOX CORE 0.16 through its C API. The bundle is the folder "voicevox"
    // beside this assembly: the OpenJTalk dictionary and 0.vvm, which holds Zundamon.
    internal static class EmbeddedVoicevox
    {
        /// <summary>
        /// The library name that each DllImport below resolves at its first call.
        /// </summary>
        const string Lib = "voicevox_core";
        // Zundamon's normal style.
        const uint Style = 3;
        /// <summary>
        /// Matches the key "speedScale", a colon and a number that may have a sign, a decimal point
        /// or an exponent, with optional whitespace around the colon.
        /// </summary>
        static readonly Regex SpeedScale = new Regex("\"speedScale\"\\s*:\\s*[-+0-9.eE]+");
        /// <summary>
        /// Shared by Load and Synthesize. C# locks are reentrant, so the Load call inside
        /// Synthesize's lock does not block.
        /// </summary>
        static readonly object gate = new object();
        /// <summary>
        /// Zero means not yet created. Load creates only the handles that are still zero, so a
        /// retry skips the steps that already succeeded.
        /// </summary>
        static IntPtr openJtalk, synthesizer;
        /// <summary>
        /// Set only after the voice model has loaded, which is the last step of Load.
        /// </summary>
        static bool loaded;

        // Loads once, off the main thread. A failed load leaves what did load, so a later call
        // retries from the failed step.
        public static Task WarmUp(CancellationToken token) => Task.Run(() => Load(token), token);

        /// <summary>
        /// A token cancelled before the task starts skips the work. Once the work is running,
        /// cancellation is only seen at the ThrowIfCancellationRequested points.
        /// </summary>
        public static Task<byte[]> Speak(string text, CancellationToken token, float speed) =>
            Task.Run(() => Synthesize(text, token, speed), token);

        static byte[] Synthesize(string text, CancellationToken token, float speed)
        {
            lock (gate)
            {
                Load(token);
                // The query JSON lives in native memory. It is copied to a string, then freed in
                // the finally even if the copy throws.
                Check(voicevox_synthesizer_create_audio_query(synthesizer, text, Style, out var json));
                string query;
                try { query = Marshal.PtrToStringUTF8(json); }
                finally { voicevox_json_free(json); }
                // Replaces only the first match. For example, speed 1.25 gives "speedScale":1.25,
                // and invariant culture keeps a point rather than a comma. If the key is not
                // found, the query goes through unchanged.
                query = SpeedScale.Replace(query,
                    "\"speedScale\":" + speed.ToString(CultureInfo.InvariantCulture), 1);
                // The last cancellation point; the native synthesis call that follows cannot be
                // interrupted.
                token.ThrowIfCancellationRequested();
                Check(voicevox_synthesizer_synthesis(synthesizer, query, Style,
                    voicevox_make_default_synthesis_options(), out var length, out var wav));
                try
                {
                    // The checked cast throws OverflowException for a length beyond int range, and
                    // the finally still frees the native buffer.
                    var bytes = new byte[checked((int)length)];
                    Marshal.Copy(wav, bytes, 0, bytes.Length);
                    return bytes;
                }
                finally { voicevox_wav_free(wav); }
            }
        }

        static void Load(CancellationToken token)
        {
            lock (gate)
            {
                token.ThrowIfCancellationRequested();
                // After one complete load, every later call returns here while holding the lock.
                if (loaded)
                    return;
                // The bundle folder is located from this assembly's file location, not from the
                // working directory.
                var folder = Path.Combine(
                    Path.GetDirectoryName(typeof(EmbeddedVoicevox).Assembly.Location), "voicevox");
                Check(voicevox_onnxruntime_load_once(voicevox_make_default_load_onnxruntime_options(),
                    out var onnxruntime));
                // Guarded so a retry after a later failure reuses the dictionary handle instead of
                // creating a second one.
                if (openJtalk == IntPtr.Zero)
                    Check(voicevox_open_jtalk_rc_new(Path.Combine(folder, "open_jtalk_dic_utf_8-1.11"),
                        out openJtalk));
                token.ThrowIfCancellationRequested();
                if (synthesizer == IntPtr.Zero)
                    Check(voicevox_synthesizer_new(onnxruntime, openJtalk,
                        voicevox_make_default_initialize_options(), out synthesizer));
                token.ThrowIfCancellationRequested();
                // The model file handle is only needed while loading; it is deleted in the finally
                // whether or not the load succeeded.
                Check(voicevox_voice_model_file_open(Path.Combine(folder, "0.vvm"), out var model));
                try { Check(voicevox_synthesizer_load_voice_model(synthesizer, model)); }
                finally { voicevox_voice_model_file_delete(model); }
                // If the model load throws, this line is skipped, and the next call reopens the
                // model file while reusing the handles already set.
                loaded = true;
            }
        }

        /// <summary>
        /// Zero is success; any other code throws, so the callers stop at the first failing step.
        /// </summary>
        static void Check(int code)
        {
            if (code != 0)
                throw new InvalidOperationException($"VOICEVOX error {code}: " +
                    Marshal.PtrToStringUTF8(voicevox_error_result_to_message(code)));
        }

        // The option structs of the 0.16 header, passed by value; the library fills them.
#pragma warning disable CS0649
        struct LoadOnnxruntimeOptions { public IntPtr Filename; }
        /// <summary>
        /// Default sequential layout keeps the fields in declaration order, so the struct can be
        /// returned and passed by value across the native boundary.
        /// </summary>
        struct InitializeOptions { public int AccelerationMode; public ushort CpuNumThreads; }
        struct SynthesisOptions { public byte EnableInterrogativeUpspeak; }
#pragma warning restore CS0649

        [DllImport(Lib, CallingConvention = Cdecl)]
        static extern LoadOnnxruntimeOptions voicevox_make_default_load_onnxruntime_options();
        [DllImport(Lib, CallingConvention = Cdecl)]
        static extern int voicevox_onnxruntime_load_once(LoadOnnxruntimeOptions options,
            out IntPtr onnxruntime);
        [DllImport(Lib, CallingConvention = Cdecl)]
        static extern int voicevox_open_jtalk_rc_new([MarshalAs(LPUTF8Str)] string dictionary,
            out IntPtr openJtalk);
        [DllImport(Lib, CallingConvention = Cdecl)]
        static extern InitializeOptions voicevox_make_default_initialize_options();
        [DllImport(Lib, CallingConvention = Cdecl)]
        static extern int voicevox_synthesizer_new(IntPtr onnxruntime, IntPtr openJtalk,
            InitializeOptions options, out IntPtr synthesizer);
        [DllImport(Lib, CallingConvention = Cdecl)]
        static extern int voicevox_voice_model_file_open([MarshalAs(LPUTF8Str)] string path, out IntPtr model);
        [DllImport(Lib, CallingConvention = Cdecl)]
        static extern int voicevox_synthesizer_load_voice_model(IntPtr synthesizer, IntPtr model);
        [DllImport(Lib, CallingConvention = Cdecl)]
        static extern void voicevox_voice_model_file_delete(IntPtr model);
        [DllImport(Lib, CallingConvention = Cdecl)]
        static extern int voicevox_synthesizer_create_audio_query(IntPtr synthesizer,
            [MarshalAs(LPUTF8Str)] string text, uint style, out IntPtr json);
        [DllImport(Lib, CallingConvention = Cdecl)]
        static extern SynthesisOptions voicevox_make_default_synthesis_options();
        [DllImport(Lib, CallingConvention = Cdecl)]
        static extern int voicevox_synthesizer_synthesis(IntPtr synthesizer,
            [MarshalAs(LPUTF8Str)] string query, uint style, SynthesisOptions options,
            out UIntPtr length, out IntPtr wav);
        [DllImport(Lib, CallingConvention = Cdecl)]
        static extern void voicevox_json_free(IntPtr json);
        [DllImport(Lib, CallingConvention = Cdecl)]
        static extern void voicevox_wav_free(IntPtr wav);
        [DllImport(Lib, CallingConvention = Cdecl)]
        static extern IntPtr voicevox_error_result_to_message(int code);
    }
}
