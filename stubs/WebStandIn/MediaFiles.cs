// Stand-in for the music stores' web sites and the exchange-rate RSS feed: the preview and cover
// files the store pages name, generated on request (a short silent MP3 and a small solid PNG).
using System;
using System.IO;
using System.Text;

namespace WebStandIn
{
    internal static class MediaFiles
    {
        private const int FrameLength = 417;     // MPEG-1 Layer III, 128 kbit/s, 44.1 kHz, no padding
        private const int Frames = 1150;     // about 30 seconds, the length of a store preview

        /// <summary>
        /// About 480 KB (30 seconds) of silent MP3 frames followed by an ID3v1 tag naming the track.
        /// </summary>
        public static StandInResponse Preview(CatalogueTrack track)
        {
            var body = new MemoryStream();
            for (var frame = 0; frame < Frames; frame++)
            {
                var bytes = new byte[FrameLength];
                bytes[0] = 0xFF;
                bytes[1] = 0xFB;
                bytes[2] = 0x90;
                bytes[3] = 0xC4;
                body.Write(bytes, 0, bytes.Length);
            }
            var tag = new byte[128];
            Encoding.ASCII.GetBytes("TAG").CopyTo(tag, 0);
            Field(track.FullTitle, tag, 3);
            Field(track.Artist, tag, 33);
            Field(track.Release.Title, tag, 63);
            Field(track.Release.ReleaseDate.Year.ToString(), tag, 93);
            tag[127] = 255;
            body.Write(tag, 0, tag.Length);
            return StandInResponse.Bytes("audio/mpeg", body.ToArray());
        }

        /// <summary>A 16x16 PNG in one colour worked out from the seed, so each cover differs.</summary>
        public static StandInResponse Cover(string seed)
        {
            var hash = (uint)(seed ?? "").GetHashCode();
            const int size = 16;
            var raw = new byte[size * (1 + size * 3)];
            for (var row = 0; row < size; row++)
            {
                var offset = row * (1 + size * 3);
                for (var column = 0; column < size; column++)
                {
                    raw[offset + 1 + column * 3] = (byte)(hash >> 16);
                    raw[offset + 2 + column * 3] = (byte)(hash >> 8);
                    raw[offset + 3 + column * 3] = (byte)hash;
                }
            }
            var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);
            var header = new MemoryStream();
            BigEndian(header, size);
            BigEndian(header, size);
            header.Write(new byte[] { 8, 2, 0, 0, 0 }, 0, 5);
            Chunk(png, "IHDR", header.ToArray());
            // zlib stream with one stored (uncompressed) deflate block.
            var zlib = new MemoryStream();
            zlib.Write(new byte[] { 0x78, 0x01, 0x01, (byte)raw.Length, (byte)(raw.Length >> 8), (byte)~raw.Length, (byte)(~raw.Length >> 8) }, 0, 7);
            zlib.Write(raw, 0, raw.Length);
            uint a = 1, b = 0;
            foreach (var value in raw)
            {
                a = (a + value) % 65521;
                b = (b + a) % 65521;
            }
            BigEndian(zlib, (int)((b << 16) | a));
            Chunk(png, "IDAT", zlib.ToArray());
            Chunk(png, "IEND", new byte[0]);
            return StandInResponse.Bytes("image/png", png.ToArray());
        }

        private static void Field(string text, byte[] tag, int offset)
        {
            var bytes = Encoding.ASCII.GetBytes(text ?? "");
            Array.Copy(bytes, 0, tag, offset, Math.Min(bytes.Length, 30));
        }

        private static void Chunk(Stream png, string type, byte[] data)
        {
            BigEndian(png, data.Length);
            var typeAndData = new byte[4 + data.Length];
            Encoding.ASCII.GetBytes(type).CopyTo(typeAndData, 0);
            data.CopyTo(typeAndData, 4);
            png.Write(typeAndData, 0, typeAndData.Length);
            var crc = 0xFFFFFFFFu;
            foreach (var value in typeAndData)
            {
                crc ^= value;
                for (var bit = 0; bit < 8; bit++)
                {
                    crc = (crc & 1) != 0 ? 0xEDB88320u ^ (crc >> 1) : crc >> 1;
                }
            }
            BigEndian(png, (int)~crc);
        }

        private static void BigEndian(Stream stream, int value)
        {
            stream.Write(new[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value }, 0, 4);
        }
    }
}
