/*
 * Wraps the native PDFium library to count, measure, render and impose PDF pages and to build PDFs
 * from images. Every method that calls into the library (Count, Size, Detect, CopyPages, Build,
 * Render and FromImages) takes the Gate lock and calls Init first, so only one such operation runs
 * at a time. Source files are read fully into a pinned byte array by the nested Document class and
 * opened from memory. Build measures and flattens each distinct source page, gets one sheet layout
 * from Layout, then places scaled form objects on new sheets. CopyPages, Build and FromImages all
 * finish through Save, which writes to a temporary file and then swaps it into place.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace ZenteVel
{
    /// <summary>PDFium P/Invoke. نحمل المستندات من الذاكرة ولا نمرر أي مسار نصي إلى المكتبة.</summary>
    public static class PdfEngine
    {
        /// <summary>
        /// Serializes all native work; the static initialized flag is only read and written by
        /// Init, and Init runs only under this lock.
        /// </summary>
        private static readonly object Gate = new object();
        /// <summary>
        /// Set only after FPDF_InitLibrary returns without throwing, so a failed load leaves it
        /// false and a later call tries again.
        /// </summary>
        private static bool initialized;
        private const string Dll = "pdfium.dll";

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] private static extern void FPDF_InitLibrary();
        /// <summary>
        /// No password is supplied here, so files that need one fail to load and reach the code-4
        /// branch in Document.
        /// </summary>
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr FPDF_LoadMemDocument64(IntPtr data, UIntPtr size, IntPtr password);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] private static extern uint FPDF_GetLastError();
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] private static extern void FPDF_CloseDocument(IntPtr doc);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] private static extern int FPDF_GetPageCount(IntPtr doc);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr FPDF_LoadPage(IntPtr doc, int index);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] private static extern void FPDF_ClosePage(IntPtr page);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] private static extern float FPDF_GetPageWidthF(IntPtr page);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] private static extern float FPDF_GetPageHeightF(IntPtr page);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr FPDF_CreateNewDocument();
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr FPDFPage_New(IntPtr doc, int index, double width, double height);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] private static extern int FPDFPage_GenerateContent(IntPtr page);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] private static extern int FPDFPage_Flatten(IntPtr page, int flags);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr FPDF_NewXObjectFromPage(IntPtr dest, IntPtr src, int page);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] private static extern void FPDF_CloseXObject(IntPtr obj);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr FPDF_NewFormObjectFromXObject(IntPtr obj);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] private static extern void FPDFPageObj_Transform(IntPtr obj, double a, double b, double c, double d, double e, double f);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] private static extern int FPDFPage_InsertObject(IntPtr page, IntPtr obj);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr FPDFPageObj_CreateNewRect(float x, float y, float w, float h);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] private static extern int FPDFPageObj_SetStrokeColor(IntPtr obj, uint r, uint g, uint b, uint a);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] private static extern int FPDFPageObj_SetStrokeWidth(IntPtr obj, float width);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] private static extern int FPDFPath_SetDrawMode(IntPtr obj, int fillMode, int stroke);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] private static extern void FPDFPageObj_Destroy(IntPtr obj);

        /// <summary>
        /// Mirrors PDFium's file-write callback struct: Save sets Version to 1, and Write receives
        /// each chunk of the saved file and returns nonzero on success.
        /// </summary>
        private struct FileWrite { public int Version; public WriteBlock Write; }
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int WriteBlock(IntPtr self, IntPtr data, uint size);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] private static extern int FPDF_SaveAsCopy(IntPtr doc, ref FileWrite writer, uint flags);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr FPDFBitmap_CreateEx(int width, int height, int format, IntPtr buffer, int stride);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] private static extern void FPDFBitmap_Destroy(IntPtr bitmap);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] private static extern int FPDFBitmap_FillRect(IntPtr bitmap, int left, int top, int width, int height, uint color);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] private static extern void FPDF_RenderPageBitmap(IntPtr bitmap, IntPtr page, int startX, int startY, int sizeX, int sizeY, int rotate, int flags);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] private static extern int FPDF_ImportPagesByIndex(IntPtr destination, IntPtr source, [In] int[] indices, UIntPtr length, int index);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr FPDFPageObj_NewImageObj(IntPtr document);
        /// <summary>
        /// Mirrors PDFium's file-access struct for reading JPEG bytes: Length is the total byte
        /// count, Read copies a requested range into the native buffer, and FromImages leaves
        /// Parameter zero.
        /// </summary>
        private struct ImageAccess { public UIntPtr Length; public ImageReadBlock Read; public IntPtr Parameter; }
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int ImageReadBlock(IntPtr parameter, uint position, IntPtr buffer, uint size);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] private static extern int FPDFImageObj_LoadJpegFileInline(IntPtr pages, int count, IntPtr image, ref ImageAccess access);

        /// <summary>
        /// Draws an unfilled stroked rectangle at the given position and size, in page points, onto
        /// the page.
        /// </summary>
        private static void AddBorder(IntPtr page, double x, double y, double width, double height)
        {
            IntPtr obj = FPDFPageObj_CreateNewRect((float)x, (float)y, (float)width, (float)height);
            if (obj == IntPtr.Zero) throw new UserError("تعذر تجهيز إطار الصفحة.");
            try
            {
                // إطار رمادي داكن بسمك 0.65 نقطة حول الصفحة المدرجة، بدون تعبئة.
                if (FPDFPageObj_SetStrokeColor(obj, 45, 45, 45, 255) == 0
                    || FPDFPageObj_SetStrokeWidth(obj, 0.65f) == 0
                    || FPDFPath_SetDrawMode(obj, 0, 1) == 0
                    || FPDFPage_InsertObject(page, obj) == 0)
                    throw new UserError("تعذر رسم إطار الصفحة.");
                // The page now owns the rectangle, so clearing the handle keeps the finally block
                // from destroying an inserted object; it destroys obj only when a setup step
                // failed before insertion.
                obj = IntPtr.Zero;
            }
            finally { if (obj != IntPtr.Zero) FPDFPageObj_Destroy(obj); }
        }

        /// <summary>
        /// Copies the listed zero-based pages, in the given order, from source into a new document
        /// saved at destination, with no scaling or layout. A null or empty list is rejected before
        /// any native work, and the output handle is closed in finally whether the import or the
        /// save fails.
        /// </summary>
        internal static void CopyPages(string source, int[] indices, string destination)
        {
            if (indices == null || indices.Length == 0) throw new UserError("لم يتم اختيار أي شريحة.");
            lock (Gate)
            {
                Init();
                using (Document input = new Document(source))
                {
                    IntPtr output = FPDF_CreateNewDocument();
                    if (output == IntPtr.Zero) throw new UserError("تعذر إنشاء ملف الشرائح.");
                    try
                    {
                        // Index 0 inserts the imported pages at the start of the empty output; a
                        // zero return raises the error before anything is saved.
                        if (FPDF_ImportPagesByIndex(output, input.Handle, indices, (UIntPtr)indices.Length, 0) == 0)
                            throw new UserError("تعذر استخراج صفحات الشرائح المطلوبة.");
                        Save(output, destination);
                    }
                    finally { FPDF_CloseDocument(output); }
                }
            }
        }

        /// <summary>
        /// Must run under Gate. It initializes the library once per process and turns a missing or
        /// wrong-architecture native library, which surfaces on this first native call, into a
        /// UserError.
        /// </summary>
        private static void Init()
        {
            if (initialized) return;
            Program.NativePath();
            try { FPDF_InitLibrary(); initialized = true; }
            catch (DllNotFoundException) { throw new UserError("مكتبة PDF غير موجودة. فك ضغط الحزمة كاملة واترك مجلد native بجانب ZenbeBex.exe."); }
            catch (BadImageFormatException) { throw new UserError("مكتبة PDF غير متوافقة مع معمارية التشغيل. فك ضغط الحزمة كاملة واستخدم المكتبات المرفقة."); }
        }

        /// <summary>
        /// Owns one loaded source document and the pinned byte array it was opened from. The array
        /// must stay pinned for the document's whole life, so Dispose closes the handle first and
        /// frees the pin second.
        /// </summary>
        private sealed class Document : IDisposable
        {
            private GCHandle memory;
            public IntPtr Handle;
            public Document(string path)
            {
                // The size cap depends on process bitness: 768 MB when pointers are 8 bytes, 256
                // MB otherwise. It is checked before the array is allocated.
                int limitMb = IntPtr.Size == 8 ? 768 : 256;
                byte[] data;
                using (FileStream fs = Sources.OpenSaved(path))
                {
                    long length = fs.Length;
                    // For example, a 300 MB file in a 32-bit process gives 314572800 > 268435456
                    // and is rejected. The long multiplication keeps the limit from overflowing
                    // int, and the cap keeps the (int) cast below in range.
                    if (length > limitMb * 1024L * 1024L) throw new UserError("ملف PDF أكبر من " + limitMb + " ميجابايت.");
                    data = new byte[(int)length];
                    int offset = 0;
                    // Stream.Read may return fewer bytes than asked, so the loop repeats until the
                    // array is full; a zero read before then means the stream ended early.
                    while (offset < data.Length)
                    {
                        int read = fs.Read(data, offset, data.Length - offset);
                        if (read == 0) throw new EndOfStreamException("لم تكتمل قراءة PDF.");
                        offset += read;
                    }
                }
                // Pinned so the garbage collector cannot move the array while PDFium reads from
                // its address.
                memory = GCHandle.Alloc(data, GCHandleType.Pinned);
                Handle = FPDF_LoadMemDocument64(memory.AddrOfPinnedObject(), (UIntPtr)data.Length, IntPtr.Zero);
                if (Handle == IntPtr.Zero)
                {
                    // The error is read before the pin is freed. On failure the constructor
                    // throws, so the using block never gets an object to dispose and the pin must
                    // be released here.
                    uint code = FPDF_GetLastError(); memory.Free();
                    // Error code 4 is reported as a password-protected file; any other code is
                    // shown in the generic message.
                    if (code == 4) throw new UserError("ملف PDF محمي بكلمة مرور. افتح نسخة غير محمية ثم أضفها.");
                    throw new UserError("تعذرت قراءة PDF؛ قد يكون تالفًا أو غير مكتمل. رمز القراءة: " + code);
                }
            }
            /// <summary>
            /// A second call does nothing, because Handle is zeroed and IsAllocated is checked.
            /// </summary>
            public void Dispose()
            {
                if (Handle != IntPtr.Zero) { FPDF_CloseDocument(Handle); Handle = IntPtr.Zero; }
                if (memory.IsAllocated) memory.Free();
            }
        }

        /// <summary>
        /// Returns the file's page count and rejects any result below 1 or above one million.
        /// </summary>
        public static int Count(string path)
        {
            lock (Gate)
            {
                Init();
                using (Document doc = new Document(path))
                {
                    int n = FPDF_GetPageCount(doc.Handle);
                    if (n < 1 || n > 1000000) throw new UserError("ملف PDF لا يحتوي عدد صفحات صالحًا.");
                    return n;
                }
            }
        }

        /// <summary>
        /// Returns the width and height in PDF points of the page at index, the first page by
        /// default; the page is closed in finally even if a size call throws.
        /// </summary>
        public static SizeF Size(string path, int index = 0)
        {
            lock (Gate)
            {
                Init();
                using (Document doc = new Document(path))
                {
                    IntPtr page = FPDF_LoadPage(doc.Handle, index);
                    if (page == IntPtr.Zero) throw new UserError("تعذر قراءة أبعاد الصفحة.");
                    try { return new SizeF(FPDF_GetPageWidthF(page), FPDF_GetPageHeightF(page)); }
                    finally { FPDF_ClosePage(page); }
                }
            }
        }

        /// <summary>
        /// Collects every page's size in document order and hands the list to
        /// PageClassifier.Detect. Any page that fails to load aborts the whole scan and reports its
        /// one-based number.
        /// </summary>
        public static PageDetection Detect(string path)
        {
            lock (Gate)
            {
                Init();
                using (Document doc = new Document(path))
                {
                    List<SizeF> sizes = new List<SizeF>();
                    // n is read once when the loop starts, and a zero or negative count yields an
                    // empty list.
                    for (int i = 0, n = FPDF_GetPageCount(doc.Handle); i < n; i++)
                    {
                        IntPtr page = FPDF_LoadPage(doc.Handle, i);
                        if (page == IntPtr.Zero) throw new UserError("تعذر فحص الصفحة " + (i + 1));
                        try { sizes.Add(new SizeF(FPDF_GetPageWidthF(page), FPDF_GetPageHeightF(page))); }
                        finally { FPDF_ClosePage(page); }
                    }
                    return PageClassifier.Detect(sizes);
                }
            }
        }

        /// <summary>
        /// Chooses sheet size, orientation and grid for N-up printing. It tries each allowed
        /// orientation with each candidate column-by-row grid and keeps the pair that gives a
        /// source page of the given size the largest scale. It makes no native calls and takes no
        /// lock.
        /// </summary>
        public static PageLayout Layout(PrintOptions o, double sourceWidth, double sourceHeight)
        {
            o.Validate();
            if (sourceWidth <= 0 || sourceHeight <= 0) throw new UserError("أبعاد الصفحة غير صالحة.");
            // Sheet dimensions are in points (millimetres times 72 / 25.4): A3 is 297 x 420 mm,
            // and any other paper value falls back to 210 x 297 mm.
            double portrait = o.Paper == "A3" ? 841.8897638 : 595.2755906;
            double landscape = o.Paper == "A3" ? 1190.551181 : 841.8897638;
            // Each row of the array is one candidate grid, stored as {columns, rows}.
            int[,] matrices;
            switch (o.Nup)
            {
                case 2: matrices = new int[,] { { 2, 1 }, { 1, 2 } }; break;       // 2-UP: صف، عمود
                case 4: matrices = new int[,] { { 2, 2 } }; break;                  // 4-UP: 2 عمود × 2 صف
                case 6: matrices = new int[,] { { 3, 2 }, { 2, 3 } }; break;        // 6-UP
                case 9: matrices = new int[,] { { 3, 3 } }; break;                  // 9-UP
                // Any Nup other than 2, 4, 6 or 9 gets a single 1 x 1 grid.
                default: matrices = new int[,] { { 1, 1 } }; break;
            }
            // An explicit two-page layout replaces the two candidates with one fixed grid; any
            // other value keeps both in the scale contest.
            if (o.Nup == 2 && o.TwoPageLayout == "horizontal") matrices = new int[,] { { 2, 1 } };
            if (o.Nup == 2 && o.TwoPageLayout == "vertical") matrices = new int[,] { { 1, 2 } };

            PageLayout best = null; double bestScale = -1;
            // Orientation 0 is portrait and 1 is landscape. A fixed Orientation skips the other
            // one, while any other value tries both.
            for (int orientation = 0; orientation <= 1; orientation++)
            {
                if (o.Orientation == "portrait" && orientation == 1) continue;
                if (o.Orientation == "landscape" && orientation == 0) continue;
                for (int mi = 0; mi < matrices.GetLength(0); mi++)
                {
                    // Margin converts millimetres to points, so 10 mm becomes 10 * 72 / 25.4 ≈
                    // 28.35 pt. Gap is 6 pt between cells, or 0 for one-up.
                    PageLayout candidate = new PageLayout
                    {
                        Width = orientation == 1 ? landscape : portrait,
                        Height = orientation == 1 ? portrait : landscape,
                        Cols = matrices[mi, 0], Rows = matrices[mi, 1],
                        Margin = (double)o.MarginMm * 72.0 / 25.4, Gap = o.Nup == 1 ? 0 : 6
                    };
                    // نختار الاتجاه والمصفوفة اللذين يعطيان الصفحة أكبر مقياس في التخطيط.
                    double scale = Math.Min(candidate.CellWidth / sourceWidth, candidate.CellHeight / sourceHeight);
                    // Strict greater-than keeps the earlier candidate on a tie, so portrait and
                    // the first grid in the array win equal scales.
                    if (scale > bestScale) { bestScale = scale; best = candidate; }
                }
            }
            // Fails when no candidate was kept or the chosen grid leaves cells without a positive
            // size.
            if (best == null || best.CellWidth <= 0 || best.CellHeight <= 0) throw new UserError("تخطيط الصفحة غير صالح.");
            return best;
        }

        /// <summary>
        /// Imposes the listed zero-based source pages onto N-up print sheets saved at destination,
        /// in order and with repeats allowed, and returns the number of sheets written. Indices are
        /// range-checked, each distinct page is flattened once, and the layout is computed once
        /// from the first listed page's size, so later pages of other sizes are scaled into the
        /// same cells. When blankBack and o.Duplex are both set, an odd sheet count is padded with
        /// one blank sheet.
        /// </summary>
        public static int Build(string source, IList<int> indices, PrintOptions o, string destination, bool blankBack)
        {
            lock (Gate)
            {
            Init();
            o.Validate();
            if (indices == null || indices.Count == 0) throw new UserError("لا توجد صفحات لتجهيزها.");
            if (indices.Count > 200000) throw new UserError("الطلب كبير جدًا للتجهيز دفعة واحدة. جهّزه على أجزاء.");
            // Full paths are compared case-insensitively, so a destination that names the source
            // through different casing or relative segments is still rejected.
            if (string.Equals(Path.GetFullPath(source), Path.GetFullPath(destination), StringComparison.OrdinalIgnoreCase)) throw new UserError("لا يمكن حفظ الناتج فوق الملف الأصلي.");
            using (Document input = new Document(source))
            {
                int total = FPDF_GetPageCount(input.Handle);
                // Every index is checked before any output is built, so one bad index fails the
                // call without partial work.
                if (indices.Any(i => i < 0 || i >= total)) throw new UserError("يوجد رقم صفحة خارج الملف.");
                IntPtr output = FPDF_CreateNewDocument();
                if (output == IntPtr.Zero) throw new UserError("تعذر إنشاء ملف PDF.");
                try
                {
                    // Keyed by source index, so a page listed several times is measured and
                    // flattened only once.
                    Dictionary<int, SizeF> sizes = new Dictionary<int, SizeF>();
                    foreach (int index in indices.Distinct())
                    {
                        IntPtr page = FPDF_LoadPage(input.Handle, index);
                        if (page == IntPtr.Zero) throw new UserError("تعذر تحميل الصفحة " + (index + 1));
                        try
                        {
                            sizes[index] = new SizeF(FPDF_GetPageWidthF(page), FPDF_GetPageHeightF(page));
                            // نرسم الصفحة مع تعليقاتها مرة على صورة صغيرة، ثم نثبت التعليقات في محتوى الصفحة.
                            IntPtr pixel = Marshal.AllocHGlobal(64);
                            IntPtr bitmap = IntPtr.Zero;
                            try
                            {
                                // A 4 x 4 bitmap at 4 bytes per pixel needs a 16-byte stride and
                                // 64 bytes, which matches the buffer above; the rendered pixels
                                // are then discarded.
                                bitmap = FPDFBitmap_CreateEx(4, 4, 4, pixel, 16);
                                if (bitmap == IntPtr.Zero) throw new UserError("تعذر تجهيز تعليقات الصفحة.");
                                FPDFBitmap_FillRect(bitmap, 0, 0, 4, 4, 0xffffffffu);
                                // Uses the same annotation and printing flags as Render.
                                FPDF_RenderPageBitmap(bitmap, page, 0, 0, 4, 4, 0, 0x0001 | 0x0800);
                            }
                            finally
                            {
                                if (bitmap != IntPtr.Zero) FPDFBitmap_Destroy(bitmap);
                                Marshal.FreeHGlobal(pixel);
                            }
                            // A zero return from Flatten fails the page. The flattening changes
                            // the page inside input.Handle, which is the document
                            // FPDF_NewXObjectFromPage copies from later.
                            if (FPDFPage_Flatten(page, 1) == 0) throw new UserError("تعذر تجهيز تعليقات الصفحة " + (index + 1));
                        }
                        finally { FPDF_ClosePage(page); }
                    }
                    // Layout is sized from the first listed page only; indices[0] is always
                    // present in sizes because every listed index was measured above.
                    SizeF firstSize = sizes[indices[0]];
                    PageLayout layout = Layout(o, firstSize.Width, firstSize.Height);
                    int outIndex = 0;
                    // Each sheet takes the next Nup listed pages. For example, 7 pages at 4-up
                    // give sheets starting at 0 and 4, and the second sheet holds 3 pages.
                    for (int start = 0; start < indices.Count; start += o.Nup)
                    {
                        // outIndex appends the sheets in order, and after the loop it equals the
                        // sheet count that is returned.
                        IntPtr newPage = FPDFPage_New(output, outIndex++, layout.Width, layout.Height);
                        if (newPage == IntPtr.Zero) throw new UserError("تعذر إنشاء صفحة الطباعة.");
                        try
                        {
                            for (int slot = 0; slot < o.Nup && start + slot < indices.Count; slot++)
                            {
                                int sourceIndex = indices[start + slot];
                                SizeF size = sizes[sourceIndex];
                                // Each placement creates a separate XObject, so a repeated index
                                // is imported again; the XObject is closed in finally once its
                                // form object exists.
                                IntPtr xobject = FPDF_NewXObjectFromPage(output, input.Handle, sourceIndex);
                                if (xobject == IntPtr.Zero) throw new UserError("تعذر إدراج الصفحة " + (sourceIndex + 1));
                                IntPtr form = IntPtr.Zero;
                                try
                                {
                                    form = FPDF_NewFormObjectFromXObject(xobject);
                                    if (form == IntPtr.Zero) throw new UserError("تعذر إدراج محتوى الصفحة.");
                                    Point slotPosition = LayoutSlots.Cell(layout, slot, o);
                                    int row = slotPosition.Y; int col = slotPosition.X;
                                    // One uniform scale makes the whole page fit its cell. For
                                    // example, a 595 x 842 pt page in a 270 x 390 pt cell gets
                                    // min(0.454, 0.463) = 0.454.
                                    double scale = Math.Min(layout.CellWidth / size.Width, layout.CellHeight / size.Height);
                                    // x starts at the left margin, steps one cell plus one gap per
                                    // column, then centres the scaled page horizontally in the
                                    // cell.
                                    double x = layout.Margin + col * (layout.CellWidth + layout.Gap) + (layout.CellWidth - size.Width * scale) / 2.0;
                                    // PDF y runs upward from the bottom, so rows are counted down
                                    // from the top margin. Row 0's cell bottom is Height - Margin
                                    // - CellHeight, and the scaled page is then centred vertically
                                    // in the cell.
                                    double y = layout.Height - layout.Margin - (row + 1) * layout.CellHeight - row * layout.Gap + (layout.CellHeight - size.Height * scale) / 2.0;
                                    // The matrix (scale, 0, 0, scale, x, y) scales about the
                                    // origin and then moves the form's origin to (x, y).
                                    FPDFPageObj_Transform(form, scale, 0, 0, scale, x, y);
                                    if (FPDFPage_InsertObject(newPage, form) == 0) throw new UserError("تعذر تثبيت الصفحة في التخطيط.");
                                    // After insertion the sheet owns the form. Clearing the handle
                                    // stops finally from destroying it, while the XObject is still
                                    // closed there.
                                    form = IntPtr.Zero;
                                    // The border outlines the scaled page, not the whole cell.
                                    if (o.PageBorder) AddBorder(newPage, x, y, size.Width * scale, size.Height * scale);
                                }
                                finally
                                {
                                    if (form != IntPtr.Zero) FPDFPageObj_Destroy(form);
                                    FPDF_CloseXObject(xobject);
                                }
                            }
                            // Content must be generated before the sheet is closed, or the
                            // inserted objects are not written into the sheet's content.
                            if (FPDFPage_GenerateContent(newPage) == 0) throw new UserError("تعذر حفظ محتوى صفحة الطباعة.");
                        }
                        finally { FPDF_ClosePage(newPage); }
                    }
                    // For example, 5 sheets with duplex leave outIndex at 5, so a sixth blank
                    // sheet is added, 6 is returned and the sheet count is even.
                    if (blankBack && o.Duplex && outIndex % 2 == 1)
                    {
                        IntPtr blank = FPDFPage_New(output, outIndex++, layout.Width, layout.Height);
                        if (blank == IntPtr.Zero) throw new UserError("تعذر تجهيز الظهر الفارغ.");
                        try { if (FPDFPage_GenerateContent(blank) == 0) throw new UserError("تعذر حفظ الظهر الفارغ."); }
                        finally { FPDF_ClosePage(blank); }
                    }
                    // Save runs only after every sheet succeeds, so any error above leaves
                    // destination untouched.
                    Save(output, destination); return outIndex;
                }
                finally { FPDF_CloseDocument(output); }
            }
            }
        }

        /// <summary>
        /// Writes doc to a uniquely named temporary file beside destination, then replaces or moves
        /// it into place. The finally block deletes the temporary file if it still exists, whatever
        /// the outcome.
        /// </summary>
        private static void Save(IntPtr doc, string destination)
        {
            string directory = Path.GetDirectoryName(Path.GetFullPath(destination));
            // Creates any missing folders; an existing directory is left as it is.
            Directory.CreateDirectory(directory);
            // حفظ غير ذري مجارٍ قد يترك PDF ناقصًا. نكتب الناتج كاملًا إلى ملف مؤقت في المجلد نفسه،
            // ثم نستبدل المقصد بعملية واحدة بعد نجاح الكتابة والتفريغ فقط.
            string temporary = Path.Combine(directory, ".talnotra-" + Guid.NewGuid().ToString("N") + ".tmp");
            // Exceptions must not cross back through native code, so the callback stores the
            // exception here and returns 0, and the caller checks it after FPDF_SaveAsCopy
            // returns.
            Exception writeError = null;
            try
            {
                // CreateNew throws if the name already exists, so an existing file is never
                // overwritten at this step.
                using (FileStream stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    // One 64 KB buffer is reused for every callback chunk.
                    byte[] buffer = new byte[64 * 1024];
                    WriteBlock block = delegate(IntPtr self, IntPtr data, uint size)
                    {
                        try
                        {
                            long copied = 0;
                            while (copied < size)
                            {
                                // Copies in chunks no larger than the buffer. For example, a
                                // 150000-byte block is written as 65536, 65536 and 18928 bytes.
                                int part = (int)Math.Min(buffer.Length, size - copied);
                                Marshal.Copy(new IntPtr(data.ToInt64() + copied), buffer, 0, part);
                                stream.Write(buffer, 0, part);
                                copied += part;
                            }
                            return 1;
                        }
                        catch (Exception ex) { writeError = ex; return 0; }
                    };
                    FileWrite writer = new FileWrite { Version = 1, Write = block };
                    // A zero result or a recorded callback error fails the save before anything
                    // reaches destination.
                    if (FPDF_SaveAsCopy(doc, ref writer, 0) == 0 || writeError != null) throw new UserError("تعذر حفظ PDF. تأكد من مساحة القرص وصلاحية المجلد.");
                    // Keeps the delegate alive until saving ends, so the collector cannot reclaim
                    // it while native code holds its function pointer.
                    GC.KeepAlive(block);
                    stream.Flush();
                }
                // File.Replace swaps an existing destination in one operation, and File.Move
                // handles a destination that does not exist yet.
                if (File.Exists(destination)) File.Replace(temporary, destination, null);
                else File.Move(temporary, destination);
            }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }

        /// <summary>
        /// Renders one page into a new 32-bit bitmap that fits inside maxWidth by maxHeight and
        /// keeps the page's aspect ratio, drawing straight into the locked GDI+ pixel memory. The
        /// caller owns the returned Bitmap; on failure the bitmap is unlocked and disposed before
        /// the exception propagates.
        /// </summary>
        public static Bitmap Render(string path, int index, int maxWidth, int maxHeight, bool grayscale)
        {
            lock (Gate)
            {
                Init();
                using (Document doc = new Document(path))
                {
                    if (index < 0 || index >= FPDF_GetPageCount(doc.Handle)) throw new UserError("رقم صفحة المعاينة غير صالح.");
                    IntPtr page = FPDF_LoadPage(doc.Handle, index);
                    if (page == IntPtr.Zero) throw new UserError("تعذر تحميل صفحة المعاينة.");
                    try
                    {
                        double pageWidth = FPDF_GetPageWidthF(page), pageHeight = FPDF_GetPageHeightF(page);
                        // Dividing an int by a double gives floating point. For example, a 612 x
                        // 792 pt page in a 400 x 400 box gets min(0.654, 0.505) = 0.505 and
                        // renders at 309 x 400.
                        double scale = Math.Min(maxWidth / pageWidth, maxHeight / pageHeight);
                        // Each side is at least 1 pixel, because Bitmap rejects a zero size.
                        int w = Math.Max(1, (int)Math.Round(pageWidth * scale)), h = Math.Max(1, (int)Math.Round(pageHeight * scale));
                        Bitmap bmp = new Bitmap(w, h, PixelFormat.Format32bppArgb);
                        BitmapData data = bmp.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
                        // This wraps bmp's pixel memory. Destroying the wrapper in finally leaves
                        // those pixels, which bmp owns, in place.
                        IntPtr fpdfBitmap = IntPtr.Zero;
                        try
                        {
                            // التنسيق 4 في PDFium (BGRA) يطابق ترتيب Format32bppArgb في GDI+، فنرسم مباشرة في ذاكرة الصورة.
                            fpdfBitmap = FPDFBitmap_CreateEx(w, h, 4, data.Scan0, data.Stride);
                            if (fpdfBitmap == IntPtr.Zero) throw new UserError("تعذر إنشاء صورة المعاينة.");
                            // نملأ الصورة كاملة بالأبيض ثم نرسم الصفحة فوقها.
                            FPDFBitmap_FillRect(fpdfBitmap, 0, 0, w, h, 0xffffffffu);
                            // ANNOT يرسم التعليقات، PRINTING يرسم بوضع الطباعة، GRAYSCALE يرسم بتدرج الرمادي.
                            FPDF_RenderPageBitmap(fpdfBitmap, page, 0, 0, w, h, 0, 0x0001 | 0x0800 | (grayscale ? 0x0008 : 0));
                        }
                        catch { bmp.UnlockBits(data); bmp.Dispose(); throw; }
                        finally { if (fpdfBitmap != IntPtr.Zero) FPDFBitmap_Destroy(fpdfBitmap); }
                        // Unlocked here only on success. The catch above has already unlocked on
                        // failure, so the unlock runs exactly once either way.
                        bmp.UnlockBits(data);
                        return bmp;
                    }
                    finally { FPDF_ClosePage(page); }
                }
            }
        }

        // كل صورة تصبح صفحة مستقلة في ملف PDF.
        public static void FromImages(IList<string> paths, string destination, Func<bool> cancelled, bool a4 = false)
        {
            // Creates one page per image path, in order. It checks cancelled before each image and
            // again before saving, so a cancel throws and discards the whole document instead of
            // saving part of it.
            lock (Gate)
            {
                Init();
                IntPtr output = FPDF_CreateNewDocument();
                if (output == IntPtr.Zero) throw new UserError("تعذر إنشاء ملف الصور.");
                try
                {
                    for (int i = 0; i < paths.Count; i++)
                    {
                        if (cancelled()) throw new OperationCanceledException();
                        using (Bitmap bmp = PhotoAlbum.LoadBitmap(paths[i]))
                        {
                            // حجم الصفحة من الصورة بدقة 150 نقطة في البوصة، أو صفحة A4 كاملة.
                            double width = a4 ? 595.2755905511812 : bmp.Width * 72.0 / 150.0;
                            double height = a4 ? 841.8897637795276 : bmp.Height * 72.0 / 150.0;
                            // For example, a 1500 x 3000 pixel image at 150 dpi becomes a 720 x
                            // 1440 pt page.
                            IntPtr page = FPDFPage_New(output, i, width, height);
                            IntPtr image = IntPtr.Zero;
                            if (page == IntPtr.Zero) throw new UserError("تعذر تجهيز صفحة الصورة.");
                            try
                            {
                                byte[] jpeg;
                                using (MemoryStream ms = new MemoryStream())
                                {
                                    // Every image is re-encoded as JPEG at quality 95, whatever
                                    // its original format, so it can be embedded through the JPEG
                                    // loader.
                                    using (EncoderParameters p = new EncoderParameters(1))
                                    {
                                        p.Param[0] = new EncoderParameter(Encoder.Quality, 95L);
                                        bmp.Save(ms, ImageCodecInfo.GetImageEncoders().First(c => c.MimeType == "image/jpeg"), p);
                                        jpeg = ms.ToArray();
                                    }
                                }
                                ImageAccess access = new ImageAccess
                                {
                                    Length = (UIntPtr)jpeg.Length,
                                    Read = delegate(IntPtr parameter, uint position, IntPtr buffer, uint size)
                                    {
                                        // Rejects any read beyond the array. The ulong sum cannot
                                        // wrap, so position 4294967295 plus size 10 stays exact.
                                        if ((ulong)position + size > (ulong)jpeg.LongLength || size > int.MaxValue) return 0;
                                        Marshal.Copy(jpeg, (int)position, buffer, (int)size); return 1;
                                    }
                                };
                                image = FPDFPageObj_NewImageObj(output);
                                // Short-circuit: loading is not attempted when the image object
                                // could not be created.
                                if (image == IntPtr.Zero || FPDFImageObj_LoadJpegFileInline(IntPtr.Zero, 0, image, ref access) == 0)
                                    throw new UserError("تعذر إدراج الصورة " + Path.GetFileName(paths[i]));
                                // Keeps the read delegate alive until loading ends, since native
                                // code calls it through a function pointer.
                                GC.KeepAlive(access.Read);
                                // الصورة تملأ الصفحة كاملة.
                                FPDFPageObj_Transform(image, width, 0, 0, height, 0, 0);
                                // An image object starts as a 1 x 1 unit square, so the transform
                                // above scales it to width x height points; in A4 mode this
                                // stretches the image without keeping its aspect ratio. The page
                                // takes ownership here, which is why image is cleared next.
                                FPDFPage_InsertObject(page, image);
                                image = IntPtr.Zero;
                                if (FPDFPage_GenerateContent(page) == 0) throw new UserError("تعذر حفظ صفحة الصورة.");
                            }
                            finally { if (image != IntPtr.Zero) FPDFPageObj_Destroy(image); FPDF_ClosePage(page); }
                        }
                    }
                    // A final check, so a cancel that arrives during the last image still prevents
                    // saving.
                    if (cancelled()) throw new OperationCanceledException();
                    Save(output, destination);
                }
                finally { FPDF_CloseDocument(output); }
            }
        }
    }
}
