/*
 * Renders a quote, read from an XML model, into A4 page images and joins them into a PDF. Each
 * page is a 1654×2339 bitmap at 200 DPI, drawn with a 2× scale, so all layout numbers are in
 * half-pixels: 727 units of usable width between Left and Right. Paragraph and Cells move the
 * shared y cursor down and call Page when content would pass Bottom. EndPage saves each finished
 * page as a numbered PNG in the working folder. Write lays out the whole document and then passes
 * those PNGs in order to PdfEngine.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Xml;
namespace ZenteVel{
internal sealed class NativeQuote:IDisposable{
const int Left=50,Right=777,Bottom=1098;
/// <summary>
/// Column widths from right to left add up to 727, which is exactly Right minus Left.
/// </summary>
readonly int[] widths=new[]{208,214,63,54,74,114};
XmlElement data;string dir;Bitmap bitmap;Graphics g;float y;
readonly List<string> images=new List<string>();
readonly Font regular=new Font("Tahoma",14f,FontStyle.Regular,GraphicsUnit.Pixel),bold=new Font("Tahoma",15f,FontStyle.Bold,GraphicsUnit.Pixel),
title=new Font("Tahoma",25f,FontStyle.Bold,GraphicsUnit.Pixel);
readonly StringFormat rtl=new StringFormat(StringFormatFlags.DirectionRightToLeft){Alignment=StringAlignment.Near,Trimming=StringTrimming.None};
readonly Brush ink=new SolidBrush(Theme.Ink),accent=new SolidBrush(Theme.Teal),tint=new SolidBrush(Color.FromArgb(235,243,241));
readonly Pen rule=new Pen(Theme.Line);
NativeQuote(XmlDocument model,string folder){data=model.DocumentElement;dir=folder;}
internal static void Save(XmlDocument model,string destination,string folder){using(var output=new NativeQuote(model,folder))output.Write(destination);}
/// <summary>
/// Throws if the model has no child element with this name.
/// </summary>
string Value(string field){return data[field].InnerText;}
void Draw(string text,Font font,Brush brush,float x,float top,float width,float height){g.DrawString(text,font,brush,new RectangleF(x,top,width,height),rtl);}
void Page(bool table){
// Finishes and saves any page in progress before starting a new bitmap.
if(bitmap!=null)EndPage();
bitmap=new Bitmap(1654,2339,PixelFormat.Format24bppRgb);bitmap.SetResolution(200,200);g=Graphics.FromImage(bitmap);g.PageUnit=GraphicsUnit.Pixel;g.ScaleTransform(2f,2f);
g.Clear(Color.White);g.TextRenderingHint=System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;y=38;
Paragraph(Value("shop"),bold,accent);Paragraph("عرض سعر طباعة",title,accent);
Paragraph(Value("date")+"     ·     "+Value("files")+" ملفات     ·     "+Value("faces")+" وجهًا     ·     "+Value("sheets")+" ورقة",regular,ink);y+=8;
if(table)Cells(new[]{"الملف","إعداد الطباعة","صفحات","نسخ","أوراق","السعر"},true);
}
void EndPage(){
// The page number is the count of pages saved so far plus one, because this page has not yet been
// added to images.
Draw("صفحة "+(images.Count+1).ToString(),regular,ink,Left,1118,727,30);
var image=Path.Combine(dir,"sheet-"+images.Count+".png");bitmap.Save(image,ImageFormat.Png);images.Add(image);
g.Dispose();g=null;bitmap.Dispose();bitmap=null;
}
void Paragraph(string text,Font font,Brush brush){
for(var start=0;start<text.Length;){
// If fewer than 36 units remain, not even one line is tried on this page.
if(Bottom-y<36)Page(false);
var rest=text.Substring(start);int chars,lines;
// Measures how many characters of the remaining text fit in the space left on the page.
var size=g.MeasureString(rest,font,new SizeF(Right-Left,Bottom-y-5),rtl,out chars,out lines);
// If the whole remainder fits at full width, every character is taken, because the bounded
// measurement can report fewer characters than actually fit.
if(g.MeasureString(rest,font,Right-Left,rtl).Height<=Bottom-y-5)chars=rest.Length;
// If nothing fits, the text starts again at the top of a new page.
if(chars==0){Page(false);continue;}
Draw(rest.Substring(0,chars),font,brush,Left,y,Right-Left,size.Height+5);
y+=(float)Math.Ceiling(size.Height)+5;start+=chars;
// Text that overflowed continues on a fresh page.
if(start<text.Length)Page(false);
}}
void Cells(string[] cells,bool header){
var font=header?bold:regular;float height=29;
// Row height is the tallest cell, measured at its column width minus 10 of padding, plus 12, and
// never less than 29.
for(var i=0;i<cells.Length;i++)height=Math.Max(height,(float)Math.Ceiling(g.MeasureString(cells[i],font,new SizeF(widths[i]-10,940),rtl).Height)+12);
// A body row that would pass Bottom moves to a new page that repeats the header. Header rows never
// break.
if(!header&&y+height>Bottom)Page(true);
if(header)g.FillRectangle(tint,Left,y,Right-Left,height);
// Columns are placed leftward from Right, so the first cell is drawn in the rightmost column.
var x=Right;
for(var i=0;i<cells.Length;i++){x-=widths[i];Draw(cells[i],font,header?accent:ink,x+5,y+5,widths[i]-10,height-5);}
y+=height;g.DrawLine(rule,Left,y,Right,y);
}
void Write(string destination){
Page(false);Paragraph("الزبون   "+Value("customer"),regular,ink);
// Keeps the table header on a page with room for at least one row under it.
if(y+65>Bottom)Page(false);
Cells(new[]{"الملف","إعداد الطباعة","صفحات","نسخ","أوراق","السعر"},true);
var fields=new[]{"name","settings","pages","copies","sheets","amount"};
foreach(XmlElement row in data.SelectNodes("lines/line"))Cells(Array.ConvertAll(fields,key=>row[key].InnerText),false);
// Keeps the totals block, about 165 units tall, together on one page.
if(y+165>Bottom)Page(false);y+=14;
Paragraph("قيمة الطباعة    "+Value("subtotal")+" "+Value("currency"),regular,ink);
Paragraph("إضافات    "+Value("extras")+"     ·     خصم    "+Value("discount"),regular,ink);
Paragraph("إجمالي السعر    "+Value("total")+" "+Value("currency"),title,accent);
Paragraph("ورق وجه واحد    "+Value("single")+"     ·     ورق وجهين    "+Value("double"),regular,ink);
if(Value("notes").Length>0){y+=10;Paragraph("ملاحظات الطلب",bold,accent);Paragraph(Value("notes"),regular,ink);}
EndPage();
// The cancel callback always returns false, so the PDF build cannot be stopped partway.
PdfEngine.FromImages(images,destination,()=>false,true);
}
public void Dispose(){
if(g!=null)g.Dispose();if(bitmap!=null)bitmap.Dispose();regular.Dispose();bold.Dispose();title.Dispose();rtl.Dispose();
ink.Dispose();accent.Dispose();tint.Dispose();rule.Dispose();
}
}}
