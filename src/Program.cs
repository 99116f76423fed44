/*
 * Starts the program in one of two modes. With exactly the arguments "--inspect" and a request
 * path, it runs one file inspection with no window and writes the result as JSON. Otherwise it
 * opens the main form.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ZenteVel
{
    public static class Program
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool SetDllDirectory(string path);

        [STAThread]
        public static void Main(string[] args)
        {
            // عملية القراءة المساعدة: تقرأ ملفًا واحدًا وتكتب النتيجة دون نافذة.
            if (args.Length == 2 && args[0] == "--inspect")
            {
                // The request file names its own reply path, so the caller decides where the
                // result lands and reads it after this process exits.
                InspectRequest request = Json.Read<InspectRequest>(args[1]);
                Json.Write(request.Reply, Inspector.Run(request));
                return;
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }

        /// <summary>على ويندوز: مكتبات PDFium في مجلد native بجانب ZenbeBex.exe حسب معمارية العملية.</summary>
        public static void NativePath()
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT) return;
            // The folder is "native" plus the lower-cased process architecture, next to the
            // running assembly, so each architecture loads its own native libraries.
            string folder = Path.Combine(Path.GetDirectoryName(typeof(Program).Assembly.Location), "native", RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant());
            SetDllDirectory(folder);
        }
    }
}
