using System;
using System.Collections.Generic;
using System.Linq;

namespace CalnoTro {
 /// <summary>
 /// Remaining holds the candidates not yet used at this position in the current cycle. The counts
 /// ignore AllowCompound, so a refusal can tell the teacher what allowing compound would add.
 /// </summary>
 public sealed class AlternativeChoice { public Item[] Candidates, Remaining; public bool Exhausted; public int DirectCount, CompoundCount; }
 public static class QuestionAlternatives {
  /// <summary>
  /// Alternatives keep the grade, unit, kind, depth and marks of the question at index, come from
  /// the plan's sources, and repeat no id, prompt or semantic family of the other questions. The
  /// draft's only skill question can be replaced only by another skill question.
  /// </summary>
  public static AlternativeChoice Find(Bank bank, Draft draft, int index, IDictionary<string, string> stimuli) {
   var current = draft.Questions[index]; var source = bank.Resolve(current); var others = draft.Questions.Where((q, i) => i != index).ToArray();
   var ids = new HashSet<string>(draft.Questions.Select(q => q.Id));
   var prompts = new HashSet<string>(others.SelectMany(q => new[] { QuestionSelection.PromptKey(q.Prompt), QuestionSelection.PromptKey(bank.Resolve(q)) }));
   var families = new HashSet<string>(others.Select(q => QuestionSelection.Family(bank, q.Id)));
   bool loneSkill = AssessmentRules.IsSkill(source) && !others.Any(q => AssessmentRules.IsSkill(bank.Resolve(q)));
   var compatible = bank.Filter(draft.Plan, true, stimuli).Where(q => Blueprint.Eligible(q) && q.Review.grade == source.Review.grade && ManualSelection.Key(q) == ManualSelection.Key(source) && ManualSelection.Marks(q) == ManualSelection.Marks(source) && !ids.Contains(q.Id) && !prompts.Contains(QuestionSelection.PromptKey(q)) && !families.Contains(QuestionSelection.Family(bank, q.Id)) && (!loneSkill || AssessmentRules.IsSkill(q))).ToArray();
   var candidates = compatible.Where(q => draft.Plan.AllowCompound || !QuestionSelection.Compound(q)).ToArray();
   var usedIds = new HashSet<string>(current.AlternativeIds ?? new string[0]); var usedPrompts = new HashSet<string>(current.AlternativePrompts ?? new string[0]);
   var remaining = candidates.Where(q => !usedIds.Contains(q.Id) && !usedPrompts.Contains(QuestionSelection.PromptKey(q))).ToArray();
   return new AlternativeChoice { Candidates = candidates, Remaining = remaining, Exhausted = candidates.Length > 0 && remaining.Length == 0, DirectCount = compatible.Count(q => !QuestionSelection.Compound(q)), CompoundCount = compatible.Count(QuestionSelection.Compound) };
  }
  /// <summary>
  /// Picks one remaining alternative by the seed, or any candidate when startNew begins a new cycle;
  /// a new cycle's history holds only the replaced question and its replacement. The licence, marks,
  /// history and validation rules are ManualSelection.Replace's.
  /// </summary>
  public static Draft Replace(Bank bank, Draft draft, int index, IDictionary<string, string> stimuli, int seed, bool startNew) {
   var choice = Find(bank, draft, index, stimuli); var pool = startNew ? choice.Candidates : choice.Remaining;
   if (pool.Length == 0) throw new InvalidOperationException("لا يوجد بديل متاح لهذا السؤال ضمن الدورة الحالية. لم تتغير المسودة.");
   var pick = pool[new Random(seed).Next(pool.Length)]; var old = draft.Questions[index];
   var changed = ManualSelection.Replace(bank, draft, index, pick.Id, stimuli, startNew);
   if (startNew) { var q = changed.Questions[index]; q.AlternativeIds = new[] { old.Id, pick.Id }; q.AlternativePrompts = new[] { QuestionSelection.PromptKey(old.Prompt), QuestionSelection.PromptKey(bank.Resolve(old)), QuestionSelection.PromptKey(pick) }.Distinct().ToArray(); }
   return changed;
  }
 }
}
