/*
 * Tests that STI image files parse, render, edit, import and save correctly, and that damaged
 * input is rejected. Each test parses bytes, often changes frames or flags, then serializes and
 * parses again to check the round trip. Indexed samples come from Samples.Sti; the local Rgb16
 * helper builds a one-frame, zlib-packed, 16-bit file byte by byte.
 */
using System;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Xunit;

namespace JsdEditor.Tests
{
    public class StiDocumentTests
    {
        [Fact]
        public void ParsesIndexedEtrleAndRenders()
        {
            StiDocument doc = StiDocument.Parse(Samples.Sti(2, 2));
            Assert.True(doc.Indexed && doc.Etrle && doc.HasAux);
            StiFrame f = doc.Frames[1];
            Assert.Equal(new[] { 1, -1, 8, 4 }, new[] { f.X, f.Y, f.Width, f.Height });
            Assert.Equal(new byte[] { 1, 1, 0, 0 }, new[] { f.Transparent[0], f.Transparent[1], f.Transparent[2], f.Pixels[0] });
            Assert.Equal(2, f.Pixels[2]);
            // The second Render argument decides whether transparent pixels become alpha 0 or show
            // their palette colour; pixel (0,0) is transparent, per the flags asserted above.
            using (Bitmap hidden = doc.Render(1, true))
            using (Bitmap shown = doc.Render(1, false))
            {
                Assert.Equal(0, hidden.GetPixel(0, 0).A);
                Assert.Equal(doc.Palette[2].ToArgb(), hidden.GetPixel(2, 3).ToArgb());
                Assert.Equal(doc.Palette[0].ToArgb(), shown.GetPixel(0, 0).ToArgb());
            }
        }

        [Fact]
        public void SerializesUnchangedAndChangedFrames()
        {
            byte[] data = Samples.Sti(3, 3);
            StiDocument doc = StiDocument.Parse(data);
            // With nothing marked dirty, Serialize must return the very input array, not a copy.
            Assert.Same(data, doc.Serialize());
            byte[] untouched = doc.Frames[0].Encoded;
            doc.Frames[1].Pixels[3] = 9; doc.Frames[1].Transparent[0] = 0; doc.Frames[1].Changed = true; doc.Dirty = true;
            StiDocument back = StiDocument.Parse(doc.Serialize());
            Assert.Equal(new byte[] { 9, 0 }, new[] { back.Frames[1].Pixels[3], back.Frames[1].Transparent[0] });
            // A frame not flagged Changed must keep its encoded bytes exactly.
            Assert.Equal(untouched, back.Frames[0].Encoded);
            Assert.Equal(doc.Frames[2].Aux, back.Frames[2].Aux);
        }

        [Fact]
        public void ImportedFrameIsInsertedIntoItsGroup()
        {
            StiDocument doc = StiDocument.Parse(Samples.Sti(16, 8));
            StiFrame imported;
            using (var bitmap = new Bitmap(3, 2))
            {
                bitmap.SetPixel(0, 0, Color.FromArgb(0, 1, 2, 3));
                bitmap.SetPixel(1, 0, doc.Palette[5]);
                bitmap.SetPixel(2, 0, Color.FromArgb(10, 245, 60));
                imported = doc.Import(bitmap, 4, -6);
            }
            // A zero-alpha source pixel sets the transparent flag, and an exact palette colour
            // maps to its index. The off-palette colour must come out as index 9.
            Assert.Equal(new byte[] { 1, 5, 9 }, new[] { imported.Transparent[0], imported.Pixels[1], imported.Pixels[2] });
            doc.Insert(2, true, imported);
            StiDocument back = StiDocument.Parse(doc.Serialize());
            Assert.Equal(17, back.Frames.Count);
            Assert.Equal(imported.Pixels, back.Frames[3].Pixels);
            // The (Start, Count) pairs (0,9) and (9,8) show the first group grew by the inserted
            // frame and the second moved up by one.
            Assert.Equal(new[] { 0, 9, 9, 8 }, back.Groups().SelectMany(g => new[] { g.Start, g.Count }));
        }

