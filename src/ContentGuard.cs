/*
 * Sorts questions into content topics loaded from content-topics.json, then uses those topics to
 * pick questions that do not overlap. Text is normalized before substring matching. Keys merges
 * topic keys taken from the question, from the knowledge entry behind a G- id, and from its own
 * text. Solve backtracks over one pool per slot and rejects any candidate that Conflict flags
 * against a question already chosen.
 */
using System.Collections.Generic;using System.Linq;using System.Text.RegularExpressions;
public class ContentTopic{public string Key,Label;public string[] Patterns;}
public static class ContentGuard {
 public static List<ContentTopic> Topics=Store.Read<List<ContentTopic>>(Store.DefaultData("content-topics.json"));
 static Knowledge knowledge=Store.Read<Knowledge>(Store.DefaultData("knowledge.json"));
 /// <summary>
 /// Hamza and madda alef forms become bare alef and alef maqsura becomes yaa; then Arabic
 /// diacritics, tatweel, underscores and every non-word character, spaces included, are removed.
 /// </summary>
 public static string Normalize(string s)=>Regex.Replace((s??"").Replace("أ","ا").Replace("إ","ا").Replace("آ","ا").Replace("ى","ي"),@"[\u064B-\u065F\u0670\u0640\W_]+","");
 public static string[] Infer(string text){var n=Normalize(text);return Topics.Where(t=>t.Patterns.Any(p=>n.Contains(Normalize(p)))).Select(t=>t.Key).Distinct().ToArray();}
 public static string[] Keys(Question q){var keys=new HashSet<string>(q.ContentKeys??new string[0]);
  if(keys.Count==0&&!string.IsNullOrEmpty(q.Id)&&q.Id.StartsWith("G-")){
   var fact=knowledge.Facts.FirstOrDefault(x=>q.Id.StartsWith("G-"+x.Key+"-"));if(fact!=null)keys.UnionWith(fact.Keys??new string[0]);
   var task=knowledge.Tasks.FirstOrDefault(x=>q.Id=="G-"+x.Key);if(task!=null)keys.UnionWith(task.Keys??new string[0]);}
  if(!string.IsNullOrEmpty(q.ConceptKey)&&Topics.Any(t=>t.Key==q.ConceptKey))keys.Add(q.ConceptKey);
  // Text inference runs when no key was found so far, or always for user-created questions and for
  // questions with that one teacher-edit origin.
  if(keys.Count==0||q.UserCreated||q.Origin=="تعديل المعلم")keys.UnionWith(Infer(q.Text+" "+q.Answer));
  if(q.Skill=="timeline")keys.Add("eras");
  // Keys that are not in Topics are dropped, and the sort keeps the output order the same from run
  // to run.
  return keys.Where(k=>Topics.Any(t=>t.Key==k)).OrderBy(k=>k).ToArray();
 }
 public static bool Conflict(Question a,Question b)=>a!=null&&b!=null&&(Normalize(a.Text+string.Join("|",a.ComparisonLabels??new string[0]))==Normalize(b.Text+string.Join("|",b.ComparisonLabels??new string[0]))||QuestionRules.Targets(a).Intersect(QuestionRules.Targets(b)).Any());
 public static string Explain(Question a,Question b)=>string.Join("، ",Keys(a).Intersect(Keys(b)).Select(k=>Topics.First(t=>t.Key==k).Label));
 /// <summary>
 /// Fills slot order[step] with the first pool entry that conflicts with no chosen question, and
 /// clears it again if the deeper search fails. Budget counts calls across the whole search, so
 /// false can mean the budget ran out, not that no selection exists.
 /// </summary>
 public static bool Solve(List<Question>[] pools,Question[] chosen,int[] order,int step,ref int budget){if(step==order.Length)return true;if(budget--<=0)return false;int i=order[step];foreach(var q in pools[i]){if(chosen.Any(o=>Conflict(q,o)))continue;chosen[i]=q;if(Solve(pools,chosen,order,step+1,ref budget))return true;chosen[i]=null;}return false;}
}
