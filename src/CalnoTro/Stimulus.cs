/*
 * Loads and checks question stimulus images and writes exam drafts as Word packages built by hand
 * from Open XML parts. Stimulus.Load reads an image within byte and pixel limits and returns it
 * re-encoded as base64 PNG. Valid re-checks such a string and can also demand visible colour.
 * GradeExport.Export validates a draft and sends midterm drafts and end-term student copies to
 * other templates. Otherwise it writes content types, relationships, body, styles and header into
 * a zip at a temporary path, embedding each question's stimulus PNG, and then moves that zip over
 * the target. Evaluation supplies a UTC cutoff check and the choice of header wording.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;

namespace CalnoTro
{
    public static class Stimulus
    {
        /// <summary>
        /// Every stored stimulus comes out as PNG, whatever format was read. The pixel limit admits
        /// a 4000×3000 image (exactly 12,000,000 pixels) and rejects one of 4001×3000.
        /// </summary>
        public static string Load(string path)
        {
            var data = SafeDocuments.Bytes(path, 10_000_000);
            // The length is checked again here, whatever SafeDocuments.Bytes returned for the same
            // limit.
            if (data.Length > 10_000_000) throw new InvalidDataException("الصورة أكبر من 10 ميغابايت.");
            using (var raw = new MemoryStream(data))
            using (var image = Image.FromStream(raw))
            {
                // The product is taken in long so two large int dimensions cannot overflow before
                // the comparison.
                if ((long)image.Width * image.Height > 12_000_000) throw new InvalidDataException("أبعاد الصورة كبيرة جدًا.");
                using (var png = new MemoryStream())
                {
                    image.Save(png, ImageFormat.Png);
                    // A PNG re-encoding can be larger than the source, so it gets its own cap.
                    // 16,000,000 bytes becomes 21,333,336 base64 characters, which is under the
                    // 22,000,000-character limit that Valid applies.
                    if (png.Length > 16_000_000) throw new InvalidDataException("الصورة كبيرة جدًا.");
                    return Convert.ToBase64String(png.ToArray());
                }
            }
        }
        /// <summary>
        /// Returns false for null, empty or overlong input, and for images under 40 px on either
        /// side or over 12 million pixels. Any exception from base64 or image decoding also becomes
        /// false. With colorRequired set, it samples a grid of roughly 150 by 150 points and
        /// succeeds at the first coloured pixel.
        /// </summary>
        public static bool Valid(string encoded, bool colorRequired)
        {
            try
            {
                if (string.IsNullOrEmpty(encoded) || encoded.Length > 22_000_000) return false;
                using (var raw = new MemoryStream(Convert.FromBase64String(encoded)))
                using (var image = new Bitmap(raw))
                {
                    if (image.Width < 40 || image.Height < 40 || (long)image.Width * image.Height > 12_000_000) return false;
                    if (!colorRequired) return true;
                    // The step is a dimension divided by 150, but at least 1. A 3000-pixel-tall
                    // image is therefore sampled every 20 rows, and an image under 150 pixels tall
                    // is scanned row by row.
                    for (int y = 0; y < image.Height; y += Math.Max(1, image.Height / 150))
                        for (int x = 0; x < image.Width; x += Math.Max(1, image.Width / 150))
                        {
                            var p = image.GetPixel(x, y);
                            // Grey pixels have nearly equal channels. (120,118,130) has a spread
                            // of 12 and does not count, while (200,100,90) has a spread of 110 and
                            // counts as colour.
                            if (Math.Max(p.R, Math.Max(p.G, p.B)) - Math.Min(p.R, Math.Min(p.G, p.B)) > 15) return true;
                        }
                    // No sampled pixel passed the spread test, so the image counts as greyscale.
                    return false;
                }
            }
            catch { return false; }
        }
    }
    public static class Evaluation
    {
        /// <summary>
        /// UTC cutoff that Require compares against the current UTC time.
        /// </summary>
        public static readonly DateTime Ends = new DateTime(2026, 11, 1, 0, 0, 0, DateTimeKind.Utc);
        /// <summary>
        /// Fixed at false, so Notice and the export header always take their non-demo wording.
        /// </summary>
        public static bool IsDemo { get { return false; } }
        /// <summary>
        /// Throws once the current UTC time is at or after Ends; before that it does nothing.
        /// </summary>
        public static void Require()
        {
            if (DateTime.UtcNow >= Ends)
                throw new InvalidOperationException("انتهت فترة النسخة التجريبية. تظل مسوداتك متاحة للحفظ والتصدير.");
        }
        public static string Notice { get { return IsDemo
            ? "نسخة اختبار للمراجعة فقط حتى 1 نوفمبر 2026 — ليست إصدارًا مرخصًا للإنتاج"
            : "معيار 0.15.2 — يتطلب التوليد ترخيصًا صالحًا"; } }
    }
    public static class GradeExport
    {
        /// <summary>
        /// Element and attribute names are built by adding a local name to these namespaces, for
        /// example W+"p".
        /// </summary>
        static XNamespace W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main", R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships", REL = "http://schemas.openxmlformats.org/package/2006/relationships", CT = "http://schemas.openxmlformats.org/package/2006/content-types";
        static XNamespace WP = "http://schemas.openxmlformats.org/drawingml/2006/wordprocessingDrawing", A = "http://schemas.openxmlformats.org/drawingml/2006/main", PIC = "http://schemas.openxmlformats.org/drawingml/2006/picture";
        /// <summary>
        /// Builds the common property element whose single w:val attribute carries the setting.
        /// </summary>
        static XElement V(string name, string value) { return new XElement(W+name,new XAttribute(W+"val",value)); }
        /// <summary>
        /// Removes characters that XML 1.0 does not allow, so saving the document does not fail on
        /// them. Null becomes an empty string.
        /// </summary>
        static string Clean(string s) { return new string(((s??"").Where(System.Xml.XmlConvert.IsXmlChar)).ToArray()); }
        /// <summary>
        /// Builds one right-aligned, right-to-left paragraph with a single Arial run. Size is in
        /// half-points, so the default 26 gives 13 pt. keep adds keepNext so the paragraph stays on
        /// the same page as the next one. The null children produced by false flags are skipped by
        /// XElement.
        /// </summary>
        internal static XElement P(string text,bool bold=false,bool keep=false,int size=26)
        { return new XElement(W+"p",new XElement(W+"pPr",new XElement(W+"bidi"),V("jc","right"),keep?new XElement(W+"keepNext"):null,new XElement(W+"spacing",new XAttribute(W+"after","120"),new XAttribute(W+"line","300"),new XAttribute(W+"lineRule","auto"))),new XElement(W+"r",new XElement(W+"rPr",new XElement(W+"rFonts",new XAttribute(W+"ascii","Arial"),new XAttribute(W+"hAnsi","Arial"),new XAttribute(W+"cs","Arial")),V("sz",size.ToString()),V("szCs",size.ToString()),V("color","000000"),new XElement(W+"rtl"),bold?new XElement(W+"b"):null,bold?new XElement(W+"bCs"):null),new XElement(W+"t",new XAttribute(XNamespace.Xml+"space","preserve"),Clean(text))));
        }
        /// <summary>
        /// A w:t cannot hold line breaks, so the text is split after carriage returns are removed,
        /// giving one paragraph per line. Null or empty text yields one empty paragraph.
        /// </summary>
        static void Text(XElement body,string text,bool bold=false)
        { foreach(string line in (text??"").Replace("\r","").Split('\n')) body.Add(P(line,bold)); }
        /// <summary>
        /// Builds a bordered three-column table: a header row naming the two compared items, then
        /// one row for each of ComparisonPoints. Each row holds its label and either the two
        /// answers or dotted blanks. The columns 2400+3200+3200 add up to the 8800-twip table
        /// width. ComparisonNames needs two entries, and the label and answer arrays need at least
        /// ComparisonPoints entries each.
        /// </summary>
        internal static XElement Comparison(Item item,bool answer)
        {
            var q=item.Raw;
            var table=new XElement(W+"tbl",new XElement(W+"tblPr",new XElement(W+"bidiVisual"),new XElement(W+"tblW",new XAttribute(W+"w","8800"),new XAttribute(W+"type","dxa")),new XElement(W+"tblBorders",new[]{"top","left","bottom","right","insideH","insideV"}.Select(n=>new XElement(W+n,new XAttribute(W+"val","single"),new XAttribute(W+"sz","6"),new XAttribute(W+"color","D9D9D9"))))));
            table.Add(new XElement(W+"tblGrid",new[]{2400,3200,3200}.Select(width=>new XElement(W+"gridCol",new XAttribute(W+"w",width)))));
            // cantSplit keeps each row on a single page, and tblHeader repeats the header row on
            // every page. Cell widths repeat the grid: 2400 for the first column and 3200 for the
            // others.
            Action<string[],bool> row=(values,header)=>table.Add(new XElement(W+"tr",new XElement(W+"trPr",new XElement(W+"cantSplit"),header?new XElement(W+"tblHeader"):null),values.Select((s,i)=>new XElement(W+"tc",new XElement(W+"tcPr",new XElement(W+"tcW",new XAttribute(W+"w",i==0?2400:3200),new XAttribute(W+"type","dxa")),V("vAlign","center"),header?new XElement(W+"shd",new XAttribute(W+"fill","EAEAEA")):null,new XElement(W+"tcMar",new[]{"top","bottom","left","right"}.Select(n=>new XElement(W+n,new XAttribute(W+"w","100"),new XAttribute(W+"type","dxa"))))),P(s,header,size:24)))));
            row(new[]{"وجه المقارنة",q.ComparisonNames[0],q.ComparisonNames[1]},true);
            for(int i=0;i<q.ComparisonPoints;i++) row(new[]{q.ComparisonLabels[i],answer?q.ComparisonAnswers[i][0]:"........................",answer?q.ComparisonAnswers[i][1]:"........................"},false);
            return table;
        }
        /// <summary>
        /// Scales the image to fit a 5,300,000 by 5,200,000 EMU box while keeping its aspect ratio,
        /// and small images are enlarged as well. For 800×600, scale = min(6625, 8666.7) = 6625,
        /// which gives cx 5,300,000 and cy 3,975,000. index becomes the drawing ids, and rid links
        /// the picture to its media relationship.
        /// </summary>
        internal static XElement ImageParagraph(string rid,int index,byte[] png)
        { long cx,cy; using(var ms=new MemoryStream(png))using(var img=Image.FromStream(ms)){double scale=Math.Min(5_300_000.0/img.Width,5_200_000.0/img.Height);cx=(long)(img.Width*scale);cy=(long)(img.Height*scale);}
          return new XElement(W+"p",new XElement(W+"pPr",V("jc","center")),new XElement(W+"r",new XElement(W+"drawing",new XElement(WP+"inline",new XElement(WP+"extent",new XAttribute("cx",cx),new XAttribute("cy",cy)),new XElement(WP+"docPr",new XAttribute("id",index),new XAttribute("name","Question stimulus "+index),new XAttribute("descr","المحفز المرفق للسؤال "+index)),new XElement(A+"graphic",new XElement(A+"graphicData",new XAttribute("uri",PIC.NamespaceName),new XElement(PIC+"pic",new XElement(PIC+"nvPicPr",new XElement(PIC+"cNvPr",new XAttribute("id",index),new XAttribute("name","stimulus.png")),new XElement(PIC+"cNvPicPr")),new XElement(PIC+"blipFill",new XElement(A+"blip",new XAttribute(R+"embed",rid)),new XElement(A+"stretch",new XElement(A+"fillRect"))),new XElement(PIC+"spPr",new XElement(A+"xfrm",new XElement(A+"off",new XAttribute("x",0),new XAttribute("y",0)),new XElement(A+"ext",new XAttribute("cx",cx),new XAttribute("cy",cy))),new XElement(A+"prstGeom",new XAttribute("prst","rect"),new XElement(A+"avLst"))))))))));
        }
        /// <summary>
        /// Each entry stream is disposed before the next entry is created, as a ZipArchive in
        /// Create mode requires.
        /// </summary>
        static void Xml(ZipArchive z,string name,XElement root)
        { using(var s=z.CreateEntry(name).Open())new XDocument(new XDeclaration("1.0","UTF-8","yes"),root).Save(s); }
        public static void Export(Bank bank,Draft draft,string path,bool answers)
        {
            // Validation runs before any branch is chosen or any file is written.
            bank.ValidateDraft(draft,true);
            // Midterm drafts go to MidtermTemplate whatever answers is. End-term student copies go
            // to FinalTemplate, and all remaining cases are built below.
            if(draft.Plan.Mode=="midterm")
            { MidtermTemplate.Export(bank,draft,path,answers); return; }
            if(draft.Plan.EndTerm&&!answers)
            { FinalTemplate.Export(bank,draft,path); return; }
            // The package is built at a unique sibling path so a failure leaves no partial file at
            // path. The finally block deletes the temporary file if it is still there.
            string temp=path+"."+Guid.NewGuid().ToString("N")+".tmp";
            try{
            using(var z=ZipFile.Open(temp,ZipArchiveMode.Create))
            {
                // The png default covers every stimulus media entry added inside the question
                // loop.
                var ct=new XElement(CT+"Types",new XElement(CT+"Default",new XAttribute("Extension","rels"),new XAttribute("ContentType","application/vnd.openxmlformats-package.relationships+xml")),new XElement(CT+"Default",new XAttribute("Extension","xml"),new XAttribute("ContentType","application/xml")),new XElement(CT+"Default",new XAttribute("Extension","png"),new XAttribute("ContentType","image/png")));
                foreach(var part in new[]{"document","styles","header1"}) ct.Add(new XElement(CT+"Override",new XAttribute("PartName","/word/"+part+".xml"),new XAttribute("ContentType",part=="document"?"application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml":part=="styles"?"application/vnd.openxmlformats-officedocument.wordprocessingml.styles+xml":"application/vnd.openxmlformats-officedocument.wordprocessingml.header+xml")));
                Xml(z,"[Content_Types].xml",ct);
                Xml(z,"_rels/.rels",new XElement(REL+"Relationships",new XElement(REL+"Relationship",new XAttribute("Id","rId1"),new XAttribute("Type",R.NamespaceName+"/officeDocument"),new XAttribute("Target","word/document.xml"))));
                // Image relationships are appended to docRels as questions are written, and the
                // relationships part is saved only after the loop.
                var docRels=new XElement(REL+"Relationships",new XElement(REL+"Relationship",new XAttribute("Id","styles"),new XAttribute("Type",R.NamespaceName+"/styles"),new XAttribute("Target","styles.xml")),new XElement(REL+"Relationship",new XAttribute("Id","header"),new XAttribute("Type",R.NamespaceName+"/header"),new XAttribute("Target","header1.xml")));
                var body=new XElement(W+"body");
                // pStyle is inserted as the first child of pPr, which is where the schema requires
                // it.
                var title=P(draft.Plan.Title+(answers?" دليل الإجابة":" نسخة الطالب"),true,true,34);title.Element(W+"pPr").AddFirst(V("pStyle","Title"));body.Add(title);
                body.Add(P(draft.Plan.School,size:26),P("الصف "+draft.Plan.Grade+" | الفصل الأول | الوحدات "+string.Join("، ",draft.Plan.Units.OrderBy(x=>x)),size:26),P("مسودة من إعداد المعلم — ليست نموذج نهاية فصل معتمدًا",size:22));
                if(!answers) body.Add(P("اسم الطالب ................................    الشعبة ................",size:26));
                for(int i=0;i<draft.Questions.Count;i++)
                {
                    var d=draft.Questions[i]; var item=bank.Resolve(d); var q=item.Review;
                    body.Add(P("السؤال "+(i+1)+"  "+(answers?SharedExport.GuidePrompt(item,d):SharedExport.StudentPrompt(item,d)),true,true));
                    // Student copies give every question except multiple choice a mark box.
                    if(!answers&&q.type!="mcq") body.Add(SharedExport.MarkBox());
                    if(d.StimulusPng!=null)
                    {
                        byte[] png=Convert.FromBase64String(d.StimulusPng);
                        // Names come from the 1-based question number, so question 3 uses image3
                        // and word/media/stimulus3.png. The target path is relative to the word
                        // folder.
                        string rid="image"+(i+1), part="media/stimulus"+(i+1)+".png";
                        using(var s=z.CreateEntry("word/"+part).Open()) s.Write(png,0,png.Length);
                        docRels.Add(new XElement(REL+"Relationship",new XAttribute("Id",rid),new XAttribute("Type",R.NamespaceName+"/image"),new XAttribute("Target",part)));
                        body.Add(ImageParagraph(rid,i+1,png));
                    }
                    // Multiple-choice questions print four options, labelled by indexing a
                    // four-character string. Otherwise, a comparison table is used when the
                    // question is not an edit without Assessment, is not an ordinary essay and has
                    // comparison points. Student copies then try a timeline, and finally fall back
                    // to three dotted answer lines.
                    if(q.type=="mcq") for(int j=0;j<4;j++) body.Add(P("\u0623\u0628\u062c\u062f"[j]+") "+d.Options[j]));
                    else if(!(d.Edited&&item.Raw.Assessment==null)&&!item.OrdinaryEssay&&item.Raw.ComparisonPoints>0) body.Add(SharedExport.ComparisonBlocks(item,answers));
                    else if(!answers&&!(d.Edited&&item.Raw.Assessment==null)&&!item.OrdinaryEssay&&(q.type=="timeline"||item.Raw.Skill=="timeline")&&item.Raw.TimelineDates!=null&&item.Raw.TimelineDates.Length>0)
                    {
                        // The timeline is printed only when TimelineDates has at least one entry.
                        body.Add(P("أكمل الأحداث المقابلة للأزمنة المعطاة:",false,true));
                        body.Add(SharedExport.Timeline(item));
                    }
                    else if(!answers) body.Add(P("................................................................................................"),P("................................................................................................"),P("................................................................................................"));
                    if(answers)
                    {
                        // d.Correct indexes the same four-character label string that the options
                        // use. Where Assessment is present, its rules produce the guide text in
                        // place of the stored answer.
                        Text(body,"الإجابة: "+(q.type=="mcq"?"\u0623\u0628\u062c\u062f"[d.Correct]+" — ":"")+(item.Raw.Assessment!=null?AssessmentRules.Guide(item.Raw):d.Answer));
                        body.Add(P("الصف "+q.grade+" | الوحدة "+q.unit+" | الدرس "+q.lesson+" | العمق "+q.dok,size:20));
                        if(item.TeacherAuthored&&!string.IsNullOrEmpty(item.OriginalSource)) Text(body,"مرجع السؤال قبل تعديل المعلم: "+item.OriginalSource);
                        // A draft saved under a different bank revision gets a note that it no
                        // longer matches the current bank. Missing page arrays print as empty
                        // lists.
                        Text(body,"المصدر: "+(item.TeacherAuthored?PersonalRules.Notice:q.source_file)+(draft.BankRevision!=bank.Revision?" — لقطة محفوظة من إصدار سابق؛ لم تعد مطابقتها بالبنك الحالي":"")+" | صفحات PDF: "+string.Join("، ",q.source_pdf_pages??new int[0])+" | الصفحات المطبوعة: "+string.Join("، ",q.source_printed_pages??new int[0]));
                        body.Add(P("النتاج: "+SharedExport.Outcome(item,d),size:20));
                        if(d.Edited) body.Add(P("نص عدّله المعلم؛ بيانات المصدر تشير إلى السؤال الأصلي.",size:20));
                    }
                }
                // sectPr must be the last child of body. The page is A4 at 11906×16838 twips, with
                // 1134-twip (2 cm) top and bottom margins and 1440-twip (one inch) side margins.
                // The header reference id matches the "header" relationship in docRels.
                body.Add(new XElement(W+"sectPr",new XElement(W+"headerReference",new XAttribute(W+"type","default"),new XAttribute(R+"id","header")),new XElement(W+"pgSz",new XAttribute(W+"w","11906"),new XAttribute(W+"h","16838")),new XElement(W+"pgMar",new XAttribute(W+"top","1134"),new XAttribute(W+"bottom","1134"),new XAttribute(W+"left","1440"),new XAttribute(W+"right","1440"),new XAttribute(W+"header","400"),new XAttribute(W+"footer","400"))));
                Xml(z,"word/document.xml",new XElement(W+"document",new XAttribute(XNamespace.Xmlns+"w",W),new XAttribute(XNamespace.Xmlns+"r",R),body));Xml(z,"word/_rels/document.xml.rels",docRels);
                Xml(z,"word/styles.xml",new XElement(W+"styles",new XElement(W+"style",new XAttribute(W+"type","paragraph"),new XAttribute(W+"styleId","Title"),V("name","Title"),new XElement(W+"rPr",V("color","000000"),new XElement(W+"b")))));
                // The header text depends on IsDemo, which is currently false.
                Xml(z,"word/header1.xml",new XElement(W+"hdr",P(Evaluation.IsDemo?"نسخة تجريبية للمراجعة فقط — معيار 0.15.2":"معيار 0.15.2 — مسودة إعداد المعلم",size:18)));
            }
            // File.Replace is used when the target exists and a move otherwise. Either way the
            // temporary file is consumed, so the finally block has nothing left to delete.
            if(File.Exists(path))File.Replace(temp,path,null);else File.Move(temp,path);
            }finally{if(File.Exists(temp))File.Delete(temp);}
        }
    }
}
