/*
 * Builds throwaway input files for the tests, each in a new folder of its own under the temp path.
 * The builders stack on one another. Pdf renders solid PNG pages and passes them to
 * PdfEngine.FromImages. Zip writes name and content pairs into an archive, and Deck and Docx
 * assemble minimal Open XML packages through it. Slides converts a Pdf to a deck through
 * LibreOffice, then marks chosen slides hidden. Read fakes a job whose counting already succeeded,
 * with no file behind it.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using ZenteVel;

namespace ZenbeBex.Tests
{
    /// <summary>Input files that the tests make for themselves.</summary>
    static class Files
    {
        public static string Folder()
        {
            // The GUID in "N" form is 32 hex digits with no dashes, so each call gets a distinct
            // folder and tests never share files. CreateDirectory also makes the parent folder if
            // it does not exist yet.
            string folder = Path.Combine(Path.GetTempPath(), "zenbebex-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        public static string Png(string path)
        {
            // Every page is the same solid bitmap, so one PNG differs from another only by its
            // file name.
            using (Bitmap bitmap = new Bitmap(124, 175))
            {
                using (Graphics g = Graphics.FromImage(bitmap)) g.Clear(Color.SteelBlue);
                bitmap.Save(path, ImageFormat.Png);
            }
            return path;
        }

        public static string Pdf(int pages)
        {
            // The PNGs and doc.pdf share one new folder, which lets Slides write doc.pptx beside
            // the PDF and find it there.
            string folder = Folder(), pdf = Path.Combine(folder, "doc.pdf");
            // Pages are named 1.png through N.png. ToList writes every PNG before FromImages runs,
            // and pages = 0 gives it an empty list.
            PdfEngine.FromImages(Enumerable.Range(1, pages).Select(i => Png(Path.Combine(folder, i + ".png"))).ToList(), pdf, () => false);
            return pdf;
        }

        /// <summary>
        /// The entries array alternates name and content, so an odd count makes entries[i + 1]
        /// throw. For example, Zip("a.zip", "x.txt", "hi") holds one entry x.txt containing "hi".
        /// Each writer is disposed before the next entry is created, because ZipArchive in Create
        /// mode allows only one open entry stream at a time.
        /// </summary>
        public static string Zip(string name, params string[] entries)
        {
            string path = Path.Combine(Folder(), name);
            // Disposing the archive writes its central directory and closes the file stream it was
            // given.
            using (ZipArchive zip = new ZipArchive(File.Create(path), ZipArchiveMode.Create))
                for (int i = 0; i < entries.Length; i += 2)
                    using (StreamWriter writer = new StreamWriter(zip.CreateEntry(entries[i]).Open())) writer.Write(entries[i + 1]);
            return path;
        }

        /// <summary>
        /// Rels opens a relationships part, and callers append Relationship elements and the
        /// closing tag. Relation ends in '/' so that appending a type name such as "slide" gives
        /// the full relationship type.
        /// </summary>
        const string Rels = "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">";
        const string Relation = "http://schemas.openxmlformats.org/officeDocument/2006/relationships/";

        /// <summary>A .pptx with one slide per flag; a true flag hides that slide.</summary>
        public static string Deck(params bool[] hidden)
        {
            const string P = "http://schemas.openxmlformats.org/presentationml/2006/main";
            // Slide i (counted from zero) gets id 256 + i and rId(i + 1), which the links line
            // points at slides/slide(i + 1).xml. Three flags give ids 256 to 258 and rId1 to rId3.
            string ids = string.Concat(hidden.Select((h, i) => "<p:sldId id=\"" + (256 + i) + "\" r:id=\"rId" + (i + 1) + "\"/>"));
            string links = string.Concat(hidden.Select((h, i) => "<Relationship Id=\"rId" + (i + 1) + "\" Type=\"" + Relation + "slide\" Target=\"slides/slide" + (i + 1) + ".xml\"/>"));
            var entries = new[] { "_rels/.rels", Rels + "<Relationship Id=\"rId1\" Type=\"" + Relation + "officeDocument\" Target=\"ppt/presentation.xml\"/></Relationships>",
                "ppt/presentation.xml", "<p:presentation xmlns:p=\"" + P + "\" xmlns:r=\"" + Relation.TrimEnd('/') + "\"><p:sldIdLst>" + ids + "</p:sldIdLst></p:presentation>",
                "ppt/_rels/presentation.xml.rels", Rels + links + "</Relationships>" }.ToList();
            // A hidden slide's root carries show="0", and a shown slide has no show attribute at
            // all.
            for (int i = 0; i < hidden.Length; i++) entries.AddRange(new[] { "ppt/slides/slide" + (i + 1) + ".xml", "<p:sld xmlns:p=\"" + P + "\"" + (hidden[i] ? " show=\"0\"" : "") + "/>" });
            return Zip("deck.pptx", entries.ToArray());
        }

        /// <summary>A .pptx that LibreOffice makes from a PDF, one slide a page; a true flag hides that slide.</summary>
        public static string Slides(params bool[] hidden)
        {
            string pdf = Pdf(hidden.Length), folder = Path.GetDirectoryName(pdf), deck = Path.Combine(folder, "doc.pptx");
            // -env:UserInstallation gives LibreOffice a fresh profile inside the test folder,
            // passed as a file URI, so it does not use the user's own profile. impress_pdf_import
            // opens the PDF as a presentation, which yields one slide per page.
            string arguments = "-env:UserInstallation=" + new Uri(Path.Combine(folder, "profile")).AbsoluteUri + " --headless --infilter=impress_pdf_import --convert-to pptx --outdir " + folder + " " + pdf;
            using (Process office = Process.Start(new ProcessStartInfo("soffice", arguments) { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                // Standard output is drained before WaitForExit so a full pipe cannot stall the
                // process while the test waits.
                office.StandardOutput.ReadToEnd();
                office.WaitForExit();
            }
            // Update mode lets one archive read, delete and re-create entries in place.
            using (ZipArchive zip = new ZipArchive(File.Open(deck, FileMode.Open), ZipArchiveMode.Update))
                for (int i = 0; i < hidden.Length; i++)
                {
                    if (!hidden[i]) continue;
                    // This relies on the converter naming slide parts ppt/slides/slideN.xml in
                    // page order. If a part is not there, entry is null.
                    ZipArchiveEntry entry = zip.GetEntry("ppt/slides/slide" + (i + 1) + ".xml");
                    string xml;
                    using (StreamReader reader = new StreamReader(entry.Open())) xml = reader.ReadToEnd();
                    // The XML is read in full before Delete, and FullName is still readable
                    // afterwards, so the new entry takes the old one's name.
                    entry.Delete();
                    // show="0" goes right after the element name, which depends on the root being
                    // written as "<p:sld " followed by a space.
                    using (StreamWriter writer = new StreamWriter(zip.CreateEntry(entry.FullName).Open())) writer.Write(xml.Replace("<p:sld ", "<p:sld show=\"0\" "));
                }
            return deck;
        }

        /// <summary>A .docx whose paragraphs each start a new page.</summary>
        public static string Docx(params string[] pages)
        {
            const string W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
            // Every paragraph after the first starts its run with a page break, so n texts give n
            // pages. Text is inserted unescaped, so it must not contain < or &.
            string body = string.Concat(pages.Select((text, i) => "<w:p><w:r>" + (i > 0 ? "<w:br w:type=\"page\"/>" : "") + "<w:t>" + text + "</w:t></w:r></w:p>"));
            return Zip("letter.docx",
                "[Content_Types].xml", "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"><Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"xml\" ContentType=\"application/xml\"/><Override PartName=\"/word/document.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml\"/></Types>",
                "_rels/.rels", Rels + "<Relationship Id=\"rId1\" Type=\"" + Relation + "officeDocument\" Target=\"word/document.xml\"/></Relationships>",
                "word/document.xml", "<w:document xmlns:w=\"" + W + "\"><w:body>" + body + "</w:body></w:document>");
        }

        /// <summary>A job whose file has been read with the given number of pages.</summary>
        public static Job Read(int pages, PrintOptions options, string group)
        {
            // PdfPages and OriginalPages both equal pages and Success is true, so pricing and
            // printing tests need no real file. The path is only a label: 7 pages gives
            // "file-7.pdf".
            return new Job { SourcePath = "file-" + pages + ".pdf", Options = options, GroupOverride = group, Result = new CountResult { Success = true, PdfPages = pages, OriginalPages = pages } };
        }
    }
}
