/*
 * Exports generated drafts through GradeExport and FinalTemplate into temporary .docx files and
 * checks the text that Support.Text reads back. Midterm and general drafts go through the student
 * and guide templates, and end-term drafts through the final template, whose slots follow the
 * four-per-block order. The last test copies the program's data into a temporary root, alters
 * template bytes and points the shared Store.Root at the copy. It restores Store.Root in finally
 * so other tests keep reading the real files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using CalnoTro;
using Xunit;

public class ExportTests {
 readonly Bank bank = new Bank(Store.Root, 8);
 public ExportTests() { Support.Init(); }
 [Fact] public void MidtermStudentCopyAndGuideFillEveryField() {
  var d = Support.Generate(bank, Support.Midterm()); string student = Support.Temp("student.docx"), guide = Support.Temp("guide.docx");
  GradeExport.Export(bank, d, student, false); GradeExport.Export(bank, d, guide, true);
  string s = Support.Text(student), g = Support.Text(guide);
  // No "{{" may remain, so every placeholder in both templates was filled.
  Assert.DoesNotContain("{{", s + g); Assert.Contains("مدرسة التجربة", s); Assert.Contains("الثامن", g);
  // The guide must hold the key for choice questions and the first marking point for essays.
  foreach (var q in d.Questions) { var item = bank.Resolve(q); Assert.Contains(SharedExport.StudentPrompt(item, q), s); Assert.Contains(item.Review.type == "mcq" ? q.Answer : item.Raw.AnswerPoints[0], g); }
  Assert.Contains("ارتباط جزئي", g); Assert.Contains("وجه المقارنة", s);
 }
 [Fact] public void EndTermStudentCopyFillsTheTemplateSlotsAndAddsVisuals() {
  var d = Support.Generate(bank, Support.EndTerm()); string file = Support.Temp("final.docx");
  GradeExport.Export(bank, d, file, false);
  string text = Support.Text(file);
  foreach (var q in d.Questions) if (bank.Resolve(q).Review.type == "mcq") { Assert.Contains(q.Prompt, text); Assert.All(q.Options, o => Assert.Contains(o, text)); }
  // Essay slots are positions 2 and 3 of each block of four, and the student copy numbers them "2-
  // " and "3- " before the prompt.
  for (int i = 0; i < 20; i++) if (i % 4 >= 2) Assert.Contains((i % 4) + "- " + SharedExport.StudentPrompt(bank.Resolve(d.Questions[i]), d.Questions[i]), text);
  Assert.Contains("وجه المقارنة", text); Assert.Contains("الفصل الأول", text); Assert.Contains("2026/2027", text);
  var essays = d.Questions.Where((q, i) => i % 4 >= 2).Select(bank.Resolve).ToArray();
  foreach (var t in essays.Where(x => x.Raw.Skill == "timeline")) Assert.Contains(t.Raw.TimelineDates[0], text);
  using (var z = ZipFile.OpenRead(file)) using (var s = z.GetEntry("word/document.xml").Open())
   Assert.True(System.Xml.Linq.XDocument.Load(s).Root.Descendants().Count(e => e.Name.LocalName == "tbl") > 15);
 }
 [Fact] public void TheBlankEndTermTemplateCarriesSchoolGradeSemesterAndYear() {
  var p = Support.EndTerm(); p.Semester = 2; p.AcademicYear = "2027/2028"; string file = Support.Temp("blank.docx");
  FinalTemplate.Blank(p, file);
  string body = Support.Text(file), header = Support.Text(file, "word/header2.xml");
  Assert.Contains("مدرسة التجربة", body); Assert.Contains("الثامن", body); Assert.Contains("الفصل الثاني", body); Assert.Contains("2027/2028", body);
  // The header writes the year with spaces around the slash, unlike the body.
  Assert.Contains("مدرسة التجربة", header); Assert.Contains("الثامن", header); Assert.Contains("2027 / 2028", header);
  // A year whose two halves are not consecutive is refused.
  p.AcademicYear = "2027/2029";
  Assert.Throws<InvalidOperationException>(() => FinalTemplate.Blank(p, file));
 }
 [Fact] public void TheGeneralExportWritesStudentCopyAndGuideWithStimulusImages() {
  string png = Support.Temp("stimulus.png");
  using (var image = new System.Drawing.Bitmap(120, 90)) { using (var g = System.Drawing.Graphics.FromImage(image)) g.Clear(System.Drawing.Color.OrangeRed); image.Save(png); }
  var stimuli = new Dictionary<string, string> { { "G8-U1-E03", Stimulus.Load(png) } };
  var d = Support.Generate(bank, Support.Plan(8, "general", (1, "essay", 1, 3), (1, "essay", 2, 3)), 5, stimuli);
  string student = Support.Temp("student.docx"), guide = Support.Temp("guide.docx");
  GradeExport.Export(bank, d, student, false); GradeExport.Export(bank, d, guide, true);
  // Both the student copy and the guide carry exactly two media parts, and each output passes the
  // same package check applied to templates.
  foreach (var f in new[] { student, guide }) using (var z = ZipFile.OpenRead(f)) { Assert.Equal(2, z.Entries.Count(e => e.FullName.StartsWith("word/media/"))); SafeDocuments.Validate(f); }
  Assert.Contains("الإجابة: ", Support.Text(guide)); Assert.Contains("السؤال 6", Support.Text(student));
 }
 [Fact] public void AChangedTemplateIsRefusedByItsPin() {
  var d = Support.Generate(bank, Support.Midterm()); var f = Support.Generate(bank, Support.EndTerm()); var root = Store.Root; string copy = Support.Temp("root");
  // The substring keeps the separator after root, so appending it to copy rebuilds the same
  // relative path under the temporary root.
  foreach (var dir in new[] { "grades", "templates", "final-template" }) foreach (var file in Directory.GetFiles(Path.Combine(root, dir), "*", SearchOption.AllDirectories)) { var to = copy + file.Substring(root.TrimEnd('/').Length); Directory.CreateDirectory(Path.GetDirectoryName(to)); File.Copy(file, to); }
  // One appended space is enough to change each template's bytes, so both pins fail.
  File.AppendAllText(Path.Combine(copy, "templates", "guide.docx"), " "); File.AppendAllText(Path.Combine(copy, "final-template", "final-exam-original.docx"), " ");
  Store.Root = copy;
  try {
   Assert.Equal("قالب منتصف الفصل الأصلي مفقود أو تغيرت بصمته.", Assert.Throws<InvalidDataException>(() => GradeExport.Export(bank, d, Support.Temp("g.docx"), true)).Message);
   Assert.Equal("القالب الأصلي مفقود أو تغيرت بصمته.", Assert.Throws<InvalidDataException>(() => GradeExport.Export(bank, f, Support.Temp("s.docx"), false)).Message);
  } finally { Store.Root = root; }
 }
}
