/*
 * Lets a teacher edit an exam draft in place inside an embedded browser that shows either the
 * student paper or the marking guide. Render builds HTML in which each editable piece is a
 * contenteditable div, registered in fields under an id that encodes its kind and indices. A 450
 * ms timer calls Read, which copies changed text back into the draft. Commit normalizes and
 * validates the draft, then hands a clone to the save callback. ChoiceOrder sorts multiple-choice
 * options by visible length and keeps the correct index pointing at the same text.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

public class PaperEditor:Form{
 /// <summary>
 /// fields maps each rendered element id (title, school, q_i, o_i_o, c_i, v_i_r_c, p_i_p, a_i) to
 /// its last-known text; Read splits the id on '_' to find the question and slot to update.
 /// </summary>
 Exam draft;Dictionary<string,string> fields=new Dictionary<string,string>();Action<Exam> save;
 /// <summary>
 /// ready is true only after the browser finishes loading the current DocumentText, so Read never
 /// queries a stale or half-built document; changed marks edits not yet committed.
 /// </summary>
 WebBrowser browser;Label state;bool guide,changed,ready;Timer timer;
 /// <summary>
 /// Edits go to a clone, so the caller's exam is untouched until Commit passes a copy to onSave.
 /// </summary>
 public PaperEditor(Exam original,bool showGuide,Action<Exam> onSave){draft=Store.Clone(original);guide=showGuide;save=onSave;
  Text="ورقة الاختبار ودليل التصحيح — تحرير مباشر";Width=1100;Height=850;RightToLeft=RightToLeft.Yes;RightToLeftLayout=true;Font=new Font("Tahoma",10);StartPosition=FormStartPosition.CenterParent;
  var top=new FlowLayoutPanel{Dock=DockStyle.Top,Height=54,FlowDirection=FlowDirection.RightToLeft};Controls.Add(top);
  // The undo button re-clones the original passed to the constructor, discarding every edit,
  // including ones already committed.
  Add(top,"ورقة الاختبار",()=>Switch(false));Add(top,"دليل التصحيح",()=>Switch(true));Add(top,"حفظ التعديلات",Commit);Add(top,"تراجع عن التعديلات",()=>{draft=Store.Clone(original);changed=false;Render();});
  state=new Label{Dock=DockStyle.Bottom,Height=45,Text="اضغط داخل الإطار الأزرق لتعديل النص. المعاينة فورية؛ راجع Word لتوزيع صفحات الطباعة النهائي.",Padding=new Padding(10)};Controls.Add(state);
  browser=new WebBrowser{Dock=DockStyle.Fill,AllowWebBrowserDrop=false,IsWebBrowserContextMenuEnabled=false,
    ScriptErrorsSuppressed=true,WebBrowserShortcutsEnabled=true};Controls.Add(browser);browser.BringToFront();
  // Setting DocumentText navigates to about:blank, so only that is allowed; any link clicked in
  // the preview is cancelled.
  browser.Navigating+=delegate(object s,WebBrowserNavigatingEventArgs e){if(e.Url.ToString()!="about:blank")e.Cancel=true;};
  browser.NewWindow+=delegate(object s,System.ComponentModel.CancelEventArgs e){e.Cancel=true;};
  browser.DocumentCompleted+=delegate{ready=true;};
  // Polling catches typing in the contenteditable divs, since no DOM change events are wired up.
  timer=new Timer{Interval=450};timer.Tick+=delegate{Read();};timer.Start();Shown+=delegate{Render();};
  // Read runs first so edits typed since the last tick count. Cancel keeps the form open. Yes
  // commits, and a failed commit shows the error and also keeps the form open. No closes and drops
  // the edits.
  FormClosing+=delegate(object s,FormClosingEventArgs e){Read();if(changed){var r=MessageBox.Show("حفظ تعديلات الورقة في مسودة الاختبار؟","تعديلات الورقة",MessageBoxButtons.YesNoCancel);if(r==DialogResult.Cancel){e.Cancel=true;return;}if(r==DialogResult.Yes)try{Commit();}catch(Exception ex){MessageBox.Show(ex.Message);e.Cancel=true;}}};
  FormClosed+=delegate{timer.Dispose();};}
 /// <summary>
 /// Exceptions thrown by actions, such as the validation errors from Switch and Commit, are shown
 /// in a message box instead of propagating.
 /// </summary>
 void Add(Control p,string text,Action action){var b=new Button{Text=text,AutoSize=true,Height=38,Margin=new Padding(6)};p.Controls.Add(b);b.Click+=delegate{try{action();}catch(Exception ex){MessageBox.Show(ex.Message,"مراجعة التعديل");}};} 
 /// <summary>
 /// Encodes null as empty text and turns both CRLF and LF into &lt;br&gt;, so "a\r\nb" renders as
 /// two lines.
 /// </summary>
 public static string H(string s){return WebUtility.HtmlEncode(s??"").Replace("\r\n","<br>").Replace("\n","<br>");}
 /// <summary>
 /// Registers the initial text so Read can detect changes by comparing against it after trimming.
 /// </summary>
 string Edit(string id,string text){fields[id]=text??"";return "<div class='edit' id='"+id+"' contenteditable='true'>"+H(text)+"</div>";}
 /// <summary>
 /// Every c_ field must parse as an integer from 1 to 4; "0", "5" or blank text throws. Read
 /// ignores such values silently, so this check is what reports them.
 /// </summary>
 void ValidateChoiceFields(){foreach(var field in fields.Where(x=>x.Key.StartsWith("c_"))){int answer;
  if(!int.TryParse(field.Value,out answer)||answer<1||answer>4)throw new Exception("رقم البديل الصحيح يجب أن يكون من 1 إلى 4.");}}
 /// <summary>
 /// Read comes before validation, and choices are reordered before the view changes, because Render
 /// clears fields and any unread edit would be lost.
 /// </summary>
 void Switch(bool value){Read();ValidateChoiceFields();ChoiceOrder.Apply(draft.Questions);LearningOutcomes.Apply(draft.Questions);guide=value;Render();}
 string Guide(){var html=new StringBuilder("<div class='paper'><h2>دليل التصحيح</h2>"+Edit("title",draft.Title)+"المدرسة: "+Edit("school",draft.School)+"<p>درجة الاختبار: "+draft.Specification.Total+"</p><table style='font-size:13px'><tr style='background:#78273f;color:white'><th>السؤال</th><th>النتاج</th><th>الصفحة</th><th>العمق</th><th style='width:48%'>السؤال والإجابة</th><th>الدرجة</th></tr>");
  // Specification.Slots is indexed in parallel with Questions, so it must hold at least as many
  // slots as there are questions.
  for(int i=0;i<draft.Questions.Count;i++){var q=draft.Questions[i];var s=draft.Specification.Slots[i];html.Append("<tr><td>"+s.Group+" / "+H(s.Number)+"</td><td>"+H(q.Outcome)+"</td><td>"+q.Page+"</td><td>"+q.Depth+"</td><td>"+Edit("q_"+i,q.Text));
   // The guide table always emits four options, labelled with the four Arabic letters, and shows
   // Correct as a 1-based number: index 2 displays as 3.
   if(q.Kind=="mcq"){for(int o=0;o<4;o++)html.Append(new[]{"أ","ب","ج","د"}[o]+Edit("o_"+i+"_"+o,q.Options[o]));html.Append("رقم الصحيح: "+Edit("c_"+i,(q.Correct+1).ToString()));}
   else if(q.ComparisonPoints>0){html.Append("<table><tr><th>وجه المقارنة</th><th>"+H(q.ComparisonNames[0])+"</th><th>"+H(q.ComparisonNames[1])+"</th></tr>");
    for(int r=0;r<q.ComparisonPoints;r++)html.Append("<tr><td>"+H(q.ComparisonLabels[r])+"</td><td>"+Edit("v_"+i+"_"+r+"_0",q.ComparisonAnswers[r][0])+"</td><td>"+Edit("v_"+i+"_"+r+"_1",q.ComparisonAnswers[r][1])+"</td></tr>");html.Append("</table>");}
   else if(q.AnswerPoints!=null){for(int p=0;p<q.AnswerPoints.Length;p++)html.Append((p+1)+") "+Edit("p_"+i+"_"+p,q.AnswerPoints[p]));}
   else html.Append(Edit("a_"+i,q.Answer));
   html.Append("</td><td>"+s.Marks+"</td></tr>");} return html.Append("</table></div>").ToString();}
 /// <summary>
 /// Unchanged fields are skipped; storing the new value in fields keeps the next tick from
 /// reapplying it.
 /// </summary>
 void Read(){if(!ready||browser.Document==null)return;foreach(var k in fields.Keys.ToArray()){var el=browser.Document.GetElementById(k);if(el==null)continue;var value=(el.InnerText??"").Trim();if(value==fields[k].Trim())continue;fields[k]=value;changed=true;
   if(k=="school")draft.School=value;else if(k=="title")draft.Title=value;else{var p=k.Split('_');int q=int.Parse(p[1]);var item=draft.Questions[q];
    // Editing a question's text clears its assessment and concept keys and marks its origin as a
    // teacher edit. Editing the option that is currently correct also updates Answer.
    if(p[0]=="q"){item.Text=value;item.AssessmentKeys=null;item.ConceptKey=null;item.Origin="تعديل المعلم";}else if(p[0]=="o"){item.Options[int.Parse(p[2])]=value;if(item.Correct==int.Parse(p[2]))item.Answer=value;}
    else if(p[0]=="p")item.AnswerPoints[int.Parse(p[2])]=value;else if(p[0]=="a")item.Answer=value;else if(p[0]=="c"){int correct;if(int.TryParse(value,out correct)&&correct>=1&&correct<=4){item.Correct=correct-1;item.Answer=item.Options[item.Correct];}}
    else if(p[0]=="v")item.ComparisonAnswers[int.Parse(p[2])][int.Parse(p[3])]=value;}
   state.Text="تعديلات غير محفوظة — يظهر النص مباشرة؛ اضغط حفظ التعديلات لتطبيقها على الاختبار والدليل معًا.";}}
 /// <summary>
 /// Validation repeats here because Commit can be reached from the button, from closing the form
 /// and from the tests without Switch.
 /// </summary>
 void Commit(){Read();foreach(var field in fields.Where(x=>x.Key.StartsWith("c_"))){int answer;
  if(!int.TryParse(field.Value,out answer)||answer<1||answer>4)throw new Exception("رقم البديل الصحيح يجب أن يكون من 1 إلى 4.");}
  // Each question is re-prepared, its choices reordered and its outcomes reapplied. A comparison
  // answer is rebuilt as "label: a / b" entries joined by the Arabic semicolon.
  foreach(var q in draft.Questions){QuestionRules.Prepare(q);ChoiceOrder.Apply(q);LearningOutcomes.Apply(q);if(q.ComparisonPoints>0)q.Answer=string.Join("؛ ",q.ComparisonLabels.Select((x,i)=>x+": "+string.Join(" / ",q.ComparisonAnswers[i])));}
  // Any validation error aborts the commit with all messages joined, before save is called.
  var errors=Engine.Validate(draft);if(errors.Count>0)throw new Exception(string.Join(Environment.NewLine,errors));save(Store.Clone(draft));
  // Re-rendering shows options in their new sorted order and refreshes the values Read compares
  // against.
  changed=false;Render();state.Text="حُفظت التعديلات في المسودة. استخدم حفظ المسودة أو التصدير للاحتفاظ بها على القرص.";}
 /// <summary>
 /// The Content-Security-Policy allows only inline styles, so no script, image or external resource
 /// loads in the preview.
 /// </summary>
 void Render(){ready=false;fields.Clear();var h=new StringBuilder("<!doctype html><html dir='rtl'><head><meta http-equiv='X-UA-Compatible' content='IE=edge'><meta charset='utf-8'><meta http-equiv='Content-Security-Policy' content=\"default-src 'none'; style-src 'unsafe-inline'\"><style>body{background:#e5e7eb;font:17px Tahoma;color:#17202a} .paper{background:white;width:720px;min-height:950px;margin:20px auto;padding:28px;border:1px solid #777}h2{font-size:23px;text-align:center}h3{font-size:19px;border-bottom:2px solid #78273f;padding:12px 0}.edit{border:1px dashed #99b6cf;padding:5px;min-height:20px;margin:3px 0;white-space:pre-wrap}.edit:focus{outline:2px solid #2677ab;background:#f4faff}.item{margin:15px 0;padding-bottom:10px;page-break-inside:avoid}.meta{font-size:12px;color:#526579}.answer{color:#165b3d}.line{border-bottom:1px dotted #999;height:25px}table{width:100%;border-collapse:collapse}td,th{border:1px solid #777;padding:6px} .axis{font-size:32px;text-align:center}small{color:#666}</style></head><body>");
  if(guide)h.Append(Guide()+"</body></html>");
  else{
   h.Append("<div class='paper'><h2>ورقة الاختبار</h2>"+Edit("title",draft.Title)+"المدرسة: "+Edit("school",draft.School)+"<p>الدراسات الاجتماعية — الصف الثامن — "+H(draft.Year)+"</p><p>الدرجة الكلية: "+draft.Specification.Total+"</p><small>النصوص داخل الإطار قابلة للتحرير مباشرة. معاينة المحتوى لا تستبدل قالب Word المعتمد.</small></div>");
   // Opens one paper div per slot group and closes the previous one when the group changes, which
   // assumes a group's questions are consecutive; the final </div> closes the last group.
   int current=-1;for(int i=0;i<draft.Questions.Count;i++){var q=draft.Questions[i];var s=draft.Specification.Slots[i];if(current!=s.Group){if(current!=-1)h.Append("</div>");current=s.Group;h.Append("<div class='paper'><h3>"+(guide?"دليل التصحيح — ":"")+"السؤال "+current+"</h3>");}
    h.Append("<div class='item'><b>"+H(s.Number)+" — "+s.Marks+" درجات</b>"+Edit("q_"+i,q.Text));
    if(guide)h.Append("<div class='meta'>العمق "+q.Depth+" | الكتاب ص "+q.Page+"<br>النتاج: "+H(q.Outcome)+"</div>");if(q.Kind=="mcq"){for(int o=0;o<q.Options.Length;o++)h.Append("<div>"+new[]{"أ","ب","ج","د"}[o]+Edit("o_"+i+"_"+o,q.Options[o])+"</div>");if(guide)h.Append("<div class='answer'>رقم البديل الصحيح (1 إلى 4):"+Edit("c_"+i,(q.Correct+1).ToString())+"</div>");}
   else if(q.ComparisonPoints>0){h.Append("<table><tr><th>وجه المقارنة</th><th>"+H(q.ComparisonNames[0])+"</th><th>"+H(q.ComparisonNames[1])+"</th></tr>");for(int r=0;r<q.ComparisonPoints;r++){h.Append("<tr><td>"+H(q.ComparisonLabels[r])+"</td>");for(int c=0;c<2;c++)h.Append("<td>"+(guide?Edit("v_"+i+"_"+r+"_"+c,q.ComparisonAnswers[r][c]):"........................")+"</td>");h.Append("</tr>");}h.Append("</table>");}
    else if(q.Skill=="timeline"){h.Append("<div class='axis'>⟵ ━━━━━┿━━━━━┿━━━━━┿</div><table><tr>"+string.Join("",q.TimelineDates.Select(d=>"<td>"+H(d)+"</td>"))+"</tr></table>");if(guide)h.Append(Edit("a_"+i,q.Answer));}
    else if(guide){h.Append("<div class='answer'>");if(q.AnswerPoints!=null)for(int p=0;p<q.AnswerPoints.Length;p++)h.Append((p+1)+") "+Edit("p_"+i+"_"+p,q.AnswerPoints[p]));else h.Append(Edit("a_"+i,q.Answer));h.Append("</div>");}else for(int lines=0;lines<Math.Max(3,(q.AnswerPoints??new string[0]).Length);lines++)h.Append("<div class='line'></div>");h.Append("</div>");}h.Append("</div></body></html>");}
  // Assigning DocumentText starts an asynchronous load; ready turns true again in
  // DocumentCompleted.
  browser.DocumentText=h.ToString();}
 /// <summary>
 /// Pumps messages for up to 150 × 20 ms while waiting for the first render. The check on c_
 /// requires the editor to be in guide view, the only view that renders it.
 /// </summary>
 public void TestChoiceEditing(){Show();for(int i=0;i<150&&!ready;i++){Application.DoEvents();System.Threading.Thread.Sleep(20);}if(!ready)throw new Exception("Choice editor did not render");
  // Reverses the first multiple-choice question's options so the later check proves the correct
  // answer follows the text, not the position.
  int index=draft.Questions.FindIndex(item=>item.Kind=="mcq");var values=draft.Questions[index].Options.Reverse().ToArray();
  for(int i=0;i<4;i++)browser.Document.GetElementById("o_"+index+"_"+i).InnerText=values[i];
  // Commit re-sorts by length, so Correct may move, but Options[Correct] must still equal the
  // second reversed value.
  browser.Document.GetElementById("c_"+index).InnerText="2";Read();Commit();var q=draft.Questions[index];if(q.Answer!=values[1]||q.Options[q.Correct]!=values[1])throw new Exception("Live choice edit lost correct answer");
  for(int i=0;i<150&&!ready;i++){Application.DoEvents();System.Threading.Thread.Sleep(20);}if(browser.Document.GetElementById("c_"+index).InnerText.Trim()!=(q.Correct+1).ToString())throw new Exception("Live editor displays stale correct index");
  // changed is cleared so closing skips the save prompt.
  changed=false;Close();}
 /// <summary>
 /// Edits the school through the DOM, commits, switches to the guide and waits for the guide
 /// heading to appear.
 /// </summary>
 public void TestEdit(){Show();for(int i=0;i<100&&!ready;i++){Application.DoEvents();System.Threading.Thread.Sleep(20);}if(!ready)throw new Exception("Paper did not render");browser.Document.GetElementById("school").InnerText="مدرسة المعاينة";Read();Commit();Switch(true);for(int i=0;i<100&&!ready;i++){Application.DoEvents();System.Threading.Thread.Sleep(20);}if(browser.Document.Body.InnerText.IndexOf("دليل التصحيح")<0)throw new Exception("Guide toggle failed");changed=false;Close();}
}

/// <summary>
/// One entry of choice-review.json: Text replaces the question text when non-empty, Options
/// replaces the options, and CorrectText must match one option exactly.
/// </summary>
public class ChoiceReview{public string Id,Text,CorrectText,Reason;public string[] Options;}
public static class ChoiceOrder{
 /// <summary>
 /// Measures length after trimming, removing Arabic diacritics (U+064B–U+065F), the superscript
 /// alef and tatweel, and collapsing whitespace runs to single spaces: "a   b" counts as 3.
 /// </summary>
 public static int Length(string value){return Regex.Replace(Regex.Replace((value??"").Trim(),"[\\u064B-\\u065F\\u0670\\u0640]",""),@"\s+"," ").Length;}
 /// <summary>
 /// Leaves alone anything that is not a multiple-choice question or has no options or an
 /// out-of-range Correct.
 /// </summary>
 public static void Apply(Question q){if(q==null||q.Kind!="mcq"||q.Options==null||q.Correct<0||q.Correct>=q.Options.Length)return;
  // Sorting is by normalized length, with ties keeping their original order. For lengths [5,2,7,2]
  // with Correct 0, the order becomes [1,3,0,2] and Correct becomes 2.
  var correct=q.Correct;var sorted=q.Options.Select((value,i)=>new{Value=(value??"").Trim(),Index=i}).OrderBy(x=>Length(x.Value)).ThenBy(x=>x.Index).ToArray();
  q.Options=sorted.Select(x=>x.Value).ToArray();q.Correct=Array.FindIndex(sorted,x=>x.Index==correct);q.Answer=q.Options[q.Correct];}
 public static void Apply(IEnumerable<Question> questions){foreach(var q in questions)Apply(q);}
 public static void Review(List<Question> bank){
  // Single throws if a review Id matches no bank question or more than one.
  foreach(var r in Store.Read<List<ChoiceReview>>(Store.DefaultData("choice-review.json"))){
   var q=bank.Single(x=>x.Id==r.Id);if(!string.IsNullOrEmpty(r.Text))q.Text=r.Text;
   // IndexOf needs an exact match, so CorrectText differing in whitespace or diacritics leaves
   // Correct at -1 and throws.
   q.Options=r.Options;q.Correct=Array.IndexOf(q.Options,r.CorrectText);
   if(q.Correct<0)throw new Exception("إجابة المراجعة غير موجودة: "+r.Id);q.Answer=r.CorrectText;}
  Apply(bank);}
}
