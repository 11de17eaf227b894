/*
 * Checks JsdDocument against a byte image built with BinaryWriter, so every field's offset is
 * known. The tests cover field-by-field parsing and byte-exact writing, both from Original and
 * from the model. They also cover edits that survive a write and reread, the structure flag, Clone
 * isolation, each parser rejection and the hit point arithmetic. Some tests use Samples.Bbne,
 * whose structure 0 has 106 tiles and which stores eight structures.
 */
using System;
using System.IO;
using Xunit;

namespace JsdEditor.Tests
{
    public class JsdDocumentTests
    {
        /// <summary>
        /// Three slots, slot 1 undefined; aux records, a two-row tile table and a 3-byte tail. Tile
        /// 0 of slot 2 carries a stale PosRelToBase (999) and every unused byte is nonzero.
        /// </summary>
        static byte[] Handmade()
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            w.Write(new[] { (byte)'J', (byte)'2', (byte)'S', (byte)'D' });
            // Header: 3 slots, 2 stored, data size 128, flags 3 (aux and structures), bytes 11–13
            // set to 7, 8, 9, and 2 table rows.
            w.Write((ushort)3); w.Write((ushort)2); w.Write((ushort)(16 + 32 + 16 + 64)); w.Write((byte)3); w.Write(new byte[] { 7, 8, 9 }); w.Write((ushort)2);
            // Aux record i has bytes (i, 1) at offsets 2–3, so its TileLocIndex is 256 + i; record
            // 2 reads as 258.
            for (int i = 0; i < 3; i++) w.Write(new byte[] { 2, 1, (byte)i, 1, 0xA1, 0xA2, 0xA3, 5, 8, 0x0A, 1, 2, 3, 4, 5, 0xCD });
            // Table rows (1, -1) and (0, 2); the byte 0xFF reads back as sbyte -1.
            w.Write(new byte[] { 1, 0xFF, 0, 2 });
            // Records exist only for slots 0 and 2, leaving slot 1 undefined.
            Structure(w, 0, 22, 1, 0x8090);
            Tile(w, 0, 0, 0);
            Structure(w, 2, 11, 2, 0x40000000);
            Tile(w, 999, 0, 0);
            // A consistent position: 3 + (-2) × 160 = -317.
            Tile(w, 3 - 2 * 160, 3, -2);
            w.Write(new byte[] { 0xEE, 0, 0x11 });
            return ms.ToArray();
        }

        static void Structure(BinaryWriter w, int number, byte armour, int tiles, uint flags)
        {
            // Head in file order: armour, hit points 40, density 60, tile count, flags, number,
            // then the signed and unused bytes.
            w.Write(armour); w.Write((byte)40); w.Write((byte)60); w.Write((byte)tiles); w.Write(flags); w.Write((ushort)number);
            w.Write((byte)3); w.Write((sbyte)-5); w.Write((sbyte)2); w.Write((sbyte)-1); w.Write((sbyte)4); w.Write((byte)0x77);
        }

        static void Tile(BinaryWriter w, short position, sbyte x, sbyte y)
        {
            w.Write(position); w.Write(x); w.Write(y);
            // Cell i holds i % 16, so cell 15 reads as 15 and no cell has bits 4–7 set.
            for (int i = 0; i < 25; i++) w.Write((byte)(i % 16));
            w.Write((byte)1); w.Write((byte)9); w.Write((byte)0x55);
        }