        [Fact]
        public void ReadsAndWritesRgb16Zlib()
        {
            byte[] data = Rgb16(new ushort[] { 0xF800, 0x07E0, 0x001F, 0xFFFF, 0, 0x8410 }, 3, 2);
            StiDocument doc = StiDocument.Parse(data);
            Assert.False(doc.Indexed);
            using (Bitmap b = doc.Render(0, false))
            {
                Assert.Equal(Color.FromArgb(255, 0, 0).ToArgb(), b.GetPixel(0, 0).ToArgb());
                Assert.Equal(Color.FromArgb(0, 0, 255).ToArgb(), b.GetPixel(2, 0).ToArgb());
                // 0x8410 splits into 565 channels 16, 32 and 16, which must widen to 132, 130 and
                // 132.
                Assert.Equal(Color.FromArgb(132, 130, 132).ToArgb(), b.GetPixel(2, 1).ToArgb());
            }
            doc.Dirty = true;
            Assert.Equal(doc.Frames[0].Pixels, StiDocument.Parse(doc.Serialize()).Frames[0].Pixels);
        }

        [Theory]
        [InlineData("signature")]
        [InlineData("payload cut")]
        [InlineData("run past width")]
        [InlineData("zlib checksum")]
        public void RejectsBrokenInput(string fault)
        {
            byte[] data = fault == "zlib checksum" ? Rgb16(new ushort[] { 1, 2 }, 2, 1) : Samples.Sti(1, 1);
            // The test treats this sum as the offset where frame payload starts in the indexed
            // sample; 64 matches the header size Rgb16 writes.
            int payload = 64 + 768 + 16;
            switch (fault)
            {
                case "signature": data[0] = (byte)'X'; break;
                case "payload cut": Array.Resize(ref data, payload + 10); break;
                case "run past width": data[payload + 1] = 7; break;
                // Flipping a bit in the last byte breaks the trailing Adler-32 checksum without
                // touching the deflate data.
                case "zlib checksum": data[data.Length - 1] ^= 1; break;
            }
            var error = Assert.Throws<InvalidDataException>(() => StiDocument.Parse(data));
            // The error message must contain Cyrillic letters.
            Assert.Matches("[А-Яа-я]", error.Message);
        }

        /// <summary>A one-frame 16-bit 565 RGB image, zlib-compressed.</summary>
        static byte[] Rgb16(ushort[] pixels, int width, int height)
        {
            byte[] raw = new byte[pixels.Length * 2];
            // BlockCopy copies the ushorts in machine byte order, so the pixels are little-endian
            // on little-endian hosts.
            Buffer.BlockCopy(pixels, 0, raw, 0, raw.Length);
            var z = new MemoryStream();
            // 0x78 0x9C is a standard zlib stream header, needed because DeflateStream writes raw
            // deflate only.
            z.WriteByte(0x78); z.WriteByte(0x9C);
            // leaveOpen keeps z usable after disposal has flushed the compressed bytes into it.
            using (var deflate = new DeflateStream(z, CompressionMode.Compress, true)) deflate.Write(raw, 0, raw.Length);
            uint a = 1, b = 0;
            // Adler-32 over the uncompressed bytes; zlib stores it after the data, big-endian, b
            // before a, as written next.
            foreach (byte x in raw) { a = (a + x) % 65521; b = (b + a) % 65521; }
            z.WriteByte((byte)(b >> 8)); z.WriteByte((byte)b); z.WriteByte((byte)(a >> 8)); z.WriteByte((byte)a);
            byte[] header = new byte[64];
            new byte[] { (byte)'S', (byte)'T', (byte)'C', (byte)'I' }.CopyTo(header, 0);
            BitConverter.GetBytes((uint)raw.Length).CopyTo(header, 4);
            // z.Length counts the two header bytes and four checksum bytes along with the deflate
            // data.
            BitConverter.GetBytes((uint)z.Length).CopyTo(header, 8);
            BitConverter.GetBytes(0x14U).CopyTo(header, 16);
            BitConverter.GetBytes((ushort)height).CopyTo(header, 20);
            BitConverter.GetBytes((ushort)width).CopyTo(header, 22);
            BitConverter.GetBytes(0xF800U).CopyTo(header, 24);
            BitConverter.GetBytes(0x07E0U).CopyTo(header, 28);
            BitConverter.GetBytes(0x001FU).CopyTo(header, 32);
            header[44] = 16;
            var file = new MemoryStream();
            file.Write(header, 0, 64); z.WriteTo(file);
            return file.ToArray();
        }
    }
}
