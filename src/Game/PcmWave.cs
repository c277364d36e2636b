/*
 * Turns a chunked little-endian wave byte buffer into an AudioClip. The buffer must hold 16-bit
 * samples in one or two channels at 8,000 to 96,000 Hz; any other input returns null.
 */
using System.IO;
using UnityEngine;

namespace RepoClientTools.Game
{
    internal static class PcmWave
    {
        public static AudioClip ToClip(byte[] bytes)
        {
            if (bytes == null || bytes.Length < 44 || bytes.Length > 4_000_000)
                return null;
            using BinaryReader reader = new BinaryReader(new MemoryStream(bytes, false));
            if (reader.ReadUInt32() != 0x46464952u)
                return null;
            reader.ReadUInt32();
            if (reader.ReadUInt32() != 0x45564157u)
                return null;
            ushort channels = 0;
            uint rate = 0;
            int dataOffset = 0;
            int dataLength = 0;
            // Walks chunks, each with an 8-byte id and length header. A chunk running past the
            // buffer rejects the file, and a later sample chunk replaces an earlier one.
            while (reader.BaseStream.Position + 8 <= bytes.Length)
            {
                uint id = reader.ReadUInt32();
                uint length = reader.ReadUInt32();
                long next = reader.BaseStream.Position + length;
                if (next > bytes.Length)
                    return null;
                // The chunk carrying channels and rate must have code 1 in its first field and 16
                // bits per sample. The two fields in between are skipped.
                if (id == 0x20746D66u && length >= 16)
                {
                    if (reader.ReadUInt16() != 1)
                        return null;
                    channels = reader.ReadUInt16();
                    rate = reader.ReadUInt32();
                    reader.ReadUInt32();
                    reader.ReadUInt16();
                    ushort bits = reader.ReadUInt16();
                    if (bits != 16)
                        return null;
                }
                else if (id == 0x61746164u)
                {
                    dataOffset = (int)reader.BaseStream.Position;
                    dataLength = (int)length;
                }
                // An odd length is followed by one pad byte, so a length of 3 skips 4 bytes of
                // payload.
                reader.BaseStream.Position = next + (length & 1);
            }
            // Without the channel chunk, channels stays 0 and fails here. Stereo needs whole
            // 4-byte frames: 10 bytes fails, while 8 gives 4 samples in 2 frames.
            if (channels < 1 || channels > 2 || rate < 8000 || rate > 96000 ||
                dataLength < channels * 2 || dataLength % (channels * 2) != 0)
                return null;
            reader.BaseStream.Position = dataOffset;
            float[] samples = new float[dataLength / 2];
            for (int i = 0; i < samples.Length; i++)
                samples[i] = reader.ReadInt16() / 32768f;
            AudioClip clip = AudioClip.Create("VOICEVOX: Zundamon", samples.Length / channels,
                channels, (int)rate, false);
            if (clip.SetData(samples, 0))
                return clip;
            // Destroys the clip when SetData fails instead of returning it half-filled.
            Object.Destroy(clip);
            return null;
        }
    }
}
