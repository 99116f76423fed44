/*
 * Inspects a saved PDF, Word or PowerPoint file and returns its page or slide count, usually along
 * with a prepared PDF. Results are cached under a key built from the file's content hash and the
 * read options. Run wraps ReadSavedFile, retrying a few times when the file is locked or changes
 * mid-read, and turns every other failure into a result carrying an error. ReadSavedFile first
 * tries the cache. On a miss it copies or exports the file to a temporary PDF, checks that the
 * source did not change, then moves the PDF into place and writes the JSON result while holding a
 * per-key named mutex. Office exports pass through OfficeExport, which allows one Word or one
 * PowerPoint automation at a time and drives the application through late-bound COM.
 * RecordOwnership marks which application instances this process started, and only those are quit
 * afterwards.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Web.Script.Serialization;

namespace ZenteVel {
    public static class Inspector {
        /// <summary>
        /// Derives from IOException so that Run's IOException handler catches it and retries it the
        /// same way as a lock.
        /// </summary>
        sealed class FileChangedDuringRead : System.IO.IOException {
            public FileChangedDuringRead() : base("تغير الملف أثناء القراءة. أكمل حفظه ثم اضغط «إعادة القراءة».") {}
        }

        /// <summary>
        /// Used by RecordOwnership to map an Office window handle to the id of the process that
        /// owns it.
        /// </summary>
        [DllImport("user32.dll")]
        static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint pid);

        /// <summary>
        /// Never lets a read failure escape: every exception becomes a CountResult whose Error
        /// holds a message. UserError messages are passed through unchanged; other errors get a
        /// prefix.
        /// </summary>
        public static CountResult Run(InspectRequest request) {
            for (int attempt = 0; ; attempt++) {
                try { return ReadSavedFile(request); }
                catch (IOException ex) {
                    // The low 16 bits of HResult carry the Win32 error code; the code treats 32
                    // and 33 as the file being locked.
                    int lockCode = ex.HResult & 0xffff;
                    bool locked = lockCode == 32 || lockCode == 33;
                    // Allows at most three reads. If attempt 0 fails locked it sleeps 160 ms;
                    // attempt 1 sleeps 320 ms; a failure on attempt 2 returns the error. Any other
                    // IOException returns at once with its own message.
                    if (attempt < 2 && (locked || ex is FileChangedDuringRead)) { System.Threading.Thread.Sleep(160 * (attempt + 1)); continue; }
                    return new CountResult { Error = locked
                        ? "التطبيق الذي فتح الملف يمنع قراءة أي نسخة منه الآن. احفظ نسخة باسم آخر وأضفها إلى الماهر."
                        : ex.Message };
                }
                catch (Exception ex) { return new CountResult { Error = ex is UserError ? ex.Message : "تعذرت قراءة الملف. " + ex.Message }; }
            }
        }

        static bool CacheMatches(CountResult cached, string hash, string pdf, bool countOnly) {
            // The version string must stay identical to the one ReadSavedFile puts into the key
            // and writes into the result, otherwise every entry misses.
            if (cached == null || !cached.Success || cached.Fingerprint != hash || cached.CacheVersion != "rallerix-render-9-office" || cached.CountOnly != countOnly) return false;
            // A PDF-producing entry counts only if the cached PDF still exists and its current
            // page count equals the stored PdfPages.
            if (!countOnly) return File.Exists(pdf) && PdfEngine.Count(pdf) == cached.PdfPages;
            // A count-only entry has no PDF, so it is checked for internal consistency instead: at
            // least one page, original count not below the selected count, and one source number
            // per page.
            return cached.PdfPages > 0 && cached.OriginalPages >= cached.PdfPages && cached.SourceNumbers != null && cached.SourceNumbers.Length == cached.PdfPages;
        }

        static CountResult ReadSavedFile(InspectRequest request) {
            string source = Path.GetFullPath(request.Source);
            if (!Sources.Supported(source)) throw new UserError("أضف ملف PDF أو Word أو PowerPoint مدعومًا.");
            FileInfo initial = new FileInfo(source);
            if (!initial.Exists) throw new UserError("الملف غير موجود. تحقق من مكانه واسمه.");
            // Length and write time are captured before hashing and compared again later, to
            // detect a save that happens while the file is being read.
            long initialLength = initial.Length, initialTicks = initial.LastWriteTimeUtc.Ticks;
            if (initialLength == 0) throw new UserError("الملف فارغ أو لم يكتمل حفظه.");

            string sourceHash = Sources.Hash(source);
            // The count-only path applies only to Open XML PowerPoint files when the caller has
            // not asked for a PDF.
            bool powerPointCountOnly = Sources.IsOpenXmlPowerPoint(source) && !request.RequirePdf;
            bool microsoftPowerPoint = Sources.IsPowerPoint(source);
            string key;
            using (SHA256 sha = SHA256.Create()) {
                // IncludeHidden affects the key only for PowerPoint, so Word and PDF files share
                // one entry whichever way it is set. Changing any part of the key gives a new file
                // name and a fresh conversion.
                string options = sourceHash + "|rallerix-render-9-office|" + Path.GetExtension(source).ToLowerInvariant() + "|" + (microsoftPowerPoint && request.IncludeHidden).ToString() + "|" + powerPointCountOnly.ToString();
                // The SHA-256 digest becomes 64 lowercase hex characters, which serve as the base
                // name of both cache files.
                key = BitConverter.ToString(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(options))).Replace("-", "").ToLowerInvariant();
            }
            Directory.CreateDirectory(request.CacheDirectory);
            string cachedPdf = Path.Combine(request.CacheDirectory, key + ".pdf");
            string cachedJson = Path.ChangeExtension(cachedPdf, ".json");
            // Force skips the cache lookup entirely. A later successful read still overwrites the
            // entry.
            if (!request.Force && File.Exists(cachedJson)) {
                CountResult cachedResult = null;
                try {
                    // A JSON file that fails to parse, or throws while being checked, is treated
                    // as a miss and the file is converted again.
                    CountResult cached = Json.Read<CountResult>(cachedJson);
                    if (CacheMatches(cached, sourceHash, cachedPdf, powerPointCountOnly)) cachedResult = cached;
                }
                catch (Exception) { }
                if (cachedResult != null) {
                    initial.Refresh();
                    // Even a cache hit re-checks the source; a change throws
                    // FileChangedDuringRead, which Run retries.
                    if (!initial.Exists || initial.Length != initialLength || initial.LastWriteTimeUtc.Ticks != initialTicks) throw new FileChangedDuringRead();
                    // PdfPath and the source stamp are set from this run rather than trusted from
                    // the stored JSON.
                    cachedResult.PdfPath = powerPointCountOnly ? "" : cachedPdf;
                    cachedResult.SourceLength = initialLength; cachedResult.SourceModifiedTicks = initialTicks;
                    return cachedResult;
                }
            }

            // The work folder goes next to the Reply file when one is given, otherwise into the
            // cache directory. GUID names keep concurrent runs apart.
            string work = Path.Combine(string.IsNullOrEmpty(request.Reply) ? request.CacheDirectory : Path.GetDirectoryName(Path.GetFullPath(request.Reply)), "office-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(work);
            // The temporary PDF is created in the cache directory, so the later Move or Replace
            // onto cachedPdf stays within one directory.
            string output = Path.Combine(request.CacheDirectory, "render-" + Guid.NewGuid().ToString("N") + ".pdf");
            try {
                CountResult result = new CountResult();
                if (powerPointCountOnly) {
                    result = PresentationReader.Count(source, request.IncludeHidden);
                    result.Reader = "عداد شرائح PowerPoint";
                }
                else {
                    if (Path.GetExtension(source).Equals(".pdf", StringComparison.OrdinalIgnoreCase)) {
                        // A PDF source is copied byte for byte; its page count is taken later from
                        // the copy.
                        using (FileStream input = Sources.OpenSaved(source)) using (FileStream copy = File.Create(output)) input.CopyTo(copy);
                        result.Reader = "PDF";
                    } else {
                        string native = Path.Combine(work, "Rallerix-" + Guid.NewGuid().ToString("N") + Path.GetExtension(source));
                        // CreateNew fails rather than overwrite an existing file. The copy is then
                        // hashed so conversion only ever runs on the exact content that was
                        // fingerprinted.
                        using (FileStream input = Sources.OpenSaved(source)) using (FileStream copy = new FileStream(native, FileMode.CreateNew, FileAccess.Write, FileShare.None)) input.CopyTo(copy);
                        if (Sources.Hash(native) != sourceHash) throw new FileChangedDuringRead();
                        OfficeReader.PreserveZone(source, native);
                        // Office automation is tried first. If PowerPoint set SourceNumbers, the
                        // exported page count must equal their number. Any failure, including that
                        // mismatch, falls through to LibreOffice conversion, which receives the
                        // original exception.
                        try { OfficeExport(native, output, request, result); int exportedPages = PdfEngine.Count(output); if (result.SourceNumbers != null && result.SourceNumbers.Length != exportedPages) throw new UserError("عدد الشرائح المصدّرة يختلف عن العدد المطلوب."); result.Reader = microsoftPowerPoint ? "Microsoft PowerPoint" : "Microsoft Word"; }
                        catch (Exception officeFailure) { result = OfficeReader.ConvertWithLibreOffice(native, output, request.IncludeHidden, officeFailure); }
                    }
                    // Pages are counted from the output file whichever path produced it, and the
                    // count must agree with any slide selection.
                    result.PdfPages = PdfEngine.Count(output);
                    if (result.SourceNumbers != null && result.SourceNumbers.Length != result.PdfPages) throw new UserError("عدد الشرائح لا يطابق صفحات PDF المجهزة.");
                }
                initial.Refresh();
                // The final check also re-hashes the source, so an edit that keeps the same length
                // and timestamp is still detected.
                if (!initial.Exists || initial.Length != initialLength || initial.LastWriteTimeUtc.Ticks != initialTicks || Sources.Hash(source) != sourceHash) throw new FileChangedDuringRead();
                // Readers that leave OriginalPages at zero, such as the plain PDF copy, get the
                // PDF page count instead.
                if (result.OriginalPages == 0) result.OriginalPages = result.PdfPages;
                result.Fingerprint = sourceHash; result.Success = true; result.CountOnly = powerPointCountOnly;
                result.CacheVersion = "rallerix-render-9-office"; result.PdfPath = powerPointCountOnly ? "" : cachedPdf;
                result.SourceLength = initialLength; result.SourceModifiedTicks = initialTicks;
                // A machine-wide mutex named after the key serializes writers of the same cache
                // entry. AbandonedMutexException still grants ownership, so the code proceeds.
                using (System.Threading.Mutex gate = new System.Threading.Mutex(false, "RallerixRender_" + key)) {
                    try { gate.WaitOne(); } catch (System.Threading.AbandonedMutexException) {}
                    try {
                        // The PDF is put in place before the JSON is written. Replace is used when
                        // a previous PDF exists, because Move fails on an existing target.
                        if (!powerPointCountOnly) { if (File.Exists(cachedPdf)) File.Replace(output, cachedPdf, null); else File.Move(output, cachedPdf); }
                        Json.Write(cachedJson, result);
                    } finally { gate.ReleaseMutex(); }
                }
                return result;
            } finally { try { if (File.Exists(output)) File.Delete(output); } catch (IOException) {} try { Directory.Delete(work, true); } catch (IOException) {} catch (UnauthorizedAccessException) {} }
        }

        /// <summary>
        /// Collects the ids of processes with this name, disposing each Process object once its id
        /// is read.
        /// </summary>
        static HashSet<int> Running(string name) {
            HashSet<int> ids = new HashSet<int>();
            foreach (Process p in Process.GetProcessesByName(name)) { using (p) ids.Add(p.Id); }
            return ids;
        }
        /// <summary>
        /// Returns true only when the application's window belongs to a process that was not in the
        /// before set. Any failure returns false, so the instance is treated as shared and is never
        /// quit.
        /// </summary>
        static bool RecordOwnership(dynamic app, HashSet<int> before, string journal) {
            try {
                uint pid; GetWindowThreadProcessId(new IntPtr(Convert.ToInt64(app.HWND)), out pid);
                if (pid == 0 || before.Contains((int)pid)) return false;
                // Record creation as soon as the STA returns. If the helper is killed
                // immediately afterwards, the next startup can still clean this process.
                if (!string.IsNullOrEmpty(journal)) {
                    // Start time in UTC ticks is stored with the pid so that a later reused pid
                    // can be told apart from this process.
                    using (Process owned = Process.GetProcessById((int)pid)) Json.Write(journal, new List<OwnedProcess> { new OwnedProcess { Pid = (int)pid, StartTicks = owned.StartTime.ToUniversalTime().Ticks } });
                }
                return true;
            } catch { return false; }
        }
        /// <summary>
        /// Fully releases a COM wrapper and ignores errors, so cleanup in finally blocks never
        /// throws.
        /// </summary>
        static void Release(object com) { try { if (com != null && Marshal.IsComObject(com)) Marshal.FinalReleaseComObject(com); } catch {} }

        /// <summary>
        /// The mutex allows one Word export and one PowerPoint export at a time across processes in
        /// the same session. The message filter is revoked before the mutex is released.
        /// </summary>
        static void OfficeExport(string source, string destination, InspectRequest request, CountResult result) {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT) throw new UserError("قراءة ملفات Office متاحة على ويندوز مع Word وPowerPoint المثبتين.");
            bool powerPoint = Sources.IsPowerPoint(source);
            string mutexName = powerPoint ? @"Local\ZenbeBexOfficePpt" : @"Local\ZenbeBexOfficeWord";
            using (System.Threading.Mutex gate = new System.Threading.Mutex(false, mutexName)) {
                try { gate.WaitOne(); } catch (System.Threading.AbandonedMutexException) {}
                try {
                    OfficeMessageFilter.Register();
                    try { if (powerPoint) ExportPowerPoint(source, destination, request, result); else ExportWord(source, destination, request); }
                    finally { OfficeMessageFilter.Revoke(); }
                }
                finally { gate.ReleaseMutex(); }
            }
        }

        static void ExportWord(string source, string destination, InspectRequest request) {
            dynamic word = null; dynamic documents = null; dynamic converted = null;
            bool createdHere = false; object oldSecurity = null; object oldAlerts = null;
            try {
                HashSet<int> before = Running("WINWORD");
                Type t = Type.GetTypeFromProgID("Word.Application"); if (t == null) throw new UserError("Word المكتبي غير متاح. تأكد من تثبيته وتشغيله مرة واحدة.");
                word = Activator.CreateInstance(t);
                // createdHere decides whether alerts and visibility are changed and whether Word
                // is quit at the end; an instance the user already had open is left running.
                createdHere = RecordOwnership(word, before, request.Journal);
                // The previous settings are saved so the finally block can restore them on a
                // shared instance.
                oldSecurity = word.AutomationSecurity; word.AutomationSecurity = 3; oldAlerts = word.DisplayAlerts;
                if (createdHere) word.DisplayAlerts = 0;
                if (createdHere) word.Visible = false; documents = word.Documents;
                // Keep the password confirmation and repair optimizations off: conversion must open the saved file as-is.
                converted = documents.Open(FileName: source, ConfirmConversions: false, ReadOnly: true, AddToRecentFiles: false, PasswordDocument: "talnotra-no-password-" + Guid.NewGuid().ToString("N"), Revert: false, Visible: false, OpenAndRepair: false, NoEncodingDialog: true);
                // Security is restored right after opening; clearing oldSecurity stops the finally
                // block from restoring it a second time.
                if (oldSecurity != null) { word.AutomationSecurity = oldSecurity; oldSecurity = null; }
                converted.Repaginate();
                // Export the complete current layout: bookmarks and structure tags stay disabled.
                try { converted.ExportAsFixedFormat(OutputFileName: destination, ExportFormat: 17, OpenAfterExport: false, OptimizeFor: 0, Range: 0, Item: 0, IncludeDocProps: false, KeepIRM: true, CreateBookmarks: 0, DocStructureTags: false, BitmapMissingFonts: true, UseISO19005_1: false); }
                catch (Exception exportFailure) {
                    // Falls back from ExportAsFixedFormat to SaveAs2 and then SaveAs. Only when
                    // all three fail is a UserError thrown, carrying the first and last messages.
                    try { converted.SaveAs2(destination, 17); }
                    catch (Exception) {
                        try { converted.SaveAs(destination, 17); }
                        catch (Exception saveFailure) { throw new UserError("تعذر تصدير Word. " + exportFailure.Message + Environment.NewLine + saveFailure.Message); }
                    }
                }
            }
            finally {
                // Close the COM document explicitly.
                if (converted != null) { try { converted.Close(SaveChanges: 0); } catch {} }
                // Word is quit only when this process started it and no documents remain open.
                if (word != null) { try { if (oldSecurity != null) word.AutomationSecurity = oldSecurity; } catch {} try { if (oldAlerts != null) word.DisplayAlerts = oldAlerts; } catch {} if (createdHere) { try { if (Convert.ToInt32(documents.Count) == 0) word.Quit(SaveChanges: 0); } catch {} } }
                // The collections after releasing let pending COM wrappers finalize, so the
                // application can exit.
                Release(converted); Release(documents); Release(word); GC.Collect(); GC.WaitForPendingFinalizers();
            }
        }

        /// <summary>
        /// Reads each slide's hidden flag to build the selection, records counts on result, and
        /// exports the slides to PDF. If that fails, it exports every slide and copies out the
        /// selected ones.
        /// </summary>
        static void ExportPowerPoint(string source, string destination, InspectRequest request, CountResult result) {
            dynamic app = null, presentations = null, slides = null, converted = null;
            bool createdHere = false; object oldSecurity = null, oldAlerts = null;
            try {
                HashSet<int> before = Running("POWERPNT");
                Type pt = Type.GetTypeFromProgID("PowerPoint.Application"); if (pt == null) throw new UserError("PowerPoint المكتبي غير متاح. تأكد من تثبيته وتشغيله مرة واحدة.");
                app = Activator.CreateInstance(pt);
                createdHere = RecordOwnership(app, before, request.Journal);
                presentations = app.Presentations;
                oldSecurity = app.AutomationSecurity; app.AutomationSecurity = 3; oldAlerts = app.DisplayAlerts;
                if (createdHere) app.DisplayAlerts = 1; converted = presentations.Open(source, -1, 0, 0); // WithWindow=False
                if (oldSecurity != null) { app.AutomationSecurity = oldSecurity; oldSecurity = null; }
                slides = converted.Slides; int count = slides.Count; List<int> selected = new List<int>(); int hidden = 0;
                // Slides are numbered from 1. Example: with 5 slides where 2 and 4 are hidden and
                // IncludeHidden is false, selected is [1,3,5], hidden is 2, and three PDF pages
                // are expected.
                for (int i=1;i<=count;i++) { dynamic slide=null; dynamic transition=null; try { slide = slides.Item(i); transition = slide.SlideShowTransition; bool concealed = Convert.ToInt32(transition.Hidden) != 0; if (concealed) hidden++; if (request.IncludeHidden || !concealed) selected.Add(i); } finally { Release(transition); Release(slide); } }
                if (selected.Count == 0) throw new UserError("العرض فارغ أو جميع شرائحه مخفية. فعّل إدراج الشرائح المخفية ثم أعد القراءة.");
                result.OriginalPages = count; result.HiddenSlides = hidden; result.SourceNumbers = selected.ToArray();
                dynamic options = null, ranges = null, collection = null;
                try {
                    // The print range spans every slide; the hidden-slide argument to the export
                    // decides which of them appear.
                    options = converted.PrintOptions; ranges = options.Ranges; collection = ranges.Add(1, count);
                    // Export slides as shown without document properties or structure tags;
                    // hidden slides follow the request.
                    converted.ExportAsFixedFormat(destination, 2, 2, 0, 1, 1, request.IncludeHidden ? -1 : 0, collection, 1, "", false, true, false, true, false);
                    // A page count that differs from the selection throws into the fallback below.
                    if (PdfEngine.Count(destination) != result.SourceNumbers.Length) throw new UserError("لم يطابق التصدير إعداد الشرائح المخفية.");
                }
                catch (Exception exportFailure) {
                    try {
                        // The fallback clears every hidden flag in the open presentation so the
                        // full save covers all slides. CopySelectedSlides then picks the pages
                        // using result.
                        for (int i = 1; i <= count; i++) { dynamic slide = null, transition = null; try { slide = slides.Item(i); transition = slide.SlideShowTransition; if (Convert.ToInt32(transition.Hidden) != 0) transition.Hidden = 0; } finally { Release(transition); Release(slide); } }
                        // Here source is the copy inside the work folder, so this file is removed
                        // along with that folder.
                        string full = Path.Combine(Path.GetDirectoryName(source), "full-presentation.pdf");
                        converted.SaveAs(full, 32, 0); if (PdfEngine.Count(full) != count) throw new UserError("لم يُصدّر PowerPoint جميع الشرائح.");
                        OfficeReader.CopySelectedSlides(full, destination, result);
                    } catch (Exception saveFailure) { throw new UserError("تعذّر تصدير PowerPoint. " + exportFailure.Message + Environment.NewLine + saveFailure.Message); }
                }
                finally { Release(collection); Release(ranges); Release(options); }
            }
            finally {
                // Marking the presentation saved before closing avoids a save prompt for the
                // fallback's unhide edits.
                if (converted != null) { try { try { converted.Saved = -1; } catch {} converted.Close(); } catch {} }
                // As with Word, settings are restored, and PowerPoint is quit only when this
                // process started it and no presentations remain open.
                if (app != null) { try { if (oldSecurity != null) app.AutomationSecurity = oldSecurity; } catch {} try { if (oldAlerts != null) app.DisplayAlerts = oldAlerts; } catch {} if (createdHere) { try { if (Convert.ToInt32(presentations.Count) == 0) app.Quit(); } catch {} } }
                Release(slides); Release(converted); Release(presentations); Release(app); GC.Collect(); GC.WaitForPendingFinalizers();
            }
        }
    }
}
