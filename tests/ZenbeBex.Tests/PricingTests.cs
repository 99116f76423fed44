/*
 * Tests the totals Calc.Sum gives a two-job order and its message when a group has no prices. Also
 * covers money cells written in Arabic or Latin digits, the prices dialog under a French culture,
 * slide-number ranges, the blank back page Build adds for odd duplex faces, and how many pages a
 * quote takes.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using ZenteVel;

namespace ZenbeBex.Tests
{
    public class PricingTests
    {
        /// <summary>
        /// Every rate gets Face 1.25 in color and 0.4 otherwise, Single 0.5 and Double 0.8. Only
        /// the model and the LastSingleAsDouble flag vary between books.
        /// </summary>
        static PriceBook Book(string model, bool lastSingleAsDouble)
        {
            PriceBook book = new PriceBook { Configured = true, Model = model, LastSingleAsDouble = lastSingleAsDouble };
            foreach (Rate rate in book.Rates) { rate.Face = rate.Color ? 1.25m : 0.4m; rate.Single = 0.5m; rate.Double = 0.8m; }
            return book;
        }

        static Order Priced()
        {
            Order order = new Order { Extras = 2m, Discount = 0.65m };
            order.Profiles.A4Prices = Book("sheet", true);
            order.Profiles.SlidePrices = Book("face", false);
            // The a4 job uses the "sheet" book and the slides job the color "face" book, which is
            // what makes sheets cost 0.8 and slide faces 1.25.
            order.Jobs.Add(Files.Read(7, new PrintOptions { Nup = 1, Duplex = true, Copies = 2 }, "a4"));
            order.Jobs.Add(Files.Read(10, new PrintOptions { Nup = 4, Duplex = false, Copies = 3, Color = true }, "slides"));
            return order;
        }

        [Fact]
        public void SumPricesAnOrderOfTwoReadFiles()
        {
            Totals totals = Calc.Sum(Priced());
            Assert.True(totals.Complete, totals.Problem);
            // 7 pages duplex: 4 sheets a copy, the last one-sided; 10 slides 4-up one-sided: 3 sheets a copy.
            Assert.Equal(new long[] { 2, 23, 17, 11, 6 }, new[] { totals.Files, totals.Faces, totals.Sheets, totals.SingleSheets, totals.DoubleSheets });
            // Sheets: 8 × 0.8 with the last one-sided sheet at the two-sided price; faces: 9 × 1.25.
            Assert.Equal(17.65m, totals.Subtotal);
            // The total is 17.65 + 2 extras − 0.65 discount = 19.
            Assert.Equal(19m, totals.Total);
        }

        [Fact]
        public void ProblemNamesTheGroupWhosePricesAreNotSet()
        {
            Order order = Priced();
            // Priced sets prices only for the a4 and slides groups, so one photos job leaves the
            // totals incomplete. Problem then names that group by its label.
            order.Jobs.Add(Files.Read(1, new PrintOptions(), "photos"));
            Totals totals = Calc.Sum(order);
            Assert.False(totals.Complete);
            Assert.Contains(PageGroups.Label("photos"), totals.Problem);
        }

        [Fact]
        public void PriceCellsTakeArabicOrLatinDigitsAndEmptyIsZero()
        {
            // "١٢" is 12 in Arabic-Indic digits, null reads as 0, and a word is refused with
            // UserError.
            Assert.Equal(new[] { 12m, 0.75m, 0m }, new[] { Digits.Money("١٢"), Digits.Money("0.75"), Digits.Money(null) });
            Assert.Throws<UserError>(() => Digits.Money("خمسة"));
        }

        [Fact]
        public void PricesDialogShowsPricesItReadsBackWhateverTheCulture()
        {
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            // fr-FR formats decimals with a comma, such as 0,4, so the test catches a dialog that
            // writes prices in one culture and reads them in another. The finally block restores
            // the thread's culture for later tests.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("fr-FR");
            try
            {
                using (PricesDialog dialog = new PricesDialog(Book("sheet", false)))
                {
                    // The grid is looked up inside the dialog's first control. Cells 2 to 4 of the
                    // first row must read back as 0.4, 0.5 and 0.8, Book's prices for a rate
                    // without color.
                    DataGridViewRow row = dialog.Controls[0].Controls.OfType<DataGridView>().Single().Rows[0];
                    Assert.Equal(new[] { 0.4m, 0.5m, 0.8m }, new[] { 2, 3, 4 }.Select(i => Digits.Money(row.Cells[i].Value)));
                }
            }
            finally { Thread.CurrentThread.CurrentCulture = culture; }
        }

        [Fact]
        public void RangesUseSlideNumbersArabicDigitsAndRefuseBadRanges()
        {
            Job deck = Files.Read(2, new PrintOptions(), "slides");
            deck.Result.OriginalPages = 3;
            // Two PDF pages come from three slides with slide 2 hidden, so PDF index 0 is slide 1
            // and index 1 is slide 3. "3" gives index 1, and both the Arabic "١-٣" and the
            // Arabic-comma list "١،٣" give both pages.
            deck.Result.SourceNumbers = new[] { 1, 3 };
            foreach (var pair in new[] { new { Range = "3", Indices = new[] { 1 } }, new { Range = "١-٣", Indices = new[] { 0, 1 } }, new { Range = "١،٣", Indices = new[] { 0, 1 } } })
            {
                deck.Options.Range = pair.Range;
                Assert.Equal(pair.Indices, Ranges.PdfIndices(deck));
            }
            // Each of these throws: 2 is the hidden slide, 4 is past the end, "1-" is open, "3-1"
            // is reversed and "x" is not a number.
            foreach (string bad in new[] { "2", "4", "1-", "3-1", "x" })
            {
                deck.Options.Range = bad;
                Assert.Throws<UserError>(() => Ranges.PdfIndices(deck));
            }
        }

        [Fact]
        public void BuildAddsTheBlankBackThatCalcCountsForOddDuplexFaces()
        {
            PrintOptions options = new PrintOptions { Nup = 2, Duplex = true };
            // Five pages two-up make 3 faces on 2 duplex sheets. Build writes 4 pages, one of them
            // a blank back that rounds the faces up to an even count.
            Metrics metrics = Calc.Count(5, options);
            Assert.Equal(3, metrics.FacesPerCopy);
            Assert.Equal(2, metrics.SheetsPerCopy);
            string output = Path.Combine(Files.Folder(), "prepared.pdf");
            int faces = PdfEngine.Build(Files.Pdf(5), Enumerable.Range(0, 5).ToList(), options, output, true);
            Assert.Equal(metrics.FacesPerCopy + 1, faces);
            Assert.Equal(faces, PdfEngine.Count(output));
        }

        [Fact]
        public void QuoteIsAPdfAndALongOrderSpillsOntoASecondPage()
        {
            Order order = Priced();
            string quote = Path.Combine(Files.Folder(), "quote.pdf");
            Reports.SaveQuote(order, quote);
            Assert.Equal(1, PdfEngine.Count(quote));

            // Forty more jobs of 1 to 40 pages make the quote long enough to need at least a
            // second page.
            for (int i = 0; i < 40; i++) order.Jobs.Add(Files.Read(i + 1, new PrintOptions(), "a4"));
            Reports.SaveQuote(order, quote);
            Assert.True(PdfEngine.Count(quote) >= 2);
        }
    }
}
