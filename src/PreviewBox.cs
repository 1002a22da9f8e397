using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace EcBaseTool {
// ============================================================
//  预览控件：RichTextBox 加左侧行号栏
// ============================================================
class PreviewBox : Panel {
    RichTextBox rtb;
    const int WM_SETREDRAW = 0x0B;
    public const int KeepView = -2;
    [DllImport("user32.dll")] static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wp, IntPtr lp);
    int Gutter { get { return Dpi.S(46); } }

    public PreviewBox() {
        BackColor = Color.White;
        rtb = new RichTextBox {
            BorderStyle = BorderStyle.None,
            ReadOnly = true, WordWrap = false,
            ScrollBars = RichTextBoxScrollBars.Vertical,
            Font = Theme.Mono, BackColor = Color.White, ForeColor = Theme.TextColor,
            DetectUrls = false, HideSelection = false, ShortcutsEnabled = true
        };
        Controls.Add(rtb);
        // The text box does not repaint this panel, so every scroll, edit, wheel or resize
        // invalidates it to keep the line numbers aligned.
        rtb.VScroll += (s,e) => Invalidate();
        rtb.TextChanged += (s,e) => Invalidate();
        rtb.MouseWheel += (s,e) => Invalidate();
        rtb.Resize += (s,e) => Invalidate();
    }
    protected override void OnResize(EventArgs e) {
        base.OnResize(e);
        int b = Dpi.S(2);
        rtb.SetBounds(Gutter, b, Width - Gutter - Dpi.S(2), Height - b - Dpi.S(2));
    }

    public void SetText(string text, int mode, int focusLine = -1) {
        string s = text ?? "";
        bool changed = !string.Equals(rtb.Text.Replace("\r\n", "\n"), s.Replace("\r\n", "\n"), StringComparison.Ordinal);
        // With unchanged text and KeepView there is nothing to redo, because the highlighting from
        // the last call still stands.
        if (!changed && focusLine == KeepView) return;

        int keepFirst = 0;
        // The top visible line is read before the text is replaced so that the same line can be
        // scrolled back into view afterwards.
        if (focusLine == KeepView && rtb.TextLength > 0) {
            int idx = rtb.GetCharIndexFromPosition(new Point(1, 1));
            if (idx >= 0) keepFirst = rtb.GetLineFromCharIndex(idx);
        }

        bool locked = false;
        // Redraw is frozen only when the text changes and the handle exists, and the finally block
        // re-enables it only in that case, so the two calls always pair.
        if (changed && rtb.IsHandleCreated) {
            SendMessage(rtb.Handle, WM_SETREDRAW, IntPtr.Zero, IntPtr.Zero);
            locked = true;
        }
        rtb.SuspendLayout();
        try {
            if (changed) rtb.Text = s;
            if (mode == 1) {
                int i = 0;
                while (i <= rtb.TextLength) {
                    int nl = rtb.Text.IndexOf('\n', i);
                    int len = (nl < 0 ? rtb.TextLength : nl) - i;
                    Color? fg = null, bg = null;
                    if (len >= 2 && rtb.Text[i] == '+' && rtb.Text[i + 1] == ' ') {
                        fg = Color.FromArgb(21, 132, 74); bg = Color.FromArgb(233, 248, 238);
                    } else if (len >= 2 && rtb.Text[i] == '-' && rtb.Text[i + 1] == ' ') {
                        fg = Color.FromArgb(190, 58, 58); bg = Color.FromArgb(253, 237, 237);
                    }
                    if (fg != null) {
                        // Colouring works through the selection, so the caller's selection is
                        // saved and restored around it.
                        int keepS = rtb.SelectionStart, keepL = rtb.SelectionLength;
                        rtb.Select(i, len > 0 ? len : 1);
                        rtb.SelectionColor = fg.Value; rtb.SelectionBackColor = bg.Value;
                        rtb.Select(keepS, keepL);
                    }
                    if (nl < 0) break;
                    i = nl + 1;
                }
            }
            if (focusLine == KeepView) {
                int lines = rtb.Lines.Length;
                if (keepFirst >= lines) keepFirst = lines - 1;
                int ci = rtb.GetFirstCharIndexFromLine(Math.Max(0, keepFirst));
                if (ci >= 0) { rtb.SelectionStart = ci; rtb.SelectionLength = 0; rtb.ScrollToCaret(); }
            } else {
                if (focusLine < 0 && mode == 1) {
                    int j = 0, li = 0;
                    while (j < rtb.TextLength) {
                        int nl = rtb.Text.IndexOf('\n', j);
                        int len = (nl < 0 ? rtb.TextLength : nl) - j;
                        // With no explicit line, focus goes to the first line starting with '+' or
                        // '-', even without the space that colouring requires.
                        if (len >= 1 && (rtb.Text[j] == '+' || rtb.Text[j] == '-')) { focusLine = li; break; }
                        li++;
                        if (nl < 0) break;
                        j = nl + 1;
                    }
                }
                if (focusLine < 0) focusLine = 0;
                int lines = rtb.Lines.Length;
                // Empty text has no lines, so this clamp can give -1; Math.Max keeps the line
                // index from going negative.
                if (focusLine >= lines) focusLine = lines - 1;
                int ci = rtb.GetFirstCharIndexFromLine(Math.Max(0, focusLine));
                if (ci >= 0) { rtb.SelectionStart = ci; rtb.SelectionLength = 0; rtb.ScrollToCaret(); }
            }
            rtb.Select(rtb.SelectionStart, 0);
        } finally {
            rtb.ResumeLayout();
            if (locked) {
                SendMessage(rtb.Handle, WM_SETREDRAW, new IntPtr(1), IntPtr.Zero);
                rtb.Invalidate();
                rtb.Update();
            }
        }
        // The gutter belongs to this panel, so it repaints after every text or scroll change.
        Invalidate();
    }

    public int CaretLine { get { return rtb.GetLineFromCharIndex(rtb.SelectionStart); } }
    public int SelLen { get { return rtb.SelectionLength; } }
    public int VisibleTopLine { get { return rtb.GetLineFromCharIndex(rtb.GetCharIndexFromPosition(new Point(1, 1))); } }
    public int TextLength { get { return rtb.TextLength; } }
    public bool Contains(string s) { return s != null && rtb.Text.IndexOf(s, StringComparison.Ordinal) >= 0; }

    protected override void OnPaint(PaintEventArgs e) {
        Graphics g = e.Graphics;
        using (SolidBrush bg = new SolidBrush(Color.White))
            g.FillRectangle(bg, ClientRectangle);
        g.SmoothingMode = SmoothingMode.AntiAlias;

        int firstChar = rtb.GetCharIndexFromPosition(new Point(1, 1));
        int firstLine = rtb.GetLineFromCharIndex(firstChar);
        int firstY = rtb.GetPositionFromCharIndex(rtb.GetFirstCharIndexFromLine(firstLine)).Y;
        // The loop ends when GetFirstCharIndexFromLine returns -1 past the last line, or when a
        // line starts below the panel.
        for (int i = firstLine; i <= rtb.Lines.Length; i++) {
            int charIdx = rtb.GetFirstCharIndexFromLine(i);
            if (charIdx < 0) break;
            // Positions are relative to the text box, so rtb.Top shifts them into panel
            // coordinates.
            int y = rtb.GetPositionFromCharIndex(charIdx).Y + rtb.Top;
            if (y > Height) break;
            Rectangle r = new Rectangle(Dpi.S(2), y, Gutter - Dpi.S(8), rtb.Font.Height + Dpi.S(2));
            TextRenderer.DrawText(g, (i + 1).ToString(), Theme.MonoSmall, r, Color.FromArgb(170, 178, 192), TextFormatFlags.Right);
        }
    }
}

} // namespace EcBaseTool
