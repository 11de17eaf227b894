/*
 * Reads STI images (signature STCI) into a copied 64-byte header, an optional 256-colour palette,
 * per-frame pixel and transparency buffers, optional 16-byte per-frame aux records and the
 * remaining trailing bytes, then writes them back. Parse checks the flags and colour masks, then
 * decodes each frame either from ETRLE runs or from one raw or zlib canvas block. Serialize
 * returns the loaded bytes while nothing is dirty; otherwise it re-encodes only changed frames,
 * recomputes sizes and offsets, and AtomicWrite replaces the file through a temporary copy. Groups
 * and Insert read and rewrite animation-group fields in the aux records, and Render and Import
 * convert between frame buffers and 32-bit ARGB bitmaps. JsdSession keeps a JSD document with its
 * selection, a bounded undo history and a matching STI graphic, and maps structure indexes to
 * frame indexes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;

namespace JsdEditor
{
    /// <summary>Документ STI: шапка/заголовки сохраняются buffer-preserving, изменяется только пиксельный контейнер.</summary>
    public sealed class StiDocument
    {
        /// <summary>
        /// Copy of the first 64 bytes; flags, sizes and colour masks are read from it at fixed
        /// offsets.
        /// </summary>
        public byte[] Header;
        /// <summary>
        /// The whole loaded buffer; Serialize hands back this same array while Dirty is false.
        /// </summary>
        public byte[] Original;
        public Color[] Palette;
        public readonly List<StiFrame> Frames = new List<StiFrame>();
        /// <summary>
        /// Aux bytes left after the per-frame records, or the whole aux block when it is not split
        /// into records.
        /// </summary>
        public byte[] AppExtra = new byte[0];
        /// <summary>
        /// Bytes after the aux block, written back unchanged.
        /// </summary>
        public byte[] Tail = new byte[0];
        public bool Dirty, HasAux;
        /// <summary>
        /// Flag bits used here: 1 makes the 16-bit value at offset 12 transparent, 2 enables the
        /// alpha mask, 4 RGB, 8 indexed, 16 zlib, 32 ETRLE.
        /// </summary>
        public uint Flags { get { return U32(Header, 16); } }
        public bool Indexed { get { return (Flags & 8U) != 0; } }
        public bool Etrle { get { return (Flags & 32U) != 0; } }
        public int Depth { get { return Header[44]; } }
        /// <summary>
        /// Insertion needs indexed ETRLE frames, and aux bytes must either be absent or be split
        /// into per-frame records.
        /// </summary>
        public bool CanInsert { get { return Indexed && Etrle && !HasOpaqueAppData; } }
        public bool HasOpaqueAppData { get { return !HasAux && AppExtra.Length > 0; } }
        /// <summary>
        /// Width is at offset 22 and height at offset 20, so height comes first in the header.
        /// </summary>
        public int CanvasWidth { get { return U16(Header, 22); } }
        public int CanvasHeight { get { return U16(Header, 20); } }
        public static ushort U16(byte[] b, int p) { return BitConverter.ToUInt16(b, p); }
        public static uint U32(byte[] b, int p) { return BitConverter.ToUInt32(b, p); }
        public static void Put16(byte[] b, int p, int v) { Buffer.BlockCopy(BitConverter.GetBytes((ushort)v), 0, b, p, 2); }
        public static void Put32(byte[] b, int p, uint v) { Buffer.BlockCopy(BitConverter.GetBytes(v), 0, b, p, 4); }
        internal static void Need(bool ok, string message) { if (!ok) throw new InvalidDataException(message); }
        private static byte[] Slice(byte[] b, int at, int size)
        {
            // The sum is taken as long so that an offset plus size beyond int range cannot wrap
            // and pass the check.
            Need(at >= 0 && size >= 0 && (long)at + size <= b.Length, "Файл обрезан: блок выходит за границы STI.");
            byte[] a = new byte[size]; Buffer.BlockCopy(b, at, a, 0, size); return a;
        }
        private static int PixelCount(int w, int h)
        {
            // The limit is checked in long before multiplying: 8000x8000 is exactly 64,000,000 and
            // passes, while 8001x8000 fails.
            Need(w > 0 && h > 0 && (long)w * h <= 64000000L, "Недопустимый размер кадра.");
            return checked(w * h);
        }
        public static StiDocument Load(string path) { return Parse(File.ReadAllBytes(path)); }
        public static StiDocument Parse(byte[] data)
        {
            Need(data.Length >= 64 && data[0] == 'S' && data[1] == 'T' && data[2] == 'C' && data[3] == 'I', "Это не файл STI (STCI).");
            StiDocument doc = new StiDocument(); doc.Header = Slice(data, 0, 64); doc.Original = data;
            // Exactly one of the indexed (8) and RGB (4) bits must be set.
            Need(((doc.Flags & 8U) != 0) != ((doc.Flags & 4U) != 0), "Некорректные флаги RGB / indexed.");
            Need(doc.Indexed ? doc.Depth == 8 : doc.Depth == 16, "Поддерживаются палитровые 8-bit и RGB 16-bit STI.");
            Need(!doc.Etrle || doc.Indexed, "ETRLE допускается только для палитровых STI.");
            Need(!doc.Etrle || (doc.Flags & 16U) == 0, "Одновременное ETRLE и ZLIB не поддерживается движком.");
            // File order is header, palette (768 bytes when indexed), a 16-byte entry per frame
            // when ETRLE, the payload sized at offset 8, the aux block sized at offset 48, then
            // the tail.
            int pos = 64, frameCount = 1;
            if (doc.Indexed)
            {
                // The colour count at offset 24 must be 256, so the palette is always 768 RGB
                // bytes.
                int colors = checked((int)U32(data, 24)); Need(colors == 256, "Палитра STI должна содержать 256 цветов.");
                byte[] pal = Slice(data, pos, colors * 3); pos += pal.Length; doc.Palette = new Color[256];
                for (int i = 0; i < 256; i++) doc.Palette[i] = Color.FromArgb(pal[i * 3], pal[i * 3 + 1], pal[i * 3 + 2]);
                // Only ETRLE files carry a frame count at offset 28; every other file holds one
                // frame.
                if (doc.Etrle) { frameCount = U16(data, 28); Need(frameCount > 0, "В STI нет кадров."); }
            }
            else
            {
                uint red=U32(data,24), green=U32(data,28), blue=U32(data,32), alpha=U32(data,36);
                // Red, green and blue must be non-zero, all masks must fit in 16 bits and no two
                // may overlap; alpha may be zero.
                Need(red!=0 && green!=0 && blue!=0 && ((red|green|blue|alpha)&0xFFFF0000U)==0 && (red&green)==0 && (red&blue)==0 && (green&blue)==0 && (alpha&(red|green|blue))==0, "Некорректные маски 16-bit RGB.");
            }
            // subimagePos remembers where the frame table starts, and pos moves past it to the
            // payload.
            int subimagePos = pos; if (doc.Etrle) pos = checked(pos + frameCount * 16);
            int payloadSize = checked((int)U32(data, 8)); int auxSize = checked((int)U32(data, 48));
            byte[] payload = Slice(data, pos, payloadSize);
            byte[] allPixels = payload;
            // Because Parse rejects zlib together with ETRLE, this only inflates a single raw
            // canvas; for example, 100x50 at 16 bits expects 10,000 bytes.
            if ((doc.Flags & 16U) != 0) allPixels = Inflate(payload, checked(PixelCount(doc.CanvasWidth, doc.CanvasHeight) * (doc.Depth / 8)));
            long total = 0;
            for (int index = 0; index < frameCount; index++)
            {
                StiFrame f = new StiFrame();
                if (doc.Etrle)
                {
                    // Entry layout: payload offset u32, byte size u32, signed X and Y, then height
                    // and width as u16.
                    int h = subimagePos + index * 16; f.X = (short)U16(data, h + 8); f.Y = (short)U16(data, h + 10);
                    f.Height = U16(data, h + 12); f.Width = U16(data, h + 14);
                    // The encoded bytes are kept so that Serialize can write an unchanged frame
                    // byte for byte.
                    f.Encoded = Slice(payload, checked((int)U32(data, h)), checked((int)U32(data, h + 4)));
                }
                else { f.Width = doc.CanvasWidth; f.Height = doc.CanvasHeight; }
                int count = PixelCount(f.Width, f.Height); total = checked(total + count);
                // The running total across frames is capped separately from the per-frame limit.
                Need(total <= 128000000L, "Суммарный размер кадров превышает 128 млн пикселей.");
                f.Pixels = new byte[checked(count * (doc.Depth / 8))]; f.Transparent = new byte[count];
                // Without ETRLE, the raw or inflated block must hold exactly the one frame's
                // bytes.
                if (doc.Etrle) Decode(f); else { Need(allPixels.Length == f.Pixels.Length, "Размер пиксельных данных не соответствует размерам картинки."); Buffer.BlockCopy(allPixels, 0, f.Pixels, 0, allPixels.Length); }
                doc.Frames.Add(f);
            }
            byte[] tail = Slice(data, checked(pos + payloadSize), auxSize);
            // Aux is split into records only for ETRLE and only when it holds 16 bytes per frame;
            // 3 frames with a 56-byte block give three records and 8 bytes of AppExtra.
            doc.HasAux = doc.Etrle && auxSize >= frameCount * 16;
            if (doc.HasAux) { for (int index = 0; index < frameCount; index++) doc.Frames[index].Aux = Slice(tail, index * 16, 16); doc.AppExtra = Slice(tail, frameCount * 16, tail.Length - frameCount * 16); }
            else doc.AppExtra = tail;
            doc.Tail = Slice(data, checked(pos + payloadSize + auxSize), data.Length - checked(pos + payloadSize + auxSize));
            return doc;
        }
        /// <summary>
        /// Each row is a run of command bytes ended by 0; the high bit marks a run of transparent
        /// pixels whose length is in the low 7 bits, otherwise that many literal palette indexes
        /// follow. For a 5-wide row, 0x82, 0x03, a, b, c, 0 gives two transparent pixels then a, b,
        /// c; transparent pixels keep index 0.
        /// </summary>
        private static void Decode(StiFrame f)
        { int cursor = 0; byte[] p = f.Encoded; for (int row = 0; row < f.Height; row++) { int x = 0; do { Need(cursor < p.Length, "Оборвана строка ETRLE."); int command=p[cursor++]; if(command==0){Need(x==f.Width,"Длина строки ETRLE не совпадает с шириной кадра.");break;} int count=command&0x7F; Need(count>0 && x+count<=f.Width,"Некорректный прогон ETRLE."); if((command&0x80)!=0) for(int i=0;i<count;i++) f.Transparent[row*f.Width+x+i]=1; else {Need(cursor+count<=p.Length,"Оборван пиксельный прогон ETRLE."); Buffer.BlockCopy(p,cursor,f.Pixels,row*f.Width+x,count); cursor+=count;} x += count; } while(true);} }
        /// <summary>
        /// Runs break whenever transparency changes and at 127 pixels: 300 opaque pixels become
        /// runs of 127, 127 and 46, each followed by its bytes, and every row ends with 0.
        /// </summary>
        public static byte[] Encode(StiFrame f)
        { using(MemoryStream s=new MemoryStream()){for(int row=0;row<f.Height;row++){int x=0;while(x<f.Width){int index=row*f.Width+x;bool transparent=f.Transparent[index]!=0;int count=1;while(x+count<f.Width&&count<127&&((f.Transparent[index+count]!=0)==transparent))count++;s.WriteByte((byte)(count|(transparent?0x80:0)));if(!transparent)s.Write(f.Pixels,index,count);x+=count;}s.WriteByte(0);}return s.ToArray();} }
        /// <summary>
        /// Adler-32 as zlib defines it: two sums modulo 65521, packed high and low.
        /// </summary>
        private static uint Adler(byte[] b) { uint a = 1, c = 0; foreach (byte x in b) { a = (a + x) % 65521U; c = (c + a) % 65521U; } return (c << 16) | a; }
        private static byte[] Inflate(byte[] b, int expected)
        {
            // Requires compression method 8, a header check divisible by 31 and no preset
            // dictionary; the 2 header bytes and the 4-byte trailer are stripped before
            // DeflateStream reads.
            Need(b.Length >= 6 && (b[0]&0x0F)==8 && (((b[0] << 8) + b[1]) % 31) == 0 && (b[1]&0x20)==0, "Некорректный заголовок ZLIB.");
            byte[] o = new byte[expected]; int n = 0;
            // The stream must yield exactly the expected byte count, with nothing left over.
            using (MemoryStream src = new MemoryStream(b, 2, b.Length - 6)) using (DeflateStream z = new DeflateStream(src, CompressionMode.Decompress)) { while(n<expected){int r=z.Read(o,n,expected-n);Need(r>0,"Оборваны данные ZLIB.");n+=r;} Need(z.ReadByte()==-1,"Лишние распакованные данные ZLIB."); }
            // The trailer stores Adler-32 big-endian.
            int offset=b.Length-4; uint expect=((uint)b[offset]<<24)|((uint)b[offset+1]<<16)|((uint)b[offset+2]<<8)|b[offset+3]; Need(Adler(o)==expect,"Контрольная сумма ZLIB не совпадает.");
            return o;
        }
        /// <summary>
        /// leaveOpen keeps the MemoryStream usable after the DeflateStream is disposed, and that
        /// disposal flushes the last block before the trailer is appended.
        /// </summary>
        private static byte[] Deflate(byte[] raw) { using (MemoryStream ms = new MemoryStream()) { ms.WriteByte(0x78); ms.WriteByte(0x9C); using (DeflateStream z = new DeflateStream(ms, CompressionMode.Compress, true)) z.Write(raw, 0, raw.Length); uint a = Adler(raw); ms.WriteByte((byte)(a >> 24)); ms.WriteByte((byte)(a >> 16)); ms.WriteByte((byte)(a >> 8)); ms.WriteByte((byte)a); return ms.ToArray(); } }
        public byte[] Serialize()
        {
            // Returns the loaded array itself, so changing the result also changes Original.
            if (!Dirty && Original != null) return Original;
            byte[] header = (byte[])Header.Clone(); var encoded=new List<byte[]>(); int payloadLength=0;
            // ETRLE frames reuse their loaded bytes unless marked Changed or never encoded; with
            // zlib set each frame's bytes are compressed before being counted.
            foreach(StiFrame f in Frames){ byte[] bytes=Etrle ? (!f.Changed && f.Encoded!=null ? f.Encoded : Encode(f)) : f.Pixels; if((Flags&16U)!=0) bytes=Deflate(bytes); encoded.Add(bytes); payloadLength=checked(payloadLength+bytes.Length); }
            Put32(header,8,(uint)payloadLength);
            // ETRLE rewrites the frame count; otherwise the canvas size comes from the single
            // frame and offset 4 gets its uncompressed byte length.
            if(Etrle) Put16(header,28,Frames.Count); else {Put16(header,22,Frames[0].Width);Put16(header,20,Frames[0].Height);Put32(header,4,(uint)Frames[0].Pixels.Length);}
            // Aux size is AppExtra plus 16 bytes per frame when per-frame records are kept.
            Put32(header,48,(uint)(AppExtra.Length+(HasAux?Frames.Count*16:0)));
            // Output order mirrors Parse; table offsets grow from 0 relative to the payload start,
            // and a frame without Aux gets 16 zero bytes.
            using(MemoryStream ms=new MemoryStream()){using(BinaryWriter w=new BinaryWriter(ms)){w.Write(header);if(Indexed)foreach(Color c in Palette){w.Write(c.R);w.Write(c.G);w.Write(c.B);}if(Etrle){uint cursor=0;for(int i=0;i<Frames.Count;i++){StiFrame f=Frames[i];w.Write(cursor);w.Write((uint)encoded[i].Length);w.Write(f.X);w.Write(f.Y);w.Write((ushort)f.Height);w.Write((ushort)f.Width);cursor+=(uint)encoded[i].Length;}}foreach(byte[] bytes in encoded)w.Write(bytes);if(HasAux)foreach(StiFrame f in Frames)w.Write(f.Aux??new byte[16]);w.Write(AppExtra);w.Write(Tail);w.Flush();return ms.ToArray();}}
        }
        public static void AtomicWrite(string path, byte[] data)
        {
            // The temporary file sits beside the target, since File.Replace needs both files on
            // one volume, and a new GUID name keeps it unique.
            string full=Path.GetFullPath(path);string temporary=full+"."+Guid.NewGuid().ToString("N")+".tmp";
            // Flush(true) pushes the data to disk before the swap, and the finally block removes
            // the temporary file if the swap did not consume it.
            try{using(FileStream stream=new FileStream(temporary,FileMode.CreateNew,FileAccess.Write,FileShare.None)){stream.Write(data,0,data.Length);stream.Flush(true);}if(File.Exists(full))File.Replace(temporary,full,null);else File.Move(temporary,full);}finally{if(File.Exists(temporary))File.Delete(temporary);}
        }
        /// <summary>
        /// Header, palette and frames are cloned, while Original, AppExtra and Tail are shared with
        /// the source.
        /// </summary>
        public StiDocument Clone()
        { StiDocument d=new StiDocument(); d.Header=(byte[])Header.Clone(); d.Original=Original; d.Palette=Palette==null?null:(Color[])Palette.Clone(); d.AppExtra=AppExtra; d.Tail=Tail; d.HasAux=HasAux; d.Dirty=Dirty; foreach(StiFrame f in Frames)d.Frames.Add(f.Clone()); return d; }
        /// <summary>
        /// An aux record with bit 2 of byte 9 set heads a group: byte 8 is the count and byte 7 the
        /// distance back to the start, so frame 10 with 2 and 4 gives frames 8 to 11. Groups past
        /// the frame list are dropped, and a later record with the same start replaces an earlier
        /// one.
        /// </summary>
        public List<AnimationGroup> Groups()
        {
            var groups = new SortedDictionary<int, AnimationGroup>();
            if (!HasAux) return new List<AnimationGroup>();
            for (int i = 0; i < Frames.Count; i++)
            {
                byte[] a = Frames[i].Aux;
                if (a == null || (a[9] & 2) == 0 || a[8] == 0) continue;
                int start = i - a[7], count = a[8];
                if (start >= 0 && start + count <= Frames.Count) groups[start] = new AnimationGroup { Start = start, Count = count, Explicit = true };
            }
            // Implicit grouping uses frame 0's count when no explicit group exists or the group at
            // 0 has that count; 16 frames with count 4 give starts 0, 4, 8 and 12, skipped when
            // the count does not divide the frame count.
            if (Frames.Count > 0 && Frames[0].Aux != null && Frames[0].Aux[8] > 0 && (groups.Count == 0 || (groups.ContainsKey(0) && groups[0].Count == Frames[0].Aux[8])))
            {
                int count = Frames[0].Aux[8];
                if (Frames.Count % count == 0) for (int start = 0; start < Frames.Count; start += count) if (!groups.ContainsKey(start)) groups[start] = new AnimationGroup { Start = start, Count = count };
            }
            return new List<AnimationGroup>(groups.Values);
        }
        /// <summary>
        /// Recomputes Groups on every call; returns null when the frame belongs to no group.
        /// </summary>
        public AnimationGroup GroupAt(int frame) { foreach(AnimationGroup g in Groups()) if (frame>=g.Start && frame<g.Start+g.Count) return g; return null; }
        /// <summary>
        /// The target index is current, or current+1 when after is set; a group containing current
        /// grows by one, and its byte-sized count caps it at 255.
        /// </summary>
        public void Insert(int current, bool after, StiFrame frame)
        { Need(CanInsert && Frames.Count < 65535, "В этот STI нельзя добавить кадр: формат или служебные данные не допускают вставку."); int index=current+(after?1:0); var groups=Groups(); AnimationGroup inGroup=groups.Find(delegate(AnimationGroup g){return current>=g.Start && current<g.Start+g.Count;}); if(inGroup!=null)Need(inGroup.Count<255,"В одном направлении допускается не более 255 кадров."); StiFrame added=frame.Clone(); added.Aux=HasAux?new byte[16]:null; Frames.Insert(index,added);
          // First the group fields of every frame in current's group are cleared, with indexes
          // past the insertion shifted by one; then each group's first frame is rewritten with bit
          // 2 and its count. With groups 0-3 and 4-7, inserting after frame 2 gives group 0 a
          // count of 5 and moves the second group to start 5.
          if(inGroup!=null){Action<AnimationGroup,bool>clear=delegate(AnimationGroup g,bool ins){for(int i=0;i<g.Count;i++){int source=g.Start+i,target=ins&&source>=index?source+1:source;Frames[target].Aux[7]=0;Frames[target].Aux[8]=0;Frames[target].Aux[9]&=unchecked((byte)~2);}};clear(inGroup,true);for(int i=0;i<groups.Count;i++){AnimationGroup g=groups[i];int start=ReferenceEquals(g,inGroup)?g.Start:(g.Start>=index?g.Start+1:g.Start),count=g.Count+(ReferenceEquals(g,inGroup)?1:0);byte[] header=Frames[start].Aux;header[7]=0;header[8]=(byte)count;header[9]=(byte)(header[9]|2);}}Dirty=true;}
        /// <summary>
        /// Scales a masked field to 0..255 with rounding: mask 0x1F and value 16 give
        /// (16*255+15)/31 = 132.
        /// </summary>
        private static int Channel(uint value, uint mask) { if(mask==0)return 0; int shift=0; while((mask&1)==0){mask>>=1;shift++;} return (int)((((value>>shift)&mask)*255U+mask/2)/mask); }
        /// <summary>
        /// The inverse of Channel: 132 with mask 0x1F gives (132*31+127)/255 = 16, shifted back to
        /// the mask's position.
        /// </summary>
        internal static uint Pack(int channel,uint mask){if(mask==0)return 0;int shift=0;while((mask&1)==0){mask>>=1;shift++;}return (uint)(channel*(int)mask+127)/255U<<shift;}
        public Bitmap Render(int index,bool hideZero){StiFrame f=Frames[index];return RenderBuffers(f.Width,f.Height,f.Pixels,f.Transparent,hideZero);}
        /// <summary>
        /// Indexed transparent pixels show palette entry 0; with hideZero they and index 0 lose
        /// alpha. RGB alpha comes from the mask when flag 2 is set, the key value is cleared when
        /// flag 1 is set, and without hideZero everything is opaque. Rows are copied one at a time
        /// because the stride can exceed width*4.
        /// </summary>
        internal Bitmap RenderBuffers(int width,int height,byte[] source,byte[] transparent,bool hideZero){Bitmap bitmap=new Bitmap(width,height,PixelFormat.Format32bppArgb);int[] argb=new int[width*height];uint red=Indexed?0:U32(Header,24),green=Indexed?0:U32(Header,28),blue=Indexed?0:U32(Header,32),alpha=Indexed?0:U32(Header,36);for(int p=0;p<argb.Length;p++){if(Indexed){int value=source[p];bool clear=transparent[p]!=0||(hideZero&&value==0);Color c=Palette[transparent[p]!=0?0:value];argb[p]=hideZero&&clear?c.ToArgb()&0xFFFFFF:c.ToArgb();}else{uint value=U16(source,p*2);int a=(Flags&2)!=0&&alpha!=0?Channel(value,alpha):255;if(hideZero&&(Flags&1)!=0&&value==U32(Header,12))a=0;if(!hideZero)a=255;argb[p]=(a<<24)|(Channel(value,red)<<16)|(Channel(value,green)<<8)|Channel(value,blue);}}BitmapData data=bitmap.LockBits(new Rectangle(0,0,width,height),ImageLockMode.WriteOnly,PixelFormat.Format32bppArgb);try{for(int y=0;y<height;y++)Marshal.Copy(argb,y*width,IntPtr.Add(data.Scan0,y*data.Stride),width);}finally{bitmap.UnlockBits(data);}return bitmap;}
        /// <summary>
        /// Drawing with SourceCopy into a 32bpp bitmap keeps the source alpha. For indexed files,
        /// alpha below 128 or palette entry 0's RGB becomes transparent; other colours take the
        /// nearest entry from 1 to 255 by squared RGB distance, cached per colour. For RGB files
        /// the channels are packed, alpha is added when flag 2 is set, and the key value is used
        /// when alpha is below 128 with flag 1. Changed makes Serialize encode the frame.
        /// </summary>
        public StiFrame Import(Bitmap image, short x, short y)
        { int count=PixelCount(image.Width,image.Height); Need(image.Width<=65535&&image.Height<=65535,"Размер картинки превышает поле STI."); StiFrame f=new StiFrame{Width=image.Width,Height=image.Height,X=x,Y=y,Pixels=new byte[count*(Depth/8)],Transparent=new byte[count],Changed=true}; using(Bitmap source=new Bitmap(image.Width,image.Height,PixelFormat.Format32bppArgb)){using(Graphics g=Graphics.FromImage(source)){g.CompositingMode=System.Drawing.Drawing2D.CompositingMode.SourceCopy;g.DrawImageUnscaled(image,0,0);}BitmapData data=source.LockBits(new Rectangle(0,0,source.Width,source.Height),ImageLockMode.ReadOnly,PixelFormat.Format32bppArgb);int[] argb=new int[count];try{for(int row=0;row<source.Height;row++)Marshal.Copy(IntPtr.Add(data.Scan0,row*data.Stride),argb,row*source.Width,source.Width);}finally{source.UnlockBits(data);}var colorCache=new Dictionary<int,byte>();for(int p=0;p<count;p++){Color c=Color.FromArgb(argb[p]);if(Indexed){if(c.A<128||(c.ToArgb()&0xFFFFFF)==(Palette[0].ToArgb()&0xFFFFFF))f.Transparent[p]=1;else{int key=c.ToArgb()&0xFFFFFF;byte index;if(!colorCache.TryGetValue(key,out index)){int best=int.MaxValue,found=1;for(int i=1;i<256;i++){Color candidate=Palette[i];int distance=(c.R-candidate.R)*(c.R-candidate.R)+(c.G-candidate.G)*(c.G-candidate.G)+(c.B-candidate.B)*(c.B-candidate.B);if(distance<best){best=distance;found=i;if(best==0)break;}}index=(byte)found;colorCache[key]=index;}f.Pixels[p]=index;}}else{uint value=Pack(c.R,U32(Header,24))|Pack(c.G,U32(Header,28))|Pack(c.B,U32(Header,32));if((Flags&2)!=0)value|=Pack(c.A,U32(Header,36));if(c.A<128&&(Flags&1)!=0)value=U32(Header,12);Put16(f.Pixels,p*2,(int)value);}}}return f;}
    }
    /// <summary>Строка сессии JSD: документ, выбранные индексы и простая история с ограничением памяти.</summary>
    public sealed class JsdSession
    {
        /// <summary>
        /// Selected indexes Structures and Tile indexes the tiles of the selected structure.
        /// </summary>
        public JsdDocument Document; public int Selected, Tile; public string PathName, StiPath; public StiDocument Graphic;
        /// <summary>
        /// revision identifies the current state and savedRevision the saved one; nextRevision only
        /// grows, so a change made after undoing never reuses the saved number.
        /// </summary>
        private readonly List<UndoState> undo = new List<UndoState>(); private int revision, savedRevision, nextRevision; private long undoBytes;
        public bool Modified { get { return Document!=null && revision!=savedRevision; } }
        public bool CanUndo { get { return undo.Count>0; } }
        public string UndoName { get { return CanUndo ? undo[undo.Count-1].Name : ""; } }
        private sealed class UndoState { public JsdDocument Document; public int Selected, Tile, Revision; public string Name; public long Size; }
        public void Open(string path)
        {
            Document=JsdDocument.Load(path); PathName=Path.GetFullPath(path);
            // Opening resets the selection, the history and all revision counters before looking
            // for the graphic.
            Selected=FirstDefined(); Tile=0; undo.Clear(); undoBytes=0; revision=savedRevision=nextRevision=0; Graphic=null; StiPath=null; GraphicNote="";
            string sti=FindSti(PathName);
            // A damaged graphic does not stop the JSD from opening; its error becomes the note.
            if(sti!=null) try{SetGraphic(sti);}catch(Exception e){GraphicNote="Графика "+Path.GetFileName(sti)+" не прочитана: "+e.Message;}else GraphicNote="Графика не найдена рядом с JSD — откройте STI вручную.";
        }
        /// <summary>
        /// Index of the first non-null structure, or 0 when none is defined.
        /// </summary>
        private int FirstDefined(){for(int i=0;i<Document.Count;i++)if(Document.Structures[i]!=null)return i;return 0;}
        /// <summary>
        /// A frame count that differs from the structure count only sets a note; the graphic is
        /// still used.
        /// </summary>
        public void SetGraphic(string path){StiDocument sti=StiDocument.Load(path);Graphic=sti;StiPath=Path.GetFullPath(path);GraphicNote="";if(Document!=null&&sti.Frames.Count!=Document.Count)GraphicNote="Кадров STI: "+sti.Frames.Count+", структур JSD: "+Document.Count+". Показ по правилу движка (шаг "+FrameStep()+").";}
        /// <summary>
        /// With 32 frames and 8 structures the step is 4; 30 frames and 8 structures fall back to
        /// 1.
        /// </summary>
        public int FrameStep(){if(Graphic==null||Document==null||Document.Count==0)return 1;int frames=Graphic.Frames.Count;if(frames==Document.Count)return 1;if(frames%Document.Count==0)return frames/Document.Count;return 1;}
        /// <summary>
        /// With step 4, structure 3 maps to frame 12; the result is clamped to the frame list, and
        /// is -1 when there are no frames.
        /// </summary>
        public int FrameFor(int structureIndex){if(Graphic==null||Graphic.Frames.Count==0)return -1;int step=FrameStep();int index=step>1?structureIndex*step:structureIndex;return Math.Max(0,Math.Min(index,Graphic.Frames.Count-1));}
        /// <summary>
        /// Looks for the same base name with .sti beside the JSD, then in each subdirectory of its
        /// parent, sorted case-insensitively; the first hit wins.
        /// </summary>
        public static string FindSti(string jsdPath)
        {
            string path=Path.GetFullPath(jsdPath);
            string directory=Path.GetDirectoryName(path), name=Path.GetFileNameWithoutExtension(path)+".sti";
            string direct=Path.Combine(directory,name);if(File.Exists(direct))return direct;
            string parent=Path.GetDirectoryName(directory);
            if(parent!=null){List<string> dirs=new List<string>(Directory.GetDirectories(parent));dirs.Sort(StringComparer.OrdinalIgnoreCase);foreach(string dir in dirs){string candidate=Path.Combine(dir,name);if(File.Exists(candidate))return candidate;}}
            return null;
        }
        /// <summary>
        /// The pre-change clone is the undo snapshot; if the operation throws, the document and
        /// selection are restored and no entry is added.
        /// </summary>
        public void Change(string name,Action<JsdDocument>operation)
        {
            JsdDocument before=Document.Clone();int selected=Selected,tile=Tile;
            try{operation(Document);}catch{Document=before;Selected=selected;Tile=tile;throw;}
            // Rough memory estimate for one snapshot, used only to bound the history.
            long size=before.DataSize+(before.Aux!=null?before.Aux.Length*16:0)+before.TileLocs.Count*2+64;
            undo.Add(new UndoState{Document=before,Selected=selected,Tile=tile,Revision=revision,Name=name,Size=size}); undoBytes+=size;
            // Drops the oldest entries while there are more than 32 or they exceed 64 MiB, but
            // always keeps the newest one.
            while(undo.Count>1&&(undo.Count>32||undoBytes>64L*1024*1024)){undoBytes-=undo[0].Size;undo.RemoveAt(0);}
            Document.Dirty=true; revision=nextRevision=nextRevision+1;
        }
        /// <summary>
        /// Restoring the stored revision lets undoing back to the saved state clear Modified.
        /// </summary>
        public void Undo(){if(!CanUndo)return;UndoState old=undo[undo.Count-1];undo.RemoveAt(undo.Count-1);undoBytes-=old.Size;Document=old.Document;Selected=old.Selected;Tile=old.Tile;revision=old.Revision;}
        /// <summary>
        /// After writing, the saved bytes become Original and the revision is marked saved.
        /// </summary>
        public void Save(string path){byte[] bytes=Document.Serialize();StiDocument.AtomicWrite(path,bytes);Document.Original=bytes;Document.Dirty=false;savedRevision=revision;PathName=Path.GetFullPath(path);}
        public JsdStructure Current { get { return Document!=null && Selected>=0 && Selected<Document.Count ? Document.Structures[Selected] : null; } }
        /// <summary>
        /// Tile is clamped to the current structure's tile range.
        /// </summary>
        public JsdTile CurrentTile { get { JsdStructure s=Current;return s==null||s.Tiles.Count==0?null:s.Tiles[Math.Max(0,Math.Min(Tile,s.Tiles.Count-1))]; } }
        /// <summary>
        /// Message set by Open and SetGraphic; empty when there is nothing to report.
        /// </summary>
        public string GraphicNote="";
    }
}
