/*
 * Builds WordprocessingML and VML elements for question layouts, all right-to-left and measured in
 * dxa. P makes the basic centred paragraph, which the comparison table, the timeline label tables
 * and the teacher notes reuse. Comparison reshapes a template table read from a data file, and
 * Timeline yields label tables around an arrow drawing. RemoveAnswerLines removes dotted answer
 * lines from an existing document body.
 */
using System;
using System.Linq;
using System.Xml.Linq;

public static class QuestionLayouts{
 static XNamespace W="http://schemas.openxmlformats.org/wordprocessingml/2006/main";
 static XNamespace V="urn:schemas-microsoft-com:vml";
 /// <summary>
 /// Shorthand for an element whose only content is a w:val attribute.
 /// </summary>
 static XElement A(string n,string v){return new XElement(W+n,new XAttribute(W+"val",v));}
 /// <summary>
 /// Sizes are half-points, as w:sz requires, so 26 gives 13pt text. Bidi and rtl make the paragraph
 /// and run right-to-left.
 /// </summary>
 public static XElement P(string text,int size){return new XElement(W+"p",
  new XElement(W+"pPr",new XElement(W+"bidi"),A("jc","center"),new XElement(W+"spacing",new XAttribute(W+"before","0"),new XAttribute(W+"after","0"))),
  new XElement(W+"r",new XElement(W+"rPr",new XElement(W+"rFonts",new XAttribute(W+"ascii","Arial"),new XAttribute(W+"hAnsi","Arial"),new XAttribute(W+"cs","Arial")),A("sz",size.ToString()),A("szCs",size.ToString()),new XElement(W+"rtl")),new XElement(W+"t",text)));}

 public static XElement Comparison(Question q,bool guide){
  var t=XElement.Load(Store.DefaultData("comparison-reference.xml"));
  var rows=t.Elements(W+"tr").ToArray();var header=new XElement(rows[0]);var template=new XElement(rows[1]);
  t.Elements(W+"tr").Remove();
  // In dxa, 8400 is 420pt. The guide version is the narrower 3200.
  int width=guide?3200:8400;var pr=t.Element(W+"tblPr");
  pr.Elements(W+"tblpPr").Remove();pr.Elements(W+"tblBorders").Remove();pr.Elements(W+"tblLayout").Remove();
  pr.Add(new XElement(W+"tblLayout",new XAttribute(W+"type","fixed")),new XElement(W+"tblBorders",
   new[]{"top","left","bottom","right","insideH","insideV"}.Select(n=>new XElement(W+n,new XAttribute(W+"val","single"),new XAttribute(W+"sz","4"),new XAttribute(W+"color","000000")))));
  pr.Element(W+"tblW").SetAttributeValue(W+"w",width);pr.Element(W+"tblW").SetAttributeValue(W+"type","dxa");
  if(pr.Element(W+"bidiVisual")==null)pr.AddFirst(new XElement(W+"bidiVisual"));
  // The columns take 28/36/36 percent of the width. At 8400 that is 2352+3024+3024=8400, and at
  // 3200 it is 896+1152+1152=3200.
  var gridOld=t.Element(W+"tblGrid");if(gridOld!=null)gridOld.Remove();t.Add(new XElement(W+"tblGrid",new[]{width*28/100,width*36/100,width*36/100}.Select(n=>new XElement(W+"gridCol",new XAttribute(W+"w",n)))));
  Action<XElement,string[],bool> fill=(row,texts,isHeader)=>{
   var trPr=row.Element(W+"trPr");if(trPr==null){trPr=new XElement(W+"trPr");row.AddFirst(trPr);}
   trPr.Elements(W+"trHeight").Remove();
   trPr.Add(new XElement(W+"cantSplit"));
   // Only student rows get a minimum height, taller for a single point (700) than for several
   // (580). This leaves room for handwriting.
   if(!isHeader&&!guide)trPr.Add(new XElement(W+"trHeight",new XAttribute(W+"val",q.ComparisonPoints==1?700:580),new XAttribute(W+"hRule","atLeast")));
   var cells=row.Elements(W+"tc").ToArray();
   for(int i=0;i<3;i++){var tcPr=cells[i].Element(W+"tcPr");
    cells[i].Elements().Where(e=>e.Name!=W+"tcPr").Remove();
    var widthCell=tcPr.Element(W+"tcW");if(widthCell==null){widthCell=new XElement(W+"tcW");tcPr.Add(widthCell);}
    widthCell.SetAttributeValue(W+"type","dxa");widthCell.SetAttributeValue(W+"w",i==0?width*28/100:width*36/100);
    // The header row and the label column are bolded on the run's only rPr.
    XElement p=P(texts[i],guide?18:26);if(isHeader||i==0)p.Descendants(W+"rPr").First().Add(new XElement(W+"b"),new XElement(W+"bCs"));
    cells[i].Add(p);}};
  fill(header,new[]{"وجه المقارنة",q.ComparisonNames[0],q.ComparisonNames[1]},true);t.Add(header);
  // ComparisonLabels and ComparisonAnswers need at least ComparisonPoints entries. Student rows
  // show dotted blanks in place of answers.
  for(int i=0;i<q.ComparisonPoints;i++){var r=new XElement(template);fill(r,new[]{q.ComparisonLabels[i],guide?q.ComparisonAnswers[i][0]:"........................",guide?q.ComparisonAnswers[i][1]:"........................"},false);t.Add(r);}
  return t;
 }

