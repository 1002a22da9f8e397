/*
 * Main window of an editor that loads an XML or EMU file of emulator base-address entries. It lets
 * the user add, edit, reorder, delete or hand-edit those entries, and it keeps a live preview and
 * export buffers in step. The committed text lives in src; RefreshAll combines src with whatever
 * the form holds to rebuild outText, the XML and EMU byte arrays, a line diff against the loaded
 * text, the entry list view and the button states. Every change to committed content goes through
 * PushUndo and then SetSrc, which reparses entries, leaves edit mode and clears the form. The
 * suppress flag must be raised around programmatic edits of form fields so their change handlers
 * do not trigger a refresh halfway through an update. Saving writes through a temporary file and
 * then reloads the saved file, and a set of command-line hooks drives the same methods for
 * automated checks.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace EcBaseTool
{
    // 主窗体：卡片式布局，标题与版本徽标在 OnPaint 里自绘
    internal class MainForm : Form
    {
        // ============ 载入的文件 ============
        string srcName = "";
        /// <summary>
        /// Empty means no file is on disk; SaveToSource then falls back to an export dialog instead
        /// of writing in place.
        /// </summary>
        string srcPath = "";
        string src;                       // 当前 XML 文本（载入/编辑后）
        /// <summary>
        /// Null until a file is loaded, and ClearAll sets it back to null; while it is null,
        /// dirtyNow stays false and the diff is taken against the empty template.
        /// </summary>
        string original;                  // 载入时的原文
        /// <summary>
        /// Set when the loaded bytes were recognised as EMU by their content. SaveToSource then
        /// writes outEmu rather than XML bytes.
        /// </summary>
        bool srcIsEmu;
        /// <summary>
        /// True when the loaded text was decoded as GBK. SaveToSource then tries to re-encode with
        /// GBK instead of writing outXml.
        /// </summary>
        bool srcGbk;
        /// <summary>
        /// Parsed from src, never from outText. Each entry's Start/End offsets index into src, so
        /// they stay valid only until src changes; that is why every change to src reparses through
        /// RebuildEntries or SetSrc.
        /// </summary>
        List<Entry> entries = new List<Entry>();
        int editingIndex = -1;            // >=0 正在编辑某条；-1 新建/对比或未改动
        string keptLoadlib = "";          // 编辑带 LOADLIB 条目时原样保留
        /// <summary>
        /// Set by KeepEditingChanges when it folded the previous entry's edits into src. Callers
        /// clear it first and read it afterwards to choose their status message.
        /// </summary>
        bool keptEdits;
        /// <summary>
        /// Whole-text snapshots of src. PushUndo drops the oldest entry once 40 are held, and
        /// LoadXml and ClearAll empty the list.
        /// </summary>
        readonly List<string> undo = new List<string>();

        // ============ 构建 ============
        string outText = "";
        /// <summary>
        /// Built by MakeDiff: one line per diff row, prefixed "+ ", "- " or two spaces.
        /// </summary>
        string diffText = "";
        /// <summary>
        /// Counts of added and removed rows from the last MakeDiff; they are shown in lblPvStat
        /// only while the diff view is selected.
        /// </summary>
        int diffAdd, diffDel;
        bool dirtyNow;                     // 文件/编辑流已有实际变动（未写盘）
        /// <summary>
        /// Result of EmuCodec.RoundTrip on the latest build; the status line reports it as the
        /// self-check outcome.
        /// </summary>
        bool roundTripOk;
        /// <summary>
        /// Mode of the last successful build in RefreshAll (0 content unchanged, 1 new entry, 2
        /// editing); only DumpState reads it.
        /// </summary>
        int lastMode;
        int previewMode;                  // 0 结果 XML 1 变动行 2 载入原文
        /// <summary>
        /// Raised by SetPending when the pending row first appears, and consumed at the end of
        /// RefreshAll so the list scrolls only once.
        /// </summary>
        bool wantScrollPending;
        /// <summary>
        /// The outText of the previous refresh; it is compared with the new outText to find the
        /// line the preview should jump to.
        /// </summary>
        string prevOutText;
        /// <summary>
        /// Zero-based line of the first change between successive outputs, or -1 when nothing
        /// changed.
        /// </summary>
        int focusLine = -1;
        /// <summary>
        /// Export buffers start as empty arrays, so Length checks in Export and ApplyArgs work
        /// before the first build.
        /// </summary>
        byte[] outXml = new byte[0];
        byte[] outEmu = new byte[0];
        /// <summary>
        /// Attributes and per-group text of the entry being edited that the form does not show.
        /// FillForm collects them, and BuildEdited passes them to MakeEntry so a regenerated entry
        /// keeps them.
        /// </summary>
        EntryMeta editingMeta;
        bool pvCollapsed;
        /// <summary>
        /// While true, RefreshAll returns at once and the text and grid change handlers skip their
        /// refresh.
        /// </summary>
        bool suppress;
        /// <summary>
        /// Set through SetDebugMode; when true, OnFormClosing skips SavePrefs.
        /// </summary>
        bool noPrefs;

        public MainForm()
        {
            Text = "EC 基地址添加助手";
            // If the icon cannot be extracted the exception is swallowed and the default icon
            // stays.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            BackColor = Theme.Bg;
            DoubleBuffered = true;
            // Automatic scaling is off because every size is scaled by hand through Dpi.S.
            AutoScaleMode = AutoScaleMode.None;
            StartPosition = FormStartPosition.CenterScreen;
            AllowDrop = true;
            // Lets the form's KeyDown handler see Ctrl+Z and Ctrl+S before the focused text box
            // handles them.
            KeyPreview = true;

            // Dpi.Scale must be set before the first Dpi.S call. Every size below, and all of
            // LayoutAll, is derived from it.
            using (Graphics g = CreateGraphics()) Dpi.Scale = g.DpiX / 96f;
            // Setting ClientSize raises OnResize before any control exists; LayoutAll returns
            // early in that case because card1 is still null.
            ClientSize = new Size(Dpi.S(1240), Dpi.S(940));
            MinimumSize = new Size(Dpi.S(1000), Dpi.S(770));
            // BuildUi has to run before WireEvents and LayoutAll, because both of those touch the
            // controls it creates. RestorePrefs then lays out and refreshes again using the saved
            // view state.
            BuildUi();
            WireEvents();
            LayoutAll();
            RefreshAll();
            RestorePrefs();        // 恢复上次的窗口几何 / 预览区 / 显示模式（无存档才用默认）
        }
        // WS_EX_COMPOSITED：整窗双缓冲合成
        protected override CreateParams CreateParams
        {
            get { var cp = base.CreateParams; cp.ExStyle |= 0x02000000; return cp; }
        }

        // 验证专用：该实例关闭时不写"上次窗口状态"，免得干扰用户本机存档
        public void SetDebugMode(bool v) { noPrefs = v; }

        /* ================================================================
           控件构建
           ================================================================*/
        Card card1, card2, card3, card4, card5;
        FlatBtn btnLoad, btnClear, btnUndo, btnRestore, btnSrcEdit, btnNew, btnPickExe, btnAddRow, btnCommit;
        FlatBtn btnResult, btnDiff, btnSrc, btnCopy, btnToggle, btnDlXml, btnDlEmu, btnSave;
        TextBox txtOutName, txtCheck, txtName, txtVer;
        Label lblLoadInfo, lblExeInfo, lblStatus, lblOutName, lblSuffix;
        Label lblCheck, lblName, lblVer;
        EntryList list;
        BaseGrid grid;
        PreviewBox preview;
        ChipBtn[] chips;
        Label lblPvStat;

        /// <summary>
        /// Builds the five cards and their children. Add called without a parent returns the
        /// control unattached, which is how the three header buttons are created; they are attached
        /// to the form itself at the end.
        /// </summary>
        void BuildUi()
        {
            card1 = NewCard(1, "基础 XML", "可选·追加到已有文件，不载入则新建");
            card2 = NewCard(2, "已有条目", "点行即编辑，可拖动排序");
            card3 = NewCard(3, "模拟器信息", "");
            card4 = NewCard(4, "基地址", "每行可指定机种；编辑多分组条目时会分别列出");
            card5 = NewCard(5, "同步预览与导出", "载入 / 改动后自动刷新");

            // --- 按钮
            btnSave = Add(new FlatBtn("保存", 1, true));
            btnDlXml = Add(new FlatBtn("下载 .xml", 1, true));
            btnDlEmu = Add(new FlatBtn("下载 .EMU", 1, true));

            btnLoad = Add(new FlatBtn("选择 .xml / .EMU", 0, false), card1);
            btnClear = Add(new FlatBtn("清空", 0, false), card1);
            lblOutName = AddLabel("输出名", Theme.Small, Theme.Muted, card1);
            txtOutName = AddEdit(card1, "new emu");
            lblSuffix = AddLabel(".xml / .EMU", Theme.Small, Theme.Muted, card1);
            lblLoadInfo = AddLabel("未载入，将从空白模板新建。", Theme.Small, Theme.Muted, card1);

            btnUndo = Add(new FlatBtn("撤销", 0, true), card2);
            btnRestore = Add(new FlatBtn("恢复原文", 0, true), card2);
            btnSrcEdit = Add(new FlatBtn("源码编辑", 0, true), card2);
            btnNew = Add(new FlatBtn("+ 新条目", 0, true), card2);
            list = new EntryList();
            card2.Controls.Add(list);

            btnPickExe = Add(new FlatBtn("选择模拟器 .exe", 0, false), card3);
            lblExeInfo = AddLabel("选 exe 后自动计算 CHECK", Theme.Small, Theme.Muted, card3);
            lblCheck = AddLabel("CHECK（CRC32）", Theme.Small, Theme.Muted, card3);
            lblName = AddLabel("Name（名字，随便填）", Theme.Small, Theme.Muted, card3);
            lblVer = AddLabel("Ver（版本，随便填）", Theme.Small, Theme.Muted, card3);
            txtCheck = AddEdit(card3, "");
            txtName = AddEdit(card3, "");
            txtVer = AddEdit(card3, "");

            grid = new BaseGrid();
            card4.Controls.Add(grid);
            // The grid starts with one empty row tagged PS.
            grid.AddRow("", "", "PS");

            chips = new ChipBtn[Tags.Length];
            for (int i = 0; i < Tags.Length; i++)
            {
                chips[i] = new ChipBtn(Tags[i]);
                card4.Controls.Add(chips[i]);
                // Copies the loop index so each chip's handler applies its own tag; a for-loop
                // variable is shared by every lambda that captures it.
                int idx = i;
                chips[i].Click += (s, e) => grid.ApplyChip(Tags[idx]);
            }
            btnAddRow = Add(new FlatBtn("+ 添加一行", 0, true), card4);
            btnCommit = Add(new FlatBtn("＋ 添加这条记录", 1, true), card4);

            btnResult = Add(new FlatBtn("结果 XML", 0, true), card5);
            btnDiff = Add(new FlatBtn("变动行", 0, true), card5);
            btnSrc = Add(new FlatBtn("载入原文", 0, true), card5);
            btnCopy = Add(new FlatBtn("复制结果 XML", 0, true), card5);
            btnToggle = Add(new FlatBtn("隐藏预览", 0, true), card5);
            lblPvStat = AddLabel("", Theme.Small, Theme.Ok, card5);
            preview = new PreviewBox();
            card5.Controls.Add(preview);
            lblStatus = AddLabel("", Theme.Small, Theme.Muted, card5);

            // Card 4 draws its column captions through this callback; see PaintBaseHeader.
            card4.ExtraPaint = PaintBaseHeader;

            Controls.Add(card1); Controls.Add(card2); Controls.Add(card3);
            Controls.Add(card4); Controls.Add(card5);
            Controls.Add(btnSave); Controls.Add(btnDlXml); Controls.Add(btnDlEmu);

            // Initial view highlight; RestorePrefs may switch it to the saved view.
            SetViewSelected(btnResult);
        }

        Card NewCard(int num, string title, string hint)
        {
            return new Card { Num = num, Title = title, Hint = hint };
        }

        /// <summary>
        /// Generic so the caller gets the concrete control type back, for example FlatBtn, without
        /// a cast.
        /// </summary>
        T Add<T>(T c, Control parent = null) where T : Control
        {
            if (parent != null) parent.Controls.Add(c);
            return c;
        }

        Label AddLabel(string text, Font f, Color c, Control parent)
        {
            var l = new Label { Text = text, Font = f, ForeColor = c, BackColor = Color.Transparent,
                                AutoSize = false, AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft };
            parent.Controls.Add(l);
            return l;
        }

        TextBox AddEdit(Control parent, string text)
        {
            var t = new TextBox { Text = text, Font = Theme.Base, BorderStyle = BorderStyle.FixedSingle,
                                  BackColor = Color.White };
            parent.Controls.Add(t);
            return t;
        }

        /* ================================================================
           事件接线
           ================================================================*/
        void WireEvents()
        {
            // The same picker serves both purposes: false filters for data files and routes to
            // LoadXml, true filters for executables and routes to LoadExe.
            btnLoad.Click += (s, e) => PickFile(false);
            btnClear.Click += (s, e) => ClearAll();
            btnUndo.Click += (s, e) => DoUndo();
            btnRestore.Click += (s, e) => DoRestore();
            btnSrcEdit.Click += (s, e) => SourceDialog();
            btnNew.Click += (s, e) => NewEntry();
            btnPickExe.Click += (s, e) => PickFile(true);
            // Every keystroke in the three info fields rebuilds the preview, except while suppress
            // is set by code that fills these fields.
            txtCheck.TextChanged += (s, e) => { if (!suppress) RefreshAll(); };
            txtName.TextChanged += (s, e) => { if (!suppress) RefreshAll(); };
            txtVer.TextChanged += (s, e) => { if (!suppress) RefreshAll(); };
            // The new row takes the grid's active group tag, so rows added after picking a chip
            // belong to that group.
            btnAddRow.Click += (s, e) => { grid.AddRow("", "", grid.ActiveGroup); RefreshAll(); };
            btnCommit.Click += (s, e) => CommitOrSave();
            grid.Changed += () => { if (!suppress) RefreshAll(); };

            list.RequestEdit += (i) => OpenEntry(i);
            list.RequestDelete += (i) => DeleteEntry(i);
            list.RequestMove += (from, to) => MoveEntry(from, to);
            list.RequestCommit += () => CommitPending();
            list.RequestDiscard += () => DiscardPending();

            // SetViewSelected only restyles the buttons, so previewMode is set here first and
            // RefreshAll redraws the preview in the chosen view.
            btnResult.Click += (s, e) => { previewMode = 0; SetViewSelected(btnResult); RefreshAll(); };
            btnDiff.Click += (s, e) => { previewMode = 1; SetViewSelected(btnDiff); RefreshAll(); };
            btnSrc.Click += (s, e) => { previewMode = 2; SetViewSelected(btnSrc); RefreshAll(); };
            btnCopy.Click += (s, e) => CopyResult();
            // Collapsing changes the preview card's height and the visibility of its children, so
            // only a relayout is needed here.
            btnToggle.Click += (s, e) =>
            {
                pvCollapsed = !pvCollapsed;
                btnToggle.Text = pvCollapsed ? "显示预览" : "隐藏预览";
                LayoutAll();
            };
            btnSave.Click += (s, e) => SaveToSource();
            // The lambdas read outXml and outEmu when clicked, so they export whatever the most
            // recent build or source draft produced.
            btnDlXml.Click += (s, e) => Export(".xml", outXml, "XML 文件 (*.xml)|*.xml|所有文件|*.*");
            btnDlEmu.Click += (s, e) => Export(".EMU", outEmu, "EMU 文件 (*.EMU)|*.EMU|所有文件|*.*");

            DragEnter += (s, e) => { if (e.Data.GetDataPresent(DataFormats.FileDrop)) e.Effect = DragDropEffects.Copy; };
            // Each dropped file is handled in turn. Several data files load one after another and
            // the last one wins, while an exe among them only fills the CHECK field.
            DragDrop += (s, e) =>
            {
                var files = e.Data.GetData(DataFormats.FileDrop) as string[];
                if (files == null) return;
                foreach (string f in files)
                {
                    // The extension is lower-cased so ".EMU" and ".emu" are treated alike.
                    string ext = Path.GetExtension(f).ToLowerInvariant();
                    if (ext == ".exe") LoadExe(f);
                    else if (ext == ".xml" || ext == ".emu") LoadXml(f);
                    else Status("不支持的文件类型（只吃 .xml / .EMU / .exe）", 2);
                }
            };
            KeyDown += (s, e) =>
            {
                if (e.Control && e.KeyCode == Keys.Z) { DoUndo(); e.Handled = true; }
                else if (e.Control && e.KeyCode == Keys.S) { SaveToSource(); e.Handled = true; }
            };
        }

        /// <summary>
        /// Styles the three view buttons as a radio group. It does not change previewMode; callers
        /// set that themselves.
        /// </summary>
        void SetViewSelected(FlatBtn b)
        {
            FlatBtn[] all = { btnResult, btnDiff, btnSrc };
            foreach (FlatBtn x in all) { bool sel = x == b; x.Selected = sel;
                x.BackColor = sel ? Theme.AccentSoft : Color.White;
                x.ForeColor = sel ? Theme.Accent : Theme.TextColor;
                x.FlatAppearance.BorderColor = sel ? Theme.Accent : Theme.Border; }
        }

        protected override void OnResize(EventArgs e) { base.OnResize(e); LayoutAll(); }

        /// <summary>
        /// Computes the five card rectangles in form coordinates, then places each card's children
        /// in card-local coordinates. The left column stacks the load card, the entries card and
        /// the exe card, which sits just above the preview. The right column is the base card,
        /// running from the top down to the preview, and the preview spans the full width at the
        /// bottom.
        /// </summary>
        void LayoutAll()
        {
            if (card1 == null) return;
            int pad = Dpi.S(16);
            int top = Dpi.S(64);
            int bottom = ClientSize.Height - pad;
            // The preview card is 78 scaled pixels tall when collapsed and 300 when open.
            int pvH = Dpi.S(pvCollapsed ? 78 : 300);
            int rightBottom = bottom - pvH - Dpi.S(10);
            int cw = ClientSize.Width - pad * 2;
            int gap = Dpi.S(12);
            // Worked example at scale 1 with a 1240×940 client area: pad 16, bottom 924, pvH 300,
            // rightBottom 614, cw 1208, and cardW (1208−12)/2 = 598.
            int cardW = (cw - gap) / 2;

            rcLoad = new Rectangle(pad, top, cardW, Dpi.S(112));
            rcExe = new Rectangle(pad, rightBottom - Dpi.S(150), cardW, Dpi.S(150));
            int leftTop = rcLoad.Bottom + Dpi.S(10);
            // Continuing the example: rcLoad ends at 176, so leftTop is 186; rcExe starts at
            // 614−150 = 464, so the entries card is 464−10−186 = 268 tall. It is never shorter
            // than 120 scaled pixels.
            rcEntries = new Rectangle(pad, leftTop, cardW, Math.Max(Dpi.S(120), rcExe.Top - Dpi.S(10) - leftTop));
            rcBase = new Rectangle(pad + cardW + gap, top, cardW, rightBottom - top);
            rcPreview = new Rectangle(pad, rightBottom + Dpi.S(10), cw, pvH);

            card1.Bounds = rcLoad; card2.Bounds = rcEntries; card3.Bounds = rcExe;
            card4.Bounds = rcBase; card5.Bounds = rcPreview;

            // 顶栏按钮（紧跟标题与版本徽标）
            int headerEnd;
            using (Graphics g = CreateGraphics())
            {
                int tw = TextRenderer.MeasureText(g, "EC 基地址添加助手", Theme.Title).Width;
                // Mirrors OnPaint's header geometry: the title at x 20, its measured width, a 12
                // gap, the 140-wide badge, then a 28 gap. The header buttons start there, so the
                // two methods must stay in step.
                headerEnd = Dpi.S(20) + tw + Dpi.S(12) + Dpi.S(140) + Dpi.S(28);
            }
            btnSave.SetBounds(headerEnd, Dpi.S(16), Dpi.S(78), Dpi.S(28));
            btnDlXml.SetBounds(headerEnd + Dpi.S(78) + Dpi.S(8), Dpi.S(16), Dpi.S(100), Dpi.S(28));
            btnDlEmu.SetBounds(headerEnd + Dpi.S(78) + Dpi.S(8) + Dpi.S(100) + Dpi.S(8), Dpi.S(16), Dpi.S(104), Dpi.S(28));

            // 卡片 1：第一排载入、清空与输出名，第二排载入信息
            btnLoad.SetBounds(Dpi.S(16), Dpi.S(50), Dpi.S(128), Dpi.S(28));
            btnClear.SetBounds(Dpi.S(152), Dpi.S(50), Dpi.S(64), Dpi.S(28));
            lblOutName.SetBounds(Dpi.S(222), Dpi.S(54), Dpi.S(52), Dpi.S(20));
            txtOutName.SetBounds(Dpi.S(276), Dpi.S(54), Dpi.S(150), Dpi.S(24));
            lblSuffix.SetBounds(Dpi.S(432), Dpi.S(54), Dpi.S(90), Dpi.S(20));
            // The suffix label is hidden when its right edge would pass the card's inner margin.
            lblSuffix.Visible = (Dpi.S(432) + Dpi.S(90) <= cardW - Dpi.S(8));
            lblLoadInfo.SetBounds(Dpi.S(16), Dpi.S(84), cardW - Dpi.S(32), Dpi.S(20));

            // 卡片 2
            int y2 = Dpi.S(48);
            btnUndo.SetBounds(Dpi.S(16), y2, Dpi.S(60), Dpi.S(24));
            btnRestore.SetBounds(Dpi.S(82), y2, Dpi.S(76), Dpi.S(24));
            btnSrcEdit.SetBounds(Dpi.S(164), y2, Dpi.S(76), Dpi.S(24));
            // Right-aligned: 16 scaled pixels from the card edge.
            btnNew.SetBounds(cardW - Dpi.S(16) - Dpi.S(76), y2, Dpi.S(76), Dpi.S(24));
            list.SetBounds(Dpi.S(10), y2 + Dpi.S(32), cardW - Dpi.S(20), rcEntries.Height - (y2 + Dpi.S(32)) - Dpi.S(10));

            // 卡片 3
            btnPickExe.SetBounds(Dpi.S(16), Dpi.S(44), Dpi.S(132), Dpi.S(28));
            lblExeInfo.SetBounds(Dpi.S(156), Dpi.S(48), cardW - Dpi.S(172), Dpi.S(20));
            // Width of each of the three info columns: the card width minus the 16 margins on both
            // sides and the two 10 gaps, divided by 3. With cardW 598 that is (598−32−20)/3 = 182.
            int cc = (cardW - Dpi.S(32) - Dpi.S(20)) / 3;
            // 三个小标签并排，各自位于对应输入框上方
            for (int i = 0; i < 3; i++)
            {
                var lb = new[] { lblCheck, lblName, lblVer }[i];
                lb.SetBounds(Dpi.S(16) + (cc + Dpi.S(10)) * i, Dpi.S(76), cc, Dpi.S(18));
            }
            txtCheck.SetBounds(Dpi.S(16), Dpi.S(96), cc, Dpi.S(24));
            txtName.SetBounds(Dpi.S(16) + cc + Dpi.S(10), Dpi.S(96), cc, Dpi.S(24));
            txtVer.SetBounds(Dpi.S(16) + (cc + Dpi.S(10)) * 2, Dpi.S(96), cc, Dpi.S(24));

            // 卡片 4
            int gw = rcBase.Width - Dpi.S(16);
            int gy = Dpi.S(88);
            int gridH = rcBase.Height - Dpi.S(32);
            int chipH = Dpi.S(26), gch = Dpi.S(5), ggap = Dpi.S(5);
            int rowW = rcBase.Width - Dpi.S(32); // 芯片可用宽度
            // 先把所有芯片铺开算出几行，再用剩余高度定表格行数
            int[] chipW = new int[Tags.Length];
            int cx = 0, rows = 1;
            using (Graphics g = CreateGraphics())
            {
                for (int i = 0; i < Tags.Length; i++)
                {
                    // Chip width is the measured tag text plus 18 of padding, but never less than
                    // 44.
                    int w = TextRenderer.MeasureText(g, Tags[i], Theme.Chip).Width + Dpi.S(18);
                    if (w < Dpi.S(44)) w = Dpi.S(44);
                    chipW[i] = w;
                    // Wraps only when the row already holds a chip, so a chip wider than the row
                    // still gets a row to itself.
                    if (cx > 0 && cx + w > rowW) { rows++; cx = 0; }
                    cx += w + gch;
                }
            }
            // Each chip row takes its height plus the row gap; 4 more pixels are added below.
            int chipZone = rows * (chipH + ggap) + Dpi.S(4);
            int availH = gridH - Dpi.S(10) - chipZone - gy;
            // Rounds the grid height down to whole rows, with a minimum of three rows. For
            // example, with a RowH of 30, an available 250 becomes 240.
            availH = availH / grid.RowH * grid.RowH;
            if (availH < grid.RowH * 3) availH = grid.RowH * 3;
            grid.SetBounds(Dpi.S(8), gy, gw, availH);
            // The chips are placed below the grid using the same wrap rule as the measuring pass,
            // so the number of lines matches rows.
            int by = gy + availH + Dpi.S(12);
            int x = 0, line = 0;
            for (int i = 0; i < Tags.Length; i++)
            {
                if (x > 0 && x + chipW[i] > rowW) { x = 0; line++; }
                chips[i].SetBounds(Dpi.S(16) + x, by + line * (chipH + ggap), chipW[i], chipH);
                x += chipW[i] + gch;
            }
            // The add-row and commit buttons sit 32 scaled pixels above the card's bottom edge.
            btnAddRow.SetBounds(Dpi.S(16), gridH, Dpi.S(92), Dpi.S(26));
            btnCommit.SetBounds(Dpi.S(16) + Dpi.S(92) + Dpi.S(8), gridH, Dpi.S(126), Dpi.S(26));

            // 卡片 5（折叠态只有 78px，紧凑为要）
            int y5 = Dpi.S(42);
            btnResult.SetBounds(Dpi.S(16), y5, Dpi.S(72), Dpi.S(24));
            btnDiff.SetBounds(Dpi.S(92), y5, Dpi.S(72), Dpi.S(24));
            btnSrc.SetBounds(Dpi.S(168), y5, Dpi.S(76), Dpi.S(24));
            btnCopy.SetBounds(Dpi.S(252), y5, Dpi.S(96), Dpi.S(24));
            btnToggle.SetBounds(rcPreview.Width - Dpi.S(16) - Dpi.S(76), y5, Dpi.S(76), Dpi.S(24));
            lblPvStat.SetBounds(Dpi.S(360), y5, Dpi.S(200), Dpi.S(24));
            int pvY = y5 + Dpi.S(30);
            // Leaves 26 pixels under the box for the status line. When collapsed, pvH 78 gives
            // 78−72−26 = −20, which is clamped to 20, but the box is hidden anyway.
            int boxH = rcPreview.Height - pvY - Dpi.S(26);
            preview.SetBounds(Dpi.S(10), pvY, rcPreview.Width - Dpi.S(20), Math.Max(Dpi.S(20), boxH));
            preview.Visible = !pvCollapsed;
            lblStatus.Visible = !pvCollapsed;   // 折叠只剩二排时不绕这条长文案
            lblStatus.SetBounds(Dpi.S(16), rcPreview.Height - Dpi.S(26), rcPreview.Width - Dpi.S(32), Dpi.S(20));

            // The title and badge are painted by the form itself, so the form is repainted after
            // every relayout.
            Invalidate();
        }

        Rectangle rcLoad, rcEntries, rcExe, rcBase, rcPreview;

        /// <summary>
        /// Runs inside card 4's paint with card-local coordinates. Because the grid is a child of
        /// card 4, grid.Left plus each column's offset lines the captions up over the matching grid
        /// columns.
        /// </summary>
        void PaintBaseHeader(Graphics g)
        {
            // The caption row's y position before scaling; it lies above the grid, which starts at
            // 88.
            const int y = 64;
            int x;
            // 列标题与表格各列对齐
            x = grid.Left + grid.ColAddrX;
            TextRenderer.DrawText(g, "Address（基地址，十六进制）", Theme.Small,
                new Rectangle(x, Dpi.S(y), grid.ColAddrW, Dpi.S(18)), Theme.Muted, TextFormatFlags.Default);
            x = grid.Left + grid.ColGrpX;
            TextRenderer.DrawText(g, "机种", Theme.Small, new Rectangle(x, Dpi.S(y), grid.ColGrpW, Dpi.S(18)), Theme.Muted, TextFormatFlags.Default);
            x = grid.Left + grid.ColSizeX;
            TextRenderer.DrawText(g, "SIZE", Theme.Small, new Rectangle(x, Dpi.S(y), grid.ColSizeW, Dpi.S(18)), Theme.Muted, TextFormatFlags.Default);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            // The whole client area is filled first, so the title area has no leftovers from
            // earlier paints.
            using (SolidBrush bg = new SolidBrush(Theme.Bg)) g.FillRectangle(bg, ClientRectangle);

            // 标题与版本徽标
            string name = "EC 基地址添加助手";
            TextRenderer.DrawText(g, name, Theme.Title, new Point(Dpi.S(20), Dpi.S(14)), Theme.TextColor);
            int nameW = TextRenderer.MeasureText(g, name, Theme.Title).Width;
            // The badge rectangle must match the header arithmetic in LayoutAll, or the header
            // buttons will overlap the badge.
            Rectangle badge = new Rectangle(Dpi.S(20) + nameW + Dpi.S(12), Dpi.S(18), Dpi.S(140), Dpi.S(20));
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (GraphicsPath gp = Theme.Round(badge, 10))
            {
                using (SolidBrush bb = new SolidBrush(Theme.AccentSoft)) g.FillPath(bb, gp);
                using (Pen bp = new Pen(Color.FromArgb(213, 224, 255))) g.DrawPath(bp, gp);
            }
            TextRenderer.DrawText(g, "原生版 v1.33 · .NET 4.0", Theme.Small, badge, Theme.Accent,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }

        /* ================================================================
           载入
           ================================================================*/
        void PickFile(bool exeMode)
        {
            // The chosen path is handed to the same loaders used for drag and drop.
            using (OpenFileDialog d = new OpenFileDialog())
            {
                d.Filter = exeMode ? "模拟器程序 (*.exe)|*.exe|所有文件|*.*"
                                   : "EC 数据文件 (*.xml;*.EMU)|*.xml;*.EMU|所有文件|*.*";
                d.CheckFileExists = true;
                if (d.ShowDialog(this) != DialogResult.OK) return;
                if (exeMode) LoadExe(d.FileName); else LoadXml(d.FileName);
            }
        }

        /// <summary>
        /// Loads a data file from disk, resetting src and original together along with the entry
        /// list, edit state, undo history and form. Any exception only produces a status message.
        /// </summary>
        public void LoadXml(string path)
        {
            try
            {
                byte[] bytes = File.ReadAllBytes(path);
                // EMU detection looks at the file content, not its extension. A detected file is
                // decoded to XML bytes first, and any note from the decoder is shown in the load
                // info.
                bool emu = EmuCodec.LooksLikeEmu(bytes);
                string note = "";
                if (emu)
                {
                    EmuCodec.Decoded d = EmuCodec.Decode(bytes);
                    bytes = d.Xml;
                    note = d.Note;
                }
                // Text decoding reports whether GBK was used; srcGbk controls how SaveToSource
                // encodes the file later.
                TextCodec.Decoded td = TextCodec.BytesToText(bytes);
                src = td.Text;
                original = td.Text;
                srcGbk = td.Gbk;
                srcName = Path.GetFileName(path);
                srcPath = path;
                srcIsEmu = emu;
                entries = EcXml.ParseEntries(src);
                editingIndex = -1;
                editingMeta = null;
                undo.Clear();
                suppress = true;
                txtOutName.Text = Path.GetFileNameWithoutExtension(srcName);
                suppress = false;
                // For an EMU file, bytes was replaced by the decoded XML a few lines up, so the
                // byte count shown is the XML size, not the file size.
                lblLoadInfo.Text = string.Format("已载入 {0} · {1} 条 EMU 记录 · {2} 字节{3}",
                    srcName, entries.Count, bytes.Length, note.Length > 0 ? " · " + note : "");
                // ClearForm leaves edit mode with an empty form; RefreshAll then builds the
                // preview from the new src alone.
                ClearForm();
                list.ResetScroll();
                RefreshAll();
                Status(string.Format("已载入 {0}，预览已同步。{1}", srcName,
                    srcGbk ? "（GBK/ANSI 编码，导出会转 UTF-8）" : ""), 1);
            }
            catch (Exception ex) { Status("✗ 载入失败：" + ex.Message, 2); }
        }

        /// <summary>
        /// Fills CHECK with the CRC32 of a window of up to 1536 bytes taken from the exe.
        /// </summary>
        public void LoadExe(string path)
        {
            try
            {
                using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read))
                {
                    long size = fs.Length;
                    // The window starts three eighths into the file. For a 1,000,000-byte file,
                    // mid is 500000 and start is 375000, so bytes 375000 to 376535 are hashed.
                    long mid = size / 2, start = mid - mid / 4;
                    // When the window would run past the end it is pulled back to the last 1536
                    // bytes. Files shorter than that start at 0, and only the n bytes actually
                    // read are hashed.
                    if (start + 1536 > size) start = size - 1536;
                    if (start < 0) start = 0;
                    fs.Position = start;
                    byte[] buf = new byte[1536];
                    int n = fs.Read(buf, 0, buf.Length);
                    string crc = Crc32Util.Hex8(Crc32Util.Compute(buf, 0, n));
                    suppress = true;
                    txtCheck.Text = crc;
                    // Name is filled from the exe file name only when it is blank, so a name the
                    // user typed is kept.
                    if (txtName.Text.Trim().Length == 0) txtName.Text = Path.GetFileNameWithoutExtension(path);
                    suppress = false;
                    lblExeInfo.Text = string.Format("已选择 {0} · {1} 字节", Path.GetFileName(path), size);
                    RefreshAll();
                    Status("CHECK 已计算：" + crc, 1);
                }
            }
            catch (Exception ex) { Status("✗ 打不开这个文件：" + ex.Message, 2); }
        }

        /// <summary>
        /// Returns to the blank-template state: no source file, no original, no entries, empty
        /// undo, default output name and an empty form.
        /// </summary>
        void ClearAll()
        {
            src = null; original = null; srcName = ""; srcGbk = false; srcPath = ""; srcIsEmu = false;
            entries = new List<Entry>(); editingIndex = -1; editingMeta = null;
            undo.Clear();
            lblLoadInfo.Text = "未载入，将从空白模板新建。";
            suppress = true; txtOutName.Text = "new emu"; suppress = false;
            ClearForm();
            list.ResetScroll();
            RefreshAll();
            Status("已清空，将从空白模板新建。", 0);
        }

        /// <summary>
        /// Resets the form under suppress to one empty row in the active group, leaves edit mode
        /// and forgets the kept LOADLIB. It does not refresh; callers call RefreshAll themselves.
        /// </summary>
        void ClearForm()
        {
            suppress = true;
            txtCheck.Text = ""; txtName.Text = ""; txtVer.Text = "";
            grid.Clear();
            grid.AddRow("", "", grid.ActiveGroup);
            editingIndex = -1;
            editingMeta = null;
            keptLoadlib = "";
            suppress = false;
        }

        /// <summary>
        /// The previous entry's edits are folded in first; if that entry's form is invalid, the
        /// form stays as it is.
        /// </summary>
        void NewEntry()
        {
            keptEdits = false;
            if (!KeepEditingChanges()) return;
            ClearForm();
            RefreshAll();
            txtName.Focus();
            if (keptEdits) Status("已把上一条的改动留在内容里，下面继续新增（顶部【保存】一次写进文件）", 1);
        }

        /* ================================================================
           编辑：表单 -> entry；编辑中直接改写对应条目（可与顶栏【保存】二选一），
                 新建条目仍走【添加这条记录】
           ================================================================*/
        void CommitOrSave()
        {
            // While editing, this button writes to disk through SaveToSource; otherwise it adds or
            // replaces the pending entry.
            if (editingIndex >= 0) { CommitEditing();return; }
            CommitPending();
        }

        void CommitEditing() { SaveToSource(); }

        // 切换条目前：上一条若已在编辑中就把改动改进内容里再换（避免上一条改了但忘了保存时输完就丢）
        bool KeepEditingChanges()
        {
            // Returns true at once when nothing is being edited. Otherwise it validates the form
            // and folds the edits into src, returning false with a warning if it cannot. It does
            // not leave edit mode; callers refill or clear the form next.
            if (editingIndex < 0 || editingIndex >= entries.Count) return true;
            int no = editingIndex + 1;
            FormData f = ReadForm();
            string t;
            try { EcXml.ValidateForm(f); }
            catch (Exception ex)
            {
                Status(string.Format("第 {0} 条还没填好：{1}（补全后即可切换，或点【取消】放弃这条的改动）", no, ex.Message), 2,
                       "还不能切换：" + ex.Message);
                return false;
            }
            try { t = BuildEdited(f); }
            catch (Exception ex) { Status("✗ 上一条改不动：" + ex.Message, 2, "还不能切换：" + ex.Message); return false; }
            // BuildEdited returns src itself when the form matches the entry, so reference
            // equality means nothing changed and no undo step is recorded.
            if (!ReferenceEquals(t, src)) { PushUndo(); src = t; entries = EcXml.ParseEntries(src); keptEdits = true; }
            return true;
        }

        void CommitPending()
        {
            // Editing already updates the preview live, so adding is refused while an entry is
            // open.
            if (editingIndex >= 0) { Status("正在编辑已有条目：改动已经实时生效，不用再点添加。", 0); return; }
            FormData f = ReadForm();
            if (EcXml.FormIsEmpty(f))
            { Status("表单还是空的：先填 CHECK / Name 和至少一行基地址。", 2, "还不能添加：表单还是空的"); return; }
            try { EcXml.ValidateForm(f); }
            catch (Exception ex) { Status("还不能添加：" + ex.Message, 2, "还不能添加：" + ex.Message); return; }
            // The refresh rebuilds outText through BuildNew from the current form and sets
            // list.PendReplace through SetPending; both are read right after it.
            RefreshAll();                                 // 重算 lastMode
            int ri = list.PendReplace;                    // 替换靶（若有）
            string addedName = f.Name.Length > 0 ? f.Name : "（无名）";
            PushUndo();
            // The refreshed outText becomes the new src in one step. If an entry with the same
            // CHECK exists, BuildNew has already spliced the new entry in its place.
            SetSrc(outText);                              // 终态一次性转正（add 与 replace 共用）
            // Scrolls to the replaced row, or otherwise to the last entry in the reparsed list.
            list.EnsureVisible(ri >= 0 ? ri : entries.Count - 1);
            Status(ri >= 0
                ? string.Format("✓ 已用新记录替换第 {0} 条（{1} / {2}），可「撤销」回退", ri + 1, addedName, f.Check)
                : string.Format("✓ 已添加 1 条记录（{0} / {1}），现在共 {2} 条；可继续新增或直接导出", addedName, f.Check, entries.Count), 1);
        }

        /// <summary>
        /// Both branches clear the form and refresh; only the status message differs.
        /// </summary>
        void DiscardPending()
        {
            if (editingIndex >= 0)
            {
                ClearForm();
                RefreshAll();
                Status("已退出编辑，内容未改变。", 0);
                return;
            }
            ClearForm();
            RefreshAll();
            Status("已清除表单里未添加的内容，当前内容未改变。", 0);
        }

        /// <summary>
        /// CHECK is trimmed and upper-cased, so a CRC typed in lower case still matches an entry's
        /// CHECK. The kept LOADLIB is added only in edit mode, so new entries never carry it.
        /// </summary>
        FormData ReadForm()
        {
            FormData f = new FormData();
            f.Check = txtCheck.Text.Trim().ToUpperInvariant();
            f.Name = txtName.Text.Trim();
            f.Ver = txtVer.Text.Trim();
            f.Platform = grid.ActiveGroup;
            if (editingIndex >= 0) f.Loadlib = keptLoadlib;
            grid.ReadInto(f);
            return f;
        }

        /// <summary>
        /// Builds the text as it would be if the form were added. Line endings follow src ("\n"
        /// only when src contains no CRLF; otherwise CRLF, including when nothing is loaded).
        /// Indentation is copied from an entry with the same CHECK, else from the first entry, else
        /// two tabs.
        /// </summary>
        string BuildNew(FormData f, out int replaceIndex)
        {
            replaceIndex = -1;
            EcXml.ValidateForm(f);
            string nl = (src != null && src.IndexOf("\r\n") < 0) ? "\n" : "\r\n";
            // Entries are parsed fresh from src here, so their offsets match the text that is
            // about to be spliced.
            List<Entry> es = (src != null) ? EcXml.ParseEntries(src) : new List<Entry>();
            string indent = "\t\t";
            int idx = -1;
            for (int i = 0; i < es.Count; i++)
                if (string.Equals(es[i].Check, f.Check, StringComparison.OrdinalIgnoreCase)) { idx = i; break; }
            if (idx >= 0) indent = es[idx].Indent;
            else if (es.Count > 0 && es[0].Indent.Length > 0) indent = es[0].Indent;
            string entry = EcXml.MakeEntry(f, indent, nl, null);
            if (src == null)
                return "<?xml version=\"1.0\"?>\r\n<EMUCHEATE>\r\n\t<EMUS>\r\n" + entry + "\t</EMUS>\r\n</EMUCHEATE>";
            // An entry with the same CHECK is overwritten in place, and replaceIndex reports its
            // position for the pending row.
            if (idx >= 0) { replaceIndex = idx; return src.Substring(0, es[idx].Start) + entry + src.Substring(es[idx].End); }
            return EcXml.InsertBeforeEmus(src, entry);
        }

        /// <summary>
        /// Throws on an invalid form or a stale index. It returns the unchanged src reference when
        /// the form matches the entry; KeepEditingChanges relies on this.
        /// </summary>
        string BuildEdited(FormData f)
        {
            EcXml.ValidateForm(f);
            if (editingIndex < 0 || editingIndex >= entries.Count) throw new Exception("要编辑的记录已不存在，请重新选择");
            Entry old = entries[editingIndex];
            // 表单与原条目一致就保持原文字节不动，不重新生成条目
            if (SameAsEntry(f, old)) return src;
            // Regenerates the entry with its old indent, line ending and hidden metadata, then
            // splices it over the old entry's offsets, which must belong to the current src.
            string entry = EcXml.MakeEntry(f, old.Indent, old.Nl, editingMeta);
            return src.Substring(0, old.Start) + entry + src.Substring(old.End);
        }

        /// <summary>
        /// CHECK and SIZE are compared case-insensitively; Name, Ver, LOADLIB and addresses are
        /// compared exactly. The entry's groups are flattened in order and compared row by row with
        /// the form's rows, whose group tags sit in the parallel RowGroups list. A different row
        /// count means not equal.
        /// </summary>
        static bool SameAsEntry(FormData f, Entry e)
        {
            if (!string.Equals(f.Check, e.Check, StringComparison.OrdinalIgnoreCase)) return false;
            if (!string.Equals(f.Name, e.Name, StringComparison.Ordinal)) return false;
            if (!string.Equals(f.Ver, e.Ver, StringComparison.Ordinal)) return false;
            if (!string.Equals(f.Loadlib ?? "", e.Loadlib ?? "", StringComparison.Ordinal)) return false;
            int rows = 0;
            foreach (GroupItem g in e.Groups) rows += g.Bases.Count;
            if (rows != f.Rows.Count) return false;
            int i = 0;
            foreach (GroupItem g in e.Groups)
                foreach (BaseItem b in g.Bases)
                {
                    if (!string.Equals(f.Rows[i].Address, b.Address, StringComparison.Ordinal)) return false;
                    if (!string.Equals(f.Rows[i].Size, b.Size, StringComparison.OrdinalIgnoreCase)) return false;
                    if (!string.Equals(f.RowGroups[i], g.Tag, StringComparison.OrdinalIgnoreCase)) return false;
                    i++;
                }
            return true;
        }

        /* ================================================================
           核心刷新
           ================================================================*/
        public void RefreshAll()
        {
            // Picks a mode: editing an existing entry (2), an empty form showing src unchanged
            // (0), or adding a new entry (1). It builds the output text and, from it, the XML
            // bytes, the EMU bytes, the round-trip check, the diff, the preview and the list
            // state.
            if (suppress) return;
            FormData f = ReadForm();
            int mode = 0, replIdx = -1;     // 0=结果 XML 1=新增 2=修改
            string outt = null;
            string warn = null;
            if (editingIndex >= 0 && editingIndex < entries.Count)
            {
                mode = 2;
                try { outt = BuildEdited(f); }
                catch (Exception ex) { warn = ex.Message; }
            }
            else if (EcXml.FormIsEmpty(f))
            {
                // An empty form shows the committed content unchanged, or the empty template when
                // nothing is loaded.
                outt = src ?? EcXml.EmptyTemplate; mode = 0;
            }
            else
            {
                try { outt = BuildNew(f, out replIdx); mode = 1; }
                catch (Exception ex) { warn = ex.Message; }
            }

            if (outt != null)
            {
                outText = outt;
                outXml = TextCodec.TextToBytes(outt);
                // EMU bytes are derived from the XML bytes, and the round trip checks that they
                // decode back to the same XML.
                outEmu = EmuCodec.Build(outXml);
                roundTripOk = EmuCodec.RoundTrip(outEmu, outXml);
                lastMode = mode;
                string ctx = mode == 2 ? "编辑中" : (mode == 1 ? "新增条目" : "当前内容");
                string info = (mode == 1 ? (entries.Count + " 条 + 1 条待添加（点「添加」写入）") : ("共 " + entries.Count + " 条 EMU 记录"));
                Status(string.Format("✓ 已自动同步 · {0} · {1} · XML {2} 字节 · EMU {3} 字节 · {4}",
                    ctx, info, outXml.Length, outEmu.Length, roundTripOk ? "自检通过" : "自检未通过"), 1);
                SetPending(f, mode, replIdx);
            }
            else
            {
                // If the build failed, the buffers fall back to the committed content, so export
                // still has the last valid text while the form is incomplete.
                outText = src ?? EcXml.EmptyTemplate;
                outXml = TextCodec.TextToBytes(outText);
                outEmu = EmuCodec.Build(outXml);
                roundTripOk = EmuCodec.RoundTrip(outEmu, outXml);
                Status("表单未填完（已先列在「已有条目」里）· " + warn + "；补全或清空表单后即可导出。", 2, "还不能添加：" + warn);
                SetPending(f, mode == 2 ? 2 : 1, -1);   // 编辑中未填完仍属"已在编辑"（与不完整的添加区分）
            }

            // Measured against the previous refresh, so the preview jumps to what the latest
            // keystroke changed.
            focusLine = FirstDiffLine(prevOutText, outText);
            prevOutText = outText;
            // The diff is always taken against the loaded text (or the template), not against the
            // previous refresh.
            MakeDiff(original ?? EcXml.EmptyTemplate, outText);
            ShowPreview();
            list.Entries = entries;
            list.EditIndex = editingIndex;
            list.Invalidate();
            lblPvStat.Text = (previewMode == 1) ? string.Format("+{0}  -{1}", diffAdd, diffDel) : "";

            // 卡片 4 底部按钮：改旧条目时即使表单不完整也显示「保存修改」
            bool edit = editingIndex >= 0;                  // 是否在改已有条目
            bool canAdd = !edit && !EcXml.FormIsEmpty(f);   // 只有"新建且有内容"才需要「添加这条记录」
            btnCommit.Visible = true;                       // 恒显示
            btnCommit.Enabled = (edit || canAdd);
            string commitText = edit ? "✓ 保存修改" : (list.PendReplace >= 0 ? "＋ 应用替换" : "＋ 添加这条记录");
            if (btnCommit.Text != commitText) btnCommit.Text = commitText;

            // With nothing loaded, original is null, so the dot never shows even when content has
            // been built.
            dirtyNow = (original != null && !string.Equals(outText, original, StringComparison.Ordinal));
            string saveText = dirtyNow ? "保存 ●" : "保存";   // 顶栏【保存】（已改但未写盘 → ●）
            if (btnSave.Text != saveText) btnSave.Text = saveText;
            if (wantScrollPending)
            {
                wantScrollPending = false;
                if (list.HasPending) list.ScrollToPending();       // 仅新添加那一刻自动滚到待添加行
            }
        }

        // 新增待写入那一行（mode 1）：替换靶=同 Check 的既有行号
        void SetPending(FormData f, int mode, int replaceIdx)
        {
            // The pending row shows the distinct group tags in row order, the row count, and
            // whether it will replace an entry. Rows tagged PS, PS and PS2 give "PS / PS2 · 3 BASE
            // · 待添加".
            if (mode != 1) { list.HasPending = false; list.PendReplace = -1; return; }           // 不完整/编辑中置空；完整新增才显示
            var ds = new List<string>();
            for (int i = 0; i < f.Rows.Count; i++) if (!ds.Contains(f.RowGroups[i])) ds.Add(f.RowGroups[i]);
            if (!list.HasPending) wantScrollPending = true;      // 仅首次从无到有才滚（连输勿反复跳底）
            list.HasPending = true;
            list.PendName = f.Name;
            list.PendCheck = f.Check;
            list.PendMeta = string.Format("{0} · {1} BASE · {2}", ds.Count > 0 ? string.Join(" / ", ds.ToArray()) : "—", f.Rows.Count, replaceIdx >= 0 ? "将被替换" : "待添加");
            list.PendReplace = replaceIdx;
        }

        /// <summary>
        /// Returns the zero-based line in b where a and b first differ, or -1 when either is null
        /// or they are equal. With a = "x\ny\n" and b = "x\nz\n", the first difference is at index
        /// 2, which has one '\n' before it, so the result is 1.
        /// </summary>
        static int FirstDiffLine(string a, string b)
        {
            if (a == null || b == null || a == b) return -1;
            int n = Math.Min(a.Length, b.Length), i = 0;
            while (i < n && a[i] == b[i]) i++;
            // If one text is a prefix of the other, i stops at the shorter length, and the line of
            // that point is returned.
            if (i == n && a.Length == b.Length) return -1;
            // 首个不同字符之前的换行数即变更所在行
            int line = 0;
            for (int k = 0; k < i && k < b.Length; k++) if (b[k] == '\n') line++;
            return line;
        }

        /// <summary>
        /// The result view gets the change line as its focus. The diff and original views get -1
        /// unless focusLine is -2, which is passed through.
        /// </summary>
        void ShowPreview()
        {
            if (previewMode == 0)
            {
                preview.SetText(outText, 0, focusLine);
                return;
            }
            if (previewMode == 1)
            {
                preview.SetText(diffText, 1, focusLine == -2 ? -2 : -1);
                return;
            }
            preview.SetText(original ?? EcXml.EmptyTemplate, 0, focusLine == -2 ? -2 : -1);
        }

        // ---------- 行级 diff（LCS） ----------
        void MakeDiff(string a, string b)
        {
            // Classic longest-common-subsequence line diff. The table costs (n+1)(m+1) ints, so
            // above 4,000,000 cells a position-by-position comparison is used instead; for
            // example, 2000 old by 2001 new lines gives 4,002,000 cells.
            List<string> a1 = SplitLines(a), b1 = SplitLines(b);
            List<int> types = new List<int>();
            List<string> lines = new List<string>();
            if ((long)a1.Count * b1.Count > 4000000L)   // 极端大文件：位置对比兜底
            {
                for (int i = 0; i < a1.Count || i < b1.Count; i++)
                {
                    // Lines are paired by index; a mismatched pair produces the old line as a
                    // removal followed by the new one as an addition.
                    if (i < a1.Count && i < b1.Count && string.Equals(a1[i], b1[i], StringComparison.Ordinal)) { types.Add(0); lines.Add(a1[i]); }
                    else
                    { if (i < a1.Count) { types.Add(2); lines.Add(a1[i]); } if (i < b1.Count) { types.Add(1); lines.Add(b1[i]); } }
                }
            }
            else
            {
                int n = a1.Count, m = b1.Count;
                // The table is flattened row-major with width m+1. L at (i, j) holds the length of
                // the common subsequence of a1 from i and b1 from j, and it is filled from the end
                // backwards.
                int[] L = new int[(n + 1) * (m + 1)];
                for (int i = n - 1; i >= 0; i--)
                    for (int j = m - 1; j >= 0; j--)
                        L[i * (m + 1) + j] = a1[i].Equals(b1[j]) ? L[(i + 1) * (m + 1) + j + 1] + 1 : Math.Max(L[(i + 1) * (m + 1) + j], L[i * (m + 1) + j + 1]);
                int x = 0, y = 0;
                while (x < n && y < m)
                {
                    if (string.Equals(a1[x], b1[y], StringComparison.Ordinal)) { types.Add(0); lines.Add(a1[x]); x++; y++; }
                    else if (L[(x + 1) * (m + 1) + y] >= L[x * (m + 1) + y + 1]) { types.Add(2); lines.Add(a1[x]); x++; }
                    else { types.Add(1); lines.Add(b1[y]); y++; }
                }
                while (x < n) { types.Add(2); lines.Add(a1[x]); x++; }
                while (y < m) { types.Add(1); lines.Add(b1[y]); y++; }
            }

            // The rows are formatted with their prefixes and counted; no newline follows the last
            // row.
            diffAdd = 0; diffDel = 0;
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < lines.Count; i++)
            {
                if (types[i] == 1) { sb.Append("+ "); diffAdd++; }
                else if (types[i] == 2) { sb.Append("- "); diffDel++; }
                else sb.Append("  ");
                sb.Append(lines[i]);
                if (i + 1 < lines.Count) sb.Append('\n');
            }
            diffText = sb.ToString();
        }

        /// <summary>
        /// Splits on '\n' and drops one '\r' before it, so CRLF and LF texts compare equal line by
        /// line. "a\r\nb\n" gives "a", "b" and a final empty string; null gives a single empty
        /// line.
        /// </summary>
        static List<string> SplitLines(string t)
        {
            List<string> r = new List<string>();
            if (t == null) t = "";
            int start = 0;
            for (;;)
            {
                int nl = t.IndexOf('\n', start);
                if (nl < 0) { r.Add(t.Substring(start)); break; }
                int len = nl - start;
                if (len > 0 && t[start + len - 1] == '\r') len--;
                r.Add(t.Substring(start, len));
                start = nl + 1;
            }
            return r;
        }

        /* ================================================================
           列表交互
           ================================================================*/
        void RebuildEntries()
        {
            // Editing is dropped if the edited index no longer exists in the reparsed list.
            entries = EcXml.ParseEntries(src);
            if (editingIndex >= entries.Count) editingIndex = -1;
        }

        void OpenEntry(int i)
        {
            if (i < 0 || i >= entries.Count) return;
            if (i == editingIndex) { list.EnsureVisible(i); return; }   // 再点同一条保留未保存表单字段
            keptEdits = false;
            if (!KeepEditingChanges()) return;
            // The flag is captured before the form is refilled and used only for the status
            // message at the end.
            bool kept = keptEdits;
            FillForm(entries[i], i);
            RefreshAll();
            list.EnsureVisible(i);
            if (kept) Status(string.Format("已把上一条的改动留在内容里，现在编辑第 {0} 条（顶部【保存】一次写进文件）", i + 1), 1);
        }

        /// <summary>
        /// Loads an entry into the form under suppress. Its groups are flattened into grid rows
        /// carrying their tags, the active group becomes the first group's tag, and the parts the
        /// form cannot show go into editingMeta so BuildEdited can keep them.
        /// </summary>
        void FillForm(Entry e, int idx)
        {
            suppress = true;
            txtCheck.Text = e.Check;
            txtName.Text = e.Name;
            txtVer.Text = e.Ver;
            keptLoadlib = e.Loadlib ?? "";
            var rows = new List<string[]>();
            foreach (GroupItem g in e.Groups)
                foreach (BaseItem b in g.Bases)
                    rows.Add(new[] { b.Address, b.Size, g.Tag });
            // The rows are filled while ActiveGroup still holds its previous value; it is switched
            // to the entry's first tag just after.
            grid.FillRows(rows, grid.ActiveGroup);
            string firstTag = e.Groups.Count > 0 ? e.Groups[0].Tag : "";
            if (firstTag.Length > 0) grid.ActiveGroup = firstTag;
            editingIndex = idx;
            editingMeta = new EntryMeta();
            foreach (var a in e.Attrs)
            {
                string k = a.K.ToUpperInvariant();
                // Attribute names are upper-cased, so NAME, CHECK, VER and LOADLIB are skipped in
                // any letter case because the form edits them directly.
                if (k == "NAME" || k == "CHECK" || k == "VER" || k == "LOADLIB") continue;
                editingMeta.UnknownAttrs.Add(new AttrItem { K = a.K, V = a.V });
            }
            foreach (GroupItem g in e.Groups)
            {
                // Extra group text is keyed by the upper-cased tag.
                if (!string.IsNullOrEmpty(g.Other))
                    editingMeta.OtherByTag[g.Tag.ToUpperInvariant()] = g.Other;
            }
            editingMeta.Extra = e.Extra;
            suppress = false;
            grid.LayoutRows();                 // 重新排列表格行
        }

        /// <summary>
        /// Folding in pending edits reparses entries, so the index is checked again before
        /// deleting. Only the entry's own Start..End span is removed; the text around it stays.
        /// </summary>
        void DeleteEntry(int i)
        {
            if (i < 0 || i >= entries.Count) return;
            if (!KeepEditingChanges()) return;
            if (i >= entries.Count) return;
            PushUndo();
            Entry e = entries[i];
            SetSrc(src.Substring(0, e.Start) + src.Substring(e.End));
            Status("已删除该条记录（可用「撤销」还原）", 1);
        }

        /// <summary>
        /// insertAt is a slot in the list before removal, so a slot after the moved item is reduced
        /// by one. With four entries, dragging 0 to slot 3 gives at 2 and the order 1, 2, 0, 3.
        /// </summary>
        void MoveEntry(int from, int insertAt)
        {
            if (!KeepEditingChanges()) return;
            List<Entry> es = EcXml.ParseEntries(src);
            int cnt = es.Count;
            if (cnt < 2 || from < 0 || from >= cnt) return;
            int at = insertAt;
            if (at > from) at--;
            at = Math.Max(0, Math.Min(cnt - 1, at));
            if (at == from) return;
            // Only the span from the first entry's start to the last entry's end is rebuilt. Text
            // before and after that span, and the gap text between entries, keeps its place while
            // the entries swap.
            int regionStart = es[0].Start, regionEnd = es[cnt - 1].End;
            List<string> gaps = new List<string>();
            for (int i = 0; i < cnt - 1; i++) gaps.Add(src.Substring(es[i].End, es[i + 1].Start - es[i].End));
            List<int> order = new List<int>();
            for (int i = 0; i < cnt; i++) order.Add(i);
            int mv = order[from];
            order.RemoveAt(from);
            order.Insert(at, mv);
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < order.Count; i++) { sb.Append(es[order[i]].Raw); if (i < order.Count - 1) sb.Append(gaps[i]); }
            PushUndo();
            // Indexes shift after the move, so the entry being edited is tracked by its CHECK and
            // reopened at its new position once SetSrc has left edit mode.
            int watched = editingIndex;
            string watchedCheck = (watched >= 0 && watched < entries.Count) ? entries[watched].Check : null;
            SetSrc(src.Substring(0, regionStart) + sb.ToString() + src.Substring(regionEnd));
            if (watchedCheck != null)
            {
                for (int i = 0; i < entries.Count; i++)
                    if (string.Equals(entries[i].Check, watchedCheck, StringComparison.OrdinalIgnoreCase)) { FillForm(entries[i], i); RefreshAll(); list.EnsureVisible(i); break; }
            }
            Status("✓ 已调整条目顺序，改动已反映到预览", 1);
        }

        /// <summary>
        /// The single path for replacing committed content: it reparses, leaves edit mode, clears
        /// the form and refreshes. Callers push an undo step first when the change should be
        /// undoable.
        /// </summary>
        void SetSrc(string newSrc)
        {
            src = newSrc;
            RebuildEntries();
            editingIndex = -1;
            editingMeta = null;
            ClearForm();
            RefreshAll();
        }

        void PushUndo()
        {
            if (undo.Count >= 40) undo.RemoveAt(0);
            // When nothing is loaded, the template is stored, so undoing returns to it.
            undo.Add(src ?? EcXml.EmptyTemplate);
        }

        /// <summary>
        /// Restores the most recent snapshot through SetSrc, which also leaves edit mode. No redo
        /// is kept.
        /// </summary>
        void DoUndo()
        {
            if (undo.Count == 0) { Status("没有可撤销的改动", 0); return; }
            string prev = undo[undo.Count - 1];
            undo.RemoveAt(undo.Count - 1);
            SetSrc(prev);
            Status("已撤销一步", 1);
        }

        /// <summary>
        /// Restoring is itself undoable because the current text is pushed first.
        /// </summary>
        void DoRestore()
        {
            if (original == null) { Status("还没有载入过文件", 0); return; }
            PushUndo();
            SetSrc(original);
            Status("已恢复为载入时的原文", 1);
        }

        // 源码编辑对话框实时预览：临时套用框内草稿（不 PushUndo、不改 src），下方预览即时反映
        void PreviewSourceDraft(string draft)
        {
            // Overwrites outText and the export buffers with the draft without touching src, so
            // exports and copies made while the dialog is open reflect the draft. An empty draft
            // gives empty buffers, and an exception while encoding clears outEmu and fails the
            // check.
            string oldSrc = src ?? EcXml.EmptyTemplate;
            string draftSafe = draft ?? "";
            outText = draftSafe;
            try
            {
                outXml = draftSafe.Length > 0 ? TextCodec.TextToBytes(draftSafe) : new byte[0];
                outEmu = (outXml.Length > 0) ? EmuCodec.Build(outXml) : new byte[0];
                roundTripOk = outXml.Length > 0 && EmuCodec.RoundTrip(outEmu, outXml);
            }
            catch { outEmu = new byte[0]; roundTripOk = false; }
            MakeDiff(original ?? EcXml.EmptyTemplate, outText);
            // Focus is measured against src, not the previous draft, so the preview stays on the
            // draft's first change; it is never negative here.
            focusLine = FirstDiffLine(oldSrc, outText);
            if (focusLine < 0) focusLine = 0;
            prevOutText = outText;
            ShowPreview();
            lblPvStat.Text = (previewMode == 1) ? string.Format("+{0}  -{1}", diffAdd, diffDel) : "";
        }

        // 草稿写回 src 后把预览对位到这次改动的首个差异行
        void RelocateSourceDiff(string beforeSrc)
        {
            // Called after SetSrc has refreshed, so outText already holds the new src; focus goes
            // to its first difference from the text before the dialog opened.
            int line = FirstDiffLine(beforeSrc, outText);
            focusLine = line >= 0 ? line : 0;
            prevOutText = outText;
            ShowPreview();
        }

        /// <summary>
        /// Opens a non-modal source editor in which every keystroke re-previews the draft. Apply
        /// and Save commit through PushUndo and SetSrc, Cancel or Esc discards, and closing the
        /// window any other way keeps a valid changed draft.
        /// </summary>
        void SourceDialog()
        {
            Form dlg = new Form();
            string draft = src ?? EcXml.EmptyTemplate;   // 最新草稿
            dlg.Text = "源码编辑（下方预览实时同步）";
            dlg.StartPosition = FormStartPosition.CenterParent;
            dlg.ClientSize = new Size(Dpi.S(880), Dpi.S(600));
            dlg.MinimumSize = new Size(Dpi.S(600), Dpi.S(400));
            dlg.Font = Theme.Base;
            dlg.BackColor = Theme.Bg;
            TextBox tb = new TextBox { Multiline = true, ScrollBars = ScrollBars.Both, WordWrap = false,
                                       Font = Theme.Mono, Dock = DockStyle.Fill, Text = draft, AcceptsTab = true,
                                       AcceptsReturn = true };
            // The panel takes the dialog width before the right-anchored buttons are added, so they keep
            // their places when it docks.
            Panel bottom = new Panel { Dock = DockStyle.Bottom, Width = dlg.ClientSize.Width, Height = Dpi.S(44), BackColor = Theme.Bg };
            FlatBtn bsave = new FlatBtn("保存到文件", 1, false);
            FlatBtn bapply = new FlatBtn("应用到预览", 0, false);
            FlatBtn bcancel = new FlatBtn("取消", 0, false);
            bsave.SetBounds(Dpi.S(636), Dpi.S(8), Dpi.S(124), Dpi.S(28));
            bapply.SetBounds(Dpi.S(500), Dpi.S(8), Dpi.S(124), Dpi.S(28));
            bcancel.SetBounds(Dpi.S(770), Dpi.S(8), Dpi.S(88), Dpi.S(28));
            bsave.Anchor = bapply.Anchor = bcancel.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            bottom.Controls.Add(bsave); bottom.Controls.Add(bapply); bottom.Controls.Add(bcancel);
            Panel body = new Panel { Dock = DockStyle.Fill, Padding = new Padding(Dpi.S(8)) };
            body.Controls.Add(tb);
            dlg.Controls.Add(body); dlg.Controls.Add(bottom);
            dlg.KeyPreview = true;

            string srcBefore = src ?? EcXml.EmptyTemplate;   // 打开时的内容，用于放弃时回滚与定位改动
            bool committed = false, discarded = false;
            // The only check is that a closing </EMUS> tag is present, matched in any letter case.
            Func<string, bool> validate = (t) =>
            {
                if (t == null || t.IndexOf("</EMUS>", StringComparison.OrdinalIgnoreCase) < 0)
                { Status("这段内容里没有 </EMUS>，没有写入", 2); return false; }
                return true;
            };
            tb.TextChanged += (s, e) => { draft = tb.Text; PreviewSourceDraft(draft); };
            bapply.Click += (s, e) =>
            {
                if (!validate(draft)) return;
                PushUndo();
                SetSrc(draft);
                RelocateSourceDiff(srcBefore);
                Status("✓ 源码已写回，预览已同步", 1);
                committed = true; dlg.Close();
            };
            bsave.Click += (s, e) =>    // 一步到位写到磁盘
            {
                if (!validate(draft)) return;
                PushUndo();
                SetSrc(draft);
                // SaveToSource reloads the saved file, after which the preview is moved to the
                // first change made in this dialog.
                SaveToSource();         // 写盘/导出并重载
                RelocateSourceDiff(srcBefore);
                committed = true; dlg.Close();
            };
            bcancel.Click += (s, e) => { discarded = true; dlg.Close(); };
            dlg.KeyDown += (s, e) =>
            {
                if (e.Control && e.KeyCode == Keys.Return) bapply.PerformClick();
                else if (e.KeyCode == Keys.Escape) bcancel.PerformClick();
            };
            // On discard, src is put back if it changed while the dialog was open; otherwise the
            // text from before the dialog is re-previewed to replace the draft preview.
            dlg.FormClosed += (s, e) =>
            {
                if (discarded)
                {
                    if (!string.Equals(src, srcBefore, StringComparison.Ordinal))
                        SetSrc(srcBefore);
                    else
                        PreviewSourceDraft(srcBefore);
                    Status("已放弃这次源码编辑", 0);
                }
                else
                {
                    // Closing without a button keeps a changed draft if it passes the check. If it
                    // fails, src stays as it was while the preview still shows the draft.
                    if (!committed && !string.Equals(draft, srcBefore, StringComparison.Ordinal))
                    {
                        if (validate(draft))
                        {
                            PushUndo();
                            SetSrc(draft);
                            RelocateSourceDiff(srcBefore);
                            Status("✓ 已记住源码改动（未写到文件，可继续用【保存】）", 1);
                        }
                        else Status("源码未通过校验，改动暂只显示在预览里", 2);
                    }
                }
                dlg.Dispose();
            };
            dlg.Show(this);
        }

        void CopyResult()
        {
            // Copies outText, which is the source draft while the source dialog is previewing one.
            if (outText.Length == 0) return;
            try
            {
                Clipboard.SetText(outText);
                Status("✓ 已复制当前预览内容到剪贴板", 1);
            }
            catch { Status("✗ 复制失败（剪贴板被其它程序占用）", 2); }
        }

        // 把当前 XML 写回载入的文件（.emu 先编码 EMU）；没有载入路径则退化为导出对话框
        void SaveToSource()
        {
            // Validates the form while editing, rebuilds the output, and chooses bytes to match
            // the source: EMU, GBK-encoded text, or XML. Without a source path it opens the export
            // dialog with those bytes. Otherwise it writes in place and reloads the file.
            if (editingIndex >= 0 && editingIndex < entries.Count)
            {
                try { EcXml.ValidateForm(ReadForm()); }
                catch (Exception ex) { Status("还不能保存：" + ex.Message, 2, "还不能保存：" + ex.Message); return; }
            }
            // LoadXml resets editingIndex, so it is saved here to reopen the same entry
            // afterwards.
            int savedEditingIndex = editingIndex;
            RefreshAll();
            byte[] data;
            if (srcIsEmu) data = outEmu;
            else if (srcGbk)
            {
                // GBK 源文件保持原编码；GBK 不可表示则退回 UTF-8
                try { data = TextCodec.Gbk.GetBytes(outText); }
                catch { data = outXml; }
            }
            else data = outXml;
            if (data == null || data.Length == 0) { Status("当前没有可保存的内容", 2); return; }
            if (srcPath.Length == 0) { Export(srcIsEmu ? ".EMU" : ".xml", data, srcIsEmu ? "EMU 文件 (*.EMU)|*.EMU|所有文件|*.*" : "XML 文件 (*.xml)|*.xml|所有文件|*.*"); return; }
            try
            {
                // 同目录临时文件 + 原子替换，避免写半截文件
                string dir = Path.GetDirectoryName(srcPath);
                if (string.IsNullOrEmpty(dir)) dir = ".";
                // The temporary file sits in the same directory as the target, named after it with
                // an extra suffix, so the replace stays on one volume.
                string tmpPath = Path.Combine(dir, Path.GetFileName(srcPath) + ".$$tmp");
                File.WriteAllBytes(tmpPath, data);
                try
                {
                    try
                    {
                        // File.Replace needs an existing destination, so Move is used for a new
                        // file. If either fails with one of the listed exceptions, the temporary
                        // file is copied over the target instead.
                        if (File.Exists(srcPath)) File.Replace(tmpPath, srcPath, null);
                        else File.Move(tmpPath, srcPath);
                    }
                    catch (PlatformNotSupportedException) { File.Copy(tmpPath, srcPath, true); }
                    catch (IOException) { File.Copy(tmpPath, srcPath, true); }
                    catch (UnauthorizedAccessException) { File.Copy(tmpPath, srcPath, true); }
                }
                finally { try { if (File.Exists(tmpPath)) File.Delete(tmpPath); } catch { /* 善后清理失败不影响已落盘文件 */ } }
                string name = Path.GetFileName(srcPath); string t = srcIsEmu ? "EMU" : "XML"; int n = data.Length;
                // Reloading makes original match what was written, clears the undo history and
                // leaves edit mode.
                LoadXml(srcPath);                                  // 重新载入确认落盘原文，并清掉待提交状态
                // The entry at the same index is reopened if it still exists after the reload.
                if (savedEditingIndex >= 0 && savedEditingIndex < entries.Count)
                {
                    FillForm(entries[savedEditingIndex], savedEditingIndex);
                    RefreshAll();
                    list.EnsureVisible(savedEditingIndex);
                }
                Status(string.Format("✓ 已写入 {0}（{1} · {2} 字节）{3}", name, t, n,
                    savedEditingIndex >= 0 && savedEditingIndex < entries.Count ? string.Format("，仍在编辑第 {0} 条", savedEditingIndex + 1) : ""), 1);
            }
            catch (Exception ex) { Status("✗ 保存失败：" + ex.Message, 2); }
        }

        /// <summary>
        /// The suggested file name is the output-name box plus the extension, or "new emu" when the
        /// box is blank; write errors go to the status line.
        /// </summary>
        void Export(string ext, byte[] data, string filter)
        {
            if (data == null || data.Length == 0) { Status("当前没有可导出的内容", 2); return; }
            using (SaveFileDialog sd = new SaveFileDialog())
            {
                sd.Filter = filter;
                sd.DefaultExt = ext.TrimStart('.');
                string baseName = txtOutName.Text.Trim();
                if (baseName.Length == 0) baseName = "new emu";
                sd.FileName = baseName + ext;
                if (sd.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    File.WriteAllBytes(sd.FileName, data);
                    Status(string.Format("✓ 已保存到 {0}（{1} 字节）", sd.FileName, data.Length), 1);
                }
                catch (Exception ex) { Status("✗ 写文件失败：" + ex.Message, 2); }
            }
        }

        void Status(string msg, int kind)
        {
            Status(msg, kind, null);
        }

        /// <summary>
        /// kind 0 is muted, 1 is success and 2 is a warning. The hint is shown in card 3's header,
        /// and passing no hint clears it.
        /// </summary>
        void Status(string msg, int kind, string hint)
        {
            lblStatus.Text = msg;
            lblStatus.ForeColor = kind == 2 ? Theme.Warn : (kind == 1 ? Theme.Ok : Theme.Muted);
            string h = hint ?? ""; // null 与 "" 都清除卡片 3 的提示
            if (card3.Hint != h)
            {
                card3.Hint = h;
                card3.HintColor = Theme.Warn;
                // 只重绘卡片 3 顶部的提示区域
                card3.Invalidate(new Rectangle(0, 0, card3.Width, Dpi.S(40)));
            }
        }

        /* ================================================================
           记忆上次窗口状态
           ================================================================*/
        void RestorePrefs()
        {
            // Applies the saved view mode (only 0 to 2 are accepted), the collapse state and the
            // window geometry, then lays out and refreshes with them.
            Prefs.State ps = Prefs.Load();
            previewMode = (ps.Mode >= 0 && ps.Mode <= 2) ? ps.Mode : 0;
            pvCollapsed = ps.Collapsed;
            btnToggle.Text = pvCollapsed ? "显示预览" : "隐藏预览";
            SetViewSelected(previewMode == 0 ? btnResult : (previewMode == 1 ? btnDiff : btnSrc));
            if (ps.HasBounds)
            {
                float cur = Dpi.Scale;
                float sv = ps.Scale;
                float ratio = (sv > 0.3f) ? (cur / sv) : 1f;     // 跨机 DPI 换算
                // The saved size is scaled by the DPI ratio, for example 1550 wide saved at 1.25
                // and restored at 1.0 gives 1240. Saved scales of 0.3 or less count as unknown,
                // and the position is not scaled.
                int w = (int)Math.Round(ps.W * ratio), h = (int)Math.Round(ps.H * ratio);
                if (w < MinimumSize.Width) w = MinimumSize.Width;
                if (h < MinimumSize.Height) h = MinimumSize.Height;
                Rectangle rc = new Rectangle(new Point(ps.X, ps.Y), new Size(w, h));
                // A window that would not be visible enough on any screen is centred in the
                // primary working area instead.
                if (!OnAnyScreen(rc))
                {
                    Rectangle wa = Screen.PrimaryScreen.WorkingArea;
                    rc.X = wa.Left + Math.Max(0, (wa.Width - w) / 2);
                    rc.Y = wa.Top + Math.Max(0, (wa.Height - h) / 2);
                }
                StartPosition = FormStartPosition.Manual;
                Bounds = rc;                 // 在 LayoutAll 之前定窗口
                if (ps.Max) WindowState = FormWindowState.Maximized;
            }
            else StartPosition = FormStartPosition.CenterScreen;
            LayoutAll();
            RefreshAll();                    // 用恢复后的预览模式重跑自动预览
        }

        /// <summary>
        /// A rectangle counts as visible when at least 160×80 pixels of it lie inside some screen's
        /// working area.
        /// </summary>
        static bool OnAnyScreen(Rectangle r)
        {
            foreach (Screen s in Screen.AllScreens)
            {
                Rectangle overlap = Rectangle.Intersect(s.WorkingArea, r);
                if (overlap.Width >= 160 && overlap.Height >= 80) return true;
            }
            return false;
        }

        void SavePrefs()
        {
            try
            {
                // Any state other than Normal uses RestoreBounds; the maximised flag is stored
                // separately.
                Rectangle rc = (WindowState == FormWindowState.Normal)
                    ? Bounds
                    : RestoreBounds;        // 最大化/最小化时 Bounds 不是常规几何
                if (rc.Width < 200 || rc.Height < 200) return;       // 异常状态别覆盖有效记录
                Prefs.Save(new Prefs.State
                {
                    X = rc.X, Y = rc.Y, W = rc.Width, H = rc.Height,
                    Max = WindowState == FormWindowState.Maximized,
                    Collapsed = pvCollapsed, Mode = previewMode, Scale = Dpi.Scale });
            }
            catch { /* prefs 失败静默 */ }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (!noPrefs) SavePrefs();
            base.OnFormClosing(e);
        }

        /* ================================================================
           自动化钩子：--sample --select --pend --do --diff --hidepv --export
           ================================================================*/
        public void ApplyArgs(string[] args)
        {
            // Runs the options in a fixed order: load a sample, select an entry by zero-based
            // index, fill a fixed pending form, run a script, switch to the diff view, collapse
            // the preview, then export.
            string a = Arg(args, "--sample");
            if (a != null) LoadXml(a);
            string sel = Arg(args, "--select");
            if (sel != null) { int idx; if (int.TryParse(sel, out idx)) OpenEntry(idx); }
            if (Has(args, "--pend"))
            {
                suppress = true;
                txtCheck.Text = "AABBCCDD"; txtName.Text = "测试模拟器"; txtVer.Text = "1.0";
                grid.Clear();
                grid.AddRow("[+A62440]", "200000", "PS");            // 常规指针
                grid.AddRow("[[MesenCore.dll+46EAA20]+370]", "1000", "PS"); // 双层指针
                suppress = false;
                RefreshAll();
            }
            string script = Arg(args, "--do");
            if (script != null) RunScript(script);
            if (Has(args, "--diff")) { previewMode = 1; SetViewSelected(btnDiff); RefreshAll(); }
            if (Has(args, "--hidepv")) { pvCollapsed = true; btnToggle.Text = "显示预览"; LayoutAll(); }
            string exp = Arg(args, "--export");
            if (exp != null)
            {
                // Export writes into the given directory under the output name, skipping any
                // buffer that is empty.
                string bn = txtOutName.Text.Trim(); if (bn.Length == 0) bn = "new emu";
                if (outXml.Length > 0) File.WriteAllBytes(Path.Combine(exp, bn + ".xml"), outXml);
                if (outEmu.Length > 0) File.WriteAllBytes(Path.Combine(exp, bn + ".EMU"), outEmu);
            }
        }

        public string DumpState()
        {
            Rectangle wa = Screen.PrimaryScreen.WorkingArea;
            Rectangle sc = Screen.PrimaryScreen.Bounds;
            // A key=value snapshot of window, content, list and preview state used by automated
            // checks.
            string s = string.Format("entries={0} mode={1} rt={2} xml={3} emu={4} add={5} del={6}\r\n" +
                 "scale={7:0.##} client={8}x{9} screen={10}x{11} work={12}x{13}\r\n" +
                 "bounds={14} state={15} pv={16} view={17} src={18}",
                entries.Count, lastMode, roundTripOk ? 1 : 0, outXml.Length, outEmu.Length, diffAdd, diffDel,
                Dpi.Scale, ClientSize.Width, ClientSize.Height, sc.Width, sc.Height, wa.Width, wa.Height,
                Bounds, WindowState, pvCollapsed ? 1 : 0, previewMode, srcName.Length > 0 ? srcName : "-");
            s += "\r\ndelCx=" + CellCx(list, list.DeleteHotspot(0)) + " newCx=" + CellCx(card2, btnNew.Bounds);
            s += " listW=" + list.Width + " listH=" + list.Height + " scroll=" + list.ScrollTop + " scrollMax=" + list.ScrollMax + " thumb=" + list.BarState();
            s += " hintLen=" + card3.Hint.Length + " hint=" + (card3.Hint.Length > 0 ? card3.Hint : "-");
            s += " addBtn=" + (btnCommit.Visible ? "1" : "0") + (btnCommit.Enabled ? "1" : "0") + ":" + btnCommit.Text;
            s += " editIdx=" + editingIndex + " kept=" + (keptEdits ? 1 : 0);
            s += " saveBtn=" + btnSave.Text;
            s += " dirty=" + (dirtyNow ? 1 : 0);
            s += " formChk=" + ((txtCheck.Text.Trim().Length > 0) ? txtCheck.Text.Trim() : "-");
            s += " formRows=" + grid.Count;
            s += " gridCreated=" + grid.CreatedTotal;
            s += "\r\npvLen=" + preview.TextLength + " pvCaret=" + preview.CaretLine + " pvSel=" + preview.SelLen
              + " pvTop=" + preview.VisibleTopLine + " pvHead=" + (preview.Contains("SRCEDIT_MARK") ? "MARK" : "-");
            s += "\r\nstatus=" + lblStatus.Text;
            return s;
        }

        /// <summary>
        /// Converts the horizontal centre of a rectangle in the host's coordinates into this form's
        /// client X.
        /// </summary>
        int CellCx(Control host, Rectangle r)
        {
            Point p = host.PointToScreen(new Point(r.Left + r.Width / 2, 0));
            return this.PointToClient(p).X;
        }

        static bool Has(string[] args, string key)
        {
            foreach (string a in args) if (a == key) return true;
            return false;
        }

        static string Arg(string[] args, string key)
        {
            // A key counts only when a value follows it; a key in the last position is ignored.
            for (int i = 0; i < args.Length - 1; i++) if (args[i] == key) return args[i + 1];
            return null;
        }

        void RunScript(string s)
        {
            // Semicolon-separated commands, run in order; unknown commands are ignored and one
            // RefreshAll runs at the end.
            foreach (string seg in s.Split(';'))
            {
                string c = seg.Trim();
                if (c.Length == 0) continue;
                // Entry indexes are zero-based, as with --select.
                if (c.StartsWith("sel:")) { int i; if (int.TryParse(c.Substring(4), out i)) OpenEntry(i); }
                else if (c.StartsWith("del:")) { int i; if (int.TryParse(c.Substring(4), out i)) DeleteEntry(i); }
                else if (c.StartsWith("move:"))
                {
                    // The "move:a>b" form passes a and b straight to MoveEntry as source index and
                    // insertion slot.
                    string[] p = c.Substring(5).Split('>');
                    int a, b;
                    if (p.Length == 2 && int.TryParse(p[0], out a) && int.TryParse(p[1], out b)) MoveEntry(a, b);
                }
                else if (c == "undo") DoUndo();
                else if (c == "restore") DoRestore();
                else if (c == "new") NewEntry();
                else if (c == "commit") CommitOrSave();
                else if (c == "discard") DiscardPending();
                else if (c == "save") SaveToSource();
                else if (c.StartsWith("addrow")) { grid.AddRow("", "", grid.ActiveGroup); RefreshAll(); }
                else if (c.StartsWith("addr:"))
                {   // addr:<第N行>:<基地址>，直接写进表格行
                    string[] p = c.Substring(5).Split(':');
                    int r;
                    // Row numbers are zero-based and checked against the grid's row count.
                    if (p.Length == 2 && int.TryParse(p[0], out r) && r >= 0 && r < grid.Rows.Count) grid.Rows[r].Addr.Text = p[1];
                }
                else if (c.StartsWith("size:"))
                {   // size:<第N行>:<SIZE>
                    string[] p = c.Substring(5).Split(':');
                    int r;
                    if (p.Length == 2 && int.TryParse(p[0], out r) && r >= 0 && r < grid.Rows.Count) grid.Rows[r].Size.Text = p[1];
                }
                else if (c.StartsWith("bar:"))
                {   // bar:<Y>，模拟拖动列表滚动条
                    int y; if (int.TryParse(c.Substring(4), out y)) list.SimBarDrag(y);
                }
                else if (c.StartsWith("barclick:"))
                {   // barclick:<Y>，模拟点击滚动条槽
                    int y; if (int.TryParse(c.Substring(9), out y)) list.SimBarClick(y);
                }
                else if (c.StartsWith("chk:")) { suppress = true; txtCheck.Text = c.Substring(4); suppress = false; }
                else if (c.StartsWith("name:")) { suppress = true; txtName.Text = c.Substring(5); suppress = false; }
                else if (c.StartsWith("ver:")) { suppress = true; txtVer.Text = c.Substring(4); suppress = false; }
                else if (c == "pvfold") { pvCollapsed = true; btnToggle.Text = "显示预览"; LayoutAll(); }
                else if (c == "pvshow") { pvCollapsed = false; btnToggle.Text = "隐藏预览"; LayoutAll(); }
                else if (c.StartsWith("view:"))
                {   // 0=结果 XML 1=变动行 2=载入原文
                    int m; if (int.TryParse(c.Substring(5), out m) && m >= 0 && m <= 2)
                    { previewMode = m; SetViewSelected(m == 0 ? btnResult : (m == 1 ? btnDiff : btnSrc)); }
                }
                else if (c.StartsWith("srcdraft:"))
                {   // 模拟源码编辑框草稿：走与对话框 TextChanged 同一条实时预览路径
                    // The draft commands leave suppress raised, so the RefreshAll at the end
                    // returns at once and does not replace the draft preview.
                    string draft = c.Substring(9);
                    PreviewSourceDraft(draft);
                    suppress = true;
                }
                else if (c == "srcdraftmark")   // 草稿里在 <EMUS> 前插可定位标记
                {
                    // String.Replace marks every occurrence of the opening tag; the closing tag
                    // does not match because of its slash.
                    string draft = (src ?? EcXml.EmptyTemplate).Replace("<EMUS>", "<!-- SRCEDIT_MARK -->\r\n\t<EMUS>");
                    PreviewSourceDraft(draft);
                    suppress = true;
                }
                else if (c == "srcdraftend")   // 草稿里在 </EMUS> 前插可定位标记
                {
                    string draft = (src ?? EcXml.EmptyTemplate).Replace("</EMUS>", "<!-- SRCEDIT_MARK -->\r\n</EMUS>");
                    PreviewSourceDraft(draft);
                    suppress = true;
                }
                else if (c == "srcxclose") // 关闭对话框时保留草稿：写草稿回 src 并转正
                {
                    // Mirrors the dialog's close-without-button path: preview the draft, push
                    // undo, commit it, then move the focus to its first change.
                    string draft = (src ?? EcXml.EmptyTemplate).Replace("</EMUS>", "<!-- SRCEDIT_MARK -->\r\n</EMUS>");
                    string beforeX = src ?? EcXml.EmptyTemplate;
                    PreviewSourceDraft(draft);
                    PushUndo();
                    SetSrc(draft);
                    RelocateSourceDiff(beforeX);
                    suppress = true;
                }
            }
            RefreshAll();
        }

        /// <summary>
        /// Each tag becomes a chip, in this order, and its text is what ApplyChip receives.
        /// </summary>
        static readonly string[] Tags = { "FC", "SFC", "GB", "GBA", "NDS", "3DS", "N64", "GC", "WII", "WS", "PS", "PS2", "PSP", "MD", "SS", "DC", "SMS", "PCE", "NPG", "NG", "3DO", "CPS1", "CPS2", "CPS3", "NEOGEO" };
    }
}
