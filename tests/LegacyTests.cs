/*
 * Covers the older exam path: LocalGenerator's bank, the Spec slots, BalancedSelection, WordExport
 * with the exam, guide and teacher copies, and MainForm in read-only mode. It also covers the rule
 * helpers ContentGuard, QuestionRules, LearningOutcomes, ChoiceOrder and TeacherCopy. Generate
 * builds an exam without the licence gate, so tests can produce exams from fixed seeds. The rule
 * tests build Question objects by hand and check each helper on one small case.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Xunit;

public class LegacyTests {
 public LegacyTests() { Support.Init(); }
 /// <summary>
 /// What Engine.Generate runs after the licence gate, with the templates it embeds.
 /// </summary>
 static Exam Generate(int seed) {
  var spec = Store.Read<Spec>(Store.Data("spec.json")); var bank = LocalGenerator.LoadBank();
  // The skill slot is the last depth-2 slot with at least one eligible timeline question;
  // Engine.Error returning "" marks a question as fitting a slot. FindLastIndex gives -1 when none
  // fits, and then no slot takes skill questions.
  int skill = spec.Slots.FindLastIndex(s => s.Depth == 2 && bank.Any(q => q.Unit == s.Unit && q.Kind == s.Kind && q.Depth == 2 && q.Skill == "timeline" && Engine.Error(q, s) == ""));
  // The skill slot draws only timeline questions and every other slot only questions with no
  // skill, so at most one timeline question is chosen.
  var pools = spec.Slots.Select((slot, i) => bank.Where(q => Engine.Error(q, slot) == "" && (i == skill ? q.Skill == "timeline" : string.IsNullOrEmpty(q.Skill))).ToList()).ToArray();
  // The seed fixes the Random, so the same seed rebuilds the same selection before the choices are
  // reordered.
  var chosen = BalancedSelection.Select(spec, pools, new Random(seed), skill); ChoiceOrder.Apply(chosen);
  // The templates are stored in the exam as base64, read through SafeDocuments.Bytes with its
  // MaxFile limit.
  return new Exam { School = "مدرسة التجربة", Title = spec.Title, Year = spec.Year, Specification = spec, Questions = chosen,
   ExamTemplate = Convert.ToBase64String(SafeDocuments.Bytes(Store.Template("exam.docx"), SafeDocuments.MaxFile)), GuideTemplate = Convert.ToBase64String(SafeDocuments.Bytes(Store.Template("guide.docx"), SafeDocuments.MaxFile)) };
 }
 [Fact] public void TheOlderEngineBuildsItsBankAndAValidExam() {
  var bank = LocalGenerator.LoadBank();
  Assert.Contains(bank, q => q.Skill == "timeline"); Assert.Contains(bank, q => q.Kind == "mcq"); Assert.Contains(bank, q => q.ComparisonPoints == 2);
  // No question in the older bank may be one that QuestionRules.Free accepts.
  Assert.DoesNotContain(bank, QuestionRules.Free);
  var spec = Store.Read<Spec>(Store.Data("spec.json"));
  WordExport.CheckTemplate(Store.Template("exam.docx"), spec.Slots.Count, false); WordExport.CheckTemplate(Store.Template("guide.docx"), spec.Slots.Count, true);
  // Three seeds each give an exam with no validation errors and exactly one timeline question.
  for (int seed = 0; seed < 3; seed++) { var e = Generate(seed); Assert.Empty(Engine.Validate(e)); Assert.Single(e.Questions, q => q.Skill == "timeline"); }
 }
 [Fact] public void TheOlderExamExportsStudentGuideAndTeacherCopies() {
  var e = Generate(1); string student = Support.Temp("s.docx"), guide = Support.Temp("g.docx"), teacher = Support.Temp("t.docx");
  // The fourth argument true selects the teacher copy.
  WordExport.Export(e, student, false); WordExport.Export(e, guide, true); WordExport.Export(e, teacher, false, true);
  string s = Support.Text(student), g = Support.Text(guide), t = Support.Text(teacher);
  Assert.DoesNotContain("{{", s + g + t);
  Assert.All(e.Questions, q => { Assert.Contains(q.Text, s); Assert.Contains("السؤال: " + q.Text, g); });
  Assert.Contains("بيانات الأستاذ — الفقرة 12", t); Assert.Contains("التصحيح: درجة لكل موضع صحيح.", t);
  var report = BalancedSelection.Report(e);
  // The balance report must show three items for every lesson in the profile.
  Assert.All(BalancedSelection.Profile.Lessons, l => Assert.Contains(l.Name + ": 3 فقرات", report));
 }
 [Fact] public void TheWindowOpensAnExamAndListsItsQuestions() {
  string file = Support.Temp("exam.elrador"); Store.Save(file, Generate(2));
  using (var form = new MainForm { LegacyReadOnly = true }) {
   Support.Call(form, "OnLoad", EventArgs.Empty);
   Support.Call(form, "Display", Store.Read<Exam>(file));
   var grid = Dialogs.All(form).OfType<DataGridView>().Single();
   // The grid has 12 rows, and row 3 shows the comparison kind in column 3.
   Assert.Equal(12, grid.Rows.Count); Assert.Equal("مقارنة", grid.Rows[3].Cells[3].Value);
   Assert.Equal("لا ملاحظات: الاختبار يطابق المواصفات.", Dialogs.All(form).OfType<TextBox>().Single().Text);
   var buttons = Dialogs.All(form).OfType<Button>().Select(b => b.Text).ToArray();
   // Read-only mode keeps the teacher-copy export but hides generating and saving.
   Assert.Contains("Word نسخة الأستاذ", buttons); Assert.DoesNotContain("توليد اختبار جديد", buttons); Assert.DoesNotContain("حفظ الاختبار", buttons);
  }
 }
 [Fact] public void ContentGuardNormalizesAndFindsSharedTargets() {
  // Normalize drops diacritics, spaces and punctuation and folds the hamza forms of alef to plain
  // alef.
  Assert.Equal("ايالمحيطات", ContentGuard.Normalize("أيُّ المحيطات؟"));
  var a = new Question { Kind = "mcq", Text = "ما الغاز الأكثر نسبة في الهواء؟", ContentKeys = new[] { "air-composition" } };
  var b = new Question { Kind = "mcq", Text = "كم نسبة الأكسجين في الهواء؟", ContentKeys = new[] { "air-composition" } };
  var c = new Question { Kind = "mcq", Text = "ما أهمية الأكسجين؟", ContentKeys = new[] { "air-composition" } };
  // a and b both ask about a gas's share of the air and conflict; c shares the key but asks about
  // importance, so it does not conflict.
  Assert.True(ContentGuard.Conflict(a, b)); Assert.False(ContentGuard.Conflict(a, c));
  // For a user-created question the unknown stored key is dropped, and keys are found from the
  // text instead.
  Assert.Equal(new[] { "air-composition", "nile" }, ContentGuard.Keys(new Question { Text = "أثر النيل في الهواء", UserCreated = true, ContentKeys = new[] { "unknown" } }));
 }
 [Fact] public void QuestionRulesAskForThreeDistinctPointsAndPrepareOnce() {
  // Duplicate points are refused first, then fewer than three points, and three distinct points
  // pass.
  var q = new Question { Kind = "essay", Text = "اذكر فوائد النيل.", AnswerPoints = new[] { "الري", "الري", "النقل" } };
  Assert.Equal("نقاط الإجابة الحرة يجب أن تكون مختلفة.", QuestionRules.Validate(q));
  q.AnswerPoints = new[] { "الري", "النقل" }; Assert.StartsWith("الإجابة الحرة تحتاج ثلاث نقاط", QuestionRules.Validate(q));
  q.AnswerPoints = new[] { "الري", "النقل", "الصيد" }; Assert.Equal("", QuestionRules.Validate(q));
  // Calling Prepare twice adds the answer instruction only once.
  QuestionRules.Prepare(q); QuestionRules.Prepare(q);
  Assert.Equal("اذكر فوائد النيل. (أجب في ثلاث نقاط على الأقل.)", q.Text); Assert.StartsWith("1) الري؛ 2) النقل؛ 3) الصيد.", q.Answer);
  Assert.Equal("importance", QuestionRules.Aspect("ما أسباب وأهمية الري؟")); Assert.Equal("properties", QuestionRules.Aspect("صف النهر"));
 }
 [Fact] public void LearningOutcomesMapByUnitAndKeysAndClearWithoutAMatch() {
  var t = new Question { Unit = 2, Kind = "essay", Skill = "timeline", Text = "رتب العصور", ContentKeys = new[] { "eras" } };
  // The timeline question maps to outcome 1.1.1 with source page 22. A question with no match has
  // its earlier code cleared and its page set to 0.
  LearningOutcomes.Apply(t); Assert.Equal("1.1.1", t.OutcomeCode); Assert.Equal(22, t.OutcomeSourcePage);
  var g = new Question { Unit = 1, Kind = "mcq", Text = "ما نوع صخور القشرة القارية؟", ContentKeys = new[] { "crust" } };
  LearningOutcomes.Apply(g); Assert.Equal("2.1.2", g.OutcomeCode);
  var none = new Question { Unit = 3, Kind = "mcq", Text = "سؤال", OutcomeCode = "x" };
  LearningOutcomes.Apply(none); Assert.Null(none.OutcomeCode); Assert.Equal(0, none.OutcomeSourcePage);
 }
 [Fact] public void ChoiceOrderSortsShortestFirstAndFollowsTheKey() {
  var q = new Question { Kind = "mcq", Options = new[] { "ab", "a", "abc", "b" }, Correct = 0 };
  ChoiceOrder.Apply(q);
  // Options sort by length with ties kept in input order ("a" before "b"), and Correct follows the
  // key from index 0 to 2.
  Assert.Equal(new[] { "a", "b", "ab", "abc" }, q.Options); Assert.Equal(2, q.Correct); Assert.Equal("ab", q.Answer);
  var bad = new Question { Kind = "mcq", Options = new[] { "ab", "a" }, Correct = 5 };
  // An out-of-range Correct leaves the options as they were.
  ChoiceOrder.Apply(bad); Assert.Equal(new[] { "ab", "a" }, bad.Options);
 }
 [Fact] public void TheTeacherCopyMatchesTimelineAnswersToTheirDates() {
  var q = new Question { Skill = "timeline", TimelineDates = new[] { "3200 ق.م", "2800 ق.م", "1570 ق.م" }, Answer = "2800 ق.م: الدولة القديمة؛ 3200 ق.م: العصر العتيق؛ 1570 ق.م: الدولة الحديثة. درجة لكل موضع صحيح." };
  var text = string.Concat(TeacherCopy.Response(q).SelectMany(x => x.Descendants()).Where(x => x.Name.LocalName == "t").Select(x => x.Value));
  // The teacher copy lists the entries in TimelineDates order, not in the order of the answer
  // text.
  Assert.True(text.IndexOf("العصر العتيق") < text.IndexOf("الدولة القديمة") && text.IndexOf("الدولة القديمة") < text.IndexOf("الدولة الحديثة"));
  q.Answer = "العصر العتيق؛ الدولة القديمة؛ الدولة الحديثة";
  // An answer with no dates to match throws; ToList forces the lazy sequence so the exception
  // surfaces.
  Assert.Throws<Exception>(() => TeacherCopy.Response(q).ToList());
 }
}
