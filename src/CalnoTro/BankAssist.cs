/*
 * Handles manual question selection and a signed licence gate. ManualSelection checks teacher
 * picks against a draft's distribution table. AddCandidates narrows the bank to items that match a
 * table row and are not already in the draft by id or prompt. Add and Replace work on a copy of
 * the draft and validate it before returning it, so any throw leaves the caller's draft as it was.
 * BankPicker is a right-to-left dialog that lists items with filters and a preview, and passes the
 * chosen ids to a validate callback before it closes. Crypto verifies an RSA-signed JSON lease
 * bound to a per-device key, and Gate stores that lease with a high-water clock mark; Add and
 * Replace call Gate.Require first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Windows.Forms;
using System.Xml.Linq;

namespace CalnoTro {
public static class ManualSelection {
 /// <summary>
 /// Clones the plan and builds a new list, so adding or replacing entries on the copy leaves the
 /// source list unchanged. The DraftQuestion objects themselves are shared by both lists.
 /// </summary>
 public static Draft CopyDraft(Draft d){return new Draft{Format=d.Format,BankRevision=d.BankRevision,Plan=Store.Clone(d.Plan),Questions=new List<DraftQuestion>(d.Questions)};}
 /// <summary>
 /// Multiple-choice items always count 2 marks whatever the stored assessment says; every other
 /// type takes its marks from Raw.Assessment. Replace compares marks through this method.
 /// </summary>
 public static decimal Marks(Item q){return q.Review.type=="mcq"?2m:q.Raw.Assessment.Marks;}
 /// <summary>
 /// Any type string other than the four named ones falls to the essay label, so the picker's type
 /// filter groups all unknown types under that label.
 /// </summary>
 public static string TypeName(string type){switch(type){case "mcq":return "اختيار";case "comparison":return "مقارنة";case "timeline":return "خط زمني";case "map":return "خريطة";default:return "مقالي";}}
 /// <summary>
 /// Builds the key as unit:depth:kind; for example, unit 3 at depth 2 gives "3:2:" plus
 /// Blueprint.Kind. Quotas only count when this key equals Blueprint.Key of a plan row.
 /// </summary>
 public static string Key(Item q){return q.Review.unit+":"+q.Review.dok+":"+Blueprint.Kind(q);}
 /// <summary>
 /// Personal and teacher-authored items share one label, marked as not approved.
 /// </summary>
 public static string Source(Item q){return (q.Personal||q.TeacherAuthored)?"بنك المعلم — غير معتمد":"البنك المعتمد";}
 /// <summary>
 /// Teacher-authored items show a provenance note in place of the file and pages. A null page list
 /// prints as an empty page list.
 /// </summary>
 public static string Preview(Item q){return q.Review.prompt+"\r\n\r\n"+(q.Raw.Options==null?"":string.Join("\r\n",q.Raw.Options)+"\r\n\r\n")+"الإجابة: "+q.Raw.Answer+"\r\n\r\nصف "+q.Review.grade+" | وحدة "+q.Review.unit+" | "+TypeName(q.Review.type)+" | عمق "+q.Review.dok+" | "+Marks(q)+" درجات\r\n"+Source(q)+"\r\n"+(q.TeacherAuthored?"إعداد أو تعديل المعلم — ليس اقتباسًا حرفيًا موثقًا من الكتاب":q.Review.source_file+" — صفحات "+string.Join("، ",q.Review.source_pdf_pages??new int[0]))+"\r\n"+q.Id;}
 public static Item[] AddCandidates(Bank bank,Draft draft,IDictionary<string,string> stimuli){
  // Candidates only exist for plan row keys, so a plan with no rows is refused after the draft
  // validates.
  bank.ValidateDraft(draft,false); if(draft.Plan.Rows==null||draft.Plan.Rows.Length==0)throw new InvalidOperationException("أضف جدول التوزيع أولاً؛ لا تتغير الحصص عند الاختيار اليدوي.");
  var ids=new HashSet<string>(draft.Questions.Select(q=>q.Id));
  // Prompt keys are taken from both the stored prompt and the bank-resolved item, so a draft
  // question whose stored text differs from the bank blocks both forms.
  var prompts=new HashSet<string>(draft.Questions.Select(q=>QuestionSelection.PromptKey(q.Prompt)));
  foreach(DraftQuestion c in draft.Questions)prompts.Add(QuestionSelection.PromptKey(bank.Resolve(c)));
  var keys=new HashSet<string>(draft.Plan.Rows.Select(Blueprint.Key));
  // Row quotas are not checked here, so a row that is already full still yields candidates; Add's
  // skill check and Progress deal with counts.
  return bank.Filter(draft.Plan,true,stimuli).Where(q=>keys.Contains(Key(q))&&Blueprint.Eligible(q)&&(draft.Plan.AllowCompound||!QuestionSelection.Compound(q))&&!ids.Contains(q.Id)&&!prompts.Contains(QuestionSelection.PromptKey(q))).ToArray();}
 /// <summary>
 /// Every chosen id must be in the candidate set built from the original draft. The prompts set
 /// also catches two chosen items that share prompt text with each other, which the candidate
 /// filter cannot see. A failure on any id throws, so nothing from the batch is kept.
 /// </summary>
 public static Draft Add(Bank bank,Draft draft,IEnumerable<string> selected,IDictionary<string,string> stimuli){ElradorLicensing.Gate.Require();string[] chosen=selected.ToArray();if(chosen.Length==0||chosen.Distinct().Count()!=chosen.Length)throw new InvalidOperationException("اختر أسئلة مختلفة للإضافة.");Item[] all=AddCandidates(bank,draft,stimuli);var wanted=all.ToDictionary(q=>q.Id);Draft d=CopyDraft(draft);var prompts=new HashSet<string>(d.Questions.Select(q=>QuestionSelection.PromptKey(q.Prompt)));foreach(string i in chosen){Item q;if(!wanted.TryGetValue(i,out q))throw new InvalidOperationException("السؤال غير متاح ضمن المصدر والوحدات والتوزيع، أو موجود في المسودة. لم تتم الإضافة.");if(!prompts.Add(QuestionSelection.PromptKey(q)))throw new InvalidOperationException("الاختيار يكرر نص سؤال؛ لم تتم إضافة المجموعة.");d.Questions.Add(Bank.Create(q,stimuli));}bank.ValidateDraft(d,false);
  // With no skill question in the result, the batch is refused unless a remaining candidate is a
  // skill item whose key is still under quota. Example: a key with demand 2 and 2 questions
  // present does not count, while a key absent from counts does. demand[Key(q)] resolves because
  // candidates always match a row key.
  if(!d.Questions.Any(q=>AssessmentRules.IsSkill(bank.Resolve(q)))){Dictionary<string,int> counts=d.Questions.Select(bank.Resolve).GroupBy(Key).ToDictionary(g=>g.Key,g=>g.Count());Dictionary<string,int> demand=d.Plan.Rows.GroupBy(Blueprint.Key).ToDictionary(g=>g.Key,g=>g.Sum(x=>x.Count));if(!AddCandidates(bank,d,stimuli).Any(q=>AssessmentRules.IsSkill(q)&&(!counts.ContainsKey(Key(q))||counts[Key(q)]<demand[Key(q)])))throw new InvalidOperationException("هذا الاختيار يملأ الحصص دون ترك مكان لخريطة أو خط زمني. اختر سؤال مهارة ضمن صف مقالي عمق 2؛ لم تتغير المسودة.");}
  return d;}
 /// <summary>
 /// The id must be among the slot's current alternatives, and if it is not in Remaining,
 /// allowVisited must be true. The replacement inherits the old alternative ids and prompts plus
 /// the outgoing and incoming ones, deduplicated, so the cycle history stays with the slot.
 /// </summary>
 public static Draft Replace(Bank bank,Draft draft,int index,string id,IDictionary<string,string> stimuli,bool allowVisited){ElradorLicensing.Gate.Require();AlternativeChoice choice=QuestionAlternatives.Find(bank,draft,index,stimuli);Item q=choice.Candidates.FirstOrDefault(c=>c.Id==id);if(q==null)throw new InvalidOperationException("البديل لم يعد متوافقًا مع السؤال والتوزيع والمصدر والمهارة؛ لم تتغير المسودة.");if(!allowVisited&&!choice.Remaining.Any(c=>c.Id==id))throw new InvalidOperationException("هذا البديل استُخدم في الدورة الحالية؛ يلزم تأكيد صريح لإعادته.");DraftQuestion current=draft.Questions[index];if(Marks(q)!=Marks(bank.Resolve(current)))throw new InvalidOperationException("درجات البديل لا تطابق السؤال.");DraftQuestion replacement=Bank.Create(q,stimuli);replacement.AlternativeIds=(current.AlternativeIds??new string[0]).Concat(new[]{current.Id,q.Id}).Distinct().ToArray();replacement.AlternativePrompts=(current.AlternativePrompts??new string[0]).Concat(new[]{QuestionSelection.PromptKey(current.Prompt),QuestionSelection.PromptKey(bank.Resolve(current)),QuestionSelection.PromptKey(q)}).Distinct().ToArray();
 // Validation runs on the copy, so a failure leaves the input draft unchanged.
 Draft changed=CopyDraft(draft);changed.Questions[index]=replacement;bank.ValidateDraft(changed,false);return changed;}
 /// <summary>
 /// Counts resolved questions per key and compares them with the summed Count of the rows sharing
 /// that key. For example, demand 3 with 1 present reports "1 من 3 — نقص". Draft keys that have no
 /// plan row are never reported.
 /// </summary>
 public static string Progress(Bank bank,Draft draft){var counts=draft.Questions.Select(bank.Resolve).GroupBy(Key).ToDictionary(g=>g.Key,g=>g.Count());var issues=new List<string>();foreach(var g in draft.Plan.Rows.GroupBy(Blueprint.Key)){int have;counts.TryGetValue(g.Key,out have);int demand=g.Sum(x=>x.Count);if(have!=demand)issues.Add("وحدة "+g.First().Unit+" / "+(g.First().Kind=="mcq"?"اختيار":"مقالي")+" / عمق "+g.First().Depth+": "+have+" من "+demand+(have>demand?" — زيادة":" — نقص"));}
 if(!draft.Questions.Any(q=>AssessmentRules.IsSkill(bank.Resolve(q)))){issues.Add("يلزم سؤال خريطة أو خط زمني ضمن الحصص.");}
 // Returns the completion message only when every row key matches exactly and a skill question is
 // present.
 return issues.Count==0?"اكتملت حصص الجدول والمهارة؛ راجع الأسئلة قبل التصدير.":string.Join("\r\n",issues);}}

/// <summary>
/// In multiple mode rows carry checkboxes; otherwise the single selected row is the choice.
/// SelectedIds is set only when the validate callback returns an empty message.
/// </summary>
public sealed class BankPicker:Form {
 /// <summary>
 /// checkedIds keeps ticks across filter changes because RefreshRows rebuilds every row. The
 /// refreshing flag mutes the grid handlers during a rebuild.
 /// </summary>
 private readonly Item[] items;private readonly bool multiple;private readonly HashSet<string> visited;private readonly Func<string[],string> validate;private readonly DataGridView grid;private readonly TextBox preview;private readonly TextBox search;private readonly ComboBox source,unit,depth,kind;private readonly Label notice;private readonly HashSet<string> checkedIds=new HashSet<string>();private bool refreshing;
 public string[] SelectedIds{get;private set;}
 /// <summary>
 /// A null visited list is treated as empty.
 /// </summary>
 public BankPicker(Item[] items,bool multiple,IEnumerable<string> visited,string scope,Func<string[],string> validate){this.items=items;this.multiple=multiple;this.visited=new HashSet<string>(visited??new string[0]);this.validate=validate;Text=multiple?"اختيار أسئلة من البنك":"اختيار بديل من البنك";Width=1100;Height=760;MinimumSize=new Size(860,620);StartPosition=FormStartPosition.CenterParent;RightToLeft=RightToLeft.Yes;RightToLeftLayout=true;Font=new Font("Tahoma",10);BackColor=UiTheme.Ivory;UiTheme.Configure(this);
  var main=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=5,Padding=new Padding(12)};main.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
  main.RowStyles.Add(new RowStyle(SizeType.AutoSize));main.RowStyles.Add(new RowStyle(SizeType.AutoSize));main.RowStyles.Add(new RowStyle(SizeType.Percent,55));main.RowStyles.Add(new RowStyle(SizeType.Percent,45));main.RowStyles.Add(new RowStyle(SizeType.AutoSize));Controls.Add(main);
  notice=new Label{AutoSize=true,MaximumSize=new Size(1000,0),Text=scope+"\r\n"+(multiple?"علّم الأسئلة ثم أضف المجموعة. لا تتغير حصص التوزيع؛ تبقى الاختيارات عند تصفية القائمة.":"تعرض القائمة البدائل المتوافقة فقط. إعادة بديل مستخدم تتطلب تأكيدًا وتحفظ سجل الدورة."),Padding=new Padding(5)};main.Controls.Add(notice,0,0);
  var filters=new FlowLayoutPanel{AutoSize=true,Dock=DockStyle.Fill,FlowDirection=FlowDirection.RightToLeft,WrapContents=true};main.Controls.Add(filters,0,1);
  // Each combo's index is the filter value: unit index n means unit n (1 to 6), depth index n
  // means depth n, and source index 2 means the teacher bank. The kind list holds the sorted
  // distinct type names of the items.
  source=Combo(new[]{"كل المصادر المسموحة","المعتمد","بنك المعلم"},190,"مصدر السؤال");unit=Combo(new[]{"كل الوحدات"}.Concat(Enumerable.Range(1,6).Select(n=>"الوحدة "+n)).ToArray(),125,"الوحدة");depth=Combo(new[]{"كل الأعماق","عمق 1","عمق 2","عمق 3"},120,"العمق");kind=Combo(new[]{"كل الأنواع"}.Concat(items.Select(q=>ManualSelection.TypeName(q.Review.type)).Distinct().OrderBy(x=>x)).ToArray(),120,"نوع السؤال");
  search=new TextBox{Width=220,AccessibleName="بحث في البدائل",Margin=new Padding(5)};filters.Controls.AddRange(new Control[]{source,unit,depth,kind,new Label{Text="بحث",AutoSize=true,Margin=new Padding(5)},search});
  grid=new DataGridView{Dock=DockStyle.Fill,AllowUserToAddRows=false,AllowUserToDeleteRows=false,MultiSelect=false,SelectionMode=DataGridViewSelectionMode.FullRowSelect,RowHeadersVisible=false,AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill,BackgroundColor=Color.White};
  // The checkbox column exists only in multiple mode and is then column 0, which CellValueChanged
  // relies on.
  if(multiple)grid.Columns.Add(new DataGridViewCheckBoxColumn{Name="pick",HeaderText="اختر",FillWeight=40});
  foreach(string col in new[]{"الوحدة","النوع","العمق","الدرجات","المصدر","الدورة","السؤال"}){int i=grid.Columns.Add(col,col);grid.Columns[i].ReadOnly=true;grid.Columns[i].FillWeight=col=="السؤال"?350:col=="المصدر"?170:70;}main.Controls.Add(grid,0,2);
  preview=new TextBox{Dock=DockStyle.Fill,Multiline=true,ReadOnly=true,ScrollBars=ScrollBars.Vertical,BackColor=Color.White,AccessibleName="معاينة السؤال والإجابة والمصدر"};main.Controls.Add(preview,0,3);
  var buttons=new FlowLayoutPanel{AutoSize=true,Dock=DockStyle.Fill,FlowDirection=FlowDirection.RightToLeft};Button ok=new Button{Text=multiple?"إضافة الأسئلة المحددة":"استبدال بهذا السؤال",AutoSize=true,MinimumSize=new Size(170,38)};Button cancel=new Button{Text="إلغاء",AutoSize=true,DialogResult=DialogResult.Cancel,MinimumSize=new Size(100,38)};buttons.Controls.AddRange(new Control[]{ok,cancel});main.Controls.Add(buttons,0,4);CancelButton=cancel;
  // In multiple mode the ids come from checkedIds, not the visible rows, so ticks hidden by a
  // filter still count. A message or an exception from validate keeps the dialog open and shows
  // the text.
  ok.Click+=(s,e)=>{string[] chosen=multiple?checkedIds.ToArray():grid.SelectedRows.Count==0?new string[0]:new[]{((Item)grid.SelectedRows[0].Tag).Id};if(chosen.Length==0){notice.Text="اختر سؤالاً أولاً.";return;}try{string message=validate==null?"":validate(chosen);if(!string.IsNullOrEmpty(message)){notice.Text=message;return;}SelectedIds=chosen;DialogResult=DialogResult.OK;}catch(Exception ex){notice.Text="لم تتم الإضافة: "+ex.Message;}};
  // Commits a checkbox edit at once so CellValueChanged fires on the click, not when the cell
  // loses focus.
  grid.CurrentCellDirtyStateChanged+=(s,e)=>{if(grid.IsCurrentCellDirty)grid.CommitEdit(DataGridViewDataErrorContexts.Commit);};
  // Keeps checkedIds and the button count in step with user ticks; values set during a refresh are
  // ignored.
  grid.CellValueChanged+=(s,e)=>{if(!refreshing&&multiple&&e.RowIndex>=0&&e.ColumnIndex==0){DataGridViewRow r=grid.Rows[e.RowIndex];Item q=(Item)r.Tag;if(Convert.ToBoolean(r.Cells[0].Value))checkedIds.Add(q.Id);else checkedIds.Remove(q.Id);ok.Text="إضافة المحدد ("+checkedIds.Count+")";}};
  grid.SelectionChanged+=(s,e)=>{if(!refreshing)preview.Text=grid.SelectedRows.Count==0?"لا توجد أسئلة بهذه التصفية؛ جرّب مصدرًا مسموحًا أو بحثًا آخر.":ManualSelection.Preview((Item)grid.SelectedRows[0].Tag);};
  // Any filter or search change rebuilds the rows.
  foreach(ComboBox c in new[]{source,unit,depth,kind})c.SelectedIndexChanged+=(s,e)=>RefreshRows();search.TextChanged+=(s,e)=>RefreshRows();
 // The first fill runs after the handlers are wired.
 UiTheme.Apply(this);RefreshRows();}
 /// <summary>
 /// DropDownList allows no free text; index 0, the "all" entry, starts selected.
 /// </summary>
 private static ComboBox Combo(string[] choices,int width,string name){ComboBox c=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList,Width=width,AccessibleName=name,Margin=new Padding(5)};c.Items.AddRange(choices);c.SelectedIndex=0;return c;}
 /// <summary>
 /// With source index 1, only items that are neither personal nor teacher-authored remain. The
 /// prompt search is case-sensitive, while the id search ignores case. Rows are re-ticked from
 /// checkedIds. The preview is set after refreshing clears because SelectionChanged was muted.
 /// </summary>
 private void RefreshRows(){refreshing=true;try{grid.Rows.Clear();foreach(Item q in items.Where(q=>(source.SelectedIndex==0||(source.SelectedIndex==2)==(q.Personal||q.TeacherAuthored))&&(unit.SelectedIndex==0||q.Review.unit==unit.SelectedIndex)&&(depth.SelectedIndex==0||q.Review.dok==depth.SelectedIndex)&&(kind.SelectedIndex==0||ManualSelection.TypeName(q.Review.type)==(string)kind.SelectedItem)&&(string.IsNullOrWhiteSpace(search.Text)||q.Review.prompt.Contains(search.Text)||q.Id.IndexOf(search.Text,StringComparison.OrdinalIgnoreCase)>=0)).ToArray()){var vals=new List<object>();if(multiple)vals.Add(checkedIds.Contains(q.Id));vals.AddRange(new object[]{q.Review.unit,ManualSelection.TypeName(q.Review.type),q.Review.dok,ManualSelection.Marks(q),ManualSelection.Source(q),visited.Contains(q.Id)?"مستخدم سابقًا":"متاح",q.Review.prompt});int row=grid.Rows.Add(vals.ToArray());grid.Rows[row].Tag=q;}if(grid.Rows.Count>0)grid.Rows[0].Selected=true;else preview.Text="لا توجد أسئلة بهذه التصفية. لم تتغير المسودة.";}finally{refreshing=false;}if(grid.SelectedRows.Count>0)preview.Text=ManualSelection.Preview((Item)grid.SelectedRows[0].Tag);}
}
}

namespace ElradorLicensing {
/// <summary>
/// Holds the payload and signature as base64 strings.
/// </summary>
public sealed class Envelope{public string payload,signature;}
/// <summary>
/// issued, expires, first_activated_at and beta_expires_at are Unix seconds.
/// </summary>
public sealed class Lease{public int v,epoch;public string product,license,device,status,nonce;public long issued,expires,first_activated_at,beta_expires_at;}
/// <summary>
/// highWater is the latest time a check passed, in Unix seconds.
/// </summary>
public sealed class SavedState{public Envelope envelope;public long highWater;}
public static class Crypto {
 /// <summary>
 /// Each access returns a new serializer with input capped at 32768 characters.
 /// </summary>
 public static System.Web.Script.Serialization.JavaScriptSerializer Json{get{return new System.Web.Script.Serialization.JavaScriptSerializer{MaxJsonLength=32768};}}
 /// <summary>
 /// Returns a new ephemeral 2048-bit key that is not kept in the CSP store. Callers either load a
 /// key into it with FromXmlString or export it themselves.
 /// </summary>
 public static System.Security.Cryptography.RSACryptoServiceProvider Rsa(){var key=new System.Security.Cryptography.RSACryptoServiceProvider(2048,new System.Security.Cryptography.CspParameters{Flags=System.Security.Cryptography.CspProviderFlags.CreateEphemeralKey});key.PersistKeyInCsp=false;return key;}
 /// <summary>
 /// The device id is the lowercase hex SHA-256 of base64(modulus) + "." + base64(exponent), so the
 /// same key always gives the same id.
 /// </summary>
 public static string Device(System.Security.Cryptography.RSACryptoServiceProvider key){var p=key.ExportParameters(false);using(var s=System.Security.Cryptography.SHA256.Create())return BitConverter.ToString(s.ComputeHash(Encoding.ASCII.GetBytes(Convert.ToBase64String(p.Modulus)+"."+Convert.ToBase64String(p.Exponent)))).Replace("-","").ToLowerInvariant();}
 public static long Now(){return (long)(DateTime.UtcNow-new DateTime(1970,1,1,0,0,0,DateTimeKind.Utc)).TotalSeconds;}
 /// <summary>
 /// Length limits are checked before decoding. Malformed base64 throws from Convert.
 /// </summary>
 public static Lease Verify(Envelope envelope,string publicKey,string device,string nonce){if(envelope==null||string.IsNullOrEmpty(publicKey)||envelope.payload==null||envelope.payload.Length>8192||envelope.signature==null||envelope.signature.Length>1024)throw new InvalidDataException("Invalid license");byte[] payload=Convert.FromBase64String(envelope.payload);byte[] sig=Convert.FromBase64String(envelope.signature);
 // The public key must be at least 3072 bits; the signature is checked over the raw payload bytes
 // with SHA-256.
 using(var key=Rsa()){key.FromXmlString(publicKey);if(key.KeySize<3072||!key.VerifyData(payload,System.Security.Cryptography.CryptoConfig.MapNameToOID("SHA256"),sig))throw new InvalidDataException("Invalid license signature");}
 // The strict UTF-8 decoder throws on invalid bytes. Both the lease and beta windows are limited
 // to 604800 seconds (seven days), and an active lease must lie inside the beta window. The nonce
 // is compared only when one is given, so saved leases verify without it.
 var l=Json.Deserialize<Lease>(new UTF8Encoding(false,true).GetString(payload));if(l==null||l.v!=2||l.product!="elrador-windows"||l.device!=device||string.IsNullOrEmpty(l.license)||l.license.Length!=32||l.issued<0||l.expires<l.issued||l.expires-l.issued>604800||l.first_activated_at<0||l.beta_expires_at<l.first_activated_at||l.beta_expires_at-l.first_activated_at>604800||(l.status=="active"&&(l.issued<l.first_activated_at||l.expires>l.beta_expires_at))||(l.status!="active"&&l.status!="revoked")||(nonce!=null&&l.nonce!=nonce))throw new InvalidDataException("Invalid license binding");return l;}
 /// <summary>
 /// Allows a 300-second tolerance before the issue time and before the high-water mark. Example:
 /// issued 1000, expires 5000, highWater 4000; now 3800 passes because max(3800, 4000) &lt; 5000,
 /// while now 3600 fails.
 /// </summary>
 public static bool Allows(Lease lease,long now,long highWater){return lease!=null&&lease.status=="active"&&now>=lease.issued-300&&now>=highWater-300&&Math.Max(now,highWater)<lease.expires;}}
/// <summary>
/// The licence check behind every generation and selection path. The vendor's public key is not
/// part of these sources and none is made here: PublicKey stays empty, so Crypto.Verify refuses
/// every licence and Require never passes. The device key and the saved licence live in the
/// teacher's folder.
/// </summary>
public static class Gate {
 /// <summary>
 /// The RSA public key in the XML form that FromXmlString reads.
 /// </summary>
 const string PublicKey="";
 static string Folder{get{return Path.Combine(Store.UserRoot,"Licence");}}
 static string StateFile{get{return Path.Combine(Folder,"licence.json");}}
 /// <summary>
 /// The key is made once and kept, so Crypto.Device gives the same id on every run.
 /// </summary>
 public static string Device(){string file=Path.Combine(Folder,"device.xml");using(var key=Crypto.Rsa()){if(File.Exists(file))key.FromXmlString(File.ReadAllText(file));else{Directory.CreateDirectory(Folder);File.WriteAllText(file,key.ToXmlString(true));}return Crypto.Device(key);}}
 /// <summary>
 /// A missing file or any read or parse error gives null, which counts as no licence.
 /// </summary>
 static SavedState Saved(){try{return File.Exists(StateFile)?Crypto.Json.Deserialize<SavedState>(File.ReadAllText(StateFile)):null;}catch(Exception){return null;}}
 /// <summary>
 /// Null when nothing is saved or the saved envelope does not verify for this device.
 /// </summary>
 static Lease Verified(SavedState s){try{return s==null?null:Crypto.Verify(s.envelope,PublicKey,Device(),null);}catch(Exception){return null;}}
 /// <summary>
 /// A null state uses a high-water mark of 0.
 /// </summary>
 static bool Valid(SavedState s){return Crypto.Allows(Verified(s),Crypto.Now(),s==null?0:s.highWater);}
 static void Write(SavedState s){Directory.CreateDirectory(Folder);Store.Save(StateFile,s);}
 /// <summary>
 /// Passing raises the high-water mark to now, so setting the clock back cannot extend the lease.
 /// </summary>
 public static void Require(){var s=Saved();if(!Valid(s))throw new InvalidOperationException("يتطلب التوليد والاختيار من البنك ترخيصًا صالحًا. افتح «الترخيص والمساعدة» ثم «التفعيل والتحقق». يمكنك فتح المسودات الموجودة وحفظها وتصديرها دون ترخيص.");s.highWater=Math.Max(s.highWater,Crypto.Now());Write(s);}
 /// <summary>
 /// Checks in this order: nothing saved, not valid for this device, revoked, then active or
 /// expired. "Expired" also covers a clock set back beyond the tolerance.
 /// </summary>
 static string State(){var s=Saved();var l=Verified(s);if(s==null)return "لا يوجد ترخيص محفوظ.";if(l==null)return "الترخيص المحفوظ غير صالح لهذا الجهاز.";if(l.status=="revoked")return "الترخيص ملغى.";return Crypto.Allows(l,Crypto.Now(),s.highWater)?"مفعّل حتى "+new DateTime(1970,1,1,0,0,0,DateTimeKind.Utc).AddSeconds(l.expires).ToLocalTime().ToString("yyyy/MM/dd HH:mm"):"انتهت مدة الترخيص.";}
 /// <summary>
 /// The request code is the device id and a fresh nonce; the answer must carry that nonce. Nothing
 /// is saved unless the answer verifies.
 /// </summary>
 public static void Show(IWin32Window owner){var b=new byte[16];using(var r=System.Security.Cryptography.RandomNumberGenerator.Create())r.GetBytes(b);string device=Device(),nonce=BitConverter.ToString(b).Replace("-","").ToLowerInvariant();
  // The dialog shows the device id and the request code in the form device.nonce.
  using(var f=new Form{Text="التفعيل والتحقق",Width=860,Height=600,RightToLeft=RightToLeft.Yes,RightToLeftLayout=true}){CalnoTro.UiTheme.Configure(f);var panel=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.TopDown,WrapContents=false,AutoScroll=true,Padding=new Padding(12)};f.Controls.Add(panel);
   Func<string,Label> label=t=>new Label{Text=t,AutoSize=true,MaximumSize=new Size(780,0),Margin=new Padding(5)};var state=label(State());var message=label("");
   var answer=new TextBox{Multiline=true,Width=780,Height=140,ScrollBars=ScrollBars.Vertical,AccessibleName="رد الترخيص"};var verify=new Button{Text="تحقق واحفظ",AutoSize=true};var close=new Button{Text="إغلاق",AutoSize=true,DialogResult=DialogResult.Cancel};
   panel.Controls.AddRange(new Control[]{label("معرّف الجهاز"),new TextBox{Text=device,ReadOnly=true,Width=780,AccessibleName="معرّف الجهاز"},state,label("رمز الطلب: أرسله إلى المورد للحصول على رد الترخيص"),new TextBox{Text=device+"."+nonce,ReadOnly=true,Width=780,AccessibleName="رمز الطلب"},label("الصق رد الترخيص"),answer,verify,message,close});
   // The pasted JSON must verify against this dialog's nonce. Saving keeps the higher of the old
   // mark and now, so reactivating never lowers the high-water mark, and the status label is then
   // refreshed.
   verify.Click+=(s,e)=>{try{var envelope=Crypto.Json.Deserialize<Envelope>(answer.Text);Crypto.Verify(envelope,PublicKey,device,nonce);var old=Saved();Write(new SavedState{envelope=envelope,highWater=Math.Max(old==null?0:old.highWater,Crypto.Now())});message.Text="حُفظ الترخيص.";state.Text=State();}catch(Exception ex){message.Text="لم يُقبل رد الترخيص ولم يُحفظ شيء: "+ex.Message;}};
   // The dialog is modal, and the using block disposes it after it closes.
   f.CancelButton=close;CalnoTro.UiTheme.Apply(f);f.ShowDialog(owner);}}
 /// <summary>
 /// Opens the dialog once when the form is first shown without a valid licence. Closing it leaves
 /// everything the gate does not guard usable.
 /// </summary>
 public static void Attach(Form form){form.Shown+=(s,e)=>{if(!Valid(Saved()))Show(form);};}
}
}
