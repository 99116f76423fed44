/*
 * Turns the enabled jobs of an order into numbered PDF files, sends each file to a printer backend
 * copy by copy, and folds spooler reports into a per-job status view. PrintBatch either prepares
 * everything first (Prepare, then Send) or runs preparation and sending together (Stream), where a
 * producer task builds files and a consumer task sends them through a small bounded buffer. Each
 * PreparedPrintJob carries the shared state: its phase, how many copies were sent, and the
 * Uncertain flag that blocks resending after a failed submission. PrintProgress.Apply updates
 * PrintTicket objects under their lock, and Describe reads locked snapshots of them to pick one
 * stage and build the progress text.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Drawing;
using System.Linq;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace ZenteVel {
public static class PrintBatch {
    /// <summary>
    /// Only enabled jobs get a queue entry, and each starts in the "pending" phase, so Stream never
    /// sees disabled jobs.
    /// </summary>
    public static List<PreparedPrintJob> CreateQueue(Order order) { return order.Jobs.Where(j => j.Enabled).Select(j => new PreparedPrintJob { Source = j, State = "بانتظار التجهيز", Phase = "pending" }).ToList(); }
    public static void PrepareOne(PreparedPrintJob job, int index, string directory, Func<bool> cancelled) {
        // The job is wrapped in a one-job Order so that the source-readiness check covers only
        // this file. The same check runs again after the build, so a source that changes mid-build
        // fails the job instead of leaving it ready.
        Subscription.RequireActive(); if (cancelled()) throw new OperationCanceledException(); job.Phase = "preparing"; job.Error = string.Empty; job.Notify(); Order source = new Order { Jobs = new List<Job> { job.Source } };
        Reports.RequireSourcesReady(source); PrintSource.EnsurePdf(job.Source, cancelled); if (cancelled()) throw new OperationCanceledException(); Directory.CreateDirectory(directory);
        // The file name is the zero-based index plus one, padded to four digits: index 0 becomes
        // 0001.pdf.
        string path = Path.Combine(directory, (index + 1).ToString("D4") + ".pdf"); int actual = PdfEngine.Build(job.Source.Result.PdfPath, Ranges.PdfIndices(job.Source), job.Source.Options, path, true); Metrics m = Calc.For(job.Source);
        // A duplex job with an odd face count expects one extra blank face so the back of the last
        // sheet is filled. For example, 5 faces duplex expects 6, while 5 faces single-sided
        // expects 5. On a mismatch the job is never marked prepared.
        long expected = m.FacesPerCopy + (job.Source.Options.Duplex && m.FacesPerCopy % 2 == 1 ? 1 : 0); if (actual != expected) throw new UserError("عدد أوجه ملف الطباعة لا يطابق الحساب للملف " + job.Source.Name + ".");
        // Prepared and the "ready" phase are set only after the second readiness check passes.
        Reports.RequireSourcesReady(source); job.PdfPath = path; job.PdfFaces = actual; job.PageSize = PdfEngine.Size(path, 0); job.Prepared = true; job.Phase = "ready"; job.Notify(); }
    internal static void ValidatePrintSettings(Order order) {
        List<Job> enabled = order.Jobs.Where(job => job.Enabled).ToList(); if (enabled.Count == 0) throw new UserError("حدد ملفًا واحدًا على الأقل للطباعة.");
        // Jobs are checked in order, and the first invalid option or unconfigured or invalid price
        // book throws.
        foreach (Job job in enabled) { job.Options.Validate(); PriceBook prices = order.PricesFor(job); if (!prices.Configured) throw new UserError("اضبط أسعار " + PageGroups.Label(PageGroups.Kind(job)) + " قبل الطباعة."); prices.Validate(); }
    }
    /// <summary>
    /// Pipeline send: prepare, when given, replaces PrepareOne as the builder. Jobs that already
    /// have every copy sent are skipped, and files that are missing are rebuilt.
    /// </summary>
    public static void Stream(Order order, string printer, IPrintBackend backend, IList<PreparedPrintJob> jobs, string directory, Func<bool> cancelled, Action<PreparedPrintJob> changed, Action<PreparedPrintJob, int, string, Func<bool>> prepare = null) {
        // Every job is checked against the printer's capabilities before any file is built, so one
        // unsupported option stops the whole batch up front.
        Subscription.RequireActive(); ValidatePrintSettings(order); PrinterInfo profile = backend.Inspect(printer);
        foreach (PreparedPrintJob job in jobs) {
        job.Changed = changed;
        if (job.Uncertain) throw new UserError("راجع النسخة المتعثرة قبل إعادة إرسالها.");
        if (job.Source.Options.Duplex && !profile.Duplex) throw new UserError("الطابعة لا تدعم الوجهين التلقائي.");
        if (job.Source.Options.Color && !profile.Color) throw new UserError("الطابعة لا تدعم الطباعة الملونة المطلوبة.");
        if (!profile.Papers.Contains(job.Source.Options.Paper)) throw new UserError("مقاس الورق غير مدعوم للملف " + job.Source.Name);
        } Directory.CreateDirectory(directory); Exception preparationError = null;
        using (CancellationTokenSource stopping = new CancellationTokenSource()) {
        // With a capacity of 2, the producer can be at most two prepared jobs ahead of the
        // consumer. Add blocks until a slot frees up or stopping is cancelled.
        using (BlockingCollection<PreparedPrintJob> ready = new BlockingCollection<PreparedPrintJob>(2)) {
        // stop combines the caller's cancellation with the internal one, so a consumer that ends
        // early also halts preparation.
        Func<bool> stop = () => cancelled() || stopping.IsCancellationRequested;
        // A preparation error marks only that job as "error", and the loop moves on to the next
        // job. Cancellation puts the phase back and ends the loop. CompleteAdding in finally lets
        // the consumer's enumeration finish.
        var producer = Task.Factory.StartNew(() => { try { for (int i = 0; i < jobs.Count && !stop(); i++) { PreparedPrintJob job = jobs[i]; if (job.SentCopies >= job.Source.Options.Copies) continue; try { if (!job.Prepared || !File.Exists(job.PdfPath)) (prepare ?? PrepareOne)(job, i, directory, stop); if (stop()) return; ready.Add(job, stopping.Token); } catch (OperationCanceledException) { job.Phase = job.Prepared ? "ready" : "pending"; job.Notify(); return; } catch (Exception exception) { job.Phase = "error"; job.Error = exception.Message; job.Notify(); if (preparationError == null) preparationError = exception; } } } finally { ready.CompleteAdding(); } }, TaskCreationOptions.LongRunning);
        // Jobs are sent one at a time. After a job becomes Uncertain, nothing more goes to the
        // printer. The finally block cancels stopping, which releases a producer blocked in Add
        // and ends its loop.
        var consumer = Task.Factory.StartNew(() => { try { foreach (PreparedPrintJob readyJob in ready.GetConsumingEnumerable(stopping.Token)) { if (stop()) break; Send(new[] { readyJob }, printer, backend, stop, changed); if (readyJob.Uncertain) break; } } catch (OperationCanceledException) { } finally { stopping.Cancel(); } }, TaskCreationOptions.LongRunning);
        Task.WaitAll(producer, consumer); }}
        // This is raised only after both tasks finish, so the jobs that prepared correctly have
        // already been sent.
        if (preparationError != null) throw new UserError("تعذر تجهيز أحد الملفات. راجع حالته في الجدول. استمر تجهيز بقية الملفات وإرسالها. " + preparationError.Message);
    }
    /// <summary>
    /// All-or-nothing preparation: totals, source readiness and printer capabilities are checked
    /// first, then every enabled job gets a file numbered by its position among the enabled jobs.
    /// </summary>
    public static List<PreparedPrintJob> Prepare(Order order, string printer, IPrintBackend backend, string directory, Func<bool> cancelled, Action<string> progress) {
        Subscription.RequireActive(); Totals totals = Calc.Sum(order); if (!totals.Complete) throw new UserError(totals.Problem); Reports.RequireSourcesReady(order); PrinterInfo profile = backend.Inspect(printer);
        foreach (Job job in order.Jobs.Where(j => j.Enabled)) {
            if (job.Options.Duplex && !profile.Duplex) throw new UserError("الطابعة " + printer + " لا تعلن دعم الوجهين التلقائي. غيّر الطابعة أو اختر وجهًا واحدًا.");
            if (job.Options.Color && !profile.Color) throw new UserError("هناك ملف محدد للطباعة الملونة، والطابعة المختارة لا تدعم اللون.");
            if (!profile.Papers.Contains(job.Options.Paper)) throw new UserError("الطابعة لا تعلن دعم " + job.Options.Paper + " المطلوب للملف " + job.Name + ".");
        }
        Directory.CreateDirectory(directory); var prepared = new List<PreparedPrintJob>(); int sequence = 0;
        // Any failure, cancellation included, deletes the whole output directory and rethrows.
        // Errors from the delete are swallowed so the original exception is the one that
        // propagates.
        try {
            foreach (Job job in order.Jobs.Where(j => j.Enabled)) {
                if (cancelled()) throw new OperationCanceledException();
                progress("تجهيز " + job.Name); PrintSource.EnsurePdf(job, cancelled); string path = Path.Combine(directory, (++sequence).ToString("D4") + ".pdf");
                int actual = PdfEngine.Build(job.Result.PdfPath, Ranges.PdfIndices(job), job.Options, path, true); Metrics m = Calc.For(job);
                long expected = m.FacesPerCopy + (job.Options.Duplex && m.FacesPerCopy % 2 == 1 ? 1 : 0); if (actual != expected) throw new UserError("عدد أوجه ملف الطباعة لا يطابق الحساب للملف " + job.Name + ".");
                prepared.Add(new PreparedPrintJob { Source = job, PdfPath = path, PdfFaces = actual, PageSize = PdfEngine.Size(path, 0), Prepared = true });
            }
            // Sources are checked again after every file is built, so a change during preparation
            // discards the whole set.
            Reports.RequireSourcesReady(order); return prepared;
        } catch { try { Directory.Delete(directory, true); } catch { } throw; }
    }
    /// <summary>
    /// Copies are sent one per Submit call with a one-based copy number. SentCopies grows only
    /// after Submit returns, so a later call resumes at the first unsent copy. A failed submit
    /// marks the job Uncertain and returns, which skips the remaining jobs. Later Send or Stream
    /// calls then refuse that job.
    /// </summary>
    public static void Send(IList<PreparedPrintJob> jobs, string printer, IPrintBackend backend, Func<bool> cancelled, Action<PreparedPrintJob> changed) {
        foreach (PreparedPrintJob job in jobs) {
            if (job.Uncertain) throw new UserError("راجع النسخة التي تعذر إرسالها من " + job.Source.Name + " قبل استكمالها.");
            while (job.SentCopies < job.Source.Options.Copies) {
                // Cancellation between copies returns quietly and keeps the copies already sent.
                if (cancelled()) { job.State = "توقف قبل الإرسال"; job.Phase = job.Prepared ? "ready" : "pending"; changed(job); return; }
                Subscription.RequireActive(); job.State = "جارٍ إرسال النسخة " + (job.SentCopies + 1) + " / " + job.Source.Options.Copies; job.Phase = "sending"; job.Changed = changed; changed(job);
                try { backend.Submit(job, printer, job.SentCopies + 1, cancelled); job.SentCopies++; job.Phase = "sent"; job.State = "أُرسلت " + job.SentCopies + " / " + job.Source.Options.Copies + " نسخة"; changed(job); }
                catch (Exception exception) { job.Uncertain = true; job.Phase = "error"; job.Error = exception.Message; job.State = "راجع الطابعة قبل إعادة النسخة"; changed(job); return; }
            }
        }
    }
}

public sealed class PrintOptions {
    public int Nup { get; set; } public bool Duplex { get; set; } public int Copies { get; set; } public string Range { get; set; }
    public string Paper { get; set; } public bool Color { get; set; } public bool PageBorder { get; set; } public string Orientation { get; set; }
    public bool RightToLeft { get; set; } public bool IncludeHidden { get; set; } public bool BottomToTop { get; set; }
    public bool ColumnMajor { get; set; } public string DuplexEdge { get; set; } public string TwoPageLayout { get; set; } public decimal MarginMm { get; set; }
    /// <summary>
    /// The defaults are one page per face, duplex on the long edge, one copy, A4, a 5 mm margin and
    /// right-to-left.
    /// </summary>
    public PrintOptions() { Nup = 1; Duplex = true; Copies = 1; Range = string.Empty; Paper = "A4"; Orientation = "auto"; RightToLeft = true; MarginMm = 5; DuplexEdge = "long"; TwoPageLayout = "auto"; }
    public PrintOptions Clone() { return Json.Copy(this); }
    /// <summary>
    /// The checks run in order, and the first failure throws. Range, Color and the layout booleans
    /// are not checked here.
    /// </summary>
    public void Validate() {
        if (!new[] { 1, 2, 4, 6, 9 }.Contains(Nup)) throw new UserError("اختر 1 أو 2 أو 4 أو 6 أو 9 صفحات في الوجه.");
        if (Copies < 1 || Copies > 100000) throw new UserError("عدد النسخ يجب أن يكون من 1 إلى 100000.");
        if (Paper != "A4" && Paper != "A3") throw new UserError("مقاس الورق غير صالح.");
        if (Orientation != "auto" && Orientation != "portrait" && Orientation != "landscape") throw new UserError("اتجاه الورق غير صالح.");
        if (MarginMm < 0 || MarginMm > 30) throw new UserError("الهامش يجب أن يكون من 0 إلى 30 ملم.");
        if (DuplexEdge != "long" && DuplexEdge != "short") throw new UserError("اختر حافة دوبلكس طويلة أو قصيرة.");
        if (TwoPageLayout != "auto" && TwoPageLayout != "horizontal" && TwoPageLayout != "vertical") throw new UserError("توزيع الصفحتين غير صالح.");
    } }
public sealed class PrintTicket {
    /// <summary>
    /// Sync guards every field. The token is a new GUID without hyphens, matched later against the
    /// spooler's document name.
    /// </summary>
    public readonly object Sync = new object(); public string Token = Guid.NewGuid().ToString("N"); public string DocumentName = string.Empty; public int Copy;
    public uint JobId; public PrintStage Stage = PrintStage.Sending; public int PagesPrinted; public int TotalPages; public int Position;
    public string Detail = string.Empty; public int FacesSent; public bool SubmissionComplete; public bool Missing; public bool Superseded;
    /// <summary>
    /// The copy is shallow and taken under the lock, so a reader sees fields from one consistent
    /// moment.
    /// </summary>
    public PrintTicket Snapshot() { lock (Sync) return (PrintTicket)MemberwiseClone(); } }
/// <summary>
/// Found defaults to true, so only an explicit false counts as the job being absent from the
/// spooler.
/// </summary>
public sealed class SpoolSnapshot { public uint JobId; public string DocumentName; public uint Flags; public int PagesPrinted; public int TotalPages; public int Position; public string Detail; public string Error; public bool Found = true; }
public sealed class PrintView { public PrintStage Stage; public string ShortState; public string State; public string Progress; }
public static class PrintProgress {
    /// <summary>
    /// Cases are checked in order. A superseded or completed ticket never changes again. A lookup
    /// error marks it unconfirmed without touching the counters. A record that is not found is
    /// ignored until submission is complete. A record whose id or document prefix differs from the
    /// ticket is rejected.
    /// </summary>
    public static void Apply(PrintTicket ticket, SpoolSnapshot record) {
        lock (ticket.Sync) {
            if (ticket.Superseded || ticket.Stage == PrintStage.Completed) return;
            if (!string.IsNullOrEmpty(record.Error)) { ticket.Stage = PrintStage.Unconfirmed; ticket.Detail = "تعذرت متابعة الحالة مؤقتًا: " + record.Error; return; }
            if (!record.Found) {
                if (!ticket.SubmissionComplete) return; ticket.Missing = true; ticket.Stage = PrintStage.Unconfirmed;
                ticket.Detail = "خرجت المهمة من طابور ويندوز دون تأكيد الطباعة؛ قد تكون انتهت أو أُلغيت. راجع الورق."; return;
            }
            if (record.JobId != ticket.JobId || string.IsNullOrEmpty(record.DocumentName) || !record.DocumentName.StartsWith("Rallerix-" + ticket.Token, StringComparison.Ordinal)) {
                ticket.Stage = PrintStage.Unconfirmed; ticket.Detail = "هوية مهمة ويندوز لا تطابق هذا الملف؛ لا يمكن اعتماد حالة مهمة أخرى."; return;
            }
            // PagesPrinted never decreases, and negative reports are clamped to 0, so a lower late
            // report cannot undo progress.
            ticket.PagesPrinted = Math.Max(ticket.PagesPrinted, Math.Max(0, record.PagesPrinted)); ticket.TotalPages = Math.Max(0, record.TotalPages);
            ticket.Position = Math.Max(0, record.Position); ticket.Detail = record.Detail ?? string.Empty; uint flags = record.Flags;
            // The first matching flag wins. A ticket also completes when the printed pages reach a
            // positive total, for example 6 of 6. A total of 0 never completes by count.
            if ((flags & 0x00000080U) != 0 || (ticket.TotalPages > 0 && ticket.PagesPrinted >= ticket.TotalPages)) ticket.Stage = PrintStage.Completed;
            else if ((flags & 0x00000004U) != 0 || (flags & 0x00000100U) != 0) ticket.Stage = PrintStage.Cancelled;
            else if ((flags & 0x00000040U) != 0) ticket.Stage = PrintStage.PaperOut;
            else if ((flags & 0x00000020U) != 0) ticket.Stage = PrintStage.Offline;
            else if ((flags & 0x00000001U) != 0) ticket.Stage = PrintStage.Paused;
            else if ((flags & 0x00000002U) != 0 || (flags & 0x00000200U) != 0 || (flags & 0x00000400U) != 0) ticket.Stage = PrintStage.Failed;
            else if ((flags & 0x00000010U) != 0) ticket.Stage = PrintStage.Printing;
            else if ((flags & 0x00001000U) != 0) { ticket.Stage = PrintStage.Unconfirmed; ticket.Detail = "تم الإرسال للجهاز؛ ويندوز لم يؤكد خروج الورق بعد."; }
            else if ((flags & 0x00004008U) != 0) ticket.Stage = PrintStage.Sending;
            else ticket.Stage = PrintStage.Queued;
        }
    }

    public static PrintView Describe(PreparedPrintJob job) {
        // Superseded tickets are excluded. A manual confirmation counts every copy as done.
        List<PrintTicket> tickets = job.TicketSnapshot().Select(t => t.Snapshot()).Where(t => !t.Superseded).ToList(); int done = job.ManuallyConfirmed ? job.Source.Options.Copies : tickets.Count(t => t.Stage == PrintStage.Completed); long faces = tickets.Sum(t => (long)t.PagesPrinted);
        // Completion requires all copies sent, one ticket per copy, and every ticket completed.
        // For example, with 3 copies sent and 2 of 3 tickets completed, the stage falls through to
        // the ticket checks below. Otherwise the first matching condition below wins, with printer
        // problems ranked above normal progress.
        PrintStage stage; if (job.ManuallyConfirmed || (job.SentCopies >= job.Source.Options.Copies && tickets.Count == job.Source.Options.Copies && done == tickets.Count)) stage = PrintStage.Completed;
        else if (job.Uncertain || job.Phase == "error") stage = PrintStage.Failed; else if (tickets.Any(t => t.Stage == PrintStage.PaperOut)) stage = PrintStage.PaperOut; else if (tickets.Any(t => t.Stage == PrintStage.Offline)) stage = PrintStage.Offline;
        else if (tickets.Any(t => t.Stage == PrintStage.Paused)) stage = PrintStage.Paused; else if (tickets.Any(t => t.Stage == PrintStage.Failed)) stage = PrintStage.Failed;
        else if (tickets.Any(t => t.Stage == PrintStage.Printing)) stage = PrintStage.Printing; else if (job.Phase == "preparing") stage = PrintStage.Preparing; else if (job.Phase == "sending" || tickets.Any(t => t.Stage == PrintStage.Sending)) stage = PrintStage.Sending;
        else if (tickets.Any(t => t.Stage == PrintStage.Queued)) stage = PrintStage.Queued; else if (tickets.Any(t => t.Stage == PrintStage.Cancelled)) stage = PrintStage.Cancelled;
        else if (job.SentCopies >= job.Source.Options.Copies) stage = PrintStage.Unconfirmed; else if (job.Phase == "ready" || job.Prepared) stage = PrintStage.Ready; else stage = PrintStage.Pending;
        // The detail is the first non-empty ticket detail, falling back to the job's error.
        string label = Label(stage); string detail = tickets.Select(t => t.Detail).FirstOrDefault(d => !string.IsNullOrEmpty(d)) ?? job.Error;
        if (stage == PrintStage.Completed) detail = job.ManuallyConfirmed ? "أكّد المستخدم خروج الورق." : "اكتملت حسب طابور ويندوز وتعريف الطابعة.";
        // The face count is the sum of PagesPrinted across tickets and appears only when positive.
        string progress = "أُرسلت " + job.SentCopies + "/" + job.Source.Options.Copies + " نسخة · مكتملة " + done; if (faces > 0) progress += " · أوجه أبلغ عنها التعريف: " + faces;
    else if (job.SentCopies > 0 && stage != PrintStage.Completed) progress += " · تقدم الأوجه غير متاح من التعريف";
        // The queue position comes from the first queued ticket that reports a positive position.
        PrintTicket active = tickets.FirstOrDefault(t => t.Stage == PrintStage.Queued && t.Position > 0); if (active != null) progress += " · الدور في ويندوز: " + active.Position;
        return new PrintView { Stage = stage, ShortState = label, State = label + (string.IsNullOrEmpty(detail) ? string.Empty : " — " + detail), Progress = progress };
    }
    /// <summary>
    /// Any stage without its own case, such as Pending, gets the default label.
    /// </summary>
    public static string Label(PrintStage stage) { switch (stage) {
        case PrintStage.Preparing: return "جارٍ التجهيز"; case PrintStage.Ready: return "جاهز للإرسال"; case PrintStage.Sending: return "جارٍ الإرسال"; case PrintStage.Queued: return "بانتظار الطابعة";
        case PrintStage.Printing: return "جارٍ الطباعة"; case PrintStage.Completed: return "مكتمل"; case PrintStage.Unconfirmed: return "الطباعة غير مؤكدة"; case PrintStage.Paused: return "الطابعة متوقفة";
        case PrintStage.Offline: return "الطابعة غير متصلة"; case PrintStage.PaperOut: return "الورق نفد"; case PrintStage.Failed: return "تحتاج مراجعة"; case PrintStage.Cancelled: return "أُلغيت في ويندوز"; default: return "بانتظار التجهيز"; } }
    }
}
