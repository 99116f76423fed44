/*
 * Tests how PrintProgress turns spooler snapshots into ticket stages, and how it declines to count
 * a job that belongs to another ticket, has vanished, or was superseded. Describe summarizes a
 * prepared job's tickets, manual confirmation and errors. Also checks PrintSelection's one-file
 * order and where LayoutSlots and PdfEngine.Layout place pages.
 */
using System.Drawing;
using Xunit;
using ZenteVel;

namespace ZenbeBex.Tests
{
    public class PrintingTests
    {
        static PrintTicket Sent(uint jobId)
        {
            // A ticket whose submission has finished, sitting in the queue.
            return new PrintTicket { JobId = jobId, SubmissionComplete = true, Stage = PrintStage.Queued };
        }

        static SpoolSnapshot Spooled(PrintTicket ticket, uint flags)
        {
            // The ticket's Token goes into the document name, so only a snapshot built from this
            // same ticket matches it.
            return new SpoolSnapshot { JobId = ticket.JobId, DocumentName = "Rallerix-" + ticket.Token + " — file.pdf — 1/1", Flags = flags };
        }

        /// <summary>
        /// Each flag value is paired with the stage Apply must give a queued ticket that matches
        /// the snapshot.
        /// </summary>
        [Theory]
        [InlineData(0x080u, PrintStage.Completed)]
        [InlineData(0x040u, PrintStage.PaperOut)]
        [InlineData(0x020u, PrintStage.Offline)]
        [InlineData(0x001u, PrintStage.Paused)]
        [InlineData(0x002u, PrintStage.Failed)]
        [InlineData(0x100u, PrintStage.Cancelled)]
        public void SpoolerFlagsSetTheStage(uint flags, PrintStage stage)
        {
            PrintTicket ticket = Sent(7);
            PrintProgress.Apply(ticket, Spooled(ticket, flags));
            Assert.Equal(stage, ticket.Stage);
        }

        [Fact]
        public void ForeignMissingOrSupersededJobsAreNotTakenAsPrinted()
        {
            PrintTicket foreign = Sent(7);
            // The snapshot shares job id 7 but comes from another ticket with a different token.
            // Even with a completion flag, the stage becomes Unconfirmed rather than Completed.
            SpoolSnapshot other = Spooled(Sent(7), 0x080u);
            PrintProgress.Apply(foreign, other);
            Assert.Equal(PrintStage.Unconfirmed, foreign.Stage);

            PrintTicket missing = Sent(8);
            // With Found false, the stage becomes Unconfirmed and Missing is set.
            PrintProgress.Apply(missing, new SpoolSnapshot { JobId = 8, Found = false });
            Assert.Equal(PrintStage.Unconfirmed, missing.Stage);
            Assert.True(missing.Missing);

            PrintTicket superseded = Sent(9);
            // A superseded ticket ignores even its own completion snapshot and stays Queued.
            superseded.Superseded = true;
            PrintProgress.Apply(superseded, Spooled(superseded, 0x080u));
            Assert.Equal(PrintStage.Queued, superseded.Stage);
        }

        [Fact]
        public void DescribeCountsConfirmedCopiesManualConfirmationAndFailure()
        {
            // Two copies go out as two tickets, and only one is completed. The job as a whole
            // stays Queued, and its progress text counts 2 of 2 sent and 1 complete.
            PreparedPrintJob job = new PreparedPrintJob { Source = Files.Read(3, new PrintOptions { Copies = 2 }, "a4"), SentCopies = 2, Phase = "sent" };
            PrintTicket done = Sent(1), waiting = Sent(2);
            PrintProgress.Apply(done, Spooled(done, 0x080u));
            job.AddTicket(done);
            job.AddTicket(waiting);
            PrintView view = PrintProgress.Describe(job);
            Assert.Equal(PrintStage.Queued, view.Stage);
            Assert.Contains("أُرسلت 2/2 نسخة · مكتملة 1", view.Progress);

            // Manual confirmation marks the job Completed even though one ticket is still queued.
            job.ManuallyConfirmed = true;
            Assert.Equal(PrintStage.Completed, PrintProgress.Describe(job).Stage);

            // Phase "error" gives Failed, and the Error text shows in State.
            PreparedPrintJob failed = new PreparedPrintJob { Source = job.Source, Phase = "error", Error = "no paper" };
            view = PrintProgress.Describe(failed);
            Assert.Equal(PrintStage.Failed, view.Stage);
            Assert.Contains("no paper", view.State);
        }

        [Fact]
        public void SelectionPrintsOneChosenFileWithoutExtrasOrDiscount()
        {
            Order order = new Order { Extras = 3, Discount = 1 };
            Job first = Files.Read(1, new PrintOptions(), "a4"), second = Files.Read(2, new PrintOptions(), "a4");
            second.Enabled = false;
            order.Jobs.Add(first);
            order.Jobs.Add(second);

            // Choosing only the disabled second job gives an order in which that job alone is
            // enabled and keeps its 2 pages. Extras and discount are cleared. With the flag true,
            // choosing two ids is refused.
            Order single = PrintSelection.Create(order, new[] { second.Id }, true);
            Assert.Equal(new[] { false, true }, new[] { single.Jobs[0].Enabled, single.Jobs[1].Enabled });
            Assert.Equal(2, single.Jobs[1].Result.PdfPages);
            Assert.Equal(0m, single.Extras + single.Discount);
            Assert.Throws<UserError>(() => PrintSelection.Create(order, new[] { first.Id, second.Id }, true));
        }

        [Fact]
        public void SlotsFollowTheReadingOrderAndTwoA4PagesGoSideBySide()
        {
            PageLayout square = new PageLayout { Cols = 2, Rows = 2 };
            // In a 2×2 grid, slot 0 right-to-left lands at column 1, row 0. Bottom-to-top moves
            // slot 0 to row 1, and column-major puts slot 1 below slot 0.
            Assert.Equal(new Point(1, 0), LayoutSlots.Cell(square, 0, new PrintOptions { RightToLeft = true }));
            Assert.Equal(new Point(0, 1), LayoutSlots.Cell(square, 0, new PrintOptions { RightToLeft = false, BottomToTop = true }));
            Assert.Equal(new Point(0, 1), LayoutSlots.Cell(square, 1, new PrintOptions { RightToLeft = false, ColumnMajor = true }));

            // 595.28 × 841.89 points is A4 portrait. Two-up gives a landscape sheet with two
            // columns and one row.
            PageLayout layout = PdfEngine.Layout(new PrintOptions { Nup = 2 }, 595.28, 841.89);
            Assert.True(layout.Width > layout.Height);
            Assert.Equal(new[] { 2, 1 }, new[] { layout.Cols, layout.Rows });
        }
    }
}
