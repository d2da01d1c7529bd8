/*
 * Classifies questions and prepares their answers and assessment keys. Free marks plain essays.
 * Aspect maps question wording to a category. Targets builds content-key:aspect pairs, and Prepare
 * rewrites free-essay text and answers before storing those pairs. Validate returns an empty
 * string when the question passes and a message otherwise.
 */
using System;
using System.Linq;

public static class QuestionRules{
 public static bool Free(Question q){return q.Kind=="essay"&&q.ComparisonPoints==0&&String.IsNullOrEmpty(q.Skill);}
 public static string Aspect(string text){var s=ContentGuard.Normalize(text);Func<string,bool> has=x=>s.Contains(ContentGuard.Normalize(x));
  // Groups are tested in order and the first hit wins. A text with both an importance word and a
  // definition word is classed as importance. Text that matches no group falls to properties.
  if(has("أهمية")||has("فوائد")||has("فائدة")||has("دور")||has("يسهم")||has("الغرض")||has("يحمي"))return "importance";
  if(has("نتائج")||has("أثر")||has("يترتب"))return "effects";
  if(has("فسر")||has("أسباب")||has("سبب"))return "causes";
  if(has("رتب")||has("تاريخ")||has("زمني")||has("بداية")||has("الأقدم"))return "chronology";
  if(has("مثال")||has("أمثلة")||has("نماذج"))return "examples";
  if(has("تعريف")||has("عرف")||has("المقصود")||has("مفهوم")||has("التسمية")||has("اسم")||has("المعنى")||has("تعني")||has("ما الغلاف الذي"))return "definition";
  if(has("نوع الصخور")||has("نوع صخور")||has("تركيب")||has("مكونات")||has("عناصر")||has("تتكون"))return "composition";
  if(has("أين")||has("موقع")||has("توجد"))return "location";
  return "properties";
 }
 public static string[] Targets(Question q){
  // Stored keys are reused unless the question was user-created or teacher-edited. A second
  // Prepare call therefore keeps the keys from the first.
  if(q.AssessmentKeys!=null&&q.AssessmentKeys.Length>0&&!q.UserCreated&&q.Origin!="تعديل المعلم")return q.AssessmentKeys;
  var aspects=q.ComparisonPoints>0
   ?(q.ComparisonLabels??new string[0]).Select(Aspect).ToArray()
   :new[]{q.Skill=="timeline"?"chronology":Aspect(q.Text)};
  // Takes every key paired with every aspect, so keys [nile, climate] with aspect causes give
  // nile:causes and climate:causes. Distinct removes repeats when labels share an aspect.
  return ContentGuard.Keys(q).SelectMany(k=>aspects.Select(a=>k+":"+a)).Distinct().ToArray();
 }
 public static void Prepare(Question q){
  // The instruction is appended only if the text lacks the word for three, so repeat calls do not
  // append it twice.
  if(Free(q)&&q.AnswerPoints!=null&&q.AnswerPoints.Length>=3&&!q.Text.Contains("ثلاث"))
   q.Text=q.Text.Trim()+" (أجب في ثلاث نقاط على الأقل.)";
  // Three points a, b and c produce "1) a؛ 2) b؛ 3) c." followed by the equal-marks note. The
  // answer is rebuilt on each call.
  if(Free(q)&&q.AnswerPoints!=null&&q.AnswerPoints.Length>=3)
   q.Answer=String.Join("؛ ",q.AnswerPoints.Select((p,i)=>(i+1)+") "+p))+". توزع الدرجة بالتساوي على النقاط المطلوبة.";
  q.AssessmentKeys=Targets(q);
 }
 public static string Validate(Question q){
  if(Free(q)&&(q.AnswerPoints==null||q.AnswerPoints.Length<3||q.AnswerPoints.Any(string.IsNullOrWhiteSpace)))return "الإجابة الحرة تحتاج ثلاث نقاط مستقلة على الأقل؛ اكتب كل نقطة إجابة في سطر.";
  // Points are compared after normalization, so spellings that normalize alike count as
  // duplicates.
  if(Free(q)&&q.AnswerPoints.Select(ContentGuard.Normalize).Distinct().Count()!=q.AnswerPoints.Length)return "نقاط الإجابة الحرة يجب أن تكون مختلفة.";
  return "";
 }
}
