/*
 * Builds and checks exam drafts against a teacher's distribution table, and supplies pieces for
 * Word export. Blueprint validates a plan's rows and totals, counts distinct eligible prompts per
 * unit, depth and kind key, and generates a draft: it filters the bank, checks availability per
 * key, selects with a seed and validates the result. ValidateDraft rechecks a draft, with stricter
 * checks when exporting. SharedExport builds WordprocessingML elements and adds images to an open
 * docx archive by updating its relationships and content types parts. The last classes are plain
 * data shapes for outcome sources and alignment mappings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;

namespace CalnoTro {
 public static class Blueprint {
  /// <summary>
  /// Any review type other than "mcq", timeline included, falls under the essay key.
  /// </summary>
  public static string Kind(Item q) { return q.Review.type == "mcq" ? "mcq" : "essay"; }
  /// <summary>
  /// Rows and items share the "unit:depth:kind" form, so unit 3, depth 2, essay gives "3:2:essay"
  /// on both sides and they can be matched by string.
  /// </summary>
  public static string Key(BlueprintRow r) { return r.Unit + ":" + r.Depth + ":" + r.Kind; }
  private static string Key(Item q) { return q.Review.unit + ":" + q.Review.dok + ":" + Kind(q); }
  /// <summary>
  /// Drops whitespace and punctuation, so prompts that differ only in spacing or marks give the
  /// same key and count once in Available.
  /// </summary>
  private static string PromptKey(Item q) { return new string(q.Review.prompt.Where(c => !char.IsWhiteSpace(c) && !char.IsPunctuation(c)).ToArray()); }
  /// <summary>
  /// A null Rows passes unchecked; counts adds the non-empty and mode-total checks.
  /// </summary>
  public static void Validate(Plan p, bool counts) {
   if (p.Rows == null) return;
   // Each row needs a unit from 1 to 6 that is also in p.Units, a depth from 1 to 3, a count from
   // 1 to 60 and kind mcq or essay; there may be at most 60 rows, and their counts may sum to at
   // most 60.
   if (p.Rows.Length > 60 || p.Rows.Any(r => r == null || r.Unit < 1 || r.Unit > 6 || !p.Units.Contains(r.Unit) || r.Depth < 1 || r.Depth > 3 || r.Count < 1 || r.Count > 60 || (r.Kind != "mcq" && r.Kind != "essay")) || p.Rows.Sum(r => r.Count) > 60) throw new InvalidOperationException("كل صف توزيع يحدد وحدة مختارة ونوعاً وعمقاً من 1 إلى 3 وعدداً من 1 إلى 60. المجموع لا يتجاوز 60.");
   // Stored per-depth and per-unit totals must equal the row sums, so DepthCounts needs three
   // entries and UnitCounts six; a mismatch throws instead of being corrected.
   if (!Enumerable.Range(1, 3).All(d => p.DepthCounts[d - 1] == p.Rows.Where(r => r.Depth == d).Sum(r => r.Count)) || !Enumerable.Range(1, 6).All(u => p.UnitCounts[u - 1] == p.Rows.Where(r => r.Unit == u).Sum(r => r.Count))) throw new InvalidOperationException("إجماليات التوزيع لا تطابق صفوف المعلم؛ لم تُعدّل تلقائياً.");
   if (counts) {
    if (p.Rows.Length == 0) throw new InvalidOperationException("أضف صفاً إلى جدول التوزيع، وحدد الوحدة والنوع والعمق والعدد.");
    // The essay count is p.Count minus the mcq sum, so p.Count must agree with the rows.
    int mc = p.Rows.Where(r => r.Kind == "mcq").Sum(r => r.Count), sub = p.Count - mc;
    // Midterm needs 12 questions and every other non-general mode 20, split evenly, e.g. 6 mcq and
    // 6 essay.
    if (p.Mode != "general" && (p.Count != (p.Mode == "midterm" ? 12 : 20) || mc != sub)) throw new InvalidOperationException(p.Mode == "midterm" ? "منتصف الفصل: حدد 6 اختيار و6 مقالية؛ المجموع 30 درجة." : "نهاية الفصل: حدد 10 اختيار و10 مقالية؛ المجموع 50 درجة.");
   }
  }
  public static bool Eligible(Item q) {
   // An mcq needs four distinct non-blank options already in ascending ChoiceOrder.Length order:
   // lengths 3,5,5,8 pass, 5,3,5,8 fail. Other items are eligible when AssessmentRules.Validate
   // does not throw.
   if (q.Review.type == "mcq") return q.Raw.Options != null && q.Raw.Options.Length==4 && q.Raw.Options.All(x => !string.IsNullOrWhiteSpace(x)) && q.Raw.Options.Distinct().Count()==4 && q.Raw.Options.Select(ChoiceOrder.Length).SequenceEqual(q.Raw.Options.Select(ChoiceOrder.Length).OrderBy(x => x));
   try { AssessmentRules.Validate(q); return true; } catch { return false; }
  }
  /// <summary>
  /// Counts distinct normalized prompts rather than items, so two items with the same prompt give
  /// an availability of one.
  /// </summary>
  public static int Available(IEnumerable<Item> pool, BlueprintRow row) { return pool.Where(q => Key(q) == Key(row) && Eligible(q)).Select(PromptKey).Distinct().Count(); }
  public static void ValidateDraft(Bank b, Draft d, bool export) {
   if (d.Plan.Rows == null) return; Validate(d.Plan, export);
   // Rows with the same key are summed: two "1:1:mcq" rows of 2 and 3 allow 5.
   var want = d.Plan.Rows.GroupBy(Key).ToDictionary(g => g.Key, g => g.Sum(r => r.Count));
   // Outside export a draft may stay below a key's quota, but never above it or under a key
   // missing from the table.
   foreach (var g in d.Questions.Select(q => b.Resolve(q)).GroupBy(Key)) if (!want.ContainsKey(g.Key) || g.Count() > want[g.Key]) throw new InvalidOperationException("أسئلة المسودة تخالف الوحدة أو النوع أو العمق أو العدد في جدول المعلم.");
   // On export, mcq options must be in ascending length order, and essay prompts and answers must
   // equal the bank text. Essays are always revalidated, and blank-map skill items must carry the
   // image MapImage builds from Store.Root.
   foreach (var x in d.Questions) { var q = b.Resolve(x); if (q.Review.type == "mcq" && export && !x.Options.Select(ChoiceOrder.Length).SequenceEqual(x.Options.Select(ChoiceOrder.Length).OrderBy(y => y))) throw new InvalidOperationException("رتب بدائل الاختيار تصاعدياً بالطول مع الحفاظ على مفتاح الإجابة."); if (q.Review.type != "mcq") { AssessmentRules.Validate(q); if (export && (x.Answer != q.Raw.Answer || x.Prompt != AssessmentRules.Prompt(q.Raw))) throw new InvalidOperationException("تغير السؤال المقالي أو إجابته الموثقة؛ استعد السؤال من البنك قبل التصدير لضمان النص الحرفي والتصحيح."); } if (AssessmentRules.IsSkill(q) && q.Raw.Assessment.SkillAsset.Type=="blank_map" && x.StimulusPng != AssessmentRules.MapImage(q, Store.Root)) throw new InvalidOperationException("الخريطة المحفوظة لا تطابق الأصل الموثق."); }
   // Export demands the exact count for every key, not just no more than it.
   if (export) foreach (var entry in want) if (d.Questions.Count(q => Key(b.Resolve(q)) == entry.Key) != entry.Value) throw new InvalidOperationException("أعداد المسودة لا تطابق كل صفوف جدول التوزيع.");
   // Export needs at least one skill question among the selected items.
   if (export && !d.Questions.Any(q => AssessmentRules.IsSkill(b.Resolve(q)))) throw new InvalidOperationException("يلزم سؤال خريطة أو خط زمني من الوحدات المختارة ضمن صف مقالي عمق 2. أضف صفاً مناسباً أو عدل التوزيع؛ لن يضاف سؤال خارج الجدول.");
  }
  public static Draft Generate(Bank b, Plan p, int seed, IDictionary<string, string> stimuli) {
   // The licence gate runs before any bank or plan work.
   ElradorLicensing.Gate.Require();
   b.ValidatePlan(p, true); Validate(p, true);
   var qualified = b.Filter(p, true, stimuli).Where(Eligible).ToArray();
   foreach (var g in p.Rows.GroupBy(Key)) {
    // Compound items are left out unless the plan allows them; need sums all rows of the key.
    int avail = Available(qualified.Where(q => p.AllowCompound || !QuestionSelection.Compound(q)), g.First()), need = g.Sum(r => r.Count);
    if (avail < need) throw new InvalidOperationException("الوحدة " + g.First().Unit + " / " + (g.First().Kind == "mcq" ? "اختيار" : "مقالي") + " / عمق " + g.First().Depth + ": المطلوب " + need + "، المتاح " + QuestionSelection.Availability(qualified, g.First()) + ". " + (p.AllowCompound ? "عدّل التوزيع بنفسك أو اختر مصدراً آخر." : "المركّب غير مسموح في التوليد الحالي. يمكنك السماح به صراحةً أو تعديل التوزيع؛ لم تتغير الحصص."));
   }
   // A null result means no selection met every quota.
   var selectedQuestions = QuestionSelection.Select(b, p, qualified, seed);
   if (selectedQuestions == null) throw new InvalidOperationException("لا يمكن تحقيق الحصص الدقيقة مع سؤال مهارة واحد على الأقل ومنع تكرار النص. " + (p.AllowCompound ? "راجع حصص التوزيع والمصادر." : "يمكنك السماح بالمركّب صراحةً أو مراجعة الحصص والمصادر. لم تتغير المسودة.") + "\r\n" + string.Join(" | ", p.Rows.GroupBy(Key).Select(g => "و" + g.First().Unit + " / " + g.First().Kind + " / عمق " + g.First().Depth + ": " + QuestionSelection.Availability(qualified, g.First()))));
   // Each selected item becomes a draft question with the given stimuli, under the bank revision
   // and a plan taken through Store.Clone.
   var d = new Draft { BankRevision = b.Revision, Plan = Store.Clone(p), Questions = selectedQuestions.Select(q => Bank.Create(q, stimuli)).ToList() };
   // Arrangement comes before the final check, so the arranged draft is what ValidateDraft sees.
   if (p.Mode != "general") FinalTemplate.Arrange(b, d);
   b.ValidateDraft(d, true);
   return d;
  }
 }
 public static class SharedExport {
  static readonly XNamespace W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main", REL = "http://schemas.openxmlformats.org/package/2006/relationships", CT = "http://schemas.openxmlformats.org/package/2006/content-types";
  public static string Outcome(Item item) {
   // Teacher-authored items show the personal notice instead of an outcome.
   return !item.TeacherAuthored ? OutcomeAlignment.Display(item) : PersonalRules.Notice;
  }
  public static string Outcome(Item item, DraftQuestion selected) {
   // An edited selection also falls back to the notice, even for a bank item.
   return !item.TeacherAuthored && !selected.Edited ? OutcomeAlignment.Display(item) : PersonalRules.Notice;
  }
  public static string GuidePrompt(Item item, DraftQuestion selected) {
   // Appends the given dates, joined with an Arabic comma, only when the timeline has at least one
   // date.
   return selected.Prompt + ((item.Raw.Skill == "timeline" || item.Review.type == "timeline") && item.Raw.TimelineDates != null && item.Raw.TimelineDates.Length != 0 ? " — الأزمنة المعطاة: " + string.Join("، ", item.Raw.TimelineDates) : "");
  }
  public static string StudentPrompt(Item item, DraftQuestion selected) {
   Assessment a = item.Raw.Assessment;
   // Only comparison items with positive points and exactly two sections change; the rest use the
   // draft prompt.
   if (item.Raw.ComparisonPoints <= 0 || a == null || a.Sections.Length != 2) return selected.Prompt;
   // Without sections the raw item text comes before part a; part b comes from ComparisonBlocks.
   return !AssessmentRules.HasSections(item.Raw) ? item.Raw.Text + "\nأ) " + a.Sections[0].Text : "أ) " + a.Sections[0].Text;
  }
  public static IEnumerable<XElement> ComparisonBlocks(Item item, bool answers) {
   yield return GradeExport.Comparison(item, answers);
   Assessment a = item.Raw.Assessment;
   // Only the student copy gets part b and a dotted line for the answer.
   if (!answers && a != null && a.Sections.Length == 2) {
    yield return GradeExport.P("ب) " + a.Sections[1].Text, true, true, 26);
    yield return GradeExport.P("........................................................................", false, false, 26);
   }
  }
  public static XElement Timeline(Item item) {
   string[] slots = item.Raw.TimelineDates;
   // Row one holds numbered dates and row two blank lines, one cell per date, although the grid
   // declares three 2800-wide columns. bidiVisual lays the table out right to left.
   return new XElement(W + "tbl", new XElement(W + "tblPr", new XElement(W + "bidiVisual"), new XElement(W + "tblW", new XAttribute(W + "w", "8400"), new XAttribute(W + "type", "dxa")), new XElement(W + "tblBorders", new[] { "top", "bottom", "insideV" }.Select(n => new XElement(W + n, new XAttribute(W + "val", "single"), new XAttribute(W + "sz", "6"))))), new XElement(W + "tblGrid", Enumerable.Range(0, 3).Select(i => new XElement(W + "gridCol", new XAttribute(W + "w", "2800")))), new[] { false, true }.Select(blank => new XElement(W + "tr", new XElement(W + "trPr", new XElement(W + "cantSplit")), slots.Select((slot, i) => new XElement(W + "tc", new XElement(W + "tcPr", new XElement(W + "tcW", new XAttribute(W + "w", "2800"), new XAttribute(W + "type", "dxa"))), GradeExport.P(blank ? "........................" : (i + 1) + ") " + slot, false, false, 24))))));
  }
  public static XElement MarkBox() {
   // A one-cell bordered box, 900 wide, holding "/ 3".
   return new XElement(W + "tbl", new XElement(W + "tblPr", new XElement(W + "bidiVisual"), new XElement(W + "tblW", new XAttribute(W + "w", "900"), new XAttribute(W + "type", "dxa")), new XElement(W + "tblBorders", new[] { "top", "left", "bottom", "right" }.Select(n => new XElement(W + n, new XAttribute(W + "val", "single"), new XAttribute(W + "sz", "6"))))), new XElement(W + "tblGrid", new XElement(W + "gridCol", new XAttribute(W + "w", "900"))), new XElement(W + "tr", new XElement(W + "tc", new XElement(W + "tcPr", new XElement(W + "tcW", new XAttribute(W + "w", "900"), new XAttribute(W + "type", "dxa"))), GradeExport.P("/ 3", false, false, 22))));
  }
  static XDocument Read(ZipArchive z, string path) { using (var s = z.GetEntry(path).Open()) return SafeDocuments.Xml(s); }
  /// <summary>
  /// Replaces a part by deleting its entry and creating a new one under the same path.
  /// </summary>
  static void Save(ZipArchive z, string path, XDocument doc) { z.GetEntry(path).Delete(); using (var s = z.CreateEntry(path).Open()) doc.Save(s); }
  public static XElement AddImage(ZipArchive z, string png, int id) {
   // For id 2 this gives "elradorSkill2" and "word/media/elrador-skill-2.png". The relationship target
   // is relative to the word folder.
   string rid = "elradorSkill" + id, part = "media/elrador-skill-" + id + ".png"; byte[] bytes = Convert.FromBase64String(png);
   var rels = Read(z, "word/_rels/document.xml.rels");
   // The duplicate check runs before any media is written, so a clash leaves the archive
   // unchanged.
   if (rels.Root.Elements().Any(e => (string)e.Attribute("Id") == rid)) throw new InvalidDataException("Image relationship collision");
   using (var s = z.CreateEntry("word/" + part).Open()) s.Write(bytes, 0, bytes.Length);
   rels.Root.Add(new XElement(REL + "Relationship", new XAttribute("Id", rid), new XAttribute("Type", "http://schemas.openxmlformats.org/officeDocument/2006/relationships/image"), new XAttribute("Target", part)));
   Save(z, "word/_rels/document.xml.rels", rels);
   // The png default is added only once; later images leave the content types part untouched.
   var ct = Read(z, "[Content_Types].xml"); if (!ct.Root.Elements(CT + "Default").Any(e => (string)e.Attribute("Extension") == "png")) { ct.Root.Add(new XElement(CT + "Default", new XAttribute("Extension", "png"), new XAttribute("ContentType", "image/png"))); Save(z, "[Content_Types].xml", ct); }
   // The returned paragraph refers to the image by the relationship id just added.
   return GradeExport.ImageParagraph(rid, id, bytes);
  }
 }
 /// <summary>
 /// Plain public fields hold outcome sources, their outcomes and the links from questions to
 /// outcomes.
 /// </summary>
 public class OutcomeSource { public string libraryFileId, filename, sha256, academicYear; public int grade, semester, pageCount; }
 public class SourceOutcome { public string outcomeId, strand, code, text; public int unit, sourcePage; }
 public class OutcomeSourceCatalog : OutcomeSource { public SourceOutcome[] outcomes; }
 public class OutcomeLink { public string questionId, alignment, scopeExplanation, displayLabel, questionSha256; public int unit; public string[] outcomeIds, candidateOutcomeIds; public SourceOutcome[] outcomes; public bool fullOutcomeAchievementClaimAllowed; }
 public class AlignmentBank { public string sha256; public int questionCount; }
 public class OutcomeMapping { public OutcomeSource source; public AlignmentBank bank; public OutcomeLink[] questions; }
}
