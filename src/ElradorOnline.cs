using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using System.IO.Compression;

public static class Store
{
 public static string Root=AppDomain.CurrentDomain.BaseDirectory;
 /// <summary>
 /// Per-user override folder under the Personal folder; Data and Template look here first.
 /// </summary>
 public static string UserRoot=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal),"معيار","بيانات المعلم");
 /// <summary>
 /// Shared serializer for Read, Clone and Save, with a length limit of 30,000,000 and a nesting
 /// limit of 64.
 /// </summary>
 public static StableJson Json=new StableJson{MaxJsonLength=30000000,RecursionLimit=64};
 public static T Read<T>(string p){return Json.Deserialize<T>(SafeDocuments.Text(p));}
 /// <summary>
 /// Deep copy by a serialize-then-deserialize round trip, so only what the serializer writes out
 /// survives.
 /// </summary>
 public static T Clone<T>(T v){return Json.Deserialize<T>(Json.Serialize(v));}
 /// <summary>
 /// Serialize runs before the temporary file is created, so a serialization failure leaves no file
 /// behind; the target is then replaced or moved into place whole, as UTF-8 without a byte order
 /// mark.
 /// </summary>
 public static void Save(string p,object v){Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(p)));string t=p+"."+Guid.NewGuid().ToString("N")+".tmp";File.WriteAllText(t,Json.Serialize(v),new UTF8Encoding(false));if(File.Exists(p))File.Replace(t,p,null);else File.Move(t,p);}
 public static string DefaultData(string name){return Path.Combine(Root,"data",name);}
 /// <summary>
 /// Returns the user's copy if it exists, otherwise the install default; Template follows the same
 /// rule under a templates subfolder.
 /// </summary>
 public static string Data(string name){string p=Path.Combine(UserRoot,name);return File.Exists(p)?p:DefaultData(name);}
 public static string Template(string name){string p=Path.Combine(UserRoot,"templates",name);return File.Exists(p)?p:Path.Combine(Root,"templates",name);}
}

