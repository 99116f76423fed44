/*
 * Classifies pages by aspect ratio into a4, slides or review, tallies a file's pages into a
 * PageDetection, maps a job's group choice to an options profile, and computes grid cell sizes.
 * Detect calls Page once per page size, and ApplyProfile uses Kind to pick the profile.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace ZenteVel {
public static class PageClassifier {
    const double Root2=1.41421356237309504880,Tolerance=0.025,Letter=1.2941176470588236,LetterTolerance=0.012;
    public static string Page(double w,double h) {
        if(double.IsNaN(w)||double.IsNaN(h)||double.IsInfinity(w)||double.IsInfinity(h)||w<=0||h<=0)return"review";
        // The ratio ignores orientation: 595x842 gives 1.415, within 0.025 of root 2, so it is a4;
        // 612x792 gives 1.294, which matches Letter.
        double r=Math.Max(w,h)/Math.Min(w,h);if(Math.Abs(r-Root2)<=Tolerance||Math.Abs(r-Letter)<=LetterTolerance)return"a4";
        // Slides must be landscape: 1024x768 gives 1.333 and is slides, but 768x1024 falls through
        // to review.
        if(w>h&&(Math.Abs(r-(4.0/3))<=0.018||Math.Abs(r-(16.0/9))<=0.035||Math.Abs(r-1.6)<=0.025))return"slides";
        return"review";
    }
    public static PageDetection Detect(IEnumerable<SizeF> pages) {
        var r=new PageDetection();
        foreach(var p in pages){r.Pages++;var c=Page(p.Width,p.Height);if(c=="a4")r.A4Pages++;else if(c=="slides")r.SlidePages++;else r.OtherPages++;}
        // A type is set only when every page agrees, so mixed or empty input keeps the
        // constructor's review type.
        if(r.Pages>0&&r.A4Pages==r.Pages){r.Type="a4";r.Reason="نسب صفحات مستندات، مع دعم A4 الطولي والعرضي.";}
        else if(r.Pages>0&&r.SlidePages==r.Pages){r.Type="slides";r.Reason="أبعاد عرض تقديمي شائعة 4:3 أو 16:9 أو 16:10.";}
        else if(r.A4Pages>0&&r.SlidePages>0)r.Reason="الملف يجمع مستندات وسلايدات. راجع المعاينة وحدد مجموعته وإعداداته يدويًا.";
        return r;
    }
}
public sealed class PageDetection{public string Type{get;set;}public string Reason{get;set;}public int A4Pages{get;set;}public int SlidePages{get;set;}public int OtherPages{get;set;}public int Pages{get;set;}
 public PageDetection(){Type="review";Reason="حدد نوع الملف يدويًا لأن أبعاد صفحاته غير واضحة.";}}
public static class PageGroups {
    /// <summary>
    /// Anything other than photos or slides, including null, maps to a4.
    /// </summary>
    public static string Kind(Job job){return job.GroupOverride=="photos"?"photos":job.GroupOverride=="slides"?"slides":"a4";}
    public static string Label(string kind){return kind=="photos"?"الصور":kind=="slides"?"السلايدات":kind=="a4"?"مستندات A4":"يحتاج تصنيفًا";}
    public static void Ensure(Job job){if(job.RequireClassification && Kind(job)=="review")throw new UserError("راجع نوع الملف: حدد مستندات A4 أو السلايدات أو الصور من خيار الواجهة.");}
    public static void ApplyProfile(Order order,Job job){var k=Kind(job);if(k=="review")return;int old=job.Options.Copies;string oldRange=job.Options.Range;bool oldRight=job.Options.RightToLeft,oldDuplex=job.Options.Duplex;
     // The profile clone replaces all options, so the range is always carried over, and direction
     // and duplex are kept only when the job does not follow the profile.
     job.Options=order.Profiles.For(k).Clone();if(!job.FollowDirection)job.Options.RightToLeft=oldRight;if(!job.FollowDuplex)job.Options.Duplex=oldDuplex;job.Options.Range=oldRange;
     job.Options.Copies=job.FollowOrderCopies?order.GeneralCopies:old;
    }
}
public sealed class PageLayout{public double Width,Height,Margin,Gap;public int Cols,Rows;
 /// <summary>
 /// Width 100, margin 5, gap 2 and 3 columns give (100-10-4)/3 = 28.67.
 /// </summary>
 public double CellWidth{get{return(Width-2*Margin-(Cols-1)*Gap)/Cols;}}
 public double CellHeight{get{return(Height-2*Margin-(Rows-1)*Gap)/Rows;}}}
}
