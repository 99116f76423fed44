/*
 * Main window holding one Order at a time and mirroring its jobs in a grid whose rows carry each
 * Job in Tag. Every button runs through Act, so failures surface as messages. User changes update
 * the order or jobs, then ShowAll rewrites every row and the totals line from Calc; the filling
 * flag keeps those rewrites from re-entering the change handlers. File reads run on background
 * tasks guarded by Job.Revision, so UseOrder, Remove and a newer Read each discard results still
 * in flight. Profiles and prices persist to profiles.json, orders to user-chosen JSON files.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ZenteVel
{
    /// <summary>النافذة الرئيسية: الطلب الحالي وجدول ملفاته، ومنها تُفتح نوافذ البرنامج كلها.</summary>
    public sealed class MainForm : Form
    {
        /// <summary>
        /// Stored group keys. Their labels fill the group column in this order, and Edit maps a
        /// chosen label back to its key.
        /// </summary>
        static readonly string[] Groups = { "a4", "slides", "photos" };
        const string OrderFilter = "طلب الماهر (JSON)|*.json";
        /// <summary>
        /// Saved profiles and price books: read when a new order starts and rewritten whenever
        /// prices are edited.
        /// </summary>
        static string ProfilesPath { get { return Path.Combine(AppPaths.Root, "profiles.json"); } }
        Order order;
        readonly DataGridView grid;
        readonly TextBox customer, notes;
        readonly NumericUpDown copies, extras, discount;
        readonly ComboBox printers;
        readonly Label totals;
        /// <summary>
        /// True while the form itself writes control or cell values, so change handlers skip those
        /// writes instead of feeding them back into the order or re-entering Edit.
        /// </summary>
        bool filling;
        /// <summary>
        /// Volatile because stale, which reads it, is handed to readers running inside Task.Run;
        /// set once the form closes so late reads are dropped.
        /// </summary>
        volatile bool closed;

        public MainForm()
        {
            Text = "الماهر في الطباعة";
            Theme.Form(this, 1240, 760);
            MinimumSize = new Size(980, 600);
            // Five rows: order fields, action buttons, the grid taking the remaining height, the
            // totals line and the printer bar.
            TableLayoutPanel layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(14), ColumnCount = 1, RowCount = 5 };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 46F));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 96F));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 44F));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 50F));

            FlowLayoutPanel fields = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
            customer = new TextBox { Width = 210, Margin = new Padding(5, 8, 5, 0) };
            notes = new TextBox { Width = 300, Margin = new Padding(5, 8, 5, 0) };
            // Order copies are whole numbers from 1; extras and discount allow two decimals.
            copies = Number(1, 100000, 0);
            extras = Number(0, 100000000, 2);
            discount = Number(0, 100000000, 2);
            fields.Controls.AddRange(new Control[] { Theme.Label("الزبون"), customer, Theme.Label("نسخ الطلب"), copies, Theme.Label("إضافات"), extras, Theme.Label("خصم"), discount, Theme.Label("ملاحظات"), notes });
            layout.Controls.Add(fields, 0, 0);

            FlowLayoutPanel actions = new FlowLayoutPanel { Dock = DockStyle.Fill };
            Act(actions, "إضافة ملفات", true, AddFiles);
            Act(actions, "إضافة صور", false, AddPhotos);
            Act(actions, "صور المجموعة", false, EditPhotos);
            Act(actions, "تعديل المحدد", false, EditOptions);
            Act(actions, "إعادة القراءة", false, delegate { foreach (Job job in SelectedJobs()) Read(job, true); });
            Act(actions, "حذف", false, Remove);
            Act(actions, "الأسعار", false, EditPrices);
            Act(actions, "معاينة", false, delegate { using (PreviewDialog dialog = new PreviewDialog(Selected())) dialog.ShowDialog(this); });
            Act(actions, "عرض سعر", false, SaveQuote);
            Act(actions, "فتح طلب", false, OpenOrder);
            Act(actions, "حفظ الطلب", false, SaveOrder);
            Act(actions, "اشتراكي", false, delegate { using (SubscriptionDialog dialog = new SubscriptionDialog()) dialog.ShowDialog(this); });
            layout.Controls.Add(actions, 0, 1);

            grid = new DataGridView { Dock = DockStyle.Fill, AllowUserToAddRows = false, AllowUserToDeleteRows = false, RowHeadersVisible = false, BackgroundColor = Color.White, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = true, GridColor = Theme.Line, BorderStyle = BorderStyle.None };
            grid.ColumnHeadersDefaultCellStyle.Font = Theme.Font(10F, FontStyle.Bold);
            grid.RowTemplate.MinimumHeight = 32;
            // Column order must match the values array in ShowAll, which writes cells by index, so
            // any change here needs the same change there.
            grid.Columns.Add(new DataGridViewCheckBoxColumn { Name = "enabled", HeaderText = "طباعة", FillWeight = 6 });
            Column("name", "الملف", 22, true);
            DataGridViewComboBoxColumn group = new DataGridViewComboBoxColumn { Name = "group", HeaderText = "الواجهة", FillWeight = 12 };
            group.Items.AddRange(Groups.Select(PageGroups.Label).ToArray());
            grid.Columns.Add(group);
            Column("pages", "الصفحات", 8, true);
            DataGridViewComboBoxColumn nup = new DataGridViewComboBoxColumn { Name = "nup", HeaderText = "في الوجه", FillWeight = 7 };
            nup.Items.AddRange("1", "2", "4", "6", "9");
            grid.Columns.Add(nup);
            grid.Columns.Add(new DataGridViewCheckBoxColumn { Name = "duplex", HeaderText = "وجهين", FillWeight = 6 });
            grid.Columns.Add(new DataGridViewCheckBoxColumn { Name = "border", HeaderText = "إطار", FillWeight = 5 });
            Column("copies", "النسخ", 6, false);
            Column("range", "النطاق", 9, false);
            Column("sheets", "الأوراق", 7, true);
            Column("price", "السعر", 7, true);
            Column("state", "الحالة", 20, true);
            // Values the grid cannot format or parse are dropped instead of raising an exception
            // dialog.
            grid.DataError += (s, e) => e.ThrowException = false;
            // Check box and combo edits are committed at once so CellValueChanged fires on the
            // click or pick; text cells commit only when editing ends.
            grid.CurrentCellDirtyStateChanged += delegate { if (grid.IsCurrentCellDirty && !(grid.CurrentCell is DataGridViewTextBoxCell)) grid.CommitEdit(DataGridViewDataErrorContexts.Commit); };
            // Header events (row -1) and the form's own writes are ignored; every other change
            // goes to Edit with its column name.
            grid.CellValueChanged += (s, e) => { if (!filling && e.RowIndex >= 0) Edit(grid.Rows[e.RowIndex], grid.Columns[e.ColumnIndex].Name); };
            layout.Controls.Add(grid, 0, 2);

            totals = new Label { Dock = DockStyle.Fill, Font = Theme.Font(11F, FontStyle.Bold), Padding = new Padding(5, 12, 5, 0) };
            layout.Controls.Add(totals, 0, 3);

            FlowLayoutPanel printing = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
            printers = Theme.Combo();
            printers.Dock = DockStyle.None; printers.Width = 320; printers.Margin = new Padding(5, 8, 5, 0);
            try
            {
                // The default printer is preselected; if it is not among the installed names, the
                // first one is taken.
                foreach (string name in PrinterSettings.InstalledPrinters) printers.Items.Add(name);
                printers.SelectedItem = new PrinterSettings().PrinterName;
                if (printers.SelectedIndex < 0 && printers.Items.Count > 0) printers.SelectedIndex = 0;
            }
            catch (Exception) { } // لا توجد خدمة طباعة على الجهاز: تبقى القائمة فارغة.
            printing.Controls.Add(Theme.Label("الطابعة"));
            printing.Controls.Add(printers);
            Act(printing, "خصائص الطابعة", false, delegate { PrinterProperties.Show(this, printers.Text); });
            // The whole order passes every job id with single false; the selection passes its ids
            // with single true.
            Act(printing, "طباعة الطلب", true, delegate { Print(order.Jobs.Select(j => j.Id), false); });
            Act(printing, "طباعة المحدد", false, delegate { Print(SelectedJobs().Select(j => j.Id), true); });
            layout.Controls.Add(printing, 0, 4);
            Controls.Add(layout);

            customer.TextChanged += delegate { if (!filling) order.Customer = customer.Text; };
            notes.TextChanged += delegate { if (!filling) order.Notes = notes.Text; };
            copies.ValueChanged += delegate
            {
                if (filling) return;
                // Only jobs still following the order's count are updated; a job whose copies were
                // edited in the grid keeps its own value.
                order.GeneralCopies = (int)copies.Value;
                foreach (Job job in order.Jobs.Where(j => j.FollowOrderCopies)) job.Options.Copies = order.GeneralCopies;
                ShowAll();
            };
            extras.ValueChanged += delegate { if (!filling) { order.Extras = extras.Value; ShowAll(); } };
            discount.ValueChanged += delegate { if (!filling) { order.Discount = discount.Value; ShowAll(); } };
            FormClosed += delegate { closed = true; };
            UseOrder(NewOrder());
        }

        static NumericUpDown Number(decimal minimum, decimal maximum, int decimals)
        {
            return new NumericUpDown { RightToLeft = RightToLeft.No, Minimum = minimum, Maximum = maximum, DecimalPlaces = decimals, Width = 90, Margin = new Padding(5, 8, 5, 0) };
        }

        void Column(string name, string header, float weight, bool readOnly)
        {
            grid.Columns.Add(name, header);
            grid.Columns[name].FillWeight = weight;
            grid.Columns[name].ReadOnly = readOnly;
        }

        void Act(Control panel, string text, bool primary, Action action)
        {
            Button button = Theme.Button(text, primary);
            // Every action runs inside this handler, so a UserError or any other exception becomes
            // an error message instead of escaping the click.
            button.Click += delegate { try { action(); } catch (Exception error) { Theme.Error(this, error); } };
            panel.Controls.Add(button);
        }

        Job Selected()
        {
            // The Job behind a row lives in its Tag, set when the row is added.
            if (grid.CurrentRow == null) throw new UserError("اختر ملفًا من جدول الطلب.");
            return (Job)grid.CurrentRow.Tag;
        }

        List<Job> SelectedJobs() { return grid.SelectedRows.Cast<DataGridViewRow>().Select(r => (Job)r.Tag).ToList(); }

        // طلب جديد يبدأ بإعدادات الواجهات وأسعارها المحفوظة.
        static Order NewOrder()
        {
            Order created = new Order();
            // Without a saved file the order keeps its defaults. Otherwise the currency comes from
            // the first saved book among A4, slides and photos, and any read or parse failure
            // falls back to defaults.
            if (!File.Exists(ProfilesPath)) return created;
            try
            {
                GroupProfiles profiles = Json.Read<GroupProfiles>(ProfilesPath);
                profiles.Normalize();
                PriceBook book = new[] { profiles.A4Prices, profiles.SlidePrices, profiles.PhotoPrices }.FirstOrDefault(b => b != null);
                if (book != null) created.Prices.Currency = book.Currency;
                created.Profiles = profiles;
            }
            catch (Exception) { } // إعدادات تالفة: يبدأ الطلب بالإعدادات الافتراضية.
            return created;
        }

        void UseOrder(Order next)
        {
            // Bumping Revision on the outgoing jobs makes their running reads stale, so those
            // results are discarded.
            if (order != null) foreach (Job job in order.Jobs) job.Revision++;
            order = next;
            filling = true;
            // Fields are filled with filling set so their handlers neither write back nor reset
            // job copies; finally clears the flag even if an assignment throws.
            try { customer.Text = order.Customer; notes.Text = order.Notes; copies.Value = order.GeneralCopies; extras.Value = order.Extras; discount.Value = order.Discount; }
            finally { filling = false; }
            grid.Rows.Clear();
            foreach (Job job in order.Jobs) grid.Rows[grid.Rows.Add()].Tag = job;
            ShowAll();
        }

        void ShowAll()
        {
            filling = true;
            try
            {
                foreach (DataGridViewRow row in grid.Rows)
                {
                    Job job = (Job)row.Tag;
                    PrintOptions o = job.Options;
                    CountResult read = job.Result != null && job.Result.Success ? job.Result : null;
                    string sheets = "—", price = "—";
                    // Sheets and price show a dash while Calc.For or Calc.Price raises a
                    // UserError, for example an unread file, a bad range or unset prices.
                    try { Metrics m = Calc.For(job); sheets = m.Sheets.ToString(); price = Reports.Money(Calc.Price(order, job, m)); }
                    catch (UserError) { }
                    // Reading takes precedence, then error, then ready with the reader's name when
                    // known, else waiting.
                    string state = job.Status == "reading" ? "جارٍ القراءة…" : job.Status == "error" ? job.Error : read != null ? "جاهز" + (string.IsNullOrEmpty(read.Reader) ? string.Empty : " · " + read.Reader) : "بانتظار القراءة";
                    if (!string.IsNullOrEmpty(job.LastPrintState)) state += " · " + job.LastPrintState;
                    // The pages cell adds the count of hidden slides left out when the reader
                    // found some and the job excludes them.
                    object[] values = { job.Enabled, job.Name, PageGroups.Label(PageGroups.Kind(job)), read == null ? string.Empty : read.PdfPages + (read.HiddenSlides > 0 && !o.IncludeHidden ? " (+" + read.HiddenSlides + " مخفية)" : string.Empty), o.Nup.ToString(), o.Duplex, o.PageBorder, o.Copies.ToString(), o.Range, sheets, price, state };
                    for (int i = 0; i < values.Length; i++) row.Cells[i].Value = values[i];
                    row.Cells["name"].ToolTipText = Reports.Settings(o);
                    row.Cells["state"].ToolTipText = job.LastPrintDetails ?? job.Error;
                }
            }
            finally { filling = false; }
            // Totals are recomputed after the rows; an incomplete order shows its first problem in
            // red instead of figures.
            Totals t = Calc.Sum(order);
            totals.ForeColor = t.Complete ? Theme.Teal : Theme.Red;
            totals.Text = !t.Complete ? t.Problem : t.Files + " ملفات · " + t.Faces + " وجهًا · " + t.Sheets + " ورقة (وجه واحد " + t.SingleSheets + "، وجهين " + t.DoubleSheets + ") · الطباعة " + Reports.Money(t.Subtotal)
                + " + إضافات " + Reports.Money(t.Extras) + " − خصم " + Reports.Money(t.Discount) + " = الإجمالي " + Reports.Money(t.Total) + " " + t.Currency;
        }

        void Edit(DataGridViewRow row, string column)
        {
            Job job = (Job)row.Tag;
            object value = row.Cells[column].Value;
            // Options are cloned before the change, so a rejected edit is undone by putting the
            // original object back.
            PrintOptions before = job.Options;
            try
            {
                job.Options = before.Clone();
                switch (column)
                {
                    case "enabled": job.Enabled = Equals(value, true); break;
                    // The label maps back to its key, and a job following its profile then takes
                    // that group's settings.
                    case "group": job.GroupOverride = Groups.First(g => PageGroups.Label(g) == (string)value); if (job.FollowProfile) PageGroups.ApplyProfile(order, job); break;
                    case "nup": job.Options.Nup = int.Parse((string)value); break;
                    case "duplex": job.Options.Duplex = Equals(value, true); break;
                    case "border": job.Options.PageBorder = Equals(value, true); break;
                    case "copies":
                        int count;
                        if (!int.TryParse(Digits.Latin(Convert.ToString(value)).Trim(), out count)) throw new UserError("اكتب عدد النسخ رقمًا صحيحًا.");
                        job.Options.Copies = count; break;
                    // Once the job has been read, the range is resolved now so a bad range is
                    // rejected at once; before a read, only Calc.For checks it later.
                    case "range": job.Options.Range = Convert.ToString(value) ?? string.Empty; if (job.Result != null && job.Result.Success) Ranges.PdfIndices(job); break;
                }
                job.Options.Validate();
                // A successful copies or duplex edit detaches the job from the order-wide value,
                // so later order changes leave it alone.
                if (column == "copies") job.FollowOrderCopies = false;
                if (column == "duplex") job.FollowDuplex = false;
            }
            catch (Exception error) { job.Options = before; BeginInvoke(new Action(() => Theme.Error(this, error))); }
            // The rewrite is likewise deferred, and it also puts a rejected cell back to the
            // stored value.
            BeginInvoke(new Action(ShowAll));
        }

        async void Read(Job job, bool force)
        {
            // Each read takes a new revision; a later Read, Remove or UseOrder bumps it again and
            // makes this read stale.
            int revision = ++job.Revision;
            job.Status = "reading"; job.Error = string.Empty; job.Result = null;
            ShowAll();
            // Job fields are copied into locals first, so the background task never touches the
            // Job.
            List<string> photos = job.IsPhotoAlbum ? job.PhotoPaths.ToList() : null;
            string source = job.SourcePath, group = job.GroupOverride;
            bool hidden = job.Options.IncludeHidden, powerPoint = job.IsPowerPoint;
            Func<bool> stale = () => closed || job.Revision != revision;
            CountResult result;
            try
            {
                result = await Task.Run(() =>
                {
                    CountResult read = photos != null ? PhotoAlbum.Read(photos, AppPaths.Cache, stale) : ProbeRunner.Read(source, hidden, force, stale, false);
                    // An automatic group is decided off the UI thread: photo albums become photos,
                    // IsPowerPoint jobs slides, and other files whatever PdfEngine.Detect reports,
                    // slides or a4.
                    if (read.Success && group == "auto") group = photos != null ? "photos" : powerPoint ? "slides" : PdfEngine.Detect(read.PdfPath).Type == "slides" ? "slides" : "a4";
                    return read;
                });
            }
            catch (OperationCanceledException) { return; }
            catch (Exception error) { result = new CountResult { Error = error.Message }; }
            // A cancelled read returns without touching the job, other failures become an
            // unsuccessful result, and a read made stale meanwhile is dropped here.
            if (stale()) return;
            job.Result = result; job.Error = result.Error ?? string.Empty; job.Status = result.Success ? "ready" : "error";
            // The detected group applies only if the user has not picked one while the read was
            // running.
            if (result.Success && job.GroupOverride == "auto")
            {
                job.GroupOverride = group;
                if (job.FollowProfile) PageGroups.ApplyProfile(order, job);
            }
            ShowAll();
        }

        void Add(Job job)
        {
            // New jobs start from a copy of the order defaults, take the order-wide copy count,
            // and are read without forcing.
            job.Options = order.Defaults.Clone();
            job.Options.Copies = order.GeneralCopies;
            order.Jobs.Add(job);
            grid.Rows[grid.Rows.Add()].Tag = job;
            Read(job, false);
        }

        void AddFiles()
        {
            using (OpenFileDialog dialog = new OpenFileDialog { Multiselect = true, Filter = "PDF وWord وPowerPoint|*.pdf;*.doc;*.docx;*.ppt;*.pptx" })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                // Every file is checked before any is added, so one unsupported file rejects the
                // whole selection.
                string wrong = dialog.FileNames.FirstOrDefault(p => !Sources.Supported(p));
                if (wrong != null) throw new UserError("أضف ملف PDF أو Word أو PowerPoint مدعومًا: " + Path.GetFileName(wrong));
                foreach (string path in dialog.FileNames) Add(new Job { SourcePath = path });
            }
        }

        void AddPhotos()
        {
            using (OpenFileDialog dialog = new OpenFileDialog { Multiselect = true, Filter = "صور JPG وPNG وBMP|*.jpg;*.jpeg;*.png;*.bmp" })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                if (!dialog.FileNames.All(PhotoAlbum.Supported)) throw new UserError("اختر صور JPG أو PNG أو BMP.");
                // All chosen photos form one job in the order PhotoAlbum.Sort gives, with the
                // first photo as its source path.
                List<string> photos = PhotoAlbum.Sort(dialog.FileNames);
                Add(new Job { PhotoPaths = photos, SourcePath = photos[0] });
            }
        }

        void EditPhotos()
        {
            Job job = Selected();
            if (!job.IsPhotoAlbum) throw new UserError("اختر مجموعة صور من جدول الطلب.");
            using (PhotoAlbumDialog dialog = new PhotoAlbumDialog(job.PhotoPaths))
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                // The range is cleared because it named pages of the old list, and the album is
                // reread with force.
                job.PhotoPaths = dialog.Paths; job.SourcePath = dialog.Paths[0]; job.Options.Range = string.Empty;
                Read(job, true);
            }
        }

        void EditOptions()
        {
            Job job = Selected();
            using (LayoutOptionsDialog dialog = new LayoutOptionsDialog(job.Options))
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                // Only an IncludeHidden change on an IsPowerPoint job needs a new read, since that
                // flag goes to the reader; changing direction clears FollowDirection.
                bool reread = job.IsPowerPoint && dialog.Result.IncludeHidden != job.Options.IncludeHidden;
                if (dialog.Result.RightToLeft != job.Options.RightToLeft) job.FollowDirection = false;
                job.Options = dialog.Result;
                if (reread) Read(job, false); else ShowAll();
            }
        }

        void Remove()
        {
            // Selected rows are copied to a list before removal, and each job's revision is bumped
            // so a pending read for it is ignored.
            foreach (DataGridViewRow row in grid.SelectedRows.Cast<DataGridViewRow>().ToList())
            {
                Job job = (Job)row.Tag;
                job.Revision++;
                order.Jobs.Remove(job);
                grid.Rows.Remove(row);
            }
            ShowAll();
        }

        void EditPrices()
        {
            Job job = grid.CurrentRow == null ? null : (Job)grid.CurrentRow.Tag;
            string kind = job == null ? "a4" : PageGroups.Kind(job);
            // With no current row the A4 book is edited, starting from the saved profile book or
            // else the order's own prices.
            using (PricesDialog dialog = new PricesDialog(job == null ? order.Profiles.PricesFor(kind) ?? order.Prices : order.PricesFor(job)))
            {
                dialog.Text += " — " + PageGroups.Label(kind);
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                PriceBook prices = dialog.Result;
                // The result is stored in the profile slot for the edited kind; any kind other
                // than photos or slides goes to A4.
                if (kind == "photos") order.Profiles.PhotoPrices = prices;
                else if (kind == "slides") order.Profiles.SlidePrices = prices;
                else order.Profiles.A4Prices = prices;
                // عملة واحدة للطلب وكل الواجهات.
                order.Prices.Currency = prices.Currency;
                foreach (PriceBook book in new[] { order.Profiles.A4Prices, order.Profiles.SlidePrices, order.Profiles.PhotoPrices }) if (book != null) book.Currency = prices.Currency;
                // Profiles are written to disk at once, so later new orders start with these
                // prices.
                Json.Write(ProfilesPath, order.Profiles);
                ShowAll();
            }
        }

        void SaveQuote()
        {
            using (SaveFileDialog dialog = new SaveFileDialog { Filter = "PDF|*.pdf", FileName = Sources.SafeName(("عرض سعر " + order.Customer).Trim()) + ".pdf" })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                Reports.SaveQuote(order, dialog.FileName);
                // The totals line shows the saved path until the next ShowAll replaces it.
                totals.Text = "حُفظ عرض السعر: " + dialog.FileName;
            }
        }

        void OpenOrder()
        {
            using (OpenFileDialog dialog = new OpenFileDialog { Filter = OrderFilter })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                Order opened = Json.Read<Order>(dialog.FileName);
                // The opened order is normalised before use, and every job is read again without
                // forcing.
                opened.Normalize();
                UseOrder(opened);
                foreach (Job job in order.Jobs) Read(job, false);
            }
        }

        void SaveOrder()
        {
            using (SaveFileDialog dialog = new SaveFileDialog { Filter = OrderFilter, FileName = Sources.SafeName(("طلب " + order.Customer).Trim()) + ".json" })
                if (dialog.ShowDialog(this) == DialogResult.OK) Json.Write(dialog.FileName, order);
        }

        void Print(IEnumerable<string> ids, bool single)
        {
            // Printing works on the snapshot from PrintSelection.Create, not the live order.
            Order snapshot = PrintSelection.Create(order, ids, single);
            using (PrintQueueDialog dialog = new PrintQueueDialog(snapshot, printers.Text))
            {
                dialog.JobStatusChanged += printed =>
                {
                    // Status events are matched back to the live job by Id. Jobs removed since
                    // printing began are ignored, and the short and full states feed the state
                    // cell and its tooltip.
                    Job own = order.Jobs.FirstOrDefault(j => j.Id == printed.Source.Id);
                    if (own == null) return;
                    PrintView view = PrintProgress.Describe(printed);
                    own.LastPrintState = view.ShortState; own.LastPrintDetails = view.State;
                    ShowAll();
                };
                dialog.ShowDialog(this);
            }
        }
    }
}
