/*
 * Plays WAV clips through the Windows waveOut API. Clip.Read decodes a 16-bit PCM file into
 * interleaved stereo floats at 48 kHz. Start opens the device and starts a background thread that
 * keeps four buffers queued, refilling each finished one through Mix. Mix sums every Voice in the
 * shared list, which Play adds to under Gate. Play returns null until Start has succeeded, and
 * Shutdown ends the thread, which resets and closes the device.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace NormeRix.Behemoth.Runtime010
{
    internal static class PcmAudioBackend
    {
        internal sealed class Clip
        {
            internal float[] Samples;
            /// <summary>
            /// Samples hold two floats per frame at 48000 frames per second, so 96000 floats make
            /// one second.
            /// </summary>
            internal float Length { get { return Samples.Length / 96000f; } }

            internal static Clip Read(string path)
            {
                using (var reader = new BinaryReader(File.OpenRead(path)))
                {
                    var stream = reader.BaseStream;
                    if (new string(reader.ReadChars(4)) != "RIFF") throw new InvalidDataException("Expected PCM WAV.");
                    reader.ReadUInt32();
                    if (new string(reader.ReadChars(4)) != "WAVE") throw new InvalidDataException("Expected WAVE.");
                    ushort format = 0, channels = 0, bits = 0;
                    uint rate = 0;
                    byte[] raw = null;
                    // Walks the chunks one 8-byte header at a time and keeps only "fmt " and
                    // "data".
                    while (stream.Position + 8 <= stream.Length)
                    {
                        var id = new string(reader.ReadChars(4));
                        uint size = reader.ReadUInt32();
                        // Chunks are padded to an even size, so a 7-byte chunk advances 8 bytes.
                        long next = stream.Position + size + (size & 1u);
                        // Rejects chunks over 128 MiB or chunks that run past the end of the file.
                        // One extra byte is allowed for a missing final pad.
                        if (size > 128u * 1024u * 1024u || next > stream.Length + 1) throw new InvalidDataException("Invalid WAV chunk.");
                        if (id == "fmt ")
                        {
                            format = reader.ReadUInt16(); channels = reader.ReadUInt16(); rate = reader.ReadUInt32();
                            // Byte rate and block align are skipped. Any extra fmt bytes are
                            // passed over by the seek to next.
                            reader.ReadUInt32(); reader.ReadUInt16(); bits = reader.ReadUInt16();
                        }
                        else if (id == "data") raw = reader.ReadBytes((int)size);
                        // The seek is clamped to the stream end so an unpadded last chunk still
                        // ends the loop.
                        stream.Position = Math.Min(next, stream.Length);
                    }
                    if (format != 1 || bits != 16 || (channels != 1 && channels != 2) || rate < 8000 || rate > 192000 || raw == null)
                        throw new InvalidDataException("Expected 16-bit mono/stereo PCM WAV.");
                    int frames = raw.Length / (channels * 2);
                    if (frames == 0) throw new InvalidDataException("Empty WAV.");
                    // The output frame count is scaled to 48 kHz, for example 44100 frames at
                    // 44100 Hz become 48000.
                    int output = (int)(frames * 48000L / rate);
                    var data = new float[output * 2];
                    for (int frame = 0; frame < output; frame++)
                    {
                        // Each output frame is linearly interpolated between source frames a and
                        // b. At 44100 Hz, frame 1 maps to 0.91875, which gives a = 0, b = 1 and a
                        // weight of 0.91875.
                        double source = frame * (double)rate / 48000.0;
                        int a = Math.Min(frames - 1, (int)source), b = Math.Min(frames - 1, a + 1);
                        float position = (float)(source - a);
                        for (int side = 0; side < 2; side++)
                        {
                            // Mono input feeds channel 0 to both sides.
                            int ch = Math.Min(channels - 1, side);
                            float first = BitConverter.ToInt16(raw, (a * channels + ch) * 2) / 32768f;
                            float second = BitConverter.ToInt16(raw, (b * channels + ch) * 2) / 32768f;
                            data[frame * 2 + side] = first + (second - first) * position;
                        }
                    }
                    return new Clip { Samples = data };
                }
            }
        }

        internal sealed class Voice
        {
            internal Clip Clip;
            internal int Cursor;
            internal volatile float SpatialLeft = 1f;
            internal volatile float SpatialRight = 1f;
            internal volatile bool Playing = true;
            internal volatile float Volume;
            internal bool Loop;
            internal bool Engine;
            /// <summary>
            /// played counts output frames since the start. release holds that count when a fade
            /// began, and -1 means no fade has begun.
            /// </summary>
            private long played;
            private long release = -1;
            private float releaseGain;

            /// <summary>
            /// Only the first call takes effect. It captures the current gain so the release starts
            /// from it, and it locks Gate because the mixer reads these fields inside Gate.
            /// </summary>
            internal void FadeOut() { lock (Gate) { if (release < 0) { releaseGain = Gain(); release = played; } } }
            internal void Stop() { Playing = false; }

            /// <summary>
            /// Passes the elapsed seconds and the remaining seconds (remaining floats divided by
            /// 96000) to the envelope. The last argument is 0.2 for engine voices and 0.004
            /// otherwise.
            /// </summary>
            private float Gain() { return BehemothAudioEnvelope.Gain(played / 48000f, (Clip.Samples.Length - Cursor) / 96000f, Loop, Clip.Length, Engine ? 0.2f : 0.004f); }

            internal void Read(out float left, out float right)
            {
                left = right = 0;
                if (!Playing) return;
                // Requires a full left/right pair. At the end, a looping voice rewinds and any
                // other voice stops.
                if (Cursor + 1 >= Clip.Samples.Length)
                {
                    if (Loop) Cursor = 0;
                    else { Playing = false; return; }
                }
                float gain = release < 0 ? Gain() : BehemothAudioEnvelope.Release(releaseGain, (played - release) / 48000f);
                // A release lasts 2880 frames, which is 0.06 s at 48 kHz, and then the voice
                // stops.
                if (release >= 0 && played - release >= 2880) { Playing = false; return; }
                gain *= Volume * BehemothAudioLevels.Gain(Engine);
                // The cursor advances two floats per frame, left and then right.
                left = Clip.Samples[Cursor++] * gain * SpatialLeft;
                right = Clip.Samples[Cursor++] * gain * SpatialRight;
                played++;
            }
        }

        /// <summary>
        /// Pack 2 gives the 18-byte WAVEFORMATEX layout, and Header mirrors WAVEHDR.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 2)]
        private struct Format { internal ushort tag, channels; internal uint rate, bytesPerSecond; internal ushort align, bits, extra; }
        private struct Header { internal IntPtr data; internal uint length, recorded; internal UIntPtr user; internal uint flags, loops; internal IntPtr next; internal UIntPtr reserved; }
        [DllImport("winmm.dll")] private static extern uint waveOutOpen(out IntPtr h, uint d, ref Format f, IntPtr callback, UIntPtr user, uint flags);
        [DllImport("winmm.dll")] private static extern uint waveOutPrepareHeader(IntPtr h, IntPtr header, uint size);
        [DllImport("winmm.dll")] private static extern uint waveOutWrite(IntPtr h, IntPtr header, uint size);
        [DllImport("winmm.dll")] private static extern uint waveOutReset(IntPtr h);
        [DllImport("winmm.dll")] private static extern uint waveOutUnprepareHeader(IntPtr h, IntPtr header, uint size);
        [DllImport("winmm.dll")] private static extern uint waveOutClose(IntPtr h);

        private static IntPtr device;
        private static volatile bool running;
        private static Thread worker;
        private static readonly object Gate = new object();
        private static readonly List<Voice> Voices = new List<Voice>();
        internal static volatile bool Paused;

        internal static bool Start()
        {
            // Start returns true while already running, so repeated calls are harmless.
            if (running) return true;
            if (Environment.OSVersion.Platform != PlatformID.Win32NT) return false;
            try
            {
                // bytesPerSecond is 48000 × 4 and align is 4 for two 16-bit channels.
                var format = new Format { tag = 1, channels = 2, rate = 48000, bytesPerSecond = 192000, align = 4, bits = 16 };
                // uint.MaxValue selects the wave mapper. With no callback and flags 0, the worker
                // polls header flags to find finished buffers.
                uint r = waveOutOpen(out device, uint.MaxValue, ref format, IntPtr.Zero, UIntPtr.Zero, 0);
                if (r != 0) { BehemothPlugin.Log.LogWarning("PCM audio device error " + r + "; trying Unity AudioSource."); return false; }
                running = true;
                worker = new Thread(Run) { IsBackground = true, Name = "Behemoth PCM audio" };
                worker.Start();
                return true;
            }
            catch (Exception error) { BehemothPlugin.Log.LogWarning("PCM audio unavailable: " + error.Message); return false; }
        }

        internal static Voice Play(Clip clip, float volume, float seconds, bool loop, bool engine)
        {
            if (!running || clip == null) return null;
            // Volume is clamped to 0–2. The start offset becomes a float index, for example 1.5 s
            // gives 144000, clamped to the last pair.
            var voice = new Voice { Clip = clip, Volume = Math.Max(0f, Math.Min(2f, volume)), Cursor = Math.Min(clip.Samples.Length - 2, Math.Max(0, (int)(seconds * 48000) * 2)), Loop = loop, Engine = engine };
            lock (Gate)
            {
                // Finished voices are pruned before the cap of 64 is checked, and a full list
                // makes Play return null.
                Voices.RemoveAll(v => !v.Playing);
                if (Voices.Count >= 64) return null;
                Voices.Add(voice);
            }
            return voice;
        }

        private static void Mix(byte[] output)
        {
            // The buffer is cleared first so a paused mixer still submits silence and the buffers
            // keep cycling.
            Array.Clear(output, 0, output.Length);
            if (Paused) return;
            lock (Gate)
            {
                // A 4096-byte buffer holds 1024 frames, about 21 ms. Gate is held for the whole
                // buffer, so Play and FadeOut wait until the mix finishes.
                for (int frame = 0; frame < output.Length / 4; frame++)
                {
                    float left = 0f, right = 0f;
                    foreach (var voice in Voices) { voice.Read(out float l, out float r); left += l; right += r; }
                    Write(output, frame * 4, left);
                    Write(output, frame * 4 + 2, right);
                }
                Voices.RemoveAll(v => !v.Playing);
            }
        }

        private static void Write(byte[] data, int offset, float x)
        {
            // Soft-clips with x / (1 + 0.35|x|). For example 1 becomes 0.741, and 2 becomes 1.176,
            // which is then clamped to 1.
            x /= 1f + Math.Abs(x) * 0.35f;
            short value = (short)(Math.Max(-1f, Math.Min(1f, x)) * 32767);
            // Writes the 16-bit sample little-endian, low byte first.
            data[offset] = (byte)value;
            data[offset + 1] = (byte)(value >> 8);
        }

        private static void Run()
        {
            uint headerSize = (uint)Marshal.SizeOf(typeof(Header));
            IntPtr[] headers = new IntPtr[4];
            byte[][] buffers = new byte[4][];
            // The buffers are pinned and the headers live in unmanaged memory because the device
            // reads them after waveOutWrite returns.
            GCHandle[] pins = new GCHandle[4];
            try
            {
                for (int i = 0; i < 4; i++)
                {
                    buffers[i] = new byte[4096];
                    pins[i] = GCHandle.Alloc(buffers[i], GCHandleType.Pinned);
                    headers[i] = Marshal.AllocHGlobal((int)headerSize);
                    Marshal.StructureToPtr(new Header { data = pins[i].AddrOfPinnedObject(), length = (uint)buffers[i].Length }, headers[i], false);
                    if (waveOutPrepareHeader(device, headers[i], headerSize) != 0) throw new InvalidOperationException("PCM buffer prepare failed.");
                    // Each buffer is filled before its first submission so playback starts with
                    // real audio.
                    Mix(buffers[i]);
                    if (waveOutWrite(device, headers[i], headerSize) != 0) throw new InvalidOperationException("PCM buffer submit failed.");
                }
                while (running)
                {
                    for (int i = 0; i < 4; i++)
                    {
                        var state = (Header)Marshal.PtrToStructure(headers[i], typeof(Header));
                        // Bit 1 is WHDR_DONE, which is set once the device has played the buffer.
                        // Only those buffers are refilled and requeued, and the loop polls every 2
                        // ms.
                        if ((state.flags & 1) == 0) continue;
                        Mix(buffers[i]);
                        // A failed write ends the loop and leads to cleanup.
                        if (waveOutWrite(device, headers[i], headerSize) != 0) running = false;
                    }
                    Thread.Sleep(2);
                }
            }
            catch (Exception error) { BehemothPlugin.Log.LogError("PCM output stopped: " + error.Message); }
            finally
            {
                running = false;
                // Reset returns the queued buffers so they can be unprepared and freed. The device
                // is then closed and the voices are stopped, so callers holding a Voice see
                // Playing turn false.
                waveOutReset(device);
                for (int i = 0; i < 4; i++)
                {
                    if (headers[i] != IntPtr.Zero) { waveOutUnprepareHeader(device, headers[i], headerSize); Marshal.FreeHGlobal(headers[i]); }
                    if (pins[i].IsAllocated) pins[i].Free();
                }
                waveOutClose(device);
                device = IntPtr.Zero;
                lock (Gate) foreach (var voice in Voices) voice.Stop();
                lock (Gate) Voices.Clear();
            }
        }

        /// <summary>
        /// Waits up to one second for the worker to finish its cleanup, then clears Paused for the
        /// next Start.
        /// </summary>
        internal static void Shutdown() { running = false; if (worker != null && worker.IsAlive) worker.Join(1000); worker = null; Paused = false; }
    }
}
