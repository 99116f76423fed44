/*
 * Tests how files are read. ProbeRunner.Read makes a cached PDF copy and reuses it, and
 * Sources.Changed notices later edits. Word files go through LibreOffice. Presentations are
 * counted by Inspector without a PDF, and PrintSource.EnsurePdf later builds one from the shown
 * slides. Photo sets get one page per photo, while unsupported or empty files give an error.
 * ProbeRunner.Quote escapes arguments for the Windows command line. Some tests run soffice, so
 * they need LibreOffice.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;
using ZenteVel;

namespace ZenbeBex.Tests
{
    public class ReadingTests
    {
        [Fact]
        public void PdfIsReadInTheHelperThenFromTheCacheAndAChangeIsSeen()
        {
            string pdf = Files.Pdf(3);
            CountResult first = ProbeRunner.Read(pdf, false, true, () => false, false);
            Assert.True(first.Success, first.Error);
            Assert.Equal(3, first.PdfPages);
            // The read PDF lives under the application cache, not beside the source.
            Assert.StartsWith(AppPaths.Cache, first.PdfPath);
            Assert.Equal(3, PdfEngine.Count(first.PdfPath));
            DateTime written = File.GetLastWriteTimeUtc(first.PdfPath);

            // The second read returns the same cache path and leaves its write time unchanged, so
            // the cached PDF was reused rather than written again.
            CountResult again = ProbeRunner.Read(pdf, false, false, () => false, false);
            Assert.Equal(first.PdfPath, again.PdfPath);
            Assert.Equal(written, File.GetLastWriteTimeUtc(again.PdfPath));

            Job job = new Job { SourcePath = pdf, Result = again };
            Assert.False(Sources.Changed(job));
            // Appending one newline to the source is enough for Changed to report true.
            File.AppendAllText(pdf, "\n");
            Assert.True(Sources.Changed(job));
        }

        [Fact]
        public void DocxIsReadThroughLibreOffice()
        {
            CountResult result = ProbeRunner.Read(Files.Docx("One", "Two"), false, true, () => false, false);
            Assert.True(result.Success, result.Error);
            Assert.Equal("LibreOffice", result.Reader);
            Assert.Equal(2, result.PdfPages);
        }

        [Fact]
        public void PptxIsCountedWithoutPdfAndHiddenSlidesFollowTheOption()
        {
            // The deck has three slides with slide 2 hidden. The result counts 2 pages out of 3
            // slides, with 1 hidden and slide numbers 1 and 3. CountOnly and the empty PdfPath
            // show that no PDF was made.
            InspectRequest request = new InspectRequest { Source = Files.Deck(false, true, false), CacheDirectory = Files.Folder(), Force = true };
            CountResult counted = Inspector.Run(request);
            Assert.True(counted.Success, counted.Error);
            Assert.True(counted.CountOnly);
            Assert.Equal(string.Empty, counted.PdfPath);
            Assert.Equal(new[] { 2, 3, 1 }, new[] { counted.PdfPages, counted.OriginalPages, counted.HiddenSlides });
            Assert.Equal(new[] { 1, 3 }, counted.SourceNumbers);

            // With hidden slides included, all three are counted.
            request.IncludeHidden = true;
            Assert.Equal(new[] { 1, 2, 3 }, Inspector.Run(request).SourceNumbers);

            // A deck whose every slide is hidden throws UserError.
            Assert.Throws<UserError>(() => PresentationReader.Count(Files.Deck(true, true), false));
        }

        [Fact]
        public void CountedDeckGetsAPdfOfItsShownSlidesForPreviewAndPrint()
        {
            // Slides builds a real deck through LibreOffice. Reading it only counts, and EnsurePdf
            // then makes a 2-page PDF of the shown slides that keeps their numbers 1 and 3.
            string deck = Files.Slides(false, true, false);
            Job job = new Job { SourcePath = deck, Result = ProbeRunner.Read(deck, false, true, () => false, false) };
            Assert.True(job.Result.CountOnly, job.Result.Error);
            PrintSource.EnsurePdf(job, () => false);
            Assert.False(job.Result.CountOnly);
            Assert.Equal(new[] { 1, 3 }, job.Result.SourceNumbers);
            Assert.Equal(2, PdfEngine.Count(job.Result.PdfPath));
        }

        [Fact]
        public void PhotoSetIsSortedNaturallyWithOnePdfPagePerPhoto()
        {
            string folder = Files.Folder();
            string[] photos = new[] { "p10.png", "p2.png", "p1.png" }.Select(name => Files.Png(Path.Combine(folder, name))).ToArray();
            // Natural order compares runs of digits by value, so p2 comes before p10, the reverse
            // of a plain ordinal sort.
            Assert.Equal(new[] { "p1.png", "p2.png", "p10.png" }, PhotoAlbum.Sort(photos).Select(Path.GetFileName));

            CountResult result = PhotoAlbum.Read(photos, Files.Folder(), () => false);
            Assert.True(result.Success, result.Error);
            Assert.Equal(3, result.PdfPages);
            Assert.Equal(3, PdfEngine.Count(result.PdfPath));
        }

        [Fact]
        public void UnsupportedOrEmptyFileGivesAnError()
        {
            // A text file and a zero-byte .pdf both return a failed result with a message, and
            // neither throws.
            string folder = Files.Folder(), text = Path.Combine(folder, "notes.txt"), empty = Path.Combine(folder, "empty.pdf");
            File.WriteAllText(text, "notes");
            File.WriteAllBytes(empty, new byte[0]);
            foreach (string source in new[] { text, empty })
            {
                CountResult result = Inspector.Run(new InspectRequest { Source = source, CacheDirectory = folder });
                Assert.False(result.Success);
                Assert.False(string.IsNullOrEmpty(result.Error));
            }
        }

        [Fact]
        public void QuoteWritesOneArgumentTheWayWindowsReadsIt()
        {
            // A bare word stays unquoted, and an empty string becomes "". A trailing backslash is
            // doubled so it cannot escape the closing quote, and an inner quote becomes \".
            Assert.Equal("plain", ProbeRunner.Quote("plain"));
            Assert.Equal("\"\"", ProbeRunner.Quote(""));
            Assert.Equal("\"a folder\\\\\"", ProbeRunner.Quote("a folder\\"));
            Assert.Equal("\"say \\\"hi\\\"\"", ProbeRunner.Quote("say \"hi\""));
        }
    }
}
