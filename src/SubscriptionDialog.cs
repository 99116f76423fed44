/*
 * A right-to-left dialog where the user registers a shop name and WhatsApp number, refreshes the
 * status, contacts support or rebinds the device. Read fills the labels and sets which controls
 * are enabled and visible from Subscription.View. UpdateStatus checks and normalizes the phone,
 * then runs Subscription.Sync on a worker thread. The busy flag blocks a second sync and closing
 * the form while one runs. When the dialog is shown it reads the status and syncs if ShouldSync
 * asks for it.
 */
using System;
using System.Drawing;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ZenteVel {
internal sealed class SubscriptionDialog : Form {
 /// <summary>
 /// busy is true while a sync is in progress.
 /// </summary>
 readonly TextBox shop, phone; readonly Label state, detail, offer, note; readonly Button request, refresh, contact, reset; bool busy;
 internal SubscriptionDialog() {
  Text="اشتراكي • الماهر في الطباعة"; Theme.Form(this,560,500); MinimumSize=new Size(480,460); MaximizeBox=false;
  var scroll=new Panel{Dock=DockStyle.Fill,AutoScroll=true}; var panel=new TableLayoutPanel{Dock=DockStyle.Top,AutoSize=true,ColumnCount=1,Padding=new Padding(18),BackColor=Color.White}; panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100)); scroll.Controls.Add(panel); Controls.Add(scroll);
  // The panel has a single column, so the order of these calls is the top-to-bottom layout.
  state=AddLabel(panel,"",16,true); detail=AddLabel(panel,"",10,false); AddLabel(panel,"اتصل بالإنترنت أول مرة، ثم سجّل اسم مكتبتك ورقم واتساب. تبدأ تجربتك المجانية تلقائيًا لمدة ١٠ أيام.",10,false).ForeColor=Theme.Muted;
  AddLabel(panel,"اسم المكتبة أو المطبعة",10,true); shop=Input(panel,false,80); AddLabel(panel,"رقم واتساب محلي أو مع مفتاح الدولة",10,true); phone=Input(panel,true,24);
  offer=AddLabel(panel,"",10,false);
  var buttons=new FlowLayoutPanel{Dock=DockStyle.Fill,AutoSize=true,WrapContents=true,Margin=new Padding(0,8,0,0)}; request=Theme.Button("ابدأ تجربة ١٠ أيام",true); contact=Theme.Button("مراسلة طيبة",false); refresh=Theme.Button("تحديث الحالة",false);
  buttons.Controls.Add(request); buttons.Controls.Add(contact); buttons.Controls.Add(refresh); panel.Controls.Add(buttons);
  note=AddLabel(panel,"", 10,false); note.ForeColor=Theme.Teal; reset=Theme.Button("إعادة ربط الجهاز",false); reset.Anchor=AnchorStyles.Right; panel.Controls.Add(reset);
  // Only the request button submits the name and phone; refresh renews with what was saved.
  request.Click+=async delegate{ await UpdateStatus(true); }; refresh.Click+=async delegate{ await UpdateStatus(false); };
  // A failure from View is ignored so the link still opens with the greeting alone.
  contact.Click+=delegate { try{ SubscriptionView view=null; try{view=Subscription.View();}catch{} Theme.Open(Subscription.ContactLink(view)); }catch(Exception ex){ Theme.Error(this,ex); } };
  // Read(true) after a reset refills the fields from the new, empty record.
  reset.Click+=delegate { if(MessageBox.Show(this,"قد يحتاج جهازك إلى مراجعة الدعم لاستعادة اشتراك سابق. هل تريد متابعة إعادة الربط؟","إعادة ربط الجهاز",MessageBoxButtons.YesNo,MessageBoxIcon.Question)!=DialogResult.Yes) return; try{Subscription.ResetBinding();Read(true);}catch(Exception ex){note.Text=ex.Message;} };
  // Closing is cancelled while a sync runs.
  Shown+=async delegate { Read(true); try{ if(Subscription.ShouldSync()) await UpdateStatus(false);}catch(Exception ex){note.Text=ex.Message;} }; FormClosing+=delegate(object sender,FormClosingEventArgs e){ if(busy) e.Cancel=true; };
 }
 static Label AddLabel(TableLayoutPanel panel,string text,float size,bool bold){ var label=new Label{Text=text,Dock=DockStyle.Fill,AutoSize=true,Font=Theme.Font(size,bold?FontStyle.Bold:FontStyle.Regular),TextAlign=ContentAlignment.MiddleRight,Margin=new Padding(3,4,3,4),MaximumSize=new Size(510,0)}; panel.Controls.Add(label); return label; }
 /// <summary>
 /// left=true makes the box left-to-right, which suits phone digits.
 /// </summary>
 static TextBox Input(TableLayoutPanel panel,bool left,int max){ var box=new TextBox{Dock=DockStyle.Fill,MaxLength=max,RightToLeft=left ? RightToLeft.No : RightToLeft.Yes,Margin=new Padding(3,1,3,4)}; panel.Controls.Add(box); return box; }
 /// <summary>
 /// The fields are editable and the request button is visible only in the registration states;
 /// refresh is enabled only outside them.
 /// </summary>
 void Read(bool populate) { try { var v=Subscription.View(); state.Text=v.Title; detail.Text=v.Details + (string.IsNullOrEmpty(v.Reference)?"":"\r\nمرجع الجهاز  " + v.Reference); offer.Text=v.Offer; bool can=v.State=="new" || v.State=="unregistered" || v.State=="connecting";
  // Rebinding is offered only when the state is neither active nor registration. populate=false
  // keeps what the user typed.
  shop.ReadOnly=phone.ReadOnly=!can; request.Visible=can; refresh.Enabled=!busy && !can; reset.Visible=!v.Active && !can; if (populate){shop.Text=v.Name;phone.Text=v.Phone;}
  note.Text = v.State=="pending" ? "هذا الرقم أو الجهاز مسجل سابقًا. راسل طيبة من رقمك المسجل لاستعادة الاشتراك." : (v.Active ? "تجهيز الطلبات والطباعة وتصدير الملفات متاح." : "يمكنك فتح طلباتك المحفوظة ومراجعتها.");
 } catch(Exception ex){ state.Text="تعذر قراءة بيانات الاشتراك"; detail.Text=ex.Message; reset.Visible=true; contact.Enabled=true; } }
 async Task UpdateStatus(bool submit) {
  // Spaces and dashes are removed after Digits.Latin runs.
  if(busy)return; string shopName=shop.Text.Trim(), raw=Digits.Latin(phone.Text.Trim()).Replace(" ","").Replace("-","");
  // A local mobile number such as 0591234567 becomes +970591234567.
  if(Regex.IsMatch(raw,"^05[69]\\d{7}$")) raw="+970"+raw.Substring(1);
  // Only checked on submit: the name needs at least 2 characters, and the number needs + or 00,
  // then a non-zero digit and 7 to 14 more digits.
  if(submit && (shopName.Length<2 || !Regex.IsMatch(raw,"^(\\+|00)[1-9][0-9]{7,14}$"))) { note.Text="أدخل اسم المكتبة ورقم واتساب محلي أو مع مفتاح الدولة."; return; }
  busy=true; request.Enabled=refresh.Enabled=reset.Enabled=false; note.Text="جارٍ الاتصال…"; string error="";
  // Sync runs off the UI thread. Its error is shown after Read(false) because Read overwrites the
  // note text.
  try { await Task.Run(delegate { Subscription.Sync(submit?shopName:null, submit?raw:null); }); }
  catch(Exception ex){ error=ex.Message; }
  finally { busy=false; if (!IsDisposed){ request.Enabled=refresh.Enabled=reset.Enabled=true; Read(false); if (error.Length>0) note.Text=error; } }
 }
}
}
