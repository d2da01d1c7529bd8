/*
 * Builds the teacher-copy paragraphs for a question. These are coloured notes on a start-aligned P
 * paragraph: metadata lines, then a response section that reuses QuestionLayouts tables and
 * overwrites their blank cells with answers. Answer notes and informational notes differ only in
 * colour.
 */
using System;using System.Collections.Generic;using System.Linq;using System.Xml.Linq;
public static class TeacherCopy{static XNamespace W="http://schemas.openxmlformats.org/wordprocessingml/2006/main";
 /// <summary>
 /// keepNext holds each note with the one that follows it.
 /// </summary>
 public static XElement Note(string text,bool answer){var p=QuestionLayouts.P(text,20);var pr=p.Element(W+"pPr");pr.Element(W+"jc").SetAttributeValue(W+"val","start");pr.Add(new XElement(W+"keepNext"));foreach(var r in p.Descendants(W+"rPr"))r.Add(new XElement(W+"color",new XAttribute(W+"val",answer?"165B3D":"41516A")));return p;}
 public static IEnumerable<XElement> Metadata(Question q,Slot s,int index){
  yield return Note("بيانات الأستاذ — الفقرة "+index+" | الوحدة "+q.Unit+" | العمق "+q.Depth+" | الدرجة "+s.Marks+" | الكتاب ص "+q.Page,false);
  yield return Note("النتاج: "+q.Outcome+" | مبرر العمق: "+q.Rationale,false);
  if(!String.IsNullOrEmpty(q.ReferenceFile))yield return Note("ورقة المصدر: "+q.ReferenceFile+" — ص "+q.ReferencePage+" — "+q.ReferenceItem,false);
  // Correct indexes a four-letter array, so values outside 0–3 throw.
  if(q.Kind=="mcq")yield return Note("الإجابة الصحيحة: "+new[]{"أ","ب","ج","د"}[q.Correct]+" — "+q.Options[q.Correct]+" ("+s.Marks+" درجات)",true);
 }
 public static IEnumerable<XElement> Response(Question q){
  if(q.ComparisonPoints>0){
   // The student layout is built and then cells 1 and 2 of each data row are replaced with
   // answers. Skip(1) leaves the header untouched.
   var t=QuestionLayouts.Comparison(q,false);var rows=t.Elements(W+"tr").Skip(1).ToArray();
   for(int i=0;i<rows.Length;i++){var cells=rows[i].Elements(W+"tc").ToArray();for(int j=1;j<3;j++){cells[j].Elements(W+"p").Remove();cells[j].Add(Note(q.ComparisonAnswers[i][j-1],true));}}
   yield return t;yield return Note(q.ComparisonPoints==1?"التصحيح: 1.5 درجة لكل طرف صحيح.":"التصحيح: 0.75 درجة لكل عنصر صحيح.",true);
  } else if(q.Skill=="timeline"){
   // Answers come from the first yielded part, the blank label table. q.Answer is split on the
   // Arabic semicolon, and each piece must start with its date.
   var parts=QuestionLayouts.Timeline(q).ToArray();var cells=parts[0].Descendants(W+"tc").ToArray();var values=q.Answer.Split('؛');var dates=q.TimelineDates??new[]{"3200 ق.م","2800 ق.م","1570 ق.م"};
   for(int i=0;i<cells.Length;i++){
    var date=dates[i];string item=values.FirstOrDefault(v=>v.Trim().StartsWith(date))??throw new Exception("تعذر ربط إجابة الخط الزمني بتاريخها؛ راجع الإجابة قبل التصدير.");
    if(!item.Contains(":"))throw new Exception("تعذر ربط إجابة الخط الزمني بتاريخها؛ راجع الإجابة قبل التصدير.");
    // The value runs from the first colon to the first period, so a piece such as "date: X. extra"
    // shows only "X".
    string value=item.Substring(item.IndexOf(':')+1).Split('.')[0].Trim();cells[i].Elements(W+"p").Remove();cells[i].Add(Note(value,true));}
   // All three timeline parts are yielded before the scoring note.
   foreach(var x in parts)yield return x;yield return Note("التصحيح: درجة لكل موضع صحيح.",true);
  } else yield return Note("الإجابة النموذجية: "+q.Answer,true);
 }
}
