/*
 * These shared test helpers isolate the teacher's folder once per run and build plans whose
 * DepthCounts and UnitCounts are derived from their rows. They reach private members through
 * reflection, read the text of .docx files, and drive modal dialogs from a timer. Parallel test
 * runs are disabled because Store.UserRoot is static state that all the tests share.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using CalnoTro;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Points the teacher's folder at a temporary one and builds plans and drafts as the grade window
/// does; Generate runs what Blueprint.Generate runs after the licence gate.
/// </summary>
static class Support {
 /// <summary>
 /// A static constructor runs once, so the whole test run shares one folder with a unique name.
 /// </summary>
 static Support() { Store.UserRoot = Path.Combine(Path.GetTempPath(), "elrador-tests-" + Guid.NewGuid().ToString("N")); }
 /// <summary>
 /// The body is empty on purpose: calling Init only forces the static constructor to run.
 /// </summary>
 public static void Init() { }
 /// <summary>
 /// The folder is created on demand, and a GUID prefix keeps two requests for the same name from
 /// colliding.
 /// </summary>
 public static string Temp(string name) { Directory.CreateDirectory(Store.UserRoot); return Path.Combine(Store.UserRoot, Guid.NewGuid().ToString("N") + "-" + name); }
 public static Plan Plan(int grade, string mode, params (int unit, string kind, int depth, int count)[] rows) {
  var r = rows.Select(x => new BlueprintRow { Unit = x.unit, Kind = x.kind, Depth = x.depth, Count = x.count }).ToArray();
  // For General, DepthCounts comes to [2,2,1] and UnitCounts to [3,2,0,0,0,0]. EndTerm is true
  // only for the "final" mode, and Units is always {1,2}.
  return new Plan { Grade = grade, ExamMode = mode, EndTerm = mode == "final", School = "مدرسة التجربة", Units = new[] { 1, 2 }, Rows = r,
   DepthCounts = Enumerable.Range(1, 3).Select(d => r.Where(x => x.Depth == d).Sum(x => x.Count)).ToArray(), UnitCounts = Enumerable.Range(1, 6).Select(u => r.Where(x => x.Unit == u).Sum(x => x.Count)).ToArray() };
 }
 /// <summary>
 /// 10 multiple choice and 10 essays over units 1 and 2, each key with a spare question in the bank.
 /// </summary>
 public static Plan EndTerm() { return Plan(8, "final", (1, "mcq", 1, 3), (1, "mcq", 2, 2), (2, "mcq", 1, 3), (2, "mcq", 2, 2), (1, "essay", 1, 1), (1, "essay", 2, 2), (1, "essay", 3, 2), (2, "essay", 1, 1), (2, "essay", 2, 2), (2, "essay", 3, 2)); }
 /// <summary>
 /// Midterm asks for 6 multiple-choice questions and 6 essays, 12 in all; General asks for 5.
 /// </summary>
 public static Plan Midterm() { return Plan(8, "midterm", (1, "mcq", 1, 2), (1, "mcq", 2, 1), (2, "mcq", 1, 2), (2, "mcq", 2, 1), (1, "essay", 1, 1), (1, "essay", 2, 1), (1, "essay", 3, 1), (2, "essay", 1, 1), (2, "essay", 2, 1), (2, "essay", 3, 1)); }
 public static Plan General() { return Plan(8, "general", (1, "mcq", 1, 2), (1, "essay", 2, 1), (2, "essay", 2, 1), (2, "essay", 3, 1)); }
 public static Draft Generate(Bank b, Plan p, int seed = 7, IDictionary<string, string> stimuli = null) {
  // The plan is validated against the bank and the blueprint before any selection is made.
  b.ValidatePlan(p, true); Blueprint.Validate(p, true);
  var selected = QuestionSelection.Select(b, p, b.Filter(p, true, stimuli).Where(Blueprint.Eligible).ToArray(), seed);
  var d = new Draft { BankRevision = b.Revision, Plan = Store.Clone(p), Questions = selected.Select(q => Bank.Create(q, stimuli)).ToList() };
  // Only non-general modes are arranged by FinalTemplate, and this happens before the draft is
  // validated.
  if (p.Mode != "general") FinalTemplate.Arrange(b, d);
  b.ValidateDraft(d, true); return d;
 }
 public static object Call(object target, string method, params object[] args) {
  // Only non-public instance methods are found. The inner exception is rethrown so that tests see
  // the exception type that was really thrown.
  try { return target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(target, args); }
  catch (TargetInvocationException e) { throw e.InnerException; }
 }
 public static T Field<T>(object target, string name) { return (T)target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(target); }
 /// <summary>
 /// The text of every element with the local name "t" is joined with no separators; the main
 /// document part is read by default.
 /// </summary>
 public static string Text(string docx, string part = "word/document.xml") {
  using (var z = System.IO.Compression.ZipFile.OpenRead(docx)) using (var s = z.GetEntry(part).Open()) return string.Concat(System.Xml.Linq.XDocument.Load(s).Descendants().Where(e => e.Name.LocalName == "t").Select(e => e.Value));
 }
}

/// <summary>
/// Runs act on the next modal dialog once it is open, from a timer of the dialog's own loop.
/// </summary>
static class Dialogs {
 public static void OnNext(System.Action<System.Windows.Forms.Form> act) {
  var t = new System.Windows.Forms.Timer { Interval = 50 };
  // A Windows Forms timer ticks on the UI message loop, so it fires while the modal dialog's loop
  // runs. It stops and is disposed before act is called, so act runs only once.
  t.Tick += (s, e) => { var f = System.Windows.Forms.Application.OpenForms.Cast<System.Windows.Forms.Form>().LastOrDefault(x => x.Modal); if (f == null) return; t.Stop(); t.Dispose(); act(f); };
  t.Start();
 }
 /// <summary>
 /// Controls are visited depth-first, each parent before its children.
 /// </summary>
 public static System.Collections.Generic.IEnumerable<System.Windows.Forms.Control> All(System.Windows.Forms.Control root) { foreach (System.Windows.Forms.Control c in root.Controls) { yield return c; foreach (var x in All(c)) yield return x; } }
}
