/*
 * A modal dialog that lets the user pick which photos of a group to keep. Photos are shown in the
 * order given, numbered from 1 and all ticked. On apply, Paths gets the ticked photos in that same
 * order and the dialog closes with OK, unless nothing is ticked.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ZenteVel;
namespace ZenteVel{
public sealed class PhotoAlbumDialog:Form{
public List<string> Paths{get;private set;}
public PhotoAlbumDialog(IList<string> paths){
Text="صور المجموعة — ترتيب الطباعة";Theme.Form(this,660,560);
var p=new TableLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(16),RowCount=3,ColumnCount=1};
p.RowStyles.Add(new RowStyle(SizeType.Absolute,75));p.RowStyles.Add(new RowStyle(SizeType.Percent,100));p.RowStyles.Add(new RowStyle(SizeType.Absolute,48));
p.Controls.Add(new Label{Dock=DockStyle.Fill,Text="الترتيب أبجدي مع مراعاة الأرقام: 1، 2، 3… 10. أرقام الصفحات في المجموعة هي أرقام هذا الترتيب. أزل الصح لاستبعاد صورة؛ عند تطبيق الاستبعاد يعود نطاق المجموعة إلى «الكل»."},0,0);
var list=new CheckedListBox{Dock=DockStyle.Fill,CheckOnClick=true,HorizontalScrollbar=true};
// Display numbers are 1-based positions in the given list, which are the group's page numbers.
for(var i=0;i<paths.Count;i++)list.Items.Add((i+1).ToString()+" — "+Path.GetFileName(paths[i]),true);
p.Controls.Add(list,0,1);
var ok=Theme.Button("تطبيق",true);ok.Dock=DockStyle.Right;
// Paths is null until apply is pressed. An empty selection shows a message and leaves the dialog
// open without setting OK.
ok.Click+=delegate{Paths=Enumerable.Range(0,paths.Count).Where(i=>list.GetItemChecked(i)).Select(i=>paths[i]).ToList();if(Paths.Count==0){MessageBox.Show(this,"اترك صورة واحدة على الأقل، أو احذف المجموعة من جدول الطلب.");return;}DialogResult=DialogResult.OK;};
p.Controls.Add(ok,0,2);Controls.Add(p);
}}
}
