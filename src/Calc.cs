/*
 * Turns enabled jobs into counts, prices and an order total, then renders that total as an XML
 * quote for NativeQuote to write. Calc.For is the shared path: it requires a successful read,
 * validates the options, asks Ranges for the selected PDF pages, and passes their count to Count.
 * Sum and Quote both run For and Price for each enabled job. Quote first calls Sum and builds
 * nothing unless Sum reports the order complete.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;

namespace ZenteVel
{
    public static class Ranges
    {
        /// <summary>فهارس صفحات PDF (من صفر) المطلوبة بنطاق مثل "1-3,5" بأرقام صفحات الملف أو شرائحه.</summary>
        public static List<int> PdfIndices(Job job)
        {
            CountResult result = job.Result;
            if (result == null || !result.Success) throw new UserError("اقرأ الملف " + job.Name + " قبل تحديد صفحاته.");
            // SourceNumbers[i] is the source number of PDF page i; without it, PDF pages are
            // numbered 1 to PdfPages. Example: SourceNumbers {1,2,4,5} with range "2-4" selects
            // PDF indices 1 and 2, because no PDF page carries number 3.
            int[] numbers = result.SourceNumbers ?? Enumerable.Range(1, result.PdfPages).ToArray();
            // Arabic-Indic digits and the Arabic comma are normalised and all spaces removed, so
            // "1 - 3، 5" parses like "1-3,5"; a null or empty range selects every PDF page.
            string text = Digits.Latin(job.Options.Range).Replace('،', ',').Replace(" ", "");
            if (text.Length == 0) return Enumerable.Range(0, numbers.Length).ToList();
            HashSet<int> wanted = new HashSet<int>();
            // A single number gives one end, so first and last both read it. NumberStyles.None
            // rejects signs and whitespace, so empty parts (as in "1,,3" or a trailing comma),
            // "-3", three-part pieces and values beyond int all fail as invalid.
            foreach (string part in text.Split(','))
            {
                string[] ends = part.Split('-');
                int first, last;
                if (ends.Length > 2 || !int.TryParse(ends[0], NumberStyles.None, CultureInfo.InvariantCulture, out first) || !int.TryParse(ends[ends.Length - 1], NumberStyles.None, CultureInfo.InvariantCulture, out last) || first < 1 || last < first)
                    throw new UserError("نطاق الصفحات غير صالح للملف " + job.Name + ". اكتبه مثل 1-3,5.");
                // Only the upper end is checked against OriginalPages, which also bounds the loop;
                // numbers no PDF page carries are simply never matched.
                if (last > result.OriginalPages) throw new UserError("نطاق الصفحات يتجاوز عدد صفحات الملف " + job.Name + " (" + result.OriginalPages + ").");
                for (int n = first; n <= last; n++) wanted.Add(n);
            }
            // Indices come out in PDF order with duplicates collapsed, so "5,1-2,2" gives the same
            // list as "1-2,5".
            List<int> indices = Enumerable.Range(0, numbers.Length).Where(i => wanted.Contains(numbers[i])).ToList();
            if (indices.Count == 0) throw new UserError("نطاق الصفحات لا يحدد أي صفحة قابلة للطباعة في الملف " + job.Name + ".");
            return indices;
        }
    }

    public sealed class Totals
    {
        /// <summary>
        /// Cleared when an enabled job fails with a UserError or when no job is enabled; Problem
        /// keeps only the first message.
        /// </summary>
        public bool Complete;
        public string Problem;
        public long Files, Faces, Sheets, SingleSheets, DoubleSheets;
        public decimal Subtotal, Extras, Discount, Total;
        public string Currency;
    }

    public static class Calc
    {
        public static Metrics Count(long pages, PrintOptions o)
        {
            // Ceiling division puts Nup pages on each face: 7 pages at 4-up give (7+3)/4 = 2 faces
            // and 2*4-7 = 1 empty slot.
            Metrics m = new Metrics { FacesPerCopy = (pages + o.Nup - 1) / o.Nup };
            m.EmptySlotsPerCopy = m.FacesPerCopy * o.Nup - pages;
            // Duplex pairs faces on sheets, and an odd face leaves a blank back: 3 faces give
            // (3+1)/2 = 2 sheets, 1 blank back, 1 double-sided and 1 single-sided sheet.
            m.SheetsPerCopy = o.Duplex ? (m.FacesPerCopy + 1) / 2 : m.FacesPerCopy;
            m.BlankBacks = o.Duplex ? m.FacesPerCopy % 2 : 0;
            long doubles = o.Duplex ? m.FacesPerCopy / 2 : 0;
            // Per-copy values are multiplied by Copies, so each copy starts on a fresh sheet: 3
            // duplex faces with 2 copies give 4 sheets, not 3.
            m.Pages = pages * o.Copies; m.Faces = m.FacesPerCopy * o.Copies; m.Sheets = m.SheetsPerCopy * o.Copies;
            m.DoubleSheets = doubles * o.Copies; m.SingleSheets = (m.SheetsPerCopy - doubles) * o.Copies;
            return m;
        }

        public static Metrics For(Job job)
        {
            if (job.Result == null || !job.Result.Success)
                throw new UserError(job.Result == null ? "لم تكتمل قراءة الملف " + job.Name + "." : "تعذرت قراءة الملف " + job.Name + ". " + job.Result.Error);
            job.Options.Validate();
            return Count(Ranges.PdfIndices(job).Count, job.Options);
        }

        /// <summary>سعر الملف حسب أسعار مجموعته، مقربًا إلى منزلتين.</summary>
        public static decimal Price(Order order, Job job, Metrics m)
        {
            PriceBook book = order.PricesFor(job);
            if (!book.Configured) throw new UserError("اضبط أسعار " + PageGroups.Label(PageGroups.Kind(job)) + " من «الأسعار».");
            Rate rate = book.Rates.First(r => r.Paper == job.Options.Paper && r.Color == job.Options.Color);
            // The face model charges per face. Otherwise double-sided sheets cost Double and
            // single-sided ones cost Single, or Double when the job is duplex and
            // LastSingleAsDouble is set. Example: 2 single and 2 double sheets at 1.00 and 1.50
            // cost 5.00, or 6.00 with the flag.
            decimal amount = book.Model == "face" ? m.Faces * rate.Face
                : m.SingleSheets * (job.Options.Duplex && book.LastSingleAsDouble ? rate.Double : rate.Single) + m.DoubleSheets * rate.Double;
            // Midpoints round away from zero, so 2.345 becomes 2.35.
            return Math.Round(amount, 2, MidpointRounding.AwayFromZero);
        }

        public static Totals Sum(Order order)
        {
            Totals t = new Totals { Complete = true, Extras = order.Extras, Discount = order.Discount, Currency = order.Prices.Currency };
            foreach (Job job in order.Jobs.Where(j => j.Enabled))
            {
                t.Files++;
                // Only UserError is caught. The first one marks the totals incomplete and later
                // ones are ignored, while jobs that succeed keep adding to the sums.
                try
                {
                    Metrics m = For(job);
                    t.Faces += m.Faces; t.Sheets += m.Sheets; t.SingleSheets += m.SingleSheets; t.DoubleSheets += m.DoubleSheets;
                    t.Subtotal += Price(order, job, m);
                }
                catch (UserError error) { if (t.Complete) { t.Complete = false; t.Problem = error.Message; } }
            }
            if (t.Files == 0) { t.Complete = false; t.Problem = "حدد ملفًا واحدًا على الأقل."; }
            t.Total = t.Subtotal + t.Extras - t.Discount;
            return t;
        }
    }

    public static class Reports
    {
        public static string Settings(PrintOptions o)
        {
            return o.Paper + " · " + (o.Color ? "ملون" : "أسود وأبيض")
                + " · " + (o.Duplex ? "وجهين، تقليب على " + (o.DuplexEdge == "short" ? "الحافة القصيرة" : "الحافة الطويلة") : "وجه واحد")
                + " · " + o.Nup + " في الوجه (" + LayoutSlots.Description(o) + ")"
                + " · " + o.Copies + " نسخة · " + (string.IsNullOrWhiteSpace(o.Range) ? "كل الصفحات" : "الصفحات " + o.Range);
        }

        /// <summary>
        /// Throws at the first enabled job that is unread, failed, or reported by Sources.Changed
        /// as changed since its read.
        /// </summary>
        public static void RequireSourcesReady(Order order)
        {
            foreach (Job job in order.Jobs.Where(j => j.Enabled))
            {
                if (job.Result == null || !job.Result.Success) throw new UserError("الملف " + job.Name + " لم يُقرأ بنجاح. اضغط «إعادة القراءة».");
                if (Sources.Changed(job)) throw new UserError("تغير الملف " + job.Name + " بعد قراءته. اضغط «إعادة القراءة».");
            }
        }

        /// <summary>يحفظ عرض السعر للطلب ملف PDF.</summary>
        public static void SaveQuote(Order order, string destination)
        {
            // Each quote gets its own uniquely named scratch folder, which is removed even when
            // building or saving fails. An IOException during removal is ignored so it cannot hide
            // the save's outcome.
            string folder = Path.Combine(AppPaths.Cache, "quote-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try { NativeQuote.Save(Quote(order), destination, folder); }
            finally { try { Directory.Delete(folder, true); } catch (IOException) { } }
        }

        private static XmlDocument Quote(Order order)
        {
            Totals totals = Calc.Sum(order);
            if (!totals.Complete) throw new UserError(totals.Problem);
            SubscriptionView view = null;
            // Any failure getting the subscription only leaves the shop name empty.
            try { view = Subscription.View(); } catch { }
            XmlDocument doc = new XmlDocument();
            XmlElement root = doc.CreateElement("quote");
            doc.AppendChild(root);
            Add(root, "shop", view == null ? string.Empty : view.Name);
            Add(root, "date", DateTime.Now.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture));
            Add(root, "files", totals.Files.ToString());
            Add(root, "faces", totals.Faces.ToString());
            Add(root, "sheets", totals.Sheets.ToString());
            Add(root, "customer", order.Customer);
            XmlElement lines = Add(root, "lines", null);
            foreach (Job job in order.Jobs.Where(j => j.Enabled))
            {
                Metrics m = Calc.For(job);
                XmlElement line = Add(lines, "line", null);
                Add(line, "name", job.Name);
                Add(line, "settings", Settings(job.Options));
                // Metrics.Pages already includes copies, so dividing by Copies gives one copy's
                // selected pages.
                Add(line, "pages", (m.Pages / job.Options.Copies).ToString());
                Add(line, "copies", job.Options.Copies.ToString());
                Add(line, "sheets", m.Sheets.ToString());
                Add(line, "amount", Money(Calc.Price(order, job, m)));
            }
            Add(root, "subtotal", Money(totals.Subtotal));
            Add(root, "currency", totals.Currency);
            Add(root, "extras", Money(totals.Extras));
            Add(root, "discount", Money(totals.Discount));
            Add(root, "total", Money(totals.Total));
            Add(root, "single", totals.SingleSheets.ToString());
            Add(root, "double", totals.DoubleSheets.ToString());
            Add(root, "notes", order.Notes);
            return doc;
        }

        /// <summary>
        /// Up to two decimals with a period and no trailing zeros: 5.50 gives "5.5" and 6.00 gives
        /// "6".
        /// </summary>
        public static string Money(decimal value) { return value.ToString("0.##", CultureInfo.InvariantCulture); }

        /// <summary>
        /// Null text leaves the element empty, as the container elements need; the element is
        /// returned so children can be attached.
        /// </summary>
        private static XmlElement Add(XmlElement parent, string name, string text)
        {
            XmlElement element = parent.OwnerDocument.CreateElement(name);
            if (text != null) element.InnerText = text;
            parent.AppendChild(element);
            return element;
        }
    }
}
