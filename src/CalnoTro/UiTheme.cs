/*
 * Gives the program's forms a shared look through a fixed palette, window setup, a recursive
 * control styler and a status-label helper. PersonalEditor calls Configure before adding its
 * controls and Apply after them, because Apply only reaches controls that are already in the tree.
 * Configure also makes Fit shrink the window to its screen when the form is shown and, where the
 * event exists, after a DPI change.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace CalnoTro
{
    public static class UiTheme
    {
        public static readonly Color Green = Color.FromArgb(35, 86, 70);
        public static readonly Color Ivory = Color.FromArgb(248, 248, 241);
        public static readonly Color Ink = Color.FromArgb(31, 49, 43);
        public static readonly Color Line = Color.FromArgb(209, 221, 211);
        public static readonly Color Pale = Color.FromArgb(231, 240, 232);
        public static readonly Color Apricot = Color.FromArgb(249, 224, 201);
        public static readonly Color Error = Color.FromArgb(126, 48, 31);
        /// <summary>
        /// Lowers the minimum size first because a form's Size cannot go below MinimumSize. With a
        /// 728-pixel-high working area, the height is capped at 704.
        /// </summary>
        private static void Fit(Form f)
        {
            var work = Screen.FromControl(f).WorkingArea;
            f.MinimumSize = new Size(Math.Min(f.MinimumSize.Width, work.Width - 24), Math.Min(f.MinimumSize.Height, work.Height - 24));
            f.Size = new Size(Math.Min(f.Width, work.Width - 24), Math.Min(f.Height, work.Height - 24));
        }
        /// <summary>
        /// BeginInvoke defers the refit until the DPI change has been processed, rather than
        /// resizing inside the event.
        /// </summary>
        private static void WatchDpi(Form f) { f.DpiChanged += (s, e) => f.BeginInvoke((Action)(() => Fit(f))); }
        public static void Configure(Form f)
        {
            Branding.ApplyIcon(f);
            f.Shown += (s, e) => Fit(f);
            // Mono's Windows Forms has no DpiChanged, so the handler is attached only where the event exists.
            if (typeof(Form).GetEvent("DpiChanged") != null) WatchDpi(f);
            f.AutoScaleDimensions = new SizeF(96, 96); f.AutoScaleMode = AutoScaleMode.Dpi;
            f.Font = new Font("Tahoma", 10); f.BackColor = Ivory; f.ForeColor = Ink; f.MinimumSize = new Size(860, 540);
            f.StartPosition = FormStartPosition.CenterScreen;
            // This early clamp uses the primary screen with 32- and 40-pixel margins. Fit later
            // clamps again to whichever screen actually holds the form.
            var bounds = Screen.PrimaryScreen.WorkingArea; f.Size = new Size(Math.Min(f.Width, bounds.Width - 32), Math.Min(f.Height, bounds.Height - 40));
        }
        public static void Apply(Control root)
        {
            // Tab order follows each parent's control collection order and restarts at 0 in every
            // container, because the counter is local to each recursive call.
            int tab = 0;
            foreach (Control c in root.Controls)
            {
                c.TabIndex = tab++;
                // Controls placed through PersonalEditor's row helper already carry a name, so
                // only unnamed controls fall back to their own caption.
                if (string.IsNullOrEmpty(c.AccessibleName)) c.AccessibleName = c.Text;
                c.ForeColor = Ink;
                if (c is Button b)
                {
                    b.FlatStyle = FlatStyle.Flat; b.FlatAppearance.BorderColor = Line; b.FlatAppearance.BorderSize = 1;
                    b.BackColor = Color.White; b.ForeColor = Green; b.Padding = new Padding(10, 5, 10, 5); b.AutoSize = true;
                    b.Cursor = Cursors.Hand; b.FlatAppearance.MouseOverBackColor = Pale; b.FlatAppearance.MouseDownBackColor = Apricot;
                    // Buttons are recognised by caption: a few primary captions, including
                    // PersonalEditor's save button, get the filled green style, and captions
                    // containing either of two warning phrases get apricot.
                    string t = b.Text; if (t.Contains("توليد وفق") || t == "حفظ السؤال" || t == "Word نسخة الطالب") { b.BackColor = Green; b.ForeColor = Color.White; b.FlatAppearance.MouseOverBackColor = Color.FromArgb(47, 106, 86); b.FlatAppearance.MouseDownBackColor = Color.FromArgb(24, 65, 52); } else if (t.Contains("أرشفة") || t.Contains("حذف من")) { b.BackColor = Apricot; b.ForeColor = Ink; }
                }
                if (c is TextBox tx) { tx.BorderStyle = BorderStyle.FixedSingle; tx.BackColor = tx.ReadOnly ? Pale : Color.White; tx.ForeColor = Ink; }
                if (c is DataGridView g)
                {
                    g.BackgroundColor = Color.White; g.BorderStyle = BorderStyle.FixedSingle; g.GridColor = Line; g.EnableHeadersVisualStyles = false;
                    g.ColumnHeadersDefaultCellStyle.BackColor = Green; g.ColumnHeadersDefaultCellStyle.ForeColor = Color.White;
                    g.ColumnHeadersDefaultCellStyle.Font = new Font("Tahoma", 10, FontStyle.Bold);
                    g.ColumnHeadersDefaultCellStyle.WrapMode = DataGridViewTriState.True; g.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
                    g.DefaultCellStyle.Font = new Font("Tahoma", 10); g.DefaultCellStyle.Padding = new Padding(3);
                    g.DefaultCellStyle.SelectionBackColor = Color.FromArgb(207, 227, 213); g.DefaultCellStyle.SelectionForeColor = Ink;
                    g.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(244, 247, 240);
                    g.RowTemplate.Height = 30; g.RowHeadersVisible = false; g.AllowUserToResizeRows = false;
                    g.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.None; g.ScrollBars = ScrollBars.Both;
                }
                if (c is TabPage) c.BackColor = Ivory;
                if (c is ListBox lb) { lb.BackColor = Color.White; lb.ForeColor = Ink; lb.BorderStyle = BorderStyle.FixedSingle; lb.ItemHeight = 28; }
                if (c is TabControl tabControl) { tabControl.Padding = new Point(18, 9); tabControl.Font = new Font("Tahoma", 10); }
                // Recursion runs after the parent is styled, so nested controls such as tab page
                // contents are themed too.
                Apply(c);
            }
        }
        public static void Status(Label label, string text, bool error = false, bool unsaved = false)
        {
            // Example: unsaved without error gives an apricot background with green text, while
            // error gives apricot with the dark red Error colour.
            label.Text = text; label.BackColor = error || unsaved ? Apricot : Pale; label.ForeColor = error ? Error : Green; label.AccessibleName = text;
        }
    }
}
