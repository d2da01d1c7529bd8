/*
 * Builds the generated question bank from knowledge.json and merges it with the bundled and user
 * question files. Build makes a multiple-choice and a short question from each fact, one- and
 * two-property comparisons for every pair of names, an essay from each task, and one timeline
 * question for each era left out. It then merges teacher imports, stops on duplicates, adds the
 * expanded and supplement files, attaches source links and prepares each question. LoadBank calls
 * Build and appends stored user questions whose ids are not yet present. Every generated id starts
 * with G-, and ContentGuard.Keys relies on that prefix to find the fact or task behind a question.
 */
using System.Collections.Generic;using System.IO;using System.Linq;
public class Fact{public string Key,Prompt,Value,Evidence;public int Unit,Page;public string[] Distractors;public string[] Keys;}
public class ComparisonData{public string Key;public int Unit,Page;public string[] Names;public string[] Properties;public string[][] Values;public string[] Keys;}
public class SourceTask{public string Key,Prompt,Value;public int Unit,Page,Depth;public string[] Keys;}
public class Era{public string Name,Date;}
public class Knowledge{public List<Fact> Facts;public List<ComparisonData> Comparisons;public List<SourceTask> Tasks;public List<Era> Eras;public List<StyledQuestion> StyledQuestions;}
public class StyledQuestion{public string Id,Text,Answer;public int Unit,Page;public string[] Options,Keys;}
public static class LocalGenerator {
 /// <summary>
 /// Depth selects the outcome and rationale text. Depths 2 and 1 each have their own wording, and
 /// any other depth, such as 3 for two-property comparisons, gets the comparison wording.
 /// </summary>
 static Question Make(string id,string concept,int unit,int page,int depth,string kind,string prompt,string answer)=>
  new Question{Id="G-"+id,ConceptKey=concept,Unit=unit,Page=page,Depth=depth,Kind=kind,Text=prompt,Answer=answer,Skill="",Options=new string[0],
   Source="كتاب الدراسات الاجتماعية الثامن 2026/2027",Origin="توليد محلي من محتوى الكتاب",
   Outcome=depth==2?"يفهم معلومات الدرس ويطبقها":depth==1?"يسترجع معلومات الدرس":"يقارن من نقطتين وفق ضابط المعلم",
   Rationale=depth==2?"فهم أو تفسير أو تطبيق معلومات الكتاب":depth==1?"استدعاء معلومة موثقة من الكتاب":"مقارنة من نقطتين وفق الضابط المحدد"};
 /// <summary>
 /// Unit 2 uses the fact key, except page 43, which gives eras. In other units, page 15 splits into
 /// crust, core or mantle by fixed words in the prompt, and page 23, or page 22 with one fixed
 /// word, gives rocks. Page 27 gives oceans, and anything else falls back to the fact key.
 /// </summary>
 static string Topic(Fact f)=>f.Unit==2?(f.Page==43?"eras":f.Key):f.Page==15?(f.Prompt.Contains("القشرة")||f.Prompt.Contains("القشرتين")||f.Prompt.Contains("نعيش")?"crust":f.Prompt.Contains("نواة")||f.Prompt.Contains("النواة")?"core":"mantle"):f.Page==23||(f.Page==22&&f.Prompt.Contains("الصخور"))?"rocks":f.Page==27?"oceans":f.Key;
 /// <summary>
 /// Only an exact match gets a completion-style stem; a prompt that differs even in spacing or
 /// diacritics comes back unchanged.
 /// </summary>
 public static string PaperStyle(string prompt){var map=new Dictionary<string,string>{
  {"ما الحالة الفيزيائية للنواة الخارجية؟","تكون النواة الخارجية في الحالة:"},{"ما الحالة الفيزيائية للنواة الداخلية؟","تكون النواة الداخلية في الحالة:"},
  {"كم يبلغ سمك الوشاح تقريبًا؟","يبلغ سمك طبقة الوشاح تقريبًا:"},{"ما نوع صخور القشرة القارية؟","تتكون القشرة القارية من صخور:"},
  {"ما نوع صخور القشرة المحيطية؟","تتكون القشرة المحيطية من صخور:"},{"ما الغاز الأكثر نسبة في الهواء؟","الغاز الذي يشكل النسبة الأكبر من حجم الهواء هو:"},
  {"كم تبلغ نسبة النيتروجين في الهواء؟","تبلغ نسبة غاز النيتروجين في الهواء:"},{"كم تبلغ نسبة الأكسجين في الهواء؟","تبلغ نسبة غاز الأكسجين في الهواء:"},
  {"من الملك الذي وحّد القطرين؟","الملك الذي وحّد القطرين في بداية العصر العتيق هو:"},{"من الملك الذي طرد الهكسوس؟","الملك الذي طرد الهكسوس من مصر هو:"},
  {"ما عاصمة الدولة الوسطى؟","اتخذ ملوك الدولة الوسطى عاصمة لهم مدينة:"},{"من أي نبات صنع المصريون القدماء الورق؟","صنع المصريون القدماء الورق من نبات:"},
  {"ما الكتابة التي عرفها المصريون القدماء؟","تُعرف الكتابة التي استخدمها المصريون القدماء باسم:"},{"ما نظام الحكم في مصر القديمة؟","كان نظام الحكم في الحضارة المصرية القديمة:"},
  {"أي المحيطات أكبر مساحة؟","أي المحيطات التالية يعد الأكبر مساحة؟"},{"أي المحيطات أصغر مساحة؟","أي المحيطات التالية يعد الأصغر مساحة؟"},
  {"ما الغرض الرئيس من المعابد المصرية القديمة؟","أُقيمت المعابد في مصر القديمة بهدف:"},{"ما المنصب الذي يلي الفرعون في هرم عناصر الحكم؟","يلي الفرعون في هرم عناصر الحكم منصب:"}};
  return map.ContainsKey(prompt)?map[prompt]:prompt;}
 public static List<Question> Build(){
  var k=Store.Read<Knowledge>(Store.DefaultData("knowledge.json"));var list=new List<Question>();
  foreach(var f in k.Facts){
   var mc=Make(f.Key+"-mc",Topic(f),f.Unit,f.Page,1,"mcq",f.Prompt,f.Value);
   // The correct value is placed first. Concat throws if f.Distractors is null.
   mc.Options=new[]{f.Value}.Concat(f.Distractors).ToArray();
   // Only the multiple-choice variant is reworded by PaperStyle; the short variant keeps the
   // original prompt.
   mc.SourceExcerpt=f.Evidence;mc.ContentKeys=f.Keys;mc.Text=PaperStyle(mc.Text);list.Add(mc);
   var s=Make(f.Key+"-short",Topic(f),f.Unit,f.Page,1,"essay",f.Prompt,f.Value+". تمنح 3 درجات للإجابة الصحيحة.");
   s.SourceExcerpt=f.Evidence;s.ContentKeys=f.Keys;list.Add(s);}
  for(int d=0;d<k.Comparisons.Count;d++){ var c=k.Comparisons[d];
   // Every pair i<j of names meets every property p. With 3 names and 2 properties that gives 3
   // pairs × 2 = 6 single-property questions. Values needs a row for each name and a column for
   // each property.
   for(int i=0;i<c.Names.Length;i++)for(int j=i+1;j<c.Names.Length;j++) for(int p=0;p<c.Properties.Length;p++){ var prompt="قارن بين "+c.Names[i]+" و"+c.Names[j]+" من حيث "+c.Properties[p]+" فقط.";
    var answer=c.Names[i]+": "+c.Values[i][p]+"؛ "+c.Names[j]+": "+c.Values[j][p];
    var cm=Make(c.Key+"-"+i+"-"+j+"-"+p,c.Key,c.Unit,c.Page,2,"essay",prompt,answer+". 1.5 درجة لكل طرف صحيح.");
    cm.ComparisonPoints=1;cm.ContentKeys=c.Keys;cm.ComparisonNames=new[]{c.Names[i],c.Names[j]};
    cm.ComparisonLabels=new[]{c.Properties[p]};cm.ComparisonAnswers=new[]{new[]{c.Values[i][p],c.Values[j][p]}};
    // The stem overwrites the prompt passed to Make. Questions on the same pair then differ only
    // in ComparisonLabels, which the duplicate check and ContentGuard.Conflict both join to the
    // text.
    cm.Text="قارن بين "+c.Names[i]+" و"+c.Names[j]+" من خلال الجدول التالي:";
    cm.SourceExcerpt=answer;
    list.Add(cm);
    // Each later property q>p is paired with p for a depth-3, two-point question. Three properties
    // give the pairs (0,1), (0,2) and (1,2).
    for(int q=p+1;q<c.Properties.Length;q++){
    var prompt2="قارن بين "+c.Names[i]+" و"+c.Names[j]+" من حيث "+c.Properties[p]+" و"+c.Properties[q]+".";
    string two(int col){return c.Names[i]+" "+c.Values[i][col]+"، "+c.Names[j]+" "+c.Values[j][col];}
    var answer2=c.Properties[p]+": "+(two(p))+". "+c.Properties[q]+": "+(two(q));
    var cm2=Make(c.Key+"-"+i+"-"+j+"-"+p+"-"+q,c.Key,c.Unit,c.Page,3,"essay",prompt2,answer2+". 0.75 درجة لكل عنصر صحيح (3 درجات).");
    cm2.ComparisonPoints=2;cm2.ContentKeys=c.Keys;cm2.ComparisonNames=new[]{c.Names[i],c.Names[j]};
    cm2.ComparisonLabels=new[]{c.Properties[p],c.Properties[q]};
    cm2.ComparisonAnswers=new[]{new[]{c.Values[i][p],c.Values[j][p]},new[]{c.Values[i][q],c.Values[j][q]}};
    cm2.Text="قارن بين "+c.Names[i]+" و"+c.Names[j]+" من خلال الجدول التالي:";
    cm2.SourceExcerpt=answer2;
    list.Add(cm2);
   }
   }
  }
  foreach(var t in k.Tasks){
   // The default marks note is appended only when the value contains neither of the two marks
   // words.
   var q=Make(t.Key,t.Key,t.Unit,t.Page,t.Depth,"essay",t.Prompt,t.Value+(t.Value.Contains("درجة")||t.Value.Contains("درجات")?"":" (3 درجات للإجابة المكتملة، مع تقدير الإجابة الجزئية حسب اكتمال التفسير.)"));
   q.SourceExcerpt=t.Value;q.ContentKeys=t.Keys;
   // Tasks on unit 1, pages 15 and 23, get a fixed concept key in place of the task key.
   if(t.Unit==1&&t.Page==15)q.ConceptKey="core";
   if(t.Unit==1&&t.Page==23)q.ConceptKey="rocks";
   list.Add(q);}
  // One question per era, each leaving that era out: 5 eras give 5 questions with 4 eras each. The
  // prompt lists the kept eras reversed, while the answer and TimelineDates keep the stored order,
  // so the answer expects the stored order.
  for(int omit=0;omit<k.Eras.Count;omit++){
   var kept=k.Eras.Where((e,i)=>i!=omit).ToArray();var q=Make("timeline-"+omit,"eras",2,43,2,"essay",
    "رتب العصور الآتية على الخط الزمني من الأقدم إلى الأحدث: "+string.Join("، ",kept.Reverse().Select(e=>e.Name))+".",
    string.Join("؛ ",kept.Select(e=>e.Date+": "+e.Name))+". درجة لكل موضع صحيح.");
   q.Skill="timeline";
   // Each kept era adds a key chosen by how its date string begins; any date that matches none of
   // the first three prefixes maps to hyksos.
   q.ContentKeys=new[]{"eras"}.Concat(kept.Select(e=>e.Date.StartsWith("3200")?"unification":e.Date.StartsWith("2800")?"pyramids":e.Date.StartsWith("2065")?"middle-kingdom":"hyksos")).ToArray();
   q.TimelineDates=kept.Select(e=>e.Date).ToArray();q.SourceExcerpt=string.Join("؛ ",kept.Select(e=>e.Name+": "+e.Date));q.Outcome="يوزع العصور على خط زمني";list.Add(q);}
  // s.Keys[0] becomes the concept key, so each styled question needs at least one key.
  foreach(var s in k.StyledQuestions??new List<StyledQuestion>()){var q=Make(s.Id,s.Keys[0],s.Unit,s.Page,1,"mcq",s.Text,s.Answer);q.Options=s.Options;q.ContentKeys=s.Keys;q.SourceExcerpt=s.Answer;list.Add(q);}
  // This runs after every generated question exists, so both rewrites cover all kinds.
  // Substring(4) drops the four-character prefix, including its space.
  foreach(var q in list){ if(q.Text.StartsWith("فسر ")) q.Text="بم تفسر "+q.Text.Substring(4); if(q.Text.StartsWith("أي ")) q.Text=q.Text.Replace("الآتية","التالية"); }
  if(File.Exists(Store.DefaultData("teacher-imports.json")))foreach(var item in Store.Read<List<Question>>(Store.DefaultData("teacher-imports.json"))){
   // An import matches a generated question by kind, normalized text and identical labels. A match
   // only takes the import's reference fields; otherwise the whole import is added.
   var existing=list.FirstOrDefault(q=>q.Kind==item.Kind&&ContentGuard.Normalize(q.Text)==ContentGuard.Normalize(item.Text)&&string.Join("|",q.ComparisonLabels??new string[0])==string.Join("|",item.ComparisonLabels??new string[0]));
   if(existing==null)list.Add(item);else{existing.ReferenceFile=item.ReferenceFile;existing.ReferencePage=item.ReferencePage;existing.ReferenceItem=item.ReferenceItem;}}
  // A duplicate id, or a duplicate kind+text+labels, aborts the build. The check runs before the
  // bundled files are added, so those are not checked here.
  if(list.GroupBy(q=>q.Id).Any(g=>g.Count()>1)||list.GroupBy(q=>q.Kind+q.Text+string.Join("|",q.ComparisonLabels??new string[0])).Any(g=>g.Count()>1))throw new System.Exception("تكرار غير متوقع في حزمة المحتوى");
  list.RemoveAll(q=>QuestionRules.Free(q));
  list.AddRange(Store.Read<List<Question>>(Store.DefaultData("expanded-questions.json")));
  list.AddRange(Store.Read<List<Question>>(Store.DefaultData("supplement-questions.json")));
  // Single throws unless exactly one question in the combined list has the link's id.
  foreach(var link in Store.Read<List<Question>>(Store.DefaultData("source-links.json"))){var q=list.Single(x=>x.Id==link.Id);q.ReferenceFile=link.ReferenceFile;q.ReferencePage=link.ReferencePage;q.ReferenceItem=link.ReferenceItem;}
  ChoiceOrder.Review(list);
  foreach(var q in list){
   // Each listed fact's keys become key:aspect pairs, with the aspect taken from the fact prompt.
   // First throws if an id names no fact.
   if(q.FactIds!=null)q.AssessmentKeys=q.FactIds.SelectMany(id=>{var f=k.Facts.First(x=>x.Key==id);return f.Keys.Select(key=>key+":"+QuestionRules.Aspect(f.Prompt));}).Distinct().ToArray();
   QuestionRules.Prepare(q);}
  LearningOutcomes.Apply(list);
  return list;
 }
 /// <summary>
 /// A stored question is kept if it is user-created or its id starts with neither B nor G-, and
 /// only if no question already has its id. Prepare then runs on every question again, including
 /// those Build already prepared.
 /// </summary>
 public static List<Question> LoadBank(){var list=Build();var path=Path.Combine(Store.UserRoot,"bank.json");if(File.Exists(path))foreach(var q in Store.Read<List<Question>>(path).Where(q=>q.UserCreated||(!q.Id.StartsWith("B")&&!q.Id.StartsWith("G-"))))if(!list.Any(x=>x.Id==q.Id))list.Add(q);foreach(var q in list)QuestionRules.Prepare(q);
  // ChoiceOrder and LearningOutcomes run again so the appended user questions are covered too.
  ChoiceOrder.Apply(list);LearningOutcomes.Apply(list);return list;}
}
