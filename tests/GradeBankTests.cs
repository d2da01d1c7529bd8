/*
 * Loads the grade banks directly and through GradeForm, then checks that a bank whose files no
 * longer match their pins or their review copy is refused. The tampering tests work on a private
 * copy of the grades folder made by CopyGrades, so the real data under Store.Root is never
 * changed. Form tests drive private members by name via Support, and the filters react as soon as
 * a field's value is set.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using CalnoTro;
using Xunit;

public class GradeBankTests {
 public GradeBankTests() { Support.Init(); }
 /// <summary>
 /// A copy of the program's grades folder, so a test can change files without touching the others.
 /// </summary>
 static string CopyGrades() {
  // TrimStart('/') stops Path.Combine from treating the relative part as rooted, which would
  // discard the temporary root.
  var root = Support.Temp("root"); foreach (var f in Directory.GetFiles(Path.Combine(Store.Root, "grades"), "*", SearchOption.AllDirectories)) { var to = Path.Combine(root, f.Substring(Store.Root.Length).TrimStart('/')); Directory.CreateDirectory(Path.GetDirectoryName(to)); File.Copy(f, to); }
  return root;
 }
 [Fact] public void EachGradeLoadsAndListsItsUnits() {
  using (var form = new GradeForm()) foreach (int g in new[] { 7, 8, 9 }) {
   Support.Call(form, "LoadGrade", g);
   var units = Support.Field<CheckedListBox>(form, "units");
   // Each grade shows two units, both checked, and the grid lists every item of that grade's bank.
   Assert.Equal(2, units.Items.Count); Assert.Equal(2, units.CheckedItems.Count); Assert.StartsWith("الوحدة 1 — ", (string)units.Items[0]);
   Assert.Equal(new Bank(Store.Root, g).Items.Count, Support.Field<DataGridView>(form, "grid").Rows.Count);
  }
 }
 [Fact] public void BrowsingSearchesFiltersAndPreviewsWithTheOutcomeLink() {
  using (var form = new GradeForm()) {
   Support.Call(form, "LoadGrade", 8);
   var grid = Support.Field<DataGridView>(form, "grid");
   Support.Field<ComboBox>(form, "depthFilter").SelectedIndex = 3;
   // Depth filter index 3 leaves only items of depth 3 in the grid.
   Assert.All(grid.Rows.Cast<DataGridViewRow>(), r => Assert.Equal(3, ((Item)r.Tag).Review.dok));
   Support.Field<TextBox>(form, "search").Text = "الغلاف الجوي والغلاف المائي";
   // Together with the depth filter, the search text narrows the grid to the single item
   // G8-U1-E07.
   Assert.Equal("G8-U1-E07", ((Item)grid.Rows.Cast<DataGridViewRow>().Single().Tag).Id);
   grid.Rows[0].Selected = true;
   Assert.Contains("ارتباط جزئي بالنتاج؛ لا يدل على تحقق النتاج كاملًا", Support.Field<TextBox>(form, "preview").Text);
   // A blueprint row with count 0 makes the next refresh fail. The status label reports the
   // failure, and the queued handler closes any dialog that appears.
   Support.Field<DataGridView>(form, "blueprintGrid").Rows.Add(1, "مقالي", 2, 0, 0);
   Dialogs.OnNext(f => f.Close()); Support.Field<TextBox>(form, "search").Text = "G8";
   Assert.StartsWith("لم تتم العملية: حدد الوحدة والعمق", Support.Field<Label>(form, "status").Text);
  }
 }
 [Fact] public void ABankWhoseBytesDifferFromItsPinIsRefused() {
  // One appended space changes the file's hash away from the pinned value.
  var root = CopyGrades(); File.AppendAllText(Path.Combine(root, "grades", "grade8", "bank.json"), " ");
  Assert.Equal("بصمة البنك لا تطابق النسخة المدققة.", Assert.Throws<InvalidDataException>(() => new Bank(root, 8)).Message);
 }
 [Fact] public void AReviewCopyThatDisagreesWithItsRawBankIsRefused() {
  var root = CopyGrades(); string review = Path.Combine(root, "grades", "grade7", "review.json"), catalog = Path.Combine(root, "grades", "catalog.json");
  // The catalog is rewritten with the new hash so the pin check passes, and the refusal comes from
  // the review text no longer matching the raw bank.
  string old = Bank.Hash(review); File.WriteAllText(review, File.ReadAllText(review).Replace("اذكر ثلاثة من عناصر الخريطة.", "اذكر عناصر الخريطة."));
  File.WriteAllText(catalog, File.ReadAllText(catalog).Replace(old, Bank.Hash(review)));
  Assert.Equal("نص السؤال أو الإجابة لا يطابق المراجعة المعتمدة.", Assert.Throws<InvalidDataException>(() => new Bank(root, 7)).Message);
 }
 [Fact] public void GradeEightCarriesItsFamiliesAndOutcomeLinks() {
  var b = new Bank(Store.Root, 8);
  // M01 and M02 share a family, while M03 belongs to another.
  Assert.Equal(b.Families["G8-U1-M01"], b.Families["G8-U1-M02"]); Assert.NotEqual(b.Families["G8-U1-M01"], b.Families["G8-U1-M03"]);
  Assert.All(b.Items, x => Assert.NotNull(x.OutcomeLink));
  Assert.StartsWith("ارتباط جزئي بالنتاج؛ لا يدل على تحقق النتاج كاملًا\n1.3 — ", OutcomeAlignment.Display(b.Get("G8-U1-M03")));
  Assert.StartsWith("ارتباط مباشر بالنتاج", OutcomeAlignment.Display(b.Get("G8-U1-M01")));
  // An item can display as an empty string, and grade 7 items display nothing.
  Assert.Equal("", OutcomeAlignment.Display(b.Get("G8-U1-M07")));
  Assert.Equal("", OutcomeAlignment.Display(new Bank(Store.Root, 7).Items[0]));
 }
 [Fact] public void ChoicesAreShownShortestFirstWithTheKeyKept() {
  var q = new Bank(Store.Root, 8).Get("G8-U1-M03");
  // The options are stored shortest first, and Correct still points at the same answer in both the
  // raw and review copies.
  Assert.Equal(new[] { "القشرة", "الوشاح", "النواة الداخلية", "النواة الخارجية" }, q.Raw.Options);
  Assert.Equal("النواة الداخلية", q.Raw.Options[q.Raw.Correct]); Assert.Equal(q.Raw.Correct, q.Review.correct_option_index); Assert.Equal(q.Raw.Options, q.Review.options);
  Assert.True(Blueprint.Eligible(q));
 }
}
