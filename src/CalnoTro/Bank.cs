/*
 * Loads one grade's question bank from the catalog under a root folder and checks both files'
 * SHA-256 hashes. It then cross-checks every reviewed question against its raw counterpart before
 * building Items. Over those items it offers filtering, seeded random exam generation, snapshot
 * resolution and draft validation. The constructor must finish before anything else runs, and
 * IncludePersonal swaps teacher-owned items in or out of the same list. Generate picks questions
 * and wraps each through Create, which freezes a snapshot. ValidateDraft and Generate later check
 * each draft question through Resolve.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace CalnoTro {
public sealed class Bank {
/// <summary>
/// Null except while ValidateDraft runs, which installs a fresh dictionary and restores the
/// previous value in its finally block. Resolve therefore memoizes only within one validation pass,
/// and the repeated Resolve calls in the export count checks reuse earlier results.
/// </summary>
private Dictionary<DraftQuestion, Item> resolutionCache;
public readonly Dictionary<string, string> Families;
public readonly int Grade;
public readonly string Revision;
public readonly List<Item> Items;
public Bank(string root, int grade) {
var entries = Store.Read<List<CatalogEntry>>(Path.Combine(root, "grades", "catalog.json"));
// Single throws when the catalog has no entry, or more than one entry, for the grade.
var e = entries.Single(x => x.grade == grade);
// The outcome hashes are appended only when an outcome path exists: "bank:norm" without one,
// "bank:norm:out:outcat" with one. ValidateDraft compares this string to a draft's BankRevision.
Grade = grade; Revision = e.bank_sha256 + ":" + e.normalized_sha256 + (e.outcome_path == null ? "" : ":" + e.outcome_sha256 + ":" + e.outcome_catalog_sha256);
var bank = Path.Combine(root, "grades", e.bank_path.Replace('/', Path.DirectorySeparatorChar));
var normalized = Path.Combine(root, "grades", e.normalized_path.Replace('/', Path.DirectorySeparatorChar));
// Hash yields lowercase hex, so the catalog hashes must also be lowercase to match.
if (Hash(bank) != e.bank_sha256 || Hash(normalized) != e.normalized_sha256) throw new InvalidDataException("بصمة البنك لا تطابق النسخة المدققة.");
// ToDictionary throws if two raw questions share an Id.
var raw = Store.Read<List<Question>>(bank).ToDictionary(q => q.Id, StringComparer.Ordinal);
var review = Store.Read<ReviewBank>(normalized);
if (review.schema != "teacher-review-bank-1.0" || review.grade != grade || review.semester != 1 || review.questions.Count != e.count || raw.Count != e.count) throw new InvalidDataException("هوية البنك غير صحيحة.");
var outcome=e.outcome_path==null?null:new OutcomeAlignment(root,e);
Items = new List<Item>();
foreach(var q in review.questions){
    // Every reviewed question needs a raw twin with the same unit and depth, within unit 1–6,
    // lesson 1–2 and depth 1–3.
    if(!raw.TryGetValue(q.id,out var original)||q.grade!=grade||q.semester!=1||q.unit<1||q.unit>6||q.lesson<1||q.lesson>2||q.dok<1||q.dok>3||q.dok!=original.Depth||q.unit!=original.Unit)throw new InvalidDataException("بيانات سؤال غير متوافقة.");
    // A multiple-choice item needs exactly four options in the raw order, with a correct index of
    // 0–3 whose option equals the correct answer. This check runs before the reordering below,
    // which rewrites original.Options.
    if(q.type=="mcq"&&(q.options==null||q.options.Length!=4||q.correct_option_index==null||q.correct_option_index<0||q.correct_option_index>3||q.options[q.correct_option_index.Value]!=q.correct_answer||!q.options.SequenceEqual(original.Options)))throw new InvalidDataException("مفتاح اختيار غير متوافق.");
    if(original.Text!=q.prompt||original.Answer!=q.correct_answer||!(original.AnswerPoints??new string[0]).SequenceEqual(q.answer_points??new string[0]))throw new InvalidDataException("نص السؤال أو الإجابة لا يطابق المراجعة المعتمدة.");
    // Allows 0 to 20 comparison rows, which must equal the reviewed count.
    if(original.ComparisonPoints<0||original.ComparisonPoints>20||original.ComparisonPoints!=q.comparison_points)throw new InvalidDataException("عدد صفوف المقارنة غير صالح؛ لا يحدد هذا العدد مستوى العمق.");
    // With rows present: two non-blank names, one label per row, and one two-cell answer row per
    // row, with no blank cell.
    if(original.ComparisonPoints>0&&((original.ComparisonNames==null||original.ComparisonNames.Length!=2||original.ComparisonNames.Any(string.IsNullOrWhiteSpace))||original.ComparisonLabels==null||original.ComparisonLabels.Length!=original.ComparisonPoints||original.ComparisonLabels.Any(string.IsNullOrWhiteSpace)||original.ComparisonAnswers==null||original.ComparisonAnswers.Length!=original.ComparisonPoints||original.ComparisonAnswers.Any(row=>row==null||row.Length!=2||row.Any(string.IsNullOrWhiteSpace))))throw new InvalidDataException("مصفوفات المقارنة غير مكتملة.");
    // The answer grids are jagged arrays, so they are compared through their JSON text rather than
    // SequenceEqual.
    if(!(original.ComparisonNames??new string[0]).SequenceEqual(q.comparison_names??new string[0])||!(original.ComparisonLabels??new string[0]).SequenceEqual(q.comparison_labels??new string[0])||Store.Json.Serialize(original.ComparisonAnswers??new string[0][])!=Store.Json.Serialize(q.comparison_answers??new string[0][]))throw new InvalidDataException("جدول المقارنة لا يطابق المراجعة.");
    // Timeline dates must match the review, and a timeline question must have exactly three
    // non-blank dates.
    if(!(original.TimelineDates??new string[0]).SequenceEqual(q.timeline_dates??new string[0])||(q.type=="timeline"&&(original.TimelineDates==null||original.TimelineDates.Length!=3||original.TimelineDates.Any(string.IsNullOrWhiteSpace))))throw new InvalidDataException("بيانات الخط الزمني غير متوافقة.");
    if(!AssessmentRules.Equivalent(original.Assessment,q.assessment))throw new InvalidDataException("سلم التصحيح لا يطابق النسخة المدققة.");
    if (q.type == "mcq") {
        // Stable ordering by ChoiceOrder.Length, with ties kept in index order. For example,
        // lengths [9,3,5,3] give order [1,3,2,0].
        var order = Enumerable.Range(0, 4).OrderBy(i => ChoiceOrder.Length(original.Options[i])).ThenBy(i => i).ToArray();
        if (!order.SequenceEqual(Enumerable.Range(0, 4))) {
            // The correct answer follows its text. With order [1,3,2,0] and old correct 0,
            // Array.IndexOf gives 3.
            var oldCorrect = original.Correct; original.Options = order.Select(i => original.Options[i]).ToArray(); original.Correct = Array.IndexOf(order, oldCorrect);
            q.options = (string[])original.Options.Clone(); q.correct_option_index = original.Correct;
            q.additional_review_context = "رُتبت البدائل للعرض بحسب طول النص دون تغيير ألفاظها أو الإجابة الصحيحة؛ ملف المصدر المعتمد محفوظ دون تعديل.";
        }
    }
    // A question counts as an ordinary essay when the catalog lists its id, or when it is a
    // comparison question with zero rows.
    Items.Add(new Item { Review=q, Raw=original, BookHash=e.source_book_sha256, OrdinaryEssay=(e.ordinary_essay_ids??new string[0]).Contains(q.id)||(original.ComparisonPoints==0&&q.type=="comparison")});
}
// Runs after the loop because it receives the finished Items list.
Families=SemanticFamilies.Load(root,e,Items);
if(outcome!=null)foreach(var x in Items){outcome.Attach(x);}
// Raw ids are already unique, but the review list could repeat an id; the distinct count must
// still equal the catalog count.
if(Items.Select(x=>x.Id).Distinct().Count()!=e.count)throw new InvalidDataException("معرّف مكرر.");
}
public void IncludePersonal() {
    // Existing personal items are removed first, so calling this twice does not duplicate them.
    // Archived personal questions are left out.
    Items.RemoveAll(x => x.Personal);
    Items.AddRange(new PersonalStore(Grade).Read().Questions.Where(x => !x.Archived).Select(x => x.Item));
}
public Item Resolve(DraftQuestion q) {
    // A question without a snapshot resolves to the live bank item. A snapshot must match its
    // stored hash, pass validation and carry the same id.
    Item cached; if (resolutionCache != null && resolutionCache.TryGetValue(q, out cached)) return cached;
    if (q.Snapshot == null) return Get(q.Id);
    if (PersonalRules.ObjectHash(q.Snapshot)!=q.SnapshotHash) throw new InvalidDataException("تغيرت لقطة السؤال المحفوظة؛ لم يتغير ملفك.");
    PersonalRules.Validate(q.Snapshot,Grade);
    if(q.Id!=q.Snapshot.Id) throw new InvalidDataException("هوية اللقطة لا تطابق السؤال.");
    var it=q.Snapshot;
    if(!it.TeacherAuthored){
        var official=Items.FirstOrDefault(x=>x.Id==it.Id&&!x.Personal);
        // A bank-derived snapshot that differs from the current official item in book hash, raw,
        // review, outcome link or outcome source becomes a copy flagged HistoricalSnapshot instead
        // of failing.
        if(official==null||official.BookHash!=it.BookHash||PersonalRules.ObjectHash(official.Raw)!=PersonalRules.ObjectHash(it.Raw)||PersonalRules.ObjectHash(official.Review)!=PersonalRules.ObjectHash(it.Review)||PersonalRules.ObjectHash(official.OutcomeLink)!=PersonalRules.ObjectHash(it.OutcomeLink)||PersonalRules.SourceHash(official.OutcomeSource)!=PersonalRules.SourceHash(it.OutcomeSource)){
            it=PersonalRules.Copy(it,false);
            it.HistoricalSnapshot=true;
        }
        else if(AssessmentRules.IsSkill(it)&&it.Raw.Assessment.SkillAsset.Type=="blank_map"&&it.EmbeddedMap!=AssessmentRules.MapImage(official,Store.Root))throw new InvalidDataException("صورة اللقطة لا تطابق الخريطة المعتمدة.");
    }
    // Text, answer or choice changes the teacher made in the draft are applied through
    // PersonalRules.Edit on top of the resolved item.
    if(q.Prompt!=AssessmentRules.Prompt(it.Raw)||q.Answer!=it.Raw.Answer||(it.Review.type=="mcq"&&(!q.Options.SequenceEqual(it.Raw.Options)||q.Correct!=it.Raw.Correct))) it=PersonalRules.Edit(it,q.Prompt,q.Answer,q.Options,q.Correct);
    if (resolutionCache != null) resolutionCache[q] = it;
    return it;
}
/// <summary>
/// The hash stored here is what Resolve re-checks before trusting the snapshot.
/// </summary>
public static void Freeze(DraftQuestion q, Item item) { q.Snapshot=PersonalRules.Snapshot(item); q.SnapshotHash=PersonalRules.ObjectHash(q.Snapshot); }
/// <summary>
/// Returns the digest as lowercase hex with the dashes removed.
/// </summary>
public static string Hash(string file){using(var s=SHA256.Create())using(var f=File.OpenRead(file))return BitConverter.ToString(s.ComputeHash(f)).Replace("-","").ToLowerInvariant();}
/// <summary>
/// Returns the first match. Personal items are always appended after the official ones, so an
/// official item wins a shared id.
/// </summary>
public Item Get(string id){var x=Items.FirstOrDefault(q=>q.Id==id);if(x==null)throw new InvalidDataException("السؤال لا ينتمي إلى بنك الصف المختار.");return x;}

public List<Item> Filter(Plan plan, bool standalone, IDictionary<string,string> stimuli) {
    ValidatePlan(plan, false);
    // Sources is "mixed", "personal" or official-only, and Kind "essay" means any non-mcq type. In
    // standalone mode, a question that needs a source stimulus is kept only if it is a skill item
    // or has a valid attached stimulus.
    return Items.Where(q => (plan.Sources=="mixed"||(plan.Sources=="personal"?q.Personal:!q.Personal)) && plan.Units.Contains(q.Review.unit) && (plan.Kind == "all" || (plan.Kind == "mcq" ? q.Review.type == "mcq" : q.Review.type != "mcq")) &&
               (!standalone || AssessmentRules.IsSkill(q) || !q.Review.requires_source_stimulus || (stimuli!=null&&stimuli.ContainsKey(q.Id)&&Stimulus.Valid(stimuli[q.Id],q.Review.source_stimulus_color_required)))).ToList();
}
public void ValidatePlan(Plan p, bool requireCounts) {
    if(p!=null&&!new[]{"official","personal","mixed"}.Contains(p.Sources))throw new InvalidDataException("مصدر الأسئلة غير صالح.");
    // Blueprint rules apply only when rows and correctly sized arrays exist; malformed shapes are
    // rejected by the general check below.
    if(p!=null&&p.Rows!=null&&p.Units!=null&&p.DepthCounts!=null&&p.DepthCounts.Length==3&&p.UnitCounts!=null&&p.UnitCounts.Length==6)Blueprint.Validate(p,requireCounts);
    // When ExamMode is set, EndTerm must be true exactly for the "final" mode.
    if(p!=null&&(!new[]{"general","midterm","final"}.Contains(p.Mode)||(p.ExamMode!=null&&p.EndTerm!=(p.Mode=="final"))))throw new InvalidOperationException("نوع الاختبار المحفوظ غير صالح أو متعارض.");
    if (p!=null && p.Semester!=1) throw new InvalidOperationException("بنوك الأسئلة المتاحة للفصل الأول فقط. لا يمكن استخدام أسئلتها للفصل الثاني. يمكن تصدير قالب فارغ للفصل الثاني.");
    if(p==null||p.Format!="elrador-plan-v1"||p.Grade!=Grade||p.Units==null||p.Units.Length==0||p.Units.Distinct().Count()!=p.Units.Length||p.Units.Any(u=>u<1||u>6)||p.UnitCounts==null||p.UnitCounts.Length!=6||p.UnitCounts.Any(n=>n<0||n>60)||p.DepthCounts==null||p.DepthCounts.Length!=3||p.DepthCounts.Any(n=>n<0||n>60)||(requireCounts&&(p.Count==0||p.Count>60))||!new[]{"all","mcq","essay"}.Contains(p.Kind)) throw new InvalidOperationException("اختر الصف والوحدات وأعداد الأسئلة للأعماق 1 و2 و3. الحد الأقصى 60 سؤالًا.");
    // If any unit count is set, the counts must sum to Count and no unselected unit may have one.
    // For example, with Units [1,2] and Count 5, [3,2,0,0,0,0] passes, but a nonzero third entry
    // fails.
    if(requireCounts&&p.UnitCounts.Any(n=>n>0)&&(p.UnitCounts.Sum()!=p.Count||Enumerable.Range(1,6).Any(u=>!p.Units.Contains(u)&&p.UnitCounts[u-1]>0)))throw new InvalidOperationException("مجموع أعداد الوحدات يجب أن يساوي مجموع أعداد الأعماق، دون أسئلة لوحدة غير محددة.");
}
/// <summary>
/// Prompts differing only in spaces or punctuation normalize to the same key and count as
/// duplicates.
/// </summary>
static string Normalize(string s) { return new string((s ?? "").Where(c => !char.IsWhiteSpace(c) && !char.IsPunctuation(c)).ToArray()); }
public Draft Generate(Plan plan, int seed, IDictionary<string,string> stimuli, bool fixedTemplate=false) {
    // Plans with rows are handed entirely to Blueprint.Generate.
    if (plan.Rows != null) return Blueprint.Generate(this, plan, seed, stimuli);
    ElradorLicensing.Gate.Require();
    ValidatePlan(plan,true);
    var pool = Filter(plan, true, stimuli);
    if (fixedTemplate) pool = pool.Where(FinalTemplate.Supports).ToList();
    // A fixed seed and the same pool give the same shuffle and selection.
    var rng = new Random(seed); var selected = new List<Item>();
    if(plan.UnitCounts.Any(n=>n>0)){
        // Max-flow network: node 0 is the source, 1–6 are units, 7–9 are depths and 10 is the
        // sink. Source→unit capacity is the unit count, unit→depth is the number of pool items of
        // that unit and depth, and depth→sink is the depth count.
        var cap=new int[11,11];var flow=new int[11,11];
        for(int u=1;u<=6;u++){cap[0,u]=plan.UnitCounts[u-1];for(int d=1;d<=3;d++)cap[u,6+d]=pool.Count(q=>q.Review.unit==u&&q.Review.dok==d);}
        for(int d=1;d<=3;d++)cap[6+d,10]=plan.DepthCounts[d-1];
        int amount=0;
        while(true){
            var prev=Enumerable.Repeat(-1,11).ToArray();var queue=new Queue<int>();prev[0]=0;queue.Enqueue(0);
            // Breadth-first search over residual capacity. Reverse edges carry negative flow, so
            // earlier assignments can be undone.
            while(queue.Count>0&&prev[10]<0){int a=queue.Dequeue();for(int b=1;b<11;b++)if(prev[b]<0&&cap[a,b]-flow[a,b]>0){prev[b]=a;queue.Enqueue(b);}}
            if(prev[10]<0)break;
            // The path's bottleneck is its smallest residual capacity.
            int route=int.MaxValue;for(int b=10;b!=0;b=prev[b])route=Math.Min(route,cap[prev[b],b]-flow[prev[b],b]);
            for(int b=10;b!=0;b=prev[b]){flow[prev[b],b]+=route;flow[b,prev[b]]-=route;}amount+=route;
        }
        // Full flow means every unit and depth target is met at once. For example, units 1 and 2
        // need 2 and 1, depths 1 and 2 need 2 and 1, and the pool has one unit-1 depth-1 item. The
        // flow routes unit 1 to depths 1 and 2 and unit 2 to depth 1, for 3 in total.
        if(amount!=plan.Count)throw new InvalidOperationException("لا يمكن تحقيق توزيع الوحدات والأعماق مع الأسئلة المستقلة المتاحة. عدّل توزيعك أو أرفق المحفزات اللازمة.");
        for(int u=1;u<=6;u++)for(int d=1;d<=3;d++){
            int need=flow[u,6+d];
            foreach(var q in pool.Where(q=>q.Review.unit==u&&q.Review.dok==d).OrderBy(q=>rng.Next())){
                if(need==0)break;
                if(!selected.Any(x=>Normalize(x.Review.prompt)==Normalize(q.Review.prompt))){selected.Add(q);need--;}
            }
            // The flow counts items, not distinct prompts, so removing duplicates can still leave
            // a cell short.
            if(need>0)throw new InvalidOperationException("لا يكفي عدد الأسئلة غير المكررة لهذا التوزيع.");
        }
    }else{
        for(int depth=1;depth<=3;depth++){
            // Without unit counts, only the three depth counts drive the selection.
            var candidates=pool.Where(q=>q.Review.dok==depth).OrderBy(q=>rng.Next()).ToList(); int need=plan.DepthCounts[depth-1];
            foreach(var q in candidates) { if (need == 0) break; if (!selected.Any(x => Normalize(x.Review.prompt) == Normalize(q.Review.prompt))) { selected.Add(q); need--; } }
            if (need > 0) throw new InvalidOperationException("الأسئلة المستقلة المتاحة للعمق " + depth + " لا تكفي للعدد المطلوب ضمن الصف والوحدات والنوع. خفّض العدد أو أرفق المحفزات المطلوبة.");
        }
    }
    // Stamping the current Revision lets ValidateDraft detect a draft from another bank version.
    var draft = new Draft { BankRevision = Revision, Plan = Store.Clone(plan) };
    foreach (var q in selected) draft.Questions.Add(Create(q, stimuli));
    // A generated draft must pass the same export checks as a hand-built one.
    ValidateDraft(draft, true); return draft;
}
/// <summary>
/// Options are cloned, and Correct defaults to 0 for non-choice questions. A blank-map skill item
/// takes its map image as the stimulus; other questions take the supplied stimulus, if any.
/// </summary>
public static DraftQuestion Create(Item q, IDictionary<string,string> stimuli) {
    var dq = new DraftQuestion {
        Id = q.Id,
        Prompt = AssessmentRules.Prompt(q.Raw),
        Answer = q.Raw.Answer,
        Options = q.Review.options != null ? (string[])q.Review.options.Clone() : new string[0],
        Correct = q.Review.correct_option_index ?? 0,
        SourceGrade = q.Review.grade, SourceDepth = q.Review.dok, SourceBookHash = q.BookHash,
        SourcePdfPages = q.Review.source_pdf_pages, SourcePrintedPages = q.Review.source_printed_pages,
        StimulusPng = AssessmentRules.IsSkill(q)&&q.Raw.Assessment.SkillAsset.Type=="blank_map"?AssessmentRules.MapImage(q,Store.Root):(stimuli != null && stimuli.ContainsKey(q.Id) ? stimuli[q.Id] : null)
    }; Freeze(dq,q); return dq;
}
public void ValidateDraft(Draft d, bool export) {
    // Swapping the cache in and restoring it in finally keeps memoized results from leaking past
    // this call.
    var previous=resolutionCache; resolutionCache=new Dictionary<DraftQuestion,Item>(); try {
    if(d==null||d.Format!="elrador-draft-v1"||d.Questions==null||d.Questions.Count>60)throw new InvalidDataException("مسودة غير صالحة.");
    ValidatePlan(d.Plan,export);
    // A draft from another bank revision is accepted only if every question carries its own
    // snapshot.
    if (d.BankRevision != Revision && d.Questions.Any(q => q.Snapshot == null)) throw new InvalidDataException("المسودة تخص إصداراً سابقاً أو مختلفاً من بنك الأسئلة. لم يتغير ملفك أو أسئلتك أو توزيعك. افتحها في نسخة معيار التي أنشأتها بها، أو أنشئ مسودة جديدة من البنك الحالي.");
    if (export && d.Questions.Count == 0) throw new InvalidOperationException("اختر أسئلة أولًا.");
    var ids = new HashSet<string>();
    foreach (var q in d.Questions) {
        var src = Resolve(q);
        // Every id must be unique and fall within the plan's units and kind.
        if (!ids.Add(q.Id) || !d.Plan.Units.Contains(src.Review.unit) || (d.Plan.Kind=="mcq"&&src.Review.type!="mcq") || (d.Plan.Kind=="essay"&&src.Review.type=="mcq")) throw new InvalidDataException("توجد أسئلة خارج الصف أو الوحدات أو النوع المختار، أو معرّفات مكررة.");
        if (q.SourceGrade != Grade || q.SourceDepth != src.Review.dok || q.SourceBookHash != src.BookHash || q.SourcePdfPages == null || !q.SourcePdfPages.SequenceEqual(src.Review.source_pdf_pages ?? new int[0]) || q.SourcePrintedPages == null || !q.SourcePrintedPages.SequenceEqual(src.Review.source_printed_pages ?? new int[0])) throw new InvalidDataException("هوية المصدر المحفوظة لا تطابق البنك المدقق؛ لا تعاد كتابة المصدر تلقائيًا.");
        if (string.IsNullOrWhiteSpace(q.Prompt) || string.IsNullOrWhiteSpace(q.Answer) || q.Prompt.Length>20000 || q.Answer.Length>30000) throw new InvalidDataException("نص السؤال أو الإجابة غير صالح.");
        if(src.Review.type=="mcq"){
            // The four options must be non-blank and distinct, and the answer text must equal the
            // chosen option.
            if(q.Options==null||q.Options.Length!=4||q.Options.Any(string.IsNullOrWhiteSpace)||q.Options.Distinct().Count()!=4||q.Correct<0||q.Correct>3||q.Options[q.Correct]!=q.Answer)throw new InvalidDataException("تحقق من بدائل الاختيار الأربعة والإجابة الصحيحة.");
        }
        if (q.StimulusPng != null && !Stimulus.Valid(q.StimulusPng, src.Review.source_stimulus_color_required)) throw new InvalidDataException("صورة المحفز غير صالحة أو لا تحقق شرط اللون.");
        // For export, a question needing a source stimulus must have one attached, unless it is a
        // skill item.
        if (export && src.Review.requires_source_stimulus && !AssessmentRules.IsSkill(src) && q.StimulusPng == null) throw new InvalidOperationException("يلزم إرفاق المحفز للسؤال " + q.Id + "؛ رقم الصفحة وحده لا يكفي.");
    }
    Blueprint.ValidateDraft(this,d,export);
    if (export) {
        // Manual selections must hit each unit count and each depth count exactly; these repeated
        // Resolve calls hit the cache.
        if (d.Plan.UnitCounts.Any(n => n > 0) && !Enumerable.Range(1, 6).All(u => d.Questions.Count(q => Resolve(q).Review.unit == u) == d.Plan.UnitCounts[u - 1])) throw new InvalidOperationException("الاختيار اليدوي لا يطابق توزيع الأسئلة على الوحدات.");
        if (!Enumerable.Range(1, 3).All(depth => d.Questions.Count(q => Resolve(q).Review.dok == depth) == d.Plan.DepthCounts[depth - 1])) throw new InvalidOperationException("الاختيار اليدوي لا يطابق أعداد الأعماق المحددة. عدّل الاختيار أو الإعدادات.");
    }
    } finally { resolutionCache=previous; }
}
}}
