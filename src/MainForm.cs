/*
 * Builds and runs the main window of an editor for .jsd structure files. The window has a
 * structure list and tile grid on the left, four visibility-profile grids, an image canvas and a
 * cube view in the middle, and structure, flag, tile and aux fields on the right. Edit handlers
 * share one pattern: they check the refreshing flag, pass a labelled lambda that changes the
 * document to Session.Change, and then call RefreshAll, which rebuilds every control from Session.
 * RefreshAll raises refreshing while it writes values back, so the change events those writes fire
 * are ignored instead of being recorded as new edits. Session.Selected and Session.Tile are the
 * shared selection that the handlers, the Change* helpers and the refresh code all index by.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Windows.Forms;

namespace JsdEditor {
    /// <summary>
    /// Values shown in the controls are not read back as state. Each RefreshAll rewrites them from
    /// Session, so a control only holds its own value between a user edit and the next refresh.
    /// </summary>
    public sealed class MainForm : Form {
        /// <summary>
        /// Holds the open document, the selection (Selected and Tile), the loaded graphic and the
        /// undo state. Every handler below reads and writes through it.
        /// </summary>
        internal readonly JsdSession Session = new JsdSession();
        internal readonly GraphicCanvas Canvas = new GraphicCanvas();
        internal readonly ListBox StructureList = new ListBox();
        internal readonly CheckBox HideZero = new CheckBox();
        internal readonly CheckBox OffsetsPreview = new CheckBox();
        internal readonly CheckBox ShowTilesCheck = new CheckBox();
        internal readonly ComboBox Material = new ComboBox();
        internal readonly ComboBox Orientation = new ComboBox();
        /// <summary>
        /// The first two arguments pair with the casts the handlers apply: 0–255 with byte fields,
        /// −128–127 with sbyte fields, and 0–65535 with the ushort table index. Because of this
        /// pairing, Value always fits the type it is cast to.
        /// </summary>
        internal readonly NumericUpDown HitPoints = Theme.Number(0, 255, 0, 64), Density = Theme.Number(0, 255, 0, 64), Partner = Theme.Number(-128, 127, 0, 64), PartnerDelta = Theme.Number(-128, 127, 0, 64), ZOffsetX = Theme.Number(-128, 127, 0, 64), ZOffsetY = Theme.Number(-128, 127, 0, 64), TileX = Theme.Number(-128, 127, 0, 64), TileY = Theme.Number(-128, 127, 0, 64), VehicleHit = Theme.Number(0, 255, 0, 64), AuxOrientation = Theme.Number(0, 255, 0, 64), AuxTiles = Theme.Number(0, 255, 0, 64), AuxLocIndex = Theme.Number(0, 65535, 0, 76), AuxCurrentFrame = Theme.Number(0, 255, 0, 64), AuxFrames = Theme.Number(0, 255, 0, 64);
        internal readonly CheckBox TileRoof = new CheckBox(), TilePassable = new CheckBox();
        /// <summary>
        /// These arrays are sized here but filled by BuildProfileColumn and BuildSidebar. The
        /// constructor wires their events only after those builders have run; wiring them earlier
        /// would hit null elements.
        /// </summary>
        internal readonly ProfileGrid[] Profiles = new ProfileGrid[4];
        internal readonly CheckBox[] FlagChecks = new CheckBox[32];
        internal readonly CheckBox[] AuxChecks = new CheckBox[6];
        internal readonly DataGridView LocGrid = new DataGridView();
        internal readonly DataGridView TileGrid = new DataGridView();
        internal readonly CubeView Cubes = new CubeView();
        readonly Button open = Theme.Button("Открыть…", 108), save = Theme.Button("Сохранить", 108), saveAs = Theme.Button("Сохранить как…", 154), undoButton = Theme.Button("Отменить", 112), graphicOpen = Theme.Button("Графика…", 112), aboutButton = Theme.Button("О программе", 130);
        readonly Button define = Theme.Button("Определить", 112), undefine = Theme.Button("Удалить", 100), addTile = Theme.Button("+ тайл", 84), removeTile = Theme.Button("− тайл", 84), copyStruct = Theme.Button("Копировать", 96), pasteStruct = Theme.Button("Вставить", 88), rotCcw = Theme.Button("↺ 90°", 76), rotCw = Theme.Button("↻ 90°", 76), recalcHp = Theme.Button("Пересчитать", 116);
        readonly Button clearProfile = Theme.Button("Очистить", 100), fillProfile = Theme.Button("Заполнить", 104), addLoc = Theme.Button("+ строка", 92), removeLoc = Theme.Button("− строка", 92);
        /// <summary>
        /// This is an editor-local copy set by CopyStructure, not the system clipboard. Nothing in
        /// this form clears it, so it stays available after another file is opened.
        /// </summary>
        JsdStructure clipboard;
        readonly List<RadioButton> zoomChoices = new List<RadioButton>();
        /// <summary>
        /// Raised while RefreshCanvas sets the zoom buttons to match Canvas.Zoom. Their
        /// CheckedChanged handlers then return early and do not turn AutoFit off.
        /// </summary>
        bool syncingZoom;
        readonly Label logo = new Label() { Text = "JSD EDITOR", Dock = DockStyle.Left, Width = 205, Font = Theme.Font(22, FontStyle.Bold), ForeColor = Theme.Accent, TextAlign = ContentAlignment.MiddleLeft };
        readonly Label fileTitle = Theme.Label("Редактор физики Jagged Alliance 2", 760), fileDetails = Theme.Label("Откройте файл, чтобы начать работу", 760), status = Theme.Label("Готово", 1000), imageInfo = Theme.Label("", 260), structTitle = Theme.Label("СТРУКТУРА", 356), engineHp = Theme.Label("в движке: 0", 150), fileInfo = Theme.Label("", 226), profileInfo = Theme.Label("", 356);
        readonly Panel auxBlock = new Panel();
        internal Panel SidePanel;
        /// <summary>
        /// Indexed by layer number, with 0 as the lowest band. BuildProfileColumn reads the
        /// captions from 3 down to 0, so the top layer appears first on screen.
        /// </summary>
        static readonly string[] LayerCaptions = new[] { "Слой 0 · 0–2 фута · низ", "Слой 1 · 2–4 фута", "Слой 2 · 4–6 футов", "Слой 3 · 6–8 футов · верх" };
        /// <summary>
        /// ApplyTheme repaints these panels: those in surfaces get Background and those in chrome
        /// get Panel. A container created without being added to one of these lists keeps its old
        /// colour after a theme switch.
        /// </summary>
        readonly List<Control> chrome = new List<Control>(), surfaces = new List<Control>();
        /// <summary>
        /// RefreshAll enables the controls in each list only when a file is open, when a structure
        /// is defined in the selected slot, or when a tile is selected. Afterwards it overrides
        /// define, undefine, removeTile and pasteStruct with narrower rules.
        /// </summary>
        readonly List<Control> needsFile = new List<Control>(), needsStructure = new List<Control>(), needsTile = new List<Control>();
        /// <summary>
        /// Holds the menu items created with fileRequired set. RefreshAll enables them together
        /// with needsFile.
        /// </summary>
        readonly List<ToolStripItem> fileMenus = new List<ToolStripItem>();
        readonly ToolTip tips = new ToolTip();
        MenuStrip menu;
        RadioButton darkChoice, lightChoice;
        ToolStripMenuItem darkItem, lightItem, undoMenu;
        /// <summary>
        /// Set while code writes values into controls (RefreshAll, ApplyTheme, RefreshLocGrid).
        /// Every change handler checks it first, so programmatic updates never become edits.
        /// </summary>
        bool refreshing;

        /// <summary>
        /// The layout is built before any events are wired, because the handler loops need
        /// Profiles, FlagChecks and AuxChecks, which the Build* calls create. RefreshAll and
        /// ApplyTheme run last so the empty state and the colours cover every control.
        /// </summary>
        public MainForm(string initialPath) {
            Text = "JSD Editor — Jagged Alliance 2"; Name = "MainForm"; StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(1360, 880); MinimumSize = new Size(1280, 800);
            BackColor = Theme.Background; ForeColor = Theme.Text; Font = Theme.Font(9.5f);
            AutoScaleMode = AutoScaleMode.Dpi;
            KeyPreview = true;
            // ExtractAssociatedIcon throws ArgumentException for a bad path. It is swallowed here,
            // and the form keeps its default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch (ArgumentException) { }
            var root = new TableLayoutPanel() { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 5, Margin = Padding.Empty, Padding = Padding.Empty, BackColor = Theme.Background };
            surfaces.Add(root);
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 26)); root.RowStyles.Add(new RowStyle(SizeType.Absolute, 64)); root.RowStyles.Add(new RowStyle(SizeType.Absolute, 43)); root.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); root.RowStyles.Add(new RowStyle(SizeType.Absolute, 27));
            Controls.Add(root);
            root.Controls.Add(BuildMenu(), 0, 0);

            var header = new Panel() { Dock = DockStyle.Fill, Margin = Padding.Empty, Padding = new Padding(14, 3, 10, 3), BackColor = Theme.Panel };
            chrome.Add(header);
            var themeControls = new FlowLayoutPanel() { Dock = DockStyle.Right, Width = 236, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, BackColor = Theme.Panel, Padding = new Padding(0, 12, 4, 0), Margin = Padding.Empty };
            chrome.Add(themeControls);
            darkChoice = ThemeChoice("Тёмная", false); lightChoice = ThemeChoice("Светлая", true);
            var themeLabel = Theme.Label("Тема", 46); themeLabel.Margin = new Padding(3, 8, 0, 0);
            themeControls.Controls.AddRange(new Control[] { themeLabel, darkChoice, lightChoice });
            var title = new Panel() { Dock = DockStyle.Fill, BackColor = Theme.Panel };
            chrome.Add(title);
            fileTitle.Dock = DockStyle.Top; fileTitle.Height = 31; fileTitle.ForeColor = Theme.Text; fileTitle.Font = Theme.Font(12, FontStyle.Bold);
            fileTitle.AutoEllipsis = true;
            fileDetails.Dock = DockStyle.Top; fileDetails.Height = 23; fileDetails.AutoEllipsis = true;
            // With docking, controls added earlier are laid out last. The Fill panel title is
            // added before the Right and Left panels, so it gets whatever width they leave.
            title.Controls.Add(fileDetails); title.Controls.Add(fileTitle); header.Controls.Add(title); header.Controls.Add(themeControls); header.Controls.Add(logo);
            root.Controls.Add(header, 0, 1);

            var toolbar = Row();
            chrome.Add(toolbar); toolbar.Padding = new Padding(8, 2, 0, 0);
            toolbar.Controls.AddRange(new Control[] { open, save, saveAs, undoButton, graphicOpen, aboutButton });
            root.Controls.Add(toolbar, 0, 2);

            var body = new Panel() { Dock = DockStyle.Fill, Margin = new Padding(10, 5, 10, 0), BackColor = Theme.Background };
            surfaces.Add(body);
            var side = BuildSidebar(); side.Dock = DockStyle.Right; side.Width = 396;
            var left = BuildLeft(); left.Dock = DockStyle.Left; left.Width = 252;
            var center = new Panel() { Dock = DockStyle.Fill, Padding = new Padding(10, 0, 10, 0), BackColor = Theme.Background };
            surfaces.Add(center);
            var profiles = BuildProfileColumn();
            profiles.Dock = DockStyle.Left; profiles.Width = 292;
            var stiBlock = new Panel() { Dock = DockStyle.Fill, BackColor = Theme.Background };
            surfaces.Add(stiBlock);
            var stiPanel = BuildStiBlock(); stiPanel.Dock = DockStyle.Bottom; stiPanel.Height = 360;
            Cubes.Dock = DockStyle.Fill;
            // Cubes is docked Fill and added before the bottom-docked image panel, so the cube
            // view takes the height left above that 360 px panel.
            stiBlock.Controls.Add(Cubes); stiBlock.Controls.Add(stiPanel);
            center.Controls.Add(stiBlock); center.Controls.Add(profiles);
            // The same ordering applies here: center (Fill) is added first and gets the width
            // between the 396 px sidebar and the 252 px left column.
            body.Controls.Add(center); body.Controls.Add(side); body.Controls.Add(left);
            root.Controls.Add(body, 0, 3);

            status.Dock = DockStyle.Fill; status.Margin = new Padding(12, 0, 6, 0); status.AutoEllipsis = true; root.Controls.Add(status, 0, 4);

            // define and undefine are listed here for the no-file case only. Once a file is open,
            // RefreshAll sets them from whether the selected slot is defined.
            needsFile.AddRange(new Control[] { save, saveAs, undoButton, graphicOpen, StructureList, define, undefine, HideZero, OffsetsPreview, ShowTilesCheck });
            aboutButton.Click += (_, __) => ShowAbout();
            open.Click += (_, __) => OpenDialog();
            save.Click += (_, __) => SaveFile(false);
            saveAs.Click += (_, __) => SaveFile(true);
            undoButton.Click += (_, __) => Undo();
            graphicOpen.Click += (_, __) => OpenGraphicDialog();
            define.Click += (_, __) => DefineStructure();
            undefine.Click += (_, __) => UndefineStructure();
            // RefreshAll assigns SelectedIndex itself, so the refreshing check stops that
            // assignment from re-entering RefreshAll. Tile is reset to 0 because the newly
            // selected structure may have fewer tiles than the previous one.
            StructureList.SelectedIndexChanged += (_, __) => {
                if (refreshing || StructureList.SelectedIndex < 0) { return; }
                Session.Selected = StructureList.SelectedIndex; Session.Tile = 0; RefreshAll();
            };
            Material.SelectedIndexChanged += (_, __) => {
                // FillCombo can add an extra entry for a stored value beyond the known list.
                // Selecting that entry fails the Length check, so the out-of-range byte is never
                // overwritten with the extra entry's index.
                if (!refreshing && Session.Current != null && Material.SelectedIndex >= 0 && Material.SelectedIndex < JsdInfo.Materials.Length) {
                    ChangeByte("Материал", s => s.Armour = (byte)Material.SelectedIndex);
                }
            };
            HitPoints.ValueChanged += (_, __) => { if (!refreshing && Session.Current != null) { ChangeByte("ХП", s => s.HitPoints = (byte)HitPoints.Value); } };
            // The engine value is truncated to a byte before it is stored. For example, 300
            // filled-cube points give 300 & 0xFF = 44.
            recalcHp.Click += (_, __) => { if (Session.Current != null) { ChangeByte("Пересчёт ХП", s => s.HitPoints = (byte)(s.EngineHitPoints() & 0xFF)); } };
            Density.ValueChanged += (_, __) => { if (!refreshing && Session.Current != null) { ChangeByte("Плотность", s => s.Density = (byte)Density.Value); } };
            Orientation.SelectedIndexChanged += (_, __) => {
                if (!refreshing && Session.Current != null && Orientation.SelectedIndex >= 0 && Orientation.SelectedIndex < JsdInfo.Orientations.Length) {
                    ChangeByte("Ориентация стены", s => s.WallOrientation = (byte)Orientation.SelectedIndex);
                }
            };
            Partner.ValueChanged += (_, __) => { if (!refreshing && Session.Current != null) { ChangeByte("Партнёр разрушения", s => s.DestructionPartner = (sbyte)Partner.Value); } };
            PartnerDelta.ValueChanged += (_, __) => { if (!refreshing && Session.Current != null) { ChangeByte("Дельта партнёра", s => s.PartnerDelta = (sbyte)PartnerDelta.Value); } };
            ZOffsetX.ValueChanged += (_, __) => { if (!refreshing && Session.Current != null) { ChangeByte("Z-смещение X", s => s.ZTileOffsetX = (sbyte)ZOffsetX.Value); } };
            ZOffsetY.ValueChanged += (_, __) => { if (!refreshing && Session.Current != null) { ChangeByte("Z-смещение Y", s => s.ZTileOffsetY = (sbyte)ZOffsetY.Value); } };
            // Each check box gets its own copy of the loop index. A for-loop variable is one
            // shared variable, so without the copy every lambda would see 32.
            for (var bit = 0; bit < 32; bit++) {
                var flag = bit;
                FlagChecks[bit].CheckedChanged += (_, __) => {
                    if (!refreshing && Session.Current != null) {
                        // The bit comes from JsdInfo.FlagBits, so bit positions in the file need
                        // not follow the check-box order. Checking ORs the mask in; unchecking
                        // ANDs with its complement and leaves the other flags intact.
                        Session.Change("Флаг: " + JsdInfo.FlagNames[flag], d => { var s = d.Structures[Session.Selected]; if (FlagChecks[flag].Checked) { s.Flags |= JsdInfo.FlagBits[flag]; } else { s.Flags &= ~JsdInfo.FlagBits[flag]; } });
                        RefreshAll();
                    }
                };
            }
            TileGrid.SelectionChanged += (_, __) => {
                if (refreshing || Session.Current == null) { return; }
                // The row comes from SelectedRows first and falls back to the current row. With
                // neither, the index is −1 and the event is ignored.
                var index = TileGrid.SelectedRows.Count > 0 ? TileGrid.SelectedRows[0].Index : (TileGrid.CurrentRow == null ? -1 : TileGrid.CurrentRow.Index);
                if (index < 0 || index == Session.Tile) { return; }
                // Re-selecting the tile already shown is skipped. RefreshAll clears and refills
                // these rows, so it is posted rather than run inside the grid's own selection
                // event.
                Session.Tile = index; BeginInvoke((Action)(() => RefreshAll()));
            };
            copyStruct.Click += (_, __) => CopyStructure();
            pasteStruct.Click += (_, __) => PasteStructure();
            rotCcw.Click += (_, __) => RotateStructure(false);
            rotCw.Click += (_, __) => RotateStructure(true);
            addTile.Click += (_, __) => AddTile();
            removeTile.Click += (_, __) => RemoveTile();
            // Tile edits check CurrentTile instead of Current, since a defined structure may still
            // have no selected tile.
            TileX.ValueChanged += (_, __) => { if (!refreshing && Session.CurrentTile != null) { ChangeTile("Позиция тайла X", t => t.X = (sbyte)TileX.Value); } };
            TileY.ValueChanged += (_, __) => { if (!refreshing && Session.CurrentTile != null) { ChangeTile("Позиция тайла Y", t => t.Y = (sbyte)TileY.Value); } };
            VehicleHit.ValueChanged += (_, __) => { if (!refreshing && Session.CurrentTile != null) { ChangeTile("Точка попадания транспорта", t => t.VehicleHitLocation = (byte)VehicleHit.Value); } };
            TileRoof.CheckedChanged += (_, __) => {
                if (!refreshing && Session.CurrentTile != null) {
                    // Tile flag bit 1 marks a roof tile and bit 2 a passable one. The complement
                    // is taken as int and cast back to byte, because ~ on a byte yields int.
                    ChangeTile("Флаг тайла: крыша", t => { if (TileRoof.Checked) { t.Flags |= 1; } else { t.Flags = (byte)(t.Flags & ~1); } });
                }
            };
            TilePassable.CheckedChanged += (_, __) => {
                if (!refreshing && Session.CurrentTile != null) {
                    ChangeTile("Флаг тайла: проходимый", t => { if (TilePassable.Checked) { t.Flags |= 2; } else { t.Flags = (byte)(t.Flags & ~2); } });
                }
            };
            // The lambdas capture level, a per-iteration copy, so each grid reports its own layer
            // to ToggleCell.
            for (var layer = 0; layer < 4; layer++) {
                var level = layer;
                Profiles[level].CellToggled = cell => ToggleCell(level, cell);
                // A null hover text means the pointer left the cells, so the default status is
                // rebuilt. Any other text replaces the status directly.
                Profiles[level].Hovered = text => { if (text == null) { UpdateStatus(null); } else { status.Text = text; } };
            }
            clearProfile.Click += (_, __) => SetProfile(0);
            // 0x0F sets all four layer bits (0x01 to 0x08) in every cell, which marks a full
            // column of cubes.
            fillProfile.Click += (_, __) => SetProfile(0x0F);
            // The aux handlers do not check Session.Current, because aux entries are indexed by
            // slot even when the slot has no structure. ChangeAux does the document and HasAux
            // checks instead.
            AuxOrientation.ValueChanged += (_, __) => { if (!refreshing) { ChangeAux("Aux: ориентация", a => a.WallOrientation = (byte)AuxOrientation.Value); } };
            AuxTiles.ValueChanged += (_, __) => { if (!refreshing) { ChangeAux("Aux: число тайлов", a => a.NumberOfTiles = (byte)AuxTiles.Value); } };
            AuxLocIndex.ValueChanged += (_, __) => { if (!refreshing) { ChangeAux("Aux: индекс таблицы тайлов", a => a.TileLocIndex = (ushort)AuxLocIndex.Value); } };
            AuxCurrentFrame.ValueChanged += (_, __) => { if (!refreshing) { ChangeAux("Aux: текущий кадр", a => a.CurrentFrame = (byte)AuxCurrentFrame.Value); } };
            AuxFrames.ValueChanged += (_, __) => { if (!refreshing) { ChangeAux("Aux: число кадров", a => a.NumberOfFrames = (byte)AuxFrames.Value); } };
            for (var bit = 0; bit < 6; bit++) {
                var flag = bit;
                // The flag copy works as in the structure-flag loop. The mask comes from
                // AuxFlagBits, and clearing casts back to byte.
                AuxChecks[bit].CheckedChanged += (_, __) => { if (!refreshing) { ChangeAux("Aux-флаг: " + JsdInfo.AuxFlagNames[flag], a => { if (AuxChecks[flag].Checked) { a.Flags |= JsdInfo.AuxFlagBits[flag]; } else { a.Flags = (byte)(a.Flags & ~JsdInfo.AuxFlagBits[flag]); } }); } };
            }
            LocGrid.CellValueChanged += (_, e) => {
                // The row is checked against TileLocs.Count because grid row indexes map
                // one-to-one onto the table.
                if (refreshing || Session.Document == null || e.RowIndex < 0 || e.RowIndex >= Session.Document.TileLocs.Count) { return; }
                var row = e.RowIndex; var column = e.ColumnIndex;
                var raw = LocGrid.Rows[row].Cells[column].Value;
                int value;
                // Text that is not an integer is not stored. A posted RefreshLocGrid puts the
                // stored value back into the cell.
                if (raw == null || !int.TryParse(raw.ToString(), out value)) { BeginInvoke((Action)RefreshLocGrid); return; }
                // Out-of-range numbers are clamped to the sbyte range, not rejected. For example,
                // typing 200 stores 127 and typing −300 stores −128.
                value = Math.Max(-128, Math.Min(127, value));
                // Column 0 is X; any other column is treated as Y.
                Session.Change("Таблица тайлов", d => { if (column == 0) { d.TileLocs[row].X = (sbyte)value; } else { d.TileLocs[row].Y = (sbyte)value; } });
                // Posted like the tile grid's refresh: the edit is committed while the grid is
                // still moving its current cell, and its rows may not be cleared before that ends.
                BeginInvoke((Action)(() => RefreshAll()));
            };
            // New rows are always appended and removal always takes the last row, so table indexes
            // already used by aux entries keep pointing at the same rows.
            addLoc.Click += (_, __) => { if (Session.Document != null) { Session.Change("Строка таблицы тайлов", d => d.TileLocs.Add(new JsdTileLoc())); RefreshAll(); } };
            removeLoc.Click += (_, __) => { if (Session.Document != null && Session.Document.TileLocs.Count > 0) { Session.Change("Удаление строки таблицы", d => d.TileLocs.RemoveAt(d.TileLocs.Count - 1)); RefreshAll(); } };
            // Only the label text changes here. RefreshCanvas passes HideZero.Checked to SetImage,
            // so the image is re-rendered with or without index 0.
            HideZero.CheckedChanged += (_, __) => { HideZero.Text = HideZero.Checked ? "Цвет № 0 скрыт" : "Показать цвет № 0"; RefreshCanvas(); };
            // These two toggles set canvas properties directly and do not go through RefreshAll,
            // since they change no document data.
            OffsetsPreview.CheckedChanged += (_, __) => Canvas.UseOffsets = OffsetsPreview.Checked;
            ShowTilesCheck.CheckedChanged += (_, __) => Canvas.ShowTiles = ShowTilesCheck.Checked;
            AllowDrop = true;
            // The cursor shows Copy only when the drag carries at least one file path. The
            // extension is checked later, in OpenDropped.
            DragEnter += (_, e) => { e.Effect = DroppedPath(e) == null ? DragDropEffects.None : DragDropEffects.Copy; };
            // Opening is posted so the drop event returns before OpenDropped shows any message box
            // or save prompt.
            DragDrop += (_, e) => { var path = DroppedPath(e); if (path != null) { BeginInvoke((Action)(() => OpenDropped(path))); } };
            // Closing is cancelled when the user chooses Cancel at the unsaved-changes prompt or
            // when the save it offers does not succeed.
            FormClosing += (_, e) => { if (!ConfirmDiscard()) { e.Cancel = true; } };
            tips.SetToolTip(graphicOpen, "Открыть STI-изображение для просмотра. Автоматически ищется рядом с JSD и в соседних папках.");
            tips.SetToolTip(define, "Определить структуру в выбранном слоте: один тайл с пустым профилем.");
            tips.SetToolTip(undefine, "Убрать определение структуры из слота. Файл хранит только определённые структуры.");
            tips.SetToolTip(recalcHp, "Записать ХП, которое вычислит движок: (заполненные кубы × 100 / 255) mod 256.");
            tips.SetToolTip(HideZero, "Кнопка нажата — прозрачны индекс 0 и прогоны ETRLE. Отжата — индекс 0 снова виден. Файл не меняется.");
            tips.SetToolTip(OffsetsPreview, "Показывать картинку со смещениями кадра и ромб базового тайла 40×20 в точке движка.");
            tips.SetToolTip(ShowTilesCheck, "Ромбы дополнительных тайлов структуры: жёлтый — база, голубые — остальные тайлы мультитайловой структуры.");
            tips.SetToolTip(clearProfile, "Обнулить профиль видимости выбранного тайла во всех четырёх слоях.");
            tips.SetToolTip(fillProfile, "Заполнить все ячейки профиля во всех четырёх слоях (значение 0x0F).");
            tips.SetToolTip(copyStruct, "Скопировать структуру целиком (тайлы и профили) в буфер редактора.");
            tips.SetToolTip(pasteStruct, "Вставить структуру из буфера в выбранный слот вместо текущей.");
            tips.SetToolTip(rotCcw, "Повернуть структуру на 90° против часовой: позиции тайлов и ячейки профиля 5×5 вокруг центра базового тайла.");
            tips.SetToolTip(rotCw, "Повернуть структуру на 90° по часовой: позиции тайлов и ячейки профиля 5×5 вокруг центра базового тайла.");
            tips.SetToolTip(TileGrid, "Тайлы структуры: выбор строки переключает профиль и подсветку ромба на картинке.");
            tips.SetToolTip(Cubes, "3D-вид кубиков структуры по слоям: вращение мышью, масштаб колесом.");
            RefreshAll();
            ApplyTheme();
            // The start-up file opens only after the window is shown, so an error from Safe
            // appears over a visible owner window.
            if (!string.IsNullOrEmpty(initialPath)) { Shown += (_, __) => Safe(() => OpenPath(initialPath)); }
        }

        /// <summary>
        /// AutoScroll lets the single-line toolbar scroll instead of clipping buttons when the
        /// window is narrow.
        /// </summary>
        static FlowLayoutPanel Row() {
            return new FlowLayoutPanel() { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, Margin = Padding.Empty, BackColor = Theme.Panel, AutoScroll = true };
        }

        /// <summary>
        /// Rows for the sidebar and the profile column have a fixed size and no wrapping. Each row
        /// is registered in chrome so theme switches recolour it.
        /// </summary>
        FlowLayoutPanel SideRow(int width, int height) {
            var row = new FlowLayoutPanel() { FlowDirection = FlowDirection.LeftToRight, WrapContents = false, AutoScroll = false, Width = width, Height = height, Margin = Padding.Empty, BackColor = Theme.Panel };
            chrome.Add(row);
            return row;
        }

        /// <summary>
        /// Builds the image panel: a title line with imageInfo, a wrapped row of view toggles and
        /// zoom buttons, and the canvas filling the rest.
        /// </summary>
        Panel BuildStiBlock() {
            var block = new Panel() { BackColor = Theme.Panel, Padding = new Padding(6, 2, 6, 6) };
            chrome.Add(block);
            var imageHeader = new Panel() { Dock = DockStyle.Top, Height = 22, BackColor = Theme.Panel };
            chrome.Add(imageHeader);
            var imageLabel = Theme.Label("ГРАФИКА STI · ВСПОМОГАТЕЛЬНО", 210);
            imageLabel.Dock = DockStyle.Left; imageLabel.ForeColor = Theme.Text; imageLabel.Font = Theme.Font(9, FontStyle.Bold);
            imageInfo.Dock = DockStyle.Fill; imageInfo.Margin = new Padding(8, 0, 0, 0); imageInfo.AutoEllipsis = true;
            imageHeader.Controls.Add(imageInfo); imageHeader.Controls.Add(imageLabel);
            var imageControls = Row();
            chrome.Add(imageControls);
            imageControls.Dock = DockStyle.Top; imageControls.Height = 72; imageControls.WrapContents = true;
            // HideZero is shown as a toggle button and starts pressed. This matches its handler's
            // pressed text, so the first RefreshCanvas hides index 0.
            HideZero.Appearance = Appearance.Button; HideZero.Checked = true; HideZero.Text = "Цвет № 0 скрыт"; HideZero.Width = 150; HideZero.Height = 30; HideZero.Margin = new Padding(3);
            HideZero.FlatStyle = FlatStyle.Flat; HideZero.FlatAppearance.BorderColor = Theme.Border; HideZero.FlatAppearance.CheckedBackColor = Theme.Checked; HideZero.BackColor = Theme.Raised; HideZero.ForeColor = Theme.Text; HideZero.TextAlign = ContentAlignment.MiddleCenter;
            OffsetsPreview.Text = "Смещения"; OffsetsPreview.Checked = true; OffsetsPreview.AutoSize = true; OffsetsPreview.Margin = new Padding(6, 8, 4, 3);
            ShowTilesCheck.Text = "Тайлы структуры"; ShowTilesCheck.Checked = true; ShowTilesCheck.AutoSize = true; ShowTilesCheck.Margin = new Padding(4, 8, 6, 3);
            imageControls.Controls.Add(HideZero); imageControls.Controls.Add(OffsetsPreview); imageControls.Controls.Add(ShowTilesCheck);
            imageControls.Controls.Add(Theme.Label("Масштаб", 68));
            // Each zoom factor is kept in the button's Tag as a float. Both the click handler and
            // RefreshCanvas read it back from there.
            foreach (float zoom in new[] { 0.25f, 0.5f, 1f, 2f, 4f, 8f }) {
                // Buttons below 1× are wider because their labels carry two decimals (for example
                // 0,25×). The 1× button starts checked.
                var choice = new RadioButton() { Text = ZoomLabel(zoom), Appearance = Appearance.Button, Width = zoom < 1f ? 58 : 40, Height = 30, FlatStyle = FlatStyle.Flat, Checked = zoom == 1f, TextAlign = ContentAlignment.MiddleCenter, Margin = new Padding(2, 3, 2, 3), Tag = zoom };
                choice.FlatAppearance.BorderColor = Theme.Border; choice.FlatAppearance.CheckedBackColor = Theme.Checked;
                choice.BackColor = Theme.Raised; choice.ForeColor = Theme.Text;
                choice.CheckedChanged += (_, __) => {
                    if (syncingZoom) { return; }
                    // Choosing a fixed zoom turns AutoFit off. The status line is rebuilt so its
                    // zoom field shows the new value.
                    if (choice.Checked) { Canvas.AutoFit = false; Canvas.Zoom = (float)choice.Tag; UpdateStatus(null); }
                };
                imageControls.Controls.Add(choice); zoomChoices.Add(choice);
            }
            block.Controls.Add(Canvas); block.Controls.Add(imageControls); block.Controls.Add(imageHeader);
            return block;
        }

        /// <summary>
        /// Builds a scrolling column with the four profile grids, the clear and fill buttons, and
        /// profileInfo. The inner column auto-sizes in height only, because MaximumSize caps its
        /// width at 262.
        /// </summary>
        Panel BuildProfileColumn() {
            var panel = new Panel() { BackColor = Theme.Panel, AutoScroll = true, Padding = new Padding(6, 4, 6, 6) };
            chrome.Add(panel);
            // The horizontal scroll bar is switched off on every layout pass, so only vertical
            // scrolling appears when the content is taller than the panel.
            panel.Layout += (_, __) => { panel.HorizontalScroll.Enabled = false; panel.HorizontalScroll.Visible = false; };
            var col = new FlowLayoutPanel() {
                FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true,
                Width = 262, MaximumSize = new Size(262, 0), Location = new Point(6, 6), BackColor = Theme.Panel
            };
            chrome.Add(col);
            var heading = Theme.Label("ПРОФИЛЬ ВИДИМОСТИ (LOS)", 250);
            heading.ForeColor = Theme.Text; heading.Font = Theme.Font(10, FontStyle.Bold); heading.Height = 26;
            col.Controls.Add(heading);
            var hint = Theme.Label("5×5 × 4 слоя · клик по ячейке — куб", 250);
            hint.Height = 20; hint.Font = Theme.Font(8.5f);
            col.Controls.Add(hint);
            // Grids are created from layer 3 down to 0, so the stack reads top to bottom like the
            // heights it represents. Each grid's Layer is set so it reads its own bit of the
            // shared shape.
            for (var l = 3; l >= 0; l--) {
                var caption = Theme.Label(LayerCaptions[l], 250);
                caption.Height = 20; caption.Font = Theme.Font(8.5f); caption.Margin = new Padding(3, 8, 3, 2);
                col.Controls.Add(caption);
                Profiles[l] = new ProfileGrid() { Layer = l, Size = new Size(240, 240), Margin = new Padding(11, 0, 3, 4) };
                col.Controls.Add(Profiles[l]);
                needsTile.Add(Profiles[l]);
            }
            var fills = SideRow(262, 36);
            fills.Controls.Add(clearProfile); fills.Controls.Add(fillProfile);
            col.Controls.Add(fills);
            profileInfo.Height = 50; profileInfo.Width = 252; profileInfo.Margin = new Padding(3, 2, 3, 4);
            col.Controls.Add(profileInfo); panel.Controls.Add(col);
            return panel;
        }


        /// <summary>
        /// Builds the left column: heading, file info and the define/undefine buttons at the
        /// bottom, the tile block above them, and the structure list filling what remains.
        /// </summary>
        Panel BuildLeft() {
            var panel = new Panel() { BackColor = Theme.Panel, Padding = new Padding(8) };
            chrome.Add(panel);
            var heading = Theme.Label("СТРУКТУРЫ", 230); heading.ForeColor = Theme.Text; heading.Font = Theme.Font(10, FontStyle.Bold); heading.Dock = DockStyle.Top; heading.Height = 26;
            fileInfo.Dock = DockStyle.Bottom; fileInfo.Height = 44; fileInfo.ForeColor = Theme.Muted;
            var buttons = new FlowLayoutPanel() { Dock = DockStyle.Bottom, Height = 42, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, BackColor = Theme.Panel, Margin = Padding.Empty };
            chrome.Add(buttons);
            buttons.Controls.Add(define); buttons.Controls.Add(undefine);
            StructureList.Dock = DockStyle.Fill; StructureList.BackColor = Theme.Field; StructureList.ForeColor = Theme.Text;
            StructureList.BorderStyle = BorderStyle.FixedSingle; StructureList.IntegralHeight = false; StructureList.Font = Theme.Font(9.5f);
            StructureList.DrawMode = DrawMode.OwnerDrawFixed; StructureList.ItemHeight = 22;
            // The list is owner-drawn so undefined slots show in the muted colour and the selected
            // row gets an accent border.
            StructureList.DrawItem += (_, e) => {
                if (e.Index < 0) { return; }
                var selected = (e.State & DrawItemState.Selected) != 0;
                // A slot counts as defined only if the index is inside the document and its entry
                // is non-null. Drawing before a file is open falls back to the muted colour.
                var defined = Session.Document != null && e.Index < Session.Document.Count && Session.Document.Structures[e.Index] != null;
                using (var brush = new SolidBrush(selected ? Theme.SelectedFrame : Theme.Field)) { e.Graphics.FillRectangle(brush, e.Bounds); }
                var textRect = new Rectangle(e.Bounds.X + 5, e.Bounds.Y, e.Bounds.Width - 8, e.Bounds.Height);
                TextRenderer.DrawText(e.Graphics, StructureList.Items[e.Index].ToString(), StructureList.Font, textRect, defined ? Theme.Text : Theme.Muted, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
                if (selected) { using (var accent = new Pen(Theme.Accent)) { e.Graphics.DrawRectangle(accent, e.Bounds.X, e.Bounds.Y, e.Bounds.Width - 1, e.Bounds.Height - 1); } }
            };
            var tileBlock = new Panel() { Dock = DockStyle.Bottom, Height = 268, BackColor = Theme.Panel, Padding = new Padding(0, 4, 0, 0) };
            chrome.Add(tileBlock);
            var tileHeading = Theme.Label("ТАЙЛЫ СТРУКТУРЫ", 230); tileHeading.ForeColor = Theme.Text; tileHeading.Font = Theme.Font(10, FontStyle.Bold); tileHeading.Dock = DockStyle.Top; tileHeading.Height = 24;
            var tileButtons = new FlowLayoutPanel() { Dock = DockStyle.Bottom, Height = 40, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, BackColor = Theme.Panel, Margin = Padding.Empty };
            chrome.Add(tileButtons);
            tileButtons.Controls.Add(addTile); tileButtons.Controls.Add(removeTile);
            TileGrid.Dock = DockStyle.Fill; TileGrid.BackgroundColor = Theme.Field; TileGrid.ForeColor = Theme.Text; TileGrid.GridColor = Theme.Border;
            TileGrid.BorderStyle = BorderStyle.FixedSingle; TileGrid.RowHeadersVisible = false; TileGrid.AllowUserToAddRows = false;
            TileGrid.AllowUserToDeleteRows = false; TileGrid.AllowUserToResizeRows = false; TileGrid.ReadOnly = true;
            TileGrid.MultiSelect = false; TileGrid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            TileGrid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing; TileGrid.ColumnHeadersHeight = 24;
            TileGrid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            TileGrid.DefaultCellStyle.BackColor = Theme.Field; TileGrid.DefaultCellStyle.ForeColor = Theme.Text;
            TileGrid.DefaultCellStyle.SelectionBackColor = Theme.Checked; TileGrid.DefaultCellStyle.SelectionForeColor = Theme.Text;
            TileGrid.ColumnHeadersDefaultCellStyle.BackColor = Theme.Raised; TileGrid.ColumnHeadersDefaultCellStyle.ForeColor = Theme.Text;
            TileGrid.EnableHeadersVisualStyles = false;
            TileGrid.Columns.Add("Num", "№"); TileGrid.Columns.Add("X", "X"); TileGrid.Columns.Add("Y", "Y"); TileGrid.Columns.Add("Cubes", "Кубы");
            TileGrid.Columns[0].FillWeight = 26; TileGrid.Columns[1].FillWeight = 22; TileGrid.Columns[2].FillWeight = 22; TileGrid.Columns[3].FillWeight = 30;
            foreach (DataGridViewColumn column in TileGrid.Columns) { column.SortMode = DataGridViewColumnSortMode.NotSortable; }
            tileBlock.Controls.Add(TileGrid); tileBlock.Controls.Add(tileButtons); tileBlock.Controls.Add(tileHeading);
            // StructureList is the Fill control and is added first. The bottom-docked controls
            // added after it stack upward from the panel's bottom edge.
            panel.Controls.Add(StructureList); panel.Controls.Add(tileBlock); panel.Controls.Add(buttons); panel.Controls.Add(fileInfo); panel.Controls.Add(heading);
            return panel;
        }

        /// <summary>
        /// Builds the scrolling right column: structure fields, 32 flag boxes, selected-tile
        /// fields, and the aux block, which RefreshAll shows only for files that carry aux data.
        /// </summary>
        Panel BuildSidebar() {
            var panel = new Panel() { BackColor = Theme.Panel, Padding = Padding.Empty, AutoScroll = true };
            chrome.Add(panel);
            SidePanel = panel;
            panel.Layout += (_, __) => { panel.HorizontalScroll.Enabled = false; panel.HorizontalScroll.Visible = false; };
            var col = new FlowLayoutPanel() {
                FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true,
                Width = 368, MaximumSize = new Size(368, 0), Location = new Point(10, 9), BackColor = Theme.Panel
            };
            chrome.Add(col);
            structTitle.ForeColor = Theme.Text; structTitle.Font = Theme.Font(10, FontStyle.Bold); structTitle.Height = 27;
            col.Controls.Add(structTitle);

            var r1 = SideRow(368, 36);
            Material.DropDownStyle = ComboBoxStyle.DropDownList; Material.Width = 260;
            Material.BackColor = Theme.Field; Material.ForeColor = Theme.Text; Material.FlatStyle = FlatStyle.Flat; Material.Margin = new Padding(3, 5, 3, 3);
            r1.Controls.Add(Theme.Label("Материал", 76)); r1.Controls.Add(Material); col.Controls.Add(r1);

            var r2 = SideRow(368, 36);
            engineHp.Width = 104; recalcHp.Width = 104;
            r2.Controls.Add(Theme.Label("ХП", 76)); r2.Controls.Add(HitPoints); r2.Controls.Add(engineHp); r2.Controls.Add(recalcHp); col.Controls.Add(r2);

            var r3 = SideRow(368, 36);
            r3.Controls.Add(Theme.Label("Плотность", 76)); r3.Controls.Add(Density); col.Controls.Add(r3);

            var r4 = SideRow(368, 36);
            Orientation.DropDownStyle = ComboBoxStyle.DropDownList; Orientation.Width = 260;
            Orientation.BackColor = Theme.Field; Orientation.ForeColor = Theme.Text; Orientation.FlatStyle = FlatStyle.Flat; Orientation.Margin = new Padding(3, 5, 3, 3);
            r4.Controls.Add(Theme.Label("Стена", 76)); r4.Controls.Add(Orientation); col.Controls.Add(r4);

            var r5 = SideRow(368, 36);
            r5.Controls.Add(Theme.Label("Партнёр", 76)); r5.Controls.Add(Partner); r5.Controls.Add(Theme.Label("Δ", 16)); r5.Controls.Add(PartnerDelta); col.Controls.Add(r5);

            var r6 = SideRow(368, 36);
            r6.Controls.Add(Theme.Label("Z-смещение", 76)); r6.Controls.Add(Theme.Label("X", 16)); r6.Controls.Add(ZOffsetX); r6.Controls.Add(Theme.Label("Y", 16)); r6.Controls.Add(ZOffsetY); col.Controls.Add(r6);

            var r8 = SideRow(368, 36);
            r8.Controls.Add(copyStruct); r8.Controls.Add(pasteStruct); r8.Controls.Add(rotCcw); r8.Controls.Add(rotCw); col.Controls.Add(r8);

            // These controls are enabled only when the selected slot holds a structure.
            // pasteStruct is left out because pasting into an undefined slot is allowed.
            needsStructure.AddRange(new Control[] { Material, HitPoints, Density, Orientation, Partner, PartnerDelta, ZOffsetX, ZOffsetY, recalcHp, copyStruct, rotCcw, rotCw, TileGrid });

            var flagsHeading = Theme.Label("ФЛАГИ СТРУКТУРЫ", 368);
            flagsHeading.ForeColor = Theme.Text; flagsHeading.Font = Theme.Font(10, FontStyle.Bold); flagsHeading.Margin = new Padding(3, 10, 3, 2);
            col.Controls.Add(flagsHeading);
            // Thirty-two boxes of width 178 fit two per 368 px row. That gives 16 rows of 24 px
            // plus 2 px margin, which is the 416 px height.
            var flags = new FlowLayoutPanel() { FlowDirection = FlowDirection.LeftToRight, WrapContents = true, AutoSize = false, Width = 368, Height = 416, Margin = Padding.Empty, BackColor = Theme.Panel };
            chrome.Add(flags);
            for (var i = 0; i < 32; i++) {
                FlagChecks[i] = new CheckBox() { Text = JsdInfo.FlagNames[i], Width = 178, Height = 24, Font = Theme.Font(8.5f), Margin = new Padding(2, 1, 2, 1), ForeColor = Theme.Text };
                tips.SetToolTip(FlagChecks[i], "STRUCTURE_" + JsdInfo.FlagCodes[i] + "  ·  0x" + JsdInfo.FlagBits[i].ToString("X8"));
                flags.Controls.Add(FlagChecks[i]); needsStructure.Add(FlagChecks[i]);
            }
            col.Controls.Add(flags);

            var tileHeading = Theme.Label("ВЫБРАННЫЙ ТАЙЛ · СВОЙСТВА", 368);
            tileHeading.ForeColor = Theme.Text; tileHeading.Font = Theme.Font(10, FontStyle.Bold); tileHeading.Margin = new Padding(3, 10, 3, 2);
            col.Controls.Add(tileHeading);
            var tr = SideRow(368, 36);
            tr.Controls.Add(Theme.Label("X", 16)); tr.Controls.Add(TileX); tr.Controls.Add(Theme.Label("Y", 16)); tr.Controls.Add(TileY);
            tr.Controls.Add(Theme.Label("Транспорт", 70)); tr.Controls.Add(VehicleHit); col.Controls.Add(tr);
            var tr2 = SideRow(368, 30);
            TileRoof.Text = "На крыше"; TileRoof.AutoSize = true; TileRoof.Margin = new Padding(3, 6, 12, 3);
            TilePassable.Text = "Проходимый"; TilePassable.AutoSize = true; TilePassable.Margin = new Padding(3, 6, 3, 3);
            tr2.Controls.Add(TileRoof); tr2.Controls.Add(TilePassable); col.Controls.Add(tr2);
            // removeTile is listed here, but RefreshAll then also requires Tile > 0, so the base
            // tile cannot be removed.
            needsTile.AddRange(new Control[] { addTile, removeTile, TileX, TileY, VehicleHit, TileRoof, TilePassable, clearProfile, fillProfile });

            auxBlock.Width = 368; auxBlock.Height = 393; auxBlock.BackColor = Theme.Panel; auxBlock.Margin = new Padding(0, 6, 0, 8);
            chrome.Add(auxBlock);
            var auxCol = new FlowLayoutPanel() { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, Width = 368, BackColor = Theme.Panel };
            chrome.Add(auxCol);
            var auxHeading = Theme.Label("AUX-ДАННЫЕ ИЗОБРАЖЕНИЯ", 368);
            auxHeading.ForeColor = Theme.Text; auxHeading.Font = Theme.Font(10, FontStyle.Bold); auxHeading.Height = 26;
            auxCol.Controls.Add(auxHeading);
            var ar1 = SideRow(368, 36);
            ar1.Controls.Add(Theme.Label("Ориентация", 90)); ar1.Controls.Add(AuxOrientation); ar1.Controls.Add(Theme.Label("Тайлов", 52)); ar1.Controls.Add(AuxTiles);
            auxCol.Controls.Add(ar1);
            var ar2 = SideRow(368, 36);
            ar2.Controls.Add(Theme.Label("Индекс табл.", 90)); ar2.Controls.Add(AuxLocIndex);
            auxCol.Controls.Add(ar2);
            var ar3 = SideRow(368, 36);
            ar3.Controls.Add(Theme.Label("Кадр", 76)); ar3.Controls.Add(AuxCurrentFrame); ar3.Controls.Add(Theme.Label("Кадров", 58)); ar3.Controls.Add(AuxFrames);
            auxCol.Controls.Add(ar3);
            // The six aux flag boxes also sit two per row, giving 3 rows of 26 px, which is the 78
            // px height.
            var ar4 = new FlowLayoutPanel() { FlowDirection = FlowDirection.LeftToRight, WrapContents = true, AutoSize = false, Width = 368, Height = 78, Margin = Padding.Empty, BackColor = Theme.Panel };
            chrome.Add(ar4);
            for (var i = 0; i < 6; i++) { AuxChecks[i] = new CheckBox() { Text = JsdInfo.AuxFlagNames[i], Width = 178, Height = 24, Font = Theme.Font(8.5f), Margin = new Padding(2, 1, 2, 1), ForeColor = Theme.Text }; tips.SetToolTip(AuxChecks[i], "AUX-флаг 0x" + JsdInfo.AuxFlagBits[i].ToString("X2")); ar4.Controls.Add(AuxChecks[i]); }
            auxCol.Controls.Add(ar4);
            LocGrid.Width = 300; LocGrid.Height = 130; LocGrid.Margin = new Padding(3, 6, 3, 3);
            LocGrid.BackgroundColor = Theme.Field; LocGrid.ForeColor = Theme.Text; LocGrid.GridColor = Theme.Border;
            LocGrid.BorderStyle = BorderStyle.FixedSingle; LocGrid.RowHeadersVisible = false; LocGrid.AllowUserToAddRows = false;
            LocGrid.AllowUserToDeleteRows = false; LocGrid.AllowUserToResizeRows = false;
            LocGrid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing; LocGrid.ColumnHeadersHeight = 26;
            LocGrid.SelectionMode = DataGridViewSelectionMode.CellSelect;
            LocGrid.MultiSelect = false;
            LocGrid.DefaultCellStyle.BackColor = Theme.Field; LocGrid.DefaultCellStyle.ForeColor = Theme.Text;
            LocGrid.DefaultCellStyle.SelectionBackColor = Theme.Checked; LocGrid.DefaultCellStyle.SelectionForeColor = Theme.Text;
            LocGrid.ColumnHeadersDefaultCellStyle.BackColor = Theme.Raised; LocGrid.ColumnHeadersDefaultCellStyle.ForeColor = Theme.Text;
            LocGrid.EnableHeadersVisualStyles = false;
            LocGrid.Columns.Add("X", "X"); LocGrid.Columns.Add("Y", "Y");
            LocGrid.Columns[0].Width = 70; LocGrid.Columns[1].Width = 70;
            LocGrid.Columns[0].SortMode = DataGridViewColumnSortMode.NotSortable; LocGrid.Columns[1].SortMode = DataGridViewColumnSortMode.NotSortable;
            auxCol.Controls.Add(LocGrid);
            var lg = SideRow(368, 36);
            lg.Controls.Add(addLoc); lg.Controls.Add(removeLoc); auxCol.Controls.Add(lg);
            auxBlock.Controls.Add(auxCol); col.Controls.Add(auxBlock);

            panel.Controls.Add(col);
            return panel;
        }

        /// <summary>
        /// Builds the four menus. File items that need an open document go through Item with
        /// fileRequired set; Undo is enabled separately from CanUndo.
        /// </summary>
        MenuStrip BuildMenu() {
            menu = new MenuStrip() { Dock = DockStyle.Fill, BackColor = Theme.Panel, ForeColor = Theme.Text, Renderer = new ThemeRenderer(), Padding = new Padding(7, 1, 0, 0) };
            var file = new ToolStripMenuItem("Файл"); var edit = new ToolStripMenuItem("Правка"); var view = new ToolStripMenuItem("Вид"); var help = new ToolStripMenuItem("Справка");
            file.DropDownItems.Add(Item("Открыть…", Keys.Control | Keys.O, OpenDialog, false));
            file.DropDownItems.Add(Item("Сохранить", Keys.Control | Keys.S, () => SaveFile(false), true));
            file.DropDownItems.Add(Item("Сохранить как…", Keys.Control | Keys.Shift | Keys.S, () => SaveFile(true), true));
            // Exit calls Close, so it passes through the same FormClosing prompt as the window's
            // close button.
            file.DropDownItems.Add(new ToolStripSeparator()); file.DropDownItems.Add(Item("Выход", Keys.Alt | Keys.F4, Close, false));
            undoMenu = Item("Отменить", Keys.Control | Keys.Z, Undo, false);
            edit.DropDownItems.Add(undoMenu);
            darkItem = new ToolStripMenuItem("Тёмная тема"); lightItem = new ToolStripMenuItem("Светлая тема");
            darkItem.Click += (_, __) => UseTheme(false); lightItem.Click += (_, __) => UseTheme(true);
            view.DropDownItems.Add(darkItem); view.DropDownItems.Add(lightItem);
            help.DropDownItems.Add(Item("О программе", Keys.F1, ShowAbout, false));
            menu.Items.AddRange(new[] { file, edit, view, help });
            MainMenuStrip = menu;
            return menu;
        }

        internal void ShowAbout() {
            using (var dialog = new AboutForm(Icon)) { dialog.ShowDialog(this); }
        }

        /// <summary>
        /// Creates a menu item with a shortcut that runs action. When fileRequired is set, the item
        /// is added to fileMenus so RefreshAll can enable it.
        /// </summary>
        ToolStripMenuItem Item(string text, Keys key, Action action, bool fileRequired) {
            var item = new ToolStripMenuItem(text) { ShortcutKeys = key };
            item.Click += (_, __) => action();
            if (fileRequired) { fileMenus.Add(item); }
            return item;
        }

        /// <summary>
        /// Any exception from action becomes a warning box showing its message, so a failed open or
        /// save leaves the window running.
        /// </summary>
        void Safe(Action action) {
            try { action(); } catch (Exception error) { MessageBox.Show(this, error.Message, "JSD Editor", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }

        /// <summary>
        /// Unsaved changes are settled first. Returning early on Cancel keeps the current document
        /// untouched.
        /// </summary>
        void OpenDialog() {
            if (!ConfirmDiscard()) { return; }
            using (var dialog = new OpenFileDialog() { Filter = "Физика JA2 (*.jsd)|*.jsd|Все файлы|*.*", Title = "Открыть JSD", InitialDirectory = DefaultFolder() }) {
                if (dialog.ShowDialog(this) == DialogResult.OK) { Safe(() => OpenPath(dialog.FileName)); }
            }
        }

        /// <summary>
        /// The dialog starts in the folder of the current graphic, if one is set, otherwise in
        /// DefaultFolder. After a successful pick, the view and status are refreshed.
        /// </summary>
        void OpenGraphicDialog() {
            if (Session.Document == null) { return; }
            using (var dialog = new OpenFileDialog() { Filter = "Графика JA2 (*.sti)|*.sti|Все файлы|*.*", Title = "Открыть STI для просмотра", InitialDirectory = Session.StiPath != null ? Path.GetDirectoryName(Session.StiPath) : DefaultFolder() }) {
                if (dialog.ShowDialog(this) == DialogResult.OK) { Safe(() => { Session.SetGraphic(dialog.FileName); RefreshAll(); UpdateStatus("Графика: " + dialog.FileName); }); }
            }
        }

        /// <summary>
        /// The dialog starts next to the open file. With no file open, it starts in a Data folder
        /// one level above the program's start-up folder.
        /// </summary>
        string DefaultFolder() {
            if (Session.PathName != null) { return Path.GetDirectoryName(Session.PathName); }
            return Path.GetFullPath(Path.Combine(Application.StartupPath, "..", "Data"));
        }

        /// <summary>
        /// Only the first of several dropped paths is used. Any failure reading the drag data is
        /// treated as "no file", which shows a no-drop cursor.
        /// </summary>
        static string DroppedPath(DragEventArgs e) {
            try {
                if (e.Data == null || !e.Data.GetDataPresent(DataFormats.FileDrop)) { return null; }
                var paths = e.Data.GetData(DataFormats.FileDrop) as string[];
                if (paths == null || paths.Length == 0 || string.IsNullOrEmpty(paths[0])) { return null; }
                return paths[0];
            } catch (Exception) {
                return null;
            }
        }

        /// <summary>
        /// The discard prompt runs before the extension check. A non-.jsd drop still asks about
        /// unsaved changes, and then only shows an information box.
        /// </summary>
        void OpenDropped(string path) {
            if (!ConfirmDiscard()) { return; }
            if (!path.EndsWith(".jsd", StringComparison.OrdinalIgnoreCase)) { MessageBox.Show(this, "В окно можно перетащить только физику JA2 (*.jsd).", "JSD Editor", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            Safe(() => OpenPath(path));
        }

        /// <summary>
        /// The canvas scroll is reset so a new file is not shown at the previous file's scroll
        /// offset.
        /// </summary>
        internal void OpenPath(string path) { Session.Open(path); Canvas.AutoScrollPosition = Point.Empty; RefreshAll(); }

        /// <summary>
        /// Returns true when it is fine to continue. Unmodified returns true, Cancel returns false,
        /// No returns true, and Yes returns whatever SaveFile returns, so a cancelled save dialog
        /// or a failed save stops the caller.
        /// </summary>
        bool ConfirmDiscard() {
            if (!Session.Modified) { return true; }
            var result = MessageBox.Show(this, "Сохранить изменения в " + Path.GetFileName(Session.PathName) + "?", "Несохранённые изменения", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
            if (result == DialogResult.Cancel) { return false; }
            return result != DialogResult.Yes || SaveFile(false);
        }

        /// <summary>
        /// Saves to the current path, or asks for one when choose is set or no path is known. It
        /// returns false if there is no document, the dialog is cancelled, or Save throws.
        /// </summary>
        bool SaveFile(bool choose) {
            if (Session.Document == null) { return false; }
            var path = Session.PathName;
            if (choose || string.IsNullOrEmpty(path)) {
                using (var dialog = new SaveFileDialog() { Filter = "Физика JA2 (*.jsd)|*.jsd", DefaultExt = "jsd", AddExtension = true, FileName = Path.GetFileName(path), InitialDirectory = DefaultFolder(), OverwritePrompt = true }) {
                    if (dialog.ShowDialog(this) != DialogResult.OK) { return false; }
                    path = dialog.FileName;
                }
            }
            var success = false;
            // success is set only after Save and RefreshAll complete inside Safe, so an exception
            // leaves it false and is shown as a message instead of propagating.
            Safe(() => { Session.Save(path); RefreshAll(); UpdateStatus("Сохранено: " + path); success = true; });
            return success;
        }

        /// <summary>
        /// The lambda finds the structure inside the document passed to it, not through
        /// Session.Current, and applies operation there.
        /// </summary>
        void ChangeByte(string name, Action<JsdStructure> operation) {
            Session.Change(name, d => operation(d.Structures[Session.Selected]));
            RefreshAll();
        }

        /// <summary>
        /// The tile is found inside the document passed to the lambda by Selected and Tile. Callers
        /// check CurrentTile before calling.
        /// </summary>
        void ChangeTile(string name, Action<JsdTile> operation) {
            Session.Change(name, d => { var s = d.Structures[Session.Selected]; operation(s.Tiles[Session.Tile]); });
            RefreshAll();
        }

        /// <summary>
        /// This does nothing for files without aux data. A missing aux entry for the slot is
        /// created on the first edit, so a newly defined slot can still get aux values.
        /// </summary>
        void ChangeAux(string name, Action<JsdAux> operation) {
            if (Session.Document == null || !Session.Document.HasAux) { return; }
            Session.Change(name, d => { var aux = d.Aux[Session.Selected]; if (aux == null) { aux = new JsdAux(); d.Aux[Session.Selected] = aux; } operation(aux); });
            RefreshAll();
        }

        /// <summary>
        /// Works only on an undefined slot. JsdStructure.New receives the slot index.
        /// </summary>
        internal void DefineStructure() {
            if (Session.Document == null || Session.Current != null) { return; }
            Session.Change("Определение структуры", d => d.Structures[Session.Selected] = JsdStructure.New(Session.Selected));
            RefreshAll();
        }

        /// <summary>
        /// Sets the slot to null. The list then draws it muted, and needsStructure controls are
        /// disabled.
        /// </summary>
        internal void UndefineStructure() {
            if (Session.Document == null || Session.Current == null) { return; }
            Session.Change("Удаление структуры", d => d.Structures[Session.Selected] = null);
            RefreshAll();
        }

        /// <summary>
        /// The new tile is appended and selected. Tile is read from Current after Change, so it
        /// points at the last index of the changed list.
        /// </summary>
        internal void AddTile() {
            if (Session.Current == null) { return; }
            Session.Change("Добавление тайла", d => d.Structures[Session.Selected].Tiles.Add(new JsdTile()));
            Session.Tile = Session.Current.Tiles.Count - 1;
            RefreshAll();
        }

        /// <summary>
        /// Index 0 is the base tile and is never removed. After removal Tile is clamped, so with
        /// three tiles, removing index 2 leaves Tile = min(2, 1) = 1.
        /// </summary>
        internal void RemoveTile() {
            if (Session.Current == null || Session.Tile <= 0 || Session.Tile >= Session.Current.Tiles.Count) { return; }
            var at = Session.Tile;
            Session.Change("Удаление тайла", d => d.Structures[Session.Selected].Tiles.RemoveAt(at));
            Session.Tile = Math.Min(Session.Tile, Session.Current.Tiles.Count - 1);
            RefreshAll();
        }

        internal void CopyStructure() {
            if (Session.Current == null) { return; }
            // RefreshAll runs right after the copy so that pasteStruct becomes enabled.
            clipboard = Session.Current.Clone();
            RefreshAll();
            UpdateStatus("Структура № " + Session.Selected + " скопирована в буфер редактора");
        }

        internal void PasteStructure() {
            if (clipboard == null || Session.Document == null) { return; }
            // Clone is called again for each paste, and the whole slot is replaced. Tile goes back
            // to 0 because the pasted structure may have fewer tiles than the old one.
            var copy = clipboard.Clone();
            Session.Change("Вставка структуры", d => d.Structures[Session.Selected] = copy);
            Session.Tile = 0;
            RefreshAll();
        }

        /// <summary>
        /// Rotates every tile position and its 5×5 profile together. Clockwise maps (x, y) to (−y,
        /// x), so a tile at (1, 0) moves to (0, 1); counterclockwise maps (x, y) to (y, −x), so (1,
        /// 0) moves to (0, −1).
        /// </summary>
        internal void RotateStructure(bool clockwise) {
            if (Session.Current == null) { return; }
            Session.Change(clockwise ? "Поворот структуры ↻" : "Поворот структуры ↺", d => {
                var s = d.Structures[Session.Selected];
                foreach (var tile in s.Tiles) {
                    var newX = clockwise ? (sbyte)(-tile.Y) : tile.Y;
                    var newY = clockwise ? tile.X : (sbyte)(-tile.X);
                    var shape = new byte[25];
                    // Shape is read row-major as y*5+x and written at nx*5+ny. Clockwise, source
                    // cell (0, 0) at index 0 lands at row 4, column 0, index 20; counterclockwise
                    // it lands at row 0, column 4, index 4.
                    for (var y = 0; y < 5; y++) {
                        for (var x = 0; x < 5; x++) {
                            var nx = clockwise ? 4 - x : x;
                            var ny = clockwise ? y : 4 - y;
                            shape[nx * 5 + ny] = tile.Shape[y * 5 + x];
                        }
                    }
                    tile.X = newX; tile.Y = newY; tile.Shape = shape;
                }
            });
            RefreshAll();
        }

        /// <summary>
        /// Each profile cell is one byte with a bit per height layer. XOR with 1&lt;&lt;layer flips
        /// one cube, so layer 2 toggles 0x04 and leaves the other three layers unchanged.
        /// </summary>
        internal void ToggleCell(int layer, int cell) {
            if (Session.CurrentTile == null) { return; }
            var bit = (byte)(1 << layer);
            Session.Change("Профиль LOS", d => { var tile = d.Structures[Session.Selected].Tiles[Session.Tile]; tile.Shape[cell] ^= bit; });
            RefreshAll();
        }

        void SetProfile(byte value) {
            if (Session.CurrentTile == null) { return; }
            // All 25 cells of the selected tile get the same value in every layer: 0 empties the
            // profile and 0x0F fills it. The undo label follows from the value.
            Session.Change(value == 0 ? "Очистка профиля" : "Заполнение профиля", d => { var tile = d.Structures[Session.Selected].Tiles[Session.Tile]; for (var i = 0; i < 25; i++) { tile.Shape[i] = value; } });
            RefreshAll();
        }

        /// <summary>
        /// The index is clamped to the document. With 10 structures, 15 selects 9 and −3 selects 0.
        /// </summary>
        internal void SelectStructure(int index) {
            if (Session.Document == null) { return; }
            Session.Selected = Math.Max(0, Math.Min(index, Session.Document.Count - 1));
            Session.Tile = 0;
            RefreshAll();
        }

        internal void Undo() { if (!Session.CanUndo) { return; } Session.Undo(); RefreshAll(); }

        /// <summary>
        /// The theme is switched only if it differs from the current one, but ApplyTheme always
        /// runs so the radio buttons and menu checks are re-synced.
        /// </summary>
        internal void UseTheme(bool light) {
            if (Theme.Light != light) { Theme.Use(light); }
            ApplyTheme();
        }

        RadioButton ThemeChoice(string text, bool light) {
            var choice = new RadioButton() { Text = text, Appearance = Appearance.Button, Width = 84, Height = 30, FlatStyle = FlatStyle.Flat, Checked = Theme.Light == light, TextAlign = ContentAlignment.MiddleCenter, Margin = new Padding(2, 4, 2, 2), BackColor = Theme.Raised, ForeColor = Theme.Text };
            choice.FlatAppearance.BorderColor = Theme.Border; choice.FlatAppearance.CheckedBackColor = Theme.Checked;
            // ApplyTheme sets these buttons while refreshing is raised, so only a user click
            // reaches UseTheme.
            choice.CheckedChanged += (_, __) => { if (!refreshing && choice.Checked) { UseTheme(light); } };
            return choice;
        }

        /// <summary>
        /// Recolours everything from Theme: registered panels first, then a recursive walk of all
        /// controls, and finally the grids, whose cell styles the walk does not touch.
        /// </summary>
        void ApplyTheme() {
            BackColor = Theme.Background; ForeColor = Theme.Text;
            foreach (var panel in surfaces) { panel.BackColor = Theme.Background; }
            foreach (var panel in chrome) { panel.BackColor = Theme.Panel; }
            Canvas.BackColor = Theme.Canvas;
            menu.BackColor = Theme.Panel; menu.ForeColor = Theme.Text;
            StyleTree(this);
            // refreshing is raised so checking the matching radio button does not fire its handler
            // and call UseTheme again.
            refreshing = true;
            try { darkChoice.Checked = darkItem.Checked = !Theme.Light; lightChoice.Checked = lightItem.Checked = Theme.Light; }
            finally { refreshing = false; }
            Canvas.Invalidate(); menu.Invalidate(true); StructureList.Invalidate();
            foreach (var grid in Profiles) { grid.Invalidate(); }
            Cubes.BackColor = Theme.Canvas; Cubes.Invalidate();
            foreach (var grid in new[] { LocGrid, TileGrid }) {
                grid.BackgroundColor = Theme.Field;
                grid.DefaultCellStyle.BackColor = Theme.Field; grid.DefaultCellStyle.ForeColor = Theme.Text;
                grid.DefaultCellStyle.SelectionBackColor = Theme.Checked; grid.DefaultCellStyle.SelectionForeColor = Theme.Text;
                grid.ColumnHeadersDefaultCellStyle.BackColor = Theme.Raised; grid.ColumnHeadersDefaultCellStyle.ForeColor = Theme.Text;
                grid.GridColor = Theme.Border;
            }
        }

        /// <summary>
        /// Walks the control tree depth-first. Labels get the accent colour if they are the logo,
        /// the text colour if they are a title or bold, and the muted colour otherwise. Only check
        /// boxes and radio buttons drawn as buttons get the raised background and border colours.
        /// </summary>
        void StyleTree(Control parent) {
            foreach (Control child in parent.Controls) {
                var button = child as Button;
                if (button != null) {
                    Theme.Style(button);
                } else if (child is NumericUpDown || child is ComboBox) {
                    child.BackColor = Theme.Field; child.ForeColor = Theme.Text;
                } else if (child is Label) {
                    var label = (Label)child;
                    if (label == logo) { label.ForeColor = Theme.Accent; }
                    else if (label == fileTitle || label == structTitle || label.Font.Bold) { label.ForeColor = Theme.Text; }
                    else { label.ForeColor = Theme.Muted; }
                } else if (child is CheckBox || child is RadioButton) {
                    child.ForeColor = Theme.Text;
                    var appearance = child is CheckBox ? ((CheckBox)child).Appearance : ((RadioButton)child).Appearance;
                    if (appearance == Appearance.Button) {
                        var style = (ButtonBase)child; style.BackColor = Theme.Raised; style.FlatAppearance.BorderColor = Theme.Border; style.FlatAppearance.CheckedBackColor = Theme.Checked;
                    }
                }
                StyleTree(child);
            }
        }

        /// <summary>
        /// Rebuilds every control from Session in one pass. refreshing stays raised until the
        /// finally block, including on the early return when no file is open.
        /// </summary>
        internal void RefreshAll() {
            refreshing = true;
            try {
                var document = Session.Document;
                var loaded = document != null;
                foreach (var control in needsFile) { control.Enabled = loaded; }
                foreach (var item in fileMenus) { item.Enabled = loaded; }
                undoButton.Enabled = undoMenu.Enabled = Session.CanUndo;
                undoMenu.Text = "Отменить" + (Session.CanUndo ? ": " + Session.UndoName : "");
                // With no document, everything is cleared and disabled, and the canvas and cube
                // view are given nothing to draw.
                if (!loaded) {
                    StructureList.Items.Clear(); fileInfo.Text = ""; structTitle.Text = "СТРУКТУРА";
                    foreach (var control in needsStructure) { control.Enabled = false; }
                    foreach (var control in needsTile) { control.Enabled = false; }
                    auxBlock.Visible = false;
                    TileGrid.Rows.Clear(); pasteStruct.Enabled = false;
                    Canvas.SetImage(null, -1, true, null);
                    Cubes.SetStructure(null, -1);
                    imageInfo.Text = ""; return;
                }
                var selected = Session.Selected;
                // The list is refilled inside BeginUpdate so it does not repaint once per item.
                // Selected is restored before EndUpdate because clearing the items drops the
                // selection.
                StructureList.BeginUpdate(); StructureList.Items.Clear();
                for (var i = 0; i < document.Count; i++) {
                    var s = document.Structures[i];
                    StructureList.Items.Add(s == null ? "№ " + i + "  ·  не определена" : "№ " + i + "  ·  " + s.Tiles.Count + " тайл.  ·  " + JsdInfo.ShortFlags(s.Flags));
                }
                StructureList.SelectedIndex = selected; StructureList.EndUpdate();
                // The second line shows the file flags in hex and whether aux data is present. A
                // third line appears only when the file has trailing bytes.
                fileInfo.Text = "Структур: " + document.Count + "  ·  сохранено: " + document.Stored + "\nФлаги файла: 0x" + document.FileFlags.ToString("X2")
                    + (document.HasAux ? "  ·  aux + таблица тайлов" : "") + (document.Tail.Length > 0 ? "\nХвост файла: " + document.Tail.Length + " Б (сохраняется)" : "");
                var current = Session.Current;
                structTitle.Text = current == null ? "СТРУКТУРА № " + selected + " · НЕ ОПРЕДЕЛЕНА" : "СТРУКТУРА № " + selected;
                foreach (var control in needsStructure) { control.Enabled = current != null; }
                define.Enabled = loaded && current == null; undefine.Enabled = loaded && current != null;
                if (current != null) {
                    // Both combos are rebuilt on every refresh, so a stored value beyond the known
                    // names still shows as its own entry.
                    FillCombo(Material, JsdInfo.Materials, current.Armour);
                    FillCombo(Orientation, JsdInfo.Orientations, current.WallOrientation);
                    HitPoints.Value = current.HitPoints; Density.Value = current.Density;
                    Partner.Value = current.DestructionPartner; PartnerDelta.Value = current.PartnerDelta;
                    ZOffsetX.Value = current.ZTileOffsetX; ZOffsetY.Value = current.ZTileOffsetY;
                    engineHp.Text = EngineHpText(current.EngineHitPoints());
                    tips.SetToolTip(engineHp, "Заполненные кубы × 100 / 255 = " + current.EngineHitPoints() + ". Движок приводит результат к байту (mod 256).");
                    // Each box is checked when its FlagBits mask is set. An undefined slot clears
                    // all 32 boxes.
                    for (var i = 0; i < 32; i++) { FlagChecks[i].Checked = (current.Flags & JsdInfo.FlagBits[i]) != 0; }
                } else { engineHp.Text = "в движке: —"; for (var i = 0; i < 32; i++) { FlagChecks[i].Checked = false; } }
                var tile = Session.CurrentTile;
                foreach (var control in needsTile) { control.Enabled = tile != null; }
                // This is narrower than the needsTile rule: the base tile at index 0 keeps the
                // remove button disabled.
                removeTile.Enabled = tile != null && Session.Tile > 0;
                pasteStruct.Enabled = loaded && clipboard != null;
                TileGrid.Rows.Clear();
                if (current != null) {
                    for (var i = 0; i < current.Tiles.Count; i++) {
                        var t = current.Tiles[i];
                        TileGrid.Rows.Add(i == 0 ? "0 · база" : i.ToString(), t.X, t.Y, t.Filled());
                    }
                    // Tile is clamped to the last row. Selecting the row and setting CurrentCell
                    // both happen under refreshing, so SelectionChanged ignores them.
                    var shown = Math.Min(Session.Tile, current.Tiles.Count - 1);
                    if (shown >= 0) { TileGrid.ClearSelection(); TileGrid.Rows[shown].Selected = true; TileGrid.CurrentCell = TileGrid.Rows[shown].Cells[0]; }
                }
                if (tile != null) {
                    TileX.Value = tile.X; TileY.Value = tile.Y; VehicleHit.Value = tile.VehicleHitLocation;
                    TileRoof.Checked = (tile.Flags & 1) != 0; TilePassable.Checked = (tile.Flags & 2) != 0;
                    // All four grids get the same Shape array. Each grid reads only its own layer
                    // bit from it.
                    for (var l = 0; l < 4; l++) { Profiles[l].Shape = tile.Shape; }
                    profileInfo.Text = "Клик по ячейке переключает слой. Заполнено кубов: " + tile.Filled() + " из 100.\n" +
                        "Значения ячеек — биты четырёх высотных слоёв (0x01…0x08).";
                } else {
                    for (var l = 0; l < 4; l++) { Profiles[l].Shape = null; }
                    profileInfo.Text = current == null ? "Слот не определён — нажмите «Определить»." : "У структуры нет тайлов.";
                }
                auxBlock.Visible = document.HasAux;
                if (document.HasAux) {
                    // A missing aux array or entry shows as all zeros rather than disabling the
                    // block. The first edit creates the entry through ChangeAux.
                    var aux = document.Aux != null && selected < document.Aux.Length ? document.Aux[selected] : null;
                    AuxOrientation.Value = aux != null ? aux.WallOrientation : 0;
                    AuxTiles.Value = aux != null ? aux.NumberOfTiles : 0;
                    AuxLocIndex.Value = aux != null ? aux.TileLocIndex : 0;
                    AuxCurrentFrame.Value = aux != null ? aux.CurrentFrame : 0;
                    AuxFrames.Value = aux != null ? aux.NumberOfFrames : 0;
                    for (var i = 0; i < 6; i++) { AuxChecks[i].Checked = aux != null && (aux.Flags & JsdInfo.AuxFlagBits[i]) != 0; }
                    RefreshLocGrid();
                }
                RefreshCanvas();
                // The file name, window title and status all mark unsaved changes from
                // Session.Modified, so they stay consistent after every edit, undo and save.
                fileTitle.Text = Path.GetFileName(Session.PathName) + (Session.Modified ? "  *" : "");
                fileDetails.Text = "J2SD   /   " + document.Count + " структур   /   " + document.Stored + " сохранено   /   " + Path.GetDirectoryName(Session.PathName);
                Text = (Session.Modified ? "* " : "") + Path.GetFileName(Session.PathName) + " — JSD Editor";
                UpdateStatus(null);
            } finally {
                refreshing = false;
            }
        }

        /// <summary>
        /// Shows the engine value truncated to a byte and adds the full value when it exceeds 255.
        /// For example, 300 gives "в движке: 44 (из 300)".
        /// </summary>
        static string EngineHpText(int raw) {
            return "в движке: " + (raw & 255) + (raw > 255 ? " (из " + raw + ")" : "");
        }

        /// <summary>
        /// If the stored value is past the list, an extra entry is added and selected. With 8 names
        /// and value 11, there are 9 entries and index 8 is selected.
        /// </summary>
        static void FillCombo(ComboBox combo, string[] items, int value) {
            combo.Items.Clear();
            foreach (var item in items) { combo.Items.Add(item); }
            if (value >= items.Length) { combo.Items.Add(value + " · вне диапазона"); }
            combo.SelectedIndex = Math.Min(value, combo.Items.Count - 1);
        }

        /// <summary>
        /// Rebuilds the tile-location rows from the document and keeps the grid's current cell
        /// where it was.
        /// </summary>
        void RefreshLocGrid() {
            // refreshing is raised here too, so refilling the rows is ignored by the
            // CellValueChanged handler when this is called outside RefreshAll. Inside RefreshAll
            // it stays raised afterwards.
            var outer = refreshing; var cell = LocGrid.CurrentCellAddress;
            refreshing = true;
            try {
                // A missing document leaves the grid empty. The finally block still puts
                // refreshing back to its previous value.
                LocGrid.Rows.Clear();
                if (Session.Document == null) { return; }
                foreach (var loc in Session.Document.TileLocs) { LocGrid.Rows.Add(loc.X, loc.Y); }
                // The current cell is put back, so the cell a click moved to before a posted
                // refresh stays current.
                if (cell.Y >= 0 && cell.Y < LocGrid.Rows.Count) { LocGrid.CurrentCell = LocGrid.Rows[cell.Y].Cells[cell.X]; }
            } finally { refreshing = outer; }
        }

        /// <summary>
        /// Passes the current graphic, the frame for the selected slot, the hide-zero choice and
        /// the structure to the canvas, and the structure and tile to the cube view.
        /// </summary>
        void RefreshCanvas() {
            var frame = Session.FrameFor(Session.Selected);
            Canvas.SetImage(Session.Graphic, frame, HideZero.Checked, Session.Current);
            Canvas.HighlightTile = Session.Tile;
            Cubes.SetStructure(Session.Current, Session.Tile);
            syncingZoom = true;
            // Only the button whose factor matches Canvas.Zoom within 0.001 is checked. If
            // auto-fit produced any other zoom, all six end up unchecked.
            try { foreach (var choice in zoomChoices) { choice.Checked = Math.Abs((float)choice.Tag - Canvas.Zoom) < 0.001f; } }
            finally { syncingZoom = false; }
            if (Session.Graphic != null && frame >= 0) {
                var image = Session.Graphic.Frames[frame];
                // The frame step is shown only when it is greater than 1. With no graphic or no
                // frame for the slot, the session's note is shown instead.
                imageInfo.Text = "Кадр " + frame + " · " + image.Width + " × " + image.Height + " px" + (Session.FrameStep() > 1 ? " · шаг " + Session.FrameStep() : "");
            } else { imageInfo.Text = Session.GraphicNote; }
        }

        /// <summary>
        /// Formats with at most two decimals and a comma separator, so 0.25 becomes "0,25×" and 2
        /// becomes "2×".
        /// </summary>
        static string ZoomLabel(float zoom) {
            return zoom.ToString("0.##", CultureInfo.InvariantCulture).Replace('.', ',') + "×";
        }

        /// <summary>
        /// A non-null message is shown as given. Null rebuilds the default line with modified
        /// state, structure and tile positions out of their maxima (such as "Структура 3 / 9 · тайл
        /// 0 / 1"), graphic, zoom and the next undo step.
        /// </summary>
        void UpdateStatus(string message) {
            if (message != null) { status.Text = message; return; }
            if (Session.Document == null) { status.Text = "Готово"; return; }
            var current = Session.Current;
            var graphic = Session.Graphic == null ? "графика не открыта" : Path.GetFileName(Session.StiPath) + " · " + Session.Graphic.Frames.Count + " кадр.";
            status.Text = (Session.Modified ? "Изменено" : "Без изменений") + "   |   Структура " + Session.Selected + " / " + (Session.Document.Count - 1) +
                (current == null ? " · не определена" : " · тайл " + Session.Tile + " / " + (current.Tiles.Count - 1)) + "   |   " + graphic +
                "   |   " + ZoomLabel(Canvas.Zoom) + "   |   " + (Session.CanUndo ? "Ctrl+Z: " + Session.UndoName : "Ctrl+O — открыть файл");
        }

        protected override void Dispose(bool disposing) {
            // The tooltip component is not part of the Controls collection, so it is disposed here
            // explicitly.
            if (disposing) { tips.Dispose(); }
            base.Dispose(disposing);
        }
    }
}
