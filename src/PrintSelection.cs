/*
 * Builds the order to print from a deep copy of the source, enabling only the requested jobs and
 * clearing extras and discount.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZenteVel
{
    public static class PrintSelection
    {
        public static Order Create(Order source, IEnumerable<string> ids, bool explicitSingle)
        {
            var requested = new HashSet<string>(ids);
            // Duplicate ids collapse in the set, so a single print needs exactly one distinct id.
            if (explicitSingle && requested.Count != 1) throw new UserError("اختر ملفًا واحدًا للطباعة المنفردة.");
            var result = Json.Copy(source);
            foreach (var job in result.Jobs)
            {
                var original = source.Jobs.First(j => j.Id == job.Id);
                // Result and status are taken again from the matching source job, with Result
                // deep-copied when present.
                job.Result = original.Result == null ? null : Json.Copy(original.Result);
                job.Status = original.Status;
                // A job disabled in the source is enabled only for an explicit single print, e.g.
                // a disabled job requested alone prints, but not in a wider selection.
                job.Enabled = requested.Contains(job.Id) && (original.Enabled || explicitSingle);
            }
            result.Extras = 0;
            result.Discount = 0;
            return result;
        }
    }
}
