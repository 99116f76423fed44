/*
 * Shared building blocks: the exception that carries user-facing messages, the local folders the
 * app uses, digit normalisation that lets price, range and copy inputs accept Arabic-Indic
 * numerals, and plain data shapes for rates and interop.
 */
using System;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;

namespace ZenteVel
{
    /// <summary>خطأ يُعرض للمستخدم كما هو.</summary>
    public sealed class UserError : Exception
    {
        public UserError(string message) : base(message) { }
    }

    public static class AppPaths
    {
        /// <summary>
        /// Paths are recomputed on each access and no folder is created here.
        /// </summary>
        public static string Root { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZenbeBex"); } }
        public static string Cache { get { return Path.Combine(Root, "cache"); } }
    }

    public static class Digits
    {
        /// <summary>يحول الأرقام العربية الهندية (٠-٩ و۰-۹) إلى 0-9.</summary>
        public static string Latin(string text)
        {
            // Null becomes an empty string and other characters pass through unchanged; for
            // example U+0663 and U+06F3 both become '3'.
            if (string.IsNullOrEmpty(text)) return text ?? string.Empty;
            char[] chars = text.ToCharArray();
            for (int i = 0; i < chars.Length; i++)
            {
                if (chars[i] >= '\u0660' && chars[i] <= '\u0669') chars[i] = (char)('0' + chars[i] - '\u0660');
                else if (chars[i] >= '\u06F0' && chars[i] <= '\u06F9') chars[i] = (char)('0' + chars[i] - '\u06F0');
            }
            return new string(chars);
        }

        /// <summary>سعر من خلية جدول: أرقام عربية أو لاتينية، والخلية الفارغة صفر.</summary>
        public static decimal Money(object cell)
        {
            // A null cell becomes an empty string, and U+066B, the Arabic decimal separator,
            // becomes a period, so Arabic-digit prices parse like 0.5.
            string text = Latin(Convert.ToString(cell, CultureInfo.InvariantCulture)).Trim().Replace('\u066B', '.');
            if (text.Length == 0) return 0;
            decimal value;
            // AllowDecimalPoint alone rejects signs, thousands separators and exponents, so "-1"
            // or "1,000" raise a UserError naming the text.
            if (!decimal.TryParse(text, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out value)) throw new UserError("أدخل السعر أرقامًا فقط، مثل 0.5. القيمة غير الصالحة: " + text);
            return value;
        }
    }

    /// <summary>واجهة مرشح رسائل COM القياسية (IMessageFilter) التي يأخذها CoRegisterMessageFilter.</summary>
    [ComImport, Guid("00000016-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IOleMessageFilter
    {
        [PreserveSig] int HandleInComingCall(int type, IntPtr task, int tick, IntPtr info);
        [PreserveSig] int RetryRejectedCall(IntPtr task, int tick, int reject);
        [PreserveSig] int MessagePending(IntPtr task, int tick, int pending);
    }

    /// <summary>تصريح خدمة الاشتراكات: المحتوى وتوقيعه بترميز base64.</summary>
    internal sealed class SignedPermit
    {
        public string payload { get; set; }
        public string signature { get; set; }
    }

    public sealed class Rate
    {
        /// <summary>
        /// One price-book row for a paper and colour pair; Calc.Price charges Face, Single or
        /// Double depending on the book's model.
        /// </summary>
        public string Paper { get; set; }
        public bool Color { get; set; }
        public decimal Face { get; set; }
        public decimal Single { get; set; }
        public decimal Double { get; set; }
    }
}
