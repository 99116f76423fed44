/*
 * Counts the slides of a PowerPoint package and which of them are hidden, without rendering
 * anything. Count indexes the zip entries by exact name and follows the package relationships to
 * the main presentation part. It then walks that part's slide id list, resolving each id through
 * the part's relationships to a slide part and reading that slide's root element. Reader, Xml,
 * Resolve and Relations serve this walk, and each structural problem they detect is raised as a
 * UserError.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml;

namespace ZenteVel
{
    public static class PresentationReader
    {
        private sealed class Relation
        {
            public string Target;
            public string Type;
            public string Mode;
        }

        private const string P = "http://schemas.openxmlformats.org/presentationml/2006/main";
        private const string StrictP = "http://purl.oclc.org/ooxml/presentationml/main";
        private const string R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        private const string StrictR = "http://purl.oclc.org/ooxml/officeDocument/relationships";
        /// <summary>
        /// Caps both an entry's declared size and the characters an XML reader will accept, at 32
        /// MiB.
        /// </summary>
        private const long MaxXml = 32L * 1024 * 1024;

        private static XmlReader Reader(ZipArchiveEntry entry)
        {
            // A null entry means the named part is missing. Xml and Count pass their lookups
            // straight through, so the missing-part error comes from here.
            if (entry == null) throw new UserError("ملف البوربوينت ناقص: أحد مكوناته غير موجود. أعد حفظه من PowerPoint.");
            if (entry.Length > MaxXml) throw new UserError("أحد مكونات العرض كبير جدًا للقراءة السريعة. احفظه PDF ثم أضفه.");
            // DTDs are refused and no resolver is set, and CloseInput closes the entry stream
            // together with the reader.
            return XmlReader.Create(entry.Open(), new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null, MaxCharactersInDocument = MaxXml, CloseInput = true });
        }

        private static XmlDocument Xml(Dictionary<string, ZipArchiveEntry> entries, string name)
        {
            ZipArchiveEntry entry;
            entries.TryGetValue(name, out entry);
            XmlDocument doc = new XmlDocument { XmlResolver = null };
            using (XmlReader reader = Reader(entry)) doc.Load(reader);
            return doc;
        }

        private static string Resolve(string owner, string target)
        {
            // Rejects targets containing a colon, a backslash, a query, a fragment or a leading
            // "//" before resolving them.
            if (string.IsNullOrWhiteSpace(target) || target.Contains(":") || target.Contains("\\") ||
                target.Contains("?") || target.Contains("#") || target.StartsWith("//"))
                throw new UserError("يحتوي العرض على مسار شريحة غير صالح. أعد حفظه من PowerPoint.");
            // Resolving against a placeholder host collapses dot segments. Owner
            // "ppt/presentation.xml" with target "slides/slide1.xml" gives
            // "ppt/slides/slide1.xml". An empty owner resolves from the root, and escapes such as
            // %20 are decoded last.
            Uri baseUri = new Uri("https://package.invalid/" + owner);
            Uri resolved = new Uri(baseUri, target);
            return Uri.UnescapeDataString(resolved.AbsolutePath.TrimStart(new[] { '/' }));
        }

        private static Dictionary<string, Relation> Relations(Dictionary<string, ZipArchiveEntry> entries, string name)
        {
            XmlDocument doc = Xml(entries, name);
            Dictionary<string, Relation> result = new Dictionary<string, Relation>(StringComparer.Ordinal);
            // Missing attributes read as empty strings, so a Relationship without a Type never
            // matches the EndsWith checks in Count.
            if (doc.DocumentElement == null || doc.DocumentElement.LocalName != "Relationships")
                throw new UserError("بنية علاقات العرض غير صالحة.");
            foreach (XmlElement relation in doc.DocumentElement.ChildNodes.OfType<XmlElement>().Where(e => e.LocalName == "Relationship"))
            {
                string id = relation.GetAttribute("Id");
                if (string.IsNullOrEmpty(id) || result.ContainsKey(id)) throw new UserError("يحتوي العرض على معرفات علاقات مكررة أو ناقصة.");
                result.Add(id, new Relation { Target = relation.GetAttribute("Target"), Type = relation.GetAttribute("Type"), Mode = relation.GetAttribute("TargetMode") });
            }
            return result;
        }

        public static CountResult Count(string path, bool includeHidden)
        {
            try
            {
                using (FileStream input = Sources.OpenSaved(path))
                using (ZipArchive archive = new ZipArchive(input, ZipArchiveMode.Read))
                {
                    if (archive.Entries.Count > 100000) throw new UserError("العرض كبير جدًا للقراءة دفعة واحدة. احفظه PDF أو قسّمه.");
                    Dictionary<string, ZipArchiveEntry> entries = new Dictionary<string, ZipArchiveEntry>(StringComparer.Ordinal);
                    foreach (ZipArchiveEntry entry in archive.Entries)
                    {
                        // Refusing duplicate names makes each part name map to exactly one entry.
                        if (entries.ContainsKey(entry.FullName)) throw new UserError("العرض يحتوي مكونات مكررة. أعد حفظه من PowerPoint.");
                        entries.Add(entry.FullName, entry);
                    }

                    // The package needs exactly one officeDocument relationship, and it must point
                    // inside the package.
                    List<Relation> roots = Relations(entries, "_rels/.rels").Values.Where(r => r.Type.EndsWith("/officeDocument", StringComparison.Ordinal)).ToList();
                    if (roots.Count != 1 || roots[0].Mode == "External") throw new UserError("الملف ليس عرض PowerPoint صالحًا.");
                    string presentation = Resolve(string.Empty, roots[0].Target);
                    XmlDocument main = Xml(entries, presentation);
                    XmlElement root = main.DocumentElement;
                    if (root == null || root.LocalName != "presentation" || (root.NamespaceURI != P && root.NamespaceURI != StrictP)) throw new UserError("الملف ليس عرض PowerPoint صالحًا.");
                    // For example, "ppt/presentation.xml" gives "ppt/_rels/presentation.xml.rels",
                    // and a part at the root gives "_rels/name.rels".
                    string folder = presentation.Contains("/") ? presentation.Substring(0, presentation.LastIndexOf('/') + 1) : string.Empty;
                    string relsName = folder + "_rels/" + Path.GetFileName(presentation) + ".rels";
                    Dictionary<string, Relation> mainRelations = Relations(entries, relsName);
                    // Exactly one slide list holding 1 to 100000 slide ids is required, and only
                    // elements in the root's own namespace count.
                    List<XmlElement> lists = root.ChildNodes.OfType<XmlElement>().Where(e => e.LocalName == "sldIdLst" && e.NamespaceURI == root.NamespaceURI).ToList();
                    if (lists.Count != 1) throw new UserError("العرض فارغ أو قائمة الشرائح غير صالحة.");
                    List<XmlElement> ids = lists[0].ChildNodes.OfType<XmlElement>().Where(e => e.LocalName == "sldId" && e.NamespaceURI == root.NamespaceURI).ToList();
                    if (ids.Count < 1 || ids.Count > 100000) throw new UserError("عدد شرائح العرض غير صالح.");
                    int hidden = 0, orig = 0; List<int> selected = new List<int>(); HashSet<string> seenSlides = new HashSet<string>(StringComparer.Ordinal);
                    // Strict presentations carry the slide relationship id in the strict
                    // relationship namespace; transitional ones use the transitional namespace.
                    string relationNamespace = root.NamespaceURI == StrictP ? StrictR : R;
                    foreach (XmlElement slideId in ids)
                    {
                        // orig counts positions from 1, so selected holds 1-based slide numbers in
                        // list order.
                        orig++;
                        string relationId = slideId.GetAttribute("id", relationNamespace);
                        Relation slideRelation; if (!mainRelations.TryGetValue(relationId, out slideRelation) || !slideRelation.Type.EndsWith("/slide", StringComparison.Ordinal) || slideRelation.Mode == "External")
                            throw new UserError("إحدى شرائح العرض غير مرتبطة بملف صالح. أعد حفظه من PowerPoint.");
                        string slidePath = Resolve(presentation, slideRelation.Target);
                        // Two ids that point at the same slide part are refused.
                        if (!seenSlides.Add(slidePath)) throw new UserError("قائمة الشرائح تتضمن شريحة مكررة. أعد حفظ العرض من PowerPoint.");
                        ZipArchiveEntry entry; entries.TryGetValue(slidePath, out entry);
                        bool isHidden;
                        using (XmlReader reader = Reader(entry))
                        {
                            // Only the root element is inspected. The show attribute must be
                            // absent or one of 0, 1, false or true, and only 0 or false marks a
                            // slide hidden.
                            reader.MoveToContent();
                            if (reader.LocalName != "sld" || (reader.NamespaceURI != P && reader.NamespaceURI != StrictP)) throw new UserError("إحدى شرائح العرض غير صالحة.");
                            string show = reader.GetAttribute("show");
                            if (show != null && show != "0" && show != "1" && show != "false" && show != "true") throw new UserError("خيار إخفاء إحدى الشرائح غير صالح.");
                            isHidden = show == "0" || show == "false";
                            // Reading to the end makes malformed XML anywhere in the slide raise
                            // an XmlException and applies the character cap to the whole part.
                            while (reader.Read()) { }
                        }
                        if (isHidden) hidden++;
                        if (includeHidden || !isHidden) selected.Add(orig);
                    }
                    if (selected.Count == 0)
                        throw new UserError("جميع شرائح العرض مخفية. فعّل إدراج الشرائح المخفية من تعديل المحدد ثم أعد القراءة.");
                    // Example: three slides with the second hidden and includeHidden false give
                    // SourceNumbers [1, 3], PdfPages 2, HiddenSlides 1 and OriginalPages 3. No PDF
                    // is made, so PdfPath is empty.
                    return new CountResult { CountOnly = true, OriginalPages = ids.Count, PdfPages = selected.Count, HiddenSlides = hidden, SourceNumbers = selected.ToArray(), PdfPath = string.Empty };
                }
            }
            catch (UserError) { throw; }
            catch (System.Exception ex)
            {
                // UserError passes through unchanged. Zip and XML format errors become a
                // UserError, and any other exception is rethrown as is.
                if (ex is InvalidDataException || ex is XmlException) throw new UserError("تعذرت قراءة بنية البوربوينت؛ قد يكون الملف تالفًا أو محميًا بكلمة مرور. افتحه ثم احفظ نسخة جديدة أو PDF.");
                throw;
            }
        }
    }
}
