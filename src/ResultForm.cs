/*
 * Shows the read text in an editable box near the area it came from, and copies it to the
 * clipboard as soon as the window appears. The text is built from the original lines with
 * Logic.Join, in one-line or multi-line form. Toggling the checkbox rebuilds it from those same
 * lines, copies it again, and saves the choice through Program.SaveOneLine. The Copy button and
 * Esc/Close act on whatever the user has edited.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace BravoRia
{
    // 読み取った文字を出す。コピー済みにして出し、なおせるようにしておく
    internal class ResultForm : Form
    {
        private static readonly Color Amber = Color.FromArgb(245, 158, 11);
        private static readonly Color Paper = Color.FromArgb(255, 251, 240);
        private static readonly Color Ink = Color.FromArgb(18, 18, 18);
        private readonly TextBox box;
        private readonly CheckBox one;
        private readonly Label msg;
        /// <summary>
        /// The original lines are kept so the one-line toggle can rejoin them; the box holds only
        /// the current, possibly edited, text.
        /// </summary>
        private readonly List<string> lines;

        public ResultForm(List<string> lines, Rectangle near, bool oneLine)
        {
            this.lines = lines;
            Text = "ネコ文字とり";
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            StartPosition = FormStartPosition.Manual;
            TopMost = true;
            ShowInTaskbar = false;
            KeyPreview = true;
            BackColor = Paper;
            Font = new Font("Yu Gothic UI", 10);
            // 画面ごとのサイズ書き換えを出す前に済ませる（宣言と実寸を一致させる）
            AutoScaleDimensions = new SizeF(96, 96);
            // With Dpi mode and a 96-DPI base, the fixed sizes and positions below are scaled by
            // the current DPI; at 144 DPI they grow 1.5 times.
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(380, 220);

            box = new TextBox
            {
                Multiline = true, ScrollBars = ScrollBars.Vertical,
                Font = new Font("Yu Gothic UI", 11)
            };
            box.SetBounds(8, 8, 364, 150);
            one = new CheckBox
            {
                Text = "1行にする", Checked = oneLine
            };
            one.SetBounds(8, 164, 100, 24);
            one.CheckedChanged += (s, e) =>
            {
                // Rebuilding from lines discards any edits the user made in the box.
                box.Text = Logic.Join(this.lines, one.Checked);
                Copy("コピーし直しました");
                Program.SaveOneLine(one.Checked);
            };
            var copy = new Button
            {
                Text = "📋 コピー", FlatStyle = FlatStyle.Flat, BackColor = Ink,
                ForeColor = Color.White
            };
            copy.SetBounds(196, 162, 90, 28);
            copy.Click += (s, e) => Copy("コピーしました");
            var close = new Button
            {
                Text = "閉じる", FlatStyle = FlatStyle.Flat
            };
            close.SetBounds(292, 162, 80, 28);
            close.Click += (s, e) => Close();
            var support = new LinkLabel
            {
                Text = "♥ 応援", AutoSize = true, Location = new Point(120, 168),
                LinkColor = Color.FromArgb(163, 95, 0)
            };
            support.LinkClicked += (s, e) =>
            {
                try { System.Diagnostics.Process.Start("https://tools.example/screen-ocr/#support"); }
                catch { }
            };
            msg = new Label { ForeColor = Color.FromArgb(163, 95, 0) };
            msg.SetBounds(8, 194, 364, 22);

            Controls.AddRange(new Control[] { box, one, copy, close, support, msg });
            box.Text = Logic.Join(lines, oneLine);
            KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) Close(); };

            // 読み取った所のそばに出す（下に置けなければ上）
            Rectangle wa = Screen.FromRectangle(near).WorkingArea;
            // X starts at the selection's left edge and is clamped to the work area. Y goes 8 px
            // below the selection if the window fits there, otherwise 8 px above it and no higher
            // than the top. For example, with a work-area bottom of 1040, a selection bottom of
            // 900 and a 250 px window, 900+250+8 is not below 1040, so the window goes above.
            Location = new Point(
                Math.Max(wa.Left, Math.Min(wa.Right - Width, near.Left)),
                near.Bottom + Height + 8 < wa.Bottom
                    ? near.Bottom + 8
                    : Math.Max(wa.Top, near.Top - Height - 8));

            Shown += (s, e) =>
            {
                // The first copy happens on Shown, once the window exists; with no text, only the
                // not-found message is shown.
                Copy(box.Text.Length > 0
                    ? "読み取ってコピーしました（直してからコピーし直せます）"
                    : "文字が見つかりませんでした");
                // The caret goes to the end so typing adds to the text instead of replacing a
                // selection.
                box.SelectionStart = box.TextLength;
                Activate();
            };
        }

        // クリップボードが他のアプリに押さえられている時は、できなかったと正直に言う
        private void Copy(string m)
        {
            // Empty text is never put on the clipboard, because Clipboard.SetText rejects an empty
            // string.
            if (box.Text.Length == 0) { msg.Text = m; return; }
            try
            {
                // SetText throws when another process holds the clipboard open; the catch shows a
                // retry message instead.
                Clipboard.SetText(box.Text);
                msg.Text = m;
            }
            catch (Exception) { msg.Text = "コピーできませんでした。もう一度押してください"; }
        }
    }
}
