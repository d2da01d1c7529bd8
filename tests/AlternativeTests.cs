/*
 * Checks QuestionAlternatives.Find and ManualSelection against the grade 8 bank. Each test
 * generates a draft through Support, asks for replacements or additions at one position, and
 * compares the result with the rules the draft must keep. The constructor runs Support.Init before
 * any test body. Several tests change the draft or its plan in place between two Find calls, so
 * the second call sees the history or compound flag set by the first step.
 */
using System;
using System.Linq;
using CalnoTro;
using Xunit;

public class AlternativeTests {
 readonly Bank bank = new Bank(Store.Root, 8);
 public AlternativeTests() { Support.Init(); }
 [Fact] public void AlternativesKeepTheKeyAndMarksWithoutRepeatingAPromptOrFamily() {
  var d = Support.Generate(bank, Support.EndTerm());
  for (int i = 0; i < d.Questions.Count; i++) {
   // others holds every question except the one at i, so a candidate is checked against its
   // neighbours and not against the question it would replace.
   var current = bank.Resolve(d.Questions[i]); var others = d.Questions.Where((q, j) => j != i).Select(bank.Resolve).ToArray();
   var choice = QuestionAlternatives.Find(bank, d, i, null);
   // With no history yet every candidate is unused, so Remaining equals Candidates and the cycle
   // is not exhausted.
   Assert.NotEmpty(choice.Candidates); Assert.Equal(choice.Candidates, choice.Remaining); Assert.False(choice.Exhausted);
   foreach (var c in choice.Candidates) {
    Assert.Equal(ManualSelection.Key(current), ManualSelection.Key(c)); Assert.Equal(ManualSelection.Marks(current), ManualSelection.Marks(c));
    Assert.DoesNotContain(d.Questions, q => q.Id == c.Id); Assert.DoesNotContain(others, o => QuestionSelection.PromptKey(o) == QuestionSelection.PromptKey(c));
    Assert.DoesNotContain(others, o => bank.Families[o.Id] == bank.Families[c.Id]);
   }
  }
 }
 [Fact] public void TheOnlySkillQuestionIsReplacedOnlyByASkillQuestion() {
  // The small plan leaves the skill question at position 0, and Find offers exactly one
  // replacement for it, which is also a skill question.
  var d = Support.Generate(bank, Support.Plan(8, "general", (2, "essay", 2, 1), (1, "mcq", 1, 1)));
  Assert.True(AssessmentRules.IsSkill(bank.Resolve(d.Questions[0])));
  Assert.All(QuestionAlternatives.Find(bank, d, 0, null).Candidates, c => Assert.True(AssessmentRules.IsSkill(c)));
  Assert.Single(QuestionAlternatives.Find(bank, d, 0, null).Candidates);
 }
 [Fact] public void UsedAlternativesExhaustTheCycleAndANewHistoryStartsOver() {
  var d = Support.Generate(bank, Support.EndTerm()); var q = d.Questions[0];
  var all = QuestionAlternatives.Find(bank, d, 0, null).Candidates;
  // The history lists the current question and the first candidate, so only that candidate drops
  // out of Remaining.
  q.AlternativeIds = new[] { q.Id, all[0].Id };
  Assert.Equal(all.Skip(1), QuestionAlternatives.Find(bank, d, 0, null).Remaining);
  q.AlternativeIds = all.Select(c => c.Id).ToArray();
  var used = QuestionAlternatives.Find(bank, d, 0, null); Assert.True(used.Exhausted); Assert.Empty(used.Remaining); Assert.Equal(all, used.Candidates);
  // Prompt keys alone, with no ids, are enough to mark every candidate as used.
  q.AlternativeIds = null; q.AlternativePrompts = all.Select(QuestionSelection.PromptKey).ToArray();
  Assert.True(QuestionAlternatives.Find(bank, d, 0, null).Exhausted);
 }
 [Fact] public void CountsShowWhatAllowingCompoundWouldAdd() {
  var p = Support.Plan(8, "general", (1, "essay", 3, 3), (1, "essay", 2, 1));
  var d = Support.Generate(bank, p);
  int index = d.Questions.FindIndex(q => bank.Resolve(q).Review.dok == 3);
  var refused = QuestionAlternatives.Find(bank, d, index, null);
  // The counts report one compound match even while the plan refuses compound questions, and
  // setting AllowCompound turns that count into the single candidate.
  Assert.Empty(refused.Candidates); Assert.Equal(0, refused.DirectCount); Assert.Equal(1, refused.CompoundCount);
  d.Plan.AllowCompound = true;
  Assert.Equal(new[] { "G8-U1-E10" }, QuestionAlternatives.Find(bank, d, index, null).Candidates.Select(c => c.Id));
 }
 [Fact] public void ManualAdditionOffersOnlyFreeQuestionsOfThePlanKeysAndReportsProgress() {
  var d = Support.Generate(bank, Support.General()); var removed = d.Questions[0]; d.Questions.RemoveAt(0);
  var candidates = ManualSelection.AddCandidates(bank, d, null);
  Assert.Contains(candidates, c => c.Id == removed.Id);
  var keys = d.Plan.Rows.Select(Blueprint.Key).ToArray();
  Assert.All(candidates, c => { Assert.Contains(ManualSelection.Key(c), keys); Assert.DoesNotContain(d.Questions, q => q.Id == c.Id); Assert.False(QuestionSelection.Compound(c)); });
  // With one question removed, the progress line names the row still short (1 of 2), and
  // reinserting the question gives the completed message.
  Assert.Equal("وحدة 1 / اختيار / عمق 1: 1 من 2 — نقص", ManualSelection.Progress(bank, d));
  d.Questions.Insert(0, removed);
  Assert.Equal("اكتملت حصص الجدول والمهارة؛ راجع الأسئلة قبل التصدير.", ManualSelection.Progress(bank, d));
 }
}
