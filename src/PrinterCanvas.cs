/*
 * Holds a printer's printable area in device pixels and its resolution, and draws a PDF page into
 * that area scaled to fit and centred.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.Runtime.InteropServices;

namespace ZenteVel
{
    public sealed class PrinterCanvas
    {
        [DllImport("gdi32.dll")]
        static extern int GetDeviceCaps(IntPtr hdc, int index);
        public int Width { get; private set; }
        public int Height { get; private set; }
        public int DpiX { get; private set; }
        public int DpiY { get; private set; }
        public PrinterCanvas(int width, int height, int dpiX, int dpiY)
        {
            // Every dimension must be positive, or the driver's printable area is reported as
            // unreadable.
            if (width <= 0 || height <= 0 || dpiX <= 0 || dpiY <= 0) throw new UserError("تعذر قراءة مساحة الطباعة الفعلية من تعريف الطابعة. أعد اختيار الطابعة أو احفظ PDF للطباعة الخارجية.");
            Width = width;
            Height = height;
            DpiX = dpiX;
            DpiY = dpiY;
        }
        public static PrinterCanvas Read(Graphics graphics)
        {
            IntPtr hdc = graphics.GetHdc();
            // The four device-capability reads fill width, height, dpiX and dpiY in that order;
            // the device context is released even when construction throws.
            try { return new PrinterCanvas(GetDeviceCaps(hdc, 8), GetDeviceCaps(hdc, 10), GetDeviceCaps(hdc, 88), GetDeviceCaps(hdc, 90)); }
            finally { graphics.ReleaseHdc(hdc); }
        }
        public RectangleF Fit(SizeF pdfPoints)
        {
            if (pdfPoints.Width <= 0 || pdfPoints.Height <= 0 || float.IsNaN(pdfPoints.Width) || float.IsNaN(pdfPoints.Height) || float.IsInfinity(pdfPoints.Width) || float.IsInfinity(pdfPoints.Height)) throw new UserError("أبعاد صفحة PDF غير صالحة للطباعة.");
            // Scale is printable inches per PDF point on the tighter axis, e.g. 4800x6600 px at
            // 600 dpi against 612x792 pt gives min(8/612, 11/792) ≈ 0.01307.
            double scale = Math.Min(Width / (double)DpiX / pdfPoints.Width, Height / (double)DpiY / pdfPoints.Height);
            float width = (float)(pdfPoints.Width * scale * DpiX);
            float height = (float)(pdfPoints.Height * scale * DpiY);
            // Continuing the example: 4800 x ≈6212 px, offset ≈194 px from the top, so the page
            // sits centred with equal margins.
            return new RectangleF((Width - width) / 2f, (Height - height) / 2f, width, height);
        }
        public void Draw(Graphics graphics, string pdfPath, int face, bool grayscale)
        {
            RectangleF destination = Fit(PdfEngine.Size(pdfPath, face));
            const int printRenderDpi = 300;
            // The bitmap resolution is capped at 300 dpi or the device's lower resolution, e.g. a
            // 4800 px wide area at 600 dpi renders 2400 px wide.
            int dpi = Math.Min(printRenderDpi, Math.Min(DpiX, DpiY));
            int widthPx = Math.Max(1, (int)Math.Ceiling(destination.Width / DpiX * dpi));
            int heightPx = Math.Max(1, (int)Math.Ceiling(destination.Height / DpiY * dpi));
            using (Bitmap image = PdfEngine.Render(pdfPath, face, widthPx, heightPx, grayscale))
            {
                // The transform is reset and units set to pixels so the destination maps to device
                // pixels; the caller's graphics state is restored afterwards.
                GraphicsState state = graphics.Save();
                try
                {
                    graphics.ResetTransform();
                    graphics.PageUnit = GraphicsUnit.Pixel;
                    graphics.PageScale = 1f;
                    graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    graphics.DrawImage(image, destination, new RectangleF(0, 0, image.Width, image.Height), GraphicsUnit.Pixel);
                }
                finally { graphics.Restore(state); }
            }
        }
    }
}
