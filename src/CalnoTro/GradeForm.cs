/*
 * Builds exam drafts for grades seven to nine from a question bank, in one right-to-left window
 * with tabs for the plan, the bank browser, draft review with export, and help. Choosing a grade
 * calls LoadGrade, which creates the Bank and resets the units, the blueprint and the draft.
 * ReadPlan turns the plan controls into a Plan, which RefreshBank and UpdateState use to fill the
 * bank grid and the availability text. Generating, adding and replacing each produce a new Draft;
 * RefreshChosen lists it, LoadEditor shows one question, and CommitPending must write unsaved
 * editor text back before any draft-wide step. The loading and editorLoading flags mute event
 * handlers during programmatic updates, dirty feeds CanDiscard, and every button runs through Run.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace CalnoTro {
    /// <summary>
    /// Main window; it owns the current bank, the draft and the attached stimulus images, and keeps
    /// the controls in step with them.
    /// </summary>
    public sealed class GradeForm : Form {
        /// <summary>
        /// grid lists filtered bank questions with the Item in each row's Tag, blueprintGrid holds
        /// the per-unit plan rows, and chosen lists the draft's questions in draft order.
        /// </summary>
        ComboBox grade, kind, depthFilter, examType, semester; CheckedListBox units; NumericUpDown[] counts, unitCounts; TextBox school, title, academicYear, search, preview, prompt, answer, options; NumericUpDown correct; DataGridView grid, blueprintGrid; ListBox chosen; Label status, availability, manualProgress; TabControl tabs; Button generate, exportStudent, exportGuide;
        CheckBox allowCompound; ComboBox sourceChoice;
        /// <summary>
        /// loading mutes plan and bank handlers, and editorLoading mutes draft-list and editor
        /// handlers, while code sets control values. editPending marks editor text not yet written
        /// back to the question at editIndex, where -1 means none. stimuli maps a question id to a
        /// base64 image string, which ShowStimulus decodes.
        /// </summary>
        Bank bank; Draft draft; bool loading, dirty, editorLoading, editPending; int editIndex = -1; Dictionary<string,string> stimuli=new Dictionary<string,string>(); readonly Color brand=UiTheme.Green;
        public GradeForm(){ Text="معيار 0.15.2 — الصفوف السابع والثامن والتاسع"+(Evaluation.IsDemo?" — نسخة اختبار":""); Width=1220; Height=800; MinimumSize=new Size(860,540); StartPosition=FormStartPosition.CenterScreen; Font=new Font("Tahoma",10); RightToLeft=RightToLeft.Yes; RightToLeftLayout=true; BackColor=UiTheme.Ivory; UiTheme.Configure(this);
            var top=new Panel{Dock=DockStyle.Top,Height=94,BackColor=brand,Padding=new Padding(20)}; top.Controls.Add(new Label{Dock=DockStyle.Top,Height=36,Text="مِعيار  /  يسر معرفة",Font=new Font("Tahoma",17,FontStyle.Bold),ForeColor=Color.White}); top.Controls.Add(new Label{Dock=DockStyle.Bottom,Height=24,Text="إعداد واضح • أسئلة منظمة • مراجعة قبل الطباعة  |  "+Evaluation.Notice,ForeColor=Color.White}); Controls.Add(top);
            status=new Label{AutoEllipsis=true,Dock=DockStyle.Bottom,Height=38,Padding=new Padding(10),Text="ابدأ باختيار الصف. لا تختلط بنوك الصفوف.",BackColor=Color.White}; Controls.Add(status);
            // The tab control is added after the docked header and status bar and brought to
            // front, so Fill takes the space between them. The Build calls fix tab indexes 0 to 3,
            // which Alt+1..3 and the SelectedIndex jumps rely on. Header text is reset to white
            // after UiTheme.Apply. Closing is cancelled when there are unsaved changes and the
            // user declines to discard them.
            tabs=new TabControl{Dock=DockStyle.Fill,RightToLeftLayout=true,Padding=new Point(20,10)}; Controls.Add(tabs); tabs.BringToFront(); BuildPlan(); BuildBank(); BuildEditor(); BuildHelp(); UiTheme.Apply(this); foreach(var c in top.Controls) ((Control)c).ForeColor=Color.White; Branding.AddHeaderLogo(top); UiTheme.Status(status,"ابدأ باختيار الصف، ثم حدّد التوزيع ومصدر الأسئلة.",false,false); UpdateState(); KeyPreview=true; FormClosing+=(s,e)=>{if(!CanDiscard())e.Cancel=true;};
            // The licensing gate is attached only outside demo mode.
            if(!Evaluation.IsDemo) ElradorLicensing.Gate.Attach(this);
        }
        /// <summary>
        /// Every button made here runs its action through Run, so a thrown exception becomes a
        /// status message and a warning box instead of an unhandled error.
        /// </summary>
        Button Btn(string text,Action action){var b=new Button{Text=text,AutoSize=true,MinimumSize=new Size(120,38),Margin=new Padding(5),BackColor=Color.White,FlatStyle=FlatStyle.Flat};b.Click+=(s,e)=>Run(action);return b;}
        /// <summary>
        /// If the action left the status text unchanged, a generic ready message is shown;
        /// otherwise the action's own text is shown again through UiTheme.Status. Any exception's
        /// message goes to both the status bar, marked as an error, and a message box.
        /// </summary>
        void Run(Action a){try{var old=status.Text;a();UiTheme.Status(status,status.Text==old?"جاهز — راجع المسودة واحفظ تغييراتك.":status.Text,false,false);}catch(Exception x){UiTheme.Status(status,"لم تتم العملية: "+x.Message,true,false);MessageBox.Show(this,x.Message,"معيار",MessageBoxButtons.OK,MessageBoxIcon.Warning);}}
        /// <summary>
        /// Each page is appended to tabs, so the order of the Build calls sets its tab index.
        /// </summary>
        TabPage Page(string text){var p=new TabPage(text){Padding=new Padding(18),BackColor=UiTheme.Ivory};tabs.TabPages.Add(p);return p;}
        FlowLayoutPanel Flow(Control c){var f=new FlowLayoutPanel{Dock=DockStyle.Top,AutoSize=true,FlowDirection=FlowDirection.RightToLeft,WrapContents=true};c.Controls.Add(f);return f;}
        static Label Label(string s,int width=140)=>new Label{Text=s,AutoSize=false,Width=width,Height=32,TextAlign=ContentAlignment.MiddleLeft,Margin=new Padding(5)};
        static TextBox Input(string s,int width=350,bool multi=false)=>new TextBox{Text=s,Width=width,Multiline=multi,Height=multi?100:30,ScrollBars=multi?ScrollBars.Vertical:ScrollBars.None,Margin=new Padding(5)};
        static ComboBox Combo(string[] items,int width=180){var b=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList,Width=width,Margin=new Padding(5)};b.Items.AddRange(items);return b;}
        /// <summary>
        /// Lays the plan page out as a two-column table, with a fixed-width label column and the
        /// control column taking the rest.
        /// </summary>
        void BuildPlan(){var page=Page("1  الصف والتوزيع");var panel=new Panel{Dock=DockStyle.Fill,AutoScroll=true};page.Controls.Add(panel);var rows=new TableLayoutPanel{Dock=DockStyle.Top,AutoSize=true,ColumnCount=2,Padding=new Padding(12)};rows.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,170));rows.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));panel.Controls.Add(rows);
            // RowCount++ returns the old count, so each call puts its label and control on a new
            // last row. The label text also becomes the control's accessible name.
            Action<string,Control> r=(name,c)=>{int row=rows.RowCount++;rows.Controls.Add(Label(name,160),0,row);c.Dock=DockStyle.Top;c.AccessibleName=name;c.Margin=new Padding(5,5,5,9);rows.Controls.Add(c,1,row);};
            // Combo index 0 to 2 stands for grade 7 to 9, and ChangeGrade adds 7. Changes made
            // while loading are ignored so LoadGrade's own reselect does not recurse.
            grade=Combo(new[]{"الصف السابع","الصف الثامن","الصف التاسع"},300);r("الصف أولًا",grade);grade.SelectedIndexChanged+=(s,e)=>{if(!loading)Run(ChangeGrade);};
            // Index 0 to 2 maps to "official", "personal" and "mixed" in ReadPlan. The bank list
            // refreshes only once a grade is loaded.
            sourceChoice=Combo(new[]{"البنك المعتمد فقط","بنك المعلم فقط","المعتمد وبنك المعلم"},500);sourceChoice.SelectedIndex=0;r("مصدر الأسئلة",sourceChoice);sourceChoice.SelectedIndexChanged+=(s,e)=>{Changed(s,e);if(!loading&&bank!=null)Run(RefreshBank);};
            allowCompound=new CheckBox{Text="السماح بالمقالي المركّب عند الحاجة فقط (أ + ب)",AutoSize=true,AccessibleName="السماح بالأسئلة المركبة",Margin=new Padding(5)};r("تفضيل المقال المباشر",allowCompound);allowCompound.CheckedChanged+=(s,e)=>{Changed(s,e);UpdateState();};
            school=Input("",500);title=Input("مسودة اختبار",500);r("المدرسة",school);r("عنوان المسودة",title);school.TextChanged+=Changed;title.TextChanged+=Changed;
            examType=Combo(new[]{"ورقة عامة بأعداد مرنة","منتصف الفصل — قالب 30 درجة / 12 سؤالاً","نهاية الفصل — قالب 50 درجة / 20 سؤالاً"},500);examType.SelectedIndex=0;r("نوع الاختبار",examType);examType.SelectedIndexChanged+=(s,e)=>{Changed(s,e);UpdateState();};
            // Runs RefreshBank even before a grade is chosen; that is harmless because RefreshBank
            // returns early when bank is null.
            semester=Combo(new[]{"الفصل الأول — بنك متاح","الفصل الثاني — قالب فارغ فقط"},500);semester.SelectedIndex=0;r("الفصل الدراسي",semester);semester.SelectedIndexChanged+=(s,e)=>{Changed(s,e);Run(RefreshBank);};
            academicYear=Input("2026/2027",300);r("السنة الدراسية",academicYear);academicYear.TextChanged+=Changed;r("القالب",Btn("تصدير قالب نهاية الفصل فارغ",ExportBlank));
            // ItemCheck fires before the check state changes, so the refresh is deferred with
            // BeginInvoke until CheckedIndices shows the new state. List position i stands for
            // unit i+1 everywhere in this form.
            units=new CheckedListBox{Width=700,Height=125,CheckOnClick=true,IntegralHeight=false,Margin=new Padding(5)};r("الوحدات التي تم تدريسها",units);units.ItemCheck+=(s,e)=>{if(!loading)BeginInvoke((Action)(()=>{MarkDirty();Run(RefreshBank);}));};
            // The 60 maximum matches the 1 to 60 count range that ReadRows enforces.
            unitCounts=Enumerable.Range(0,6).Select(i=>new NumericUpDown{Maximum=60}).ToArray(); counts=Enumerable.Range(0,3).Select(i=>new NumericUpDown{Maximum=60}).ToArray();
            kind=Combo(new[]{"كل أنواع الأسئلة","اختيار من متعدد فقط","أسئلة مقالية فقط"},180);kind.SelectedIndex=0;
            // Column order is fixed at Unit, Kind, Depth, Count, Available. ReadRows reads cells 0
            // to 3 by index and UpdateState writes cell 4, so reordering the columns breaks both.
            blueprintGrid=new DataGridView{Width=730,Height=180,AllowUserToAddRows=false,AllowUserToDeleteRows=true,AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill,RowHeadersVisible=false,BackgroundColor=Color.White};
            blueprintGrid.Columns.Add(new DataGridViewComboBoxColumn{Name="Unit",HeaderText="الوحدة",DataSource=Enumerable.Range(1,6).ToArray(),ValueType=typeof(int)});
            blueprintGrid.Columns.Add(new DataGridViewComboBoxColumn{Name="Kind",HeaderText="نوع السؤال",DataSource=new[]{"اختيار من متعدد","مقالي"}});
            blueprintGrid.Columns.Add(new DataGridViewComboBoxColumn{Name="Depth",HeaderText="العمق",DataSource=new[]{1,2,3},ValueType=typeof(int)});
            blueprintGrid.Columns.Add(new DataGridViewTextBoxColumn{Name="Count",HeaderText="العدد"});
            blueprintGrid.Columns.Add(new DataGridViewTextBoxColumn{Name="Available",HeaderText="المتاح: مباشر ٣ / مقارنة / مركب",FillWeight=220,ReadOnly=true});
            r("توزيع الأسئلة لكل وحدة",blueprintGrid);
            // Dirty combo cells are committed at once, so CellValueChanged fires on the pick
            // rather than on leaving the cell. Column 4 is skipped because UpdateState writes it,
            // and reacting to that write would call UpdateState again. Bad cell values are
            // swallowed, and the user gets a status hint instead.
            blueprintGrid.CurrentCellDirtyStateChanged+=(s,e)=>{if(blueprintGrid.IsCurrentCellDirty)blueprintGrid.CommitEdit(DataGridViewDataErrorContexts.Commit);};blueprintGrid.CellValueChanged+=(s,e)=>{if(!loading&&e.ColumnIndex!=4){MarkDirty();UpdateState();}};blueprintGrid.RowsRemoved+=(s,e)=>{if(!loading){MarkDirty();UpdateState();}};blueprintGrid.DataError+=(s,e)=>{e.ThrowException=false;status.Text="اختر قيمة صحيحة من القائمة.";};
            // A new row takes the first checked unit as essay, depth 2, count 1, with availability
            // 0 until UpdateState fills it. If no unit is checked, FirstOrDefault gives 0, which
            // is rejected.
            r("",Btn("إضافة صف توزيع",()=>{NeedBank();int unit=units.CheckedIndices.Cast<int>().Select(i=>i+1).FirstOrDefault();if(unit==0)throw new InvalidOperationException("اختر وحدة أولاً.");blueprintGrid.Rows.Add(unit,"مقالي",2,1,0);UpdateState();}));
            r("",new Label{AutoSize=true,MaximumSize=new Size(720,0),Text="أضف عدة صفوف للوحدة نفسها. العدد 1 يحجز سؤالاً منفرداً. يلزم سؤال خريطة أو خط زمني ضمن صف مقالي عمق 2؛ لا تضاف أسئلة خارج التوزيع."});
            availability=new Label{AutoSize=true,MaximumSize=new Size(720,0),Margin=new Padding(5,15,5,15)};r("المتاح للاختبار المستقل",availability);
            // The action bar is docked to the bottom, and the scroll panel is later brought to
            // front so its Fill docking leaves the bar visible.
            var actions=new FlowLayoutPanel{AutoSize=true,FlowDirection=FlowDirection.RightToLeft}; generate=Btn("توليد وفق الإعدادات",Generate);actions.Controls.Add(generate);
            actions.Controls.Add(Btn("اختيار الأسئلة يدويًا",()=>{NeedBank();tabs.SelectedIndex=1;}));
            actions.Controls.Add(Btn("حفظ الإعدادات",SavePlan));
            actions.Controls.Add(Btn("تحميل الإعدادات",LoadPlan));
            actions.Dock=DockStyle.Bottom;actions.Padding=new Padding(4);page.Controls.Add(actions);panel.BringToFront();
            var files=new FlowLayoutPanel{AutoSize=true,FlowDirection=FlowDirection.RightToLeft};
            // The legacy button opens MainForm in read-only mode as a modal dialog and disposes it
            // on close.
            files.Controls.Add(Btn("فتح مسودة",Open));files.Controls.Add(Btn("حفظ المسودة",Save));files.Controls.Add(Btn("ملفات الإصدار السابق",()=>{using(var legacy=new MainForm{LegacyReadOnly=true})legacy.ShowDialog(this);}));r("الملفات",files);
            r("تنبيه",new Label{AutoSize=true,MaximumSize=new Size(720,0),Text="أعداد الوحدات والعمق يحددها المعلم. قالب نهاية الفصل المرفق: 50 درجة و20 سؤالاً. راجع كل صفحة في Word قبل الطباعة؛ المطابقة البصرية لم تكتمل. البنوك للمراجعة التربوية قبل الاستخدام.",Margin=new Padding(5,12,5,10)});
            // Reorders the table rows after creation. The leading rows come first in the listed
            // order, and the rest keep their relative order. Built order is grade 0, source 1,
            // compound 2, school 3, title 4, exam type 5, semester 6, year 7, template 8, units 9,
            // blueprint 10, add button 11, hint 12, availability 13, files 14, notice 15. That
            // gives order = [0,1,2,9,10,11,12,13,3,4,5,6,7,8,14,15], so school moves from row 3 to
            // Array.IndexOf(order,3) = 8.
            var leading=new[]{rows.GetRow(grade),rows.GetRow(sourceChoice),rows.GetRow(allowCompound),rows.GetRow(units),rows.GetRow(blueprintGrid),rows.GetRow(blueprintGrid)+1,rows.GetRow(blueprintGrid)+2,rows.GetRow(availability)}; var order=leading.Concat(Enumerable.Range(0,rows.RowCount).Where(x=>!leading.Contains(x))).ToArray(); foreach(var pair in rows.Controls.Cast<Control>().Select(c=>new{Control=c,Row=rows.GetRow(c)}).ToArray())rows.SetRow(pair.Control,Array.IndexOf(order,pair.Row));}
        /// <summary>
        /// Bank page: search bar, bank grid (62%), read-only preview (38%) and an action bar,
        /// stacked in one column.
        /// </summary>
        void BuildBank(){var page=Page("2  الأسئلة وبنكي");var table=new TableLayoutPanel{Dock=DockStyle.Fill,RowCount=4,ColumnCount=1};table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));table.RowStyles.Add(new RowStyle(SizeType.AutoSize));table.RowStyles.Add(new RowStyle(SizeType.Percent,62));table.RowStyles.Add(new RowStyle(SizeType.Percent,38));table.RowStyles.Add(new RowStyle(SizeType.AutoSize));page.Controls.Add(table);
            var bar=new FlowLayoutPanel{Dock=DockStyle.Fill,AutoSize=true,AutoSizeMode=AutoSizeMode.GrowAndShrink,FlowDirection=FlowDirection.RightToLeft};search=Input("",300);search.AccessibleName="البحث في أسئلة الصف";bar.Controls.Add(Label("بحث في بنك الصف",145));bar.Controls.Add(search);depthFilter=Combo(new[]{"كل الأعماق","عمق 1","عمق 2","عمق 3"},180);depthFilter.SelectedIndex=0;bar.Controls.Add(depthFilter);manualProgress=new Label{AutoSize=true,MaximumSize=new Size(1000,0),Margin=new Padding(5),AccessibleName="حصص الاختيار اليدوي"};bar.Controls.Add(manualProgress);table.Controls.Add(bar,0,0);
            // Seven columns, with prompt text given most width. Column 5 is the source column that
            // RefreshBank tints by bank.
            grid=new DataGridView{Dock=DockStyle.Fill,ReadOnly=true,AllowUserToAddRows=false,AllowUserToDeleteRows=false,MultiSelect=false,SelectionMode=DataGridViewSelectionMode.FullRowSelect,AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill,RowHeadersVisible=false,BackgroundColor=Color.White};foreach(var h in new[]{"الوحدة","الدرس","العمق","النوع","المحفز","المصدر","السؤال"})grid.Columns.Add(h,h);for(int i=0;i<5;i++)grid.Columns[i].FillWeight=i==4?90:50;grid.Columns[5].FillWeight=90;grid.Columns[6].FillWeight=400;table.Controls.Add(grid,0,1);
            preview=Input("",900,true);preview.AccessibleName="معاينة السؤال ومصدره";preview.Dock=DockStyle.Fill;preview.ReadOnly=true;preview.BackColor=Color.White;table.Controls.Add(preview,0,2);
            var actions=new FlowLayoutPanel{Dock=DockStyle.Fill,AutoSize=true,AutoSizeMode=AutoSizeMode.GrowAndShrink,FlowDirection=FlowDirection.RightToLeft};actions.Controls.Add(Btn("إضافة السؤال إلى المسودة",AddSelected));actions.Controls.Add(Btn("اختيار مجموعة من البنك",ChooseAdditions));actions.Controls.Add(Btn("سؤال شخصي جديد",NewPersonal));actions.Controls.Add(Btn("تحرير / نسخ إلى بنكي",EditPersonal));actions.Controls.Add(Btn("أرشفة السؤال الشخصي",ArchivePersonal));actions.Controls.Add(Btn("استعادة المؤرشف",RestorePersonal));actions.Controls.Add(Btn("إرفاق صورة المحفز وعرضها",Attach));actions.Controls.Add(Btn("عرض المحفز المرفق",PreviewStimulus));table.Controls.Add(actions,0,3);
            // Selecting a row updates the preview. Search and depth changes rebuild the grid
            // through Run, so a plan error surfaces as a message.
            grid.SelectionChanged+=(s,e)=>ShowPreview();search.TextChanged+=(s,e)=>{if(!loading)Run(RefreshBank);};depthFilter.SelectedIndexChanged+=(s,e)=>{if(!loading)Run(RefreshBank);};}
        /// <summary>
        /// Review page: the draft list sits in a 220-pixel left column, and the editor fields go in
        /// a scrolling stack. Changing the list selection calls LoadEditor, which first commits
        /// edits for the previous question.
        /// </summary>
        void BuildEditor(){var page=Page("3  المراجعة والتصدير");var split=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2,RowCount=2};split.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,220));split.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));split.RowStyles.Add(new RowStyle(SizeType.Percent,100));split.RowStyles.Add(new RowStyle(SizeType.AutoSize));page.Controls.Add(split);chosen=new ListBox{Dock=DockStyle.Fill,IntegralHeight=false};split.Controls.Add(chosen,0,0);chosen.SelectedIndexChanged+=(s,e)=>{if(!editorLoading)Run(LoadEditor);};var editor=new Panel{Dock=DockStyle.Fill,AutoScroll=true};var container=new TableLayoutPanel{Dock=DockStyle.Top,AutoSize=true,ColumnCount=1,RowCount=9};container.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));container.RowStyles.Add(new RowStyle(SizeType.Absolute,26));container.RowStyles.Add(new RowStyle(SizeType.Absolute,110));container.RowStyles.Add(new RowStyle(SizeType.Absolute,26));container.RowStyles.Add(new RowStyle(SizeType.Absolute,100));container.RowStyles.Add(new RowStyle(SizeType.Absolute,36));container.RowStyles.Add(new RowStyle(SizeType.Absolute,26));container.RowStyles.Add(new RowStyle(SizeType.Absolute,110));editor.Controls.Add(container);split.Controls.Add(editor,1,0);
            prompt=Input("",600,true);answer=Input("",600,true);options=Input("",600,true);prompt.AccessibleName="نص السؤال";answer.AccessibleName="الإجابة النموذجية";options.AccessibleName="بدائل الاختيار";prompt.Dock=answer.Dock=options.Dock=DockStyle.Fill;correct=new NumericUpDown{AccessibleName="رقم البديل الصحيح",Minimum=1,Maximum=4,Width=80};
            container.Controls.Add(Label("نص السؤال",300),0,0);container.Controls.Add(prompt,0,1);container.Controls.Add(Label("بدائل الاختيار — بديل واحد في كل سطر",550),0,2);container.Controls.Add(options,0,3);var c=new FlowLayoutPanel{Dock=DockStyle.Fill,AutoSize=true,AutoSizeMode=AutoSizeMode.GrowAndShrink,FlowDirection=FlowDirection.RightToLeft};c.Controls.Add(Label("رقم البديل الصحيح",180));c.Controls.Add(correct);container.Controls.Add(c,0,4);container.Controls.Add(Label("الإجابة النموذجية",300),0,5);container.Controls.Add(answer,0,6);
            // Edits in the prompt, answer, option or correct-index boxes set editPending and dirty
            // only when the change did not come from LoadEditor filling the boxes.
            var a=new FlowLayoutPanel{Dock=DockStyle.Fill,AutoSize=true,AutoSizeMode=AutoSizeMode.GrowAndShrink,FlowDirection=FlowDirection.RightToLeft};split.Controls.Add(a,0,1);split.SetColumnSpan(a,2);a.Controls.Add(Btn("حفظ تعديل السؤال",CommitEdit));a.Controls.Add(Btn("محرر الأجزاء والتصحيح",EditStructuredDraft));a.Controls.Add(Btn("بديل تلقائي",ReplaceSelected));a.Controls.Add(Btn("اختيار بديل من البنك",ChooseReplacement));a.Controls.Add(Btn("حذف من المسودة",RemoveSelected));a.Controls.Add(Btn("حفظ المسودة",Save));exportStudent=Btn("Word نسخة الطالب",()=>Export(false));exportGuide=Btn("Word دليل الإجابة",()=>Export(true));a.Controls.Add(exportStudent);a.Controls.Add(exportGuide);a.Controls.Add(Btn("ترتيب أسئلة قالب الاختبار",ArrangeFinal));foreach(var box in new[]{prompt,answer,options}){box.TextChanged+=(s,e)=>{if(!editorLoading){editPending=true;MarkDirty();}};}correct.ValueChanged+=(s,e)=>{if(!editorLoading){editPending=true;MarkDirty();}}; }
        /// <summary>
        /// The activation button is added only outside demo mode.
        /// </summary>
        void BuildHelp(){var page=Page("الترخيص والمساعدة");var f=Flow(page);f.FlowDirection=FlowDirection.TopDown;f.Controls.Add(new Label{AutoSize=true,MaximumSize=new Size(850,0),Text=Evaluation.Notice+"\r\n\r\nالصف والوحدات وأعداد الأعماق تحدد الاختيار. الأسئلة المعتمدة على خريطة أو جدول أو شكل لا تدخل التوليد المستقل إلا بعد إرفاق صورة المحفز ومراجعتها. رقم صفحة المصدر وحده ليس محفزًا.\r\n\r\nتعديلاتك تحفظ داخل المسودة دون تغيير البنك المدقق. المقارنات لا تغيّر العمق تلقائيًا. تبقى بيانات الصف والمصدر محفوظة في دليل الإجابة.\r\n\r\nيمكن فتح وحفظ وتصدير المسودات الموجودة عند انتهاء الترخيص أو التجربة. يتوفر بنك معلم مستقل مع أرشفة واستعادة. تحفظ المسودات لقطات الأسئلة؛ احفظ نسخة جديدة عند فتح إصدار قديم. راجع صفحات Word قبل الطباعة.",Margin=new Padding(16)});if(!Evaluation.IsDemo)f.Controls.Add(Btn("التفعيل والتحقق",()=>ElradorLicensing.Gate.Show(this)));}
        /// <summary>
        /// Re-reads the teacher's own questions into the loaded bank, then rebuilds the grid so
        /// additions, edits and archiving show at once.
        /// </summary>
        void ReloadPersonal(){ bank.IncludePersonal(); RefreshBank(); }
        /// <summary>
        /// Chooser index 0 is multiple choice, 1 is essay and 2 is timeline. Index 2 passes 2
        /// instead of 1 as the fourth argument, and the last two flags are true for index 0 and
        /// index 2. The licensing check runs only after the user confirms a type. The unit is the
        /// first checked unit, or 1 when none is checked. A new question is saved with revision 0.
        /// </summary>
        void NewPersonal(){NeedBank();using(var chooser=new Form{Text="نوع السؤال الجديد",Width=420,Height=200,StartPosition=FormStartPosition.CenterParent}){var questionType=Combo(new[]{"اختيار من متعدد","مقالي — ثلاث نقاط","خط زمني — ثلاث نقاط"},330);questionType.SelectedIndex=0;questionType.Dock=DockStyle.Top;chooser.Controls.Add(questionType);var ok=Btn("متابعة",delegate{chooser.DialogResult=DialogResult.OK;});ok.Dock=DockStyle.Bottom;chooser.Controls.Add(ok);if(chooser.ShowDialog(this)!=DialogResult.OK)return;ElradorLicensing.Gate.Require();int unit=units.CheckedIndices.Cast<int>().Select(x=>x+1).FirstOrDefault();if(unit==0)unit=1;using(var editor=new PersonalEditor(PersonalRules.New(bank.Grade,unit,1,questionType.SelectedIndex==2?2:1,questionType.SelectedIndex==0,questionType.SelectedIndex==2))){if(editor.ShowDialog(this)==DialogResult.OK){new PersonalStore(bank.Grade).Save(editor.Result,0);ReloadPersonal();status.Text="حُفظ السؤال في بنك المعلم. اختر مصدر بنك المعلم أو المصدر المختلط لإظهاره.";}}}}
        /// <summary>
        /// For a teacher question, the stored revision is read first and passed to Save; Single
        /// throws unless exactly one record has this id. A bank question is copied with revision 0
        /// and the second Copy flag set.
        /// </summary>
        void EditPersonal(){NeedBank();var q=Selected();ElradorLicensing.Gate.Require();var store=new PersonalStore(bank.Grade);int revision=q.Personal?store.Read().Questions.Single(x=>x.Item.Id==q.Id).Revision:0;using(var editor=new PersonalEditor(PersonalRules.Copy(q,!q.Personal))){if(editor.ShowDialog(this)==DialogResult.OK){store.Save(editor.Result,revision);ReloadPersonal();status.Text="حُفظت النسخة الشخصية؛ البنك المعتمد والمسودات السابقة لم تتغير.";}}}
        /// <summary>
        /// Bank questions are refused. The record is read before the confirmation so its revision
        /// can go to Archive.
        /// </summary>
        void ArchivePersonal(){var q=Selected();if(!q.Personal)throw new InvalidOperationException("البنك المعتمد لا يُحذف. يمكنك نسخ السؤال إلى بنكك.");var store=new PersonalStore(bank.Grade);var record=store.Read().Questions.Single(x=>x.Item.Id==q.Id);if(MessageBox.Show(this,"أرشفة هذا السؤال؟ يمكن استعادته وتبقى المسودات المحفوظة سليمة.","أرشفة",MessageBoxButtons.OKCancel)!=DialogResult.OK)return;store.Archive(q.Id,true,record.Revision);ReloadPersonal();}
        /// <summary>
        /// Lists only archived records by their text. The dialog's button restores the picked one
        /// with its stored revision, and the bank reloads after the dialog closes whether or not
        /// anything was restored.
        /// </summary>
        void RestorePersonal(){NeedBank();var storage=new PersonalStore(bank.Grade);var records=storage.Read().Questions.Where(x=>x.Archived).ToArray();if(records.Length==0)throw new InvalidOperationException("لا توجد أسئلة مؤرشفة.");using(var f=new Form{Text="استعادة سؤال مؤرشف",Width=750,Height=450,StartPosition=FormStartPosition.CenterParent}){var list=new ListBox{Dock=DockStyle.Fill};foreach(var q in records)list.Items.Add(q.Item.Raw.Text);f.Controls.Add(list);var b=Btn("استعادة المحدد",()=>{if(list.SelectedIndex<0)return;var r=records[list.SelectedIndex];storage.Archive(r.Item.Id,false,r.Revision);f.DialogResult=DialogResult.OK;});b.Dock=DockStyle.Bottom;f.Controls.Add(b);f.ShowDialog(this);}ReloadPersonal();}
        /// <summary>
        /// Edits a draft question's full structure but rejects any change to unit, depth or lesson.
        /// The alternative id and prompt arrays are cloned so the new item does not share them with
        /// the old one. Validation runs on a cloned draft before assignment, so a failure leaves
        /// the draft unchanged.
        /// </summary>
        void EditStructuredDraft(){NeedBank();CommitPending();if(chosen.SelectedIndex<0)throw new InvalidOperationException("اختر سؤالاً.");int index=chosen.SelectedIndex;var source=bank.Resolve(draft.Questions[index]);using(var editor=new PersonalEditor(PersonalRules.Copy(source,false))){if(editor.ShowDialog(this)!=DialogResult.OK)return;if(editor.Result.Review.unit!=source.Review.unit||editor.Result.Review.dok!=source.Review.dok||editor.Result.Review.lesson!=source.Review.lesson)throw new InvalidOperationException("يحفظ محرر المسودة الصف والوحدة والعمق؛ غيّر التصنيف في بنكك الشخصي ثم أعد الاختيار.");var next=Bank.Create(editor.Result,stimuli);next.AlternativeIds=draft.Questions[index].AlternativeIds==null?null:(string[])draft.Questions[index].AlternativeIds.Clone();next.AlternativePrompts=draft.Questions[index].AlternativePrompts==null?null:(string[])draft.Questions[index].AlternativePrompts.Clone();next.Edited=true;var copy=Store.Clone(draft);copy.Questions[index]=next;bank.ValidateDraft(copy,false);draft=copy;MarkDirty();RefreshChosen();}}
        /// <summary>
        /// Ctrl+S saves and Ctrl+O opens, both through Run. For Alt+digit, masking with 0xFFFF
        /// drops the modifier bits; Alt+D3 gives D3 - D1 = 2, which selects the review tab.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keys){if(keys==(Keys.Control|Keys.S)){Run(Save);return true;}if(keys==(Keys.Control|Keys.O)){Run(Open);return true;}if(keys==(Keys.Alt|Keys.D1)||keys==(Keys.Alt|Keys.D2)||keys==(Keys.Alt|Keys.D3)){tabs.SelectedIndex=((int)keys&0xFFFF)-(int)Keys.D1;return true;}return base.ProcessCmdKey(ref msg,keys);}
        /// <summary>
        /// Changed is the shared handler for plan fields and does nothing while loading.
        /// </summary>
        void MarkDirty(){dirty=true;UiTheme.Status(status,"تغييرات غير محفوظة — Ctrl+S لحفظ المسودة",false,true);}void Changed(object s,EventArgs e){if(!loading)MarkDirty();}
        /// <summary>
        /// Returns true when nothing is unsaved or the user answers Yes to discarding.
        /// </summary>
        bool CanDiscard()=>!dirty||MessageBox.Show(this,"توجد تغييرات في الإعدادات أو المسودة. هل تريد المتابعة دون حفظ؟","معيار",MessageBoxButtons.YesNo,MessageBoxIcon.Question)==DialogResult.Yes;
        void NeedBank(){if(bank==null)throw new InvalidOperationException("اختر الصف أولًا.");}
        /// <summary>
        /// If the user keeps unsaved work, the combo is set back to the loaded grade with loading
        /// set, so the handler does not fire again. Grade 8, for example, goes back to index 1.
        /// </summary>
        void ChangeGrade(){int number=grade.SelectedIndex+7;if(bank!=null&&!CanDiscard()){loading=true;grade.SelectedIndex=bank.Grade-7;loading=false;return;}LoadGrade(number);}
        /// <summary>
        /// Fills the units list from the bank's distinct unit numbers, in ascending order and all
        /// checked. Spinners, blueprint rows and stimuli are reset, and a fresh draft records the
        /// bank revision and an empty-row plan. loading is cleared in finally, so a failing Bank
        /// constructor does not leave handlers muted.
        /// </summary>
        void LoadGrade(int number){loading=true;try{bank=new Bank(Store.Root,number);bank.IncludePersonal();grade.SelectedIndex=number-7;units.Items.Clear();foreach(var g in bank.Items.GroupBy(q=>q.Review.unit).OrderBy(x=>x.Key))units.Items.Add("الوحدة "+g.Key+" — "+g.First().Review.unit_title,true);for(int i=0;i<3;i++)counts[i].Value=0;for(int i=0;i<6;i++)unitCounts[i].Value=0;blueprintGrid.Rows.Clear();stimuli.Clear();draft=new Draft{BankRevision=bank.Revision,Plan=ReadPlan()};search.Clear();depthFilter.SelectedIndex=0;}finally{loading=false;}dirty=false;RefreshChosen();RefreshBank();}
        /// <summary>
        /// Each grid row must parse to a unit, a depth and a count from 1 to 60, with a known kind
        /// text mapped to "essay" or "mcq". One bad row throws for the whole read.
        /// </summary>
        BlueprintRow[] ReadRows(){var list=new List<BlueprintRow>();foreach(DataGridViewRow row in blueprintGrid.Rows){int unit,depth,count;if(!int.TryParse(Convert.ToString(row.Cells[0].Value),out unit)||!int.TryParse(Convert.ToString(row.Cells[2].Value),out depth)||!int.TryParse(Convert.ToString(row.Cells[3].Value),out count)||count<1||count>60)throw new InvalidOperationException("حدد الوحدة والعمق وعدداً صحيحاً بين 1 و60 لكل صف.");string k=Convert.ToString(row.Cells[1].Value);if(k!="مقالي"&&k!="اختيار من متعدد")throw new InvalidOperationException("حدد نوع السؤال لكل صف.");list.Add(new BlueprintRow{Unit=unit,Depth=depth,Count=count,Kind=k=="مقالي"?"essay":"mcq"});}return list.ToArray();}
        /// <summary>
        /// DepthCounts and UnitCounts are sums over the rows. Rows (unit 1, depth 2, count 3) and
        /// (unit 1, depth 3, count 2) give DepthCounts [0,3,2] and UnitCounts [5,0,0,0,0,0].
        /// Semester is 1-based, Kind is always "all", and Math.Max turns a missing selection (-1)
        /// into index 0.
        /// </summary>
        Plan ReadPlan(){NeedBank();var rows=ReadRows();var p=new Plan();p.AllowCompound=allowCompound.Checked;p.Sources=new[]{"official","personal","mixed"}[Math.Max(0,sourceChoice.SelectedIndex)];p.Rows=rows;p.Grade=bank.Grade;p.Units=units.CheckedIndices.Cast<int>().Select(i=>i+1).ToArray();p.DepthCounts=Enumerable.Range(1,3).Select(d=>rows.Where(r=>r.Depth==d).Sum(r=>r.Count)).ToArray();p.UnitCounts=Enumerable.Range(1,6).Select(u=>rows.Where(r=>r.Unit==u).Sum(r=>r.Count)).ToArray();p.School=school.Text;p.Semester=semester.SelectedIndex+1;p.AcademicYear=academicYear.Text.Trim();p.Title=title.Text;p.Kind="all";p.ExamMode=new[]{"general","midterm","final"}[Math.Max(0,examType.SelectedIndex)];p.EndTerm=examType.SelectedIndex==2;return p;}
        /// <summary>
        /// Plans without per-row data are rejected before any control changes. Controls are filled
        /// with loading set so no handler marks the form dirty. Rows come back with availability 0,
        /// and the closing RefreshBank recomputes it through UpdateState.
        /// </summary>
        void ApplyPlan(Plan p){if(p.Rows==null)throw new InvalidOperationException("الإعدادات القديمة لا تحدد النوع والعمق لكل وحدة. افتحها في نسختها السابقة؛ لم يتغير الملف. أنشئ جدولاً جديداً هنا.");loading=true;try{allowCompound.Checked=p.AllowCompound;sourceChoice.SelectedIndex=Array.IndexOf(new[]{"official","personal","mixed"},p.Sources);blueprintGrid.Rows.Clear();foreach(var r in p.Rows)blueprintGrid.Rows.Add(r.Unit,r.Kind=="mcq"?"اختيار من متعدد":"مقالي",r.Depth,r.Count,0);school.Text=p.School;semester.SelectedIndex=p.Semester-1;academicYear.Text=p.AcademicYear;title.Text=p.Title;examType.SelectedIndex=Array.IndexOf(new[]{"general","midterm","final"},p.Mode);kind.SelectedIndex=Array.IndexOf(new[]{"all","mcq","essay"},p.Kind);for(int i=0;i<units.Items.Count;i++)units.SetItemChecked(i,p.Units.Contains(i+1));for(int i=0;i<3;i++)counts[i].Value=p.DepthCounts[i];for(int i=0;i<6;i++)unitCounts[i].Value=p.UnitCounts[i];}finally{loading=false;}RefreshBank();}
        /// <summary>
        /// The grid guard covers events that fire before BuildBank has run. Semester 2, or no
        /// checked unit, leaves an empty grid. The depth filter index equals the depth value, 1 to
        /// 3. Search matches the prompt case-sensitively or the id ignoring case. The stimulus
        /// column shows: required and attached, required but missing and so excluded, or not
        /// required.
        /// </summary>
        void RefreshBank(){if(grid==null)return;grid.Rows.Clear();if(bank==null){UpdateState();return;}var p=ReadPlan();if(p.Semester!=1){UpdateState();return;}if(p.Units.Length==0){UpdateState();return;}foreach(var q in bank.Filter(p,false,stimuli).Where(q=>(depthFilter.SelectedIndex==0||q.Review.dok==depthFilter.SelectedIndex)&&(string.IsNullOrWhiteSpace(search.Text)||q.Review.prompt.Contains(search.Text)||q.Id.IndexOf(search.Text,StringComparison.OrdinalIgnoreCase)>=0))){int i=grid.Rows.Add(q.Review.unit,q.Review.lesson,q.Review.dok,q.Review.type=="mcq"?"اختيار":(q.Review.type=="comparison"?"مقارنة":(q.Review.type=="timeline"?"خط زمني":(q.Review.type=="map"?"خريطة":"مقالي"))),q.Review.requires_source_stimulus?(stimuli.ContainsKey(q.Id)?"مرفق للمراجعة":"مطلوب — مستبعد"):"غير مطلوب",q.Personal?"بنك المعلم":"معتمد",q.Review.prompt);grid.Rows[i].Tag=q;grid.Rows[i].Cells[5].Style.BackColor=q.Personal?UiTheme.Apricot:UiTheme.Pale;}UpdateState();ShowPreview();}
        /// <summary>
        /// The guard covers calls during construction, before the buttons exist. Blueprint row i
        /// gets the availability for p.Rows[i], since ReadRows keeps grid order. Marks are 2 per
        /// multiple-choice and 3 per essay question: 6 and 6 give 12 + 18 = 30. A plan error goes
        /// into the availability label and disables generation.
        /// </summary>
        void UpdateState(){if(generate==null||exportGuide==null)return;var has=bank!=null;generate.Enabled=exportGuide.Enabled=exportStudent.Enabled=has;if(!has){availability.Text="اختر الصف لعرض البنك.";return;}try{var p=ReadPlan();if(p.Semester!=1){generate.Enabled=exportGuide.Enabled=exportStudent.Enabled=false;availability.Text="الفصل الثاني: تصدير قالب فارغ فقط؛ لا يوجد بنك متاح.";return;}if(p.Units.Length==0){availability.Text="اختر وحدة واحدة على الأقل.";return;}var candidates=bank.Filter(p,true,stimuli);for(int i=0;i<p.Rows.Length;i++){blueprintGrid.Rows[i].Cells[4].Value=QuestionSelection.AvailabilityCompact(candidates,p.Rows[i]);blueprintGrid.Rows[i].Cells[4].ToolTipText=QuestionSelection.Availability(candidates,p.Rows[i]);}int mcqRequested=p.Rows.Where(r=>r.Kind=="mcq").Sum(r=>r.Count);int essayRequested=p.Count-mcqRequested;availability.Text="المطلوب: "+p.Count+" سؤالاً = "+mcqRequested+" اختيار + "+essayRequested+" مقالي، مجموع الدرجات "+(2*mcqRequested+3*essayRequested)+"\r\n"+string.Join(" | ",Enumerable.Range(1,3).Select(d=>"عمق " + d + ": " + p.DepthCounts[d-1]))+"\r\nالمهارات الموثقة المتاحة في الوحدات المختارة: "+candidates.Count(q=>Blueprint.Eligible(q)&&AssessmentRules.IsSkill(q));}catch(Exception ex){availability.Text=ex.Message;generate.Enabled=false;}}
        /// <summary>
        /// Returns the Item stored in the selected row's Tag, and throws when nothing is selected.
        /// </summary>
        Item Selected(){NeedBank();if(grid.SelectedRows.Count==0)throw new InvalidOperationException("اختر سؤالًا من البنك.");return (Item)grid.SelectedRows[0].Tag;}
        /// <summary>
        /// The preview guard covers selection events that fire before BuildBank has created the
        /// preview box.
        /// </summary>
        void ShowPreview(){if(preview==null)return;if(grid.SelectedRows.Count==0){preview.Clear();return;}var q=grid.SelectedRows[0].Tag as Item;if(q==null){ return;}
            // Teacher questions get the personal notice on top, and missing page lists show as
            // empty.
            preview.Text=(q.Personal?PersonalRules.Notice+"\r\n":"")+q.Review.prompt+"\r\n\r\nالإجابة: "+q.Raw.Answer+"\r\nالصف "+q.Review.grade+" | الوحدة "+q.Review.unit+" | الدرس "+q.Review.lesson+" | عمق "+q.Review.dok+"\r\nالمصدر: "+q.Review.source_file+" | صفحات PDF "+string.Join("، ",q.Review.source_pdf_pages??new int[0])+"\r\n"+(q.Review.requires_source_stimulus?"محفز مطلوب: "+q.Review.stimulus_delivery_note:"")+"\r\nالنتاج: "+OutcomeAlignment.Display(q)+"\r\nالمعرف: "+q.Id;}
        /// <summary>
        /// Asks before discarding only when the current draft already has questions. The template
        /// path runs only for final mode with 20 questions or midterm mode with 12; other counts
        /// use general generation. A new Guid's hash seeds each run, so repeated generation can
        /// give different drafts.
        /// </summary>
        void Generate(){NeedBank();if(draft!=null&&draft.Questions.Count>0&&!CanDiscard())return;var p=ReadPlan();if((p.Mode=="final"&&p.Count==20)||(p.Mode=="midterm"&&p.Count==12)){if(p.Kind!="all")throw new InvalidOperationException("اختر جميع أنواع الأسئلة للقالب: نصف الأسئلة اختيار والنصف الآخر مقالي.");if(MessageBox.Show(this,(p.Mode=="midterm"?"قالب منتصف الفصل: 6 اختيار و6 مقالية في ثلاث مجموعات، 30 درجة.":"قالب نهاية الفصل: 10 اختيار و10 مقالية تشمل المقارنات والمهارات في خمس مجموعات، 50 درجة.")+" سيحافظ التوليد على أعداد الوحدات والعمق، ويرتب كل مجموعة: اختيار، اختيار، مقالي، مقالي. متابعة؟","ترتيب القالب",MessageBoxButtons.OKCancel)!=DialogResult.OK)return;draft=FinalSelection.Generate(bank,p,Guid.NewGuid().GetHashCode(),stimuli);}else{draft=bank.Generate(p,Guid.NewGuid().GetHashCode(),stimuli,false);}MarkDirty();RefreshChosen();tabs.SelectedIndex=2; status.Text="تم التوليد؛ الأسئلة المركبة: "+draft.Questions.Count(q=>QuestionSelection.Compound(bank.Resolve(q)))+". "+QuestionSelection.FamilyNotice(bank,draft);}
        /// <summary>
        /// The plan is re-read before the mode check, so the exam type currently chosen, not the
        /// saved one, decides; general mode is refused.
        /// </summary>
        void ArrangeFinal(){NeedBank();CommitPending();draft.Plan=ReadPlan();if(draft.Plan.Mode=="general")throw new InvalidOperationException("اختر منتصف الفصل أو نهاية الفصل أولاً.");if(MessageBox.Show(this,"سيعاد ترتيب أسئلة قالب الاختبار المحدد إلى مجموعات: اختياران ثم مقاليان؛ مع الحفاظ على ترتيب كل نوع وعدم حذف أي سؤال. متابعة؟","مراجعة ترتيب القالب",MessageBoxButtons.OKCancel)!=DialogResult.OK)return;FinalTemplate.Arrange(bank,draft);MarkDirty();RefreshChosen();}
        /// <summary>
        /// FinalTemplate.Metadata runs before the save dialog, so if it throws, no file is chosen
        /// or written.
        /// </summary>
        void ExportBlank(){NeedBank();var p=ReadPlan();FinalTemplate.Metadata(p);using(var ask=new SaveFileDialog{Filter="Word|*.docx",FileName="قالب-نهاية-الفصل-فارغ"})if(ask.ShowDialog(this)==DialogResult.OK){FinalTemplate.Blank(p,ask.FileName);status.Text="قالب فارغ فقط؛ لا يتضمن بنك أسئلة للفصل الثاني. راجع الصفحات في Word.";}}
        /// <summary>
        /// Scope note shown in both pickers, naming the plan's source setting.
        /// </summary>
        string PickerScope()=>"مصدر التوزيع: "+sourceChoice.Text+". التصفية تضيق هذا المصدر ولا توسّعه؛ غيّره صراحةً من صفحة التوزيع عند الحاجة.";
        /// <summary>
        /// Both methods work on a copy of the draft that carries the current plan. The picker
        /// callback adds the candidate ids to that working copy and returns an empty string, and
        /// the final Add runs only after the picker returns OK. AddSelected adds the single
        /// selected bank question.
        /// </summary>
        void AddSelected(){CommitPending();var working=ManualSelection.CopyDraft(draft);working.Plan=ReadPlan();draft=ManualSelection.Add(bank,working,new[]{Selected().Id},stimuli);MarkDirty();RefreshChosen();status.Text=ManualSelection.Progress(bank,draft);}        void ChooseAdditions(){NeedBank();CommitPending();var working=ManualSelection.CopyDraft(draft);working.Plan=ReadPlan();using(var picker=new BankPicker(ManualSelection.AddCandidates(bank,working,stimuli),true,null,PickerScope()+"\r\n"+ManualSelection.Progress(bank,working),(ids)=>{ManualSelection.Add(bank,working,ids,stimuli);return "";})){if(picker.ShowDialog(this)!=DialogResult.OK)return;draft=ManualSelection.Add(bank,working,picker.SelectedIds,stimuli);}MarkDirty();RefreshChosen();status.Text=ManualSelection.Progress(bank,draft);}
        /// <summary>
        /// Candidates missing from Remaining, which were already used in this cycle, are passed to
        /// the picker as its third argument. Picking one sets startNew and asks for confirmation. A
        /// question that is edited, pending edit or teacher-written also needs confirmation. The
        /// replacement is built on a copy, and the same list position is reselected.
        /// </summary>
        void ChooseReplacement(){NeedBank();if(chosen.SelectedIndex<0)throw new InvalidOperationException("اختر سؤالاً من المسودة.");int index=chosen.SelectedIndex;var copy=ManualSelection.CopyDraft(draft);copy.Plan=ReadPlan();var alternatives=QuestionAlternatives.Find(bank,copy,index,stimuli);if(alternatives.Candidates.Length==0)throw new InvalidOperationException("لا يوجد بديل متوافق ضمن المصدر والتوزيع والمهارة. لم تتغير كتابتك أو المسودة.");string id;using(var picker=new BankPicker(alternatives.Candidates,false,alternatives.Candidates.Where(q=>!alternatives.Remaining.Any(x=>x.Id==q.Id)).Select(q=>q.Id),PickerScope(),null)){if(picker.ShowDialog(this)!=DialogResult.OK)return;id=picker.SelectedIds[0];}if(id==null)return;bool startNew=!alternatives.Remaining.Any(q=>q.Id==id);if(startNew&&!ConfirmAlternative("استُخدم هذا البديل في الدورة الحالية. هل تريد اختياره مجددًا؟ يبقى سجل البدائل محفوظًا دون بدء دورة جديدة.","إعادة بديل مستخدم"))return;var old=draft.Questions[index];if(editPending||old.Edited||bank.Resolve(old).TeacherAuthored)if(!ConfirmAlternative("استبدال السؤال سيزيل تعديله من هذا الموضع. هل تريد المتابعة؟ اختر لا للاحتفاظ بكتابتك.","استبدال السؤال المعدّل"))return;draft=ManualSelection.Replace(bank,copy,index,id,stimuli,startNew);MarkDirty();RefreshChosen();chosen.SelectedIndex=index;status.Text="تم اختيار البديل مع حفظ سجل الدورة وبيانات المصدر. "+ManualSelection.Progress(bank,draft);}
        /// <summary>
        /// Clears the edit state first so stale editor text cannot be committed into a new draft.
        /// Entries read "n. و&lt;unit&gt; / depth / id". The first entry is selected with
        /// editorLoading set, so LoadEditor is then called directly once.
        /// </summary>
        void RefreshChosen(){editorLoading=true;editPending=false;editIndex=-1;chosen.Items.Clear();if(draft!=null)foreach(var x in draft.Questions){var q=bank.Resolve(x);chosen.Items.Add((chosen.Items.Count+1)+". و"+q.Review.unit+" / عمق "+q.Review.dok+" / "+x.Id);}if(chosen.Items.Count>0)chosen.SelectedIndex=0;else{prompt.Clear();answer.Clear();options.Clear();}editorLoading=false;LoadEditor();if(manualProgress!=null&&draft!=null&&bank!=null&&draft.Plan.Rows!=null)manualProgress.Text=ManualSelection.Progress(bank,draft);}
        /// <summary>
        /// Pending edits for the previous question are committed first. If that throws, the list
        /// goes back to editIndex and the error is rethrown, keeping the user on the rejected text.
        /// The stored 0-based Correct is clamped to the spinner's 1 to 4: 2 shows as 3, and -1 as
        /// 1. Options and the correct spinner are enabled only for multiple-choice questions.
        /// </summary>
        void LoadEditor(){if(draft==null)return;int index=chosen.SelectedIndex;try{CommitPending();}catch{editorLoading=true;chosen.SelectedIndex=editIndex;editorLoading=false;throw;}if(index<0)return;editorLoading=true;try{editIndex=index;var q=draft.Questions[index];prompt.Text=q.Prompt;answer.Text=q.Answer;options.Text=string.Join(Environment.NewLine,q.Options??new string[0]);correct.Value=Math.Max(1,Math.Min(4,q.Correct+1));options.Enabled=correct.Enabled=bank.Resolve(q).Review.type=="mcq";editPending=false;}finally{editorLoading=false;}}
        /// <summary>
        /// The bounds check matters because the draft may have shrunk since editIndex was set.
        /// </summary>
        void CommitPending(){if(editPending&&editIndex>=0&&draft!=null&&editIndex<draft.Questions.Count)CommitAt(editIndex);}
        void CommitEdit(){NeedBank();if(chosen.SelectedIndex<0)throw new InvalidOperationException("اختر سؤالًا في المسودة.");CommitAt(chosen.SelectedIndex);}
        /// <summary>
        /// Multiple-choice options come from the editor lines, and with exactly four options the
        /// answer becomes the chosen option's text: spinner 3 gives Correct 2 and Options[2].
        /// PersonalRules.Edit then produces the stored prompt, answer, options and index, and
        /// Freeze stores a snapshot. The draft is replaced only after the cloned draft validates,
        /// so a rejected edit leaves both draft and editPending as they were.
        /// </summary>
        void CommitAt(int index){var copy=Store.Clone(draft.Questions[index]);copy.Prompt=prompt.Text.Trim();copy.Answer=answer.Text.Trim();if(bank.Resolve(copy).Review.type=="mcq"){copy.Options=options.Text.Replace("\r","").Split('\n');copy.Correct=(int)correct.Value-1;if(copy.Options.Length==4)copy.Answer=copy.Options[copy.Correct];}copy.Edited=true;var edited=PersonalRules.Edit(bank.Resolve(draft.Questions[index]),copy.Prompt,copy.Answer,copy.Options,copy.Correct);copy.Prompt=AssessmentRules.Prompt(edited.Raw);copy.Answer=edited.Raw.Answer;copy.Options=edited.Raw.Options??new string[0];copy.Correct=edited.Raw.Correct;Bank.Freeze(copy,edited);var next=Store.Clone(draft);next.Questions[index]=copy;next.Plan=ReadPlan();bank.ValidateDraft(next,false);draft=next;MarkDirty();editPending=false;status.Text="حفظ تعديل المعلم داخل المسودة فقط؛ لم يتغير البنك أو العمق المدقق.";}
        bool ConfirmAlternative(string text,string title)=>MessageBox.Show(this,text,title,MessageBoxButtons.YesNo,MessageBoxIcon.Question)==DialogResult.Yes;
        /// <summary>
        /// When the unused alternatives are exhausted, the user must agree to start a new cycle.
        /// The failure message includes the direct and compound candidate counts. The replacement
        /// uses a fresh random seed and keeps the list position selected.
        /// </summary>
        void ReplaceSelected(){NeedBank();if(chosen.SelectedIndex<0)throw new InvalidOperationException("اختر سؤالاً من المسودة.");int index=chosen.SelectedIndex;var copy=ManualSelection.CopyDraft(draft);copy.Plan=ReadPlan();var choices=QuestionAlternatives.Find(bank,copy,index,stimuli);if(choices.Candidates.Length==0)throw new InvalidOperationException("لا يوجد بديل متاح بنفس الصف والوحدة والنوع والعمق والدرجات والمصدر المختار مع الحفاظ على المهارة وعدم التكرار. لم تتغير المسودة أو التعديلات المكتوبة. غير مركب: "+choices.DirectCount+"؛ مركب: "+choices.CompoundCount+". يمكنك السماح بالمركب من الإعدادات صراحةً عند الحاجة.");bool startNew=false;if(choices.Exhausted){if(!ConfirmAlternative("استُنفدت البدائل غير المستخدمة لهذا السؤال. هل تريد بدء دورة جديدة؟ ستظل الأسئلة الموجودة في الاختبار مستبعدة.","انتهاء البدائل"))return;startNew=true;}var old=draft.Questions[index];if(editPending||old.Edited||bank.Resolve(old).TeacherAuthored)if(!ConfirmAlternative("لهذا السؤال كتابة أو تعديل من المعلم. استبداله سيزيل هذا التعديل من موضعه في المسودة. هل تريد استبداله؟ اختر «لا» للاحتفاظ بالنص وحفظه أولاً.","تأكيد استبدال السؤال المعدّل"))return;var next=QuestionAlternatives.Replace(bank,copy,index,stimuli,Guid.NewGuid().GetHashCode(),startNew);draft=next;MarkDirty();RefreshChosen();chosen.SelectedIndex=index;status.Text="استُبدل السؤال المحدد فقط؛ بقي الصف والوحدة والنوع والعمق والدرجات، مع احترام المصدر المختار وحفظ بيانات السؤال الجديد. "+QuestionSelection.FamilyNotice(bank,draft);}
        /// <summary>
        /// Removes in place, with no validation, then rebuilds the list and editor.
        /// </summary>
        void RemoveSelected(){if(draft==null||chosen.SelectedIndex<0)return;draft.Questions.RemoveAt(chosen.SelectedIndex);MarkDirty();RefreshChosen();}
        /// <summary>
        /// Commits edits, refreshes the plan and validates before asking for a path. Questions
        /// without a snapshot are frozen from the bank so the file carries their content. dirty is
        /// cleared only when a file is actually written.
        /// </summary>
        void Save(){NeedBank();CommitPending();draft.Plan=ReadPlan();bank.ValidateDraft(draft,false);foreach(var q in draft.Questions)if(q.Snapshot==null)Bank.Freeze(q,bank.Resolve(q));using(var ask=new SaveFileDialog{Filter="مسودة معيار الجديدة|*.elrador9",DefaultExt="elrador9",FileName="مسودة-الصف-"+bank.Grade})if(ask.ShowDialog(this)==DialogResult.OK){Store.Save(ask.FileName,draft);dirty=false;status.Text="حُفظت المسودة مع بيانات المصدر والمحفزات المرفقة.";}}
        /// <summary>
        /// Files over 150,000,000 bytes are refused before any content is read.
        /// </summary>
        void Open(){if(!CanDiscard())return;using(var ask=new OpenFileDialog{Filter="مسودة معيار الجديدة|*.elrador9"})if(ask.ShowDialog(this)==DialogResult.OK){if(new FileInfo(ask.FileName).Length>150000000)throw new InvalidDataException("المسودة كبيرة جدًا.");
            // The file is validated against a fresh bank for its own grade before LoadGrade
            // replaces the current one, so a rejected file leaves the form unchanged. LoadGrade
            // clears stimuli, so they are rebuilt from images stored in the draft's questions. A
            // different bank revision only warns.
            var opened=Store.Read<Draft>(ask.FileName);if(opened.Plan.Rows==null)throw new InvalidOperationException("المسودة من إصدار سابق. افتحها في نسختها السابقة؛ لم يتغير الملف أو محتواه.");var other=new Bank(Store.Root,opened.Plan.Grade);other.ValidateDraft(opened,false);LoadGrade(opened.Plan.Grade);draft=opened;if(draft.BankRevision!=bank.Revision)MessageBox.Show(this,"فتحت لقطات الأسئلة المحفوظة دون تغيير الصف أو الدرجات أو المحتوى. المصدر إصدار سابق؛ احفظ نسخة جديدة للمراجعة.","مسودة محفوظة");foreach(var q in draft.Questions)if(q.StimulusPng!=null)stimuli[q.Id]=q.StimulusPng;ApplyPlan(draft.Plan);RefreshChosen();dirty=false;tabs.SelectedIndex=2;}}
        /// <summary>
        /// The plan is validated before the save dialog opens, so an invalid plan is never written.
        /// </summary>
        void SavePlan(){NeedBank();var p=ReadPlan();bank.ValidatePlan(p,true);using(var ask=new SaveFileDialog{Filter="إعدادات المعلم|*.elrador-plan.json",FileName="إعدادات-الصف-"+p.Grade+".elrador-plan.json"})if(ask.ShowDialog(this)==DialogResult.OK)Store.Save(ask.FileName,p);}
        /// <summary>
        /// The plan is validated against its own grade's bank before the form switches grade. The
        /// loaded plan then becomes the new empty draft's plan without marking it dirty.
        /// </summary>
        void LoadPlan(){if(!CanDiscard())return;using(var ask=new OpenFileDialog{Filter="إعدادات المعلم|*.json"})if(ask.ShowDialog(this)==DialogResult.OK){var p=Store.Read<Plan>(ask.FileName);var other=new Bank(Store.Root,p.Grade);other.ValidatePlan(p,true);LoadGrade(p.Grade);ApplyPlan(p);draft.Plan=p;dirty=false;}}
        /// <summary>
        /// Export validates with the second flag true, which differs from the false used when
        /// saving. Pending edits and the current plan are written into the draft first.
        /// </summary>
        void Export(bool guide){NeedBank();CommitPending();draft.Plan=ReadPlan();bank.ValidateDraft(draft,true);using(var ask=new SaveFileDialog{Filter="Word|*.docx",FileName=(guide?"دليل-الإجابة":"نسخة-الطالب")+"-الصف-"+bank.Grade})if(ask.ShowDialog(this)==DialogResult.OK){GradeExport.Export(bank,draft,ask.FileName,guide);status.Text="تم التصدير. راجع المسودة وتخطيط الصفحات قبل الاستخدام.";}}
        /// <summary>
        /// The image must pass Stimulus.Valid with the question's colour requirement and be
        /// confirmed in the viewer. Only then is it stored for this id and copied to every draft
        /// question with that id.
        /// </summary>
        void Attach(){var q=Selected();using(var ask=new OpenFileDialog{Filter="صورة المحفز|*.png;*.jpg;*.jpeg"})if(ask.ShowDialog(this)==DialogResult.OK){string image=Stimulus.Load(ask.FileName);if(!Stimulus.Valid(image,q.Review.source_stimulus_color_required))throw new InvalidOperationException("الصورة غير صالحة؛ بعض الأسئلة تتطلب محفزًا ملونًا.");if(ShowStimulus(q,image,true)){stimuli[q.Id]=image;foreach(var dq in draft.Questions.Where(x=>x.Id==q.Id))dq.StimulusPng=image;MarkDirty();RefreshBank();}}}
        /// <summary>
        /// ShowStimulus decodes the base64 string, and keeps the stream open while the form shows
        /// because the Image reads from it. Stimulus pages fall back to source pages, then to none.
        /// Only with confirm does a button set OK; PreviewStimulus ignores the result.
        /// </summary>
        void PreviewStimulus(){var q=Selected();if(!stimuli.ContainsKey(q.Id))throw new InvalidOperationException("لا يوجد محفز مرفق لهذا السؤال.");ShowStimulus(q,stimuli[q.Id],false);}        bool ShowStimulus(Item q,string encoded,bool confirm){using(var stream=new MemoryStream(Convert.FromBase64String(encoded)))using(var image=Image.FromStream(stream))using(var form=new Form{Text="محفز السؤال "+q.Id,Width=900,Height=720,StartPosition=FormStartPosition.CenterParent,RightToLeft=RightToLeft.Yes,RightToLeftLayout=true}){var pic=new PictureBox{Dock=DockStyle.Fill,Image=image,SizeMode=PictureBoxSizeMode.Zoom,BackColor=Color.White};form.Controls.Add(pic);form.Controls.Add(new Label{Dock=DockStyle.Top,Height=70,Text=q.Review.prompt+"\r\nالمصدر: "+q.Review.source_file+" — الصفحات "+string.Join("، ",q.Review.stimulus_pdf_pages??q.Review.source_pdf_pages??new int[0]),Font=Font});if(confirm){var b=Btn("أؤكد أن الصورة تعرض المحفز المطلوب بوضوح",()=>{form.DialogResult=DialogResult.OK;});b.Dock=DockStyle.Bottom;form.Controls.Add(b);}return form.ShowDialog(this)==DialogResult.OK;}}
    }
}
