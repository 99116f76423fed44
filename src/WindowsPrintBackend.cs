/*
 * Prints prepared jobs through the Windows spooler and tracks them afterwards. Submit sets paper,
 * orientation, colour and duplex on a PrintDocument with one copy, then hands the copy number to
 * the native submitter. Poll reads the printer queue once through winspool. It matches each
 * ticket's job id to a queue entry, a not-found record, or the shared read error, and passes each
 * record to PrintProgress.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing.Printing;
using System.Linq;
using System.Runtime.InteropServices;

namespace ZenteVel
{
    public enum PrintStage { Pending, Preparing, Ready, Sending, Queued, Printing, Completed, Unconfirmed, Paused, Offline, PaperOut, Failed, Cancelled }

    public interface IPrintBackend
    {
        PrinterInfo Inspect(string printer);
        void Submit(PreparedPrintJob job, string printer, int copy, Func<bool> cancelled);
    }

    public interface IPrintJobMonitor
    {
        void Poll(string printer, IList<PreparedPrintJob> jobs);
    }

    /// <summary>الطباعة عبر طابور ويندوز: نسخة واحدة في كل مهمة، ومتابعة المهام من EnumJobs.</summary>
    public sealed class WindowsPrintBackend : IPrintBackend, IPrintJobMonitor
    {
        /// <summary>
        /// The fields mirror the spooler's level-1 job record in order and type. Reordering them
        /// would misread every entry in the buffer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct JobInfo1
        {
            public uint JobId;
            public string PrinterName, MachineName, UserName, Document, Datatype, StatusText;
            public uint Status, Priority, Position, TotalPages, PagesPrinted;
            public ushort Year, Month, DayOfWeek, Day, Hour, Minute, Second, Milliseconds; // SYSTEMTIME Submitted
        }

        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool OpenPrinter(string name, out IntPtr printer, IntPtr defaults);
        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool ClosePrinter(IntPtr printer);
        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool EnumJobs(IntPtr printer, uint first, uint count, uint level, IntPtr jobs, uint size, out uint needed, out uint returned);

        private static PaperSize Paper(PrinterSettings settings, string paper)
        {
            // Any value other than "A3" selects A4. The result is null when the printer reports no
            // paper of that kind.
            PaperKind kind = paper == "A3" ? PaperKind.A3 : PaperKind.A4;
            return settings.PaperSizes.Cast<PaperSize>().FirstOrDefault(size => size.Kind == kind);
        }

        public PrinterInfo Inspect(string printer)
        {
            PrinterSettings settings = new PrinterSettings { PrinterName = printer };
            // An invalid printer name fails with a user-facing error before any capability is
            // read.
            if (!settings.IsValid) throw new UserError("الطابعة " + printer + " غير متاحة. اختر طابعة مثبتة.");
            PrinterInfo info = new PrinterInfo { Name = printer, Duplex = settings.CanDuplex, Color = settings.SupportsColor };
            foreach (string paper in new[] { "A4", "A3" }) if (Paper(settings, paper) != null) info.Papers.Add(paper);
            return info;
        }

        public void Submit(PreparedPrintJob job, string printer, int copy, Func<bool> cancelled)
        {
            PrintOptions o = job.Source.Options;
            using (PrintDocument document = new PrintDocument())
            {
                document.PrinterSettings.PrinterName = printer;
                // Values assigned after this call replace any it set for the same properties.
                PrinterProperties.Apply(document, printer);
                // Copies stays at one because each copy is sent as a separate job, identified by
                // the copy argument.
                document.PrinterSettings.Copies = 1;
                PaperSize paper = Paper(document.PrinterSettings, o.Paper);
                if (paper == null) throw new UserError("الطابعة لا تعلن دعم " + o.Paper + " المطلوب للملف " + job.Source.Name + ".");
                document.DefaultPageSettings.PaperSize = paper;
                // Landscape is chosen only when the page is strictly wider than tall. A square
                // page prints portrait.
                document.DefaultPageSettings.Landscape = job.PageSize.Width > job.PageSize.Height;
                document.DefaultPageSettings.Color = o.Color;
                // With duplex off the output is simplex. The edge value "short" selects
                // Horizontal, and any other value selects Vertical.
                document.PrinterSettings.Duplex = !o.Duplex ? Duplex.Simplex : o.DuplexEdge == "short" ? Duplex.Horizontal : Duplex.Vertical;
                PreparedPrinterMode.Apply(document);
                NativePrintDocument.Submit(document, job, copy, cancelled);
            }
        }

        public void Poll(string printer, IList<PreparedPrintJob> jobs)
        {
            // On other platforms tickets are left untouched.
            if (Environment.OSVersion.Platform != PlatformID.Win32NT) return;
            Dictionary<uint, SpoolSnapshot> queue = null;
            string error = null;
            try { queue = Queue(printer); }
            catch (Exception ex) { error = ex.Message; }
            foreach (PreparedPrintJob job in jobs)
            {
                foreach (PrintTicket ticket in job.TicketSnapshot())
                {
                    SpoolSnapshot record;
                    if (error != null) record = new SpoolSnapshot { JobId = ticket.JobId, Error = error };
                    else if (!queue.TryGetValue(ticket.JobId, out record)) record = new SpoolSnapshot { JobId = ticket.JobId, Found = false };
                    PrintProgress.Apply(ticket, record);
                }
            }
        }

        private static Dictionary<uint, SpoolSnapshot> Queue(string printer)
        {
            IntPtr handle;
            if (!OpenPrinter(printer, out handle, IntPtr.Zero)) throw new Win32Exception(Marshal.GetLastWin32Error());
            try
            {
                for (int attempt = 0; ; attempt++)
                {
                    uint needed, returned;
                    Dictionary<uint, SpoolSnapshot> result = new Dictionary<uint, SpoolSnapshot>();
                    // The first call, with no buffer, only reports the byte size needed. Its
                    // return value is ignored, and a size of zero means the queue is empty.
                    EnumJobs(handle, 0, uint.MaxValue, 1, IntPtr.Zero, 0, out needed, out returned);
                    if (needed == 0) return result;
                    IntPtr buffer = Marshal.AllocHGlobal((int)needed);
                    try
                    {
                        if (!EnumJobs(handle, 0, uint.MaxValue, 1, buffer, needed, out needed, out returned))
                        {
                            int code = Marshal.GetLastWin32Error();
                            // Attempts 0, 1 and 2 retry, so at most four filled calls are made
                            // before this error is thrown.
                            if (code == 122 && attempt < 3) continue; // تغير الطابور بين الاستدعاءين
                            throw new Win32Exception(code);
                        }
                        // Entries are laid out back to back, so entry i starts at i times the
                        // marshalled struct size.
                        int size = Marshal.SizeOf(typeof(JobInfo1));
                        for (int i = 0; i < returned; i++)
                        {
                            JobInfo1 info = (JobInfo1)Marshal.PtrToStructure(new IntPtr(buffer.ToInt64() + i * size), typeof(JobInfo1));
                            // Strings are copied into managed memory here, so the buffer can be
                            // freed afterwards. A repeated job id keeps the last entry.
                            result[info.JobId] = new SpoolSnapshot { JobId = info.JobId, DocumentName = info.Document, Flags = info.Status, PagesPrinted = (int)info.PagesPrinted, TotalPages = (int)info.TotalPages, Position = (int)info.Position, Detail = info.StatusText };
                        }
                        return result;
                    }
                    finally { Marshal.FreeHGlobal(buffer); }
                }
            }
            finally { ClosePrinter(handle); }
        }
    }
}
