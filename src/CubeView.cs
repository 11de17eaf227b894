/*
 * Draws a JsdStructure as an orthographic stack of unit cubes in a WinForms control and lets the
 * mouse rotate and zoom it. SetStructure expands each tile's 5×5 grid of level bitmasks into a
 * flat cube list. OnPaint first outlines each tile's footprint, then depth-sorts the cubes and
 * paints them back to front through Project, with back-face culling and simple per-face shading.
 * Project and the mouse handlers share the yaw, pitch and scale fields: the handlers only change
 * those fields and request a repaint, and Fit recomputes scale from the cube bounds.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace JsdEditor
{
    public sealed class CubeView : Control
    {
        /// <summary>
        /// One unit cube spanning [U,U+1]×[V,V+1]×[W,W+1] in cell units; Sel marks the cubes that
        /// belong to the selected tile.
        /// </summary>
        private struct Cube
        {
            public float U, V;  // IJ plane
            public float W;     // world Z (level)
            public int Level;
            public bool Sel;
        }

        private readonly List<Cube> cubes = new List<Cube>();
        private JsdStructure structure;
        /// <summary>
        /// Index into structure.Tiles of the highlighted tile; the initial -1 matches no tile.
        /// </summary>
        private int selected = -1;
        /// <summary>
        /// yaw and pitch are radians used by Project; scale is pixels per cube edge.
        /// </summary>
        private float yaw = 0.7f, pitch = 0.5f, scale = 8f;
        private bool dragging;
        private Point last;

        /// <summary>
        /// Corner indices into the eight points built in OnPaint: 0–3 form the bottom square at W
        /// and 4–7 the same corners at W+1. The order is top, V side, U+1 side, V+1 side, U side,
        /// bottom, and Normals must keep that same order.
        /// </summary>
        private static readonly int[][] Faces = {
            new[] { 4, 5, 6, 7 }, new[] { 0, 1, 5, 4 }, new[] { 1, 2, 6, 5 },
            new[] { 2, 3, 7, 6 }, new[] { 3, 0, 4, 7 }, new[] { 0, 3, 2, 1 }
        };
        private static readonly float[][] Normals = {
            new float[] { 0, 0, 1 }, new float[] { 0, -1, 0 }, new float[] { 1, 0, 0 },
            new float[] { 0, 1, 0 }, new float[] { -1, 0, 0 }, new float[] { 0, 0, -1 }
        };
        /// <summary>
        /// Indexed by Cube.Level, so the four colors line up with the four level bits read in
        /// SetStructure.
        /// </summary>
        private static readonly Color[] LevelColors = {
            Color.FromArgb(108, 214, 192), Color.FromArgb(96, 160, 255),
            Color.FromArgb(186, 120, 255), Color.FromArgb(255, 190, 80)
        };

        public CubeView()
        {
            // Project centers the view on Width/2 and Height/2, so every resize must repaint the
            // whole client area; ResizeRedraw does that and double buffering keeps the repaint
            // from flickering.
            DoubleBuffered = true;
            BackColor = Theme.Canvas;
            Cursor = Cursors.Hand;
            TabStop = false;
            SetStyle(ControlStyles.ResizeRedraw, true);
        }

        /// <summary>
        /// Number of unit cubes built by the last SetStructure call.
        /// </summary>
        internal int CubeCount { get { return cubes.Count; } }

        public void SetStructure(JsdStructure s, int sel)
        {
            // Only a different structure object triggers Fit, so changing the selection within the
            // same structure keeps the user's zoom.
            bool refit = !ReferenceEquals(structure, s);
            structure = s;
            selected = sel;
            cubes.Clear();
            if (s != null)
                for (int t = 0; t < s.Tiles.Count; t++)
                {
                    JsdTile tile = s.Tiles[t];
                    // Shape holds 25 entries in row-major order (i*5+j), and bits 0–3 of each
                    // entry mark which levels hold a cube. For example, an entry of 5 (binary 101)
                    // yields cubes at levels 0 and 2.
                    for (int i = 0; i < 5; i++)
                        for (int j = 0; j < 5; j++)
                        {
                            int m = tile.Shape[i * 5 + j];
                            // The -2 offset centers each tile on X*5: for tile X=1, cell i=0 gives
                            // U=3 and i=4 gives U=7.
                            for (int k = 0; k < 4; k++)
                                if ((m & (1 << k)) != 0)
                                    cubes.Add(new Cube
                                    {
                                        U = tile.X * 5 + i - 2,
                                        V = tile.Y * 5 + j - 2,
                                        W = k,
                                        Level = k,
                                        Sel = t == sel
                                    });
                        }
                }
            if (refit) Fit();
            Invalidate();
        }

        private void Fit()
        {
            // With no cubes there are no bounds to measure, so scale falls back to the constructor
            // default.
            if (cubes.Count == 0) { scale = 8f; return; }
            float minU = float.MaxValue, maxU = float.MinValue;
            float minV = float.MaxValue, maxV = float.MinValue;
            foreach (Cube c in cubes)
            {
                minU = Math.Min(minU, c.U); maxU = Math.Max(maxU, c.U + 1);
                minV = Math.Min(minV, c.V); maxV = Math.Max(maxV, c.V + 1);
            }
            // The extent is the larger span of U or V, never below one tile's 5 cells, and the
            // divisor adds 5 cells of margin. Example: a single tile in a 300×200 control gives
            // 200/(5+5) = 20 pixels per cell, which lies inside the 2–40 clamp.
            float extent = Math.Max(Math.Max(maxU - minU, maxV - minV), 5);
            scale = Math.Max(2f, Math.Min(40f, Math.Min(Width, Height) / (extent + 5)));
        }

        /// <summary>
        /// Rotates (u,v) about the vertical axis by yaw, then tilts by pitch so that larger w moves
        /// up the screen. depth measures distance along the view axis, and larger values lie toward
        /// the viewer.
        /// </summary>
        private PointF Project(float u, float v, float w, out float depth)
        {
            float cy = (float)Math.Cos(yaw), sy = (float)Math.Sin(yaw);
            float x = u * cy - v * sy, rz = u * sy + v * cy;
            float cp = (float)Math.Cos(pitch), sp = (float)Math.Sin(pitch);
            depth = rz * cp + w * sp;
            return new PointF(Width / 2f + x * scale, Height / 2f + (rz * sp - w * cp) * scale);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;

            // Without a structure, only a centered placeholder message is drawn.
            if (structure == null)
            {
                using (Font f = Theme.Font(10))
                    TextRenderer.DrawText(g, "Нет определённой структуры", f,
                        ClientRectangle, Theme.Muted,
                        TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                return;
            }

            float cy = (float)Math.Cos(yaw), sy = (float)Math.Sin(yaw);

            // Each tile's 5×5 footprint is outlined at level 0, from X*5-2 to X*5+3, with the
            // accent pen marking the selected tile.
            using (Pen grid = new Pen(Color.FromArgb(120, Theme.Muted)))
            using (Pen selPen = new Pen(Color.FromArgb(200, Theme.Accent)))
                for (int t = 0; t < structure.Tiles.Count; t++)
                {
                    JsdTile tile = structure.Tiles[t];
                    float u0 = tile.X * 5 - 2f, v0 = tile.Y * 5 - 2f;
                    PointF[] p = new PointF[4];
                    float d;
                    p[0] = Project(u0, v0, 0, out d);
                    p[1] = Project(u0 + 5, v0, 0, out d);
                    p[2] = Project(u0 + 5, v0 + 5, 0, out d);
                    p[3] = Project(u0, v0 + 5, 0, out d);
                    g.DrawPolygon(t == selected ? selPen : grid, p);
                }

            Cube[] ordered = cubes.ToArray();
            float[] key = new float[ordered.Length];
            for (int t = 0; t < ordered.Length; t++)
            {
                Cube c = ordered[t];
                // The key equals Project's depth at the cube's center. Array.Sort(key, ordered)
                // reorders the cubes together with their keys, so farther cubes are painted first
                // and nearer ones cover them.
                float view = (c.U + 0.5f) * sy + (c.V + 0.5f) * cy;
                key[t] = view * (float)Math.Cos(pitch) + (c.W + 0.5f) * (float)Math.Sin(pitch);
            }
            Array.Sort(key, ordered);

            using (Pen dark = new Pen(Color.FromArgb(150, 0, 0, 0)))
            using (Pen edge = new Pen(Theme.Text, 1.3f))
                foreach (Cube c in ordered)
                {
                    PointF[] p = new PointF[8];
                    float d;
                    p[0] = Project(c.U, c.V, c.W, out d);
                    p[1] = Project(c.U + 1, c.V, c.W, out d);
                    p[2] = Project(c.U + 1, c.V + 1, c.W, out d);
                    p[3] = Project(c.U, c.V + 1, c.W, out d);
                    p[4] = Project(c.U, c.V, c.W + 1, out d);
                    p[5] = Project(c.U + 1, c.V, c.W + 1, out d);
                    p[6] = Project(c.U + 1, c.V + 1, c.W + 1, out d);
                    p[7] = Project(c.U, c.V + 1, c.W + 1, out d);
                    Color col = LevelColors[c.Level];
                    for (int fi = 0; fi < 6; fi++)
                    {
                        int[] f = Faces[fi];
                        // The sign of the screen-space cross product of the first two edges gives
                        // the face's winding. Only faces that wind positively after projection are
                        // filled.
                        PointF p0 = p[f[0]], p1 = p[f[1]], p2 = p[f[2]];
                        if ((p1.X - p0.X) * (p2.Y - p0.Y) - (p1.Y - p0.Y) * (p2.X - p0.X) <= 0) continue; // back-face cull
                        float[] n = Normals[fi];
                        // Rotates a side normal by yaw into a screen-x part (ny) and a
                        // toward-viewer part (nz). Top faces get 1, bottom faces 0.35, and sides
                        // get 0.5–0.9. Example: the U+1 face at yaw 0 has ny=1 and nz=0, giving
                        // 0.5+0.4*0.6 = 0.74.
                        float ny = n[0] * cy - n[1] * sy, nz = n[0] * sy + n[1] * cy;
                        float light = n[2] != 0 ? (n[2] > 0 ? 1f : 0.35f)
                                                : 0.50f + 0.40f * Math.Max(0, ny * 0.6f + nz * 0.8f);
                        Color fc = Color.FromArgb((int)Math.Min(255, col.R * light),
                                                  (int)Math.Min(255, col.G * light),
                                                  (int)Math.Min(255, col.B * light));
                        PointF[] quad = { p[f[0]], p[f[1]], p[f[2]], p[f[3]] };
                        using (Brush br = new SolidBrush(fc)) g.FillPolygon(br, quad);
                        // Cubes of the selected tile get a thicker text-colored outline, and all
                        // others get a faint black one.
                        g.DrawPolygon(c.Sel ? edge : dark, quad);
                    }
                }

            using (Font f = Theme.Font(8.5f))
            {
                // The legend draws one swatch per LevelColors entry, 18 px apart and labeled by
                // its index; the bottom line summarizes the mouse controls handled below.
                for (int i = 0; i < 4; i++)
                {
                    Rectangle sw = new Rectangle(10, 10 + i * 18, 12, 12);
                    using (Brush b = new SolidBrush(LevelColors[i])) g.FillRectangle(b, sw);
                    using (Pen pn = new Pen(Theme.Border)) g.DrawRectangle(pn, sw);
                    TextRenderer.DrawText(g, "слой " + i, f,
                        new Rectangle(sw.Right + 5, sw.Y - 2, 70, 16), Theme.Muted, TextFormatFlags.Default);
                }
                TextRenderer.DrawText(g, "ЛКМ — вращение · колесо — масштаб · двойной клик — сброс", f,
                    new Rectangle(8, Height - 22, Width - 16, 18), Theme.Muted, TextFormatFlags.EndEllipsis);
            }
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button == MouseButtons.Left) { dragging = true; last = e.Location; }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (!dragging) return;
            // At 0.008 rad per pixel, a 100-pixel horizontal drag adds 0.8 rad. yaw is unbounded,
            // while pitch is clamped to 0.12–1.45 rad so the view stays between nearly edge-on and
            // nearly top-down.
            yaw += (e.X - last.X) * 0.008f;
            pitch = Math.Max(0.12f, Math.Min(1.45f, pitch + (e.Y - last.Y) * 0.008f));
            last = e.Location;
            Invalidate();
        }

        protected override void OnMouseUp(MouseEventArgs e) { base.OnMouseUp(e); dragging = false; }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            // Only the sign of Delta matters: each event scales by 1.12 or its inverse, so 8
            // becomes 8.96. The 1.5–60 limits are wider than Fit's 2–40.
            scale = Math.Max(1.5f, Math.Min(60f, scale * (e.Delta > 0 ? 1.12f : 1 / 1.12f)));
            Invalidate();
        }

        protected override void OnMouseDoubleClick(MouseEventArgs e)
        {
            base.OnMouseDoubleClick(e);
            // Restores the constructor's angles and refits scale to the current cubes.
            yaw = 0.7f; pitch = 0.5f;
            Fit();
            Invalidate();
        }
    }
}
