/*
 * Keeps one process-wide palette in static fields and writes its light or dark choice to a text
 * file in the user's application-data folder. Load reads that file and Use changes and saves the
 * choice. Both call ApplyColors, and until one of them runs every colour is default(Color). The
 * Button, Label and Number helpers copy the current colours into new controls at creation, so
 * those keep their colours after a switch. ThemeRenderer and its colour table read the Theme
 * fields at each paint, so menus and tool strips follow a switch on their next repaint.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace JsdEditor
{
    // Современная тема: графитовые поверхности с мятным акцентом,
    // единый шрифт, плоские рамки. Все цвета — здесь, в одном месте.
    // Светлая/тёмная тема; настройка сохраняется в профиле пользователя.
    internal static class Theme
    {
        internal static string SettingsPath
        {
            get
            {
                // The path is rebuilt on each access. The folder is only created when Use saves.
                string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "JSDEditor");
                return Path.Combine(folder, "theme.txt");
            }
        }

        public static bool Light;

        public static Color Background, Panel, Raised, Field, Border, Text, Muted, Accent, Canvas, CheckerA, CheckerB;
        public static Color Hover, Pressed, Checked, SelectedFrame;

        public static void Load()
        {
            Light = false;
            // Only the exact word "light", after trimming, selects the light palette. A missing
            // file, any other content, or a caught read error gives dark.
            try { Light = File.Exists(SettingsPath) && File.ReadAllText(SettingsPath).Trim() == "light"; }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            ApplyColors();
        }

        public static void Use(bool light)
        {
            Light = light;
            // Colours are applied before saving, so a failed write still switches the theme for
            // this session.
            ApplyColors();
            try
            {
                string path = SettingsPath;
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // "dark" is written rather than deleting the file. Load treats both the same.
                File.WriteAllText(path, light ? "light" : "dark");
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        /// <summary>
        /// Both branches assign all fifteen colour fields, so switching never leaves a colour from
        /// the other palette.
        /// </summary>
        static void ApplyColors()
        {
            if (!Light)
            {
            Background = Color.FromArgb(36, 42, 49);
            Panel = Color.FromArgb(48, 56, 65);
            Raised = Color.FromArgb(64, 74, 85);
            Field = Color.FromArgb(30, 36, 42);
            Border = Color.FromArgb(86, 98, 112);
            Text = Color.FromArgb(236, 240, 244);
            Muted = Color.FromArgb(178, 190, 200);
            Accent = Color.FromArgb(108, 214, 192);
            Canvas = Color.FromArgb(30, 35, 41);
            CheckerA = Color.FromArgb(44, 50, 58);
            CheckerB = Color.FromArgb(66, 74, 84);
            Hover = Color.FromArgb(80, 94, 106);
            Pressed = Color.FromArgb(64, 114, 106);
            Checked = Color.FromArgb(58, 108, 100);
            SelectedFrame = Color.FromArgb(52, 84, 84);
            return;
        }
            // светлая тема
            Background = Color.FromArgb(241, 244, 247);
            Panel = Color.FromArgb(255, 255, 255);
            Raised = Color.FromArgb(232, 237, 242);
            Field = Color.FromArgb(255, 255, 255);
            Border = Color.FromArgb(186, 196, 206);
            Text = Color.FromArgb(28, 36, 44);
            Muted = Color.FromArgb(90, 104, 116);
            Accent = Color.FromArgb(12, 122, 108);        // морской/малахитовый
            Canvas = Color.FromArgb(226, 231, 236);
            CheckerA = Color.FromArgb(206, 212, 218);
            CheckerB = Color.FromArgb(232, 236, 240);
            Hover = Color.FromArgb(220, 228, 234);
            Pressed = Color.FromArgb(190, 222, 214);
            Checked = Color.FromArgb(178, 214, 206);
            SelectedFrame = Color.FromArgb(210, 232, 226);
        }

        /// <summary>
        /// A new Font is made on each call. The caller owns it and disposes it, as OnPaint does
        /// with using.
        /// </summary>
        public static Font Font(float size, FontStyle style) { return new Font("Segoe UI", size, style); }

        public static Font Font(float size) { return Font(size, FontStyle.Regular); }

        public static void Style(Button b)
        {
            // Without turning this off, the visual-style background would replace BackColor.
            b.UseVisualStyleBackColor = false;
            b.FlatStyle = FlatStyle.Flat;
            b.BackColor = Raised;
            b.ForeColor = Text;
            b.FlatAppearance.BorderColor = Border;
            b.FlatAppearance.MouseOverBackColor = Hover;
            b.FlatAppearance.MouseDownBackColor = Pressed;
        }

        public static Button Button(string text, int width)
        {
            // The Height of 32 suits the 3 px margin inside flow layouts.
            Button b = new Button { Text = text, Width = width, Height = 32, Margin = new Padding(3), Cursor = Cursors.Hand };
            Style(b);
            return b;
        }

        public static Label Label(string text, int width)
        {
            return new Label
            {
                Text = text,
                ForeColor = Muted,
                AutoSize = false,
                Width = width,
                Height = 25,
                TextAlign = ContentAlignment.MiddleLeft,
                Margin = new Padding(3, 4, 3, 2)
            };
        }

        public static NumericUpDown Number(int minimum, int maximum, int value, int width)
        {
            // Minimum and Maximum are set before Value in this initializer. A value outside that
            // range throws ArgumentOutOfRangeException.
            return new NumericUpDown
            {
                Minimum = minimum,
                Maximum = maximum,
                Value = value,
                Width = width,
                Height = 27,
                BackColor = Field,
                ForeColor = Text,
                BorderStyle = BorderStyle.FixedSingle,
                Margin = new Padding(3, 6, 3, 3)
            };
        }
    }

    // Рендерер меню в цветах темы: цвета строки, меню и галочек перекрашиваются
    sealed class ThemeRenderer : ToolStripProfessionalRenderer
    {
        sealed class ThemeColors : ProfessionalColorTable
        {
            /// <summary>
            /// Every getter reads Theme at the time of the call, so a new palette takes effect
            /// without a new renderer.
            /// </summary>
            public override Color MenuItemSelected { get { return Theme.Raised; } }
            public override Color MenuItemBorder { get { return Theme.Border; } }
            public override Color ToolStripDropDownBackground { get { return Theme.Panel; } }
            public override Color ImageMarginGradientBegin { get { return Theme.Panel; } }
            public override Color ImageMarginGradientMiddle { get { return Theme.Panel; } }
            public override Color ImageMarginGradientEnd { get { return Theme.Panel; } }
            public override Color MenuItemPressedGradientBegin { get { return Theme.Raised; } }
            public override Color MenuItemPressedGradientEnd { get { return Theme.Raised; } }
            public override Color MenuBorder { get { return Theme.Border; } }
            public override Color ToolStripGradientBegin { get { return Theme.Panel; } }
            public override Color ToolStripGradientMiddle { get { return Theme.Panel; } }
            public override Color ToolStripGradientEnd { get { return Theme.Panel; } }
            public override Color SeparatorDark { get { return Theme.Border; } }
            public override Color SeparatorLight { get { return Theme.Panel; } }
        }

        public ThemeRenderer() : base(new ThemeColors()) { }

        protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e)
        {
            // Fills the whole affected area with the panel colour instead of the gradient.
            using (Brush brush = new SolidBrush(Theme.Panel))
                e.Graphics.FillRectangle(brush, e.AffectedBounds);
        }

        protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e)
        {
            if (!(e.ToolStrip is ToolStripDropDown)) return;     // тонкую обводку — только у выпадающих меню
            using (Pen pen = new Pen(Theme.Border))
                e.Graphics.DrawRectangle(pen, 0, 0, e.ToolStrip.Width - 1, e.ToolStrip.Height - 1);
        }

        protected override void OnRenderSeparator(ToolStripSeparatorRenderEventArgs e)
        {
            // Horizontal line through the middle of the separator, inset 8 px at both ends.
            int y = e.Item.Height / 2;
            using (Pen pen = new Pen(Theme.Border))
                e.Graphics.DrawLine(pen, 8, y, e.Item.Width - 8, y);
        }

        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
        {
            // Disabled items use the muted colour instead of the system grey.
            e.TextColor = e.Item.Enabled ? Theme.Text : Theme.Muted;
            base.OnRenderItemText(e);
        }

        protected override void OnRenderItemCheck(ToolStripItemImageRenderEventArgs e)
        {
            // Replaces the default check glyph with a three-point tick. For a 16×16 box at (0,0)
            // the points are (3,8), (7,12) and (13,4).
            Rectangle r = e.ImageRectangle;
            using (Pen pen = new Pen(Theme.Accent, 2.0f))
                e.Graphics.DrawLines(pen, new[]
                {
                    new Point(r.Left + 3, r.Top + r.Height / 2),
                    new Point(r.Left + 7, r.Bottom - 4),
                    new Point(r.Right - 3, r.Top + 4)
                });
        }
    }
}
