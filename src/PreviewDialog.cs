/*
 * Shows a print preview of a copy of a job. On first show it converts the source to PDF if needed,
 * then builds an imposed PDF into a cache file on a worker thread and renders one face at a time,
 * optionally in grayscale. A render-generation counter and a volatile alive flag let late
 * background results be dropped after navigating or closing. The prepared PDF can be saved with a
 * settings text file beside it, and it is deleted on close unless it was opened externally. The
 * file also holds a price table of paper-and-colour rates and a dialog that edits and validates a
 * copy of it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ZenteVel
{
    public sealed class PreviewDialog : Form
    {
        /// <summary>
        /// Built from copies of the caller's photo list, options and result, so preparation works
        /// on this dialog's own instances.
        /// </summary>
        private readonly Job job;
        private PictureBox image;
        private Label pageLabel;
        private Label info;
        private Button previous, next, open, save;
        private CheckBox gray;
        /// <summary>
        /// Cache path of the imposed PDF. The GUID makes it unique per dialog, so two open previews
        /// never write the same file.
        /// </summary>
        private string prepared;
        /// <summary>
        /// Number of faces in the prepared PDF as returned by the build. It stays 0 until
        /// preparation succeeds, which keeps navigation and grayscale re-rendering inert.
        /// </summary>
        private int count;
        private int index;
        /// <summary>
        /// Bumped by every render request and on close. A finished render is shown only if its
        /// captured value still equals this field.
        /// </summary>
        private int renderGeneration;
        private bool openedExternally;
        /// <summary>
        /// Volatile because the cancellation lambda passed to the PDF conversion reads it from a
        /// worker thread.
        /// </summary>
        private volatile bool alive = true;
        public PreviewDialog(Job source)
        {
            job = new Job { SourcePath = source.SourcePath, PhotoPaths = source.PhotoPaths == null ? null : source.PhotoPaths.ToList(), Options = source.Options.Clone(), Status = source.Status, Result = source.Result == null ? null : Json.Copy(source.Result), Error = source.Error, GroupOverride = source.GroupOverride, RequireClassification = source.RequireClassification };
            Text = "معاينة الطباعة — " + job.Name;
            Theme.Form(this, 1020, 780);
            MinimumSize = new Size(760, 560); MaximizeBox = true;
            prepared = Path.Combine(AppPaths.Cache, "preview-" + Guid.NewGuid().ToString("N") + ".pdf");
            var c = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 3, ColumnCount = 1, Padding = new Padding(12) };
            c.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            c.RowStyles.Add(new RowStyle(SizeType.Absolute, 48)); c.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); c.RowStyles.Add(new RowStyle(SizeType.Absolute, 80));
            var f = new FlowLayoutPanel { Dock = DockStyle.Fill };
            previous = Theme.Button("السابق", false); next = Theme.Button("التالي", false);
            pageLabel = Theme.Label("جارٍ تجهيز المعاينة…");
            gray = new CheckBox { Text = "معاينة بالرمادي", Checked = false, AutoSize = true, Margin = new Padding(15, 10, 10, 0) };
            open = Theme.Button("فتح PDF", false); open.Enabled = false;
            save = Theme.Button("حفظ PDF المجهز", true); save.Enabled = false;
            save.Click += (a, b) => SavePrepared();
            f.Controls.Add(save); f.Controls.Add(previous); f.Controls.Add(next); f.Controls.Add(pageLabel); f.Controls.Add(gray); f.Controls.Add(open);
            image = new PictureBox { Dock = DockStyle.Fill, BackColor = Color.FromArgb(220, 228, 232), SizeMode = PictureBoxSizeMode.Zoom };
            info = new Label { Dock = DockStyle.Fill, Padding = new Padding(5, 12, 5, 0), ForeColor = Theme.Muted };
            c.Controls.Add(f, 0, 0); c.Controls.Add(image, 0, 1); c.Controls.Add(info, 0, 2);
            Controls.Add(c);
            // Bounds-checked paging: with count 5 and index 4, Next does nothing.
            previous.Click += (a, b) => { if (index > 0) { index--; RenderPage(); } };
            next.Click += (a, b) => { if (index < count - 1) { index++; RenderPage(); } };
            // Before preparation finishes count is 0, so toggling grayscale does not start a
            // render against a file that does not exist yet.
            gray.CheckedChanged += (a, b) => { if (count > 0) RenderPage(); };
            // The flag is set only after the open call returns, so a failed open still lets close
            // delete the file.
            open.Click += (a, b) => { try { Subscription.RequireActive(); Theme.Open(prepared); openedExternally = true; } catch (Exception error) { Theme.Error(this, error); } };
            // Preparation starts on Shown so the window is visible while the slow work runs.
            Shown += (a, b) => Prepare();
            // Clearing alive and bumping the generation makes any in-flight render dispose its
            // bitmap instead of assigning it to a closed form. Delete errors are swallowed.
            FormClosed += (a, b) => { alive = false; renderGeneration++; if (image.Image != null) image.Image.Dispose(); if (!openedExternally) try { File.Delete(prepared); } catch { } };
        }
        /// <summary>
        /// async void, so every failure is caught here and shown in the labels rather than escaping
        /// to the message loop.
        /// </summary>
        private async void Prepare()
        {
            previous.Enabled = next.Enabled = false;
            try
            {
                Subscription.RequireActive();
                // Count-only results are first converted to PDF off the UI thread. The lambda lets
                // the conversion poll whether the dialog has closed.
                if (job.Result != null && job.Result.CountOnly)
                {
                    pageLabel.Text = "جارٍ تجهيز PDF للمعاينة عبر PowerPoint…";
                    await Task.Run(() => PrintSource.EnsurePdf(job, () => !alive));
                    if (!alive) return;
                }
                var pages = Ranges.PdfIndices(job);
                // Options are cloned and the input path is captured before the worker starts, so
                // the build uses a fixed snapshot.
                var options = job.Options.Clone();
                var input = job.Result.PdfPath;
                count = await Task.Run(() => PdfEngine.Build(input, pages, options, prepared, true));
                // If the dialog closed during the build, the close handler may already have run
                // before the file was written, so delete it here.
                if (!alive) { try { File.Delete(prepared); } catch (IOException) { } return; }
                // Sheet and face figures describe a single copy; the requested copy count is
                // reported separately.
                var metrics = Calc.Count(pages.Count, options);
                info.Text = "المعاينة لنسخة واحدة: " + metrics.SheetsPerCopy + " ورقة، " + metrics.FacesPerCopy + " وجهًا مطبوعًا. عدد النسخ المطلوب: " + options.Copies + "." + Environment.NewLine + "المعاينة بألوان الملف. إعداد الطباعة: " + (options.Color ? "ملونة" : "أبيض وأسود") + ". قد يظهر ظهر فارغ مقصود للوجهين. عند الطباعة الخارجية اختر صفحة واحدة في الوجه.";
                // Save and open become available only after a successful build. RenderPage then
                // shows face 0.
                open.Enabled = save.Enabled = true; RenderPage();
            }
            catch (Exception error)
            {
                // After close the labels belong to a disposed form, so the error is dropped.
                if (alive) { pageLabel.Text = "تعذرت المعاينة"; info.Text = error.Message; }
            }
        }
        private void SavePrepared()
        {
            try
            {
                Subscription.RequireActive();
                // Refuses to save until a build has produced at least one face and the cache file
                // still exists.
                if (count < 1 || !File.Exists(prepared)) throw new UserError("انتظر اكتمال تجهيز المعاينة.");
                if (Sources.Changed(job)) throw new UserError("تغير الملف الأصلي. أعد قراءته قبل الحفظ.");
                using (var dialog = new SaveFileDialog { Filter = "PDF مجهز للطباعة|*.pdf" })
                {
                    // Suggested name, e.g. job "report.pptx" with Nup 2 gives
                    // "report-Rallerix-2up.pdf" when SafeName leaves "report" unchanged.
                    dialog.FileName = Sources.SafeName(Path.GetFileNameWithoutExtension(job.Name)) + "-Rallerix-" + job.Options.Nup + "up.pdf";
                    if (dialog.ShowDialog(this) == DialogResult.OK)
                    {
                        var target = Path.GetFullPath(dialog.FileName);
                        // Full paths are compared case-insensitively, so the save cannot overwrite
                        // the source, the input PDF or the preview file.
                        if (new[] { job.SourcePath, job.Result.PdfPath, prepared }.Any(p => string.Equals(Path.GetFullPath(p), target, StringComparison.OrdinalIgnoreCase))) throw new UserError("اختر اسمًا جديدًا؛ لا يمكن استبدال المصدر أو نسخة المعاينة.");
                        // Checked again because the save dialog can stay open for an arbitrary
                        // time.
                        Subscription.RequireActive();
                        File.Copy(prepared, target, true);
                        // The instructions file sits next to the saved PDF, named after it with
                        // ".print.txt" appended.
                        Json.AtomicText(target + ".print.txt", "الماهر في الطباعة — تعليمات PDF\r\n" + Reports.Settings(job.Options) + "\r\nالملف لنسخة واحدة. في القارئ الخارجي: صفحة PDF واحدة في كل وجه. اضبط النسخ والوجهين وحافة التقليب كما هو موضح، وعطّل تجاوز الصفحات الفارغة.");
                        info.Text = "تم حفظ PDF لنسخة واحدة. عدد النسخ المطلوب: " + job.Options.Copies + ". التعليمات محفوظة بجواره. عند الطباعة الخارجية اختر صفحة PDF واحدة في الوجه.";
                    }
                }
            }
            catch (Exception error) { Theme.Error(this, error); }
        }
        /// <summary>
        /// Captures the index and grayscale choice before awaiting, so later clicks cannot change
        /// what this request renders.
        /// </summary>
        private async void RenderPage()
        {
            var generation = ++renderGeneration;
            var selected = index;
            var grayscale = gray.Checked;
            // Button states and the page label update at once, even though the bitmap arrives
            // later.
            previous.Enabled = index > 0; next.Enabled = index < count - 1;
            pageLabel.Text = "الوجه " + (index + 1) + " من " + count;
            try
            {
                // Rendered off the UI thread at up to 1500×1500. The picture box zooms the result
                // to fit.
                var bitmap = await Task.Run(() => PdfEngine.Render(prepared, selected, 1500, 1500, grayscale));
                // A newer request or a close makes this bitmap stale, so it is disposed rather
                // than shown.
                if (!alive || generation != renderGeneration) { bitmap.Dispose(); return; }
                // The old image is disposed only after the new one is assigned, so the box never
                // holds a disposed bitmap.
                var old = image.Image; image.Image = bitmap; if (old != null) old.Dispose();
            }
            catch (Exception error) { if (alive) info.Text = error.Message; }
        }
    }
    public sealed class PriceBook
    {
        public bool Configured { get; set; }
        public string Model { get; set; }
        public bool LastSingleAsDouble { get; set; }
        public string Currency { get; set; }
        public List<Rate> Rates { get; set; }
        /// <summary>
        /// Seeds exactly four rates, one for each of A4/A3 in black-and-white and colour, which is
        /// the shape Validate demands.
        /// </summary>
        public PriceBook() { Model = "sheet"; Currency = "شيكل"; Rates = new List<Rate>(); foreach (var paper in new[] { "A4", "A3" }) foreach (var color in new[] { false, true }) Rates.Add(new Rate { Paper = paper, Color = color }); }
        public void Validate()
        {
            if (Model != "sheet" && Model != "face") throw new UserError("طريقة التسعير غير صالحة.");
            if (Rates == null) throw new UserError("جدول الأسعار مفقود.");
            foreach (var paper in new[] { "A4", "A3" }) foreach (var color in new[] { false, true })
                {
                    var matched = Rates.Where(rate => rate.Paper == paper && rate.Color == color).ToList();
                    // Rejects both a missing combination and a duplicate, e.g. two A4 colour rows.
                    if (matched.Count != 1) throw new UserError("جدول الأسعار يجب أن يتضمن سعرًا واحدًا لكل مقاس ولون.");
                    var r = matched[0];
                    // Each of Face, Single and Double must lie within 0 to 100000 inclusive,
                    // whichever pricing model is active.
                    if (r.Face < 0 || r.Single < 0 || r.Double < 0 || r.Face > 100000 || r.Single > 100000 || r.Double > 100000) throw new UserError("الأسعار يجب أن تكون بين صفر و100000.");
                }
        }
    }
    public sealed class PricesDialog : Form
    {
        private DataGridView grid; private ComboBox model; private CheckBox last; private TextBox currency;
        public PriceBook Result { get; private set; }
        public PricesDialog(PriceBook original)
        {
            Text = "أسعار المكتبة"; Theme.Form(this, 790, 510); FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false;
            // Edits work on a copy, so cancelling leaves the caller's price book untouched.
            Result = Json.Copy(original);
            var root = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(18), RowCount = 6, ColumnCount = 1 };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 48)); root.RowStyles.Add(new RowStyle(SizeType.Absolute, 58)); root.RowStyles.Add(new RowStyle(SizeType.Absolute, 210)); root.RowStyles.Add(new RowStyle(SizeType.Absolute, 40)); root.RowStyles.Add(new RowStyle(SizeType.Absolute, 62)); root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.Controls.Add(new Label { Text = "أدخل أسعار البيع التي تستخدمها. تُحفظ للطلبات الجديدة.\nالتسعير بعد التجميع في الوجه؛ سعر الملف يُقرّب إلى منزلتين عشريتين.", Dock = DockStyle.Fill, ForeColor = Theme.Muted }, 0, 0);
            var top = new FlowLayoutPanel { Dock = DockStyle.Fill };
            top.Controls.Add(Theme.Label("طريقة الحساب"));
            model = Theme.Combo("سعر الورقة: وجه واحد / وجهين", "سعر كل وجه مطبوع"); model.Width = 270; model.Dock = DockStyle.None; model.SelectedIndex = Result.Model == "face" ? 1 : 0;
            top.Controls.Add(model);
            top.Controls.Add(Theme.Label("العملة"));
            currency = new TextBox { Text = Result.Currency, Width = 85, Margin = new Padding(5) }; top.Controls.Add(currency);
            root.Controls.Add(top, 0, 1);
            grid = new DataGridView { Dock = DockStyle.Fill, AllowUserToAddRows = false, AllowUserToDeleteRows = false, AllowUserToResizeRows = false, RowHeadersVisible = false, BackgroundColor = Color.White, BorderStyle = BorderStyle.None, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None };
            grid.Columns.Add("paper", "المقاس"); grid.Columns.Add("color", "الطباعة"); grid.Columns.Add("face", "سعر الوجه"); grid.Columns.Add("single", "سعر الورقة وجه واحد"); grid.Columns.Add("double", "سعر الورقة وجهين");
            var widths = new[] { 70, 110, 110, 195, 195 }; for (var i = 0; i < widths.Length; i++) grid.Columns[i].Width = widths[i];
            grid.Columns[0].ReadOnly = grid.Columns[1].ReadOnly = true; grid.RowTemplate.Height = 36; grid.ColumnHeadersHeight = 50;
            // Rows are added in Rates order, and SavePrices relies on row i matching Rates[i].
            // Invariant "0.####" shows 2 as "2" and 0.5 as "0.5".
            foreach (var rate in Result.Rates) grid.Rows.Add(rate.Paper, rate.Color ? "ملون" : "أسود وأبيض", rate.Face.ToString("0.####", CultureInfo.InvariantCulture), rate.Single.ToString("0.####", CultureInfo.InvariantCulture), rate.Double.ToString("0.####", CultureInfo.InvariantCulture));
            // Stops the grid from raising exceptions on cell data errors.
            grid.DataError += (s, e) => e.ThrowException = false;
            root.Controls.Add(grid, 0, 2);
            last = new CheckBox { Text = "في طلب الوجهين: تسعير الورقة الأخيرة ذات الوجه الواحد بسعر الوجهين", Dock = DockStyle.Fill, Checked = Result.LastSingleAsDouble };
            root.Controls.Add(last, 0, 3);
            root.Controls.Add(new Label { Text = "اترك هذا الخيار غير مفعّل لتسعير الورقة الأخيرة بسعر الوجه الواحد.\nفي التسعير حسب الوجه، الظهر الفارغ لا يُحاسَب. اللون تحدده أنت ولا يُستنتج آليًا من الملف.", Dock = DockStyle.Fill, ForeColor = Theme.Muted }, 0, 4);
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight };
            var ok = Theme.Button("حفظ الأسعار", true); ok.Click += (a, b) => SavePrices();
            var cancel = Theme.Button("إلغاء", false); cancel.DialogResult = DialogResult.Cancel;
            buttons.Controls.Add(ok); buttons.Controls.Add(cancel); root.Controls.Add(buttons, 0, 5);
            Controls.Add(root); CancelButton = cancel;
            model.SelectedIndexChanged += (a, b) => UpdateColumns();
            UpdateColumns();
        }
        private void UpdateColumns()
        {
            // Face pricing makes only the face column editable. Sheet pricing unlocks the single
            // and double columns and the last-sheet option. Read-only columns get the theme
            // background.
            var face = model.SelectedIndex == 1;
            grid.Columns[2].ReadOnly = !face; grid.Columns[3].ReadOnly = grid.Columns[4].ReadOnly = face; last.Enabled = !face;
            for (int c = 2; c < 5; c++) grid.Columns[c].DefaultCellStyle.BackColor = grid.Columns[c].ReadOnly ? Theme.Background : Color.White;
        }
        private void SavePrices()
        {
            try
            {
                // Commits any cell still being edited so its typed value is read below.
                grid.EndEdit();
                // A blank currency falls back to the default used by the PriceBook constructor.
                Result.Model = model.SelectedIndex == 1 ? "face" : "sheet"; Result.Currency = currency.Text.Trim(); if (string.IsNullOrEmpty(Result.Currency)) Result.Currency = "شيكل"; Result.LastSingleAsDouble = last.Checked;
                for (var i = 0; i < Result.Rates.Count; i++) { Result.Rates[i].Face = Digits.Money(grid.Rows[i].Cells[2].Value); Result.Rates[i].Single = Digits.Money(grid.Rows[i].Cells[3].Value); Result.Rates[i].Double = Digits.Money(grid.Rows[i].Cells[4].Value); }
                Result.Validate();
                // Only the prices used by the chosen model are tested for zero. Declining the
                // prompt leaves the dialog open without marking the book configured.
                if (Result.Rates.All(r => Result.Model == "face" ? r.Face == 0 : r.Single == 0 && r.Double == 0) && MessageBox.Show(this, "كل الأسعار المستخدمة تساوي صفرًا. هل تريد اعتمادها؟", "اعتماد أسعار صفرية", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                // Setting DialogResult closes the modal dialog and reports OK to the caller, who
                // reads Result.
                Result.Configured = true; DialogResult = DialogResult.OK;
            }
            catch (Exception error) { Theme.Error(this, error); }
        }
    }
}
