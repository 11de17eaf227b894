/*
 * Shows one frame of a document as a zoomed bitmap on a checkerboard inside a scrollable control,
 * and draws isometric diamonds over it at the tile positions of a structure. SetImage stores the
 * document, frame index and structure, renders the bitmap and, if AutoFit is set, picks a zoom.
 * UpdateExtent then derives two rectangles in image pixels. Focus is the frame, or the union of
 * all frames when offsets apply. World is focus grown to hold every diamond. These size the scroll
 * area, and Origin and ImageRect map image coordinates to screen pixels from them. Every setter
 * that changes zoom, offsets or tiles reruns UpdateExtent before repainting. ProfileGrid paints 25
 * bytes as a 5×5 grid, one bit per layer, and reports clicks and hover text through callbacks.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace JsdEditor
{
    // Холст предпросмотра: изображение в масштабе, начала тайлов помечены ромбами.
    public sealed class GraphicCanvas : ScrollableControl
    {
        /// <summary>
        /// Bitmap owned by this control: disposed when SetImage replaces it and in Dispose. While
        /// it is null, OnPaint shows only the placeholder text.
        /// </summary>
        Bitmap image;
        StiDocument document;
        JsdStructure structure;
        /// <summary>
        /// Index into document.Frames. It is stored even when out of range, but then image stays
        /// null and UpdateExtent and OnPaint return before reading it.
        /// </summary>
        int frame;
        /// <summary>
        /// Never below 0.05 through the Zoom setter. FitZoom keeps its own result within 0.25–4.
        /// </summary>
        float zoom = 1f;
        bool useOffsets = true;
        bool hideZero = true;
        bool showTiles = true;
        /// <summary>
        /// -1 means no highlight. Any value outside the structure's tile range is simply not drawn.
        /// </summary>
        int highlight = -1;
        /// <summary>
        /// When true, each SetImage that yields a bitmap overwrites zoom with FitZoom, bypassing
        /// the setter.
        /// </summary>
        internal bool AutoFit = true;
        /// <summary>
        /// Both are in unscaled image pixels and empty while there is no image. Focus is what the
        /// view centres on; world also covers the diamonds.
        /// </summary>
        Rectangle world, focus;

        public GraphicCanvas()
        {
            DoubleBuffered = true;
            AutoScroll = true;
            BackColor = Theme.Canvas;
            Dock = DockStyle.Fill;
            SetStyle(ControlStyles.ResizeRedraw, true);
        }

        public float Zoom
        {
            get { return zoom; }
            set
            {
                // Clamps tiny or negative zooms to 0.05 so scaled sizes stay positive.
                zoom = value < 0.05f ? 0.05f : value;
                UpdateExtent();
                Invalidate();
            }
        }

        public bool UseOffsets
        {
            get { return useOffsets; }
            set
            {
                useOffsets = value;
                UpdateExtent();
                Invalidate();
            }
        }

        public bool ShowTiles
        {
            get { return showTiles; }
            set
            {
                showTiles = value;
                UpdateExtent();
                Invalidate();
            }
        }

        internal int HighlightTile
        {
            get { return highlight; }
            set
            {
                highlight = value;
                Invalidate();
            }
        }

        internal float FitZoom()
        {
            if (document == null || image == null) return zoom;
            StiFrame current = document.Frames[frame];
            // The 96 px is the 48 px margin on each side used by Origin and UpdateExtent. Only the
            // current frame's size counts, not the focus union. Example: client 800×600 with a
            // 200×100 frame gives min(704/200, 504/100) = 3.52. Math.Max(1, …) avoids dividing by
            // a zero size.
            float fit = Math.Min((ClientSize.Width - 96f) / Math.Max(1, current.Width),
                (ClientSize.Height - 96f) / Math.Max(1, current.Height));
            return Math.Max(0.25f, Math.Min(4f, fit));
        }

        public void SetImage(StiDocument doc, int selected, bool hide, JsdStructure s)
        {
            hideZero = hide;
            document = doc;
            frame = selected;
            structure = s;
            // The previous bitmap is released before the new one is made. A null document or an
            // out-of-range index leaves image null.
            if (image != null) image.Dispose();
            image = doc == null || selected < 0 || selected >= doc.Frames.Count
                ? null
                : doc.Render(selected, hide);
            if (AutoFit && image != null)
                zoom = FitZoom();
            UpdateExtent();
            Invalidate();
        }

        private void UpdateExtent()
        {
            if (document == null || image == null)
            {
                world = Rectangle.Empty;
                focus = Rectangle.Empty;
                AutoScrollMinSize = Size.Empty;
                return;
            }
            // This local shadows the field, so the field is read through this.frame.
            StiFrame frame = document.Frames[this.frame];
            // Without offsets the frame sits at image (0,0), where ImageRect draws it.
            focus = useOffsets && document.Etrle
                ? new Rectangle(frame.X, frame.Y, frame.Width, frame.Height)
                : new Rectangle(0, 0, frame.Width, frame.Height);
            // With several frames the focus is their union, so it is the same whichever frame is
            // selected, and Origin puts image (0,0) at the same screen point for each frame.
            if (useOffsets && document.Etrle && document.Frames.Count > 1)
            {
                int left = int.MaxValue;
                int top = int.MaxValue;
                int right = int.MinValue;
                int bottom = int.MinValue;
                foreach (StiFrame item in document.Frames)
                {
                    left = Math.Min(left, item.X);
                    top = Math.Min(top, item.Y);
                    right = Math.Max(right, item.X + item.Width);
                    bottom = Math.Max(bottom, item.Y + item.Height);
                }
                focus = Rectangle.FromLTRB(left, top, right, bottom);
            }

            world = focus;
            if (useOffsets)
            {
                // The base diamond spans ±20 by ±10 around the tile origin. World is grown a few
                // pixels past that, at 24/14 on the low side and 25/15 on the high side.
                Point origin = TileShift();
                world = Rectangle.FromLTRB(
                    Math.Min(world.Left, origin.X - 24),
                    Math.Min(world.Top, origin.Y - 14),
                    Math.Max(world.Right, origin.X + 25),
                    Math.Max(world.Bottom, origin.Y + 15));
                if (showTiles && structure != null)
                {
                    foreach (JsdTile tile in structure.Tiles)
                    {
                        // Same isometric projection as TileCenter, but unscaled. Tile (1,0) lands
                        // at origin + (20,10) and tile (0,1) at origin + (−20,10).
                        int x = (tile.X - tile.Y) * 20 + origin.X;
                        int y = (tile.X + tile.Y) * 10 + origin.Y;
                        world = Rectangle.FromLTRB(
                            Math.Min(world.Left, x - 24),
                            Math.Min(world.Top, y - 14),
                            Math.Max(world.Right, x + 25),
                            Math.Max(world.Bottom, y + 15));
                    }
                }
            }

            // These pads are how far world reaches past focus on each side. Example: at zoom 2, a
            // 100-wide focus with world 10 px further left gives a scroll width of 200 + 20 + 96 =
            // 316.
            int leftPad = Math.Max(0, focus.X - world.X);
            int topPad = Math.Max(0, focus.Y - world.Y);
            int rightPad = Math.Max(0, world.Right - focus.Right);
            int bottomPad = Math.Max(0, world.Bottom - focus.Bottom);
            Size size = new Size(
                ScaledSize(focus.Width) + Scaled(leftPad + rightPad) + 96,
                ScaledSize(focus.Height) + Scaled(topPad + bottomPad) + 96);
            if (AutoScrollMinSize != size)
                AutoScrollMinSize = size;
        }

        static void DrawChecker(Graphics g, Rectangle dest)
        {
            // A zero or negative size would make an empty clip, so nothing is drawn.
            if (dest.Width <= 0 || dest.Height <= 0) return;
            using (Brush light = new SolidBrush(Theme.CheckerA))
            using (Brush dark = new SolidBrush(Theme.CheckerB))
            {
                // Clipping trims the last partial 8 px squares at the right and bottom edges. The
                // clip is reset afterwards because OnPaint then draws the border one pixel outside
                // dest.
                g.SetClip(dest);
                for (int y = dest.Y; y < dest.Bottom; y += 8)
                    for (int x = dest.X; x < dest.Right; x += 8)
                        g.FillRectangle(((x - dest.X) / 8 + (y - dest.Y) / 8) % 2 == 0 ? light : dark, x, y, 8, 8);
                g.ResetClip();
            }
        }

        int Scaled(int value)
        {
            // Rounds halves away from zero: 15 × 1.5 = 22.5 gives 23, and −2.5 gives −3.
            return (int)Math.Round((double)value * zoom, MidpointRounding.AwayFromZero);
        }

        int ScaledSize(int value)
        {
            // Keeps a frame of width or height 0 as a 1 px rectangle on screen.
            return Math.Max(1, Scaled(value));
        }

        /// <summary>
        /// Screen point of image coordinate (0,0). Focus is centred when it fits, otherwise it sits
        /// 48 px in, plus the part of world left of or above it. AutoScrollPosition is negative
        /// while scrolled.
        /// </summary>
        Point Origin()
        {
            int documentWidth = ScaledSize(focus.Width);
            int documentHeight = ScaledSize(focus.Height);
            // Example: client width 800, focus 100 wide at zoom 2 gives 200, so the centred x is
            // 300 and max(48 + pad, 300) = 300 when there is no pad.
            int x = Math.Max(48 + Scaled(Math.Max(0, focus.X - world.X)), (ClientSize.Width - documentWidth) / 2);
            int y = Math.Max(48 + Scaled(Math.Max(0, focus.Y - world.Y)), (ClientSize.Height - documentHeight) / 2);
            // Subtracting the scaled focus corner places image coordinate focus.X at x. With
            // focus.X = −30 at zoom 2, the origin sits 60 px right of x.
            return new Point(
                x + AutoScrollPosition.X - Scaled(focus.X),
                y + AutoScrollPosition.Y - Scaled(focus.Y));
        }

        Rectangle ImageRect()
        {
            Point origin = Origin();
            StiFrame frame = document.Frames[this.frame];
            // The result is in screen pixels, with the scaled frame size. OnPaint stretches the
            // whole bitmap into it.
            int frameX = useOffsets && document.Etrle ? Scaled(frame.X) : 0;
            int frameY = useOffsets && document.Etrle ? Scaled(frame.Y) : 0;
            return new Rectangle(origin.X + frameX, origin.Y + frameY,
                ScaledSize(frame.Width), ScaledSize(frame.Height));
        }

        //--- геометрия показа
        internal Rectangle PlacedRect() { return ImageRect(); }

        /// <summary>
        /// Screen point of the base tile. It is the same point c that OnPaint uses for the yellow
        /// diamond.
        /// </summary>
        internal Point BaseCenter()
        {
            Point origin = Origin();
            Point shift = TileShift();
            return new Point(origin.X + Scaled(shift.X), origin.Y + Scaled(shift.Y));
        }

        //--- начало тайла: у мобилей и трупов — без смещения, у прочего смещено на (+20;+10).
        private Point TileShift()
        {
            // A null structure counts as neither mobile nor corpse, so it gets the (20,10) shift.
            return structure == null || !structure.MobileOrCorpse ? new Point(20, 10) : Point.Empty;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            // With no bitmap, the second hint line depends only on whether a document was
            // supplied.
            if (image == null)
            {
                using (Font title = Theme.Font(24f, FontStyle.Bold))
                using (Font hint = Theme.Font(11f, FontStyle.Regular))
                {
                    Rectangle rect = new Rectangle(20, Height / 2 - 80, Width - 40, 50);
                    TextRenderer.DrawText(g, "JSD EDITOR", title, rect, Theme.Text,
                        TextFormatFlags.HorizontalCenter);
                    rect.Y += 62;
                    TextRenderer.DrawText(g,
                        document == null
                            ? "Графика не найдена — откройте STI кнопкой «Графика…»"
                            : "Откройте JSD или перетащите файл в окно",
                        hint, rect, Theme.Muted, TextFormatFlags.HorizontalCenter);
                    rect.Y += 32;
                    TextRenderer.DrawText(g,
                        "структуры  /  тайлы  /  профиль видимости  /  флаги",
                        hint, rect, Theme.Muted, TextFormatFlags.HorizontalCenter);
                }
                return;
            }

            Rectangle dest = ImageRect();
            DrawChecker(g, dest);
            using (Pen border = new Pen(Theme.Border))
                g.DrawRectangle(border, dest.X - 1, dest.Y - 1, dest.Width + 1, dest.Height + 1);
            // Nearest-neighbour scaling keeps source pixels as hard-edged blocks when zoomed. The
            // half pixel offset makes pixel centres line up, so edge rows and columns are not cut
            // in half.
            g.InterpolationMode = InterpolationMode.NearestNeighbor;
            g.PixelOffsetMode = PixelOffsetMode.Half;
            g.DrawImage(image, dest, 0, 0, image.Width, image.Height, GraphicsUnit.Pixel);

            // Without offsets there is no tile geometry, so neither diamonds nor the highlight are
            // drawn.
            if (useOffsets)
            {
                Point origin = Origin();
                Point shift = TileShift();
                Point c = new Point(origin.X + Scaled(shift.X), origin.Y + Scaled(shift.Y));
                if (showTiles && structure != null)
                {
                    foreach (JsdTile tile in structure.Tiles)
                    {
                        // Tile (0,0) is skipped because the crossed base diamond is drawn at c
                        // after the loop, on top of the others.
                        if (tile.X == 0 && tile.Y == 0) continue;
                        DrawDiamond(g, TileCenter(c, tile.X, tile.Y), Color.FromArgb(210, 96, 200, 255), false);
                    }
                    DrawDiamond(g, c, Color.FromArgb(230, 255, 214, 64), true);
                }
                else
                {
                    DrawDiamond(g, c, Color.FromArgb(230, 255, 214, 64), true);
                }

                // The highlight is painted last, above every diamond. Indices outside the tile
                // list are ignored.
                if (structure != null && highlight >= 0 && highlight < structure.Tiles.Count)
                {
                    JsdTile t = structure.Tiles[highlight];
                    DrawHighlight(g, TileCenter(c, t.X, t.Y));
                }
            }
        }

        private void DrawHighlight(Graphics g, Point center)
        {
            // Same 20×10 half-extents as DrawDiamond, but filled with translucent accent colour.
            Point t = new Point(center.X, center.Y - Scaled(10));
            Point r = new Point(center.X + Scaled(20), center.Y);
            Point b = new Point(center.X, center.Y + Scaled(10));
            Point l = new Point(center.X - Scaled(20), center.Y);
            Point[] pts = { t, r, b, l };
            using (Brush fill = new SolidBrush(Color.FromArgb(110, Theme.Accent)))
            using (Pen pen = new Pen(Theme.Accent, 2.6f))
            {
                g.FillPolygon(fill, pts);
                g.DrawPolygon(pen, pts);
            }
        }

        private Point TileCenter(Point origin, int dx, int dy)
        {
            // Example: tile (2,1) at zoom 1 lies at origin + (20, 30).
            return new Point(origin.X + Scaled((dx - dy) * 20), origin.Y + Scaled((dx + dy) * 10));
        }

        private void DrawDiamond(Graphics g, Point center, Color color, bool cross)
        {
            Point t = new Point(center.X, center.Y - Scaled(10));
            Point r = new Point(center.X + Scaled(20), center.Y);
            Point b = new Point(center.X, center.Y + Scaled(10));
            Point l = new Point(center.X - Scaled(20), center.Y);
            Point[] pts = { t, r, b, l };
            using (Pen shadow = new Pen(Color.FromArgb(170, 0, 0, 0), 3f))
            using (Pen pen = new Pen(color, 1.6f))
            using (Pen inner = new Pen(Color.FromArgb(235, 255, 255, 255), 1.4f))
            {
                // The 3 px dark pen is drawn first and the thinner coloured pen over it, which
                // leaves a dark outline on every background. The cross lines follow the same
                // order.
                g.DrawPolygon(shadow, pts);
                g.DrawPolygon(pen, pts);
                if (cross)
                {
                    g.DrawLine(shadow, t, b);
                    g.DrawLine(shadow, l, r);
                    g.DrawLine(inner, t, b);
                    g.DrawLine(inner, l, r);
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            // Only the bitmap is owned here. Document and structure belong to the caller.
            if (disposing && image != null) image.Dispose();
            base.Dispose(disposing);
        }
    }

    // Профиль видимости 5×5: ячейка показывает бит текущего слоя,
    // щелчок сообщает индекс ячейки.
    public sealed class ProfileGrid : Control
    {
        /// <summary>
        /// Indexed x*5 + y (column by column), so at least 25 bytes are read. Null paints every
        /// cell as off.
        /// </summary>
        byte[] shape;
        /// <summary>
        /// Bit number tested with 1 &lt;&lt; layer. Values 8–31 select no bit of a byte, so every
        /// cell reads empty.
        /// </summary>
        int layer;
        /// <summary>
        /// Cell index under the mouse, or -1.
        /// </summary>
        int hover = -1;

        public ProfileGrid()
        {
            Size = new Size(140, 140);
            DoubleBuffered = true;
            Cursor = Cursors.Hand;
            TabStop = false;
        }

        public byte[] Shape { get { return shape; } set { shape = value; Invalidate(); } }
        public int Layer { get { return layer; } set { layer = value; Invalidate(); } }
        /// <summary>
        /// Receives the x*5 + y index of a left click. The grid never changes shape itself. It
        /// repaints when Shape or Layer is assigned, or when the hover changes.
        /// </summary>
        public Action<int> CellToggled;
        /// <summary>
        /// Gets a status line for the hovered cell, or null when there is none.
        /// </summary>
        public Action<string> Hovered;

        /// <summary>
        /// Square cells from the smaller side: 140×140 gives 28 px cells.
        /// </summary>
        int Cell { get { return Math.Min(Width, Height) / 5; } }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            int cell = Cell;
            using (Brush on = new SolidBrush(Theme.Accent),
                         off = new SolidBrush(Theme.Field),
                         focus = new SolidBrush(Theme.Hover))
            using (Pen border = new Pen(Theme.Border))
            {
                for (int y = 0; y < 5; y++)
                {
                    for (int x = 0; x < 5; x++)
                    {
                        // Column by column: column 1, row 2 is index 7.
                        int index = x * 5 + y;
                        bool set = shape != null && (shape[index] & (1 << layer)) != 0;
                        Rectangle r = new Rectangle(x * cell, y * cell, cell, cell);
                        // A set bit always shows the accent colour. The hover tint appears only on
                        // empty cells.
                        g.FillRectangle(set ? on : (index == hover ? focus : off),
                            r.X + 1, r.Y + 1, r.Width - 2, r.Height - 2);
                        g.DrawRectangle(border, r.X, r.Y, r.Width - 1, r.Height - 1);
                    }
                }
            }
        }

        int IndexAt(Point p)
        {
            int cell = Cell;
            int x = p.X / cell;
            int y = p.Y / cell;
            // Points past the fifth column or row, when the control is larger than five cells, map
            // to -1.
            return x < 0 || y < 0 || x >= 5 || y >= 5 ? -1 : x * 5 + y;
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            int index = IndexAt(e.Location);
            if (e.Button == MouseButtons.Left && index >= 0 && CellToggled != null)
                CellToggled(index);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            int index = IndexAt(e.Location);
            // Leaves early while still inside the same cell, so there is no repaint or callback on
            // every move.
            if (index == hover) return;
            hover = index;
            Invalidate();
            if (Hovered != null)
            {
                if (index < 0 || shape == null) { Hovered(null); return; }
                // Column and row are recovered as index/5 and index%5, the inverse of x*5 + y,
                // alongside the byte in hex and whether the current layer bit is set.
                Hovered(string.Format("Ячейка X {0}, Y {1}   ·   значение 0x{2:X2}   ·   слой {3} {4}",
                    index / 5, index % 5, shape[index], layer,
                    (shape[index] & (1 << layer)) != 0 ? "заполнен" : "пуст"));
            }
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            // Leaving clears both the hover tint and the status text.
            hover = -1;
            Invalidate();
            if (Hovered != null) Hovered(null);
        }
    }
}