        [Fact]
        public void ParsesTheLayoutAndWritesItBackByteForByte()
        {
            byte[] data = Handmade();
            JsdDocument doc = JsdDocument.Parse(data);
            Assert.Equal(3, doc.Count); Assert.Equal(2, doc.Stored); Assert.Equal(16 + 32 + 16 + 64, doc.DataSize);
            Assert.True(doc.HasAux && doc.HasStructures);
            Assert.Null(doc.Structures[1]);
            JsdStructure s = doc.Structures[2];
            Assert.Equal(new object[] { (byte)11, (byte)40, (byte)60, 0x40000000U, (byte)3, (sbyte)-5, (sbyte)2, (sbyte)-1, (sbyte)4, true },
                new object[] { s.Armour, s.HitPoints, s.Density, s.Flags, s.WallOrientation, s.DestructionPartner, s.PartnerDelta, s.ZTileOffsetX, s.ZTileOffsetY, s.MobileOrCorpse });
            Assert.Equal(999, s.Tiles[0].PosRelToBase);
            Assert.Equal(new object[] { (sbyte)3, (sbyte)-2, (short)-317, (byte)15, (byte)1, (byte)9 },
                new object[] { s.Tiles[1].X, s.Tiles[1].Y, s.Tiles[1].PosRelToBase, s.Tiles[1].Shape[15], s.Tiles[1].Flags, s.Tiles[1].VehicleHitLocation });
            JsdAux a = doc.Aux[2];
            Assert.Equal(new object[] { (byte)2, (byte)1, (ushort)258, (byte)5, (byte)8, (byte)0x0A, (byte)0xA2, (byte)0xCD },
                new object[] { a.WallOrientation, a.NumberOfTiles, a.TileLocIndex, a.CurrentFrame, a.NumberOfFrames, a.Flags, a.Unused1[1], a.Unused[5] });
            Assert.Equal(new[] { 1, -1, 0, 2 }, new int[] { doc.TileLocs[0].X, doc.TileLocs[0].Y, doc.TileLocs[1].X, doc.TileLocs[1].Y });
            Assert.Equal(new byte[] { 0xEE, 0, 0x11 }, doc.Tail);

            // Dirty is false, so this returns through the Original path.
            Assert.Equal(data, doc.Serialize());
            // Written from the model, not returned from Original.
            doc.Dirty = true; doc.Original = null;
            Assert.Equal(data, doc.Serialize());
        }

        [Fact]
        public void EditedDocumentReadsBackTheSame()
        {
            JsdDocument doc = JsdDocument.Parse(Samples.Bbne().Serialize());
            JsdStructure s = doc.Structures[0];
            // Setting X and Y replaces PosRelToBase with 3 - 320 = -317, which the reread must
            // show.
            s.Flags ^= 0x100; s.Tiles[0].Shape[12] ^= 4; s.Tiles[0].X = 3; s.Tiles[0].Y = -2; s.DestructionPartner = -5;
            // Removing one tile and adding an empty one keeps the count at 106.
            s.Tiles.RemoveAt(105); s.Tiles.Add(new JsdTile());
            doc.Structures[5] = null;
            doc.Dirty = true;

            JsdDocument back = JsdDocument.Parse(doc.Serialize());
            JsdStructure b = back.Structures[0];
            Assert.Equal(s.Flags, b.Flags);
            Assert.Equal(s.Tiles[0].Shape, b.Tiles[0].Shape);
            Assert.Equal(new[] { 3, -2, 3 - 2 * 160, -5, 106 }, new int[] { b.Tiles[0].X, b.Tiles[0].Y, b.Tiles[0].PosRelToBase, b.DestructionPartner, b.Tiles.Count });
            Assert.Null(back.Structures[5]);
            Assert.Equal(new[] { 7, doc.DataSize }, new int[] { back.Stored, back.DataSize });
            // Header bytes 6–7 hold Stored, little-endian: 7, 0.
            Assert.Equal(new byte[] { 7, 0 }, new[] { back.Header[6], back.Header[7] });

            back.Structures[5] = JsdStructure.New(5);
            back.Dirty = true;
            JsdDocument again = JsdDocument.Parse(back.Serialize());
            Assert.Equal(8, again.Stored);
            Assert.Equal(new[] { 1, 0, 0, 0 }, new[] { again.Structures[5].Tiles.Count, again.Structures[5].Tiles[0].X, again.Structures[5].Tiles[0].Y, again.Structures[5].Tiles[0].Filled() });
        }

