/*
 * Prepares and sends an order's print jobs in the background and then follows them through the
 * Windows print queue in a grid. The constructor builds one row per job from
 * PrintBatch.CreateQueue, tags each row with its job and points each job's Changed callback at
 * QueueChanged. Once the form is shown, RunQueue streams the batch on a worker thread while a
 * one-second timer runs Poll, which refreshes status only when the backend also implements
 * IPrintJobMonitor. QueueChanged moves back to the UI thread, repaints the job's row, raises
 * JobStatusChanged and refreshes the summary and confirm button. Stop, resume and closing
 * coordinate through the running and cancelled flags.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ZenteVel
{
    public sealed class PrintQueueDialog : Form
    {
        readonly Order order;
        readonly string printer;
        readonly IPrintBackend backend;
        /// <summary>
        /// Optional preparation callback, handed unchanged to PrintBatch.Stream on each run; it may
        /// be null.
        /// </summary>
        readonly Action<PreparedPrintJob, int, string, Func<bool>> prepareSource;
        readonly List<PreparedPrintJob> jobs;
        /// <summary>
        /// Per-dialog working folder under the cache, deleted when the form closes.
        /// </summary>
        readonly string folder;
        readonly DataGridView grid;
        readonly Label status;
        readonly Button stop;
        readonly Button resume;
        readonly Button close;
        readonly Button confirm;
        readonly System.Windows.Forms.Timer monitor;
        public event Action<PreparedPrintJob> JobStatusChanged;
        /// <summary>
        /// Volatile because the worker thread reads it through the () =&gt; cancelled delegate
        /// passed to PrintBatch.Stream, while UI handlers write it.
        /// </summary>
        volatile bool cancelled;
        /// <summary>
        /// Set to false on FormClosed so late callbacks from the worker or poller stop touching
        /// controls.
        /// </summary>
        bool alive = true;
        bool running;
        /// <summary>
        /// Keeps timer ticks from starting a second backend poll while one is still awaiting.
        /// </summary>
        bool monitorBusy;
        /// <summary>
        /// While true, QueueChanged skips the summary and confirm refresh so a full-batch repaint
        /// recomputes them once at the end.
        /// </summary>
        bool refreshingBatch;
        /// <summary>
        /// Shown under the summary line; RunQueue clears it at the start of each run and failures
        /// from a run or a poll set it.
        /// </summary>
        string lastError = string.Empty;
        public PrintQueueDialog(Order snapshot, string printerName, IPrintBackend printBackend = null, Action<PreparedPrintJob, int, string, Func<bool>> prepare = null)
        {
            prepareSource = prepare;
            order = snapshot;
            printer = printerName;
            backend = printBackend ?? new WindowsPrintBackend();
            jobs = PrintBatch.CreateQueue(order);
            // The "N" format gives 32 hex digits with no dashes, so every dialog writes into its
            // own folder.
            folder = Path.Combine(AppPaths.Cache, "print-" + Guid.NewGuid().ToString("N"));
            Text = "طابور الطباعة والمتابعة — " + printer;
            Theme.Form(this, 1040, 580);
            MinimumSize = new System.Drawing.Size(820, 460);
            TableLayoutPanel layout = new TableLayoutPanel() { Dock = DockStyle.Fill, Padding = new Padding(14), ColumnCount = 1, RowCount = 4 };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 64F));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 45F));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 50F));
            status = new Label() { Dock = DockStyle.Fill, ForeColor = Theme.Teal, Text = "بدء تجهيز الملفات وإرسال الجاهز مباشرة…" };
            layout.Controls.Add(status, 0, 0);
            grid = new DataGridView() { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false, RowHeadersVisible = false, BackgroundColor = System.Drawing.Color.White, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.DisplayedCells, SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = true, EnableHeadersVisualStyles = false, GridColor = Theme.Line, BorderStyle = BorderStyle.None };
            grid.ColumnHeadersDefaultCellStyle.BackColor = System.Drawing.Color.FromArgb(230, 240, 241);
            grid.ColumnHeadersDefaultCellStyle.ForeColor = Theme.Ink;
            grid.ColumnHeadersDefaultCellStyle.Font = Theme.Font(10F, System.Drawing.FontStyle.Bold);
            grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            grid.ColumnHeadersHeight = 34;
            grid.DefaultCellStyle.WrapMode = DataGridViewTriState.True;
            grid.DefaultCellStyle.Padding = new Padding(4);
            grid.RowTemplate.MinimumHeight = 46;
            grid.Columns.Add("name", "الملف");
            grid.Columns["name"].FillWeight = 30F;
            grid.Columns.Add("copies", "النسخ");
            grid.Columns["copies"].FillWeight = 7F;
            grid.Columns.Add("state", "الحالة");
            grid.Columns["state"].FillWeight = 25F;
            grid.Columns.Add("progress", "التقدم");
            grid.Columns["progress"].FillWeight = 38F;
            foreach (PreparedPrintJob item in jobs)
            {
                var rowIndex = grid.Rows.Add(item.Source.Name, item.Source.Options.Copies, "بانتظار التجهيز", "—");
                grid.Rows[rowIndex].Tag = item;
                // Every change a job reports, from any thread, is routed into QueueChanged.
                item.Changed = QueueChanged;
            }
            layout.Controls.Add(grid, 0, 1);
            layout.Controls.Add(new Label() { Dock = DockStyle.Fill, ForeColor = Theme.Muted, Text = "تُجهّز الملفات ويُرسل الجاهز بالتزامن. حالة الطباعة وعدد الأوجه حسب طابور ويندوز والتعريف؛ الإرسال وحده لا يؤكد خروج الورق." }, 0, 2);
            FlowLayoutPanel actions = new FlowLayoutPanel() { Dock = DockStyle.Fill, WrapContents = false };
            stop = Theme.Button("إيقاف إرسال الباقي", false);
            resume = Theme.Button("استكمال غير المرسل", true);
            // Resume stays disabled until a run ends with at least one job still short of its
            // copies.
            resume.Enabled = false;
            confirm = Theme.Button("تأكيد خروج الورق", false);
            confirm.Enabled = false;
            close = Theme.Button("إغلاق المتابعة", false);
            actions.Controls.Add(stop);
            actions.Controls.Add(resume);
            actions.Controls.Add(confirm);
            actions.Controls.Add(close);
            layout.Controls.Add(actions, 0, 3);
            Controls.Add(layout);
            // Stop only raises the flag; the worker sees it on its next check, and jobs already
            // sent stay in the Windows queue.
            stop.Click += delegate { cancelled = true; status.Text = "جارٍ إيقاف التجهيز والإرسال؛ المهام المرسلة تُدار من طابور ويندوز."; };
            resume.Click += delegate
            {
                // An uncertain job may have partly printed, so resuming it needs the user to
                // confirm first; answering anything but Yes aborts the whole resume.
                if (jobs.Any(job => job.Uncertain))
                {
                    if (MessageBox.Show(this, "قد تكون النسخة المتعثرة طبعت بعض الصفحات. هل راجعت الورق وطابور ويندوز وتريد إعادة هذه النسخة؟", "مراجعة النسخة المتعثرة", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                    foreach (PreparedPrintJob job in jobs.Where(j => j.Uncertain))
                    {
                        // Supersedes only the tickets of the copy after the last fully sent one,
                        // e.g. SentCopies 2 marks tickets with Copy 3; each flag is set under that
                        // ticket's Sync lock.
                        foreach (PrintTicket ticket in job.TicketSnapshot().Where(t => t.Copy == job.SentCopies + 1)) lock (ticket.Sync) ticket.Superseded = true;
                        job.Uncertain = false;
                        // Sends the job back to "ready" if its file is already prepared, otherwise
                        // to "pending", so the next run starts it again.
                        job.Phase = job.Prepared ? "ready" : "pending";
                        job.Error = string.Empty;
                    }
                }
                // RunQueue ignores the click if a run is still active.
                RunQueue();
            };
            confirm.Click += delegate
            {
                foreach (DataGridViewRow row in grid.SelectedRows)
                {
                    PreparedPrintJob job = row.Tag as PreparedPrintJob;
                    // Only jobs whose copies were all sent and whose stage is still Unconfirmed
                    // can be confirmed by hand.
                    if (job != null && job.SentCopies >= job.Source.Options.Copies && PrintProgress.Describe(job).Stage == PrintStage.Unconfirmed)
                    {
                        job.ManuallyConfirmed = true;
                        QueueChanged(job);
                    }
                }
            };
            grid.SelectionChanged += delegate { UpdateConfirm(); };
            grid.CellDoubleClick += delegate (object sender, DataGridViewCellEventArgs e)
            {
                // Double-clicking the header row gives RowIndex -1, which has no job behind it.
                if (e.RowIndex < 0) return;
                PrintView view = PrintProgress.Describe((PreparedPrintJob)grid.Rows[e.RowIndex].Tag);
                MessageBox.Show(this, view.State + Environment.NewLine + view.Progress, "تفاصيل متابعة الملف", MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1, MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading);
            };
            close.Click += delegate { Close(); };
            monitor = new System.Windows.Forms.Timer() { Interval = 1000 };
            monitor.Tick += delegate { Poll(); };
            Shown += delegate
            {
                // Clearing the selection first leaves the confirm button disabled until the user
                // picks rows.
                grid.ClearSelection();
                // Paints every row from the jobs' current state now that the form is on screen.
                foreach (PreparedPrintJob job in jobs) QueueChanged(job);
                monitor.Start();
                RunQueue();
            };
            FormClosing += delegate (object sender, FormClosingEventArgs e)
            {
                // Closing is refused while a run is active; the request becomes a cancel and the
                // user must close again after the worker stops.
                if (running)
                {
                    e.Cancel = true;
                    cancelled = true;
                    status.Text = "انتظر اكتمال إيقاف التجهيز والإرسال…";
                }
            };
            FormClosed += delegate
            {
                // Cleared before anything else so any callback that still arrives returns early.
                alive = false;
                monitor.Stop();
                monitor.Dispose();
                // Detaching Changed stops worker callbacks from reaching this form after it is
                // gone.
                foreach (PreparedPrintJob job in jobs) job.Changed = null;
                // Only IOException is swallowed here; other failures from the delete propagate.
                try { if (Directory.Exists(folder)) Directory.Delete(folder, true); }
                catch (IOException) { }
            };
        }
        void QueueChanged(PreparedPrintJob job)
        {
            // Callbacks can arrive after the form is closed or disposed; they are dropped.
            if (!alive || IsDisposed) return;
            if (InvokeRequired)
            {
                // Calls from the worker or poller re-queue onto the UI thread without waiting; an
                // InvalidOperationException, such as when the window handle is not available,
                // drops the update.
                try { BeginInvoke(new Action(() => QueueChanged(job))); }
                catch (InvalidOperationException) { }
                return;
            }
            PrintView view = PrintProgress.Describe(job);
            // Finds the row by its Tag reference, a linear scan over the grid.
            DataGridViewRow row = grid.Rows.Cast <DataGridViewRow> (). FirstOrDefault(r => r.Tag == job);
            if (row != null)
            {
                row.Cells["state"].Value = view.ShortState;
                row.Cells["state"].ToolTipText = view.State;
                row.Cells["progress"].Value = view.Progress;
                row.Cells["progress"].ToolTipText = view.State;
                // Text colour by stage: teal when completed, blue when printing, red when failed
                // or cancelled, ink otherwise.
                row.DefaultCellStyle.ForeColor = view.Stage == PrintStage.Completed ? Theme.Teal : view.Stage == PrintStage.Printing ? System.Drawing.Color.FromArgb(22, 91, 164) : view.Stage == PrintStage.Failed || view.Stage == PrintStage.Cancelled ? Theme.Red : Theme.Ink;
                row.DefaultCellStyle.BackColor = view.Stage == PrintStage.Completed ? System.Drawing.Color.FromArgb(232, 246, 237) : view.Stage == PrintStage.Printing ? System.Drawing.Color.FromArgb(229, 240, 252) : view.Stage == PrintStage.Unconfirmed ? System.Drawing.Color.FromArgb(255, 248, 224) : System.Drawing.Color.White;
            }
            // Copying the delegate first means a handler removed between the null check and the
            // call is still safe to invoke.
            var handler = JobStatusChanged;
            if (handler != null) handler(job);
            if (!refreshingBatch)
            {
                UpdateSummary();
                UpdateConfirm();
            }
        }
        void UpdateSummary()
        {
            // A job counts as sent only when all its copies went out, e.g. three jobs with two
            // fully sent show "2/3".
            int sent = jobs.Count(j => j.SentCopies >= j.Source.Options.Copies);
            int completed = jobs.Count(j => PrintProgress.Describe(j).Stage == PrintStage.Completed);
            int printing = jobs.Count(j => PrintProgress.Describe(j).Stage == PrintStage.Printing);
            status.Text = "أُرسل " + sent.ToString() + "/" + jobs.Count.ToString() + " ملف · مكتمل " + completed.ToString() + " · جارٍ الطباعة " + printing.ToString() + (running ? " — تجهيز وإرسال الملفات مستمر…" : " — المتابعة حسب طابور ويندوز وتعريف الطابعة.") + (string.IsNullOrEmpty(lastError) ? string.Empty : Environment.NewLine + lastError);
        }
        void UpdateConfirm()
        {
            // Does nothing until the confirm button exists.
            if (confirm == null) return;
            // Enabled when any selected row holds a fully sent job still in the Unconfirmed stage,
            // the same rule the confirm click applies.
            confirm.Enabled = grid.SelectedRows.Cast <DataGridViewRow> (). Select(r => r.Tag as PreparedPrintJob).Any(j => j != null && j.SentCopies >= j.Source.Options.Copies && PrintProgress.Describe(j).Stage == PrintStage.Unconfirmed);
        }
        async void Poll()
        {
            IPrintJobMonitor tracking = backend as IPrintJobMonitor;
            // Returns at once without a tracking backend, during an active poll, or after close.
            if (tracking == null || monitorBusy || !alive) return;
            monitorBusy = true;
            // The backend poll runs on the thread pool; the code after the await then updates
            // lastError and the rows.
            try { await Task.Run(() => tracking.Poll(printer, jobs)); }
            catch (Exception ex) { if (alive) lastError = "تعذرت المتابعة مؤقتًا: " + ex.Message; }
            finally
            {
                monitorBusy = false;
                if (alive)
                {
                    refreshingBatch = true;
                    // Repaints every row with per-job summary updates suppressed, then computes
                    // the summary and confirm state once.
                    try { foreach (PreparedPrintJob j in jobs) QueueChanged(j); }
                    finally { refreshingBatch = false; }
                    UpdateSummary();
                    UpdateConfirm();
                }
            }
        }
        async void RunQueue()
        {
            // A second call while a run is active does nothing.
            if (running) return;
            running = true;
            cancelled = false;
            lastError = string.Empty;
            stop.Enabled = true;
            resume.Enabled = false;
            // Close stays disabled during a run so the only way out is the stop, then close, path.
            close.Enabled = false;
            try
            {
                // Streams preparation and sending on the thread pool, passing the cancel flag as a
                // delegate and QueueChanged as the progress callback.
                await Task.Run(() => PrintBatch.Stream(order, printer, backend, jobs, folder, () => cancelled, QueueChanged, prepareSource));
            }
            catch (Exception ex) { lastError = ex.Message; }
            finally
            {
                running = false;
                stop.Enabled = false;
                close.Enabled = true;
                // Resume is offered when any job still has fewer sent copies than requested, e.g.
                // 1 of 2.
                resume.Enabled = jobs.Any(j => j.SentCopies < j.Source.Options.Copies);
                if (alive)
                {
                    foreach (PreparedPrintJob j in jobs) QueueChanged(j);
                    // Polls straight after the run so the final Windows queue state shows without
                    // waiting for the next tick.
                    Poll();
                }
            }
        }
    }
}
