using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace CalnoTro
{
    public static class MidtermTemplate
    {
        /// <summary>
        /// Runs the bank's draft check and the plan metadata check, then requires midterm mode,
        /// exactly twelve questions and a fixed pattern of question types.
        /// </summary>
        public static void Validate(Bank bank, Draft d)
        {
            bank.ValidateDraft(d, true);
            FinalTemplate.Metadata(d.Plan);
            if (d.Plan.Mode != "midterm" || d.Questions.Count != 12)
                throw new InvalidOperationException("قالب منتصف الفصل يتطلب 12 سؤالاً: 6 اختيار و6 مقالية، بإجمالي 30 درجة. لن تتغير الأعداد تلقائياً.");
            // Position i must be multiple choice exactly when i % 4 < 2, so the order is two MCQs
            // then two others, repeated three times. For example, i=5 gives 1 and must be an MCQ,
            // while i=6 gives 2 and must not be.
            for (int i = 0; i < 12; ++i) if ((bank.Resolve(d.Questions[i]).Review.type == "mcq") != (i % 4 < 2))
                throw new InvalidOperationException("ترتيب منتصف الفصل: اختيار، اختيار، مقالي، مقالي في ثلاث مجموعات. استخدم ترتيب أسئلة قالب الاختبار وراجع النتيجة.");
        }
        static readonly XNamespace W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
        static readonly XNamespace R = "http://schemas.openxmlformats.org/package/2006/relationships";
        static readonly XNamespace CT = "http://schemas.openxmlformats.org/package/2006/content-types";
        static XDocument Read(ZipArchive z, string name) { using (Stream s = z.GetEntry(name).Open()) return SafeDocuments.Xml(s); }
        /// <summary>
        /// The zip entry is deleted and created again rather than overwritten in place, so the new
        /// XML fully replaces the old content.
        /// </summary>
        static void Write(ZipArchive z, string name, XDocument doc) { z.GetEntry(name).Delete(); using (Stream s = z.CreateEntry(name).Open()) doc.Save(s, SaveOptions.DisableFormatting); }
        /// <summary>
        /// Returns the outcome text for the guide's outcome column. Teacher-authored or edited
        /// items get a fixed label. An item with no link falls back to SharedExport.Outcome, an
        /// "unmapped" link gives an empty string, and a "partial" link is prefixed with a marker
        /// before its "code — text" lines.
        /// </summary>
        static string GuideOutcome(Item item, DraftQuestion q)
        {
            if (item.TeacherAuthored || q.Edited) return "من إعداد المعلم";
            OutcomeLink link = item.OutcomeLink;
            if (link == null) return SharedExport.Outcome(item, q);
            if (link.alignment == "unmapped") return "";
            return (link.alignment == "partial" ? "ارتباط جزئي — " : "") + string.Join("\n", link.outcomes.Select(o => o.code + " — " + o.text));
        }
        /// <summary>
        /// Builds one paragraph per question that has at least one note, with notes joined by " — "
        /// and numbered from 1. The possible notes are a personal notice, a warning that the
        /// draft's bank revision differs from the current bank, and the outcome text.
        /// </summary>
        static void GuideNotes(XDocument xml, Bank bank, Draft d)
        {
            var notes = new List<XElement>();
            for (int i = 0; i < d.Questions.Count; ++i)
            {
                DraftQuestion q = d.Questions[i];
                Item item = bank.Resolve(q);
                var lines = new List<string>();
                if (item.TeacherAuthored || q.Edited) lines.Add(PersonalRules.Notice);
                if (d.BankRevision != bank.Revision) lines.Add("لقطة محفوظة من إصدار سابق؛ لم تعد مطابقتها بالبنك الحالي");
                if (item.OutcomeLink != null && !item.TeacherAuthored && !q.Edited && !string.IsNullOrEmpty(SharedExport.Outcome(item, q))) lines.Add(SharedExport.Outcome(item, q));
                if (lines.Count > 0) notes.Add(GradeExport.P("السؤال " + (i + 1) + ": " + string.Join(" — ", lines), false, false, 20));
            }
            // The heading is added only when some question produced a note, and the whole block
            // goes right after the first table in the document.
            if (notes.Count > 0)
            {
                notes.Insert(0, GradeExport.P("ملاحظات المصادر ونطاق ارتباط النتاجات", true, true, 24));
                xml.Descendants(W + "tbl").First().AddAfterSelf(notes);
            }
        }
        /// <summary>
        /// Only the first table is handled, and its first two rows are skipped. Every later row
        /// must have nine cells, and cell 7 is treated as the answer cell whose width bounds its
        /// contents.
        /// </summary>
        static void FitGuideContents(XDocument xml)
        {
            XNamespace wp = "http://schemas.openxmlformats.org/drawingml/2006/wordprocessingDrawing";
            XNamespace a = "http://schemas.openxmlformats.org/drawingml/2006/main";
            // Fit nested answer tables and drawings to the width of the answer cell.
            foreach (XElement row in xml.Descendants(W + "tbl").First().Elements(W + "tr").Skip(2))
            {
                XElement[] cells = row.Elements(W + "tc").ToArray();
                if (cells.Length != 9) throw new InvalidDataException("Unexpected guide reference table");
                XElement answerCell = cells[7];
                // The margin of 240 is taken off the cell's declared width so nested content sits
                // inside the cell.
                int available = int.Parse((string)answerCell.Element(W + "tcPr").Element(W + "tcW").Attribute(W + "w")) - 240;
                foreach (XElement table in answerCell.Elements(W + "tbl"))
                {
                    XElement pr = table.Element(W + "tblPr");
                    pr.Element(W + "tblW").SetAttributeValue(W + "w", available);
                    pr.Elements(W + "tblLayout").Remove();
                    pr.Add(new XElement(W + "tblLayout", new XAttribute(W + "type", "fixed")));
                    table.Elements(W + "tblGrid").Remove();
                    // The guide's nested table grid is split 2400:3200:3200 out of 8800. For
                    // example, available=4400 gives columns of 1200, 1600 and 1600, with integer
                    // division truncating any remainder.
                    table.AddFirst(new XElement(W + "tblGrid", new[] { 2400, 3200, 3200 }.Select(width => new XElement(W + "gridCol", new XAttribute(W + "w", width * available / 8800)))));
                    // The properties are moved back to the front because tblPr must come before
                    // tblGrid in the table element order.
                    pr.Remove();
                    table.AddFirst(pr);
                    // Scale every row's cell widths proportionally to the available width.
                    foreach (XElement tr in table.Elements(W + "tr"))
                    {
                        XElement[] tcs = tr.Elements(W + "tc").ToArray();
                        int old = tcs.Sum(c => int.Parse((string)c.Element(W + "tcPr").Element(W + "tcW").Attribute(W + "w")));
                        foreach (XElement tc in tcs)
                        {
                            XElement width = tc.Element(W + "tcPr").Element(W + "tcW");
                            // Each cell keeps its share of the old row total. A cell of 3000 in a
                            // row totalling 6000 with available=4400 becomes 2200, and no cell
                            // drops below 1.
                            width.SetAttributeValue(W + "w", Math.Max(1, int.Parse((string)width.Attribute(W + "w")) * available / old));
                        }
                    }
                }
                foreach (XElement ext in answerCell.Descendants(wp + "inline"))
                {
                    XElement size = ext.Element(wp + "extent");
                    // Drawing extents are in EMUs, and 635 EMUs equal one twip, so maxcx is the
                    // available width in drawing units.
                    long cx = (long)size.Attribute("cx"), cy = (long)size.Attribute("cy"), maxcx = available * 635L;
                    if (cx <= maxcx) continue;
                    // Height is scaled by the same ratio to keep the aspect. With maxcx=2,794,000,
                    // an image of cx=5,588,000 and cy=2,000,000 becomes 2,794,000 by 1,000,000,
                    // and the inner a:ext elements are set to match.
                    long newcy = cy * maxcx / cx;
                    size.SetAttributeValue("cx", maxcx);
                    size.SetAttributeValue("cy", newcy);
                    foreach (XElement graphic in ext.Descendants(a + "ext")) { graphic.SetAttributeValue("cx", maxcx); graphic.SetAttributeValue("cy", newcy); }
                }
            }
        }
        public static void Export(Bank bank, Draft d, string path, bool answers)
        {
            Validate(bank, d);
            string templateFile = answers ? "guide.docx" : "exam-original-layout.docx";
            string template = Path.Combine(Store.Root, "templates", templateFile);
            // Each template must match its expected SHA-256 hex value exactly, so any edit to the
            // template file stops the export.
            string expected = answers ? "92fa2d717087713d0e587b8c9c0dc560dbc3b75c2c31d8bea5108aa38a13b412" : "92a5514583dabb65d3fce276670a2cc10bd149de2fa4eb0372202fdeb7ad367e";
            if (!File.Exists(template) || Bank.Hash(template) != expected) throw new InvalidDataException("قالب منتصف الفصل الأصلي مفقود أو تغيرت بصمته.");
            var values = new Dictionary<string, string>
            {
                {"SCHOOL", d.Plan.School + (Evaluation.IsDemo ? " [نسخة تجريبية 0.15.2]" : "")},
                {"GRADE", new[]{"السابع","الثامن","التاسع"}[d.Plan.Grade-7]},
                {"YEAR", d.Plan.AcademicYear},
                {"TITLE", "اختبار منتصف الفصل الأول" + (string.IsNullOrWhiteSpace(d.Plan.Title)?"":" — "+d.Plan.Title)}
            };
            for (int i = 0; i < 12; ++i)
            {
                DraftQuestion q = d.Questions[i];
                Item item = bank.Resolve(q);
                string p = "Q" + (i + 1) + "_";
                values[p + "TEXT"] = SharedExport.StudentPrompt(item, q);
                // For an MCQ the answer starts with the letter for the index q.Correct from 0 to
                // 3. The answer text comes from AssessmentRules.Guide when the item has assessment
                // data, otherwise from the draft's own answer.
                values[p + "ANSWER"] = "السؤال: " + SharedExport.GuidePrompt(item, q) + " — الإجابة: " + (item.Review.type == "mcq" ? new[]{"أ","ب","ج","د"}[q.Correct] + " — " : "") + (item.Raw.Assessment != null ? AssessmentRules.Guide(item.Raw) : q.Answer);
                values[p + "PAGE"] = string.Join("، ", q.SourcePrintedPages ?? new int[0]);
                values[p + "DEPTH"] = q.SourceDepth.ToString();
                values[p + "BRANCH"] = item.Review.unit_title;
                values[p + "OUTCOME"] = GuideOutcome(item, q);
                // All four option tokens are always defined so the template's option fields
                // resolve, and they are blank for non-MCQ questions.
                for (int j = 0; j < 4; ++j) values[p + "OPT" + j] = item.Review.type == "mcq" ? q.Options[j] : "";
            }
            // The temporary copy sits next to the target path with a random name, so the final
            // Replace or Move stays in the same folder.
            string tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                SafeDocuments.Validate(template);
                File.Copy(template, tmp);
                using (ZipArchive z = ZipFile.Open(tmp, ZipArchiveMode.Update))
                {
                    XDocument rels=Read(z,"word/_rels/document.xml.rels"),ct=Read(z,"[Content_Types].xml");
                    bool image=false;
                    foreach (ZipArchiveEntry entry in z.Entries.Where(e=>e.FullName.StartsWith("word/")&&e.FullName.EndsWith(".xml")&&!e.FullName.EndsWith(".rels")).ToList())
                    {
                        XDocument xml = Read(z, entry.FullName);
                        // Parts with no token are left untouched and are not written back.
                        if (!xml.Descendants(W + "t").Any(t => t.Value.Contains("{{"))) continue;
                        foreach (XElement para in xml.Descendants(W + "p").ToList())
                        {
                            // Text is joined across all runs of the paragraph, so a question token
                            // still matches when Word has split it into several w:t elements.
                            Match ph = Regex.Match(string.Concat(para.Descendants(W + "t").Select(t => t.Value)), @"\{\{Q(\d+)_(TEXT|ANSWER|VISUAL)\}\}");
                            if (!ph.Success) continue;
                            int n = int.Parse(ph.Groups[1].Value) - 1;
                            DraftQuestion q = d.Questions[n];
                            Item item = bank.Resolve(q);
                            XElement row = para.Ancestors(W+"tr").FirstOrDefault();
                            // Row heights are switched to at-least so inserted blocks and images
                            // can grow the row instead of being clipped.
                            if (row != null) foreach (XElement h in row.Descendants(W+"trHeight")) h.SetAttributeValue(W+"hRule","atLeast");
                            string field = ph.Groups[2].Value;
                            if (field == "VISUAL")
                            {
                                // The visual token is replaced by comparison blocks or a timeline
                                // only for unedited items or items with assessment data. Otherwise
                                // the placeholder paragraph is removed entirely.
                                if (!q.Edited || item.Raw.Assessment != null) if (!item.OrdinaryEssay && item.Raw.ComparisonPoints > 0) { para.ReplaceWith(SharedExport.ComparisonBlocks(item, false)); continue; }
                                if (!q.Edited || item.Raw.Assessment != null) if (!item.OrdinaryEssay) if (item.Review.type == "timeline" || item.Raw.Skill == "timeline") if (item.Raw.TimelineDates != null) { para.ReplaceWith(SharedExport.Timeline(item)); continue; }
                                para.Remove(); continue;
                            }
                            if (answers && field == "ANSWER")
                            {
                                if (!q.Edited || item.Raw.Assessment != null) if (!item.OrdinaryEssay && item.Raw.ComparisonPoints > 0) para.AddAfterSelf(GradeExport.Comparison(item, true));
                            }
                            // Images are added only in the main document part. Their IDs and media
                            // names are derived from the question number, so a second placeholder
                            // paragraph for the same question in document.xml throws instead of
                            // reusing an ID.
                            if (q.StimulusPng != null && entry.FullName=="word/document.xml")
                            {
                                string rid = "elradorMidtermStimulus" + (n+1);
                                if (rels.Root.Elements(R+"Relationship").Any(x=>(string)x.Attribute("Id")==rid)) throw new InvalidDataException("Duplicate image relationship");
                                byte[] png = Convert.FromBase64String(q.StimulusPng);
                                string media = "media/elrador-midterm-" + (n+1) + ".png";
                                using (Stream o=z.CreateEntry("word/"+media).Open()) o.Write(png,0,png.Length);
                                rels.Root.Add(new XElement(R+"Relationship", new XAttribute("Id",rid), new XAttribute("Type","http://schemas.openxmlformats.org/officeDocument/2006/relationships/image"), new XAttribute("Target",media)));
                                para.AddAfterSelf(GradeExport.ImageParagraph(rid,1000+n,png));
                                image=true;
                            }
                        }
                        // Replacement works per text element, so a token split across runs is not
                        // replaced here and is caught by the unresolved-token check below. A token
                        // name missing from the values map throws.
                        foreach (XElement t in xml.Descendants(W+"t")) t.Value = Regex.Replace(t.Value, @"\{\{([A-Z0-9_]+)\}\}", m => { string v; if (!values.TryGetValue(m.Groups[1].Value,out v)) throw new InvalidDataException("Unknown midterm field: "+m.Value); return v; });
                        if (answers && entry.FullName=="word/document.xml") { FitGuideContents(xml); GuideNotes(xml,bank,d); }
                        // A table cell must end with a paragraph. Removing a visual paragraph or
                        // appending tables can leave a cell ending in something else, so an empty
                        // paragraph is added.
                        foreach (XElement cell in xml.Descendants(W+"tc")) if (cell.Elements().LastOrDefault()==null || cell.Elements().Last().Name!=W+"p") cell.Add(new XElement(W+"p"));
                        if (Regex.IsMatch(string.Concat(xml.Descendants(W+"t").Select(t=>t.Value)),@"\{\{[^}]+\}\}")) throw new InvalidDataException("Unresolved midterm template token");
                        Write(z,entry.FullName,xml);
                    }
                    // The png default content type is added only if it is absent, and both package
                    // files are rewritten only when at least one image was embedded.
                    if (image) { if(!ct.Root.Elements(CT+"Default").Any(x=>(string)x.Attribute("Extension")=="png")) ct.Root.Add(new XElement(CT+"Default", new XAttribute("Extension","png"), new XAttribute("ContentType","image/png"))); Write(z,"word/_rels/document.xml.rels",rels); Write(z,"[Content_Types].xml",ct); }
                }
                // After a successful Replace or Move the temporary file no longer exists, so the
                // finally block deletes it only when an earlier step failed.
                if (File.Exists(path)) File.Replace(tmp, path, null); else File.Move(tmp, path);
            }
            finally { if(File.Exists(tmp)) File.Delete(tmp); }
        }
    }
}
