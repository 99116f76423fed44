/*
 * Edits the printer driver's DEVMODE buffer so a PrintDocument uses its chosen duplex setting.
 * Apply takes the buffer from GetHdevmode and copies it into a managed array. It passes the array
 * through SetDuplex, which calls Normalize first, then writes the result back and hands the handle
 * to both the printer and page settings.
 */
using System;
using System.Drawing.Printing;
using System.Runtime.InteropServices;

namespace ZenteVel
{
    public static class PreparedPrinterMode
    {
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr GlobalLock(IntPtr memory);

        [DllImport("kernel32.dll")]
        private static extern bool GlobalUnlock(IntPtr memory);

        [DllImport("kernel32.dll")]
        private static extern IntPtr GlobalFree(IntPtr memory);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern UIntPtr GlobalSize(IntPtr memory);

        public static byte[] Normalize(byte[] input)
        {
            // The values at offsets 68 and 70 are read as two sizes whose sum must fit in the
            // buffer. Together with the 96-byte check in SetDuplex, these checks keep every later
            // write inside the array.
            if (input == null || input.Length < 86) throw new UserError("إعدادات تعريف الطابعة غير مكتملة.");
            int privateSize = BitConverter.ToUInt16(input, 68), extraSize = BitConverter.ToUInt16(input, 70);
            if (privateSize < 86 || privateSize + extraSize > input.Length) throw new UserError("حجم إعدادات تعريف الطابعة غير صالح.");
            byte[] output = (byte[])input.Clone();
            // Works on a copy. When bit 0x0010 of the mask at offset 72 is set, offset 84 gets
            // 100. Buffers reporting at least 184 bytes also get bit 0x0040 and the value 2 at
            // offset 180.
            const uint scale = 0x0010, nup = 0x0040;
            uint fields = BitConverter.ToUInt32(output, 72);
            if ((fields & scale) != 0) Array.Copy(BitConverter.GetBytes((short)100), 0, output, 84, 2);
            if (privateSize >= 184)
            {
                fields |= nup;
                Array.Copy(BitConverter.GetBytes(fields), 0, output, 72, 4);
                Array.Copy(BitConverter.GetBytes(2u), 0, output, 180, 4);
            }
            return output;
        }

        public static byte[] SetDuplex(byte[] input, Duplex duplex)
        {
            byte[] output = Normalize(input);
            if (BitConverter.ToUInt16(output, 68) < 96) throw new UserError("تعريف الطابعة لا يوفر إعداد الوجهين القياسي.");
            Array.Copy(BitConverter.GetBytes(BitConverter.ToUInt32(output, 72) | 0x1000), 0, output, 72, 4);
            // Horizontal writes 3 and Simplex writes 1, matching their Duplex enum values;
            // Vertical and Default both write 2. Bit 0x1000 is always added to the mask.
            short mode = duplex == Duplex.Horizontal ? (short)3 : duplex == Duplex.Simplex ? (short)1 : (short)2;
            Array.Copy(BitConverter.GetBytes(mode), 0, output, 94, 2);
            return output;
        }

        public static void Apply(PrintDocument document)
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT) return;
            IntPtr handle = document.PrinterSettings.GetHdevmode(document.DefaultPageSettings);
            IntPtr locked = IntPtr.Zero;
            try
            {
                // GlobalSize returns 0 for a bad handle, which fails the 86-byte minimum. The
                // finally block always frees the handle and unlocks it if an exception left it
                // locked.
                ulong size = GlobalSize(handle).ToUInt64();
                if (size < 86 || size > 16777216UL) throw new UserError("تعذر اعتماد مقاس الطباعة من تعريف الطابعة.");
                locked = GlobalLock(handle);
                if (locked == IntPtr.Zero) throw new UserError("تعذر فتح إعدادات تعريف الطابعة.");
                byte[] raw = new byte[(int)size];
                Marshal.Copy(locked, raw, 0, raw.Length);
                raw = SetDuplex(raw, document.PrinterSettings.Duplex);
                Marshal.Copy(raw, 0, locked, raw.Length);
                GlobalUnlock(handle); locked = IntPtr.Zero;
                document.PrinterSettings.SetHdevmode(handle);
                document.DefaultPageSettings.SetHdevmode(handle);
            }
            finally
            {
                if (locked != IntPtr.Zero) GlobalUnlock(handle);
                if (handle != IntPtr.Zero) GlobalFree(handle);
            }
        }
    }
}
