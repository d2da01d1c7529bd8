/*
 * Exercises the grade form, plan validation, the teacher's personal store, stimulus images, draft
 * and plan files, and template packages. Form tests build a GradeForm, load grade 8, apply a plan
 * and then drive its private members by name through Support.Call and Support.Field, so each step
 * depends on the state the earlier call left. Draft and plan files are written to temporary paths
 * with Store.Save and read back with Store.Read. They are then altered one field at a time, so
 * each refusal message can be matched to a single cause.
 */
using System;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using CalnoTro;
using Xunit;

public class DraftTests {
 readonly Bank bank = new Bank(Store.Root, 8);
 public DraftTests() { Support.Init(); }
 /// <summary>
 /// Loaded sets the private draft field by reflection after ApplyPlan and then calls RefreshChosen
 /// so the chosen list reflects that draft; the caller disposes the form.
 /// </summary>
 static GradeForm Loaded(Draft d) {
  var form = new GradeForm(); Support.Call(form, "LoadGrade", 8); Support.Call(form, "ApplyPlan", d.Plan);
  typeof(GradeForm).GetField("draft", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(form, d); Support.Call(form, "RefreshChosen");
  return form;
 }
 [Fact] public void BlueprintRowsBecomeThePlanTotalsAndShowTheirAvailability() {
  using (var form = new GradeForm()) {
   Support.Call(form, "LoadGrade", 8);
   var grid = Support.Field<DataGridView>(form, "blueprintGrid");
   // Each row gives unit, kind label, depth, count and an availability cell. The sums below follow
   // from these rows: depth 1 totals 2, depth 2 totals 1 + 3 = 4, unit 1 totals 1 + 2 = 3 and unit
   // 2 totals 3.
   grid.Rows.Add(1, "مقالي", 2, 1, 0); grid.Rows.Add(2, "اختيار من متعدد", 2, 3, 0); grid.Rows.Add(1, "مقالي", 1, 2, 0);
   var p = (Plan)Support.Call(form, "ReadPlan");
   // The essay and choice labels typed into the grid are read back as kind codes, here "mcq" for
   // the second row.
   Assert.Equal(new[] { 2, 4, 0 }, p.DepthCounts); Assert.Equal(new[] { 3, 3, 0, 0, 0, 0 }, p.UnitCounts); Assert.Equal("mcq", p.Rows[1].Kind);
   Support.Call(form, "UpdateState");
   // Cell 4 shows the row's direct / comparison / compound availability, and the tooltip spells
   // out each count.
   Assert.Equal("2 / 1 / 0", grid.Rows[0].Cells[4].Value); Assert.Equal("مباشر 2، مقارنة 1، مركب 0", grid.Rows[0].Cells[4].ToolTipText);
   Assert.Contains("المهارات الموثقة المتاحة في الوحدات المختارة: 3", Support.Field<Label>(form, "availability").Text);
  }
  // Raising the first row together with its depth and unit totals keeps the totals consistent, so
  // the refusal comes from the midterm's fixed mix of six choice and six essay questions worth 30
  // marks.
  var mid = Support.Midterm(); mid.Rows[0].Count = 3; mid.DepthCounts[0]++; mid.UnitCounts[0]++;
  Assert.Equal("منتصف الفصل: حدد 6 اختيار و6 مقالية؛ المجموع 30 درجة.", Assert.Throws<InvalidOperationException>(() => Blueprint.Validate(mid, true)).Message);
  // Moving four into the first row and dropping the fifth keeps 20 questions (8 + 8 + 4 by depth,
  // 10 + 10 by unit), yet the end-term mix is still refused.
  var fin = Support.EndTerm(); fin.Rows[0].Count = 4; fin.Rows[4].Count = 0; fin.Rows = fin.Rows.Where(r => r.Count > 0).ToArray();
  fin.DepthCounts = new[] { 8, 8, 4 }; fin.UnitCounts = new[] { 10, 10, 0, 0, 0, 0 };
  Assert.Equal("نهاية الفصل: حدد 10 اختيار و10 مقالية؛ المجموع 50 درجة.", Assert.Throws<InvalidOperationException>(() => Blueprint.Validate(fin, true)).Message);
  // A general plan is refused when one depth total no longer agrees with its rows.
  var uneven = Support.General(); uneven.DepthCounts[0] = 1;
  Assert.Throws<InvalidOperationException>(() => Blueprint.Validate(uneven, false));
 }
 [Fact] public void TheTeachersBankKeepsRecordsAndRefusesStaleOrConcurrentWrites() {
  // The store's revision advances on every write. Save with expected revision 0 gives 1 and the
  // two Archive calls give 2 and 3, so the later Save with 1 is stale.
  var store = new PersonalStore(9); var item = PersonalRules.New(9, 2, 1, 1, true, false); item.Raw.Text = "سؤال من بنكي"; PersonalRules.Sync(item);
  store.Save(item, 0);
  var record = store.Read().Questions.Single(x => x.Item.Id == item.Id); Assert.Equal(1, record.Revision); Assert.Equal("سؤال من بنكي", record.Item.Raw.Text);
  store.Archive(item.Id, true, 1); Assert.True(store.Read().Questions.Single().Archived);
  // Archived items are left out when IncludePersonal loads the teacher's bank, and unarchiving
  // brings the text back.
  var b = new Bank(Store.Root, 9); b.IncludePersonal(); Assert.DoesNotContain(b.Items, x => x.Id == item.Id);
  store.Archive(item.Id, false, 2); b.IncludePersonal(); Assert.Equal("سؤال من بنكي", b.Get(item.Id).Raw.Text);
  Assert.Equal("تغير السؤال؛ أعد فتحه قبل الحفظ.", Assert.Throws<InvalidOperationException>(() => store.Save(item, 1)).Message);
  string file = Path.Combine(Store.UserRoot, "Personal-v1", "grade9.json");
  // Holding the lock file open with FileShare.None makes the concurrent Save fail with an
  // IOException, and the revision stays at 3, so the failed write changed nothing.
  using (new FileStream(file + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None)) Assert.ThrowsAny<IOException>(() => store.Save(item, 3));
  Assert.Equal(3, store.Read().Questions.Single().Revision);
 }
 [Fact] public void StimulusImagesAreReencodedAndCheckedForSizeAndColour() {
  // image writes a solid-colour JPEG of the given size and returns what Stimulus.Load makes of it,
  // a base64 string.
  Func<int, int, Color, string> image = (w, h, c) => { var f = Support.Temp("image.jpg"); using (var bmp = new Bitmap(w, h)) { using (var g = Graphics.FromImage(bmp)) g.Clear(c); bmp.Save(f, System.Drawing.Imaging.ImageFormat.Jpeg); } return Stimulus.Load(f); };
  var colour = image(120, 80, Color.SeaGreen);
  // The first four decoded bytes are the PNG signature, so Load re-encodes the JPEG as PNG.
  Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47 }, Convert.FromBase64String(colour).Take(4));
  Assert.True(Stimulus.Valid(colour, true));
  // The second argument of Valid demands colour: grey passes without it and fails with it, while a
  // 30-pixel-wide image fails on size alone.
  var grey = image(120, 80, Color.Gray); Assert.True(Stimulus.Valid(grey, false)); Assert.False(Stimulus.Valid(grey, true));
  Assert.False(Stimulus.Valid(image(30, 80, Color.SeaGreen), false));
 }
 [Fact] public void ReviewEditsKeepTheDraftValidAndTheClassificationFixed() {
  var d = Support.Generate(bank, Support.General());
  using (var form = Loaded(d)) {
   // A non-skill essay is picked so the three answer lines count as its marking points.
   int index = d.Questions.FindIndex(q => bank.Resolve(q).Review.type == "essay" && !AssessmentRules.IsSkill(bank.Resolve(q)));
   Support.Field<ListBox>(form, "chosen").SelectedIndex = index;
   Support.Field<TextBox>(form, "prompt").Text = "سؤال معدّل للمراجعة";
   Support.Field<TextBox>(form, "answer").Text = "الأولى\r\nالثانية\r\nالثالثة";
   Support.Call(form, "CommitAt", index);
   var edited = Support.Field<Draft>(form, "draft"); var q = edited.Questions[index];
   // The CRLF breaks typed in the box are stored as LF, and the edit marks the question
   // teacher-authored without breaking draft validation.
   Assert.True(q.Edited); Assert.Equal("سؤال معدّل للمراجعة", q.Prompt); Assert.Equal("الأولى\nالثانية\nالثالثة", q.Answer); Assert.True(bank.Resolve(q).TeacherAuthored);
   bank.ValidateDraft(edited, false);
   Support.Field<TextBox>(form, "answer").Text = "نقطة واحدة";
   // Cutting the answer to one point is refused because the edit must keep the original three
   // marking points.
   Assert.StartsWith("احتفظ بعدد نقاط التصحيح: 3", Assert.Throws<InvalidDataException>(() => Support.Call(form, "CommitAt", index)).Message);
   Support.Call(form, "RefreshChosen"); Support.Field<ListBox>(form, "chosen").SelectedIndex = index;
   // The queued handler swaps the unit between 1 and 2 (3 - value) in the structured editor and
   // saves. EditStructuredDraft must refuse the unit change and leave the same draft object in
   // place.
   Dialogs.OnNext(f => { var unit = Dialogs.All(f).OfType<NumericUpDown>().First(n => n.AccessibleName == "الوحدة"); unit.Value = 3 - unit.Value; Dialogs.All(f).OfType<Button>().Single(b => b.Text == "حفظ السؤال").PerformClick(); });
   Assert.StartsWith("يحفظ محرر المسودة الصف والوحدة والعمق", Assert.Throws<InvalidOperationException>(() => Support.Call(form, "EditStructuredDraft")).Message);
   Assert.Same(edited, Support.Field<Draft>(form, "draft"));
  }
 }
 [Fact] public void SavedDraftsOpenAgainAndOlderRevisionsOpenOnlyFromTheirSnapshots() {
  var d = Support.Generate(bank, Support.General()); string file = Support.Temp("draft.elrador9");
  Store.Save(file, d); var opened = Store.Read<Draft>(file); var fresh = new Bank(Store.Root, 8);
  fresh.ValidateDraft(opened, true);
  Assert.Equal(d.Questions.Select(q => bank.Resolve(q).Raw.Text), opened.Questions.Select(q => fresh.Resolve(q).Raw.Text));
  // Appending one space to a saved snapshot breaks its hash, and validation reports the snapshot
  // as changed.
  var changed = Store.Read<Draft>(file); changed.Questions[0].Snapshot.Raw.Text += " ";
  Assert.Equal("تغيرت لقطة السؤال المحفوظة؛ لم يتغير ملفك.", Assert.Throws<InvalidDataException>(() => fresh.ValidateDraft(changed, false)).Message);
  // A draft from another bank revision is accepted once the snapshot hash is recomputed over the
  // rewritten content. Only that question is then marked historical; the untouched one still
  // matches the current bank.
  var older = Store.Read<Draft>(file); var q0 = older.Questions[0]; older.BankRevision = "older";
  q0.Snapshot.Raw.Text = q0.Snapshot.Review.prompt = q0.Prompt = "صيغة سابقة من بنك أقدم:"; q0.SnapshotHash = PersonalRules.ObjectHash(q0.Snapshot);
  fresh.ValidateDraft(older, false);
  Assert.True(fresh.Resolve(q0).HistoricalSnapshot); Assert.False(fresh.Resolve(older.Questions[1]).HistoricalSnapshot);
  // Without a snapshot, a question from an older revision cannot be resolved, and the whole draft
  // is refused.
  older.Questions[1].Snapshot = null;
  Assert.StartsWith("المسودة تخص إصداراً سابقاً", Assert.Throws<InvalidDataException>(() => fresh.ValidateDraft(older, false)).Message);
 }
 [Fact] public void PlanFilesKeepTheirRowsAndOlderOrForeignPlansAreRefused() {
  var p = Support.EndTerm(); string file = Support.Temp("plan.json"); Store.Save(file, p);
  var loaded = Store.Read<Plan>(file); bank.ValidatePlan(loaded, true);
  using (var form = Loaded(new Draft { BankRevision = bank.Revision, Plan = loaded })) {
   var read = (Plan)Support.Call(form, "ReadPlan");
   // Reading the plan back from the form must reproduce the saved rows exactly, compared through
   // their JSON.
   Assert.Equal(Store.Json.Serialize(p.Rows), Store.Json.Serialize(read.Rows)); Assert.Equal("final", read.Mode); Assert.Equal(p.DepthCounts, read.DepthCounts);
   // A plan without rows is treated as an older format and refused by ApplyPlan.
   loaded.Rows = null;
   Assert.StartsWith("الإعدادات القديمة لا تحدد", Assert.Throws<InvalidOperationException>(() => Support.Call(form, "ApplyPlan", loaded)).Message);
  }
  // Changing Sources or Semester is each refused by ValidatePlan with its own message; only
  // first-semester banks are offered.
  var foreign = Store.Read<Plan>(file); foreign.Sources = "shared";
  Assert.Equal("مصدر الأسئلة غير صالح.", Assert.Throws<InvalidDataException>(() => bank.ValidatePlan(foreign, true)).Message);
  var second = Store.Read<Plan>(file); second.Semester = 2;
  Assert.StartsWith("بنوك الأسئلة المتاحة للفصل الأول فقط.", Assert.Throws<InvalidOperationException>(() => bank.ValidatePlan(second, true)).Message);
 }
 [Fact] public void ArrangingGroupsTwoChoicesThenTwoEssaysInKindOrder() {
  foreach (var p in new[] { Support.Midterm(), Support.EndTerm() }) {
   // The generated order is scrambled into all essays followed by all choices before Arrange runs.
   var d = Support.Generate(bank, p); var mcq = d.Questions.Where(q => bank.Resolve(q).Review.type == "mcq").ToArray(); var essays = d.Questions.Except(mcq).ToArray();
   d.Questions = essays.Concat(mcq).ToList(); FinalTemplate.Arrange(bank, d);
   // After Arrange, each block of four holds two choices then two essays, and within each kind the
   // original order is kept. Removing one question makes the count check (12 for midterm, 20 for
   // end term) refuse it.
   Assert.Equal(mcq, d.Questions.Where((q, i) => i % 4 < 2)); Assert.Equal(essays, d.Questions.Where((q, i) => i % 4 >= 2));
   d.Questions.RemoveAt(0);
   Assert.StartsWith("الترتيب يتطلب " + (p.Mode == "midterm" ? 12 : 20) + " سؤالاً", Assert.Throws<InvalidOperationException>(() => FinalTemplate.Arrange(bank, d)).Message);
  }
 }
 /// <summary>
 /// A minimal package with one extra part and, where given, a document relationship or field.
 /// </summary>
 static void Package(string part, string relationship, string field) {
  using (var m = new MemoryStream()) {
   // leaveOpen true keeps the MemoryStream usable after the writing archive closes, so it can be
   // rewound and read back for SafeDocuments.Validate.
   using (var z = new ZipArchive(m, ZipArchiveMode.Create, true)) {
    Action<string, string> add = (n, t) => { using (var s = z.CreateEntry(n).Open()) { var b = Encoding.UTF8.GetBytes(t); s.Write(b, 0, b.Length); } };
    add("[Content_Types].xml", "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"/>");
    add("word/document.xml", "<w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"><w:body><w:p>" + field + "</w:p></w:body></w:document>");
    add("word/_rels/document.xml.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">" + relationship + "</Relationships>");
    if (part != null) add(part, "x");
   }
   m.Position = 0; using (var z = new ZipArchive(m, ZipArchiveMode.Read)) SafeDocuments.Validate(z);
  }
 }
 [Fact] public void WordPackagesWithActiveOrOutsideContentAreRefused() {
  // The first package, with an internal image relationship and a PAGE field, must pass. Each later
  // call changes one thing and expects its own refusal.
  Package("word/media/a.png", "<Relationship Id=\"r\" Type=\"http://x/image\" Target=\"media/a.png\"/>", "<w:fldSimple w:instr=\" PAGE \"/>");
  Assert.Equal("القالب يحتوي محتوى تنفيذيًا أو كائنًا مضمّنًا غير مسموح.", Assert.Throws<InvalidDataException>(() => Package("word/vbaProject.bin", "", "")).Message);
  Assert.Equal("العلاقات الخارجية غير مسموحة في قالب Word.", Assert.Throws<InvalidDataException>(() => Package(null, "<Relationship Id=\"r\" Type=\"http://x/image\" Target=\"http://example.invalid/a.png\" TargetMode=\"External\"/>", "")).Message);
  Assert.Equal("علاقة خارج حزمة Word.", Assert.Throws<InvalidDataException>(() => Package(null, "<Relationship Id=\"r\" Type=\"http://x/image\" Target=\"../../a.png\"/>", "")).Message);
  Assert.Equal("يسمح القالب بحقول أرقام الصفحات فقط.", Assert.Throws<InvalidDataException>(() => Package(null, "", "<w:fldSimple w:instr=\"HYPERLINK x\"/>")).Message);
 }
}
