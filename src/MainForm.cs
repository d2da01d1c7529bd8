using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using CalnoTro;

/// <summary>
/// One exam of the previous grade-eight version: its questions beside their slots, the engine's
/// findings, the paper editor, the three Word copies and the balance report. LegacyReadOnly is set
/// after construction, so the generate and save buttons are added only when the window loads.
/// </summary>
public class MainForm:Form{
 public bool LegacyReadOnly;
 Exam exam;DataGridView grid;TextBox notes;Label state;FlowLayoutPanel bar;
 public MainForm(){Text="ملفات الإصدار السابق — الصف الثامن";Width=1100;Height=760;RightToLeft=RightToLeft.Yes;RightToLeftLayout=true;Font=new Font("Tahoma",10);UiTheme.Configure(this);
  bar=new FlowLayoutPanel{Dock=DockStyle.Top,AutoSize=true,FlowDirection=FlowDirection.RightToLeft,Padding=new Padding(6)};
  grid=new DataGridView{Dock=DockStyle.Fill,ReadOnly=true,AllowUserToAddRows=false,AllowUserToDeleteRows=false,SelectionMode=DataGridViewSelectionMode.FullRowSelect,AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill,RowHeadersVisible=false};
  foreach(var h in new[]{"المجموعة","الرقم","الوحدة","النوع","العمق","الدرجة","الفقرة"})grid.Columns.Add(h,h);grid.Columns[6].FillWeight=450;
  notes=new TextBox{Dock=DockStyle.Bottom,Height=150,Multiline=true,ReadOnly=true,ScrollBars=ScrollBars.Vertical,AccessibleName="ملاحظات التحقق والتقرير"};
  state=new Label{Dock=DockStyle.Bottom,Height=38,Padding=new Padding(10),AutoEllipsis=true};
  Controls.Add(grid);Controls.Add(notes);Controls.Add(state);Controls.Add(bar);grid.BringToFront();
  Add("فتح اختبار",Open);Add("الورقة",()=>Edit(false));Add("دليل التصحيح",()=>Edit(true));Add("Word نسخة الطالب",()=>Export(false,false));Add("Word دليل الإجابة",()=>Export(true,false));Add("Word نسخة الأستاذ",()=>Export(false,true));Add("تقرير توازن المحتوى",()=>{Need();notes.Text=BalancedSelection.Report(exam);});
  Load+=delegate{if(!LegacyReadOnly){Add("توليد اختبار جديد",Generate);Add("حفظ الاختبار",Save);}UiTheme.Apply(this);UiTheme.Status(state,LegacyReadOnly?"افتح اختبارًا من الإصدار السابق لمراجعته وتصديره؛ التوليد والحفظ في الإصدار الحالي.":"افتح اختبارًا أو ولّد اختبارًا جديدًا.",false,false);};}
 /// <summary>
 /// Errors go to the status line and a message box, as in the grade window.
 /// </summary>
 void Add(string text,Action action){var b=new Button{Text=text,AutoSize=true,MinimumSize=new Size(110,38),Margin=new Padding(4)};b.Click+=delegate{try{action();}catch(Exception ex){UiTheme.Status(state,"لم تتم العملية: "+ex.Message,true,false);MessageBox.Show(this,ex.Message,"معيار",MessageBoxButtons.OK,MessageBoxIcon.Warning);}};bar.Controls.Add(b);}
 void Need(){if(exam==null)throw new InvalidOperationException("افتح اختبارًا أولًا.");}
 /// <summary>
 /// Lists each question beside its slot and shows Engine.Validate's findings.
 /// </summary>
 void Display(Exam e){exam=e;grid.Rows.Clear();for(int i=0;i<e.Questions.Count;i++){var q=e.Questions[i];var s=i<e.Specification.Slots.Count?e.Specification.Slots[i]:new Slot();grid.Rows.Add(s.Group,s.Number,q.Unit,q.Kind=="mcq"?"اختيار":q.Skill=="timeline"?"خط زمني":q.ComparisonPoints>0?"مقارنة":"مقالي",q.Depth,s.Marks,q.Text);}
  var issues=Engine.Validate(e);notes.Text=issues.Count==0?"لا ملاحظات: الاختبار يطابق المواصفات.":string.Join(Environment.NewLine,issues);UiTheme.Status(state,e.Title+" — "+e.Questions.Count+" فقرة",false,false);}
 void Open(){using(var ask=new OpenFileDialog{Filter="اختبار الإصدار السابق|*.elrador;*.json|كل الملفات|*.*"})if(ask.ShowDialog(this)==DialogResult.OK)Display(Store.Read<Exam>(ask.FileName));}
 void Save(){Need();using(var ask=new SaveFileDialog{Filter="اختبار الإصدار السابق|*.elrador",DefaultExt="elrador",FileName="اختبار-الصف-الثامن"})if(ask.ShowDialog(this)==DialogResult.OK){Store.Save(ask.FileName,exam);UiTheme.Status(state,"حُفظ الاختبار.",false,false);}}
 void Edit(bool guide){Need();using(var editor=new PaperEditor(exam,guide,Display))editor.ShowDialog(this);}
 void Export(bool guide,bool teacher){Need();using(var ask=new SaveFileDialog{Filter="Word|*.docx",FileName=teacher?"نسخة-الأستاذ":guide?"دليل-الإجابة":"نسخة-الطالب"})if(ask.ShowDialog(this)==DialogResult.OK){WordExport.Export(exam,ask.FileName,guide,teacher);UiTheme.Status(state,"تم التصدير. راجع الصفحات في Word قبل الطباعة.",false,false);}}
 /// <summary>
 /// Both templates are checked for the specification's question count before the engine runs.
 /// </summary>
 void Generate(){var spec=Store.Read<Spec>(Store.Data("spec.json"));WordExport.CheckTemplate(Store.Template("exam.docx"),spec.Slots.Count,false);WordExport.CheckTemplate(Store.Template("guide.docx"),spec.Slots.Count,true);Display(Engine.Generate(spec,LocalGenerator.LoadBank(),exam==null?"":exam.School,spec.Title,Environment.TickCount));}
}
