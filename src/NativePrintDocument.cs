/*
 * Sends one copy of a prepared print job straight to a Windows printer through GDI, one device
 * page per PDF face, and records progress on a print ticket that the job holds. The printer's
 * DEVMODE is copied out of the PrintDocument settings to create the device context. Then StartDoc,
 * one StartPage/EndPage pair per face, and EndDoc run in that order. Cancellation is checked
 * before the document starts and before every face. The finally block aborts a started but
 * unfinished document and frees every native handle.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
namespace ZenteVel{
public sealed class Metrics{public long Pages,Faces,Sheets,SingleSheets,DoubleSheets;public long FacesPerCopy,SheetsPerCopy,EmptySlotsPerCopy,BlankBacks;}
public static class NativePrintDocument{
[StructLayout(LayoutKind.Sequential,CharSet=CharSet.Unicode)]public struct DocInfo{public int Size;public string Name;public string Output;public string DataType;public uint Type;}
[DllImport("gdi32.dll",SetLastError=true,CharSet=CharSet.Unicode)]static extern IntPtr CreateDC(string driver,string device,string output,IntPtr mode);
[DllImport("gdi32.dll",SetLastError=true,CharSet=CharSet.Unicode)]static extern int StartDoc(IntPtr hdc,ref DocInfo info);
[DllImport("gdi32.dll",SetLastError=true)]static extern int StartPage(IntPtr hdc);
[DllImport("gdi32.dll",SetLastError=true)]static extern int EndPage(IntPtr hdc);
[DllImport("gdi32.dll",SetLastError=true)]static extern int EndDoc(IntPtr hdc);
[DllImport("gdi32.dll")]static extern int AbortDoc(IntPtr hdc);
[DllImport("gdi32.dll")]static extern bool DeleteDC(IntPtr hdc);
[DllImport("kernel32.dll")]static extern IntPtr GlobalLock(IntPtr memory);
[DllImport("kernel32.dll")]static extern bool GlobalUnlock(IntPtr memory);
[DllImport("kernel32.dll")]static extern IntPtr GlobalFree(IntPtr memory);
/// <summary>
/// Reads the last Win32 error before anything else can overwrite it, and adds its system text to
/// the user-facing message.
/// </summary>
static Exception Error(string message){int error=Marshal.GetLastWin32Error();return new UserError(message+" — "+new System.ComponentModel.Win32Exception(error).Message);}
public static void Submit(System.Drawing.Printing.PrintDocument document,PreparedPrintJob job,int copy,Func<bool> cancelled){
if(cancelled())throw new OperationCanceledException();
IntPtr mode=IntPtr.Zero,environment=IntPtr.Zero,hdc=IntPtr.Zero;bool started=false,complete=false;
var ticket=new PrintTicket{Copy=copy};ticket.DocumentName="Rallerix-"+ticket.Token+" — "+job.Source.Name+" — "+copy+"/"+job.Source.Options.Copies;
try{
// GetHdevmode returns a movable global block, so it must be locked to get a pointer that CreateDC
// can read.
mode=document.PrinterSettings.GetHdevmode(document.DefaultPageSettings);environment=GlobalLock(mode);
if(environment==IntPtr.Zero)throw new UserError("تعذر قراءة إعدادات الطابعة.");
// CreateDC keeps its own copy of the mode data, so the block is unlocked at once; clearing
// environment stops the finally block from unlocking it a second time.
hdc=CreateDC("WINSPOOL",document.PrinterSettings.PrinterName,null,environment);GlobalUnlock(mode);environment=IntPtr.Zero;
if(hdc==IntPtr.Zero)throw Error("تعذر فتح سياق الطباعة");
var info=new DocInfo{Size=Marshal.SizeOf(typeof(DocInfo)),Name=ticket.DocumentName,Output=document.PrinterSettings.PrintToFile?document.PrinterSettings.PrintFileName:null};
// StartDoc returns the spooler job id, or a value of zero or less on failure. The ticket is
// registered with the job only after this succeeds.
int id=StartDoc(hdc,ref info);if(id<=0)throw Error("تعذر إنشاء مهمة ويندوز");started=true;ticket.JobId=(uint)id;job.AddTicket(ticket);
for(var face=0;face<job.PdfFaces;face++){
if(cancelled())throw new OperationCanceledException("أُوقف إرسال النسخة. راجع الأوراق الخارجة قبل إعادتها.");
if(StartPage(hdc)<=0)throw Error("تعذر بدء وجه الطباعة");
using(var canvas=Graphics.FromHdc(hdc))PrinterCanvas.Read(canvas).Draw(canvas,job.PdfPath,face,!job.Source.Options.Color);
if(EndPage(hdc)<=0)throw Error("تعذر إنهاء وجه الطباعة");
// FacesSent is 1-based, so after face index 0 it reads 1. It is written under the ticket's lock
// because other threads read it.
lock(ticket.Sync)ticket.FacesSent=face+1;
job.Notify();
}
if(EndDoc(hdc)<=0)throw Error("تعذر إنهاء إرسال مهمة الطباعة");complete=true;
// The stage moves to Queued only if it is still Sending, so a later stage set by another thread is
// not overwritten.
lock(ticket.Sync){ticket.SubmissionComplete=true;if(ticket.Stage==PrintStage.Sending)ticket.Stage=PrintStage.Queued;}job.Notify();
}finally{
// An interrupted document is aborted so the spooler drops it. The ticket is still marked complete,
// with a note asking the operator to check the paper already printed.
if(started&&!complete){AbortDoc(hdc);lock(ticket.Sync){ticket.SubmissionComplete=true;ticket.Detail="لم يكتمل إرسال النسخة؛ راجع طابور ويندوز والورق قبل إعادتها.";}}
if(hdc!=IntPtr.Zero)DeleteDC(hdc);if(environment!=IntPtr.Zero)GlobalUnlock(mode);if(mode!=IntPtr.Zero)GlobalFree(mode);
}}}
}
