/*
 * Helpers for turning an Office file into a PDF once Office automation has failed. A COM message
 * filter retries calls that a busy Office server rejects. PreserveZone copies a file's
 * Zone.Identifier stream to its working copy. The LibreOffice path finds soffice and runs it
 * headless with a private profile. For presentations it then keeps only the slides that the count
 * selected.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
namespace ZenteVel{
internal sealed class OfficeMessageFilter:IOleMessageFilter{
[DllImport("ole32.dll")]static extern int CoRegisterMessageFilter(IOleMessageFilter filter,out IOleMessageFilter old);
public static void Register(){IOleMessageFilter old;CoRegisterMessageFilter(new OfficeMessageFilter(),out old);}
public static void Revoke(){IOleMessageFilter old;CoRegisterMessageFilter(null,out old);}
/// <summary>
/// Returning 0 accepts incoming calls as handled.
/// </summary>
public int HandleInComingCall(int type,IntPtr task,int tick,IntPtr info){return 0;}
/// <summary>
/// A rejection of 2 means the server asked the caller to retry later, so the call is retried after
/// 150 ms until 10 seconds have passed; -1 cancels it.
/// </summary>
public int RetryRejectedCall(IntPtr task,int tick,int reject){return reject==2&&tick<10000?150:-1;}
/// <summary>
/// Returning 2 asks COM to use its default handling for messages that arrive while a call is
/// pending.
/// </summary>
public int MessagePending(IntPtr task,int tick,int pending){return 2;}
}
internal static class OfficeReader {
[DllImport("kernel32.dll",CharSet=CharSet.Unicode,SetLastError=true)]static extern SafeFileHandle CreateFile(string name,uint access,uint share,IntPtr security,uint disposition,uint flags,IntPtr template);
internal static void PreserveZone(string source,string copy){
if(Environment.OSVersion.Platform!=PlatformID.Win32NT)return;
// Opens the alternate stream for read with full sharing, only if it already exists.
using(var input=CreateFile(source+":Zone.Identifier",0x80000000,7,IntPtr.Zero,3,0,IntPtr.Zero)){
// File or path not found, invalid name, invalid function and not supported all mean there is no
// zone data to copy, so the method returns quietly. Any other error is raised.
if(input.IsInvalid){var error=Marshal.GetLastWin32Error();if(error==2||error==3||error==123||error==1||error==50)return;throw new IOException("تعذرت قراءة معلومات مصدر ملف Office. رمز ويندوز "+error);}
// The copy's stream is created or overwritten with exclusive access, and the bytes are copied as
// they are.
using(var output=CreateFile(copy+":Zone.Identifier",0x40000000,0,IntPtr.Zero,2,0,IntPtr.Zero)){if(output.IsInvalid)throw new IOException("تعذر نقل معلومات مصدر ملف Office. رمز ويندوز "+Marshal.GetLastWin32Error());using(var sourceStream=new FileStream(input,FileAccess.Read))using(var outputStream=new FileStream(output,FileAccess.Write))sourceStream.CopyTo(outputStream);}
}}
#region LibreOffice
static string FindLibreOffice() {
// Outside Windows only the fixed /usr/bin/soffice path is checked.
if(Environment.OSVersion.Platform!=PlatformID.Win32NT)return File.Exists("/usr/bin/soffice")?"/usr/bin/soffice":null;
// The program-files roots are tried with duplicates removed; within each root soffice.com is tried
// before soffice.exe.
foreach(var root in new[] { Environment.GetEnvironmentVariable("ProgramW6432"),Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) }.Where(x=>!string.IsNullOrEmpty(x)).Distinct(StringComparer.OrdinalIgnoreCase)){
foreach(var exe in new[] { "soffice.com","soffice.exe" }){var path=Path.Combine(root,"LibreOffice","program",exe);if(File.Exists(path))return path;}
}
return null;
}
static string Convert(string exe,string source,string folder,string format,string extension,string profile) {
Directory.CreateDirectory(folder);
// The output name is predicted from the source name and the target extension; its existence after
// the run is how success is checked.
var output=Path.Combine(folder,Path.GetFileNameWithoutExtension(source)+extension);
var arguments=new[] { "-env:UserInstallation="+new Uri(profile).AbsoluteUri,"--headless","--nologo","--norestore","--nodefault","--convert-to",format,"--outdir",folder,source };
var info=new ProcessStartInfo(exe,string.Join(" ",arguments.Select(ProbeRunner.Quote).ToArray()));info.WorkingDirectory=folder;
info.UseShellExecute=false;info.CreateNoWindow=true;
using(var process=Process.Start(info)) {
// A conversion is given 65 seconds. The process is killed after that; the kill may fail if it has
// already exited, which is ignored.
if(!process.WaitForExit(65000)){try{process.Kill();}catch(InvalidOperationException){}throw new UserError("استغرق LibreOffice وقتًا طويلًا في تجهيز نسخة الملف.");}
if(process.ExitCode!=0||!File.Exists(output)||new FileInfo(output).Length==0)throw new UserError("تعذر تحويل الملف بواسطة LibreOffice. افتحه وتحقق من إمكانية تصديره.");
}
return output;
}
internal static CountResult ConvertWithLibreOffice(string copy,string destination,bool includeHidden,Exception officeError) {
var exe=FindLibreOffice();
if(exe==null)throw new UserError(officeError.Message+" يمكن أيضًا استخدام LibreOffice المثبت على الجهاز.");
var folder=Path.GetDirectoryName(copy);var profile=Path.Combine(folder,"lo-profile");var user=Path.Combine(profile,"user");
// Creates a throwaway user profile beside the copy and writes a setting for its macro security
// level before any conversion uses it.
Directory.CreateDirectory(user);File.WriteAllText(Path.Combine(user,"registrymodifications.xcu"),"<?xml version=\"1.0\" encoding=\"UTF-8\"?><oor:items xmlns:oor=\"http://openoffice.org/2001/registry\"><item oor:path=\"/org.openoffice.Office.Common/Security/Scripting\"><prop oor:name=\"MacroSecurityLevel\" oor:op=\"fuse\"><value>3</value></prop></item></oor:items>");
try {
var slides=Sources.IsPowerPoint(copy);
// Slides are counted from an OpenXML presentation, so older formats are first converted to pptx.
// Non-presentations get an empty result.
var result=slides?PresentationReader.Count(Sources.IsOpenXmlPowerPoint(copy)?copy:Convert(exe,copy,Path.Combine(folder,"slides"),"pptx:Impress MS PowerPoint 2007 XML",".pptx",profile),includeHidden):new CountResult();
// Presentations are exported with hidden slides included, so PDF pages line up one-to-one with the
// source slides before selection.
var pdfFilter=slides?"pdf:impress_pdf_Export:{\"ExportHiddenSlides\":{\"type\":\"boolean\",\"value\":\"true\"}}":"pdf:writer_pdf_Export";
var rendered=Convert(exe,copy,Path.Combine(folder,"rendered"),pdfFilter,".pdf",profile);
if(slides)CopySelectedSlides(rendered,destination,result);else File.Copy(rendered,destination,true);
result.CountOnly=false;result.Reader="LibreOffice";return result;
}catch(Exception converterError){throw new UserError("Office: "+officeError.Message+Environment.NewLine+"LibreOffice: "+converterError.Message);}
}
#endregion
internal static void CopySelectedSlides(string allPdf,string destination,CountResult slides) {
var count=PdfEngine.Count(allPdf);
// When the PDF holds every original slide and fewer were selected, the selected 1-based numbers
// are mapped to 0-based pages: with 10 slides and selection 3,5, pages 2 and 4 are copied. If the
// page count already equals the selection, the whole file is copied; any other count is rejected.
if(count==slides.OriginalPages&&slides.SourceNumbers.Length<count)PdfEngine.CopyPages(allPdf,slides.SourceNumbers.Select(n=>n-1).ToArray(),destination);
else if(count==slides.SourceNumbers.Length)File.Copy(allPdf,destination,true);
else throw new UserError("عدد صفحات PDF لا يطابق الشرائح المطلوبة مع إعداد الشرائح المخفية الحالي.");
}
}
}