public static class Engine
{
 /// <summary>
 /// Returns "" when the question fits the slot, otherwise the message of the first failed check, so
 /// check order decides which message appears. Example: an mcq with options a, b, a, c has only 3
 /// distinct values and fails at the four-option check.
 /// </summary>
 public static string Error(Question q,Slot s)
 {
  if(q==null)return"فقرة غير موجودة";
  string source=QuestionRules.Validate(q);if(source!="")return source;
  if(q.Unit!=s.Unit||q.Kind!=s.Kind||q.Depth!=s.Depth)return"نوع الفقرة أو الوحدة أو العمق لا يطابق المواصفات";
  if(string.IsNullOrWhiteSpace(q.Text)||string.IsNullOrWhiteSpace(q.Answer)||q.Page<1||q.Page>158)return"نص أو إجابة أو مرجع غير مكتمل";
  if(q.Kind=="mcq"&&(q.Options==null||q.Options.Length!=4||q.Options.Any(string.IsNullOrWhiteSpace)||q.Correct<0||q.Correct>3||q.Options.Distinct().Count()!=4))return"يلزم أربعة بدائل مختلفة وتحديد الصحيح";
  if(q.Text.Contains("قارن")&&q.ComparisonPoints==0)return"حدد عدد نقاط المقارنة: واحدة أو اثنتان";
  // One comparison point requires depth 2 and two require depth 3; three or more are rejected.
  if(q.ComparisonPoints>0&&(q.ComparisonPoints>2||q.Depth!=(q.ComparisonPoints==1?2:3)))return"المقارنة: نقطة واحدة عمق 2، نقطتان عمق 3";
  if(q.Skill=="map"||q.Skill=="timeline")
  {if(q.Depth!=2)return"الخريطة والخط الزمني عمق 2";}
  // Any map question is rejected here after the depth check, so timeline is the only skill that
  // can pass.
  if(q.Skill=="map")return"إدراج خريطة صماء مخصصة غير متاح بعد؛ استخدم الخط الزمني في هذا الإصدار";
  if(q.Skill=="timeline"&&(q.Unit!=2||q.Page!=43))return"رسم الخط الزمني الحالي مخصص لعصور مصر الواردة في صفحة 43";
  if(ContentGuard.Keys(q).Length==0)return"حدد محتوى السؤال في قائمة الموضوعات حتى يمكن التحقق من عدم تكراره.";
  // For ComparisonPoints = 2 this needs two names, two labels and two answer rows, each row
  // holding two non-blank cells.
  if(q.ComparisonPoints>0&&(q.ComparisonNames==null||q.ComparisonNames.Length!=2||q.ComparisonNames.Any(string.IsNullOrWhiteSpace)||q.ComparisonLabels==null||q.ComparisonLabels.Length!=q.ComparisonPoints||q.ComparisonLabels.Any(string.IsNullOrWhiteSpace)||q.ComparisonAnswers==null||q.ComparisonAnswers.Length!=q.ComparisonPoints||q.ComparisonAnswers.Any(r=>r==null||r.Length!=2||r.Any(string.IsNullOrWhiteSpace))))return"أكمل طرفي المقارنة وصفوف الجدول وإجاباتها؛ يجب أن يطابق عدد الصفوف عدد نقاط المقارنة.";
  return"";
 }
 /// <summary>
 /// Collects every problem instead of stopping at the first; it returns early only when there is no
 /// spec or the counts differ, because questions and slots are paired by index.
 /// </summary>
 public static List<string> Validate(Exam e)
 {
  var r=new List<string>();if(e==null||e.Specification==null){r.Add("أنشئ اختبارًا أولًا");return r;}if(e.Questions==null||e.Questions.Count!=e.Specification.Slots.Count){r.Add("عدد الفقرات غير مطابق");return r;}
  if(e.Specification.Slots.Sum(x=>x.Marks)!=e.Specification.Total)r.Add("مجموع الدرجات لا يطابق الدرجة النهائية");
  for(int i=0;i<e.Questions.Count;i++){string m=Error(e.Questions[i],e.Specification.Slots[i]);if(m!="")r.Add("الفقرة "+(i+1)+": "+m);}
  if(e.Specification.RequiredSkill&&!e.Questions.Any(q=>q!=null&&(q.Skill=="timeline"||q.Skill=="map")&&q.Depth==2))r.Add("يلزم خط زمني أو توزيع خريطة واحد على الأقل");
  // Checks each unordered pair once, so 5 questions give 10 checks.
  for(int a=0;a<e.Questions.Count;a++)for(int b=a+1;b<e.Questions.Count;b++)if(ContentGuard.Conflict(e.Questions[a],e.Questions[b]))r.Add("تكرار محتوى بين الفقرتين "+(a+1)+" و"+(b+1)+": "+ContentGuard.Explain(e.Questions[a],e.Questions[b]));
  return r;
 }
 /// <summary>
 /// The seed feeds the single Random passed to BalancedSelection, so the same inputs give the same
 /// draw sequence.
 /// </summary>
 public static Exam Generate(Spec spec,List<Question> bank,string school,string title,int seed)
 {
  ElradorLicensing.Gate.Require();
  var rnd=new Random(seed);
  // Uses the last depth-2 slot for which the bank holds at least one valid timeline question;
  // stays -1 when no skill is required.
  int skillSlot=spec.RequiredSkill?spec.Slots.FindLastIndex(s=>s.Depth==2&&bank.Any(q=>q.Unit==s.Unit&&q.Kind==s.Kind&&q.Depth==2&&q.Skill=="timeline"&&Error(q,s)=="")):-1;
  if(spec.RequiredSkill&&skillSlot<0)throw new Exception("لا توجد فقرة مهارية صالحة في البنك.");
  // The skill slot's pool holds only timeline questions, and every other pool holds only questions
  // with an empty Skill, so skill questions never fill ordinary slots.
  var pools=spec.Slots.Select((slot,i)=>bank.Where(q=>Error(q,slot)==""&&(i==skillSlot?q.Skill=="timeline":string.IsNullOrEmpty(q.Skill))).ToList()).ToArray();
  if(pools.Any(p=>p.Count==0))throw new Exception("البنك لا يحتوي على فقرات كافية تطابق المواصفات.");
  var chosen=BalancedSelection.Select(spec,pools,rnd,skillSlot);
  ChoiceOrder.Apply(chosen);
  // The spec is cloned and both templates are embedded as base64, so later edits to the spec or
  // the template files don't change this exam.
  var ex=new Exam{School=school,Title=title,Year=spec.Year,Created=DateTime.Now.ToString("s"),
   Specification=Store.Clone(spec),Questions=chosen,
   ExamTemplate=Convert.ToBase64String(SafeDocuments.Bytes(Store.Template("exam.docx"),SafeDocuments.MaxFile)),
   GuideTemplate=Convert.ToBase64String(SafeDocuments.Bytes(Store.Template("guide.docx"),SafeDocuments.MaxFile))};
  // Runs after selection to catch content conflicts between questions chosen for different slots.
  var issues=Validate(ex);if(issues.Count>0)throw new Exception(string.Join(Environment.NewLine,issues));
  return ex;
 }
}
public static class WordExport
{
 static XNamespace W="http://schemas.openxmlformats.org/wordprocessingml/2006/main";
 /// <summary>
 /// Builds a centered right-to-left Arial paragraph; sz 24 is in half-points, so 12 pt.
 /// </summary>
 static XElement P(string text){return new XElement(W+"p",new XElement(W+"pPr",new XElement(W+"bidi"),new XElement(W+"jc",new XAttribute(W+"val","center"))),
  new XElement(W+"r",new XElement(W+"rPr",new XElement(W+"rFonts",new XAttribute(W+"ascii","Arial"),new XAttribute(W+"hAnsi","Arial"),new XAttribute(W+"cs","Arial")),new XElement(W+"sz",new XAttribute(W+"val","24")),new XElement(W+"szCs",new XAttribute(W+"val","24")),new XElement(W+"rtl")),new XElement(W+"t",text)));}
 /// <summary>
 /// Two rows: the dates, or a default three-date row when TimelineDates is null, then a row of
 /// dotted blanks; three 2800-dxa cells fill the 8400-dxa table width.
 /// </summary>
 static XElement Timeline(Question question)
 {
  var t=new XElement(W+"tbl",new XElement(W+"tblPr",new XElement(W+"bidiVisual"),new XElement(W+"tblW",new XAttribute(W+"w","8400"),new XAttribute(W+"type","dxa")),new XElement(W+"tblBorders",new[]{"top","left","bottom","right","insideH","insideV"}.Select(n=>new XElement(W+n,new XAttribute(W+"val","single"),new XAttribute(W+"sz","4"),new XAttribute(W+"color","777777"))))));
  foreach(string[] row in new[]{question.TimelineDates??new[]{"3200 ق.م","2800 ق.م","1570 ق.م"},new[]{"........................","........................","........................"}})
  {
   var tr=new XElement(W+"tr");foreach(string cell in row)tr.Add(new XElement(W+"tc",new XElement(W+"tcPr",new XElement(W+"tcW",new XAttribute(W+"w","2800"),new XAttribute(W+"type","dxa"))),P(cell)));t.Add(tr);
  }
  return t;
 }
 public static void Export(Exam e,string file,bool guide,bool teacher=false)
 {
  // The clone keeps the caller's exam unchanged while choice order and outcomes are applied again.
  e=Store.Clone(e);ChoiceOrder.Apply(e.Questions);LearningOutcomes.Apply(e.Questions);
  var issues=Engine.Validate(e);if(issues.Count>0)throw new Exception(string.Join(Environment.NewLine,issues));
  // For the exam copy, document.xml must hold {{Qn_VISUAL}} for each comparison or timeline
  // question; run texts are joined before searching.
  if(!guide){using(var z=new ZipArchive(new MemoryStream(SafeDocuments.TemplateBytes(e.ExamTemplate)),ZipArchiveMode.Read)){XDocument x;using(var rs=z.GetEntry("word/document.xml").Open()){x=SafeDocuments.Xml(rs);}string txt=string.Concat(x.Descendants(W+"t").Select(t=>t.Value));
  for(int i=0;i<e.Questions.Count;i++)if(e.Questions[i].ComparisonPoints>0||e.Questions[i].Skill=="timeline")if(!txt.Contains("{{Q"+(i+1)+"_VISUAL}}"))throw new Exception("القالب يفتقد موضع جدول/رسم الفقرة "+(i+1)+". أضف حقل VISUAL من دليل القوالب.");}}
  // U+200E marks around the year keep its digits in left-to-right order inside right-to-left text.
  var values=new Dictionary<string,string>();values["SCHOOL"]=string.IsNullOrWhiteSpace(e.School)?"........................":e.School;values["GRADE"]=e.Specification.Grade==8?"الثامن":e.Specification.Grade.ToString();values["YEAR"]="\u200E"+e.Year+"\u200E";values["TITLE"]=e.Title+(teacher?" — نسخة الأستاذ":"");
  for(int i=0;i<e.Questions.Count;i++)
  {Question q=e.Questions[i];string k="Q"+(i+1)+"_";values[k+"TEXT"]=q.Text;values[k+"ANSWER"]=(guide?"الإجابة: ":"")+(q.Kind=="mcq"?new[]{"أ","ب","ج","د"}[q.Correct]+" — ":"")+q.Answer;values[k+"PAGE"]=q.Page.ToString();values[k+"DEPTH"]=q.Depth.ToString();values[k+"BRANCH"]=q.Unit==1?"الجغرافيا":"التاريخ";
  values[k+"OUTCOME"]=q.Outcome??"";
   // Non-mcq questions get empty OPT0 to OPT3 so those placeholders still resolve.
   for(int o=0;o<4;o++)values[k+"OPT"+o]=q.Kind=="mcq"?q.Options[o]:"";}
  string tmp=file+"."+Guid.NewGuid().ToString("N")+".tmp";File.WriteAllBytes(tmp,SafeDocuments.TemplateBytes(guide?e.GuideTemplate:e.ExamTemplate));
  try
  {
   // ToList is needed because entries are deleted and recreated inside the loop.
   using(var z=ZipFile.Open(tmp,ZipArchiveMode.Update))foreach(var entry in z.Entries.Where(part=>part.FullName.StartsWith("word/")&&part.FullName.EndsWith(".xml")).ToList())
   {
    XDocument x;using(var rs=entry.Open())x=SafeDocuments.Xml(rs);
    // Parts without "{{" are left untouched and not rewritten.
    if(!x.Descendants(W+"t").Any(t=>t.Value.Contains("{{")))continue;
    if(teacher)
    {
     // Add metadata immediately after each question.
     foreach(var para in x.Descendants(W+"p").ToList())
     {
      // The match may be anywhere in the paragraph; metadata goes right after it, and row heights
      // become atLeast so the row can grow to fit.
      var pm=System.Text.RegularExpressions.Regex.Match(string.Concat(para.Descendants(W+"t").Select(t=>t.Value)),@"\{\{Q(\d+)_TEXT\}\}");
      if(!pm.Success)continue;int qi=int.Parse(pm.Groups[1].Value)-1;
      para.AddAfterSelf(TeacherCopy.Metadata(e.Questions[qi],e.Specification.Slots[qi],qi+1));
      var row=para.Ancestors(W+"tr").FirstOrDefault();
      if(row!=null) foreach(var th in row.Elements(W+"trPr").Elements(W+"trHeight"))th.SetAttributeValue(W+"hRule","atLeast");
     }
    }
    foreach(var para in x.Descendants(W+"p").ToList())
    {
     // The VISUAL paragraph must contain nothing but the marker; a match with no visual to place
     // is simply removed.
     var m=System.Text.RegularExpressions.Regex.Match(string.Concat(para.Descendants(W+"t").Select(t=>t.Value)),@"^\{\{Q(\d+)_VISUAL\}\}$");
     if(!m.Success)continue;int qi=int.Parse(m.Groups[1].Value)-1;
     // The teacher copy always gets TeacherCopy.Response; otherwise timeline and comparison
     // questions get their table.
     if(qi<e.Questions.Count&&teacher){QuestionLayouts.RemoveAnswerLines(para);para.ReplaceWith(TeacherCopy.Response(e.Questions[qi]));}
     else if(qi<e.Questions.Count&&(e.Questions[qi].Skill=="timeline"||e.Questions[qi].ComparisonPoints>0)){QuestionLayouts.RemoveAnswerLines(para);para.ReplaceWith(e.Questions[qi].Skill=="timeline"?QuestionLayouts.Timeline(e.Questions[qi]):QuestionLayouts.Comparison(e.Questions[qi],false));}
     else para.Remove();
    }
    if(guide)foreach(var para in x.Descendants(W+"p").ToList())
    {
     // Only a paragraph that holds nothing but the ANSWER marker is handled.
     var m=System.Text.RegularExpressions.Regex.Match(string.Concat(para.Descendants(W+"t").Select(t=>t.Value)),@"^\{\{Q(\d+)_ANSWER\}\}$");
     if(!m.Success)continue;
     Question q=e.Questions[int.Parse(m.Groups[1].Value)-1];
     // Keep the guide usable without the template's non-repeating question text.
     var cell=para.Ancestors(W+"tc").FirstOrDefault();string qmarker="{{Q"+m.Groups[1].Value+"_TEXT}}";
     // When the answer cell lacks the question's TEXT marker, a copy of the answer paragraph
     // carrying the question text is put before it, with keepNext so the two stay on one page.
     if(cell==null||!string.Concat(cell.Descendants(W+"t").Select(t=>t.Value)).Contains(qmarker))
     {var copy=new XElement(para);var texts=copy.Descendants(W+"t").ToArray();texts[0].Value="السؤال: "+q.Text;foreach(var extra in texts.Skip(1))extra.Remove();
      var pr=copy.Element(W+"pPr");if(pr==null){pr=new XElement(W+"pPr");copy.AddFirst(pr);}if(pr.Element(W+"keepNext")==null)pr.Add(new XElement(W+"keepNext"));para.AddBeforeSelf(copy);}
     // A comparison answer becomes a filled table plus a scoring note chosen by ComparisonPoints.
     if(q.ComparisonPoints>0){para.ReplaceWith(QuestionLayouts.Comparison(q,true),QuestionLayouts.P(q.ComparisonPoints==1?"1.5 درجة لكل طرف صحيح.":"0.75 درجة لكل عنصر صحيح.",18));continue;}
    }
    // Replaces within each run separately; a field name missing from values throws.
    foreach(var t in x.Descendants(W+"t").ToList())t.Value=System.Text.RegularExpressions.Regex.Replace(t.Value,@"\{\{([A-Z0-9_]+)\}\}",m=>{if(!values.ContainsKey(m.Groups[1].Value))throw new Exception("حقل غير معروف في القالب: "+m.Value);return values[m.Groups[1].Value];});
    // Any {{...}} left in the joined text must be split across runs, since each single-run field
    // was already replaced.
    if(System.Text.RegularExpressions.Regex.IsMatch(string.Concat(x.Descendants(W+"t").Select(t=>t.Value)),@"\{\{[A-Z0-9_]+\}\}"))throw new Exception("يوجد حقل قالب مقسّم بين تنسيقات؛ أعد كتابة الحقل كنص متصل في Word.");
    // The entry is deleted and recreated under the same name to write the new XML.
    string name=entry.FullName;entry.Delete();using(var ws=z.CreateEntry(name,CompressionLevel.Optimal).Open())x.Save(ws);
   }
   if(File.Exists(file))File.Replace(tmp,file,null);else File.Move(tmp,file);
  }finally{if(File.Exists(tmp))File.Delete(tmp);}
 }
 /// <summary>
 /// Checks only word/document.xml for Q1 to Qcount TEXT markers, or ANSWER markers for a guide.
 /// </summary>
 public static void CheckTemplate(string file,int count,bool guide)
 {
  SafeDocuments.Validate(file);
  using(var z=ZipFile.OpenRead(file)){var e=z.GetEntry("word/document.xml");if(e==null)throw new Exception("ملف Word غير صالح");XDocument x;using(var rs=e.Open()){x=SafeDocuments.Xml(rs);}string txt=string.Concat(x.Descendants(W+"t").Select(t=>t.Value));
  for(int i=1;i<=count;i++)if(!txt.Contains("{{Q"+i+(guide?"_ANSWER}}":"_TEXT}}")))throw new Exception("القالب يحتاج حقل {{Q"+i+(guide?"_ANSWER}}":"_TEXT}}")+". استخدم القالب المهيأ للتعديل.");}
 }
}
public class Question{public CalnoTro.Assessment Assessment;public string Id,Kind,Text,Answer,Skill,Outcome,Rationale,Source,ConceptKey,Origin,SourceExcerpt,OutcomeCode,OutcomeSource,OutcomeYear,ReferenceFile,ReferenceItem;public int OutcomeSourcePage,ReferencePage;public string[] AssessmentKeys,AnswerPoints,FactIds,TimelineDates,ContentKeys,ComparisonNames,ComparisonLabels;public string[][]ComparisonAnswers;public int Unit,Depth,Page,Correct,ComparisonPoints;public string[]Options;public bool UserCreated;}
public class Exam{public string School,Title,Year,Created,ExamTemplate,GuideTemplate;public Spec Specification;public List<Question>Questions;}
public class Slot{public int Group,Unit,Depth,Marks;public string Number,Kind;}
public class Spec{public string Name,Year,Title,BookFile,BookHash;public int Grade,Total;public bool RequiredSkill;public List<Slot>Slots;}
