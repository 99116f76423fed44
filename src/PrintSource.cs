/*
 * Makes sure a job has a PDF that matches its counted slides before printing, rendering one when
 * the count was taken without one.
 */
using System;
using System.IO;
using System.Linq;

namespace ZenteVel
{
    public static class PrintSource
    {
        public static void EnsurePdf(Job job, Func<bool> cancelled)
        {
            Calc.For(job);
            // Recalculates the job, then rejects it if its source file changed since it was read.
            if (Sources.Changed(job)) throw new UserError("تغير الملف " + job.Name + ". أعد قراءته قبل تجهيز الطباعة.");
            // A job that already has a PDF only needs the file to still exist.
            if (!job.Result.CountOnly)
            {
                if (!File.Exists(job.Result.PdfPath)) throw new UserError("نسخة الطباعة الداخلية مفقودة. أعد قراءة الملف.");
                return;
            }
            CountResult counted = job.Result;
            // Count-only results are rendered again to obtain a PDF for the same source.
            CountResult rendered = ProbeRunner.Read(job.SourcePath, job.Options.IncludeHidden, false, cancelled, true);
            if (!rendered.Success) throw new UserError("تم حساب عدد الشرائح؛ تعذر تجهيز معاينة PDF عبر PowerPoint. " + rendered.Error);
            // The render must match the count on fingerprint, page totals and slide numbering; a
            // missing number list counts as empty on either side.
            bool matches = !rendered.CountOnly && rendered.Fingerprint == counted.Fingerprint && rendered.OriginalPages == counted.OriginalPages && rendered.PdfPages == counted.PdfPages && Enumerable.SequenceEqual(rendered.SourceNumbers ?? new int[0], counted.SourceNumbers ?? new int[0]);
            if (!matches) throw new UserError("ملف الطباعة لا يطابق الشرائح التي حُسبت. أعد قراءة العرض، أو احفظه PDF وأضف النسخة للحساب والطباعة.");
            job.Result = rendered;
        }
    }
}
