/*
 * Reads a J2SD byte image into an editable model and writes it back. Parse copies the 16-byte
 * header. When header byte 10 has bit 0x01 it then reads one 16-byte aux record per slot and the
 * tile table after them. When the byte has bit 0x02 it reads the stored structure records, each a
 * 16-byte head plus 32 bytes per tile. Whatever follows is kept as Tail. Serialize returns the
 * loaded bytes while Dirty is false and Original is set; otherwise it rebuilds the header counts
 * from the model and writes the same layout in slot order. The Clone methods copy every array and
 * list an edit can change.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace JsdEditor
{
    /// <summary>Строка таблицы тайлов aux-блока: смещение тайла.</summary>
    public sealed class JsdTileLoc
    {
        public sbyte X, Y;
    }

    /// <summary>Aux-запись изображения, 16 байт в порядке полей.</summary>
    public sealed class JsdAux
    {
        public byte WallOrientation, NumberOfTiles;
        /// <summary>
        /// Bytes 2–3 of the record, little-endian: the test file's bytes (2, 1) read as 258.
        /// </summary>
        public ushort TileLocIndex;
        /// <summary>
        /// Bytes 4–6 here and bytes 10–15 in Unused are carried through Parse and Serialize
        /// untouched.
        /// </summary>
        public byte[] Unused1 = new byte[3];
        public byte CurrentFrame, NumberOfFrames, Flags;
        public byte[] Unused = new byte[6];

        public JsdAux Clone()
        {
            JsdAux copy = (JsdAux)MemberwiseClone();
            copy.Unused1 = (byte[])Unused1.Clone(); copy.Unused = (byte[])Unused.Clone();
            return copy;
        }
    }

    /// <summary>Тайл структуры: позиция относительно базы и профиль видимости 5×5 × 4 слоя.</summary>
    public sealed class JsdTile
    {
        sbyte x, y;
        /// <summary>
        /// Keeps the value read from the file until X or Y is set; from then on it is X + Y * 160.
        /// </summary>
        public short PosRelToBase;
        /// <summary>
        /// One byte per cell of the profile. Only bits 0–3 count as cubes in Filled; any higher
        /// bits are stored and written back as they are.
        /// </summary>
        public byte[] Shape = new byte[25];
        public byte Flags, VehicleHitLocation, Unused;

        /// <summary>
        /// Each setter uses the other coordinate's current value. For example, X = 3 with Y = -2
        /// gives 3 + (-2) × 160 = -317.
        /// </summary>
        public sbyte X { get { return x; } set { x = value; PosRelToBase = (short)(x + y * 160); } }
        public sbyte Y { get { return y; } set { y = value; PosRelToBase = (short)(x + y * 160); } }

        /// <summary>Set bits 0–3 over the 25 cells: one per cube, 0..100.</summary>
        public int Filled()
        {
            int count = 0;
            // A cell of 0x15 has bits 0, 2 and 4 set and counts 2. A cell of 0xFF counts 4, so 25
            // such cells give the maximum of 100.
            foreach (byte cell in Shape)
                for (int bit = 0; bit < 4; bit++)
                    if ((cell & (1 << bit)) != 0) count++;
            return count;
        }

        public JsdTile Clone()
        {
            JsdTile copy = (JsdTile)MemberwiseClone();
            copy.Shape = (byte[])Shape.Clone();
            return copy;
        }
    }

    /// <summary>Структура JSD: свойства и список тайлов, тайл 0 — базовый.</summary>
    public sealed class JsdStructure
    {
        public byte Armour, HitPoints, Density, WallOrientation, Unused;
        public uint Flags;
        public sbyte DestructionPartner, PartnerDelta, ZTileOffsetX, ZTileOffsetY;
        public List<JsdTile> Tiles = new List<JsdTile>();

        /// <summary>Hit points as the engine derives them from the profile, before its cast to a byte.</summary>
        public int EngineHitPoints()
        {
            int filled = 0;
            foreach (JsdTile t in Tiles) filled += t.Filled();
            // Integer division truncates: 102 cubes give 10200 / 255 = 40, and 700 cubes give 274,
            // which a byte cast turns into 18.
            return filled * 100 / 255;
        }

        /// <summary>MOBILE (0x10) or CORPSE (0x40000000): the base tile is drawn without the (+20;+10) shift.</summary>
        public bool MobileOrCorpse { get { return (Flags & 0x40000010U) != 0; } }

        public JsdStructure Clone()
        {
            JsdStructure copy = (JsdStructure)MemberwiseClone();
            // Each tile is cloned, so changing a copy's tiles or its tile list leaves the source
            // untouched.
            copy.Tiles = Tiles.ConvertAll(t => t.Clone());
            return copy;
        }

        /// <summary>
        /// A new structure for a slot: one base tile (0,0) with an empty profile. The slot index
        /// itself is written as the structure number by Serialize.
        /// </summary>
        public static JsdStructure New(int index)
        {
            // The base tile has X = Y = 0, PosRelToBase 0 and an all-zero profile, so Filled and
            // EngineHitPoints both give 0.
            JsdStructure s = new JsdStructure();
            s.Tiles.Add(new JsdTile());
            return s;
        }
    }

    /// <summary>
    /// Документ JSD (J2SD): заголовок 16 байт, aux-записи и таблица тайлов (флаг 0x01), записи
    /// структур (флаг 0x02) и хвост, который пишется обратно как есть.
    /// </summary>
    public sealed class JsdDocument
    {
        /// <summary>
        /// Serialize writes bytes 4–9 and 14–15 on a copy of this header and may OR 0x02 into byte
        /// 10; all other bytes go out as loaded.
        /// </summary>
        public byte[] Header = new byte[16];
        /// <summary>One slot per structure number; null is an undefined slot.</summary>
        public JsdStructure[] Structures = new JsdStructure[0];
        /// <summary>
        /// Null when the file had no aux block; otherwise Parse allocates one record per slot.
        /// </summary>
        public JsdAux[] Aux;
        public List<JsdTileLoc> TileLocs = new List<JsdTileLoc>();
        /// <summary>
        /// Bytes after the last parsed block, written back after everything else; empty when
        /// nothing follows.
        /// </summary>
        public byte[] Tail = new byte[0];
        /// <summary>
        /// The very array Parse received. Serialize returns it while Dirty is false.
        /// </summary>
        public byte[] Original;
        public bool Dirty;

        public int Count { get { return Structures.Length; } }
        public int Stored { get { int n = 0; foreach (JsdStructure s in Structures) if (s != null) n++; return n; } }
        /// <summary>
        /// 16 bytes per structure head plus 32 per tile: one structure with 1 tile and one with 2
        /// give 48 + 80 = 128.
        /// </summary>
        public int DataSize { get { int n = 0; foreach (JsdStructure s in Structures) if (s != null) n += 16 + s.Tiles.Count * 32; return n; } }
        public byte FileFlags { get { return Header[10]; } }
        public bool HasAux { get { return (FileFlags & 0x01) != 0; } }
        public bool HasStructures { get { return (FileFlags & 0x02) != 0; } }

        /// <summary>
        /// The sum is taken as long so a large at + size cannot wrap past int and pass the check.
        /// </summary>
        private static void Have(byte[] b, int at, int size) { StiDocument.Need((long)at + size <= b.Length, "Файл обрезан: блок выходит за границы JSD."); }

        public static JsdDocument Load(string path) { return Parse(File.ReadAllBytes(path)); }

        public static JsdDocument Parse(byte[] data)
        {
            StiDocument.Need(data.Length >= 16 && data[0] == 'J' && data[1] == '2' && data[2] == 'S' && data[3] == 'D', "Это не файл JSD (J2SD).");
            JsdDocument doc = new JsdDocument();
            Buffer.BlockCopy(data, 0, doc.Header, 0, 16);
            doc.Original = data;
            // Header words are little-endian, as BinaryWriter writes them. Bytes 8–9 are never
            // read; Serialize recomputes them from DataSize.
            int count = StiDocument.U16(data, 4), stored = StiDocument.U16(data, 6), locs = StiDocument.U16(data, 14), pos = 16;
            doc.Structures = new JsdStructure[count];
            if (doc.HasAux)
            {
                // One check covers the aux records and the tile table that follows them.
                Have(data, pos, count * 16 + locs * 2);
                doc.Aux = new JsdAux[count];
                for (int i = 0; i < count; i++, pos += 16)
                {
                    // Record layout: 0 orientation, 1 tile count, 2–3 table index, 4–6 unused, 7
                    // current frame, 8 frame count, 9 flags, 10–15 unused.
                    JsdAux a = new JsdAux { WallOrientation = data[pos], NumberOfTiles = data[pos + 1], TileLocIndex = StiDocument.U16(data, pos + 2), CurrentFrame = data[pos + 7], NumberOfFrames = data[pos + 8], Flags = data[pos + 9] };
                    Buffer.BlockCopy(data, pos + 4, a.Unused1, 0, 3);
                    Buffer.BlockCopy(data, pos + 10, a.Unused, 0, 6);
                    doc.Aux[i] = a;
                }
                for (int i = 0; i < locs; i++, pos += 2)
                    doc.TileLocs.Add(new JsdTileLoc { X = (sbyte)data[pos], Y = (sbyte)data[pos + 1] });
            }
            if (doc.HasStructures)
            {
                // The stored count bounds this loop, not the slot count. Each record names its own
                // slot, so records may come in any order.
                for (int n = 0; n < stored; n++)
                {
                    Have(data, pos, 16);
                    int number = StiDocument.U16(data, pos + 8), tiles = data[pos + 3];
                    // Refuses a number at or past the slot count, which would index out of range,
                    // and a second record for a slot already filled.
                    StiDocument.Need(number < count && doc.Structures[number] == null, "Некорректный номер структуры: " + number + ".");
                    JsdStructure s = new JsdStructure
                    {
                        Armour = data[pos], HitPoints = data[pos + 1], Density = data[pos + 2], Flags = StiDocument.U32(data, pos + 4),
                        WallOrientation = data[pos + 10], DestructionPartner = (sbyte)data[pos + 11], PartnerDelta = (sbyte)data[pos + 12],
                        ZTileOffsetX = (sbyte)data[pos + 13], ZTileOffsetY = (sbyte)data[pos + 14], Unused = data[pos + 15]
                    };
                    pos += 16;
                    Have(data, pos, tiles * 32);
                    for (int t = 0; t < tiles; t++, pos += 32)
                    {
                        // Tile layout: 0–1 PosRelToBase, 2 X, 3 Y, 4–28 profile, 29 flags, 30
                        // vehicle hit location, 31 unused.
                        JsdTile tile = new JsdTile { X = (sbyte)data[pos + 2], Y = (sbyte)data[pos + 3], Flags = data[pos + 29], VehicleHitLocation = data[pos + 30], Unused = data[pos + 31] };
                        // Set after X and Y, whose setters recompute it.
                        tile.PosRelToBase = (short)StiDocument.U16(data, pos);
                        Buffer.BlockCopy(data, pos + 4, tile.Shape, 0, 25);
                        s.Tiles.Add(tile);
                    }
                    doc.Structures[number] = s;
                }
            }
            // Whatever was not consumed becomes the tail. When neither flag bit is set, that is
            // everything after the header.
            doc.Tail = new byte[data.Length - pos];
            Buffer.BlockCopy(data, pos, doc.Tail, 0, doc.Tail.Length);
            return doc;
        }

        public byte[] Serialize()
        {
            // An unchanged document returns the exact loaded bytes.
            if (!Dirty && Original != null) return Original;
            // Counts are written into a copy, so the model's Header never changes here.
            byte[] header = (byte[])Header.Clone();
            int stored = Stored;
            // Counts come from the model: undefining a slot lowers Stored and DataSize but keeps
            // Count.
            StiDocument.Put16(header, 4, Count); StiDocument.Put16(header, 6, stored); StiDocument.Put16(header, 8, DataSize);
            StiDocument.Put16(header, 14, TileLocs.Count);
            // The structure bit is only ever added, so a document that gains its first structure
            // also gains the block. The aux bit stays as loaded.
            if (stored > 0) header[10] |= 0x02;
            using (MemoryStream ms = new MemoryStream())
            using (BinaryWriter w = new BinaryWriter(ms))
            {
                w.Write(header);
                if ((header[10] & 0x01) != 0)
                {
                    for (int i = 0; i < Count; i++)
                    {
                        // Every slot gets an aux record when the bit is set. A missing array or
                        // entry is written as a fresh all-zero JsdAux, so the records after it
                        // keep their offsets.
                        JsdAux a = Aux != null && i < Aux.Length && Aux[i] != null ? Aux[i] : new JsdAux();
                        w.Write(a.WallOrientation); w.Write(a.NumberOfTiles); w.Write(a.TileLocIndex); w.Write(a.Unused1, 0, 3);
                        w.Write(a.CurrentFrame); w.Write(a.NumberOfFrames); w.Write(a.Flags); w.Write(a.Unused, 0, 6);
                    }
                    foreach (JsdTileLoc loc in TileLocs) { w.Write(loc.X); w.Write(loc.Y); }
                }
                if ((header[10] & 0x02) != 0)
                {
                    // Slots go out in ascending order and undefined ones are skipped, so the
                    // number of records written equals the Stored value in the header.
                    for (int i = 0; i < Count; i++)
                    {
                        JsdStructure s = Structures[i];
                        if (s == null) continue;
                        w.Write(s.Armour); w.Write(s.HitPoints); w.Write(s.Density); w.Write((byte)s.Tiles.Count); w.Write(s.Flags);
                        // The number written is the slot index, never a value held by the
                        // structure.
                        w.Write((ushort)i); w.Write(s.WallOrientation); w.Write(s.DestructionPartner); w.Write(s.PartnerDelta);
                        w.Write(s.ZTileOffsetX); w.Write(s.ZTileOffsetY); w.Write(s.Unused);
                        foreach (JsdTile t in s.Tiles)
                        {
                            // PosRelToBase is written as stored, so a value that disagrees with X
                            // and Y survives a round trip.
                            w.Write(t.PosRelToBase); w.Write(t.X); w.Write(t.Y); w.Write(t.Shape, 0, 25);
                            w.Write(t.Flags); w.Write(t.VehicleHitLocation); w.Write(t.Unused);
                        }
                    }
                }
                w.Write(Tail);
                w.Flush();
                return ms.ToArray();
            }
        }

        public JsdDocument Clone()
        {
            // MemberwiseClone copies Dirty and shares the Original and Tail arrays. Every part an
            // edit can change is replaced by its own copy below.
            JsdDocument d = (JsdDocument)MemberwiseClone();
            d.Header = (byte[])Header.Clone();
            d.Structures = Array.ConvertAll(Structures, s => s == null ? null : s.Clone());
            d.Aux = Aux == null ? null : Array.ConvertAll(Aux, a => a == null ? null : a.Clone());
            d.TileLocs = TileLocs.ConvertAll(l => new JsdTileLoc { X = l.X, Y = l.Y });
            return d;
        }
    }
}
