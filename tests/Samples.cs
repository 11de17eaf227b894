using System;
using System.IO;
using System.Text;
using Xunit;

// Forms, Theme and the settings file are shared state: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JsdEditor.Tests
{
    /// <summary>Sample inputs built in code: a JSD through JsdDocument, an STI byte by byte.</summary>
    internal static class Samples
    {
        /// <summary>
        /// Indexed ETRLE STI: frames of 8×4 pixels, each row two transparent pixels then six of
        /// colour frame + 1; frame i sits at X = i, Y = −i. With aux, every frame has a 16-byte
        /// record and each run of <paramref name="group"/> frames has a group header at its start.
        /// </summary>
        internal static byte[] Sti(int frames, int group = 8, bool aux = true)
        {
            var payload = new MemoryStream();
            var subimages = new MemoryStream();
            var w = new BinaryWriter(subimages);
            for (int i = 0; i < frames; i++)
            {
                long start = payload.Length;
                for (int row = 0; row < 4; row++)
                {
                    payload.WriteByte(0x82); payload.WriteByte(6);
                    for (int x = 0; x < 6; x++) payload.WriteByte((byte)(i + 1));
                    payload.WriteByte(0);
                }
                w.Write((uint)start); w.Write((uint)(payload.Length - start)); w.Write((short)i); w.Write((short)-i); w.Write((ushort)4); w.Write((ushort)8);
            }
            byte[] header = new byte[64];
            Encoding.ASCII.GetBytes("STCI").CopyTo(header, 0);
            BitConverter.GetBytes((uint)payload.Length).CopyTo(header, 8);
            BitConverter.GetBytes(0x28U).CopyTo(header, 16);
            BitConverter.GetBytes((ushort)4).CopyTo(header, 20);
            BitConverter.GetBytes((ushort)8).CopyTo(header, 22);
            BitConverter.GetBytes(256U).CopyTo(header, 24);
            BitConverter.GetBytes((ushort)frames).CopyTo(header, 28);
            header[44] = 8;
            BitConverter.GetBytes((uint)(aux ? frames * 16 : 0)).CopyTo(header, 48);
            var file = new MemoryStream();
            file.Write(header, 0, 64);
            for (int c = 0; c < 256; c++) { file.WriteByte((byte)c); file.WriteByte((byte)(255 - c)); file.WriteByte((byte)(c * 7)); }
            subimages.WriteTo(file); payload.WriteTo(file);
            for (int i = 0; aux && i < frames; i++)
            {
                byte[] record = new byte[16];
                if (i % group == 0) { record[8] = (byte)group; record[9] = 2; }
                file.Write(record, 0, 16);
            }
            return file.ToArray();
        }

        /// <summary>
        /// Eight structures, all stored, with aux data and a two-row tile table. Structure 0 has
        /// 106 tiles, armour 22 and flags 0x8090, like the BBNE_ROT sample the self-test expects.
        /// </summary>
        internal static JsdDocument Bbne()
        {
            JsdDocument doc = Empty(8, 0x03);
            doc.Aux = new JsdAux[8];
            for (int i = 0; i < 8; i++)
            {
                JsdStructure s = JsdStructure.New(i);
                s.Armour = 22; s.Flags = i == 0 ? 0x8090U : 0x10000U; s.HitPoints = 20; s.Density = 50;
                s.Tiles[0].Shape[0] = 0x0F; s.Tiles[0].Shape[6] = 0x03;
                for (int t = 1; t < (i == 0 ? 106 : 3); t++)
                {
                    var tile = new JsdTile { X = (sbyte)(t % 11 - 5), Y = (sbyte)(t / 11 - 5) };
                    tile.Shape[12] = 0x01;
                    s.Tiles.Add(tile);
                }
                doc.Structures[i] = s;
                doc.Aux[i] = new JsdAux { NumberOfTiles = 1, NumberOfFrames = 8, Flags = 0x01 };
            }
            doc.TileLocs.Add(new JsdTileLoc { X = 1, Y = -1 });
            doc.TileLocs.Add(new JsdTileLoc { X = 0, Y = 2 });
            return doc;
        }

        /// <summary>A document with count empty slots and the given file flags.</summary>
        internal static JsdDocument Empty(int count, byte flags)
        {
            var doc = new JsdDocument { Structures = new JsdStructure[count], Dirty = true };
            Encoding.ASCII.GetBytes("J2SD").CopyTo(doc.Header, 0);
            doc.Header[10] = flags;
            return doc;
        }

        /// <summary>
        /// A data folder for --selftest: BBNE_ROT.jsd in Data/Tilesets with its 8-frame STI in the
        /// sibling folder Data/Sti, and seven small files more.
        /// </summary>
        internal static string DataFolder(string root)
        {
            string data = Path.Combine(root, "Data"), jsd = Path.Combine(data, "Tilesets"), sti = Path.Combine(data, "Sti");
            Directory.CreateDirectory(jsd); Directory.CreateDirectory(sti);
            File.WriteAllBytes(Path.Combine(jsd, "BBNE_ROT.jsd"), Bbne().Serialize());
            File.WriteAllBytes(Path.Combine(sti, "BBNE_ROT.sti"), Sti(8));
            for (int n = 1; n <= 7; n++)
            {
                JsdDocument doc = Empty(n + 1, 0);
                doc.Structures[n] = JsdStructure.New(n);
                doc.Tail = new byte[n];
                File.WriteAllBytes(Path.Combine(jsd, "S" + n + ".jsd"), doc.Serialize());
            }
            return data;
        }
    }

    /// <summary>A temporary folder, removed when disposed.</summary>
    internal sealed class TempFolder : IDisposable
    {
        internal readonly string Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "jsd-" + Guid.NewGuid().ToString("N"));
        internal TempFolder() { Directory.CreateDirectory(Path); }
        internal string File(string name) { return System.IO.Path.Combine(Path, name); }
        public void Dispose() { try { Directory.Delete(Path, true); } catch (IOException) { } }
    }
}
