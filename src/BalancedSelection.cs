/*
 * Picks one question per exam slot from per-slot pools, so that marks across lessons come close to
 * curriculum weights and themes vary. Select first has Plans enumerate lesson-to-slot assignments
 * and cost them. It then tries near-best plans in jittered order: each plan narrows the pools,
 * Order arranges them and Solve backtracks under a step budget, first capping each theme at two
 * uses and then without that cap. Profile is loaded once and shared by every method. Report
 * recomputes Plans' mark targets for a finished exam.
 */
using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>Distributes generated exams over lessons and curriculum themes without over-rewarding one phrasing of the same concept.</summary>
public static class BalancedSelection
{
    public static CurriculumWeights Profile;
    static BalancedSelection() { Profile = Store.Read<CurriculumWeights>(Store.DefaultData("curriculum-balance.json")); }
    /// <summary>
    /// Returns the first lesson whose unit matches and whose page range contains the page,
    /// inclusive at both ends; null when none matches, and Plans and Select then ignore that
    /// question.
    /// </summary>
    public static LessonWeight Lesson(Question q) { return Profile.Lessons.FirstOrDefault(l => l.Unit == q.Unit && q.Page >= l.From && q.Page <= l.To); }
    public static string[] Themes(Question q)
    {
        var keys = ContentGuard.Keys(q);
        // A theme applies when any of its keys appears among the guard's keys for the question.
        return Profile.Themes.Where(t => t.Keys.Intersect(keys).Any()).Select(t => t.Id).ToArray();
    }
    /// <summary>
    /// Questions with the same sorted targets, comparison points and skill form one family.
    /// </summary>
    public static string Family(Question q) { return string.Join("|", QuestionRules.Targets(q).OrderBy(x => x)) + "/" + q.ComparisonPoints + "/" + q.Skill; }
    /// <summary>
    /// Averages the weights of matched themes; a question with no theme counts as 1.
    /// </summary>
    private static double Importance(Question q) { var themes = Themes(q); return Profile.Themes.Where(t => themes.Contains(t.Id)).Select(t => t.Weight).DefaultIfEmpty(1).Average(); }
    /// <summary>
    /// Uses the heaviest matched theme, breaking ties by ordinal id, or "other" when none match.
    /// </summary>
    private static string ThemeKey(Question q) { var ts = Themes(q); return Profile.Themes.Where(t => ts.Contains(t.Id)).OrderByDescending(t => t.Weight).ThenBy(t => t.Id, StringComparer.Ordinal).Select(t => t.Id).FirstOrDefault() ?? "other"; }
    private static List<Question> Order(List<Question> pool, Random random)
    {
        // Drops duplicates by text, answer and labels, keeping the first. Each theme gets rank
        // -ln(U)/importance, so importance 2 halves the expected rank of importance 1. The Max
        // guard keeps the log finite. Families come in random order with their items shuffled but
        // kept together, so many phrasings of one concept still occupy one family's turn.
        return pool.GroupBy(q => q.Text + "|" + q.Answer + "|" + string.Join("|", q.ComparisonLabels ?? new string[0])).Select(g => g.First()).ToList()
            .GroupBy(ThemeKey).OrderBy(g => g.Key, StringComparer.Ordinal)
            .Select(theme => new { Group = theme, Rank = -Math.Log(Math.Max(0.000001, random.NextDouble())) / Importance(theme.First()) }).OrderBy(g => g.Rank)
            .SelectMany(theme => theme.Group.GroupBy(Family).OrderBy(g => g.Key, StringComparer.Ordinal)
                .Select(g => new { Items = g.OrderBy(q => q.Id, StringComparer.Ordinal).ToList(), Rank = random.NextDouble() }).OrderBy(g => g.Rank)
                .SelectMany(g => g.Items.OrderBy(q => random.Next()))).ToList();
    }
    private class Plan
    {
        public string[] Lessons;
        public double Cost;
    }
    /// <summary>
    /// Depth-first over every combination of one lesson id per slot, drawn from lessons in that
    /// slot's pool; a complete combination is costed and recorded.
    /// </summary>
    private static void Plans(Spec spec, List<Question>[] pools, int index, string[] ids, List<Plan> plans)
    {
        if (index == ids.Length)
        {
            double cost = 0;
            foreach (int unit in spec.Slots.Select(s => s.Unit).Distinct())
            {
                var lessons = Profile.Lessons.Where(l => l.Unit == unit).ToArray();
                int slotCount = spec.Slots.Count(s => s.Unit == unit);
                double marks = spec.Slots.Where(s => s.Unit == unit).Sum(s => s.Marks);
                double weightTotal = lessons.Sum(l => l.Weight);
                foreach (var l in lessons)
                {
                    int n = ids.Count(id => id == l.Id);
                    // When a unit has at least twice as many slots as lessons (for example 6
                    // slots, 3 lessons), every lesson must take at least two slots or the plan is
                    // discarded.
                    if (slotCount >= lessons.Length * 2 && n < 2) return;
                    double actual = Enumerable.Range(0, ids.Length).Where(i => ids[i] == l.Id).Sum(i => spec.Slots[i].Marks);
                    // With 10 unit marks, lesson weight 2 of total 5, the target is 4; a plan
                    // giving it 3 marks adds 1.
                    cost += Math.Abs(actual - marks * l.Weight / weightTotal);
                }
            }
            // Cloned because ids is one buffer overwritten by later branches.
            plans.Add(new Plan { Lessons = (string[])ids.Clone(), Cost = cost });
            return;
        }
        foreach (string id in pools[index].Select(q => Lesson(q)).Where(l => l != null).Select(l => l.Id).Distinct().OrderBy(x => x))
        {
            ids[index] = id;
            Plans(spec, pools, index + 1, ids, plans);
        }
    }
    /// <summary>
    /// Fills slots in the given order by backtracking; budget is shared through ref across the
    /// whole search and ends it when exhausted.
    /// </summary>
    private static bool Solve(List<Question>[] pools, Question[] chosen, int[] order, int step, ref int budget, bool diversify)
    {
        if (step == order.Length) return true;
        if (--budget < 0) return false;
        int slot = order[step];
        var used = new Dictionary<string, int>();
        foreach (var item in chosen.Where(q => q != null))
            foreach (string t in Themes(item)) used[t] = used.ContainsKey(t) ? used[t] + 1 : 1;
        // Least-used themes come first; ties keep Order's arrangement because OrderBy is stable.
        var candidates = pools[slot].OrderBy(q => Themes(q).Sum(t => used.ContainsKey(t) ? used[t] : 0));
        foreach (var q in candidates)
        {
            if (chosen.Any(o => ContentGuard.Conflict(q, o))) continue;
            if (diversify && Themes(q).Any(t => used.ContainsKey(t) && used[t] >= 2)) continue;
            chosen[slot] = q;
            if (Solve(pools, chosen, order, step + 1, ref budget, diversify)) return true;
            // Cleared so later theme counts and conflict checks ignore the rejected question.
            chosen[slot] = null;
        }
        return false;
    }
    public static List<Question> Select(Spec spec, List<Question>[] pools, Random random, int skillSlot)
    {
        var plans = new List<Plan>();
        Plans(spec, pools, 0, new string[pools.Length], plans);
        if (plans.Count == 0) throw new Exception("لا تسمح الأسئلة المتاحة بتمثيل الدروس؛ أضف أسئلة للدروس الناقصة.");
        double best = plans.Min(p => p.Cost);
        // Adds up to 2.5 of random jitter, while only plans within 2.01 of the best cost are
        // tried.
        var ranked = plans.OrderBy(p => p.Cost + random.NextDouble() * 2.5).ToList();
        var ordered = pools.Select(p => Order(p, random)).ToArray();
        foreach (bool diversify in new[] { true, false })
        {
        foreach (var plan in ranked.Where(p => p.Cost <= best + 2.01))
        {
            var restricted = ordered.Select((p, i) => p.Where(q => Lesson(q) != null && Lesson(q).Id == plan.Lessons[i]).ToList()).ToArray();
            // The skill slot goes first, then depth-3 slots, then the rest, each group by fewest
            // candidates.
            var order = Enumerable.Range(0, pools.Length)
                .OrderBy(i => i == skillSlot ? 0 : spec.Slots[i].Depth == 3 ? 1 : 2)
                .ThenBy(i => restricted[i].Count).ToArray();
            int budget = 2500;
            var chosen = new Question[pools.Length];
            if (Solve(restricted, chosen, order, 0, ref budget, diversify)) return chosen.Select(Store.Clone).ToList();
        }
        }
        throw new Exception("لم تتوفر تركيبة متوازنة بين الدروس تحقق المواصفات وتمنع تكرار المعلومة؛ راجع أسئلة الدروس المتاحة.");
    }
    public static string Report(Exam e)
    {
        if (e == null) return "أنشئ اختبارًا أولًا.";
        var report = new System.Text.StringBuilder("توزيع المحتوى على الدروس\r\n\r\n");
        foreach (var l in Profile.Lessons.Where(l => e.Specification.Slots.Any(s => s.Unit == l.Unit)))
        {
            // Uses the same weighted mark target as Plans.
            double target = e.Specification.Slots.Where(s => s.Unit == l.Unit).Sum(s => s.Marks) * l.Weight /
                Profile.Lessons.Where(x => x.Unit == l.Unit).Sum(x => x.Weight);
            // Question index i is used to read the marks of slot i.
            var ids = Enumerable.Range(0, e.Questions.Count).Where(i => BalancedSelection.Lesson(e.Questions[i]) != null && BalancedSelection.Lesson(e.Questions[i]).Id == l.Id).ToArray();
            report.AppendLine(l.Name + ": " + ids.Length + " فقرات، " + ids.Sum(i => e.Specification.Slots[i].Marks) + " درجات (الوزن المستهدف نحو " + target.ToString("0.0") + ").");
        }
        var themes = e.Questions.SelectMany(Themes).Distinct().ToArray();
        report.AppendLine("\r\nالمجالات المغطاة: " + string.Join("، ", Profile.Themes.Where(t => themes.Contains(t.Id)).Select(t => t.Name)) + ".");
        report.AppendLine("\r\nأوزان الدروس تقديرية تربوية مبنية على امتداد المحتوى والنتاجات في الكتاب، وليست أوزانًا إضافية صادرة عن الوزارة. يظل جدول المواصفات حاكمًا للوحدات والدرجات والأعماق. يُراعى أقرب توزيع ممكن مع منع تكرار المعلومة؛ قد تتغير الأعداد قليلًا بسبب درجات الفقرات والمهارة المطلوبة.");
        report.AppendLine("\r\nلا تزيد فرصة الموضوع بسبب كثرة صيغه في البنك. يُنوَّع بين المجالات وتُعطى المفاهيم والعلاقات الأساسية وزنًا أعلى من التفاصيل الجزئية. الاختبار الواحد عينة من المحتوى، ولا يغطي كل معلومة.");
        return report.ToString();
    }
}