        [Fact]
        public void FirstStructureSetsTheStructureFlag()
        {
            JsdDocument doc = Samples.Empty(2, 0x00);
            doc.Structures[1] = JsdStructure.New(1);
            // The reparse shows whether Serialize OR-ed 0x02 into the written header once slot 1
            // was defined.
            JsdDocument back = JsdDocument.Parse(doc.Serialize());
            Assert.True(back.HasStructures);
            Assert.NotNull(back.Structures[1]);
        }

        [Fact]
        public void CloneIsIsolated()
        {
            JsdDocument doc = JsdDocument.Parse(Handmade());
            JsdDocument copy = doc.Clone();
            copy.Header[12] = 0; copy.Structures[0].Tiles[0].Shape[0] = 0xFF; copy.Structures[2].Tiles.RemoveAt(1); copy.Structures[0] = null;
            copy.Aux[0].Unused1[0] = 0; copy.Aux[0].Flags = 0; copy.TileLocs[0].X = 9; copy.TileLocs.Clear();
            // Byte 12 is the 8 that Handmade wrote. None of the copy's changes may reach the
            // source.
            Assert.Equal(8, doc.Header[12]);
            Assert.Equal(0, doc.Structures[0].Tiles[0].Shape[0]);
            Assert.Equal(2, doc.Structures[2].Tiles.Count);
            Assert.Equal(new[] { 0xA1, 0x0A, 1, 2 }, new int[] { doc.Aux[0].Unused1[0], doc.Aux[0].Flags, doc.TileLocs[0].X, doc.TileLocs.Count });
        }

        /// <summary>Each case breaks the handmade file at another step of the parser.</summary>
        [Theory]
        [InlineData("signature")]
        [InlineData("short header")]
        [InlineData("aux cut")]
        [InlineData("structure header cut")]
        [InlineData("tiles cut")]
        [InlineData("number out of range")]
        [InlineData("number twice")]
        public void RejectsBrokenInput(string fault)
        {
            byte[] data = Handmade();
            // Offset of the second structure head: 16 header + 48 aux + 4 table + 16 head + 32
            // tile = 116.
            int second = 16 + 3 * 16 + 4 + 16 + 32;
            switch (fault)
            {
                case "signature": data[1] = (byte)'3'; break;
                // Fewer than 16 bytes fails the first check, even with a valid signature.
                case "short header": Array.Resize(ref data, 12); break;
                // 56 bytes leave the 52 bytes of aux records and table after the header short.
                case "aux cut": Array.Resize(ref data, 16 + 40); break;
                // The second head needs 16 bytes from offset 116, but only 10 remain.
                case "structure header cut": Array.Resize(ref data, second + 10); break;
                // Removes the 3-byte tail and the last 20 bytes of the final tile.
                case "tiles cut": Array.Resize(ref data, data.Length - 3 - 20); break;
                // 3 equals the slot count, one past the last slot.
                case "number out of range": data[second + 8] = 3; break;
                // Slot 0 was already filled by the first record.
                case "number twice": data[second + 8] = 0; break;
            }
            var error = Assert.Throws<InvalidDataException>(() => JsdDocument.Parse(data));
            Assert.Matches("[А-Яа-я]", error.Message);
        }

        [Fact]
        public void EngineHitPointsCountOnlyTheFourLayerBits()
        {
            JsdStructure s = JsdStructure.New(0);
            for (int i = 0; i < 25; i++) s.Tiles[0].Shape[i] = 0xFF;
            s.Tiles.Add(new JsdTile());
            // 0x15 sets bits 0, 2 and 4. Only bits 0 and 2 are layers, so this tile adds 2 to the
            // first tile's 100.
            s.Tiles[1].Shape[0] = 0x15;
            Assert.Equal(100, s.Tiles[0].Filled());
            // 102 × 100 / 255 truncates to 40.
            Assert.Equal(102 * 100 / 255, s.EngineHitPoints());
        }
    }
}
