/*
 * Detects which source files are supported, tells whether a finished read is out of date, and runs
 * each read in a separate helper process. The caller writes a JSON request into a fresh probe
 * folder and starts this same executable with "--inspect". It then polls for exit or cancellation
 * and reads the JSON reply back as a CountResult. The helper journals the processes it opened. On
 * cancellation those are ended, and the probe folder is deleted in every outcome.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace ZenteVel
{
    /// <summary>نتيجة قراءة ملف: عدد صفحاته ونسخة PDF المجهزة وبصمة المصدر.</summary>
    public sealed class CountResult
    {
        public bool Success { get; set; }
        public string Error { get; set; }
        public string Reader { get; set; }
        public string PdfPath { get; set; }
        public int PdfPages { get; set; }
        public int OriginalPages { get; set; }
        public int HiddenSlides { get; set; }
        public int[] SourceNumbers { get; set; }
        public bool CountOnly { get; set; }
        public string Fingerprint { get; set; }
        public string CacheVersion { get; set; }
        /// <summary>
        /// The source length and last-write ticks recorded here are what Changed compares against
        /// the file on disk.
        /// </summary>
        public long SourceLength { get; set; }
        public long SourceModifiedTicks { get; set; }
        public SourceFileStamp[] InputFiles { get; set; }
    }

    public static class Sources
    {
        private static readonly string[] Word = { ".doc", ".docx" }, PowerPoint = { ".ppt", ".pptx" };

        private static string Extension(string path) { return Path.GetExtension(path ?? string.Empty).ToLowerInvariant(); }

        /// <summary>
        /// Matching is case-insensitive because the extension is lower-cased first. A null path
        /// yields an empty extension and is unsupported.
        /// </summary>
        public static bool Supported(string path) { string e = Extension(path); return e == ".pdf" || Word.Contains(e) || PowerPoint.Contains(e); }

        public static bool IsPowerPoint(string path) { return PowerPoint.Contains(Extension(path)); }

        public static bool IsOpenXmlPowerPoint(string path) { return Extension(path) == ".pptx"; }

        /// <summary>قراءة فقط، مع السماح لبرنامج آخر يفتح الملف بالكتابة فيه.</summary>
        public static FileStream OpenSaved(string path)
        {
            return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        }

        public static string Hash(string path)
        {
            // The hash is lower-case hex with no separators, 64 characters for SHA-256.
            using (FileStream stream = OpenSaved(path))
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Reports a change when no result exists yet, when the file is gone or unreadable, or when
        /// its size or UTC write time differs from the recorded values. File contents are not
        /// compared.
        /// </summary>
        public static bool Changed(Job job)
        {
            if (job.Result == null) return true;
            if (job.IsPhotoAlbum) return PhotoAlbum.Changed(job.PhotoPaths, job.Result.InputFiles);
            try
            {
                FileInfo info = new FileInfo(job.SourcePath);
                return !info.Exists || info.Length != job.Result.SourceLength || info.LastWriteTimeUtc.Ticks != job.Result.SourceModifiedTicks;
            }
            catch (IOException) { return true; }
            catch (UnauthorizedAccessException) { return true; }
        }

        public static string SafeName(string name)
        {
            // Every character invalid in a file name becomes an underscore, so "a/b" becomes "a_b"
            // and the length is unchanged.
            foreach (char c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
            return name;
        }
    }

    /// <summary>يقرأ ملفًا في عملية مساعدة (ZenbeBex.exe --inspect) حتى يمكن إيقافها مع برامج Office التي فتحتها.</summary>
    public static class ProbeRunner
    {
        public static CountResult Read(string source, bool includeHidden, bool force, Func<bool> cancelled, bool requirePdf)
        {
            // A new GUID folder per call keeps concurrent reads from sharing request, reply or
            // journal files.
            string folder = Path.Combine(AppPaths.Cache, "probe-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                InspectRequest request = new InspectRequest { Source = source, IncludeHidden = includeHidden, CacheDirectory = AppPaths.Cache, Reply = Path.Combine(folder, "reply.json"), Journal = Path.Combine(folder, "journal.json"), Force = force, RequirePdf = requirePdf };
                string requestPath = Path.Combine(folder, "request.json");
                Json.Write(requestPath, request);
                ProcessStartInfo info = new ProcessStartInfo(typeof(ProbeRunner).Assembly.Location, "--inspect " + Quote(requestPath)) { UseShellExecute = false, CreateNoWindow = true };
                using (Process helper = Process.Start(info))
                {
                    // Waiting in 100 ms slices lets cancellation be checked about ten times a
                    // second while the helper runs.
                    while (!helper.WaitForExit(100))
                    {
                        if (!cancelled()) continue;
                        // Kill can throw if the helper has already exited, and that case is
                        // ignored. Owned processes are then ended from the journal either way.
                        try { helper.Kill(); helper.WaitForExit(5000); } catch (InvalidOperationException) { }
                        EndOwned(request.Journal);
                        throw new OperationCanceledException();
                    }
                }
                // A helper that exits without writing a reply becomes a failed result instead of
                // an exception.
                if (!File.Exists(request.Reply)) return new CountResult { Error = "تعذرت قراءة الملف: توقفت عملية القراءة دون نتيجة." };
                return Json.Read<CountResult>(request.Reply);
            }
            finally
            {
                // The finally block runs even after the cancellation throw, so the probe folder is
                // removed in every case. Deletion errors are swallowed.
                try { Directory.Delete(folder, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        }

        // ينهي برامج Office التي سجّلت العملية المساعدة أنها فتحتها، بعد التحقق من وقت بدئها.
        private static void EndOwned(string journal)
        {
            if (!File.Exists(journal)) return;
            foreach (OwnedProcess owned in Json.Read<List<OwnedProcess>>(journal))
            {
                try
                {
                    // The start time must match the journal exactly, so a process that has since
                    // reused the same PID is left running.
                    using (Process process = Process.GetProcessById(owned.Pid))
                        if (process.StartTime.ToUniversalTime().Ticks == owned.StartTicks) process.Kill();
                }
                catch (ArgumentException) { }
                catch (InvalidOperationException) { }
                catch (System.ComponentModel.Win32Exception) { }
            }
        }

        /// <summary>يقتبس وسيطًا واحدًا كما يقرؤه ويندوز في سطر الأوامر.</summary>
        public static string Quote(string argument)
        {
            // Arguments that are non-empty and free of whitespace and quotes pass through
            // unchanged. An empty string becomes "" so it still counts as an argument.
            if (argument.Length > 0 && argument.IndexOfAny(new[] { ' ', '\t', '\n', '\v', '"' }) < 0) return argument;
            StringBuilder quoted = new StringBuilder("\"");
            for (int i = 0; ; i++)
            {
                int slashes = 0;
                while (i < argument.Length && argument[i] == '\\') { slashes++; i++; }
                // Backslashes are doubled only before the closing quote or an embedded quote, and
                // kept as-is elsewhere. For C:\a b\ the inner backslash stays single and the
                // trailing one is doubled, giving "C:\a b\\" with surrounding quotes.
                if (i == argument.Length) { quoted.Append('\\', slashes * 2); break; }
                if (argument[i] == '"') quoted.Append('\\', slashes * 2 + 1).Append('"');
                else quoted.Append('\\', slashes).Append(argument[i]);
            }
            return quoted.Append('"').ToString();
        }
    }
}
