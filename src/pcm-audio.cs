/*
 * Plays sound clips through the Windows waveOut API as 16-bit stereo at 48 kHz. Clip.Read turns a
 * 16-bit PCM WAV into interleaved floats resampled to 48 kHz, and Play wraps a clip in a Voice on
 * a shared list. A worker thread started by Start keeps four buffers queued, refilling each one
 * the device marks done by summing all voices in Mix. Gate guards the list and fade state between
 * game-thread callers and the mixer, and Shutdown ends the thread, whose exit closes the device.
 */
using System;

namespace NormeRix.Behemoth
{
    public enum BehemothLoftPhase : byte { Climb, Cruise, Drop }
}

namespace NormeRix.Behemoth.Runtime010
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Threading;
    using BepInEx.Configuration;
    using R2API.Networking.Interfaces;
    using R2API.Utils;
    using RoR2.Projectile;
    using TemporaryEffectPrefabs;
    using UnityEngine.AddressableAssets;
    using UnityEngine.Audio;
    using UnityEngine.Networking;
    using UnityEngine.ResourceManagement.AsyncOperations;
    using Object = UnityEngine.Object;

    // Stereo 48 kHz PCM output through WinMM; voices are mixed on a background thread.
    internal static class PcmAudioBackend
    {
        private static nint device;
        /// <summary>
        /// While set, Mix writes silence without reading voices, so every voice keeps its position
        /// until playback resumes.
        /// </summary>
        internal static volatile bool Paused;
        /// <summary>
        /// Set by Start once the device opens; clearing it ends the worker loop, and the worker
        /// also clears it when it stops.
        /// </summary>
        private static volatile bool running;
        private static Thread worker;
        /// <summary>
        /// Guards Voices and each voice's fade fields between game-thread callers and the mixing
        /// thread.
        /// </summary>
        private static readonly object Gate = new object();
        private static readonly List<Voice> Voices = new List<Voice>();

        /// <summary>
        /// Mirrors the waveOut format structure; Pack = 2 gives the 18-byte layout the API expects.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 2)]
        private struct Format { internal ushort tag, channels; internal uint rate, bytesPerSecond; internal ushort align, bits, extra; }

        /// <summary>
        /// Mirrors the waveOut buffer header; it lives in unmanaged memory so the driver can update
        /// flags while the buffer is queued.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct Header
        {
            internal nint data;
            internal uint length, recorded;
            internal nuint user;
            internal uint flags, loops;
            internal nint next;
            internal nuint reserved;
        }
        [DllImport("winmm.dll")] static extern uint waveOutOpen(out nint h, uint d, ref Format f, nint callback, nuint user, uint flags);
        [DllImport("winmm.dll")] static extern uint waveOutPrepareHeader(nint h, nint header, uint size);
        [DllImport("winmm.dll")] static extern uint waveOutWrite(nint h, nint header, uint size);
        [DllImport("winmm.dll")] static extern uint waveOutReset(nint h);
        [DllImport("winmm.dll")] static extern uint waveOutUnprepareHeader(nint h, nint header, uint size);
        [DllImport("winmm.dll")] static extern uint waveOutClose(nint h);

        /// <summary>
        /// Returns true at once if already running, and false off Windows or when the device fails
        /// to open, after logging a warning.
        /// </summary>
        internal static bool Start()
        {
            if (running) return true;
            if (Environment.OSVersion.Platform != PlatformID.Win32NT) return false;
            try
            {
                // Two channels of 16 bits make 4-byte frames, so 48000 frames per second are
                // 192000 bytes per second.
                Format f = new Format { tag = 1, channels = 2, rate = 48000, bytesPerSecond = 192000, align = 4, bits = 16 };
                // uint.MaxValue selects the default mapped device; with no callback, the worker
                // polls buffer flags instead.
                uint error = waveOutOpen(out device, uint.MaxValue, ref f, 0, 0, 0);
                if (error != 0)
                { BehemothPlugin.Log.LogWarning("PCM audio device error " + error + "; trying Unity AudioSource."); return false; }
                running = true;
                worker = new Thread(Run) { IsBackground = true, Name = "Behemoth PCM audio" };
                worker.Start();
                return true;
            }
            catch (Exception e) { BehemothPlugin.Log.LogWarning("PCM audio unavailable: " + e.Message); return false; }
        }

        // Stereo PCM clip, interleaved in -1..1.
        internal sealed class Clip { internal float[] Samples; internal float Length { get => Samples.Length / 96000f; }
            /// <summary>
            /// Throws InvalidDataException unless it finds 16-bit PCM with one or two channels at 8
            /// to 192 kHz and a data chunk holding at least one frame.
            /// </summary>
            internal static Clip Read(string path)
            {
                using (BinaryReader r = new BinaryReader(File.OpenRead(path)))
                {
                    Stream s = r.BaseStream;
                    if (new string(r.ReadChars(4)) != "RIFF") throw new InvalidDataException("Expected PCM WAV.");
                    r.ReadUInt32();
                    if (new string(r.ReadChars(4)) != "WAVE") throw new InvalidDataException("Expected WAVE.");
                    ushort tag = 0, channels = 0, bits = 0; uint rate = 0; byte[] data = null;
                    // Chunks of odd size carry a pad byte, so a 7-byte chunk advances 8; unknown
                    // chunks are skipped, and fmt and data may come in either order.
                    while (s.Position + 8 <= s.Length)
                    {
                        string id = new string(r.ReadChars(4)); uint size = r.ReadUInt32(); long next = s.Position + size + (size & 1);
                        // Allows one byte past the end for a missing final pad.
                        if (size > 128 * 1024 * 1024 || next > s.Length + 1) throw new InvalidDataException("Invalid WAV chunk.");
                        if (id == "fmt ") { tag = r.ReadUInt16(); channels = r.ReadUInt16(); rate = r.ReadUInt32(); r.ReadUInt32(); r.ReadUInt16(); bits = r.ReadUInt16(); }
                        else if (id == "data") data = r.ReadBytes((int)size);
                        s.Position = Math.Min(next, s.Length);
                    }
                    if (tag != 1 || bits != 16 || (channels != 1 && channels != 2) || rate < 8000 || rate > 192000 || data == null)
                        throw new InvalidDataException("Expected 16-bit mono/stereo PCM WAV.");
                    // Integer division drops any trailing partial frame.
                    int frames = data.Length / (channels * 2); if (frames == 0) throw new InvalidDataException("Empty WAV.");
                    // Example: 44100 frames at 44100 Hz become 48000 frames, and output frame 1
                    // reads source position 0.91875, blending frames 0 and 1 by that fraction.
                    int outLength = (int)((long)frames * 48000 / rate); float[] m = new float[outLength * 2];
                    for (int i = 0; i < outLength; i++)
                    {
                        double src = i * (double)rate / 48000;
                        // Both neighbours are clamped, so the final output frames repeat the last
                        // source frame rather than read past it.
                        int a = Math.Min(frames - 1, (int)src), b = Math.Min(frames - 1, a + 1);
                        float f = (float)(src - a);
                        for (int ch = 0; ch < 2; ch++)
                        {
                            // For mono input c stays 0, so the one channel feeds both sides.
                            int c = Math.Min(channels - 1, ch);
                            float v0 = BitConverter.ToInt16(data, (a * channels + c) * 2) / 32768f;
                            float v1 = BitConverter.ToInt16(data, (b * channels + c) * 2) / 32768f;
                            m[i * 2 + ch] = v0 + (v1 - v0) * f;
                        }
                    }
                    return new Clip { Samples = m };
                }
            }
        }

        /// <summary>
        /// Cursor indexes interleaved samples and moves two per frame, played counts frames output,
        /// and release holds the played count when a fade began, or -1.
        /// </summary>
        internal sealed class Voice
        {
            internal Clip Clip; internal int Cursor; internal volatile float Volume;
            internal bool Loop;
            internal bool Engine;
            internal volatile float SpatialLeft = 1, SpatialRight = 1;
            internal volatile bool Playing = true;
            private long played;
            private long release = -1;
            private float releaseGain;
            /// <summary>
            /// Captures the current gain so the release ramp starts from it; later calls keep the
            /// first fade.
            /// </summary>
            internal void FadeOut() { lock (Gate) if (release < 0) { releaseGain = Gain(); release = played; } }
            internal void Stop() { Playing = false; }
            /// <summary>
            /// The last argument is .2 for engine voices and .004 for others.
            /// </summary>
            private float Gain()
            {
                return BehemothAudioEnvelope.Gain(played / 48000f,
                    (Clip.Samples.Length - Cursor) / 96000f,
                    Loop, Clip.Length, Engine ? .2f : .004f);
            }
            /// <summary>
            /// Called by Mix under Gate for one stereo frame; a non-looping voice stops at the
            /// clip's end, a looping one wraps to the start.
            /// </summary>
            internal void Read(out float left, out float right)
            {
                left = right = 0;
                if (!Playing) return;
                if (Cursor + 1 >= Clip.Samples.Length) { if (!Loop) { Playing = false; return; } Cursor = 0; }
                float fade = release < 0 ? Gain() : BehemothAudioEnvelope.Release(releaseGain, (played - release) / 48000f);
                // A fading voice stops 0.06 s, 2880 frames, after FadeOut.
                if (release >= 0 && played - release >= 0.06f * 48000f) { Playing = false; return; }
                fade *= Volume * BehemothAudioLevels.Gain(Engine);
                left = Clip.Samples[Cursor++] * fade * SpatialLeft; right = Clip.Samples[Cursor++] * fade * SpatialRight;
                played++;
            }
        }

        /// <summary>
        /// Returns null when output is not running, clip is null or 64 voices still play. The
        /// offset becomes an even sample index, clamped to the last frame: 0.5 s gives Cursor
        /// 48000.
        /// </summary>
        internal static Voice Play(Clip clip, float volume, float seconds, bool loop, bool engine)
        {
            if (!running || clip == null) return null;
            Voice v = new Voice
            {
                Clip = clip,
                Volume = Math.Max(0f, Math.Min(2f, volume)),
                Cursor = Math.Min(clip.Samples.Length - 2, Math.Max(0, (int)(seconds * 48000f) * 2)),
                Loop = loop,
                Engine = engine
            };
            lock (Gate)
            {
                // Finished voices are pruned first so they do not count toward the limit.
                Voices.RemoveAll(v2 => !v2.Playing);
                if (Voices.Count >= 64) return null;
                Voices.Add(v);
            }
            return v;
        }

        /// <summary>
        /// Each 4-byte frame sums every voice; a 4096-byte buffer holds 1024 frames, about 21 ms.
        /// </summary>
        private static void Mix(byte[] output)
        {
            Array.Clear(output, 0, output.Length);
            if (Paused) return;
            lock (Gate)
            {
                for (int i = 0; i < output.Length / 4; i++)
                {
                    float left = 0, right = 0;
                    foreach (Voice v in Voices)
                    {
                        v.Read(out float l, out float r);
                        left += l; right += r;
                    }
                    Write(output, i * 4, left);
                    Write(output, i * 4 + 2, right);
                }
                Voices.RemoveAll(v => !v.Playing);
            }
        }
        /// <summary>
        /// Example: a sum of 2 becomes about 1.18 and is clamped to 1, while 0.5 becomes about
        /// 0.43; the result is stored as little-endian 16-bit.
        /// </summary>
        private static void Write(byte[] data, int offset, float x)
        {
            x /= 1f + Math.Abs(x) * .35f; // soft limiter for overlapping voices
            short v = (short)(Math.Max(-1f, Math.Min(1f, x)) * 32767);
            data[offset] = (byte)v; data[offset + 1] = (byte)(v >> 8);
        }

        /// <summary>
        /// Prepares, fills and queues four pinned buffers, about 85 ms in all, then polls every 2
        /// ms for flag bit 1, which marks a buffer done, refilling and requeuing it; a failed
        /// requeue ends the loop.
        /// </summary>
        private static void Run()
        {
            uint size = (uint)Marshal.SizeOf(typeof(Header));
            nint[] ptrs = new nint[4]; byte[][] blocks = new byte[4][]; GCHandle[] pins = new GCHandle[4];
            try
            {
                for (int i = 0; i < 4; i++)
                {
                    // Pinned so the address given to the device stays fixed while it reads.
                    blocks[i] = new byte[4096]; pins[i] = GCHandle.Alloc(blocks[i], GCHandleType.Pinned);
                    ptrs[i] = Marshal.AllocHGlobal((int)size);
                    Marshal.StructureToPtr(new Header { data = pins[i].AddrOfPinnedObject(), length = (uint)blocks[i].Length }, ptrs[i], false);
                    if (waveOutPrepareHeader(device, ptrs[i], size) != 0) throw new InvalidOperationException("PCM buffer prepare failed.");
                    Mix(blocks[i]);
                    if (waveOutWrite(device, ptrs[i], size) != 0) throw new InvalidOperationException("PCM buffer submit failed.");
                }
                while (running)
                {
                    for (int i = 0; i < 4; i++)
                        if ((Marshal.PtrToStructure<Header>(ptrs[i]).flags & 1) != 0)
                        { Mix(blocks[i]); if (waveOutWrite(device, ptrs[i], size) != 0) running = false; }
                    Thread.Sleep(2);
                }
            }
            catch (Exception e) { BehemothPlugin.Log.LogError("PCM output stopped: " + e.Message); }
            finally
            {
                // Reset returns queued buffers so headers can be unprepared and freed; zero
                // pointers and unallocated pins from a failed setup are skipped.
                running = false; waveOutReset(device);
                for (int i = 0; i < 4; i++) { if (ptrs[i] != IntPtr.Zero) { waveOutUnprepareHeader(device, ptrs[i], size); Marshal.FreeHGlobal(ptrs[i]); } if (pins[i].IsAllocated) pins[i].Free(); }
                waveOutClose(device); device = IntPtr.Zero;
                // Stopping every voice lets holders of a Voice see Playing turn false.
                lock (Gate) { foreach (Voice v in Voices) v.Stop(); Voices.Clear(); }
            }
        }
        /// <summary>
        /// Clearing running lets the worker's cleanup close the device; the join waits at most one
        /// second.
        /// </summary>
        internal static void Shutdown()
        {
            running = false;
            if (worker != null && worker.IsAlive) worker.Join(1000);
            worker = null; Paused = false;
        }
    }
}
