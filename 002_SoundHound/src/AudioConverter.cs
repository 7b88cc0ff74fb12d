using System;
using System.IO;
using System.Text;
using Core;

namespace SoundHound
{
    /// <summary>
    /// Converts an uncompressed PCM WAV file (RIFF/WAVE, little-endian) into an AIFF file
    /// (FORM/AIFF, big-endian) holding the same samples.
    /// </summary>
    public class AudioConverter : IAudioConverter
    {
        public void ConvertWavToAiff(string wavFilepath, string aiffFilepath)
        {
            int channels = 0, sampleRate = 0, bitsPerSample = 0;
            byte[] data = null;

            using (var reader = new BinaryReader(File.OpenRead(wavFilepath)))
            {
                if (ReadId(reader) != "RIFF")
                    throw new InvalidDataException("Not a RIFF file: " + wavFilepath);
                reader.ReadInt32();
                if (ReadId(reader) != "WAVE")
                    throw new InvalidDataException("Not a WAVE file: " + wavFilepath);

                while (data == null)
                {
                    var chunkId = ReadId(reader);
                    var chunkSize = reader.ReadInt32();

                    if (chunkId == "fmt ")
                    {
                        var format = reader.ReadInt16();
                        channels = reader.ReadInt16();
                        sampleRate = reader.ReadInt32();
                        reader.ReadInt32();
                        reader.ReadInt16();
                        bitsPerSample = reader.ReadInt16();
                        reader.ReadBytes(chunkSize - 16 + (chunkSize & 1));

                        if (format != 1)
                            throw new InvalidDataException("Not PCM (format " + format + "): " + wavFilepath);
                    }
                    else if (chunkId == "data")
                    {
                        if (channels == 0)
                            throw new InvalidDataException("No fmt chunk before the data: " + wavFilepath);
                        data = reader.ReadBytes(chunkSize);
                    }
                    else
                    {
                        reader.ReadBytes(chunkSize + (chunkSize & 1));
                    }
                }
            }

            var bytesPerSample = (bitsPerSample + 7) / 8;
            var frames = data.Length / (bytesPerSample * channels);
            var samples = new byte[frames * bytesPerSample * channels];

            for (var i = 0; i < samples.Length; i += bytesPerSample)
            {
                for (var b = 0; b < bytesPerSample; b++)
                {
                    samples[i + b] = data[i + bytesPerSample - 1 - b];
                }

                if (bytesPerSample == 1)
                {
                    // 8-bit WAV samples are unsigned, AIFF samples are signed.
                    samples[i] = (byte)(samples[i] - 128);
                }
            }

            using (var writer = new BinaryWriter(File.Create(aiffFilepath)))
            {
                var padding = samples.Length & 1;

                WriteId(writer, "FORM");
                WriteBigEndian(writer, 4 + (8 + 18) + (8 + 8 + samples.Length + padding));
                WriteId(writer, "AIFF");

                WriteId(writer, "COMM");
                WriteBigEndian(writer, 18);
                WriteBigEndian(writer, (short)channels);
                WriteBigEndian(writer, frames);
                WriteBigEndian(writer, (short)bitsPerSample);
                writer.Write(ToExtended(sampleRate));

                WriteId(writer, "SSND");
                WriteBigEndian(writer, 8 + samples.Length);
                WriteBigEndian(writer, 0);
                WriteBigEndian(writer, 0);
                writer.Write(samples);
                if (padding == 1)
                    writer.Write((byte)0);
            }
        }

        private static string ReadId(BinaryReader reader)
        {
            return Encoding.ASCII.GetString(reader.ReadBytes(4));
        }

        private static void WriteId(BinaryWriter writer, string id)
        {
            writer.Write(Encoding.ASCII.GetBytes(id));
        }

        private static void WriteBigEndian(BinaryWriter writer, int value)
        {
            writer.Write(new[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value });
        }

        private static void WriteBigEndian(BinaryWriter writer, short value)
        {
            writer.Write(new[] { (byte)(value >> 8), (byte)value });
        }

        /// <summary>
        /// The sample rate as the 80-bit IEEE 754 extended number that AIFF's COMM chunk holds.
        /// </summary>
        private static byte[] ToExtended(int value)
        {
            var bytes = new byte[10];
            if (value <= 0)
                return bytes;

            var mantissa = (ulong)value;
            var exponent = 16383 + 63;
            while ((mantissa & 0x8000000000000000UL) == 0)
            {
                mantissa <<= 1;
                exponent--;
            }

            bytes[0] = (byte)(exponent >> 8);
            bytes[1] = (byte)exponent;
            for (var i = 0; i < 8; i++)
            {
                bytes[2 + i] = (byte)(mantissa >> (56 - 8 * i));
            }

            return bytes;
        }
    }
}
