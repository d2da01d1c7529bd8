/*
 * Holds the grade-8 outcome linkage and the per-grade store of teacher-written questions.
 * OutcomeAlignment checks a mapping file and its outcome catalog against the hashes and counts in
 * a CatalogEntry, then attaches links to items and formats them for display. PersonalRules turns
 * copied or new items into teacher-authored ones by stripping source attribution, keeps the Raw
 * and Review halves in step, and validates them. PersonalStore runs every save through those rules
 * and writes a JSON file per grade, using file and record revision counters to detect edits made
 * in another session.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

[assembly:AssemblyVersion("0.15.2.0")]

namespace CalnoTro
{
  /// <summary>
  /// Built once per bank entry; the constructor throws InvalidDataException on the first failed
  /// check, so a constructed instance always holds a mapping that passed every check below.
  /// </summary>
  public sealed class OutcomeAlignment
  {
    readonly OutcomeMapping mapping;
    readonly OutcomeSourceCatalog catalog;
    readonly Dictionary<string, OutcomeLink> links;
    static void Check(bool ok, string message)
    {
      if (!ok) throw new InvalidDataException("بيانات ربط النتاج: "+message);
    }
    /// <summary>
    /// Hashes the two files before parsing them. If either file was altered after the entry was
    /// recorded, nothing is read.
    /// </summary>
    public OutcomeAlignment(string root, CatalogEntry entry)
    {
      Check(entry.grade == 8, "الربط المرفق للثامن فقط.");
      string file = Path.Combine(root, "grades", entry.outcome_path), cfile = Path.Combine(root, "grades", entry.outcome_catalog_path);
      Check(Bank.Hash(file) == entry.outcome_sha256 && Bank.Hash(cfile) == entry.outcome_catalog_sha256, "بصمة المصدر أو الربط غير مطابقة.");
      mapping = Store.Read<OutcomeMapping>(file);
      catalog = Store.Read<OutcomeSourceCatalog>(cfile);
      // Ties the mapping, the catalog and the entry together: same library file, hash and academic
      // year on both sides, and the mapped bank hash and question count must equal the entry's.
      Check(mapping.source.grade == 8 && catalog.grade == 8 && mapping.source.libraryFileId == catalog.libraryFileId && mapping.source.sha256 == catalog.sha256 && mapping.source.academicYear == catalog.academicYear && mapping.bank.sha256 == entry.bank_sha256 && mapping.bank.questionCount == entry.count, "هوية البنك أو المصدر مختلفة.");
      // The catalog must hold exactly 52 outcomes, and both the outcome id and the composite
      // library:unit:strand:code key must be unique across all of them.
      Check(catalog.outcomes.Length == 52 && catalog.outcomes.Select(x=>x.outcomeId).Distinct().Count() == 52 && catalog.outcomes.Select(x=>catalog.libraryFileId+":"+x.unit+":"+x.strand+":"+x.code).Distinct().Count() == 52, "هوية مركبة مكررة.");
      // The count check plus the distinct check make the question ids unique, so ToDictionary
      // below cannot throw on a duplicate key.
      Check(mapping.questions.Length == entry.count && mapping.questions.Select(x=>x.questionId).Distinct().Count() == entry.count, "معرف سؤال مكرر أو مفقود.");
      links = mapping.questions.ToDictionary(x=>x.questionId);
      var source = catalog.outcomes.ToDictionary(x=>x.outcomeId);
      foreach(var e in links.Values)
      {
        // Only these three alignment kinds are accepted, and no link may claim full outcome
        // achievement.
        Check(new [] {"direct","partial","unmapped"}.Contains(e.alignment) && !e.fullOutcomeAchievementClaimAllowed && e.outcomeIds != null && e.outcomes != null, "نوع ارتباط غير صالح.");
        // The embedded outcome list must repeat outcomeIds in the same order, with no duplicate
        // ids.
        Check(e.outcomeIds.Distinct().Count()==e.outcomeIds.Length && e.outcomes.Select(x=>x.outcomeId).SequenceEqual(e.outcomeIds), "روابط غير متوافقة.");
        if(e.alignment=="unmapped") Check(e.outcomeIds.Length==0,"اقتراح غير مربوط طُبق آلياً."); else
        {
          Check(e.outcomeIds.Length>0 && !string.IsNullOrWhiteSpace(e.scopeExplanation) && !string.IsNullOrWhiteSpace(e.displayLabel), "نطاق الارتباط ناقص.");
          // Partial links must carry exactly the fixed partial-alignment warning as their label.
          if(e.alignment=="partial") Check(e.displayLabel=="ارتباط جزئي بالنتاج؛ لا يدل على تحقق النتاج كاملًا", "تحذير الارتباط الجزئي مفقود.");
          foreach(var o in e.outcomes)
          {
            Check(source.ContainsKey(o.outcomeId), "نتاج غير معروف.");
            // Each embedded outcome is compared field by field with its catalog entry; the unit is
            // taken from the link, not from the outcome.
            var exact = source[o.outcomeId]; Check(exact.unit==e.unit && exact.strand==o.strand && exact.code==o.code && exact.text==o.text && exact.sourcePage==o.sourcePage, "رمز أو نص أو فرع أو صفحة لا تطابق المصدر.");
          }
        }
      }
    }
    /// <summary>
    /// Rejects items outside grade 8, items with no link, and items whose review unit differs from
    /// the link's unit. The item then shares this instance's link and catalog objects.
    /// </summary>
    public void Attach(Item item)
    {
      Check(item.Review.grade==8 && links.ContainsKey(item.Id), "سؤال غير معروف."); var l = links[item.Id];
      Check(l.unit == item.Review.unit, "وحدة الربط مختلفة."); item.OutcomeLink = l; item.OutcomeSource = catalog;
    }
    /// <summary>
    /// Returns empty text for other grades and for unmapped links. Items that were never attached
    /// fall back to the raw outcome text. Otherwise it builds the label, one line per outcome as
    /// code — text [strand; page], the scope, and the source file and year.
    /// </summary>
    public static string Display(Item item)
    {
      if(item.Review.grade!=8) return "";
      var l=item.OutcomeLink; if(l==null) return item.Raw.Outcome??""; if(l.alignment=="unmapped") return "";
      return l.displayLabel+"\n"+string.Join("\n",l.outcomes.Select(o=>o.code+" — "+o.text+" ["+o.strand+"؛ ص "+o.sourcePage+"]"))+"\nنطاق الارتباط: "+l.scopeExplanation+"\nالمصدر: "+item.OutcomeSource.filename+"؛ "+item.OutcomeSource.academicYear+" — ليس اعتماداً لنتاجات السنة الحالية.";
    }
  }
/// <summary>
/// Revision counts saves of this one record and starts at 1.
/// </summary>
public class PersonalRecord { public Item Item; public bool Archived; public int Revision; }
/// <summary>
/// Revision here counts writes of the whole file and is what Write compares against.
/// </summary>
public class PersonalData { public int Version=1, Grade, Revision; public List<PersonalRecord> Questions=new List<PersonalRecord>(); }
public sealed class PersonalStore
{
  readonly string file; readonly int grade;
  /// <summary>
  /// Only grades 7 to 9 are accepted; each grade has its own file under the user root.
  /// </summary>
  public PersonalStore(int grade){ if(grade<7||grade>9) throw new InvalidDataException("صف غير صالح"); this.grade=grade; file=Path.Combine(Store.UserRoot,"Personal-v1","grade"+grade+".json"); }
  /// <summary>
  /// A missing file reads as an empty bank. Files over 25,000,000 bytes, duplicate ids, more than
  /// 2000 records, non-personal items or record revisions below 1 are rejected, and every item must
  /// also pass PersonalRules.Validate.
  /// </summary>
  public PersonalData Read(){ if(!File.Exists(file)) return new PersonalData{Grade=grade}; var f=new FileInfo(file); if(f.Length>25000000) throw new InvalidDataException("بنك المعلم كبير جدًا؛ لم يتغير الملف."); var d=Store.Read<PersonalData>(file); if(d==null||d.Version!=1||d.Grade!=grade||d.Revision<0||d.Questions==null||d.Questions.Count>2000||d.Questions.Any(x=>x==null||x.Item==null||!x.Item.Personal||x.Revision<1)||d.Questions.Select(x=>x.Item.Id).Distinct().Count()!=d.Questions.Count) throw new InvalidDataException("بنك المعلم غير صالح؛ احتفظ بالملف ونسخته الاحتياطية للاستعادة."); foreach(var q in d.Questions) PersonalRules.Validate(q.Item,grade); return d; }
  /// <summary>
  /// Callers pass the file revision they read; d.Revision is overwritten with expected+1.
  /// </summary>
  void Write(PersonalData d, int expected)
  {
    Directory.CreateDirectory(Path.GetDirectoryName(file));
    // Opening the lock file with FileShare.None makes a second writer fail to open it while this
    // one holds it.
    using(new FileStream(file+".lock",FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None))
    {
      // Rereads under the lock. If another session wrote after the caller's Read, the revisions
      // differ and nothing is written.
      if(Read().Revision!=expected) throw new InvalidOperationException("تغير البنك في جلسة أخرى. أعد فتحه قبل الحفظ."); d.Revision=expected+1;
      var t=file+"."+Guid.NewGuid().ToString("N")+".tmp";
      // Writes a uniquely named temp file, flushes it to disk, then swaps it in. File.Replace
      // keeps the previous file as .bak. The finally block removes the temp file if the swap did
      // not happen.
      try{ var b=Encoding.UTF8.GetBytes(Store.Json.Serialize(d)); if(b.Length>25000000) throw new InvalidDataException("تجاوز حجم بنك المعلم الحد المتاح."); using(var stream=new FileStream(t,FileMode.CreateNew,FileAccess.Write)) { stream.Write(b,0,b.Length); stream.Flush(true); } if(File.Exists(file)) File.Replace(t,file,file+".bak"); else File.Move(t,file); }
      finally{ if(File.Exists(t)) File.Delete(t); }
    }
  }
  /// <summary>
  /// expectedRecordRevision is 0 for a question not yet in the bank, and the record's current
  /// Revision otherwise.
  /// </summary>
  public void Save(Item item,int expectedRecordRevision)
  {
    PersonalRules.Validate(item,grade); if(!item.Personal) throw new InvalidOperationException("احفظ نسخة شخصية أولاً.");
    var d=Read(); var old=d.Questions.FirstOrDefault(q=>q.Item.Id==item.Id); if((old==null?0:old.Revision)!=expectedRecordRevision) throw new InvalidOperationException("تغير السؤال؛ أعد فتحه قبل الحفظ.");
    // Stores a clone, so later edits to the caller's item do not change the saved record.
    if(old==null){ if(d.Questions.Count>=2000) throw new InvalidOperationException("الحد الأقصى 2000 سؤال شخصي لكل صف."); d.Questions.Add(new PersonalRecord{Item=Store.Clone(item),Revision=1}); }
    else { old.Item=Store.Clone(item); old.Revision++; }
    // Passes the file revision from the Read above, so Write fails if the file changed since then.
    Write(d,d.Revision);
  }
  /// <summary>
  /// Single throws when the id is absent. Duplicates cannot occur because Read rejects them.
  /// </summary>
  public void Archive(string id,bool archived,int expectedRecordRevision){ var d=Read(); var q=d.Questions.Single(x=>x.Item.Id==id); if(q.Revision!=expectedRecordRevision) throw new InvalidOperationException("تغير السؤال؛ أعد فتحه."); q.Archived=archived; q.Revision++; Write(d,d.Revision); }
}
public static class PersonalRules
{
  public const string Notice="إعداد أو تعديل المعلم — ليس اقتباسًا حرفيًا موثقًا من الكتاب";
  /// <summary>
  /// Lowercase hex SHA-256 of the UTF-8 text; null hashes the same as an empty string.
  /// </summary>
  public static string Digest(string text){using(var sha=SHA256.Create())return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(text??""))).Replace("-","").ToLowerInvariant();}
  /// <summary>
  /// Copies only the seven identity fields before hashing, so other fields on the source do not
  /// change the hash.
  /// </summary>
  public static string SourceHash(OutcomeSource o)=>ObjectHash(o==null?null:new OutcomeSource{libraryFileId=o.libraryFileId,filename=o.filename,sha256=o.sha256,academicYear=o.academicYear,grade=o.grade,semester=o.semester,pageCount=o.pageCount});
  /// <summary>
  /// Round-trips the value through JSON and hashes a canonical form, so two equal objects hash
  /// alike whatever their property order.
  /// </summary>
  public static string ObjectHash(object value){return Digest(Canonical(Store.Json.DeserializeObject(Store.Json.Serialize(value))));}
  static string Canonical(object v)
  {
    // Dictionary keys are sorted ordinally and arrays keep their order. For example, {b:1,a:2}
    // becomes {"a":2,"b":1}.
    if(v==null)return "null"; var d=v as IDictionary<string,object>; if(d!=null)return "{"+string.Join(",",d.Keys.OrderBy(k=>k,StringComparer.Ordinal).Select(k=>Store.Json.Serialize(k)+":"+Canonical(d[k])))+"}"; var a=v as object[]; if(a!=null)return "["+string.Join(",",a.Select(Canonical))+"]"; return Store.Json.Serialize(v);
  }
  public static void Teacher(Item i)
  {
    // Clears every outcome link and source attribution and marks the item as teacher-authored.
    // Validate later demands exactly this state for teacher-authored items.
    i.TeacherAuthored=true; i.OutcomeLink=null; i.OutcomeSource=null; i.Review.source_file=Notice; i.Review.review_status="teacher-authored"; i.Review.confidence="teacher-review-required"; i.Review.evidence_short=null; i.Review.review_flags=new[]{"teacher-authored"};
    i.Raw.SourceExcerpt=null; i.Raw.Outcome=null; i.Raw.OutcomeCode=null; i.Raw.OutcomeSource=null; i.Raw.OutcomeYear=null; i.Raw.OutcomeSourcePage=0; i.Raw.Origin=Notice; i.Raw.UserCreated=true; i.Raw.ConceptKey=null; i.Raw.AssessmentKeys=null;
    // Each answer point is recorded as non-verbatim, with the notice as its verification text.
    if(i.Raw.Assessment!=null) i.Raw.Assessment.AnswerPointSources=i.Raw.AnswerPoints.Select(t=>new AnswerPointSource{Text=t,Verbatim=false,Verification=Notice}).ToArray();
  }
  public static Item Copy(Item source,bool newIdentity)
  {
    // The ??= style assignments keep the earliest origin across repeated copies. A
    // teacher-authored source gives no OriginalSource.
    var i=Store.Clone(source); i.OriginalId=i.OriginalId??source.Id; i.OriginalSource=i.OriginalSource??(source.TeacherAuthored?null:source.Review.source_file+" | "+source.BookHash+" | "+source.Id);
    // For blank maps, the map image is embedded once along with its digest, so Validate can detect
    // a changed image.
    if(AssessmentRules.IsSkill(i)&&i.Raw.Assessment.SkillAsset.Type=="blank_map"&&i.EmbeddedMap==null){ i.EmbeddedMap=AssessmentRules.MapImage(source,Store.Root);i.EmbeddedMapHash=Digest(i.EmbeddedMap); }
    // With newIdentity the copy gets a fresh P- id in both Raw and Review, which Validate requires
    // for personal items.
    Teacher(i); if(newIdentity){ i.Personal=true; i.Review.id=i.Raw.Id="P-"+Guid.NewGuid().ToString("N"); }
    return i;
  }
  /// <summary>
  /// Builds a placeholder question. MCQ items get four distinct options with the first correct;
  /// other items get three one-mark answer points, and timeline items also get three date slots.
  /// </summary>
  public static Item New(int grade,int unit,int lesson,int depth,bool mcq,bool timeline)
  {
    var i=new Item{Personal=true,TeacherAuthored=true,BookHash="teacher-authored",Raw=new Question(),Review=new ReviewQuestion{grade=grade,semester=1,unit=unit,lesson=lesson,dok=depth,type=mcq?"mcq":timeline?"timeline":"essay",unit_title="الوحدة "+unit,source_pdf_pages=new int[0],source_printed_pages=new int[0]}};
    i.Raw.Id=i.Review.id="P-"+Guid.NewGuid().ToString("N");i.Raw.Kind=mcq?"mcq":"essay";i.Raw.Unit=unit;i.Raw.Depth=depth;i.Raw.Text="سؤال المعلم";
    i.Raw.AnswerPoints=mcq?null:new[]{"النقطة الأولى","النقطة الثانية","النقطة الثالثة"};i.Raw.Answer=mcq?"أ":string.Join("\n",i.Raw.AnswerPoints);
    if(mcq){i.Raw.Options=new[]{"أ","بب","ججج","دددد"};i.Raw.Correct=0;}else{i.Raw.Assessment=new Assessment{Version=1,Marks=3m,Sections=new AssessmentSection[0],Scoring=Enumerable.Range(0,3).Select(x=>new ScoringPoint{AnswerPointIndex=x,Marks=1m}).ToArray()};if(timeline){i.Raw.Skill="timeline";i.Raw.TimelineDates=new[]{"الزمن الأول","الزمن الثاني","الزمن الثالث"};i.Raw.Assessment.SkillAsset=new SkillAsset{Type="timeline",Slots=i.Raw.TimelineDates,SourcePages=new int[0],AnswerKey=i.Raw.AnswerPoints};}}
    Sync(i); Teacher(i); return i;
  }
  /// <summary>
  /// Copies the Raw fields into Review. Validate compares prompt and correct_answer, so this must
  /// run after any Raw edit.
  /// </summary>
  public static void Sync(Item i){Question q=i.Raw;ReviewQuestion r=i.Review;r.prompt=q.Text;r.correct_answer=q.Answer;r.structured_answer=q.Answer;r.answer_points=q.AnswerPoints;r.options=q.Options;r.correct_option_index=q.Kind=="mcq"?(int?)q.Correct:null;r.assessment=q.Assessment;r.comparison_points=q.ComparisonPoints;r.comparison_names=q.ComparisonNames;r.comparison_labels=q.ComparisonLabels;r.comparison_answers=q.ComparisonAnswers;r.timeline_dates=q.TimelineDates;}
  /// <summary>
  /// Keeps the source's id, because Copy is called without a new identity.
  /// </summary>
  public static Item Edit(Item source,string prompt,string answer,string[] options,int correct)
  {
    var i=Copy(source,false);var q=i.Raw;q.Text=(prompt??"").Trim();
    // Essay answers must keep the same number of lines as the existing answer points. Comparison
    // answers are paired in order: with ComparisonPoints 2 and four lines, the result is
    // [[p0,p1],[p2,p3]].
    if(q.Kind=="mcq"){q.Options=options;q.Correct=correct;if(options==null||options.Length!=4||correct<0||correct>3)throw new InvalidDataException("أدخل أربعة بدائل ورقم الإجابة الصحيح.");q.Answer=options[correct];}
    else{string[] p=(answer??"").Replace("\r","").Split('\n');if(p.Length!=q.AnswerPoints.Length||p.Any(string.IsNullOrWhiteSpace))throw new InvalidDataException("احتفظ بعدد نقاط التصحيح: "+q.AnswerPoints.Length+"؛ نقطة في كل سطر، دون تغيير درجاتها.");q.AnswerPoints=p;q.Answer=string.Join("\n",p);if(q.ComparisonPoints>0)q.ComparisonAnswers=Enumerable.Range(0,q.ComparisonPoints).Select(n=>new[]{p[n*2],p[n*2+1]}).ToArray();if(q.Assessment.Sections.Length!=0&&!AssessmentRules.HasSections(q))throw new InvalidDataException("احتفظ بنصي الجزأين أ وب داخل السؤال؛ عدلهما من محرر السؤال المنظم.");if(q.Assessment.SkillAsset!=null)q.Assessment.SkillAsset.AnswerKey=p;}
    // Sync must run before Validate so that prompt and answer match.
    Sync(i);Teacher(i);Validate(i,i.Review.grade);return i;
  }
  public static void Validate(Item i,int grade)
  {
    if(i==null||i.Raw==null||i.Review==null)throw new InvalidDataException("سؤال ناقص.");var r=i.Review;var q=i.Raw;
    // Every non-mcq type must have Kind "essay". Ids are 1 to 100 letters, digits, '-' or '_'.
    if(r.grade!=grade||grade<7||grade>9||r.semester!=1||r.unit<1||r.unit>6||r.lesson<1||r.lesson>2||r.dok<1||r.dok>3||q.Depth!=r.dok||q.Unit!=r.unit||q.Id!=r.id||string.IsNullOrEmpty(r.id)||r.id.Length>100||r.id.Any(c=>!char.IsLetterOrDigit(c)&&c!='-'&&c!='_')||!new[]{"mcq","essay","comparison","timeline","map"}.Contains(r.type)||q.Kind!=(r.type=="mcq"?"mcq":"essay"))throw new InvalidDataException("هوية أو تصنيف السؤال غير صالح.");
    if(i.Personal&&(!i.TeacherAuthored||!r.id.StartsWith("P-")))throw new InvalidDataException("هوية البنك الشخصي غير صالحة.");
    // Text and answer must be non-blank, at most 30,000 characters, and made only of XML-legal
    // characters.
    foreach(string t in new[]{q.Text,q.Answer})if(string.IsNullOrWhiteSpace(t)||t.Length>30000||t.Any(c=>!XmlConvert.IsXmlChar(c)))throw new InvalidDataException("نص فارغ أو غير صالح أو طويل جدًا.");
    if(q.Text!=r.prompt||q.Answer!=r.correct_answer)throw new InvalidDataException("نصوص السؤال لا تتطابق.");
    if(i.TeacherAuthored&&(i.OutcomeLink!=null||i.OutcomeSource!=null||r.source_file!=Notice))throw new InvalidDataException("نسبة مصدر غير صحيحة لسؤال المعلم.");
    // An MCQ needs four distinct, non-blank options, and Answer must equal the option at index
    // Correct.
    if(r.type=="mcq"&&(q.Options==null||q.Options.Length!=4||q.Options.Any(x=>string.IsNullOrWhiteSpace(x)||x.Length>5000||x.Any(c=>!XmlConvert.IsXmlChar(c)))||q.Options.Distinct().Count()!=4||q.Correct<0||q.Correct>3||q.Answer!=q.Options[q.Correct]))throw new InvalidDataException("بدائل الاختيار غير صالحة.");
    if(r.type!="mcq"){if(q.ComparisonPoints>0&&(q.ComparisonNames==null||q.ComparisonNames.Length!=2||q.ComparisonLabels==null||q.ComparisonLabels.Length!=q.ComparisonPoints||q.ComparisonAnswers==null||q.ComparisonAnswers.Length!=q.ComparisonPoints||q.ComparisonAnswers.Any(a=>a==null||a.Length!=2)))throw new InvalidDataException("مقارنة غير مكتملة.");AssessmentRules.Validate(i);}
    // Applies the same length and character rules to comparison names and labels, timeline dates
    // and section texts.
    foreach(string t in (q.ComparisonNames??new string[0]).Concat(q.ComparisonLabels??new string[0]).Concat(q.TimelineDates??new string[0]).Concat(q.Assessment==null?new string[0]:q.Assessment.Sections.Select(x=>x.Text)))if(string.IsNullOrWhiteSpace(t)||t.Length>30000||t.Any(c=>!XmlConvert.IsXmlChar(c)))throw new InvalidDataException("نص منظم غير صالح.");
    // The student asset path must be relative, with no colon and no "." or ".." segments. An
    // embedded map must still be a valid image and match its stored digest.
    if(AssessmentRules.IsSkill(i)){var a=q.Assessment.SkillAsset;if(a.StudentAsset!=null&&(Path.IsPathRooted(a.StudentAsset)||a.StudentAsset.Contains(":")||a.StudentAsset.Replace('\\','/').Split('/').Any(s=>s==".."||s==".")))throw new InvalidDataException("مسار محفز غير آمن.");if(a.Type=="blank_map"&&i.EmbeddedMap!=null&&(!Stimulus.Valid(i.EmbeddedMap,false)||Digest(i.EmbeddedMap)!=i.EmbeddedMapHash))throw new InvalidDataException("تغيرت صورة الخريطة المحفوظة.");}
  }
  /// <summary>
  /// Unlike Copy, this always re-embeds the current map image for blank maps and keeps the item's
  /// identity and attribution.
  /// </summary>
  public static Item Snapshot(Item source){var i=Store.Clone(source);if(AssessmentRules.IsSkill(i)&&i.Raw.Assessment.SkillAsset.Type=="blank_map"){i.EmbeddedMap=AssessmentRules.MapImage(source,Store.Root);i.EmbeddedMapHash=Digest(i.EmbeddedMap);}return i;}
}
}
