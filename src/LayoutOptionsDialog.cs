/*
 * Modal form that edits the layout fields of a PrintOptions. On OK it clones the source, copies
 * every control's choice into Result and closes with DialogResult.OK; cancelling leaves Result
 * unset. LayoutSlots turns a slot index into a grid cell using the same three ordering flags,
 * column-major, right-to-left and bottom-to-top, that Description summarises as text.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace ZenteVel
{
 public sealed class LayoutOptionsDialog : Form
 {
 public PrintOptions Result { get; private set; }
 public LayoutOptionsDialog(PrintOptions source)
 {
 Text = "الترتيب والاتجاه للواجهة";
 Theme.Form(this, 600, 590); FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false;
 TableLayoutPanel p = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(16), RowCount = 12 };
 p.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 46)); p.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 54));
 ComboBox paper = Theme.Combo(new object[]{"A4","A3"}); paper.SelectedItem = source.Paper;
 ComboBox color = Theme.Combo(new object[]{"أسود وأبيض","ملون"}); color.SelectedIndex = source.Color ? 1 : 0;
 // Index 1 is "portrait", index 2 is "landscape", and any other value shows as auto. The OK
 // handler maps the index back through an array in the same order.
 ComboBox orientation = Theme.Combo(new object[]{"تلقائي · أفضل ملاءمة","طولي","عرضي"}); orientation.SelectedIndex = source.Orientation == "portrait" ? 1 : source.Orientation == "landscape" ? 2 : 0;
 // Unlike the other boolean combos, index 0 here means true (right-to-left).
 ComboBox rtl = Theme.Combo(new object[]{"يمين ← يسار","يسار ← يمين"}); rtl.SelectedIndex = source.RightToLeft ? 0 : 1;
 ComboBox vertical = Theme.Combo(new object[]{"أعلى ← أسفل","أسفل ← أعلى"}); vertical.SelectedIndex = source.BottomToTop ? 1 : 0;
 ComboBox major = Theme.Combo(new object[]{"صفًا بعد صف","عمودًا بعد عمود"}); major.SelectedIndex = source.ColumnMajor ? 1 : 0;
 ComboBox two = Theme.Combo(new object[]{"تلقائي","جنبًا إلى جنب","فوق بعضهما"}); two.SelectedIndex = source.TwoPageLayout == "horizontal" ? 1 : source.TwoPageLayout == "vertical" ? 2 : 0;
 // Edge is only editable for duplex sources, but its value is still written into Result.
 ComboBox edge = Theme.Combo(new object[]{"الحافة الطويلة","الحافة القصيرة"}); edge.SelectedIndex = source.DuplexEdge == "short" ? 1 : 0; edge.Enabled = source.Duplex;
 ComboBox hidden = Theme.Combo(new object[]{"استبعاد المخفية","إدراج المخفية"}); hidden.SelectedIndex = source.IncludeHidden ? 1 : 0;
 NumericUpDown margin = new NumericUpDown { Minimum = 0, Maximum = 30, DecimalPlaces = 1, Value = source.MarginMm, Dock = DockStyle.Fill, Margin = new Padding(5) };
 string[] labels = { "مقاس الورق الناتج","لون الطباعة","اتجاه الورقة","الاتجاه الأفقي","الاتجاه الرأسي","مسار ترتيب الصفحات","توزيع الصفحتين","تقليب الوجهين","الشرائح المخفية","الهامش الخارجي · ملم" };
 Control[] controls = { paper, color, orientation, rtl, vertical, major, two, edge, hidden, margin };
 // The ten label and control pairs fill rows 0 to 9 at 41 pixels each. The note takes row 10 and
 // the buttons take row 11, which is why RowCount is 12.
 for (int i = 0; i < controls.Length; i++) { p.RowStyles.Add(new RowStyle(SizeType.Absolute, 41)); p.Controls.Add(Theme.Label(labels[i]), 0, i); p.Controls.Add(controls[i], 1, i); }
 Label note = new Label { Dock = DockStyle.Fill, Text = "الترتيب يغيّر مكان الصفحات داخل الوجه؛ محتوى الصفحة يظل باتجاهه الطبيعي. يظهر أثره في المعاينة.", ForeColor = Theme.Muted };
 p.Controls.Add(note, 0, 10); p.SetColumnSpan(note, 2); p.RowStyles.Add(new RowStyle(SizeType.Absolute, 58));
 FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Fill }; Button ok = Theme.Button("اعتماد", true); Button cancel = Theme.Button("إلغاء", false); cancel.DialogResult = DialogResult.Cancel;
 // Cloning first keeps the fields this dialog does not show, and the source object itself is not
 // modified.
 ok.Click += delegate { Result = source.Clone(); Result.Paper = paper.SelectedItem.ToString(); Result.Color = color.SelectedIndex == 1;
  Result.Orientation = new string[] { "auto", "portrait", "landscape" }[orientation.SelectedIndex];
  Result.RightToLeft = rtl.SelectedIndex == 0; Result.BottomToTop = vertical.SelectedIndex == 1; Result.ColumnMajor = major.SelectedIndex == 1;
  Result.TwoPageLayout = new string[] { "auto", "horizontal", "vertical" }[two.SelectedIndex]; Result.DuplexEdge = edge.SelectedIndex == 1 ? "short" : "long";
  Result.IncludeHidden = hidden.SelectedIndex == 1; Result.MarginMm = margin.Value; DialogResult = DialogResult.OK; };
 buttons.Controls.Add(ok); buttons.Controls.Add(cancel); p.Controls.Add(buttons, 0, 11); p.SetColumnSpan(buttons, 2);
 p.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); Controls.Add(p); AcceptButton = ok; CancelButton = cancel;
 }
 }

 public static class LayoutSlots
 {
 public static Point Cell(PageLayout layout, int slot, PrintOptions o)
 {
  // The slot should be below Rows times Cols. Example with 2 rows and 3 columns: in row-major
  // order, slot 3 is row 1, column 0, which becomes column 2 with RightToLeft. In column-major
  // order it is row 1, column 1. BottomToTop then moves row 1 to row 0.
  int r = o.ColumnMajor ? slot % layout.Rows : slot / layout.Cols;
  int c = o.ColumnMajor ? slot / layout.Rows : slot % layout.Cols;
  if (o.RightToLeft) c = layout.Cols - 1 - c;
  if (o.BottomToTop) r = layout.Rows - 1 - r;
  // X is the column and Y is the row.
  return new Point(c, r);
 }
 public static string Description(PrintOptions o)
 { return (o.ColumnMajor ? "عمودًا بعد عمود" : "صفًا بعد صف") + "، " + (o.RightToLeft ? "يمين ← يسار" : "يسار ← يمين") + "، " + (o.BottomToTop ? "أسفل ← أعلى" : "أعلى ← أسفل"); }
 }
}
