/*
 * Checks the grading data attached to bank questions, draws numbered markers onto blank-map
 * images, and builds prompt and marking-guide text. Validate requires a fixed three-mark scheme,
 * checking answer-point sources, scoring, optional sections, comparison layouts and timeline or
 * map skill assets. MapImage depends on that validation, because it reads the skill asset without
 * null checks. It either returns a verified embedded map or renders and caches a PNG taken from
 * under the root's grades folder. Equivalent compares two assessments structurally after a JSON
 * round trip.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Path = System.IO.Path;

namespace CalnoTro
{
    public static class AssessmentRules
    {
        /// <summary>
        /// Both assessments are serialized and deserialized into generic object graphs, so Same
        /// compares their content and not the references.
        /// </summary>
        public static bool Equivalent(Assessment a, Assessment b)
        {
            return Same(Store.Json.DeserializeObject(Store.Json.Serialize(a)),
                Store.Json.DeserializeObject(Store.Json.Serialize(b)));
        }

        /// <summary>
        /// Dictionaries must have the same count, and each key must be present on both sides with a
        /// Same value; key order is ignored. Arrays compare element by element, in order. Any other
        /// value that is not a string or bool is converted to decimal, so an int 3 and a double 3.0
        /// compare equal.
        /// </summary>
        private static bool Same(object a, object b)
        {
            // Two nulls are equal, and one null against a non-null value is not.
            if (a == null || b == null) { return a == b; }
            var ad = a as IDictionary<string, object>;
            var bd = b as IDictionary<string, object>;
            // A dictionary against a non-dictionary returns false here instead of falling through
            // to the scalar checks.
            if (ad != null || bd != null)
            {
                return ad != null && bd != null && ad.Count == bd.Count && ad.All(
                    k => bd.ContainsKey(k.Key) && Same(k.Value, bd[k.Key]));
            }
            var aa = a as object[];
            var ba = b as object[];
            if (aa != null || ba != null)
            {
                return aa != null && ba != null && aa.Length == ba.Length &&
                    aa.Select((v, i) => Same(v, ba[i])).All(v => v);
            }
            // A string or bool never equals a number, so "3" against 3 is false.
            if (a is string || b is string || a is bool || b is bool) { return a.Equals(b); }
            return Convert.ToDecimal(a, CultureInfo.InvariantCulture) ==
                Convert.ToDecimal(b, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Every rule in Validate goes through this check, so the first broken rule throws and
        /// stops validation.
        /// </summary>
        private static void Check(bool ok, string reason)
        {
            if (!ok) { throw new InvalidDataException("بيانات التصحيح: " + reason); }
        }

        /// <summary>
        /// Expects q.Raw to be non-null.
        /// </summary>
        public static bool IsSkill(Item q)
        {
            return q.Raw.Assessment != null && q.Raw.Assessment.SkillAsset != null;
        }

        public static void Validate(Item item)
        {
            Question q = item.Raw;
            Assessment a = q.Assessment;
            // Multiple-choice items must have no assessment, and nothing else is checked for them.
            if (item.Review.type == "mcq") { Check(a == null, "لا يلزم تصحيح مقالي للاختيار."); return; }
            Check(a != null, "يلزم تصحيح موثق من الكتاب للسؤال " + q.Id);
            Check(a.Version == 1 && a.Marks == 3m, "كل سؤال مقالي ثلاث درجات.");
            Check(q.AnswerPoints != null && q.AnswerPoints.Length > 0 &&
                q.AnswerPoints.All(x => !string.IsNullOrWhiteSpace(x)), "نقاط إجابة ناقصة.");
            // The answer text must equal the points joined by newlines; for example, the points
            // "x" and "y" require the answer "x\ny".
            Check(q.Answer == string.Join("\n", q.AnswerPoints), "نص الإجابة لا يطابق النقاط الحرفية.");
            AnswerPointSource[] sources = a.AnswerPointSources;
            // Each answer point needs one source, at the same position and with the same text.
            // Teacher-authored points must be non-verbatim and carry the PersonalRules notice.
            // Book points must be verbatim, and both their page numbers must appear in the
            // review's page lists; a null list counts as empty and fails.
            Check(sources != null && sources.Length == q.AnswerPoints.Length, "توثيق كل نقطة مطلوب.");
            for (int i = 0; i < sources.Length; i++)
            {
                AnswerPointSource s = sources[i];
                Check(s != null && s.Text == q.AnswerPoints[i] && (item.TeacherAuthored
                    ? !s.Verbatim && s.Verification == PersonalRules.Notice
                    : s.Verbatim && s.PrintedPage > 0 && s.PdfPage > 0 &&
                        !string.IsNullOrWhiteSpace(s.Verification) &&
                        (item.Review.source_pdf_pages ?? new int[0]).Contains(s.PdfPage) &&
                        (item.Review.source_printed_pages ?? new int[0]).Contains(s.PrintedPage)),
                    "مصدر نقطة الإجابة " + (i + 1) + " غير مكتمل.");
            }
            ScoringPoint[] points = a.Scoring;
            // Scoring needs one entry per answer point with positive marks, an in-range index and
            // distinct indices, so each point is scored exactly once, and the marks must total 3.
            Check(points != null && points.Length == q.AnswerPoints.Length &&
                points.All(s => s != null && s.Marks > 0m && s.AnswerPointIndex >= 0 &&
                    s.AnswerPointIndex < q.AnswerPoints.Length) &&
                points.Select(s => s.AnswerPointIndex).Distinct().Count() == points.Length &&
                points.Sum(s => s.Marks) == 3m, "سلم الدرجات يجب أن يغطي الإجابات ويجمع ثلاث درجات.");
            // An empty array means the question has no sections; null is rejected.
            Check(a.Sections != null, "حدد الأجزاء أو قائمة فارغة.");
            if (q.ComparisonPoints > 0)
            {
                // One compared aspect requires depth 2, and two aspects require depth 3.
                Check(q.ComparisonPoints <= 2 && q.Depth == (q.ComparisonPoints == 1 ? 2 : 3), "وجه واحد عمق ثان ووجهان عمق ثالث.");
                string[] compared = q.ComparisonAnswers.SelectMany(x => x).ToArray();
                // The flattened comparison cells must open the answer points, in the same order.
                Check(compared.SequenceEqual(q.AnswerPoints.Take(compared.Length)), "احتفظ بجميع خلايا المقارنة مرتبة.");
                if (a.Sections.Length == 0)
                {
                    // Without sections, the cells are the whole answer. With one aspect, the two
                    // cells score 1.5 each. With two aspects, indices 0 and 1 score 1 and the rest
                    // 0.5, so four cells give 1+1+0.5+0.5=3.
                    Check(q.AnswerPoints.Length == compared.Length &&
                        points.All(v => v.Marks == (q.ComparisonPoints == 1 ? 1.5m : (v.AnswerPointIndex < 2 ? 1m : 0.5m))),
                        "سلم المقارنة لا يطابق توزيع الدرجات المعتمد.");
                }
                else
                {
                    // A comparison with sections has two cells and one related point, each worth
                    // 1.
                    Check(q.ComparisonPoints == 1 && q.AnswerPoints.Length == 3 && points.All(v => v.Marks == 1m),
                        "المقارنة المركبة: خليتان بدرجتين ونقطة مرتبطة بدرجة.");
                }
            }
            else if (a.Sections.Length == 0)
            {
                // A plain question without sections needs three distinct points worth 1 each.
                Check(q.AnswerPoints.Length == 3 && q.AnswerPoints.Distinct().Count() == 3 &&
                    points.All(s => s.Marks == 1m), "يلزم ثلاث نقاط متميزة لكل منها درجة.");
            }
            if (a.Sections.Length > 0)
            {
                // The sections must be exactly two, with the fixed labels in order, worth 2 and 1.
                Check(a.Sections.Length == 2 && a.Sections[0] != null && a.Sections[1] != null &&
                    a.Sections[0].Label == "أ" && a.Sections[1].Label == "ب" &&
                    a.Sections[0].Marks == 2m && a.Sections[1].Marks == 1m, "أ جزآن بدرجتين ودرجة واحدة.");
                List<int> assigned = new List<int>();
                foreach (AssessmentSection s in a.Sections)
                {
                    Check(!string.IsNullOrWhiteSpace(s.Text) && s.AnswerPointIndices != null &&
                        s.AnswerPointIndices.Length > 0 && s.AnswerPointIndices.All(
                        i => i >= 0 && i < q.AnswerPoints.Length), "جزء غير مكتمل.");
                    // The marks of the scoring entries whose index belongs to the section must add
                    // up to the section's marks.
                    Check(points.Where(x => s.AnswerPointIndices.Contains(x.AnswerPointIndex)).Sum(
                        x => x.Marks) == s.Marks, "درجات الجزء لا تطابق نقاطه.");
                    assigned.AddRange(s.AnswerPointIndices);
                }
                // The equal count and distinct indices mean every answer point belongs to exactly
                // one section.
                Check(assigned.Count == q.AnswerPoints.Length && assigned.Distinct().Count() == assigned.Count,
                    "الأجزاء تتداخل أو لا تغطي الإجابة.");
                if (q.ComparisonPoints > 0)
                {
                    // For comparisons, the first section must hold the two cells (indices 0 and 1)
                    // and the second the related point (index 2).
                    Check(a.Sections[0].AnswerPointIndices.SequenceEqual(new[] { 0, 1 }) &&
                        a.Sections[1].AnswerPointIndices.SequenceEqual(new[] { 2 }),
                        "جزء المقارنة يجب أن يربط الخليتين، ثم النقطة المرتبطة.");
                }
            }
            SkillAsset skill = a.SkillAsset;
            if (skill == null)
            {
                // Without a skill asset, neither the question nor the review may claim a map or
                // timeline skill.
                Check(q.Skill != "map" && q.Skill != "timeline" && item.Review.type != "map" &&
                    item.Review.type != "timeline", "بيانات المهارة ناقصة.");
                return;
            }
            Check(q.Kind == "essay" && q.Depth == 2 && q.ComparisonPoints == 0 &&
                a.Sections.Length == 0 && skill.AnswerKey != null &&
                skill.AnswerKey.SequenceEqual(q.AnswerPoints) && skill.AnswerKey.Length == 3,
                "المهارة عمق ثان وثلاث إجابات.");
            // Teacher-authored skills may list no pages, but every listed page must be among the
            // review's PDF pages.
            Check(skill.SourcePages != null && (item.TeacherAuthored || skill.SourcePages.Length > 0) &&
                skill.SourcePages.All(p => (item.Review.source_pdf_pages ?? new int[0]).Contains(p)),
                "صفحات المهارة غير موثقة.");
            if (skill.Type == "timeline")
            {
                // A timeline has no image, hash or spots, and its three non-blank slots must equal
                // the question's timeline dates.
                Check(q.Skill == "timeline" && skill.StudentAsset == null &&
                    skill.StudentAssetSha256 == null && (skill.NumberedSpots == null || skill.NumberedSpots.Length == 0) &&
                    skill.Slots != null && skill.Slots.Length == 3 &&
                    skill.Slots.All(x => !string.IsNullOrWhiteSpace(x)) &&
                    skill.Slots.SequenceEqual(q.TimelineDates ?? new string[0]), "الخط الزمني يتطلب ثلاثة مواضع مطابقة.");
                return;
            }
            // Anything that is not a timeline must be a blank map for a map skill, with no slots
            // and three spots.
            Check(skill.Type == "blank_map" && q.Skill == "map" && (skill.Slots == null || skill.Slots.Length == 0) &&
                skill.NumberedSpots != null && skill.NumberedSpots.Length == 3,
                "خريطة غير مكتملة.");
            // Coordinates are fractions of the image size in [0,1]. The distinct numbers, each
            // between 1 and 3, mean that 1, 2 and 3 each appear once.
            Check(skill.NumberedSpots.All(s => s != null && s.Number >= 1 && s.Number <= 3 &&
                    !double.IsNaN(s.X) && !double.IsNaN(s.Y) && s.X >= 0 && s.X <= 1 &&
                    s.Y >= 0 && s.Y <= 1) &&
                skill.NumberedSpots.Select(s => s.Number).Distinct().Count() == 3,
                "مواضع الخريطة يجب أن تحمل 1 و2 و3.");
        }

        /// <summary>
        /// Maps the file path, image hash and spot digest to rendered base64 PNGs. It is shared
        /// across calls, guarded by locking on itself, and emptied entirely once it reaches 32
        /// entries.
        /// </summary>
        private static readonly Dictionary<string, string> mapCache = new Dictionary<string, string>();

        /// <summary>
        /// Returns null for non-map skills. The caller must ensure Assessment and SkillAsset are
        /// non-null.
        /// </summary>
        public static string MapImage(Item item, string root)
        {
            SkillAsset skill = item.Raw.Assessment.SkillAsset;
            if (skill.Type != "blank_map") { return null; }
            if (item.EmbeddedMap != null)
            {
                // A saved snapshot map must pass Stimulus.Valid and match its stored digest. It is
                // returned as stored, without drawing markers.
                if (!Stimulus.Valid(item.EmbeddedMap, false) ||
                    PersonalRules.Digest(item.EmbeddedMap) != item.EmbeddedMapHash)
                {
                    throw new InvalidDataException("تغيرت خريطة اللقطة المحفوظة.");
                }
                return item.EmbeddedMap;
            }
            // The trailing separator stops the prefix check below from accepting a sibling folder
            // such as "grades2".
            string gradesRoot = Path.GetFullPath(Path.Combine(root, "grades")) +
                Path.DirectorySeparatorChar;
            // Empty paths, rooted paths, paths containing a colon, and paths with "." or ".."
            // segments are rejected, with both slash styles normalized.
            if (string.IsNullOrWhiteSpace(skill.StudentAsset) || Path.IsPathRooted(skill.StudentAsset) ||
                skill.StudentAsset.IndexOf(':') >= 0 || skill.StudentAsset
                .Replace('\\', '/').Split('/').Any(s => s == ".." || s == "."))
            {
                throw new InvalidDataException("مسار خريطة غير آمن.");
            }
            string path = Path.GetFullPath(Path.Combine(gradesRoot, skill.StudentAsset));
            // The resolved path must still lie under the grades folder, be an existing .png file,
            // and hash to the recorded SHA-256.
            if (!path.StartsWith(gradesRoot, StringComparison.OrdinalIgnoreCase) ||
                !path.EndsWith(".png", StringComparison.OrdinalIgnoreCase) ||
                !File.Exists(path) || Bank.Hash(path) != skill.StudentAssetSha256)
            {
                throw new InvalidDataException("صورة الخريطة مفقودة أو بصمتها غير صحيحة.");
            }
            // Including the spot digest means that moving a spot renders again instead of reusing
            // a cached image.
            string key = path + ":" + skill.StudentAssetSha256 + ":" + PersonalRules.ObjectHash(skill.NumberedSpots);
            lock (mapCache) { string cached; if (mapCache.TryGetValue(key, out cached)) { return cached; } }
            // Stimulus.Load gives base64 text, which is decoded to bytes for Bitmap.
            using (MemoryStream input = new MemoryStream(Convert.FromBase64String(Stimulus.Load(path))))
            using (Bitmap bitmap = new Bitmap(input))
            using (Graphics g = Graphics.FromImage(bitmap))
            using (Font font = new Font("Arial", Math.Max(12f, bitmap.Width / 45f), FontStyle.Bold))
            using (MemoryStream buffer = new MemoryStream())
            {
                foreach (NumberedSpot spot in skill.NumberedSpots)
                {
                    string label = spot.Number.ToString(CultureInfo.InvariantCulture);
                    SizeF size = g.MeasureString(label, font);
                    // The label is centered on the spot, then clamped inside the image. For
                    // example, width 1000, X 0.99 and label width 30 give 975, which is clamped to
                    // 970.
                    float x = Math.Max(0f, Math.Min(bitmap.Width - size.Width,
                        (float)(spot.X * bitmap.Width - size.Width / 2)));
                    float y = Math.Max(0f, Math.Min(bitmap.Height - size.Height,
                        (float)(spot.Y * bitmap.Height - size.Height / 2)));
                    // A white ellipse padded by 2px behind each number keeps it readable over the
                    // map.
                    g.FillEllipse(Brushes.White, x - 2, y - 2, size.Width + 4, size.Height + 4);
                    g.DrawString(label, font, Brushes.Black, x, y);
                }
                bitmap.Save(buffer, ImageFormat.Png);
                string image = Convert.ToBase64String(buffer.ToArray());
                lock (mapCache) { if (mapCache.Count >= 32) { mapCache.Clear(); } mapCache[key] = image; }
                return image;
            }
        }

        public static bool HasSections(Question q)
        {
            // Whitespace is stripped from both sides before the containment test. The test is true
            // when Sections is empty, and it assumes Sections is non-null.
            return q.Assessment != null && q.Assessment.Sections.All(part =>
                new string(q.Text.Where(c => !char.IsWhiteSpace(c)).ToArray())
                    .Contains(new string(part.Text.Where(c => !char.IsWhiteSpace(c)).ToArray())));
        }

        public static string Prompt(Question q)
        {
            Assessment a = q.Assessment;
            // Section lines are added only when sections exist and their text is not already part
            // of the question text.
            if (a == null || a.Sections == null || a.Sections.Length == 0 || HasSections(q)) { return q.Text; }
            return q.Text + "\n" + string.Join("\n", a.Sections.Select(s => s.Label + ") " + s.Text));
        }

        public static string Guide(Question q)
        {
            Assessment a = q.Assessment;
            if (a == null) { return q.Answer; }
            // Points appear in index order, each with its marks formatted to at most two decimals,
            // so 1.5 shows as "1.5" and 1 shows as "1".
            string points = string.Join("\n", a.Scoring.OrderBy(s => s.AnswerPointIndex)
                .Select(s => q.AnswerPoints[s.AnswerPointIndex] + " [" + s.Marks.ToString("0.##", CultureInfo.InvariantCulture) + " درجة]"));
            return points + (a.Sections.Length == 2 ? "\nتوزيع الأجزاء: أ = 2، ب = 1" : "");
        }
    }

    /// <summary>
    /// Plain data row holding a unit, depth, count and kind, with no behavior.
    /// </summary>
    public class BlueprintRow
    {
        public int Unit, Depth, Count;
        public string Kind;
    }
}
