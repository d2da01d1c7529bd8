/*
 * These tests check question selection against the grade 8 bank under Store.Root. Each test builds
 * a plan through Support, filters the bank into a candidate pool and calls
 * QuestionSelection.Select with a seed. A plan that cannot be met must give null quickly. A met
 * plan must fill every key's count, never repeat a prompt or a family, take compound questions
 * only when the plan allows them, and give the same result for the same seed.
 */
using System;
using System.Diagnostics;
using System.Linq;
using CalnoTro;
using Xunit;

public class SelectionTests {
 /// <summary>
 /// xUnit makes a new instance of the class for each test, so every test gets its own grade 8 bank.
 /// </summary>
 readonly Bank bank = new Bank(Store.Root, 8);
 /// <summary>
 /// Calling Init runs Support's static constructor, which points Store.UserRoot at a temporary
 /// folder before the test body runs.
 /// </summary>
 public SelectionTests() { Support.Init(); }
 /// <summary>
 /// This builds the same pool that Support.Generate builds: stimuli are null, and only
 /// Blueprint.Eligible items are kept.
 /// </summary>
 static Item[] Pool(Bank b, Plan p) { return b.Filter(p, true, null).Where(Blueprint.Eligible).ToArray(); }
 [Fact] public void GeneratesGeneralMidtermAndEndTermDraftsReadyForExport() {
  foreach (var p in new[] { Support.General(), Support.Midterm(), Support.EndTerm() }) {
   var d = Support.Generate(bank, p);
   var items = d.Questions.Select(bank.Resolve).ToArray();
   // Rows are grouped by Blueprint.Key, so two rows with one key are checked against their summed
   // count.
   foreach (var g in p.Rows.GroupBy(Blueprint.Key)) Assert.Equal(g.Sum(r => r.Count), items.Count(q => ManualSelection.Key(q) == g.Key));
   Assert.Contains(items, AssessmentRules.IsSkill);
   Assert.Equal(items.Length, items.Select(QuestionSelection.PromptKey).Distinct().Count());
   // Only the midterm and final modes get a template check; general drafts skip it.
   if (p.Mode == "midterm") MidtermTemplate.Validate(bank, d); else if (p.Mode == "final") FinalTemplate.Validate(bank, d);
   // The notice must report one family for each chosen item, so no family is used twice.
   Assert.Contains("العائلات الدلالية: " + items.Length + " عائلة دون تكرار.", QuestionSelection.FamilyNotice(bank, d));
  }
  // The grade 7 bank has no family file, so the notice falls back to checking for repeated
  // question text only.
  Assert.Equal("لا يوجد ملف عائلات دلالية لهذا الصف؛ يُمنع تكرار نص السؤال فقط.", QuestionSelection.FamilyNotice(new Bank(Store.Root, 7), new Draft()));
 }
 [Fact] public void APlanThatCannotBeMetGivesNullAtOnce() {
  var watch = Stopwatch.StartNew();
  // Five multiple-choice questions of unit 1, depth 1 exist, but two are one family.
  var p = Support.Plan(8, "general", (1, "mcq", 1, 5), (1, "essay", 2, 1));
  // The first row needs five questions, but only four distinct families exist, so no selection is
  // possible.
  Assert.Null(QuestionSelection.Select(bank, p, Pool(bank, p), 1));
  // No skill question in the plan's keys.
  p = Support.Plan(8, "general", (1, "mcq", 1, 2));
  Assert.Null(QuestionSelection.Select(bank, p, Pool(bank, p), 1));
  // A plan that cannot be met must fail within five seconds rather than try every combination.
  Assert.True(watch.ElapsedMilliseconds < 5000);
 }
 [Fact] public void CompoundQuestionsAreChosenOnlyWhenAllowed() {
  var p = Support.Plan(8, "general", (1, "essay", 3, 4), (1, "essay", 2, 1));
  // Without AllowCompound, unit 1 does not have four usable depth-3 essays.
  Assert.Null(QuestionSelection.Select(bank, p, Pool(bank, p), 1));
  p.AllowCompound = true;
  Assert.Contains(QuestionSelection.Select(bank, p, Pool(bank, p), 1), QuestionSelection.Compound);
  // The bank holds a single compound item, so the selection above must have included G8-U1-E10.
  Assert.Equal(new[] { "G8-U1-E10" }, bank.Items.Where(QuestionSelection.Compound).Select(q => q.Id));
 }
 [Fact] public void TwoQuestionsOfOneFamilyAreNeverBothChosen() {
  var p = Support.Plan(8, "general", (1, "mcq", 1, 4), (1, "essay", 2, 1));
  // Across 20 seeds, all five places are filled, and the family pair M01 and M02 never appears
  // together.
  for (int seed = 0; seed < 20; seed++) { var ids = QuestionSelection.Select(bank, p, Pool(bank, p), seed).Select(q => q.Id).ToArray(); Assert.Equal(5, ids.Length); Assert.False(ids.Contains("G8-U1-M01") && ids.Contains("G8-U1-M02")); }
 }
 [Fact] public void OneSeedRepeatsItsSelectionAndOthersVary() {
  var p = Support.EndTerm(); var pool = Pool(bank, p);
  var first = QuestionSelection.Select(bank, p, pool, 11).Select(q => q.Id).ToArray();
  Assert.Equal(first, QuestionSelection.Select(bank, p, pool, 11).Select(q => q.Id));
  // At least one of seeds 12 to 21 must give a different ID sequence from seed 11.
  Assert.Contains(Enumerable.Range(12, 10), s => !QuestionSelection.Select(bank, p, pool, s).Select(q => q.Id).SequenceEqual(first));
 }
 [Fact] public void AvailabilityCountsDistinctDirectComparisonAndCompoundPrompts() {
  var row = new BlueprintRow { Unit = 1, Kind = "essay", Depth = 3, Count = 1 };
  // The compact form lists direct, comparison and compound counts in that order.
  Assert.Equal("2 / 1 / 1", QuestionSelection.AvailabilityCompact(bank.Items, row));
  Assert.Equal("مباشر 2، مقارنة 1، مركب 1", QuestionSelection.Availability(bank.Items, row));
  // Questions that need a stimulus are not available to a standalone exam.
  var p = Support.Plan(8, "general", (1, "essay", 1, 1));
  // In the filtered pool for this depth-1 row, comparison and compound prompts both count zero.
  Assert.Equal("2 / 0 / 0", QuestionSelection.AvailabilityCompact(bank.Filter(p, true, null), p.Rows[0]));
 }
}