 /// <summary>
 /// Builds a borderless single-row table of equal 2800-dxa columns, one cell per label. The grid
 /// always has three columns, so three labels are expected.
 /// </summary>
 static XElement LabelTable(string[] labels){int width=8400;return new XElement(W+"tbl",
  new XElement(W+"tblPr",new XElement(W+"bidiVisual"),new XElement(W+"tblW",new XAttribute(W+"w",width),new XAttribute(W+"type","dxa")),
   new XElement(W+"tblBorders",new[]{"top","left","bottom","right","insideH","insideV"}.Select(n=>A(n,"nil")))),
  new XElement(W+"tblGrid",Enumerable.Range(0,3).Select(i=>new XElement(W+"gridCol",new XAttribute(W+"w",width/3)))),
  new XElement(W+"tr",new XElement(W+"trPr",new XElement(W+"cantSplit")),labels.Select(s=>new XElement(W+"tc",new XElement(W+"tcPr",
   new XElement(W+"tcW",new XAttribute(W+"w",width/3),new XAttribute(W+"type","dxa"))),P(s,24)))));}

 /// <summary>
 /// Yields, in order, the blank label table, the arrow drawing and the date table.
 /// TeacherCopy.Response relies on the first item being the label table.
 /// </summary>
 public static System.Collections.Generic.IEnumerable<XElement> Timeline(Question q){
  // The fallback dates apply when none are set; any dates given need at least three entries.
  string[] dates=q.TimelineDates??new[]{"3200 ق.م","2800 ق.م","1570 ق.م"};
  XElement labels=LabelTable(new[]{"①  ......................","②  ......................","③  ......................"});
  // keepNext keeps the labels on the same page as the drawing below them.
  foreach(var pPr in labels.Descendants(W+"pPr"))pPr.AddFirst(new XElement(W+"keepNext"));
  yield return labels;
  // A coordsize of 8400x600 over 420pt x 30pt gives 20 units per point, which matches the table's
  // dxa widths.
  var g=new XElement(V+"group",new XAttribute("style","width:420pt;height:30pt"),new XAttribute("coordsize","8400,600"));
  // The arrowhead sits at the to end (x=100), on the left. Under bidiVisual the first cell, the
  // oldest date, is on the right, so the arrow points toward the newest date.
  g.Add(new XElement(V+"line",new XAttribute("from","8250,280"),new XAttribute("to","100,280"),new XAttribute("strokecolor","black"),new XAttribute("strokeweight","3pt"),new XElement(V+"stroke",new XAttribute("endarrow","block"),new XAttribute("endarrowlength","medium"),new XAttribute("endarrowwidth","medium"))));
  // The ticks at 1400, 4200 and 7000 are the centres of the three 2800-wide label columns.
  foreach(int x in new[]{1400,4200,7000})g.Add(new XElement(V+"line",new XAttribute("from",x+",40"),new XAttribute("to",x+",540"),new XAttribute("strokecolor","black"),new XAttribute("strokeweight","3pt")));
  yield return new XElement(W+"p",new XElement(W+"pPr",A("jc","center"),new XElement(W+"keepNext"),new XElement(W+"spacing",new XAttribute(W+"before",0),new XAttribute(W+"after",0))),new XElement(W+"r",new XElement(W+"pict",g)));
  yield return LabelTable(new[]{dates[0]+" — الأقدم",dates[1],dates[2]+" — الأحدث"});
 }

 // Removes up to four dotted answer lines below a question's content. The caller
 // must supply the paragraph after which the first line starts.
 public static void RemoveAnswerLines(XElement marker){
  // The walk stops at the first non-paragraph sibling, after 24 paragraphs or after four removals.
  int removed=0;var scanned=0;var node=marker.ElementsAfterSelf().FirstOrDefault();
  while(node!=null&&node.Name==W+"p"&&removed<4&&scanned++<24){
   // The next sibling is taken before any removal, so the walk can still continue from the removed
   // node's position.
   var next=node.ElementsAfterSelf().FirstOrDefault();var text=string.Concat(node.Descendants(W+"t").Select(x=>x.Value));
   // The walk stops at drawings, pictures, breaks, {{ placeholders, or text containing anything
   // outside dots, whitespace, ellipsis, tatweel, the three letters and hyphens.
   if(node.Descendants(W+"drawing").Any()||node.Descendants(W+"pict").Any()||node.Descendants(W+"br").Any()||text.Contains("{{")||(!String.IsNullOrWhiteSpace(text)&&!System.Text.RegularExpressions.Regex.IsMatch(text,"^[.\\s…ـأبج\\-]+$")))break;
   // Only paragraphs with more than 10 ASCII dots are removed. Blank or short-dotted paragraphs
   // are passed over but kept, and ellipsis characters do not count.
   if(text.Count(c=>c=='.')>10){node.Remove();removed++;}
   node=next;
  }
 }
}
