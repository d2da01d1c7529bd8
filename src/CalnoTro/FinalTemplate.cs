/*
 * Builds exam documents from a fixed Word template and selects bank questions to fill it.
 * FinalSelection.Generate filters and deduplicates candidates, groups them into unit, depth and
 * kind cells, and backtracks to decide how many to take from each cell. It then builds a Draft,
 * reorders it with FinalTemplate.Arrange and validates it for its mode. Export checks a draft and
 * Blank checks only plan metadata before Write runs. Write copies the hash-checked template to a
 * temporary file, edits the document, header and settings parts inside the zip, and then moves the
 * result onto the target path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace CalnoTro {
 public static class FinalTemplate {
  /// <summary>
  /// Skill items always qualify; any other item qualifies only when its review does not require a
  /// source stimulus.
  /// </summary>
  public static bool Supports(Item item){return AssessmentRules.IsSkill(item)||!item.Review.requires_source_stimulus;}
  public const string TemplateHash="d2ac9d144f23619e6fa476322a33febbd6d55775a7e2aeef7e33ee3332bdb26b";
  static readonly XNamespace W="http://schemas.openxmlformats.org/wordprocessingml/2006/main";
  public static void Metadata(Plan p){
   // A null year becomes "" for the regex, so it fails before Substring runs. For example,
   // "2026/2027" passes because 2027 = 2026 + 1, but "2026/2028" fails.
   if(p.Semester<1||p.Semester>2||p.Grade<7||p.Grade>9||!Regex.IsMatch(p.AcademicYear??"","^20\\d{2}/20\\d{2}$")||int.Parse(p.AcademicYear.Substring(5))!=int.Parse(p.AcademicYear.Substring(0,4))+1||string.IsNullOrWhiteSpace(p.School)||p.School.Length>100)throw new InvalidOperationException("أدخل المدرسة والسنة الدراسية بصيغة 2026/2027 والصف والفصل الدراسي.");
  }
  public static void Validate(Bank bank,Draft d){
   bank.ValidateDraft(d,true);Metadata(d.Plan);
   if(!d.Plan.EndTerm||d.Questions.Count!=20)throw new InvalidOperationException("قالب نهاية الفصل يتطلب 20 سؤالاً: 10 اختيار من متعدد و10 مقالية، موزعة في خمس مجموعات.");
   // Groups of four must run mcq, mcq, essay, essay. For example, i=6 gives 6%4=2, so position 6
   // must not be mcq.
   for(int i=0;i<20;i++)if((bank.Resolve(d.Questions[i]).Review.type=="mcq")!=(i%4<2))throw new InvalidOperationException("ترتيب القالب: في كل مجموعة سؤالا اختيار ثم سؤالان مقاليان. استخدم زر ترتيب القالب وراجع الترتيب قبل التصدير.");
  }
  public static void Arrange(Bank bank,Draft d){
   // The count check guarantees that neither queue runs dry during the loop below. Each queue
   // keeps the draft's original relative order within its kind. For 12 questions, positions
   // 0,1,4,5,8,9 get mcqs and the other six get essays.
   int target=d.Plan.Mode=="midterm"?12:20;
   if(d.Questions.Count!=target||d.Questions.Count(q=>bank.Resolve(q).Review.type=="mcq")!=target/2)throw new InvalidOperationException("الترتيب يتطلب "+target+" سؤالاً بالضبط، نصفها اختيار والنصف الآخر مقالي. لن تُحذف أو تُضاف أسئلة تلقائياً.");
   var mcqs=new Queue<DraftQuestion>(d.Questions.Where(q=>bank.Resolve(q).Review.type=="mcq"));
   var essays=new Queue<DraftQuestion>(d.Questions.Where(q=>bank.Resolve(q).Review.type!="mcq"));
   var ordered=new List<DraftQuestion>();for(int i=0;i<target;i++)ordered.Add((i%4<2?mcqs:essays).Dequeue());d.Questions=ordered;
  }
  /// <summary>
  /// These are one-based positions among the body's child elements, so they are read with -1. Both
  /// arrays are indexed by g*2+s for group g and slot s.
  /// </summary>
  static readonly int[] Tables={71,134,238,301,402,465,565,628,729,792};
  static readonly int[] Essays={162,181,329,348,493,512,656,675,820,839};
  /// <summary>
  /// All text goes into the first w:t so that its run formatting is kept, and later runs are
  /// emptied. A paragraph with no text gets a new run that copies the paragraph-mark run
  /// properties.
  /// </summary>
  static void SetParagraph(XElement p,string value){
   var texts=p.Elements(W+"r").Elements(W+"t").ToArray();
   if(texts.Length==0){var rp=p.Element(W+"pPr")==null?null:p.Element(W+"pPr").Element(W+"rPr");p.Add(new XElement(W+"r",rp==null?null:new XElement(rp),new XElement(W+"t",new XAttribute(XNamespace.Xml+"space","preserve"),value)));return;}
   foreach(var t in texts)t.Value="";texts[0].Value=value;texts[0].SetAttributeValue(XNamespace.Xml+"space","preserve");
  }
  static void Replace(XElement scope,string before,string after){
   // Word may split a phrase over several w:t elements, so the search runs on the concatenated
   // text. Only the first ordinal match is replaced.
   var ts=scope.Descendants(W+"t").ToArray();int at=string.Concat(ts.Select(x=>x.Value)).IndexOf(before,StringComparison.Ordinal);if(at<0)throw new InvalidDataException("Template text anchor missing: "+before);
   // Each run overlapping the match loses the overlapping part, and only the first such run
   // receives the new text. For runs "ab","cd" with before "bc": at=1, run 0 becomes "a"+after and
   // run 1 becomes "d".
   int pos=0;bool done=false;foreach(var t in ts){int end=pos+t.Value.Length;if(end>at&&pos<at+before.Length){string s=t.Value;int a=Math.Max(0,at-pos),b=Math.Min(s.Length,at+before.Length-pos);t.Value=s.Substring(0,a)+(done?"":after)+s.Substring(b);t.SetAttributeValue(XNamespace.Xml+"space","preserve");done=true;}pos=end;}
  }
  /// <summary>
  /// The entry is deleted and recreated so that the old bytes are fully replaced.
  /// </summary>
  static void SaveXml(ZipArchive zip,string name,XDocument doc){zip.GetEntry(name).Delete();using(var s=zip.CreateEntry(name).Open())doc.Save(s,SaveOptions.DisableFormatting);}
  static XDocument Read(ZipArchive z,string name){using(var s=z.GetEntry(name).Open())return SafeDocuments.Xml(s);}
  public static void Export(Bank bank,Draft d,string path){Validate(bank,d);Write(d.Plan,d,path);}
  public static void Blank(Plan p,string path){Metadata(p);Write(p,null,path);}
  static void Write(Plan p,Draft d,string path){
   string template=Path.Combine(Store.Root,"final-template","final-exam-original.docx");
   // The temporary file sits beside the target with a random suffix. The finally block removes it
   // if any step fails.
   if(!File.Exists(template)||Bank.Hash(template)!=TemplateHash)throw new InvalidDataException("القالب الأصلي مفقود أو تغيرت بصمته.");string tmp=path+"."+Guid.NewGuid().ToString("N")+".tmp";
   try{
    SafeDocuments.Validate(template);
    File.Copy(template,tmp);
    using(var z=ZipFile.Open(tmp,ZipArchiveMode.Update)){
     var doc=Read(z,"word/document.xml");var body=doc.Root.Element(W+"body");var nodes=body.Elements().ToArray();
     // The node and table counts must match, because the fixed positions in Tables and Essays
     // depend on this exact structure.
     if(nodes.Length!=855||body.Elements(W+"tbl").Count()!=15)throw new InvalidDataException("Unexpected template structure");
     // The index p.Grade-7 relies on Metadata having limited the grade to 7–9.
     string sem=p.Semester==1?"الأول":"الثاني";string grade=new[]{"السابع","الثامن","التاسع"}[p.Grade-7];
     Replace(nodes[12],"الفصل الثاني","الفصل "+sem);Replace(nodes[12],"النصف الثاني","النصف "+sem);Replace(nodes[12],"2025/2026",p.AcademicYear);Replace(nodes[16],".....................",grade);Replace(nodes[8],"........................",p.School);
     var bankStore=d==null?null:new Bank(Store.Root,p.Grade);
     // Slot s of group g takes its mcq from position g*4+s and its essay from g*4+2+s, matching
     // the order Arrange produces. The table's second column holds the prompt in row 0 and the
     // four options in rows 1–4.
     if(d!=null)for(int g=0;g<5;g++)for(int s=0;s<2;s++){
      var q=d.Questions[g*4+s];var rows=nodes[Tables[g*2+s]-1].Elements(W+"tr").ToArray();
      if(rows.Length!=5||rows.Any(r=>r.Elements(W+"tc").Count()!=2))throw new InvalidDataException("Invalid MCQ slot");
      // The atLeast rule lets rows grow to fit longer text instead of keeping a fixed height.
      foreach(var h in rows.SelectMany(r=>r.Descendants(W+"trHeight")))h.SetAttributeValue(W+"hRule","atLeast");
      SetParagraph(rows[0].Elements(W+"tc").ElementAt(1).Element(W+"p"),q.Prompt);
      for(int i=0;i<4;i++)SetParagraph(rows[i+1].Elements(W+"tc").ElementAt(1).Element(W+"p"),q.Options[i]);
      // Essays are numbered s+2, so slot 0 gets "2- " and slot 1 gets "3- ".
      var e=d.Questions[g*4+2+s];SetParagraph(nodes[Essays[g*2+s]-1],(s+2)+"- "+SharedExport.StudentPrompt(bankStore.Resolve(e),e));
     }
     if(d!=null){
      var current=new Bank(Store.Root,p.Grade);
      for(int g=0;g<5;g++)for(int s=0;s<2;s++){
       int index=g*4+2+s;var draft=d.Questions[index];var source=current.Resolve(draft);var paragraph=nodes[Essays[g*2+s]-1];var added=new List<XElement>();
       if(draft.StimulusPng!=null)added.Add(SharedExport.AddImage(z,draft.StimulusPng,index+2000));
       // Because of the else-if, an essay gets comparison blocks or a timeline, never both.
       if(!source.OrdinaryEssay&&source.Raw.ComparisonPoints>0)added.AddRange(SharedExport.ComparisonBlocks(source,false));
       else if(source.Raw.Skill=="timeline"||source.Review.type=="timeline")added.Add(SharedExport.Timeline(source));
       if(added.Count>0){
        paragraph.AddAfterSelf(added);
        // Remove only original answer lines immediately below the inserted content.
        for(int cleanup=Essays[g*2+s];cleanup<Math.Min(nodes.Length,Essays[g*2+s]+8);cleanup++){
         // The scan uses the nodes array captured before insertion, so inserted elements are never
         // examined. It checks up to eight original elements after the paragraph and removes only
         // those with more than 10 characters, all dots or whitespace, and no drawing or pict.
         var old=nodes[cleanup];var text=string.Concat(old.Descendants(W+"t").Select(t=>t.Value));
         if(text.Length>10&&text.All(c=>c=='.'||char.IsWhiteSpace(c))&&!old.Descendants(W+"drawing").Any()&&!old.Descendants(W+"pict").Any())old.Remove();
        }
       }
      }
     }
     SaveXml(z,"word/document.xml",doc);
     var header=Read(z,"word/header2.xml");
     // The header writes the year with spaces, so "2026/2027" becomes "2026 / 2027".
     Replace(header.Root,"الفصل الثاني","الفصل "+sem);Replace(header.Root,"النصف الثاني","النصف "+sem);Replace(header.Root,"2025 / 2026",p.AcademicYear.Replace("/"," / "));Replace(header.Root,".................................",p.School);Replace(header.Root,"...........................",grade);
     // The appended run is right-to-left at sz 16, which is 8 point because sz counts half-points.
     if(Evaluation.IsDemo){var first=header.Root.Elements(W+"p").First();first.Add(new XElement(W+"r",new XElement(W+"rPr",new XElement(W+"rtl"),new XElement(W+"sz",new XAttribute(W+"val","16"))),new XElement(W+"t",new XAttribute(XNamespace.Xml+"space","preserve")," [نسخة تجريبية 0.15.2]")));}
     SaveXml(z,"word/header2.xml",header);
     // Setting updateFields to true asks Word to refresh fields when the file is opened.
     var settings=Read(z,"word/settings.xml");var upd=settings.Root.Element(W+"updateFields");if(upd==null)settings.Root.Add(new XElement(W+"updateFields",new XAttribute(W+"val","true")));else upd.SetAttributeValue(W+"val","true");SaveXml(z,"word/settings.xml",settings);
    }
    if(File.Exists(path))File.Replace(tmp,path,null);else File.Move(tmp,path);
   }finally{if(File.Exists(tmp))File.Delete(tmp);}
  }
 }

 public static class FinalSelection {
  /// <summary>
  /// Unit and Depth are zero-based and Kind is 0 for mcq, 1 otherwise. Take is the count the search
  /// picks from Items.
  /// </summary>
  sealed class Cell{public int Unit,Depth,Kind,Take;public List<Item> Items;}
  public static Draft Generate(Bank bank,Plan plan,int seed,IDictionary<string,string> stimuli){
   if(plan.Rows!=null)return Blueprint.Generate(bank,plan,seed,stimuli);
   ElradorLicensing.Gate.Require();
   bank.ValidatePlan(plan,true);
   int target=plan.Mode=="midterm"?12:20;
   if(plan.Count!=target||plan.Kind!="all")throw new InvalidOperationException("القالب يتطلب "+target+" سؤالاً وجميع الأنواع: نصفها اختيار والنصف الآخر مقالي.");
   var rng=new Random(seed);
   // Prompts that differ only in whitespace or punctuation keep only their first item. For
   // example, "What is X?" and "What is X" collapse into one.
   var candidates=bank.Filter(plan,true,stimuli).Where(q=>plan.Mode=="midterm"||FinalTemplate.Supports(q))
    .GroupBy(q=>new string(q.Review.prompt.Where(c=>!char.IsWhiteSpace(c)&&!char.IsPunctuation(c)).ToArray()))
    .Select(g=>g.First())
    .ToList();
   // Items are shuffled with the seeded generator. Smallest cells are searched first so that tight
   // choices are made early.
   var cells=candidates.GroupBy(q=>new{unit=q.Review.unit,dok=q.Review.dok,kind=q.Review.type=="mcq"?0:1}).Select(g=>new Cell{Unit=g.Key.unit-1,Depth=g.Key.dok-1,Kind=g.Key.kind,Items=g.OrderBy(q=>rng.Next()).ToList()}).OrderBy(c=>c.Items.Count).ThenBy(c=>c.Depth).ThenBy(c=>c.Unit).ToArray();
   // The clones let the search change counts without touching the plan. Unit quotas apply only if
   // some unit count is positive.
   var depth=(int[])plan.DepthCounts.Clone();var units=(int[])plan.UnitCounts.Clone();bool unitQuotas=units.Any(x=>x>0);
   var kinds=new[]{target/2,target/2};var failed=new HashSet<string>();int visits=0;
   Func<int,bool> search=null;
   search=index=>{
    if(++visits>1000000)throw new InvalidOperationException("تجاوز البحث حد المحاولات. اختر الأسئلة يدوياً أو عدّل الأعداد؛ لم يتغير أي توزيع تلقائياً.");
    // Success requires every depth, kind and, when used, unit count to reach zero together.
    if(depth.Sum()==0)return kinds.All(x=>x==0)&&(!unitQuotas||units.All(x=>x==0));
    if(index==cells.Length)return false;
    // Pruning checks whether the remaining cells can still supply enough. For example, if depth 0
    // still needs 3 but the remaining depth-0 cells hold one item each in two cells, capacity is 2
    // and the branch fails.
    for(int i=0;i<3;i++)if(cells.Skip(index).Where(c=>c.Depth==i).Sum(c=>Math.Min(c.Items.Count,kinds[c.Kind]))<depth[i])return false;
    for(int k=0;k<2;k++)if(cells.Skip(index).Where(c=>c.Kind==k).Sum(c=>Math.Min(c.Items.Count,depth[c.Depth]))<kinds[k])return false;
    if(unitQuotas)for(int u=0;u<6;u++)if(cells.Skip(index).Where(c=>c.Unit==u).Sum(c=>Math.Min(c.Items.Count,Math.Min(depth[c.Depth],kinds[c.Kind])))<units[u])return false;
    // The state depends only on the index and the remaining counts, so a failed state is never
    // explored twice.
    string key=index+":"+string.Join(",",depth)+":"+string.Join(",",kinds)+(unitQuotas?":"+string.Join(",",units):"");if(failed.Contains(key))return false;
    var cell=cells[index];int limit=Math.Min(cell.Items.Count,Math.Min(depth[cell.Depth],kinds[cell.Kind]));if(unitQuotas)limit=Math.Min(limit,units[cell.Unit]);
    // Trying take values in seeded random order varies the results while keeping them reproducible
    // for the same seed.
    foreach(int take in Enumerable.Range(0,limit+1).OrderBy(_=>rng.Next())){
     depth[cell.Depth]-=take;kinds[cell.Kind]-=take;if(unitQuotas)units[cell.Unit]-=take;cell.Take=take;
     if(search(index+1))return true;
     // Undoing the counts restores the state for the next take value.
     depth[cell.Depth]+=take;kinds[cell.Kind]+=take;if(unitQuotas)units[cell.Unit]+=take;cell.Take=0;
    }
    failed.Add(key);return false;
   };
   if(!search(0))throw new InvalidOperationException("لا تكفي الأسئلة النصية المتاحة لتحقيق أعداد الوحدات والعمق مع نصف الأسئلة اختيار والنصف الآخر مقالي. عدّل الأعداد أو اختر يدوياً؛ لم يُغيّر التوزيع.");
   // Each cell contributes the first Take items of its shuffled list.
   var selected=cells.SelectMany(c=>c.Items.Take(c.Take));
   var draft=new Draft{BankRevision=bank.Revision,Plan=Store.Clone(plan),Questions=selected.Select(q=>Bank.Create(q,stimuli)).ToList()};FinalTemplate.Arrange(bank,draft);if(plan.Mode=="midterm")MidtermTemplate.Validate(bank,draft);else FinalTemplate.Validate(bank,draft);return draft;
  }
 }
}
