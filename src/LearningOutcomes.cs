/*
 * Assigns each question a learning outcome from a catalog loaded once into a static field. Keyword
 * and text tests, taken in a fixed order, pick an outcome code, with separate rules for unit 1 and
 * unit 2. The code is then looked up in the catalog. The catalog entry's code, file, year and page
 * are copied onto the question, or cleared when nothing matches.
 */
using System;using System.Collections.Generic;using System.Linq;
public class LearningOutcome{public int Unit;public int Page;public string Branch,Code,Text;}
public class OutcomeCatalog{public string FileName,Year,Sha256;public int Grade;public List<LearningOutcome> Outcomes;}
public static class LearningOutcomes{
 public static OutcomeCatalog Catalog=Store.Read<OutcomeCatalog>(Store.DefaultData("outcomes.json"));
 public static void Apply(IEnumerable<Question> questions){foreach(var q in questions)Apply(q);}
 public static void Apply(Question q){
  var k=ContentGuard.Keys(q);var t=ContentGuard.Normalize(q.Text);Func<string,bool> has=s=>t.Contains(ContentGuard.Normalize(s));Func<string[],bool> any=ks=>k.Intersect(ks).Any();
  string code=null;
  // The first test that passes wins, so narrower tests come before broader ones. For example, keys
  // ["ozone"] with a definition phrase give 3.1.2 before the wide list can return 2.1.3.
  if(q.Unit==1)
   code=q.Skill=="map"?"4.1.3":
   any(new[]{"crust","core","mantle","earth-methods","depth-conditions"})?"2.1.2":
   (has("العلاقة")&&has("أغلفة"))?"2.1.4":
   (k.Length==1&&k[0]=="ozone"&&(has("عرف")||has("المقصود")||has("ما هو")||has("مفهوم")))?"3.1.2":
   any(new[]{"rocks","oceans","spheres","air-composition","atmosphere-layers","atmosphere-definition","ozone","atmosphere-effects","water-share","freshwater","rivers","biosphere","water-benefits","lithosphere-benefits"})?"2.1.3":null;
  else if(q.Unit==2){
   // Order matters here too. A women essay without the listed phrases is caught at this step as
   // 2.1.2. A women multiple-choice question falls through to the later women step, where the
   // phrases send it to 2.1.3.
   if(q.Skill=="timeline"||(has("الأقدم")&&has("الأحدث")))code="1.1.1";
   else if(k.Contains("women")&&q.Kind=="essay"&&!has("عملًا واحدًا")&&!has("من "))code="2.1.2";
   else if((has("المقصود")||has("عرف")||has("مفهوم"))&&(has("الأهرامات")||has("الهيروغليفية")||has("التحنيط")))code="2.2.1";
   else if(any(new[]{"nile","location","climate","resources","human-effort","civilization"}))code="2.3.1";
   else if(any(new[]{"eras","unification","pyramids","middle-kingdom","hyksos","decline","islamic-conquest"})&&!k.Contains("religion"))code="2.1.3";
   else if(k.Contains("women"))code=q.Kind=="mcq"&&(has("أشهر")||has("من ")||has("اسم"))?"2.1.3":"2.1.2";
   else if(any(new[]{"government","papyrus","wood-industry","agriculture","trade","society","religion","writing","astronomy","medicine","math","temples","sculpture","obelisks"}))code="2.1.1";
  }
  // The lookup also needs the unit's branch name. A null code finds nothing unless some entry has
  // a null Code. SingleOrDefault throws if two entries match.
  var m=Catalog.Outcomes.SingleOrDefault(o=>o.Unit==q.Unit&&o.Branch==(q.Unit==1?"الجغرافيا":"التاريخ")&&o.Code==code);
  // With no match, every source field is cleared and the page is set to 0, so stale values from an
  // earlier call are not kept.
  q.OutcomeCode=m==null?null:m.Code;q.OutcomeSource=m==null?null:Catalog.FileName;q.OutcomeYear=m==null?null:Catalog.Year;q.OutcomeSourcePage=m==null?0:m.Page;
  q.Outcome=m==null?"لم يُطابق نتاجًا في ملف النتاجات المرفق":m.Code+" — "+m.Text;
 }
}
