using System;
using System.Collections.Generic;
using System.Linq;

namespace CalnoTro {
 public static class QuestionSelection {
  /// <summary>
  /// Drops whitespace and punctuation, the rule Bank.Normalize and Blueprint.PromptKey apply.
  /// </summary>
  public static string PromptKey(string prompt) { return new string((prompt ?? "").Where(c => !char.IsWhiteSpace(c) && !char.IsPunctuation(c)).ToArray()); }
  /// <summary>
  /// Keys the prompt as the draft holds it (AssessmentRules.Prompt), so an item and its
  /// DraftQuestion copy give the same key.
  /// </summary>
  public static string PromptKey(Item q) { return PromptKey(AssessmentRules.Prompt(q.Raw)); }
  /// <summary>
  /// An essay whose marking has the two parts أ and ب.
  /// </summary>
  public static bool Compound(Item q) { var a = q.Raw.Assessment; return q.Review.type != "mcq" && a != null && a.Sections != null && a.Sections.Length == 2 && a.Sections[0].Label == "أ" && a.Sections[1].Label == "ب"; }
  /// <summary>
  /// A question the families file does not list is a family of its own.
  /// </summary>
  internal static string Family(Bank b, string id) { string f; return b.Families.TryGetValue(id, out f) ? f : "id:" + id; }
  /// <summary>
  /// Direct, comparison and compound counts of the eligible candidates in the row's unit, depth and
  /// kind. Distinct prompts are counted, as Blueprint.Available does.
  /// </summary>
  static int[] Counts(IEnumerable<Item> candidates, BlueprintRow row) {
   var pool = candidates.Where(q => q.Review.unit == row.Unit && q.Review.dok == row.Depth && Blueprint.Kind(q) == row.Kind && Blueprint.Eligible(q)).ToArray();
   Func<Func<Item, bool>, int> count = f => pool.Where(f).Select(PromptKey).Distinct().Count();
   return new[] { count(q => !Compound(q) && q.Raw.ComparisonPoints == 0), count(q => !Compound(q) && q.Raw.ComparisonPoints > 0), count(Compound) };
  }
  public static string AvailabilityCompact(IEnumerable<Item> candidates, BlueprintRow row) { return string.Join(" / ", Counts(candidates, row)); }
  public static string Availability(IEnumerable<Item> candidates, BlueprintRow row) { var c = Counts(candidates, row); return "مباشر " + c[0] + "، مقارنة " + c[1] + "، مركب " + c[2]; }
  /// <summary>
  /// Fills every unit/depth/kind key of the rows exactly, with at least one skill question, no
  /// repeated prompt and no two questions of one semantic family. Each skill question is tried in
  /// turn as the one the selection keeps, and the rest is a backtracking search with a shared
  /// budget, so an impossible plan answers at once. Returns null when nothing fits.
  /// </summary>
  public static List<Item> Select(Bank bank, Plan plan, IEnumerable<Item> qualified, int seed) {
   var rng = new Random(seed);
   var keys = plan.Rows.GroupBy(Blueprint.Key).Select(g => new { Key = g.Key, Need = g.Sum(r => r.Count), Pool = qualified.Where(q => ManualSelection.Key(q) == g.Key && (plan.AllowCompound || !Compound(q))).OrderBy(q => rng.Next()).ToArray() }).ToArray();
   // A key whose pool holds fewer distinct prompts or families than it needs can never be filled.
   if (keys.Any(k => k.Pool.Select(PromptKey).Distinct().Count() < k.Need || k.Pool.Select(q => Family(bank, q.Id)).Distinct().Count() < k.Need)) return null;
   var order = keys.OrderBy(k => k.Pool.Length - k.Need).ToArray();
   var chosen = new List<Item>(); var prompts = new HashSet<string>(); var families = new HashSet<string>(); int budget = 200000;
   Func<Item, bool> take = q => { string p = PromptKey(q), f = Family(bank, q.Id); if (prompts.Contains(p) || families.Contains(f)) return false; prompts.Add(p); families.Add(f); chosen.Add(q); return true; };
   Action<Item> drop = q => { prompts.Remove(PromptKey(q)); families.Remove(Family(bank, q.Id)); chosen.Remove(q); };
   Func<int, int, int, bool> fill = null;
   fill = (k, from, left) => {
    if (--budget < 0) return false;
    if (left == 0) return k + 1 == order.Length || fill(k + 1, 0, order[k + 1].Need - chosen.Count(q => ManualSelection.Key(q) == order[k + 1].Key));
    var pool = order[k].Pool;
    for (int i = from; i <= pool.Length - left; i++) { if (chosen.Contains(pool[i]) || !take(pool[i])) continue; if (fill(k, i + 1, left - 1)) return true; drop(pool[i]); }
    return false;
   };
   foreach (var skill in order.SelectMany(k => k.Pool).Where(AssessmentRules.IsSkill).OrderBy(q => rng.Next()).ToArray()) {
    if (budget < 0) break;
    take(skill);
    if (order.Length > 0 && fill(0, 0, order[0].Need - chosen.Count(q => ManualSelection.Key(q) == order[0].Key))) return keys.SelectMany(k => chosen.Where(q => ManualSelection.Key(q) == k.Key)).ToList();
    drop(skill);
   }
   return null;
  }
  /// <summary>
  /// How the draft stands on semantic families: how many it covers and any family two of its
  /// questions share, which only manual additions can bring in.
  /// </summary>
  public static string FamilyNotice(Bank bank, Draft draft) {
   if (bank.Families.Count == 0) return "لا يوجد ملف عائلات دلالية لهذا الصف؛ يُمنع تكرار نص السؤال فقط.";
   var groups = draft.Questions.Select((q, i) => new { Family = Family(bank, q.Id), Number = i + 1 }).GroupBy(x => x.Family).ToArray();
   var shared = groups.Where(g => g.Count() > 1).Select(g => string.Join(" و", g.Select(x => x.Number))).ToArray();
   return "العائلات الدلالية: " + groups.Length + " عائلة" + (shared.Length == 0 ? " دون تكرار." : "؛ أسئلة من عائلة واحدة: " + string.Join("، ", shared) + " (الإضافة اليدوية لا تفحص العائلات).");
  }
 }
}
