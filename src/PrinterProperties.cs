/*
 * Lets the user set printer-driver options in the driver's own dialog, saves the resulting
 * device-mode bytes per printer as Base64 in a JSON file, and later loads them into a
 * PrintDocument. Show and Apply both open the printer, ask DocumentProperties for the buffer size
 * and merge saved bytes with the driver before using them. Gate serialises reads and writes of the
 * stored preferences.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ZenteVel
{
    public sealed class PrinterInfo
    {
        public string Name { get; set; }
        public bool Duplex { get; set; }
        public bool Color { get; set; }
        public List <string> Papers { get; set; }
        /// <summary>
        /// Papers starts as an empty list rather than null.
        /// </summary>
        public PrinterInfo() { Papers = new List <string> (); }
    }
    public static class PrinterProperties
    {
        const uint GMEM_MOVEABLE = 2;
        const uint GMEM_ZEROINIT = 0x40;
        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool OpenPrinter(string name, out IntPtr printer, IntPtr defaults);
        [DllImport("winspool.drv", SetLastError = true)]
        static extern bool ClosePrinter(IntPtr printer);
        [DllImport("winspool.drv", CharSet = CharSet.Unicode)]
        static extern int DocumentProperties(IntPtr owner, IntPtr printer, string name, IntPtr output, IntPtr input, int mode);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern IntPtr GlobalAlloc(uint flags, UIntPtr bytes);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern IntPtr GlobalLock(IntPtr memory);
        [DllImport("kernel32.dll")]
        static extern bool GlobalUnlock(IntPtr memory);
        [DllImport("kernel32.dll")]
        static extern IntPtr GlobalFree(IntPtr memory);
        static string StorePath { get { return Path.Combine(AppPaths.Root, "printer-preferences.json"); } }
        static readonly object Gate = new object();
        /// <summary>
        /// A missing store gives an empty case-insensitive map; an unreadable file or null JSON
        /// gives an empty default map.
        /// </summary>
        static Dictionary<string, string> Read()
        {
            if (!File.Exists(StorePath)) return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try { return Json.Read<Dictionary<string, string>>(StorePath) ?? new Dictionary<string, string>(); }
            catch { return new Dictionary<string, string>(); }
        }
        /// <summary>
        /// Returns null when the printer has no entry or its text is not valid Base64.
        /// </summary>
        static byte[] Saved(string name)
        {
            lock (Gate)
            {
                string raw;
                if (!Read().TryGetValue(name, out raw)) return null;
                try { return Convert.FromBase64String(raw); }
                catch { return null; }
            }
        }
        public static bool Show(IWin32Window owner, string name)
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT) throw new UserError("خصائص الطابعة متاحة على ويندوز مع تعريف الطابعة المثبت.");
            if (!new PrinterSettings { PrinterName = name }.IsValid) throw new UserError("اختر طابعة مثبتة أولًا.");
            IntPtr printer = IntPtr.Zero, block = IntPtr.Zero;
            try
            {
                if (!OpenPrinter(name, out printer, IntPtr.Zero)) throw new UserError("تعذر فتح تعريف الطابعة.");
                // Mode 0 asks the driver only for the size of its device-mode buffer.
                int size = DocumentProperties(IntPtr.Zero, printer, name, IntPtr.Zero, IntPtr.Zero, 0);
                // Sizes outside the accepted range are rejected as an invalid driver.
                if (size < 220 || size > 16777216) throw new UserError("تعريف الطابعة لا يعرض خصائص صالحة.");
                block = Marshal.AllocHGlobal(size);
                // Fills the buffer with the driver's current settings as a starting point.
                if (DocumentProperties(IntPtr.Zero, printer, name, block, IntPtr.Zero, 2) < 0) throw new UserError("تعذر قراءة خصائص الطابعة.");
                byte[] saved = Saved(name);
                // Saved bytes are used only when their length equals the driver's current size; if
                // the driver rejects the merge, the buffer is reloaded with its settings.
                if (saved != null && saved.Length == size)
                {
                    Marshal.Copy(saved, 0, block, size);
                    if (DocumentProperties(IntPtr.Zero, printer, name, block, block, 10) < 0) DocumentProperties(IntPtr.Zero, printer, name, block, IntPtr.Zero, 2);
                }
                // Shows the driver dialog on the buffer; result 2 returns false with nothing
                // saved, and anything other than 1 is an error.
                int result = DocumentProperties(owner.Handle, printer, name, block, block, 2 | 4 | 8);
                if (result == 2) return false;
                if (result != 1) throw new UserError("لم يكتمل ضبط خصائص الطابعة.");
                byte[] values = new byte[size];
                Marshal.Copy(block, values, 0, size);
                // Re-reads the store inside the lock so saving one printer keeps entries written
                // for others.
                lock (Gate)
                {
                    var store = Read();
                    store[name] = Convert.ToBase64String(values);
                    Directory.CreateDirectory(AppPaths.Root);
                    Json.Write(StorePath, store);
                }
                return true;
            }
            finally
            {
                if (block != IntPtr.Zero) Marshal.FreeHGlobal(block);
                if (printer != IntPtr.Zero) ClosePrinter(printer);
            }
        }
        public static void Apply(PrintDocument document, string name)
        {
            // On non-Windows systems or without saved settings the document is left untouched.
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
                return;
            byte[] saved = Saved(name);
            if (saved == null)
                return;
            IntPtr printer = IntPtr.Zero, mutable = IntPtr.Zero, handle = IntPtr.Zero, pointer = IntPtr.Zero;
            try
            {
                if (!OpenPrinter(name, out printer, IntPtr.Zero)) throw new UserError("تعذر فتح الطابعة لتطبيق خصائصها.");
                int size = DocumentProperties(IntPtr.Zero, printer, name, IntPtr.Zero, IntPtr.Zero, 0);
                // A driver whose buffer size changed since saving must be configured again.
                if (size != saved.Length) throw new UserError("تغير تعريف الطابعة. افتح خصائص الطابعة واعتمدها من جديد.");
                mutable = Marshal.AllocHGlobal(size);
                Marshal.Copy(saved, 0, mutable, size);
                if (DocumentProperties(IntPtr.Zero, printer, name, mutable, mutable, 10) < 0) throw new UserError("تعذر اعتماد خصائص الطابعة المحفوظة. افتح خصائص الطابعة مجددًا.");
                // SetHdevmode takes a global memory handle, so the merged bytes go through the
                // saved array into movable memory.
                handle = GlobalAlloc(GMEM_MOVEABLE | GMEM_ZEROINIT, new UIntPtr((uint)size));
                if (handle == IntPtr.Zero) throw new System.OutOfMemoryException();
                pointer = GlobalLock(handle);
                if (pointer == IntPtr.Zero) throw new System.OutOfMemoryException();
                Marshal.Copy(mutable, saved, 0, size);
                Marshal.Copy(saved, 0, pointer, size);
                GlobalUnlock(handle);
                // Cleared after unlocking so the finally block does not unlock a second time.
                pointer = IntPtr.Zero;
                document.PrinterSettings.SetHdevmode(handle);
                document.DefaultPageSettings.SetHdevmode(handle);
            }
            finally
            {
                // Unlocks only if an exception left the memory locked, then frees every handle and
                // buffer that was allocated.
                if (pointer != IntPtr.Zero)
                    GlobalUnlock(handle);
                if (handle != IntPtr.Zero)
                    GlobalFree(handle);
                if (mutable != IntPtr.Zero)
                    Marshal.FreeHGlobal(mutable);
                if (printer != IntPtr.Zero)
                    ClosePrinter(printer);
            }
        }
    }
}
