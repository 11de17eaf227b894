/*
 * Exercises the editor window end to end on a temporary copy of the sample data. The nested Editor
 * opens BBNE_ROT.jsd, optionally after changing the document through a callback. It offers lookup
 * of controls by text and an Edit helper that checks one undoable step: the value changes, the
 * undo menu item names the step, and Undo restores the value. Tests drive MainForm's methods and
 * controls and read results back from its Session and document. Application.DoEvents runs wherever
 * a shown window or a grid selection must be processed before results are read.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace JsdEditor.Tests
{
    /// <summary>
    /// The editor window's jobs, driven through MainForm's own methods and controls on the sample
    /// BBNE_ROT.jsd (aux data, its 8-frame STI in a sibling folder).
    /// </summary>
    public class MainFormTests
    {
        /// <summary>
        /// The window with the sample open: named at start, as the command line opens it when the
        /// window is shown, or else through OpenPath (a failure there throws rather than waits in a
        /// message box).
        /// </summary>
        sealed class Editor : IDisposable
        {
            internal readonly TempFolder Temp = new TempFolder();
            internal readonly string Path;
            internal readonly MainForm Form;
            internal JsdSession Session { get { return Form.Session; } }
            internal JsdStructure Current { get { return Form.Session.Current; } }

            internal Editor(Action<JsdDocument> change = null, bool atStart = false)
            {
                Theme.Load();
                Path = System.IO.Path.Combine(Samples.DataFolder(Temp.Path), "Tilesets", "BBNE_ROT.jsd");
                // The change is applied to a fresh sample document, which is written over the file
                // before the window opens it.
                if (change != null) { JsdDocument doc = Samples.Bbne(); change(doc); File.WriteAllBytes(Path, doc.Serialize()); }
                Form = new MainForm(atStart ? Path : null);
                Form.Show();
                // Processes the messages queued by Show before the test continues.
                Application.DoEvents();
                if (!atStart) Form.OpenPath(Path);
            }

            internal IEnumerable<Control> All(Control root = null)
            {
                // Depth-first: each control is yielded before its children, recursing through
                // every container.
                foreach (Control c in (root ?? Form).Controls) { yield return c; foreach (Control d in All(c)) yield return d; }
            }

            /// <summary>
            /// Matches exact text. First throws when no control has that text, which fails the
            /// test.
            /// </summary>
            internal T Find<T>(string text) where T : Control { return All().OfType<T>().First(c => c.Text == text); }
            internal void Click(string button) { Find<Button>(button).PerformClick(); }
            /// <summary>
            /// The first item of the menu strip's second top-level menu, whose text names the step
            /// Undo would take back.
            /// </summary>
            internal string UndoMenu { get { return ((ToolStripMenuItem)Form.MainMenuStrip.Items[1]).DropDownItems[0].Text; } }

            /// <summary>An edit records its step under its name, changes what it should, and Undo takes it back.</summary>
            internal void Edit<T>(string step, Action edit, Func<T> read, T expected)
            {
                // The value is read before the edit so Undo can be checked against it. For arrays,
                // Assert.Equal compares elements.
                T before = read();
                edit();
                Assert.Equal(expected, read());
                Assert.Equal("Отменить: " + step, UndoMenu);
                Form.Undo();
                Assert.Equal(before, read());
            }

            /// <summary>
            /// The form goes first, then the temporary folder with its files.
            /// </summary>
            public void Dispose() { Form.Dispose(); Temp.Dispose(); }
        }

        [Fact]
        public void OpensTheFileNamedAtStartWithItsGraphic()
        {
            using (var e = new Editor(atStart: true))
            {
                // One list row per slot. The sample's STI is found under Data/Sti in the same
                // copy.
                Assert.Equal(8, e.Form.StructureList.Items.Count);
                Assert.Equal(System.IO.Path.Combine(e.Temp.Path, "Data", "Sti", "BBNE_ROT.sti"), e.Session.StiPath);
                // Row text is the number, the tile count and ShortFlags of the flags, here 0x8090.
                Assert.StartsWith("№ 0  ·  106 тайл.  ·  MOBILE TRANSPARENT VEHICLE", e.Form.StructureList.Items[0].ToString());
                Assert.Equal("BBNE_ROT.jsd — JSD Editor", e.Form.Text);

                string lone = e.Temp.File("LONE.jsd");
                // A copy outside the data folders has no graphic beside it, so the graphic is null
                // and the note says so.
                File.Copy(e.Path, lone);
                e.Form.OpenPath(lone);
                Assert.Null(e.Session.Graphic);
                Assert.Contains(e.All().OfType<Label>(), l => l.Text == e.Session.GraphicNote && l.Text.StartsWith("Графика не найдена"));

                // A damaged STI beside the JSD: the JSD opens all the same, and the error is the note.
                string damaged = e.Temp.File("DAMAGED.jsd");
                File.Copy(e.Path, damaged);
                // Three bytes are not a readable STI. The JSD still loads, the graphic stays null
                // and the read error becomes the note.
                File.WriteAllBytes(e.Temp.File("DAMAGED.sti"), new byte[] { 1, 2, 3 });
                e.Form.OpenPath(damaged);
                Assert.Equal(damaged, e.Session.PathName);
                Assert.Null(e.Session.Graphic);
                Assert.Contains(e.All().OfType<Label>(), l => l.Text == e.Session.GraphicNote && l.Text.StartsWith("Графика DAMAGED.sti не прочитана"));
            }
        }

        [Fact]
        public void GraphicOpenedByHandShowsTheFrameStep()
        {
            using (var e = new Editor())
            {
                string sti = e.Temp.File("SIXTEEN.sti");
                File.WriteAllBytes(sti, Samples.Sti(16));
                e.Session.SetGraphic(sti);
                // RefreshAll carries the new note to the labels.
                e.Form.RefreshAll();
                Assert.Contains("шаг 2", e.Session.GraphicNote);
                Assert.Contains(e.All().OfType<Label>(), l => l.Text == "Кадр 0 · 8 × 4 px · шаг 2");
                e.Form.SelectStructure(3);
                // Structure 3 maps to frame 6, that is 3 × 2, matching the step in the note.
                Assert.Equal(6, e.Session.FrameFor(e.Session.Selected));
            }
        }

        [Fact]
        public void SavesEditsAndWritesAnUnchangedFileBackAsItWas()
        {
            using (var e = new Editor())
            {
                byte[] original = File.ReadAllBytes(e.Path);
                // Nothing was changed, so saving must reproduce the loaded bytes exactly.
                e.Click("Сохранить");
                Assert.Equal(original, File.ReadAllBytes(e.Path));

                // Setting the control marks the session modified, which shows as the * prefix in
                // the title.
                e.Form.HitPoints.Value = 33;
                Assert.StartsWith("* ", e.Form.Text);
                e.Click("Сохранить");
                // Reloading from disk proves the value reached the file. The title and the
                // Modified flag then return to their saved state.
                Assert.Equal(33, JsdDocument.Load(e.Path).Structures[0].HitPoints);
                Assert.Equal("BBNE_ROT.jsd — JSD Editor", e.Form.Text);
                Assert.False(e.Session.Modified);
            }
        }

        [Fact]
        public void DefinesAndUndefinesASlot()
        {
            using (var e = new Editor())
            {
                e.Form.SelectStructure(2);
                // Undefining leaves the slot null, so Current is null and the row shows the
                // undefined text.
                e.Form.UndefineStructure();
                Assert.Null(e.Current);
                Assert.Equal("№ 2  ·  не определена", e.Form.StructureList.Items[2]);
                Assert.Equal("Отменить: Удаление структуры", e.UndoMenu);
                e.Form.DefineStructure();
                // A newly defined slot has one empty tile and no flags, hence the dash.
                Assert.Equal("№ 2  ·  1 тайл.  ·  —", e.Form.StructureList.Items[2]);
                Assert.Equal("Отменить: Определение структуры", e.UndoMenu);
                // Two undos take back the definition, then the removal, so slot 2 has its three
                // tiles again.
                e.Form.Undo(); e.Form.Undo();
                Assert.Equal(3, e.Current.Tiles.Count);
            }
        }

        [Fact]
        public void StructureFieldsRecordTheirEdits()
        {
            using (var e = new Editor())
            {
                MainForm f = e.Form;
                e.Edit("Материал", () => f.Material.SelectedIndex = 11, () => e.Current.Armour, (byte)11);
                e.Edit("ХП", () => f.HitPoints.Value = 200, () => e.Current.HitPoints, (byte)200);
                e.Edit("Плотность", () => f.Density.Value = 7, () => e.Current.Density, (byte)7);
                e.Edit("Ориентация стены", () => f.Orientation.SelectedIndex = 4, () => e.Current.WallOrientation, (byte)4);
                e.Edit("Партнёр разрушения", () => f.Partner.Value = -9, () => e.Current.DestructionPartner, (sbyte)-9);
                e.Edit("Дельта партнёра", () => f.PartnerDelta.Value = 3, () => e.Current.PartnerDelta, (sbyte)3);
                e.Edit("Z-смещение X", () => f.ZOffsetX.Value = -2, () => e.Current.ZTileOffsetX, (sbyte)-2);
                e.Edit("Z-смещение Y", () => f.ZOffsetY.Value = 5, () => e.Current.ZTileOffsetY, (sbyte)5);
                // Every edit was undone, so the session counts as unmodified again.
                Assert.False(e.Session.Modified);
            }
        }

        [Fact]
        public void RecalculationStoresTheEngineLowByte()
        {
            // Structure 2 gets seven full tiles: 700 cubes × 100 / 255 = 274, stored as 18.
            using (var e = new Editor(doc => { var s = doc.Structures[2]; s.Tiles.Clear(); for (int t = 0; t < 7; t++) { var tile = new JsdTile { X = (sbyte)t }; for (int i = 0; i < 25; i++) tile.Shape[i] = 0x0F; s.Tiles.Add(tile); } }))
            {
                e.Form.SelectStructure(2);
                // The button stores EngineHitPoints cast to a byte. The label shows both the
                // stored byte and the full value.
                e.Edit("Пересчёт ХП", () => e.Click("Пересчитать"), () => e.Current.HitPoints, (byte)18);
                Assert.Contains(e.All().OfType<Label>(), l => l.Text == "в движке: 18 (из 274)");
            }
        }

        [Fact]
        public void FlagCheckboxSetsAndClearsOnlyItsBit()
        {
            using (var e = new Editor())
            {
                // Structure 0 has flags 0x8090, so VEHICLE (bit 15) starts set and TREE (bit 9)
                // starts clear.
                uint flags = e.Current.Flags;
                // The refresh that follows an edit and its undo keeps the selected tile.
                e.Form.TileGrid.ClearSelection();
                e.Form.TileGrid.Rows[2].Selected = true;
                Application.DoEvents();
                // FlagChecks is indexed by bit number, and the step name uses FlagNames at that
                // bit.
                e.Edit("Флаг: Дерево", () => e.Form.FlagChecks[9].Checked = true, () => e.Current.Flags, flags | 0x200);
                e.Edit("Флаг: Транспорт", () => e.Form.FlagChecks[15].Checked = false, () => e.Current.Flags, flags & ~0x8000U);
                Application.DoEvents();
                // After the edits and undos, the session and the grid both still point at tile 2.
                Assert.Equal(new[] { 2, 2 }, new[] { e.Session.Tile, e.Form.TileGrid.SelectedRows[0].Index });
            }
        }

        [Fact]
        public void TilesAreSelectedAddedRemovedAndEdited()
        {
            using (var e = new Editor())
            {
                MainForm f = e.Form;
                f.TileGrid.ClearSelection();
                f.TileGrid.Rows[2].Selected = true;
                Application.DoEvents();
                // Selecting a grid row sets the session's tile and the canvas highlight together.
                Assert.Equal(new[] { 2, 2 }, new[] { e.Session.Tile, f.Canvas.HighlightTile });

                // Tile 2 has Y = -5, so X = 4 gives PosRelToBase 4 + (-5) × 160 = -796.
                e.Edit("Позиция тайла X", () => f.TileX.Value = 4, () => e.Session.CurrentTile.PosRelToBase, (short)(4 + -5 * 160));
                e.Edit("Позиция тайла Y", () => f.TileY.Value = 1, () => e.Session.CurrentTile.Y, (sbyte)1);
                e.Edit("Точка попадания транспорта", () => f.VehicleHit.Value = 6, () => e.Session.CurrentTile.VehicleHitLocation, (byte)6);
                // The roof and passable boxes own bits 1 and 2. Each edit is undone before the
                // next, so only one bit is set at a time.
                e.Edit("Флаг тайла: крыша", () => f.TileRoof.Checked = true, () => e.Session.CurrentTile.Flags, (byte)1);
                e.Edit("Флаг тайла: проходимый", () => f.TilePassable.Checked = true, () => e.Session.CurrentTile.Flags, (byte)2);
                e.Edit("Удаление тайла", f.RemoveTile, () => e.Current.Tiles.Count, 105);
                // Adding selects the new tile, index 106 in a list of 107.
                e.Edit("Добавление тайла", f.AddTile, () => new[] { e.Current.Tiles.Count, e.Session.Tile }, new[] { 107, 106 });

                // After reselecting structure 0, RemoveTile leaves 106 tiles and records no step.
                // Every earlier step was undone, so nothing remains to undo.
                f.SelectStructure(0);
                f.RemoveTile();
                Assert.Equal(106, e.Current.Tiles.Count);
                Assert.False(e.Session.CanUndo);
            }
        }

        [Fact]
        public void ProfileCellsAreToggledClearedAndFilled()
        {
            using (var e = new Editor())
            {
                // A copy is taken so each comparison is against a snapshot, not the live array.
                Func<byte[]> shape = () => (byte[])e.Session.CurrentTile.Shape.Clone();
                byte[] toggled = shape(); toggled[7] ^= 4;
                // Profile 2 toggles bit 2, value 4, of the given cell.
                e.Edit("Профиль LOS", () => e.Form.Profiles[2].CellToggled(7), shape, toggled);
                e.Edit("Очистка профиля", () => e.Click("Очистить"), shape, new byte[25]);
                // Fill sets all four layer bits, 0x0F, in every cell.
                e.Edit("Заполнение профиля", () => e.Click("Заполнить"), shape, Enumerable.Repeat((byte)0x0F, 25).ToArray());
            }
        }

        [Fact]
        public void CopiesPastesAndRotatesAStructure()
        {
            using (var e = new Editor())
            {
                MainForm f = e.Form;
                f.CopyStructure();
                f.SelectStructure(3);
                // Pasting the copied structure 0 over slot 3 gives slot 3 its 106 tiles.
                e.Edit("Вставка структуры", f.PasteStructure, () => e.Current.Tiles.Count, 106);
                f.PasteStructure();
                // The pasted structure is a separate object from the one in slot 0.
                Assert.NotSame(e.Session.Document.Structures[0], e.Current);
                Assert.Equal(0x8090U, e.Current.Flags);

                // Tile 6 sits at (1,-5); clockwise it goes to (5,1) and profile cell 0 to cell 20.
                Func<int[]> tile = () => new int[] { e.Current.Tiles[6].X, e.Current.Tiles[6].Y, e.Current.Tiles[0].Shape[20], e.Current.Tiles[0].Shape[0] };
                e.Edit("Поворот структуры ↻", () => f.RotateStructure(true), tile, new[] { 5, 1, 0x0F, 0 });
                f.RotateStructure(true);
                // From (5, 1), a counterclockwise turn returns tile 6 to (1, -5) and the profile
                // to its original cells, so the two turns undo each other.
                e.Edit("Поворот структуры ↺", () => f.RotateStructure(false), tile, new[] { 1, -5, 0, 0x0F });
            }
        }

        [Fact]
        public void AuxFieldsFlagsAndTileTable()
        {
            using (var e = new Editor())
            {
                MainForm f = e.Form;
                Func<JsdAux> aux = () => e.Session.Document.Aux[0];
                e.Edit("Aux: ориентация", () => f.AuxOrientation.Value = 3, () => aux().WallOrientation, (byte)3);
                e.Edit("Aux: число тайлов", () => f.AuxTiles.Value = 4, () => aux().NumberOfTiles, (byte)4);
                e.Edit("Aux: индекс таблицы тайлов", () => f.AuxLocIndex.Value = 1000, () => aux().TileLocIndex, (ushort)1000);
                e.Edit("Aux: текущий кадр", () => f.AuxCurrentFrame.Value = 2, () => aux().CurrentFrame, (byte)2);
                e.Edit("Aux: число кадров", () => f.AuxFrames.Value = 5, () => aux().NumberOfFrames, (byte)5);
                for (int i = 0; i < 6; i++)
                {
                    // Each lambda captures its own copy of the bit index.
                    int bit = i;
                    // Aux record 0's flags start at 0x01, so each toggle expects that value with
                    // only its own bit flipped; flipping bit 0 gives 0.
                    e.Edit("Aux-флаг: " + JsdInfo.AuxFlagNames[bit], () => f.AuxChecks[bit].Checked = !f.AuxChecks[bit].Checked, () => aux().Flags, (byte)(0x01 ^ (1 << bit)));
                }

                Func<int[]> locs = () => e.Session.Document.TileLocs.SelectMany(l => new int[] { l.X, l.Y }).ToArray();
                // Text that is not a number is refused: the cell shows -1 again and no step is
                // recorded.
                f.LocGrid.Rows[0].Cells[1].Value = "abc";
                Application.DoEvents();
                Assert.Equal("-1", f.LocGrid.Rows[0].Cells[1].Value.ToString());
                Assert.False(e.Session.CanUndo);
                // 300 is outside the signed-byte range and is stored as 127, the largest value a
                // row can hold.
                e.Edit("Таблица тайлов", () => { f.LocGrid.Rows[1].Cells[0].Value = "300"; Application.DoEvents(); }, locs, new[] { 1, -1, 127, 2 });
                // The grid's grandparent is the aux block, and both row buttons must lie inside
                // its client area.
                Control block = f.LocGrid.Parent.Parent;
                foreach (Button b in new[] { e.Find<Button>("+ строка"), e.Find<Button>("− строка") })
                    Assert.True(block.ClientRectangle.Contains(block.RectangleToClient(b.RectangleToScreen(b.ClientRectangle))), b.Text + " вне aux-блока");
                // A new row is appended as (0, 0).
                e.Edit("Строка таблицы тайлов", () => e.Click("+ строка"), locs, new[] { 1, -1, 0, 2, 0, 0 });
                // Removing a row leaves only the first row, (1, -1).
                e.Edit("Удаление строки таблицы", () => e.Click("− строка"), locs, new[] { 1, -1 });
            }
        }

        [Fact]
        public void PreviewOptionsChangeOnlyTheView()
        {
            using (var e = new Editor())
            {
                MainForm f = e.Form;
                // Unscrolled, the farthest diamonds up and left of the image are still on the canvas.
                Point c = f.Canvas.BaseCenter();
                float z = f.Canvas.Zoom;
                Assert.True(e.Current.Tiles.All(t => c.X + ((t.X - t.Y) * 20 - 20) * z >= 0 && c.Y + ((t.X + t.Y) * 10 - 10) * z >= 0));
                // Choosing a fixed zoom turns auto-fit off.
                e.Find<RadioButton>("2×").Checked = true;
                Assert.False(f.Canvas.AutoFit);
                Assert.Equal(2f, f.Canvas.Zoom);
                f.OffsetsPreview.Checked = false;
                f.ShowTilesCheck.Checked = false;
                Assert.False(f.Canvas.UseOffsets || f.Canvas.ShowTiles);
                // Pixel (0,0) of frame 0 is an ETRLE transparent run: hidden it shows the checker,
                // shown it takes palette colour 0.
                Func<Color> corner = () =>
                {
                    using (var shot = new Bitmap(f.Canvas.Width, f.Canvas.Height))
                    {
                        // The canvas is rendered to a bitmap, and the pixel just inside the
                        // top-left corner of the placed frame is read.
                        f.Canvas.DrawToBitmap(shot, new Rectangle(Point.Empty, shot.Size));
                        Rectangle placed = f.Canvas.PlacedRect();
                        return shot.GetPixel(placed.X + 1, placed.Y + 1);
                    }
                };
                Assert.Equal(Theme.CheckerA.ToArgb(), corner().ToArgb());
                f.HideZero.Checked = false;
                // The box's text follows its state.
                Assert.Equal("Показать цвет № 0", f.HideZero.Text);
                Assert.Equal(e.Session.Graphic.Palette[0].ToArgb(), corner().ToArgb());
                // Frame 3 sits at (3, −3); without offsets it is centred all the same.
                f.SelectStructure(3);
                Rectangle frame = f.Canvas.PlacedRect();
                // Centred in the client area: half the spare width and height on each side.
                Assert.Equal(new Point((f.Canvas.ClientSize.Width - frame.Width) / 2, (f.Canvas.ClientSize.Height - frame.Height) / 2), frame.Location);
                // None of these view changes is an undoable step.
                Assert.False(e.Session.CanUndo);
            }
        }

        [Fact]
        public void CubeViewShowsOneCubePerFilledCell()
        {
            // Structure 2's tiles are empty, so only their ground outlines are drawn.
            using (var e = new Editor(doc => doc.Structures[2].Tiles.ForEach(t => Array.Clear(t.Shape, 0, 25))))
            {
                MainForm f = e.Form;
                // Structure 0 draws 111 cubes and structure 1 draws 8.
                Assert.Equal(111, f.Cubes.CubeCount);
                f.SelectStructure(1);
                Assert.Equal(8, f.Cubes.CubeCount);

                // The selected tile's outline is the one marked.
                Func<string> shot = () =>
                {
                    using (var bmp = new Bitmap(f.Cubes.Width, f.Cubes.Height))
                    {
                        f.Cubes.DrawToBitmap(bmp, new Rectangle(Point.Empty, bmp.Size));
                        var pixels = new System.Text.StringBuilder();
                        // Every pixel's ARGB value goes into one string, so any change in the
                        // picture changes the string.
                        for (int y = 0; y < bmp.Height; y++) for (int x = 0; x < bmp.Width; x++) pixels.Append(bmp.GetPixel(x, y).ToArgb()).Append(',');
                        return pixels.ToString();
                    }
                };
                f.SelectStructure(2);
                string baseTile = shot();
                f.TileGrid.ClearSelection();
                f.TileGrid.Rows[2].Selected = true;
                Application.DoEvents();
                Assert.Equal(2, e.Session.Tile);
                // Moving the selection from the base tile to tile 2 must change the drawn picture.
                Assert.NotEqual(baseTile, shot());
            }
        }

        [Fact]
        public void ThemeSwitchIsKeptInTheSettings()
        {
            using (new KeptTheme())
            using (var e = new Editor())
            {
                e.Form.UseTheme(false);
                // The dark colour is kept for comparison. The click that follows, on the third
                // menu's second item, switches to the light theme.
                Color dark = e.Form.BackColor;
                ((ToolStripMenuItem)e.Form.MainMenuStrip.Items[2]).DropDownItems[1].PerformClick();
                Assert.NotEqual(dark, e.Form.BackColor);
                Assert.Equal(Theme.Background, e.Form.BackColor);
                // Theme.Load must bring back the light choice the click saved, not the value just
                // set in memory.
                Theme.Light = false;
                Theme.Load();
                Assert.True(Theme.Light);
                // UseTheme saves as well: afterwards the reloaded setting is dark and the colours
                // match the start.
                e.Form.UseTheme(false);
                Theme.Load();
                Assert.False(Theme.Light);
                Assert.Equal(dark, e.Form.BackColor);
            }
        }

        [Fact]
        public void AboutShowsItsTextAndIcon()
        {
            using (var e = new Editor())
            using (var about = new AboutForm(e.Form.Icon))
            {
                // The window gets the main form's icon, and its only PictureBox must hold a 64 ×
                // 64 image.
                about.Show();
                Assert.Equal(5, about.Memo.Lines.Length);
                Assert.StartsWith("Открывает и сохраняет файлы JSD", about.Memo.Text);
                Image picture = about.Controls.OfType<PictureBox>().Single().Image;
                Assert.Equal(new Size(64, 64), picture.Size);
            }
        }
    }
}
