/*
 * Builds a fixed-width about dialog in the current theme colours. The constructor places labels,
 * two right-aligned links and the application icon at absolute positions. It then fills a
 * read-only multiline box and grows both the box and the form until the wrapped text fits.
 * AddLabel and AddLink add their controls straight to the form, and LoadPicture reads the icon
 * from an embedded resource. The Memo field stays reachable so other code can measure the text box
 * once the form is shown.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace JsdEditor
{
    /// <summary>
    /// Справочная форма. Ниже подписей и ссылок — многострочный блок,
    /// высота которого подбирается по содержимому.
    /// </summary>
    internal sealed class AboutForm : Form
    {
        private const string ForumUrl = "http://forum.example";
        private const string TelegramUrl = "https://t.me/example_channel";
        /// <summary>
        /// Margin for the left edge, for the right edge (490 - 32 = 458) and for the gap below the
        /// text box.
        /// </summary>
        private const int Edge = 32;

        /// <summary>
        /// Текст описания. Высота поля подбирается так, чтобы текст
        /// был виден целиком, а ширина формы остаётся фиксированной.
        /// </summary>
        internal readonly TextBox Memo = new TextBox();

        public AboutForm(Icon icon)
        {
            Text = "JSD Editor";
            // Шрифт формы задан сразу: дочерние элементы создаются
            // по нему же и не меняют размеры потом.
            Font = new Font("Tahoma", 12);
            BackColor = Theme.Background;
            ForeColor = Theme.Text;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = MaximizeBox = ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(490, 408);
            if (icon != null) Icon = icon;

            int right = ClientSize.Width - Edge;

            AddLabel("Редактор физики для игры Jagged Alliance 2/ 2.5", Edge, 24);

            AddLabel("Разработано для", 118, 74);
            AddLabel("Автор:  Иван Сидоров (ИС).", Edge, 140);
            Label city = AddLabel("Липецк, ноябрь 2026г.", 0, 140);
            // The label is first placed at x 0 and then moved so its right edge lands on the right
            // margin; AutoSize is already on, so PreferredWidth is the measured text width.
            city.Left = right - city.PreferredWidth;

            // Текст ссылки совпадает с адресом.
            AddLink(ForumUrl, right, 74);
            AddLink(TelegramUrl, right, 100);

            var picture = new PictureBox();
            // The 64×64 icon sits under the title at the left margin, and the caption at x 118
            // lies to its right.
            picture.Bounds = new Rectangle(Edge, 54, 64, 64);
            picture.BackColor = Theme.Background;
            picture.Image = LoadPicture();
            Controls.Add(picture);

            TextBox memo = Memo;
            memo.Multiline = true;
            memo.ReadOnly = true;
            memo.BorderStyle = BorderStyle.FixedSingle;
            memo.BackColor = Theme.Field;
            memo.ForeColor = Theme.Text;
            memo.Font = new Font("Tahoma", 9.75f);
            memo.ScrollBars = ScrollBars.None;
            memo.WordWrap = true;
            memo.Bounds = new Rectangle(Edge, 184, right - Edge, 192);
            memo.Lines = new string[] {
                "Открывает и сохраняет файлы JSD (J2SD): структуры, тайлы, флаги, материалы, партнёров разрушения и aux-данные анимаций.",
                "",
                "Профиль видимости (LOS) правится по четырём высотным слоям 5×5. ХП движок пересчитывает из профиля — поле «в движке» показывает результат. Ромбы тайлов на картинке показывают раскладку мультитайловых структур.",
                "",
                "Соответствующее STI-изображение ищется рядом с JSD и в соседних папках, либо открывается кнопкой «Графика…». Масштаб и скрытие цвета № 0 меняют только просмотр. Ctrl+Z отменяет последнее действие."
            };
            // Puts the caret at the start with nothing selected, so no text shows highlighted when
            // the box becomes the active control.
            memo.Select(0, 0);
            Controls.Add(memo);
            // Число строк с учётом переноса считает сама WinForms.
            memo.CreateControl();
            int total = memo.GetLineFromCharIndex(memo.TextLength) + 1;
            // The line index of the last character plus one gives the wrapped line count. Height
            // is that count times the font height plus 10, but never below 192. With 12 lines at a
            // font height of 16 that is 202, and the client height becomes 184 + 202 + 32 = 418.
            memo.Height = Math.Max(192, total * memo.Font.Height + 10);
            ClientSize = new Size(490, 184 + memo.Height + Edge);
            ActiveControl = memo;
        }

        private void AddLink(string url, int right, int y)
        {
            var link = new LinkLabel();
            link.Text = url;
            link.AutoSize = true;
            link.Font = new Font("Tahoma", 12, FontStyle.Bold | FontStyle.Underline);
            link.Location = new Point(right - link.PreferredWidth, y);
            Color c = Theme.Light
                ? Color.FromArgb(0, 70, 170) : Color.FromArgb(232, 200, 110);
            Color h = Theme.Light
                ? Color.FromArgb(0, 110, 230) : Color.FromArgb(250, 226, 150);
            link.LinkColor = c;
            link.ActiveLinkColor = h;
            // The visited colour equals the normal colour, so a followed link keeps its look; only
            // the pressed colour differs.
            link.VisitedLinkColor = c;
            link.BackColor = Theme.Background;
            link.LinkBehavior = LinkBehavior.AlwaysUnderline;
            link.LinkClicked += delegate {
                // Any exception from opening the address is caught and dropped, so a click never
                // raises an error out of the handler.
                try { System.Diagnostics.Process.Start(url); }
                catch (Exception) { }
            };
            Controls.Add(link);
        }

        /// <summary>
        /// Иконка приложения из ресурса. Поток закрывается сразу, изображение
        /// — копия растра, оно переживает освобождение иконки.
        /// </summary>
        public static Bitmap LoadPicture()
        {
            // When no resource has this exact name, the method returns null and the picture box
            // stays empty.
            using (Stream s = Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("App.ico"))
            {
                if (s == null) return null;
                using (var icon = new Icon(s, 64, 64)) return icon.ToBitmap();
            }
        }

        /// <summary>
        /// Adds an auto-sized label in the theme colours and returns it, so the caller can
        /// reposition it by its measured width.
        /// </summary>
        private Label AddLabel(string text, int x, int y)
        {
            var l = new Label();
            l.Text = text;
            l.AutoSize = true;
            l.ForeColor = Theme.Text;
            l.BackColor = Theme.Background;
            l.Location = new Point(x, y);
            Controls.Add(l);
            return l;
        }
    }
}
