/*
 * Builds a naturally sorted, de-duplicated image album, turns it into one PDF in a cache folder,
 * and loads single images as upright bitmaps with a size limit. Read checks the paths through Sort
 * and Supported and records a SourceFileStamp for each image. It then hands the list to
 * PdfEngine.FromImages and calls Changed with those stamps to reject images that were altered
 * during the conversion. Changed can also be given a stored stamp array and the same sorted paths
 * later, to see whether a result is stale.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace ZenteVel
{
    public static class PhotoAlbum
    {
        /// <summary>
        /// Extensions are matched after lower-casing the path's extension, so ".JPG" is accepted,
        /// while a path with no extension never matches.
        /// </summary>
        private static readonly string[] Types = { ".jpg", ".jpeg", ".png", ".bmp" };
        /// <summary>
        /// Orders paths by file name only, reading each run of ASCII digits as a number, so
        /// "img2.jpg" sorts before "img10.jpg". Text runs are compared under the Arabic culture,
        /// ignoring case and non-spacing marks.
        /// </summary>
        private sealed class NaturalNames : IComparer<string>
        {
            private readonly CompareInfo names = CultureInfo.GetCultureInfo("ar").CompareInfo;
            public int Compare(string left, string right)
            {
                string a = Digits.Latin(Path.GetFileName(left));
                string b = Digits.Latin(Path.GetFileName(right));
                int x = 0, y = 0;
                while (x < a.Length && y < b.Length)
                {
                    // When only one side is at a digit, the else branch takes that digit together
                    // with the non-digit text after it as a single run and compares it by culture.
                    bool da = a[x] >= '0' && a[x] <= '9', db = b[y] >= '0' && b[y] <= '9';
                    if (da && db)
                    {
                        int xe = x, ye = y;
                        while (xe < a.Length && a[xe] >= '0' && a[xe] <= '9') xe++;
                        while (ye < b.Length && b[ye] >= '0' && b[ye] <= '9') ye++;
                        // Leading zeros are skipped but the last digit is kept, so "000" counts as
                        // "0". A longer significant run is larger, and runs of equal length
                        // compare ordinally, which matches numeric order for ASCII digits.
                        int sx = x, sy = y;
                        while (sx < xe - 1 && a[sx] == '0') sx++;
                        while (sy < ye - 1 && b[sy] == '0') sy++;
                        int c = (xe - sx).CompareTo(ye - sy);
                        if (c == 0) c = string.CompareOrdinal(a.Substring(sx, xe - sx), b.Substring(sy, ye - sy));
                        if (c != 0) return c;
                        // Runs that are numerically equal fall back to their full length, so "7"
                        // sorts before "007".
                        c = (xe - x).CompareTo(ye - y);
                        if (c != 0) return c;
                        x = xe; y = ye;
                    }
                    else
                    {
                        int xe = x + 1, ye = y + 1;
                        while (xe < a.Length && (a[xe] < '0' || a[xe] > '9')) xe++;
                        while (ye < b.Length && (b[ye] < '0' || b[ye] > '9')) ye++;
                        int c = names.Compare(a.Substring(x, xe - x), b.Substring(y, ye - y), CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace);
                        if (c != 0) return c;
                        x = xe; y = ye;
                    }
                }
                // If one name runs out first, the name with less left sorts first. Names that
                // still tie, such as the same file name in two folders, are ordered by the whole
                // path, compared ordinally ignoring case.
                int final = (a.Length - x).CompareTo(b.Length - y);
                return final == 0 ? StringComparer.OrdinalIgnoreCase.Compare(left, right) : final;
            }
        }

        public static bool Supported(string path)
        {
            return Types.Contains(Path.GetExtension(path).ToLowerInvariant());
        }

        /// <summary>
        /// Makes each path absolute and drops repeats that differ only in case, keeping the first.
        /// Read depends on this order for both the PDF pages and the fingerprint.
        /// </summary>
        public static List<string> Sort(IEnumerable<string> paths)
        {
            return paths.Select(Path.GetFullPath).Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(p => p, new NaturalNames()).ToList();
        }

        /// <summary>
        /// Paths and stamps are compared by position, so both must be in the same order. Null
        /// stamps, a count mismatch, a moved, missing, resized or rewritten file, or an IO or
        /// access error all count as changed.
        /// </summary>
        public static bool Changed(IList<string> paths, SourceFileStamp[] files)
        {
            if (files == null || files.Length != paths.Count) return true;
            try
            {
                for (int i = 0; i < files.Length; i++)
                {
                    FileInfo info = new FileInfo(paths[i]);
                    if (!string.Equals(info.FullName, files[i].Path, StringComparison.OrdinalIgnoreCase) ||
                        !info.Exists || info.Length != files[i].Length ||
                        info.LastWriteTimeUtc.Ticks != files[i].ModifiedTicks) return true;
                }
                return false;
            }
            catch (IOException) { return true; }
            catch (UnauthorizedAccessException) { return true; }
        }

        public static CountResult Read(IList<string> input, string cache, System.Func<bool> cancelled)
        {
            string pdf = null;
            try
            {
                List<string> paths = Sort(input);
                if (paths.Count == 0 || paths.Count > 10000 || paths.Any(p => !Supported(p)))
                    throw new UserError("اختر من 1 إلى 10000 صورة JPG أو PNG أو BMP.");
                List<SourceFileStamp> stamps = new List<SourceFileStamp>();
                StringBuilder contentList = new StringBuilder();
                foreach (string path in paths)
                {
                    if (cancelled()) throw new System.OperationCanceledException();
                    FileInfo info = new FileInfo(path);
                    if (!info.Exists || info.Length == 0) throw new UserError("صورة مفقودة أو فارغة: " + Path.GetFileName(path));
                    stamps.Add(new SourceFileStamp { Path = info.FullName, Length = info.Length, ModifiedTicks = info.LastWriteTimeUtc.Ticks });
                    // Each line pairs a full path with Sources.Hash of its file. The SHA-256 of
                    // all the lines, as 64 lower-case hex characters, becomes the fingerprint, so
                    // renaming, reordering or editing any image changes it.
                    contentList.AppendLine(path + "|" + Sources.Hash(path));
                }
                Directory.CreateDirectory(cache);
                // A fresh GUID in the name keeps separate reads into the same cache folder from
                // sharing one file.
                pdf = Path.Combine(cache, "photos-" + Guid.NewGuid().ToString("N") + ".pdf");
                PdfEngine.FromImages(paths, pdf, cancelled, false);
                // The stamps were taken before conversion, so this catches an image that changed
                // while the PDF was being built.
                if (Changed(paths, stamps.ToArray())) throw new UserError("تغيرت إحدى الصور أثناء تجهيز المجموعة. أعد القراءة.");
                string fingerprint;
                using (SHA256 sha = SHA256.Create()) fingerprint = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(contentList.ToString()))).Replace("-", "").ToLowerInvariant();
                // SourceLength and SourceModifiedTicks come from the first image in sorted order.
                return new CountResult { Success = true, PdfPath = pdf, OriginalPages = paths.Count, PdfPages = paths.Count,
                    InputFiles = stamps.ToArray(), Fingerprint = fingerprint, SourceLength = stamps[0].Length, SourceModifiedTicks = stamps[0].ModifiedTicks };
            }
            catch (System.Exception ex)
            {
                // Failures, cancellation included, delete the partial PDF and return a failed
                // result instead of throwing.
                if (pdf != null) { try { File.Delete(pdf); } catch (IOException) { } }
                return new CountResult { Success = false, Error = ex is System.OperationCanceledException ? "أُوقف تجهيز الصور. اضغط إعادة القراءة." : "تعذر تجهيز الصور: " + ex.Message };
            }
        }

        public static Bitmap LoadBitmap(string path)
        {
            using (Image source = Image.FromFile(path))
            {
                // Property 0x112 is the EXIF orientation. A value from 1 to 8 indexes the map
                // directly, with slot 0 unused, and the image is turned upright before it is
                // scaled.
                if (source.PropertyIdList.Contains(0x112))
                {
                    int o = source.GetPropertyItem(0x112).Value[0];
                    RotateFlipType[] map = { RotateFlipType.RotateNoneFlipNone, RotateFlipType.RotateNoneFlipNone, RotateFlipType.RotateNoneFlipX,
                        RotateFlipType.Rotate180FlipNone, RotateFlipType.Rotate180FlipX, RotateFlipType.Rotate90FlipX, RotateFlipType.Rotate90FlipNone,
                        RotateFlipType.Rotate270FlipX, RotateFlipType.Rotate270FlipNone };
                    if (o >= 1 && o <= 8) source.RotateFlip(map[o]);
                }
                const double limit = 3508;
                // This only shrinks images, capping the longer side at 3508 pixels. A 7016 by 4000
                // photo gives a ratio of 0.5 and a 3508 by 2000 bitmap. Smaller photos keep their
                // size, and no side drops below 1.
                double ratio = System.Math.Min(1, limit / System.Math.Max(source.Width, source.Height));
                Bitmap bitmap = new Bitmap(System.Math.Max(1, (int)System.Math.Round(source.Width * ratio)), System.Math.Max(1, (int)System.Math.Round(source.Height * ratio)), PixelFormat.Format32bppArgb);
                try
                {
                    using (Graphics g = Graphics.FromImage(bitmap))
                    {
                        // A white fill replaces transparent areas. If drawing fails, the new
                        // bitmap is disposed; on success the caller owns it.
                        g.Clear(Color.White);
                        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                        g.DrawImage(source, new Rectangle(0, 0, bitmap.Width, bitmap.Height));
                    }
                    return bitmap;
                }
                catch { bitmap.Dispose(); throw; }
            }
        }
    }
}
