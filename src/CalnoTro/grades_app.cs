/*
 * Defines the data shapes for question banks, catalog entries, exam plans and drafts, plus two
 * helpers used around them. SafeDocuments reads files and streams into memory under fixed size
 * caps and parses XML with DTDs refused and nesting bounded. It also checks a Word package (a zip)
 * part by part before its bytes are handed back as a template. StableJson serializes values after
 * rewriting them into key-sorted dictionaries and lists, so equal content yields the same text.
 * Validation throws InvalidDataException with an Arabic message on the first rule broken, and
 * nothing here catches it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Windows.Forms;
using System.Web.Script.Serialization;
namespace CalnoTro {
public class CatalogEntry { public string semantic_path; public string semantic_sha256; public string outcome_path; public string outcome_sha256; public string outcome_catalog_path; public string outcome_catalog_sha256; public int grade, count; public string bank_path, bank_sha256, normalized_path, normalized_sha256, source_book_sha256; public string[] ordinary_essay_ids; }
public class ReviewBank { public string schema; public int grade, semester; public List<ReviewQuestion> questions; }
public class ReviewQuestion { public string id,unit_title,lesson_title,topic,type,prompt,correct_answer,structured_answer,dok_rationale,scoring_notes,review_status,confidence,concept_id,source_file,evidence_short,stimulus_delivery_note,additional_review_context,version_group; public int grade,semester,unit,lesson,dok,comparison_points; public string[] comparison_names,comparison_labels,timeline_dates; public string[][] comparison_answers; public int? correct_option_index; public string[] options,answer_points,review_flags; public int[] source_printed_pages, source_pdf_pages, stimulus_pdf_pages,stimulus_printed_pages; public bool requires_source_stimulus,source_stimulus_color_required; public Assessment assessment; }
/// <summary>
/// Id reads straight through Review, so an Item whose Review is null throws NullReferenceException
/// when Id is read.
/// </summary>
public class Item { public string Id{get{return Review.id;}} public bool Personal,TeacherAuthored,HistoricalSnapshot; public string OriginalSource,OriginalId,EmbeddedMap,EmbeddedMapHash; public OutcomeLink OutcomeLink; public OutcomeSource OutcomeSource; public ReviewQuestion Review; public Question Raw; public string BookHash; public bool OrdinaryEssay; }
/// <summary>
/// Mode prefers ExamMode when set; otherwise EndTerm picks "final" and false picks "general". Count
/// is the sum of the three depth buckets, for example {4,3,1} gives 8, and a null DepthCounts gives
/// 0.
/// </summary>
public class Plan { public string Format="elrador-plan-v1",Sources="official",School="",Title="مسودة اختبار",Kind="all",AcademicYear="2026/2027"; public int Grade,Semester=1; public bool EndTerm,AllowCompound; public string ExamMode; public string Mode{get{return ExamMode??(EndTerm?"final":"general");}} public int[] Units=new int[0]; public int[] DepthCounts=new int[3],UnitCounts=new int[6]; public BlueprintRow[] Rows; public int Count{get{return DepthCounts==null?0:DepthCounts.Sum();}} }
public class DraftQuestion { public Item Snapshot; public string SnapshotHash,Id,Prompt,Answer,SourceBookHash; public string[] AlternativeIds,AlternativePrompts; public string[] Options; public int Correct,SourceGrade,SourceDepth; public int[] SourcePdfPages,SourcePrintedPages; public bool Edited; public string StimulusPng; }
public class Draft { public string Format="elrador-draft-v1",BankRevision; public Plan Plan; public List<DraftQuestion> Questions=new List<DraftQuestion>(); }
}
public static class SafeDocuments {
    /// <summary>
    /// Sizes are in bytes, except that MaxPart also caps characters when XML is parsed.
    /// </summary>
    public const int MaxFile=30000000,MaxPart=16000000,MaxExpanded=64000000;
    public static byte[] Bytes(string path,int maximum){using(var s=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read))return Bytes(s,maximum);}
    /// <summary>
    /// A seekable stream that is too long is rejected before any copying. Other streams are counted
    /// chunk by chunk, so a stream of exactly maximum bytes is accepted and one byte more throws.
    /// </summary>
    public static byte[] Bytes(Stream input,int maximum){if(input.CanSeek&&input.Length>maximum)throw new InvalidDataException("الملف أكبر من الحد المسموح.");
        using(var m=new MemoryStream()){var buffer=new byte[8192];int n;while((n=input.Read(buffer,0,buffer.Length))>0){if(m.Length+n>maximum)throw new InvalidDataException("الملف أكبر من الحد المسموح.");m.Write(buffer,0,n);}return m.ToArray();}
    }
    /// <summary>
    /// Strict UTF-8 makes invalid byte sequences throw instead of becoming replacement characters.
    /// The final true lets a byte-order mark choose the encoding.
    /// </summary>
    public static string Text(string path){using(var r=new StreamReader(new MemoryStream(Bytes(path,MaxFile)),new System.Text.UTF8Encoding(false,true),true))return r.ReadToEnd();}
    /// <summary>
    /// The same buffer is read twice. The probe pass walks every node and rejects nesting deeper
    /// than 128 before any tree is built, and the second pass loads the document keeping
    /// whitespace. Entity expansion is held to 1024 characters.
    /// </summary>
    public static System.Xml.Linq.XDocument Xml(Stream input){var b=Bytes(input,MaxPart);var st=new XmlReaderSettings{DtdProcessing=DtdProcessing.Prohibit,XmlResolver=null,MaxCharactersInDocument=MaxPart,MaxCharactersFromEntities=1024};using(var probe=XmlReader.Create(new MemoryStream(b),st))while(probe.Read())if(probe.Depth>128)throw new InvalidDataException("تداخل XML أعمق من الحد المسموح.");using(var r=XmlReader.Create(new MemoryStream(b),st))return System.Xml.Linq.XDocument.Load(r,System.Xml.Linq.LoadOptions.PreserveWhitespace);
    }
    /// <summary>
    /// The length check runs on the base64 text before decoding; 40,000,000 characters decode to at
    /// most 30,000,000 bytes, matching MaxFile. The zip is opened only to validate it, and the
    /// caller receives the decoded bytes.
    /// </summary>
    public static byte[] TemplateBytes(string encoded){if(encoded==null||encoded.Length>40000000)throw new InvalidDataException("حجم قالب Word غير مسموح.");byte[] b=Convert.FromBase64String(encoded);using(var m=new MemoryStream(b))using(var z=new System.IO.Compression.ZipArchive(m,System.IO.Compression.ZipArchiveMode.Read))Validate(z);return b;}
    public static void Validate(string path){using(var m=new MemoryStream(Bytes(path,MaxFile)))using(var z=new System.IO.Compression.ZipArchive(m,System.IO.Compression.ZipArchiveMode.Read))Validate(z);}
    /// <summary>
    /// Part names are compared without case, so "Word/Document.xml" after "word/document.xml"
    /// counts as a duplicate and is rejected, as are more than 512 entries.
    /// </summary>
    public static void Validate(System.IO.Compression.ZipArchive zip){if(zip.Entries.Count>512)throw new InvalidDataException("قالب Word يحتوي أجزاء كثيرة جدًا.");long expanded=0;var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach(var entry in zip.Entries){string n=entry.FullName;if(string.IsNullOrEmpty(n)||n.Contains("\\")||n.Contains(":")||n.StartsWith("/")||n.Split('/').Any(x=>x==".."||x==".")||!seen.Add(n))throw new InvalidDataException("مسار أو جزء مكرر غير آمن في قالب Word.");
            // Uncompressed sizes add up across entries against MaxExpanded. Entries over 1,000,000
            // bytes must also compress no better than 1000 to 1; for example, 2,000,000 bytes
            // stored in 1,500 gives 1,500,000 < 2,000,000 and throws. A zero compressed length is
            // treated as 1.
            expanded+=entry.Length;if(entry.Length>MaxPart||expanded>MaxExpanded||(entry.Length>1000000&&entry.Length>Math.Max(1,entry.CompressedLength)*1000))throw new InvalidDataException("حجم قالب Word بعد فك الضغط غير مسموح.");
            string lower=n.ToLowerInvariant();if(lower.Contains("vbaproject")||lower.Contains("activex")||lower.Contains("embeddings/")||lower.Contains("oleobject")||lower.EndsWith(".bin"))throw new InvalidDataException("القالب يحتوي محتوى تنفيذيًا أو كائنًا مضمّنًا غير مسموح.");
            // Directory entries, whose names end in '/', skip the extension and content checks.
            // "[Content_Types].xml" passes as .xml.
            if(!n.EndsWith("/")){var ext=Path.GetExtension(n).ToLowerInvariant();string[] allowed={".xml",".rels",".png",".jpg",".jpeg",".gif",".bmp",".emf",".wmf"};if(!allowed.Contains(ext))throw new InvalidDataException("نوع جزء غير مسموح داخل قالب Word.");
                if(ext==".xml"||ext==".rels"){using(Stream st=entry.Open()){foreach(var element in Xml(st).Descendants()){string ln=element.Name.LocalName;string[] blocked={"altChunk","object","OLEObject","control","attachedTemplate","subDoc"};if(blocked.Contains(ln))throw new InvalidDataException("القالب يحتوي عنصر Word نشطًا غير مسموح.");
                    // Only the first word of a field instruction is checked. " PAGE \*
                    // MERGEFORMAT" yields PAGE and is accepted, while any other first word, or an
                    // empty instruction giving a null token, throws.
                    if(ln=="instrText"||ln=="fldSimple"){string instruction=ln=="instrText"?element.Value:(string)element.Attribute(System.Xml.Linq.XName.Get("instr","http://schemas.openxmlformats.org/wordprocessingml/2006/main"));string token=(instruction??"").Trim().Split(new[]{' ','\t','\r','\n'},StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();if(token!="PAGE"&&token!="NUMPAGES")throw new InvalidDataException("يسمح القالب بحقول أرقام الصفحات فقط.");}
                    // Any element named Relationship, in any xml or rels part, must be internal
                    // and of a listed type, judged by the last segment of its Type URI. The
                    // unescaped target is resolved against the source part's folder. For
                    // "word/_rels/document.xml.rels" the base is "word", so "media/image1.png"
                    // must exist as "word/media/image1.png". A ".." that climbs above the root
                    // throws.
                    if(ln=="Relationship"){string mode=(string)element.Attribute("TargetMode"),target=(string)element.Attribute("Target"),type=(string)element.Attribute("Type");if((mode!=null&&mode!="Internal")||string.IsNullOrWhiteSpace(target)||string.IsNullOrWhiteSpace(type))throw new InvalidDataException("العلاقات الخارجية غير مسموحة في قالب Word.");string[] allowedTypes={"footer","header","numbering","extended-properties","core-properties","custom-properties","image","customXml","customXmlProps","styles","settings","officeDocument","classificationlabels","fontTable","webSettings","theme","footnotes","endnotes"};if(!allowedTypes.Contains(type.Substring(type.LastIndexOf('/')+1)))throw new InvalidDataException("نوع علاقة غير مسموح في قالب Word.");target=Uri.UnescapeDataString(target);if(target.Contains(":")||target.Contains("\\")||target.StartsWith("/")||target.Contains("?")||target.Contains("#"))throw new InvalidDataException("مسار علاقة غير آمن في قالب Word.");var basePath=new List<string>((n=="_rels/.rels"?"":n.Substring(0,n.LastIndexOf("/_rels/",StringComparison.Ordinal)+1)).Split(new[]{'/'},StringSplitOptions.RemoveEmptyEntries));foreach(string part in target.Split('/')){if(part==".."){if(basePath.Count==0)throw new InvalidDataException("علاقة خارج حزمة Word.");basePath.RemoveAt(basePath.Count-1);}else if(part!="."&&part!="")basePath.Add(part);}if(zip.GetEntry(string.Join("/",basePath))==null)throw new InvalidDataException("جزء علاقة Word مفقود.");}
                    // Only Override and Default elements, as found in the content-types part, have
                    // their attribute values screened for macro or embedded-object content types.
                    foreach(var attribute in element.Attributes()){string value=attribute.Value.ToLowerInvariant();if((ln=="Override"||ln=="Default")&&(value.Contains("macroenabled")||value.Contains("vbaproject")||value.Contains("oleobject")||value.Contains("activex")))throw new InvalidDataException("نوع محتوى نشط غير مسموح.");}
                    }}}}}
        // Runs after every entry has passed, so a package missing its main document is rejected
        // last.
        if(zip.GetEntry("word/document.xml")==null)throw new InvalidDataException("مستند Word الرئيسي مفقود.");
    }
}
/// <summary>
/// Serialize runs the value through Ordered first, so key order in the output no longer depends on
/// dictionary insertion order or reflection order.
/// </summary>
public sealed class StableJson:JavaScriptSerializer{public string Serialize(object value){return base.Serialize(Ordered(value,0));}
    /// <summary>
    /// Mono's reader refuses the bare null that Serialize writes for a null value; it reads as null,
    /// as on .NET.
    /// </summary>
    public new object DeserializeObject(string input){return input=="null"?null:base.DeserializeObject(input);}
    /// <summary>
    /// Nesting past 64 levels throws, so a cyclic object graph fails rather than recursing without
    /// end. Scalars, strings, decimals, dates and Guids pass through unchanged.
    /// </summary>
    static object Ordered(object value,int depth){if(value==null)return null;if(depth>64)throw new InvalidOperationException("JSON nesting limit");var type=value.GetType();if(type.IsPrimitive||type.IsEnum||value is string||value is decimal||value is DateTime||value is DateTimeOffset||value is Guid)return value;
        // Non-generic dictionaries are caught first (Dictionary<string,object> also lands here); a
        // key that is not a string throws InvalidCastException on the cast. Strings were returned
        // earlier, so only real collections reach the enumerable branch and become plain lists.
        var dictionary=value as System.Collections.IDictionary;if(dictionary!=null){var sorted=new SortedDictionary<string,object>(StringComparer.Ordinal);foreach(System.Collections.DictionaryEntry p in dictionary)sorted.Add((string)p.Key,Ordered(p.Value,depth+1));return sorted;}var generic=value as IDictionary<string,object>;if(generic!=null)return generic.OrderBy(p=>p.Key,StringComparer.Ordinal).ToDictionary(p=>p.Key,p=>Ordered(p.Value,depth+1),StringComparer.Ordinal);var enumerable=value as System.Collections.IEnumerable;if(enumerable!=null){var values=new List<object>();foreach(var element in enumerable)values.Add(Ordered(element,depth+1));return values;}
        // Any other object becomes a sorted map of its public instance fields and readable
        // non-indexed properties. Each value is ordered recursively, and type information is lost.
        var sortedObject=new SortedDictionary<string,object>(StringComparer.Ordinal);foreach(var field in type.GetFields(System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.Public))sortedObject[field.Name]=Ordered(field.GetValue(value),depth+1);foreach(var property in type.GetProperties(System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.Public).Where(p=>p.CanRead&&p.GetIndexParameters().Length==0))sortedObject[property.Name]=Ordered(property.GetValue(value,null),depth+1);return sortedObject;
    }
}
