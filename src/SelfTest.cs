/*
 * Tests the editor from the outside and turns the outcome into exit codes. Run walks every .jsd
 * file under a data folder, skipping paths inside a BUILD directory, and checks that each one
 * round-trips byte for byte. It then runs the edit, aux and graphic checks and writes a PASS/FAIL
 * report to the console and, when a path is given, to a file. AboutShot, RunUi and ThemeShots
 * drive real forms, save PNG screenshots and return a distinct nonzero code for the first check
 * that fails. Same and SameStructure are the comparison helpers the checks share.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace JsdEditor
{
    internal static class SelfTest
    {
        /// <summary>
        /// Used only by AboutShot, to query the about box's edit control directly.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern int SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        /// <summary>0 — все проверки JSD прошли, 1 — есть провалы.</summary>
        public static int Run(string dataRoot, string reportPath)
        {
            // Each failing file and each failing group check adds one. A setup error caught by the
            // outer handler also adds one and skips everything after it.
            int failures = 0;
            var report = new StringBuilder();
            try
            {
                if (string.IsNullOrEmpty(dataRoot) || !Directory.Exists(dataRoot))
                    throw new DirectoryNotFoundException("Нет папки Data.");
                var files = new List<string>();
                foreach (string file in Directory.GetFiles(dataRoot, "*.jsd", SearchOption.AllDirectories))
                    if (file.IndexOf("\\BUILD\\", StringComparison.OrdinalIgnoreCase) < 0) files.Add(file);
                // Sorting fixes the report order and makes files[0], the sample for CheckEdits,
                // the same on every run.
                files.Sort(StringComparer.OrdinalIgnoreCase);
                // Fewer than eight samples is reported as a single failure, and no per-file checks
                // run.
                if (files.Count < 8)
                    throw new InvalidDataException("Найдено слишком мало примеров JSD: " + files.Count);

                foreach (string path in files)
                    try { CheckFile(path, report); report.AppendLine("OK  " + path); }
                    catch (Exception ex)
                    {
                        failures++;
                        report.AppendLine("FAIL " + path + " — " + ex.Message);
                    }

                try { CheckEdits(files[0]); report.AppendLine("OK  правки/сериализация"); }
                catch (Exception ex)
                {
                    failures++;
                    report.AppendLine("FAIL edits — " + ex.Message);
                }

                try { CheckAux(); report.AppendLine("OK  aux-блок и таблица тайлов"); }
                catch (Exception ex)
                {
                    failures++;
                    report.AppendLine("FAIL aux — " + ex.Message);
                }

                {
                    string graphicSample = files.Find(delegate (string p) {
                        return Path.GetFileName(p).Equals("BBNE_ROT.jsd", StringComparison.OrdinalIgnoreCase);
                    });
                    // If this sample is missing, the exception escapes to the outer handler and
                    // counts as one setup failure rather than a graphic failure.
                    if (graphicSample == null) throw new FileNotFoundException("BBNE_ROT.jsd");
                    try { CheckGraphic(graphicSample); report.AppendLine("OK  поиск и показ STI"); }
                    catch (Exception ex)
                    {
                        failures++;
                        report.AppendLine("FAIL graphic — " + ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                failures++;
                report.AppendLine("FAIL " + ex.Message);
            }
            // The verdict line goes first: two failing files, for example, put "FAIL 2" on top and
            // give exit code 1.
            report.Insert(0, (failures == 0 ? "PASS" : "FAIL " + failures) + Environment.NewLine);
            if (!string.IsNullOrEmpty(reportPath))
                File.WriteAllText(reportPath, report.ToString(), new UTF8Encoding(false));
            Console.Write(report.ToString());
            return failures == 0 ? 0 : 1;
        }

        /// <summary>
        /// Parses one file and requires an unchanged Serialize to reproduce the input exactly. It
        /// also checks every tile's profile size and the engine hit-point bound. For three named
        /// samples it compares counts and structure fields against fixed expected values.
        /// </summary>
        private static void CheckFile(string path, StringBuilder report)
        {
            byte[] original = File.ReadAllBytes(path);
            JsdDocument doc = JsdDocument.Parse(original);

            // Главное свойство: неизменённый документ сериализуется байт-в-байт.
            byte[] output = doc.Serialize();
            if (!Same(original, output))
                throw new InvalidDataException("Неизменённый файл сериализуется не байт-в-байт.");

            string name = Path.GetFileName(path);
            int tiles = 0;
            int stalePosition = 0;
            foreach (JsdStructure s in doc.Structures)
            {
                // The structure array is sparse, so empty slots are null and are skipped.
                if (s == null) continue;
                foreach (JsdTile t in s.Tiles)
                {
                    tiles++;
                    if (t.Shape.Length != 25) throw new InvalidDataException("Размер профиля");
                    // PosRelToBase is compared against X + Y * 160 (X 3, Y -2 gives -317).
                    // Mismatches are only counted for the report; they do not fail the file.
                    if (t.PosRelToBase != t.X + t.Y * 160) stalePosition++;
                }
                // Engine hit points may not exceed 255 per tile.
                if (s.EngineHitPoints() > 255 * s.Tiles.Count)
                    throw new InvalidDataException("Пересчёт ХП");
            }

            if (name.Equals("BBNE_ROT.jsd", StringComparison.OrdinalIgnoreCase))
            {
                if (doc.Count != 8 || doc.Stored != 8) throw new InvalidDataException("BBNE_ROT: структур " + doc.Count);
                JsdStructure s0 = doc.Structures[0];
                if (s0.Tiles.Count != 106 || s0.Armour != 22 || s0.Flags != 0x8090U)
                    throw new InvalidDataException("BBNE_ROT: тайлов " + s0.Tiles.Count + ", флаги 0x" + s0.Flags.ToString("X"));
            }
            else if (name.Equals("M_PRONE.JSD", StringComparison.OrdinalIgnoreCase))
            {
                JsdStructure s0 = doc.Structures[0];
                if (doc.Count != 8 || s0.Tiles.Count != 3 || s0.Flags != 0x80000090U || s0.HitPoints != 20)
                    throw new InvalidDataException("M_PRONE: структура 0");
            }
            else if (name.Equals("Scorpion.jsd", StringComparison.OrdinalIgnoreCase))
            {
                JsdStructure s0 = doc.Structures[0];
                if (s0.Tiles.Count != 18 || s0.DestructionPartner != 56)
                    throw new InvalidDataException("Scorpion: тайлов " + s0.Tiles.Count + ", партнёр " + s0.DestructionPartner);
            }
            // The summary line shows Count/Stored, the total tiles, the file flags, the tail
            // length and the stale positions.
            report.AppendLine("  " + name + "  structures=" + doc.Count + "/" + doc.Stored
                + "  tiles=" + tiles + "  flags=0x" + doc.FileFlags.ToString("X2")
                + "  tail=" + doc.Tail.Length + "  stalePos=" + stalePosition);
        }

        /// <summary>
        /// First checks that Clone is a deep copy. It then edits structure 0 in several ways,
        /// serializes, parses the result back and compares field by field. Finally, both a plain
        /// rewrite and a forced rewrite of the parsed document must give the same bytes.
        /// </summary>
        private static void CheckEdits(string path)
        {
            JsdDocument doc = JsdDocument.Load(path);
            JsdStructure s = doc.Structures[0];
            if (s == null) throw new InvalidDataException("Нет структуры 0.");
            int originalTiles = s.Tiles.Count;
            byte originalCell = s.Tiles[0].Shape[0];

            // Клон с изменёнными байтами не должен задеть оригинал.
            JsdDocument clone = doc.Clone();
            // The clone gets both a changed shape byte and a shorter tile list, so a shallow copy
            // of either would show up in the original.
            clone.Structures[0].Tiles[0].Shape[0] ^= 0xFF;
            clone.Structures[0].Tiles.RemoveAt(clone.Structures[0].Tiles.Count - 1);
            if (s.Tiles[0].Shape[0] != originalCell || s.Tiles.Count != originalTiles)
                throw new InvalidDataException("Клон не изолирован от оригинала");

            byte originalHp = s.HitPoints;
            // Each edit hits a different serialized field: a flag bit, profile cell 12, a negative
            // Y, a negative destruction partner, the tile count and the first empty structure
            // slot, if there is one.
            s.Flags ^= 0x100u;
            s.Tiles[0].Shape[12] ^= 4;
            s.Tiles[0].X = 3;
            s.Tiles[0].Y = -2;
            s.DestructionPartner = -5;
            // The last tile is removed only when another one remains, and a blank tile is then
            // added, so the count never drops to zero.
            if (s.Tiles.Count > 1) s.Tiles.RemoveAt(s.Tiles.Count - 1);
            s.Tiles.Add(new JsdTile());
            int emptySlot = -1;
            for (int n = 0; n < doc.Count; n++)
                if (doc.Structures[n] == null) { emptySlot = n; break; }
            if (emptySlot >= 0) doc.Structures[emptySlot] = JsdStructure.New(emptySlot);
            // Both are reset here, and again before each later write that must carry the edits.
            doc.Dirty = true;
            doc.Original = null;
            byte[] edited = doc.Serialize();

            JsdDocument back = JsdDocument.Parse(edited);
            JsdStructure b = back.Structures[0];
            if (b.Flags != s.Flags) throw new InvalidDataException("Флаги не совпали");
            if (b.Tiles[0].Shape[12] != s.Tiles[0].Shape[12]) throw new InvalidDataException("Профиль не совпал");
            if (b.Tiles[0].X != 3 || b.Tiles[0].Y != -2 || b.Tiles[0].PosRelToBase != 3 - 2 * 160)
                throw new InvalidDataException("Позиция тайла");
            if (b.DestructionPartner != -5) throw new InvalidDataException("Партнёр");
            if (b.Tiles.Count != s.Tiles.Count) throw new InvalidDataException("Число тайлов");
            // The header counters must be recomputed from the edited content so that parsing reads
            // the same values back.
            if (back.Stored != doc.Stored || back.DataSize != doc.DataSize) throw new InvalidDataException("Счётчики заголовка");
            if (emptySlot >= 0 && back.Structures[emptySlot] == null) throw new InvalidDataException("Определение слота");
            // Stored hit points stay as loaded; only EngineHitPoints is derived from the profile.
            if (b.HitPoints != originalHp) throw new InvalidDataException("ХП не должен меняться сам");
            int filled = 0;
            foreach (JsdTile t in b.Tiles) filled += t.Filled();
            // Engine hit points are the number of filled profile cells times 100 / 255, with
            // integer division: 51 filled cells give 20.
            if (b.EngineHitPoints() != filled * 100 / 255) throw new InvalidDataException("Формула ХП движка");

            // Serializing a freshly parsed document must reproduce its input, and so must a
            // rebuild with Dirty set and Original cleared.
            byte[] again = back.Serialize();
            if (!Same(edited, again)) throw new InvalidDataException("Повторная запись изменила байты");
            back.Dirty = true;
            back.Original = null;
            if (!Same(edited, back.Serialize())) throw new InvalidDataException("Пере-сериализация изменила байты");
        }

        /// <summary>
        /// Builds a document from nothing, with aux records, a tile location table, a null second
        /// structure and a three-byte tail. It then checks that all of it survives Serialize and
        /// Parse.
        /// </summary>
        private static void CheckAux()
        {
            var doc = new JsdDocument();
            // The first four header bytes are set to the characters J, 2, S, D.
            doc.Header[0] = (byte)'J'; doc.Header[1] = (byte)'2';
            doc.Header[2] = (byte)'S'; doc.Header[3] = (byte)'D';
            doc.Header[10] = 3;
            doc.Structures = new JsdStructure[2];
            doc.Structures[0] = JsdStructure.New(0);
            doc.Structures[0].Tiles[0].Shape[0] = 15;
            doc.Aux = new JsdAux[2];
            doc.Aux[0] = new JsdAux
            {
                WallOrientation = 2, NumberOfTiles = 1, TileLocIndex = 0,
                CurrentFrame = 0, NumberOfFrames = 4, Flags = 0x0A
            };
            // Unused aux bytes carry marker values, so the round trip proves they are written back
            // rather than zeroed.
            doc.Aux[0].Unused1[1] = 0xAB;
            doc.Aux[0].Unused[5] = 0xCD;
            doc.Aux[1] = new JsdAux { NumberOfFrames = 4, Flags = 0x02 };
            doc.TileLocs.Add(new JsdTileLoc { X = 1, Y = -1 });
            doc.TileLocs.Add(new JsdTileLoc { X = 0, Y = 2 });
            doc.Tail = new byte[] { 1, 2, 3 };
            doc.Dirty = true;

            byte[] data = doc.Serialize();
            JsdDocument back = JsdDocument.Parse(data);
            // HasAux and HasStructures are read from the parsed file, so they confirm the writer
            // set the header flags for both blocks.
            if (!back.HasAux || !back.HasStructures) throw new InvalidDataException("Флаги файла");
            if (back.Aux[0].WallOrientation != 2 || back.Aux[0].NumberOfFrames != 4 || back.Aux[0].Flags != 0x0A)
                throw new InvalidDataException("Aux-поля");
            if (back.Aux[0].Unused1[1] != 0xAB || back.Aux[0].Unused[5] != 0xCD)
                throw new InvalidDataException("Неиспользуемые байты aux");
            if (back.TileLocs.Count != 2 || back.TileLocs[1].Y != 2) throw new InvalidDataException("Таблица тайлов");
            // Slot 1 was left null and must come back null, while slot 0 keeps its edited first
            // cell.
            if (back.Structures[1] != null || back.Structures[0].Tiles[0].Shape[0] != 15)
                throw new InvalidDataException("Разреженный массив структур");
            if (back.Tail.Length != 3 || back.Tail[2] != 3) throw new InvalidDataException("Хвост");
            back.Dirty = true;
            back.Original = null;
            if (!Same(data, back.Serialize())) throw new InvalidDataException("Aux round-trip");
        }

        /// <summary>
        /// Uses the sample to test STI lookup next to a JSD file, frame rendering and the session's
        /// mapping from structure to frame.
        /// </summary>
        private static void CheckGraphic(string jsdPath)
        {
            string sti = JsdSession.FindSti(jsdPath);
            if (sti == null) throw new FileNotFoundException("STI для BBNE_ROT.jsd не найден");
            var graphic = StiDocument.Load(sti);
            var doc = JsdDocument.Load(jsdPath);
            // Кадров либо столько же, сколько структур, либо кратное число.
            if (graphic.Frames.Count != doc.Count && graphic.Frames.Count % doc.Count != 0)
                throw new InvalidDataException(
                    "Кадров " + graphic.Frames.Count + " при " + doc.Count + " структурах");
            // Render(0, true) must return a bitmap exactly the size of frame 0.
            using (Bitmap bmp = graphic.Render(0, true))
                if (bmp.Width != graphic.Frames[0].Width || bmp.Height != graphic.Frames[0].Height)
                    throw new InvalidDataException("Render");
            var session = new JsdSession();
            session.Open(jsdPath);
            // Frames per structure: 32 frames over 8 structures gives 4, so structure 3 must map
            // to frame 12.
            int block = graphic.Frames.Count / doc.Count;
            if (session.Graphic == null || session.FrameFor(3) != 3 * block)
                throw new InvalidDataException("Сессия не открыла графику");
        }

        /// <summary>
        /// Снимки окна «О программе» в тёмной и светлой темах; текст описания
        /// должен помещаться в поле целиком.
        /// </summary>
        public static int AboutShot(string darkShot, string lightShot)
        {
            Icon icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            // Code 2 means the executable's icon could not be read.
            if (icon == null) return 2;

            bool oldLight = Theme.Light;
            foreach (bool light in new bool[] { false, true })
            {
                // Theme.Light is switched and applied before each form is built, so each dialog is
                // created in that pass's colours.
                Theme.Light = light;
                Theme.Use(light);
                using (var dlg = new AboutForm(icon))
                {
                    dlg.StartPosition = FormStartPosition.CenterScreen;
                    dlg.Show();
                    // Showing the dialog, pumping messages and repainting makes sure the layout
                    // and handles exist before measuring and capturing.
                    Application.DoEvents();
                    dlg.Refresh();
                    // The value SendMessage returns is taken as the text box's line count.
                    int lines = SendMessage(
                        dlg.Memo.Handle, 0x00BA, IntPtr.Zero, IntPtr.Zero);
                    // Code 3 means the text does not fit: 13 lines at a font height of 16, plus 4,
                    // make 212, which fails in a 202-pixel client area.
                    if (lines * dlg.Memo.Font.Height + 4
                        > dlg.Memo.ClientSize.Height)
                    {
                        icon.Dispose();
                        return 3;
                    }
                    // The bitmap uses the form's outer size, so the capture includes the window
                    // frame.
                    using (var shot = new Bitmap(dlg.Width, dlg.Height))
                    {
                        dlg.DrawToBitmap(
                            shot, new Rectangle(0, 0, shot.Width, shot.Height));
                        shot.Save(light ? lightShot : darkShot, ImageFormat.Png);
                    }
                    dlg.Close();
                }
            }
            Theme.Use(oldLight);
            icon.Dispose();
            return 0;
        }

        /// <summary>
        /// Opens a file in the main form and drives its members as a user would. It returns 0 when
        /// every step passes, and otherwise a code from 2 to 38 for the first step that failed. A
        /// failed screenshot is written to a side .error.txt file and still returns 0.
        /// </summary>
        public static int RunUi(string file, string shot)
        {
            using (var form = new MainForm(null))
            {
                form.Show();
                form.OpenPath(file);
                Application.DoEvents();
                // Codes 2 and 3 mean the document or its matching graphic failed to open.
                if (form.Session.Document == null) return 2;
                if (form.Session.Graphic == null) return 3;
                // Быстрая смена выделения должна закончиться на последнем выборе.
                form.SelectStructure(1);
                if (form.Session.Selected != 1) return 4;
                form.SelectStructure(0);
                JsdStructure sample = form.Session.Current;
                if (sample == null) return 5;
                // Правка профиля и обратимость.
                byte originalCell = sample.Tiles[0].Shape[12];
                form.ToggleCell(2, 12);
                // ToggleCell must both change the cell and register an undo step under that name.
                if (sample.Tiles[0].Shape[12] == originalCell || form.Session.UndoName != "Профиль LOS") return 6;
                form.Undo();
                // Undo must restore the cell and also clear Modified, since that was the only
                // change.
                if (form.Session.Document.Structures[0].Tiles[0].Shape[12] != originalCell || form.Session.Modified)
                    return 7;
                // Флаг тоже обратимый через журнал.
                uint flags = sample.Flags;
                // Checkbox 8 is toggled through its Checked property, so the change goes through
                // the form's handler into the document.
                form.FlagChecks[8].Checked = !form.FlagChecks[8].Checked;
                if (form.Session.Document.Structures[0].Flags == flags) return 8;
                form.Undo();
                if (form.Session.Document.Structures[0].Flags != flags) return 9;
                // Добавление и удаление тайла.
                int tilesBefore = sample.Tiles.Count;
                form.AddTile();
                if (form.Session.Document.Structures[0].Tiles.Count != tilesBefore + 1) return 10;
                form.Undo();
                if (form.Session.Document.Structures[0].Tiles.Count != tilesBefore) return 11;
                // Просмотр без цвета № 0 и обратно.
                form.HideZero.Checked = false;
                form.HideZero.Checked = true;
                if (form.HideZero.Text != "Цвет № 0 скрыт") return 12;
                // Zoom goes through 0.5 and 4 to confirm the value is kept, then is reset to 1 for
                // the geometry check below.
                form.Canvas.Zoom = 0.5f;
                form.Canvas.Zoom = 4f;
                if (form.Canvas.Zoom != 4f) return 13;
                form.Canvas.Zoom = 1f;
                // Центр базы структуры относительно размещённого кадра.
                StiFrame refFrame = form.Session.Graphic.Frames[form.Session.FrameFor(form.Session.Selected)];
                Rectangle placed = form.Canvas.PlacedRect();
                Point center = form.Canvas.BaseCenter();
                // The base centre is expected at (20, 10), or (0, 0) for mobile-or-corpse
                // structures, minus the frame's own offset. With a frame offset of (5, 3), an
                // ordinary structure expects (15, 7) from the placed corner.
                int cx = form.Session.Current.MobileOrCorpse ? 0 : 20;
                int cy = form.Session.Current.MobileOrCorpse ? 0 : 10;
                if (center.X - placed.X != cx - refFrame.X || center.Y - placed.Y != cy - refFrame.Y) return 30;
                // Список тайлов перечислен построчно.
                if (form.TileGrid.Rows.Count != form.Session.Current.Tiles.Count) return 31;
                // Клик по строке списка выделяет тайл (ромб) и только он.
                form.TileGrid.ClearSelection();
                // After clearing, row 1 is selected, so both the session tile and the canvas
                // highlight must follow to 1.
                form.TileGrid.Rows[1].Selected = true;
                Application.DoEvents();
                if (form.Session.Tile != 1) return 32;
                if (form.Canvas.HighlightTile != 1) return 33;
                // Поворот структуры: четыре поворота возвращают структуру байт-в-байт,
                // Ctrl+Z откатывает каждое состояние.
                form.SelectStructure(0);
                // The cloned snapshot keeps the state before rotation, for comparison after four
                // quarter turns.
                JsdStructure before = form.Session.Current.Clone();
                for (int i = 0; i < 4; i++) form.RotateStructure(true);
                if (!SameStructure(before, form.Session.Current)) return 34;
                // Four undos must unwind all four rotations, leaving the session unmodified.
                for (int i = 0; i < 4; i++) form.Undo();
                if (form.Session.Modified) return 35;
                // Копирование в буфер и вставка в ту же структуру.
                form.CopyStructure(); form.PasteStructure();
                // Pasting the copied structure back keeps the content equal but still counts as a
                // change, which Undo then reverses.
                if (!form.Session.Modified || !SameStructure(before, form.Session.Current)) return 36;
                form.Undo();
                if (form.Session.Modified) return 37;
                // Виртуальные кубы рисуются по профилю выбранной структуры.
                int expectedCubes = 0;
                foreach (JsdTile t in form.Session.Current.Tiles)
                    expectedCubes += t.Filled();
                // One cube is expected for each filled profile cell across the structure's tiles.
                if (form.Cubes.CubeCount != expectedCubes) return 38;
                // Снимок окна.
                Application.DoEvents();
                form.Refresh();
                try
                {
                    using (var bmp = new Bitmap(form.Width, form.Height))
                    {
                        form.DrawToBitmap(bmp, new Rectangle(0, 0, bmp.Width, bmp.Height));
                        bmp.Save(shot, ImageFormat.Png);
                    }
                }
                catch (Exception ex)
                {
                    // A capture error is written next to the intended PNG instead of failing the
                    // run.
                    File.WriteAllText(shot + ".error.txt",
                        ex.ToString(), new UTF8Encoding(false));
                }
                form.Close();
            }
            return 0;
        }

        /// <summary>
        /// Снимки главного окна в тёмной и светлой темах и проверка
        /// обратимости правок aux.
        /// </summary>
        public static int ThemeShots(string file, string darkShot, string lightShot)
        {
            using (var form = new MainForm(null))
            {
                form.Show();
                form.OpenPath(file);
                // UseTheme(false) gives the first capture and UseTheme(true) the second.
                form.UseTheme(false);
                Application.DoEvents();
                form.Refresh();
                using (var bmp = new Bitmap(form.Width, form.Height))
                {
                    form.DrawToBitmap(bmp, new Rectangle(0, 0, bmp.Width, bmp.Height));
                    bmp.Save(darkShot, ImageFormat.Png);
                }
                form.UseTheme(true);
                Application.DoEvents();
                form.Refresh();
                using (var bmp = new Bitmap(form.Width, form.Height))
                {
                    form.DrawToBitmap(bmp, new Rectangle(0, 0, bmp.Width, bmp.Height));
                    bmp.Save(lightShot, ImageFormat.Png);
                }
                // Боковая панель снимается ещё раз с прокруткой вниз.
                form.SidePanel.AutoScrollPosition = new Point(0, form.SidePanel.VerticalScroll.Maximum);
                Application.DoEvents();
                form.Refresh();
                using (var bmp = new Bitmap(form.Width, form.Height))
                {
                    form.DrawToBitmap(bmp, new Rectangle(0, 0, bmp.Width, bmp.Height));
                    // For light.png this writes light-aux.png in the same folder.
                    bmp.Save(Path.ChangeExtension(lightShot, null) + "-aux" + Path.GetExtension(lightShot), ImageFormat.Png);
                }
                // Правка числа кадров aux обратима.
                if (form.Session.Document.HasAux)
                {
                    byte frames = form.Session.Document.Aux[form.Session.Selected].NumberOfFrames;
                    // Choosing 5 or 6 always gives a value different from the current one, so the
                    // edit registers.
                    form.AuxFrames.Value = frames == 5 ? 6 : 5;
                    // Codes 20 to 25 mark the first aux step that failed.
                    if (!form.Session.CanUndo || form.Session.Document.Aux[form.Session.Selected].NumberOfFrames == frames)
                        return 20;
                    form.Undo();
                    if (form.Session.Modified || form.Session.Document.Aux[form.Session.Selected].NumberOfFrames != frames)
                        return 21;
                    // Флаги aux — снятие галки обратимо.
                    byte flags = form.Session.Document.Aux[form.Session.Selected].Flags;
                    form.AuxChecks[0].Checked = !form.AuxChecks[0].Checked;
                    if (form.Session.Document.Aux[form.Session.Selected].Flags == flags)
                        return 22;
                    form.Undo();
                    if (form.Session.Document.Aux[form.Session.Selected].Flags != flags)
                        return 23;
                    // Координата тайлов — Undo возвращает старое значение.
                    short loc;
                    if (form.Session.Document.TileLocs.Count > 0)
                    {
                        loc = form.Session.Document.TileLocs[0].X;
                        // Writing loc + 1 into the grid cell must reach TileLocs: with X at 7 the
                        // table must then hold 8, and Undo must restore 7.
                        form.LocGrid.Rows[0].Cells[0].Value = loc + 1;
                        if (form.Session.Document.TileLocs[0].X != loc + 1) return 24;
                        form.Undo();
                        if (form.Session.Document.TileLocs[0].X != loc || form.Session.Modified) return 25;
                    }
                }
                form.UseTheme(false);
                form.Close();
            }
            return 0;
        }

        /// <summary>
        /// Two nulls count as equal. Only these are compared: tile count, flags, armour, stored hit
        /// points, and each tile's X, Y, flags and 25 profile bytes.
        /// </summary>
        private static bool SameStructure(JsdStructure a, JsdStructure b)
        {
            if (a == null || b == null) return a == b;
            if (a.Tiles.Count != b.Tiles.Count || a.Flags != b.Flags
                || a.Armour != b.Armour || a.HitPoints != b.HitPoints)
                return false;
            for (int i = 0; i < a.Tiles.Count; i++)
            {
                JsdTile x = a.Tiles[i], y = b.Tiles[i];
                if (x.X != y.X || x.Y != y.Y || x.Flags != y.Flags) return false;
                for (int n = 0; n < 25; n++) if (x.Shape[n] != y.Shape[n]) return false;
            }
            return true;
        }

        private static bool Same(byte[] a, byte[] b)
        {
            // Lengths are compared first, then the bytes in order, returning at the first
            // difference.
            if (a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++)
                if (a[i] != b[i]) return false;
            return true;
        }
    }
}
