/*
 * A dialog that edits a teacher's copy of a question item. The constructor clones the incoming
 * item and builds one labelled row per field, showing only the rows that suit the item's kind,
 * sections, comparison points or timeline skill, and it applies the theme last. On save, Read
 * builds a fresh clone from that snapshot and runs it through PersonalRules editing, choice
 * reordering for multiple choice, and validation. Result and OK are set only if nothing threw;
 * otherwise the exception message is shown and the dialog stays open.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace CalnoTro
{
    public sealed class PersonalEditor : Form
    {
        /// <summary>
        /// Snapshot taken at construction. Read clones it again on every save attempt, so a failed
        /// attempt leaves nothing half-applied.
        /// </summary>
        private readonly Item original;
        /// <summary>
        /// Every box is created even when its row is hidden, so Read can use any of them without
        /// null checks.
        /// </summary>
        private readonly TextBox prompt, answers, options, partA, partB, names, labels, slots;
        private readonly NumericUpDown unit, lesson, depth, correct;
        public Item Result;
        public PersonalEditor(Item item)
        {
            original = Store.Clone(item);
            Text = "تحرير سؤال المعلم — ثلاث درجات للمقالي"; Width = 920; Height = 760; StartPosition = FormStartPosition.CenterParent;
            RightToLeft = RightToLeft.Yes; RightToLeftLayout = true; Font = new Font("Tahoma", 10); UiTheme.Configure(this);
            var panel = new TableLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, ColumnCount = 2, Padding = new Padding(12) };
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 190)); panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            Controls.Add(panel);
            // Each call appends a grid row with the caption in column 0 and the control in column
            // 1. It also gives the control the caption as its accessible name, which UiTheme.Apply
            // then keeps instead of falling back to the control's text.
            Action<string, Control> row = (label, c) =>
            {
                int r = panel.RowCount++; panel.Controls.Add(new Label { Text = label, AutoSize = true, MaximumSize = new Size(220, 0), Margin = new Padding(5) }, 0, r);
                c.Dock = DockStyle.Top; c.AccessibleName = label; panel.Controls.Add(c, 1, r);
            };
            row("المصدر", new Label { Text = "إعداد أو تعديل المعلم — ليس اقتباسًا حرفيًا موثقًا من الكتاب. راجع المحتوى قبل الاستخدام.", AutoSize = true, MaximumSize = new Size(600, 0) });
            unit = Number(item.Review.unit, 1, 6); lesson = Number(item.Review.lesson, 1, 2); depth = Number(item.Review.dok, 1, 3);
            // Raw.Correct is zero-based and shown one-based: a stored 2 appears as 3, and Read
            // subtracts 1 again.
            correct = Number(item.Raw.Correct + 1, 1, 4);
            row("الوحدة", unit); row("الدرس", lesson); row("عمق المعرفة", depth);
            prompt = Box(item.Raw.Text, 100); answers = Box(item.Raw.Answer, 110); options = Box(string.Join("\r\n", item.Raw.Options ?? new string[0]), 100);
            row("نص السؤال", prompt); row(item.Raw.Kind == "mcq" ? "البدائل: أربعة أسطر" : "نقاط الإجابة: نقطة في كل سطر؛ الدرجات محفوظة", item.Raw.Kind == "mcq" ? options : answers);
            if (item.Raw.Kind == "mcq") row("رقم البديل الصحيح قبل الترتيب", correct);
            var a = item.Raw.Assessment;
            partA = Box(a != null && a.Sections.Length == 2 ? a.Sections[0].Text : "", 65);
            partB = Box(a != null && a.Sections.Length == 2 ? a.Sections[1].Text : "", 65);
            if (a != null && a.Sections.Length == 2) { row("الجزء أ — درجتان", partA); row("الجزء ب — درجة", partB); }
            names = Box(string.Join("\r\n", item.Raw.ComparisonNames ?? new string[0]), 55);
            labels = Box(string.Join("\r\n", item.Raw.ComparisonLabels ?? new string[0]), 55);
            if (item.Raw.ComparisonPoints > 0) { row("طرفا المقارنة: سطر لكل طرف", names); row("وجوه المقارنة: سطر لكل وجه", labels); }
            slots = Box(string.Join("\r\n", item.Raw.TimelineDates ?? new string[0]), 65);
            if (item.Raw.Skill == "timeline") row("الأزمنة: ثلاثة أسطر", slots);
            if (a != null) row("التصحيح", new Label { Text = string.Join("، ", a.Scoring.Select(x => (x.AnswerPointIndex + 1) + ": " + x.Marks)) + " — المجموع 3", AutoSize = true });
            var save = new Button { Text = "حفظ السؤال", AutoSize = true, Height = 40 };
            save.Click += (s, e) =>
            {
                try { Result = Read(); DialogResult = DialogResult.OK; }
                catch (Exception x) { MessageBox.Show(this, x.Message, "تحقق من السؤال"); }
            };
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 58, Padding = new Padding(10), FlowDirection = FlowDirection.RightToLeft, BackColor = UiTheme.Ivory };
            buttons.Controls.Add(save);
            buttons.Controls.Add(new Button { Text = "إلغاء", DialogResult = DialogResult.Cancel, AutoSize = true });
            Controls.Add(buttons);
            // Brings the fill-docked grid to the front so that docking lays it out after the
            // bottom button bar, leaving it only the space above the buttons.
            panel.BringToFront();
            // Index 1 is the cancel button because it was added after the save button.
            AcceptButton = save; CancelButton = (Button)buttons.Controls[1];
            UiTheme.Apply(this);
        }
        /// <summary>
        /// The start value is clamped because NumericUpDown rejects a Value outside Minimum and
        /// Maximum; a stored unit of 0 shows as 1.
        /// </summary>
        private static NumericUpDown Number(int v, int min, int max) { return new NumericUpDown { Minimum = min, Maximum = max, Value = Math.Max(min, Math.Min(max, v)), Width = 100 }; }
        /// <summary>
        /// Bare newlines become CRLF so the multiline box shows each stored line on its own row.
        /// </summary>
        private static TextBox Box(string text, int height) { return new TextBox { Text = (text ?? "").Replace("\r", "").Replace("\n", "\r\n"), Multiline = true, ScrollBars = ScrollBars.Vertical, Width = 600, Height = height }; }
        /// <summary>
        /// Blank lines are kept as empty strings, so the array length matches the box's line count.
        /// </summary>
        private static string[] Lines(TextBox b) { return b.Text.Replace("\r", "").Split('\n').Select(x => x.Trim()).ToArray(); }
        private Item Read()
        {
            var item = Store.Clone(original);
            item.Raw.Unit = item.Review.unit = (int)unit.Value; item.Raw.Depth = item.Review.dok = (int)depth.Value; item.Review.lesson = (int)lesson.Value;
            item.Review.unit_title = "الوحدة " + item.Review.unit;
            var a = item.Raw.Assessment; var p = prompt.Text.Trim();
            // HasSections is asked before the section texts change, so it judges the stored
            // prompt. If it returns true, the old part texts are replaced in place inside the
            // prompt; otherwise both parts are appended as lettered lines.
            if (a != null && a.Sections.Length == 2) { var oldA = a.Sections[0].Text; var oldB = a.Sections[1].Text; var canonical = AssessmentRules.HasSections(item.Raw); a.Sections[0].Text = partA.Text.Trim(); a.Sections[1].Text = partB.Text.Trim(); if (canonical) p = p.Replace(oldA, a.Sections[0].Text).Replace(oldB, a.Sections[1].Text); else p = p + "\nأ) " + a.Sections[0].Text + "\nب) " + a.Sections[1].Text; }
            if (item.Raw.ComparisonPoints > 0) { item.Raw.ComparisonNames = Lines(names); item.Raw.ComparisonLabels = Lines(labels); }
            if (item.Raw.Skill == "timeline") { item.Raw.TimelineDates = Lines(slots); a.SkillAsset.Slots = item.Raw.TimelineDates; }
            item = PersonalRules.Edit(item, p, answers.Text, Lines(options), (int)correct.Value - 1);
            if (item.Raw.Kind == "mcq") { ChoiceOrder.Apply(item.Raw); PersonalRules.Sync(item); }
            PersonalRules.Validate(item, item.Review.grade);
            return item;
        }
    }
}
