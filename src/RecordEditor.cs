/*
 * Edits one Record's string values group by group: Switch rebuilds the right-hand area with one
 * text box or combo per field of the chosen group, and Collect copies each live editor's trimmed
 * text back into Current.Values. Only the shown group's editors exist at a time, so Collect runs
 * before they are cleared and before saving, checking, previewing or applying a template. The
 * loading flag keeps Changed and the date reformatter quiet while controls are being filled, and
 * dirty drives the save prompt on close. Host templates are read from store.Data.Hosts and written
 * back by committing an edited clone.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Linq;
using System.Drawing;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.Web;
using System.Web.Script.Serialization;
namespace TalbeTix
{
 public class RecordEditor:Form
 {
  /// <summary>
  /// group remembers the displayed page so ApplyProfile can rebuild the same one; loading is true
  /// only while Switch fills controls.
  /// </summary>
  Store store;public Record Current;bool dirty;bool loading;int group;
  /// <summary>
  /// editors holds controls for the current group only, keyed by field key; tabs keep group order,
  /// so a tab's index equals its group number.
  /// </summary>
  Panel fieldArea=new Panel();Dictionary<string,Control> editors=new Dictionary<string,Control>();List<ActionButton> tabs=new List<ActionButton>();Label state;ThemeCombo profile;
  public RecordEditor(Store s,Record r,bool fresh){store=s;Current=r;Text=fresh?"Новое уведомление — ФМС":"Уведомление — ФМС";Theme.Apply(this);Size=new Size(1400,980);MinimumSize=new Size(1260,760);
   // A new record with no host surname is prefilled from the template named LastHost, or the last
   // template if none matches; template values overwrite existing keys.
   if(fresh&&Current.Get("HostSurname")==""&&store.Data.Hosts.Count>0){var a=store.Data.Hosts.FirstOrDefault(delegate(HostProfile h){return h.Name==store.Data.LastHost;})??store.Data.Hosts.Last();foreach(var v in a.Values)Current.Values[v.Key]=v.Value;}
   // The defaults are applied only when DocType is empty, so an already filled DocType leaves the
   // other three fields untouched too.
   if(fresh&&Current.Get("DocType")==""){Current.Values["DocType"]="ПАСПОРТ";if(Current.Get("HostType")=="")Current.Values["HostType"]="Физическое лицо";if(Current.Get("StayType")=="")Current.Values["StayType"]="Жилое помещение";if(Current.Get("HostDocType")=="")Current.Values["HostDocType"]="ПАСПОРТ";}
   Panel root=new Panel{Dock=DockStyle.Fill,Padding=new Padding(24)};Controls.Add(root);
   var title=Theme.Label(Current.IsExample?"Пример — "+Current.Name:fresh?"Новое уведомление":Current.Name,23);title.Dock=DockStyle.Top;title.Height=54;
   var help=Theme.Label(Current.IsExample?"Пример заполнения. Все данные вымышлены.":"Заполняйте по документам. Даты: ДД.ММ.ГГГГ.  * — обязательные поля для проверки.",10,Theme.Muted);help.Dock=DockStyle.Top;help.Height=35;
   var bar=Theme.Bar(68);profile=new ThemeCombo{BackColor=Theme.Input,ForeColor=Theme.Ink,Width=370,DropDownStyle=ComboBoxStyle.DropDownList,Margin=new Padding(0,7,12,0)};profile.Items.Add("Принимающий + адрес");foreach(var h in store.Data.Hosts)profile.Items.Add(h.Name);profile.SelectedIndex=0;bar.Controls.Add(profile);bar.Controls.Add(Theme.Button("Применить",ApplyProfile,false));var hs=Theme.Button("Сохранить как шаблон",SaveProfile,false);hs.Width=280;bar.Controls.Add(hs);
   // index copies i so each tab's delegate switches to its own group rather than the loop's final
   // value.
   Panel body=new Panel{Dock=DockStyle.Fill};Panel tabPanel=new Panel{Dock=DockStyle.Left,Width=290,Padding=new Padding(0,12,12,0)};for(int i=0;i<Model.Groups.Length;i++){int index=i;var t=Theme.Button((i+1)+". "+Model.Groups[i],delegate(){Switch(index);},false);t.SetBounds(0,12+i*62,270,52);tabPanel.Controls.Add(t);tabs.Add(t);}body.Controls.Add(fieldArea);body.Controls.Add(tabPanel);fieldArea.Dock=DockStyle.Fill;fieldArea.BackColor=Theme.Surface;fieldArea.Padding=new Padding(18);fieldArea.AutoScroll=true;
   var actions=Theme.Bar(72);actions.Dock=DockStyle.Bottom;actions.Controls.Add(Theme.Button("Сохранить",Save,true));actions.Controls.Add(Theme.Button("Проверить",Check,false));actions.Controls.Add(Theme.Button("Бланк и PDF",delegate(){Collect();using(var p=new PreviewWindow(Current))p.ShowDialog(this);},false));actions.Controls.Add(Theme.Button("Закрыть",Close,false));
   // The Fill panel is added first and the title last because docked controls are laid out from
   // the end of the collection, so title, help and bar stack from the top and body takes the
   // remaining space.
   state=Theme.Label("Можно сохранить неполную анкету как черновик.",9,Theme.Muted);state.Dock=DockStyle.Bottom;state.Height=34;root.Controls.Add(body);root.Controls.Add(state);root.Controls.Add(actions);root.Controls.Add(bar);root.Controls.Add(help);root.Controls.Add(title);
   // The prompt is skipped when DialogResult is already OK, as Save sets it before closing. Cancel
   // keeps the form open; Yes saves, and a refused or throwing save keeps it open as well.
   FormClosing+=delegate(object sender,FormClosingEventArgs e){Collect();if(dirty&&DialogResult!=DialogResult.OK){DialogResult a=MessageBox.Show("Сохранить изменения в уведомлении?","ФМС",MessageBoxButtons.YesNoCancel,MessageBoxIcon.Question);if(a==DialogResult.Cancel)e.Cancel=true;else if(a==DialogResult.Yes){try{if(!SaveRecord())e.Cancel=true;else DialogResult=DialogResult.OK;}catch(Exception ex){MessageBox.Show(ex.Message);e.Cancel=true;}}}};
   // Suppressing the key press stops Ctrl+S from reaching the focused text box.
   KeyPreview=true;KeyDown+=delegate(object sender,KeyEventArgs e){if(e.Control&&e.KeyCode==Keys.S){Theme.Safe(Save);e.SuppressKeyPress=true;}};
   Switch(0);dirty=false;}
  /// <summary>
  /// Only the displayed group's editors are copied; values of other groups stay as they are in
  /// Current.Values.
  /// </summary>
  public void Collect(){foreach(var e in editors)Current.Values[e.Key]=e.Value.Text.Trim();}
  /// <summary>
  /// Collect comes first so edits on the outgoing page survive before its editors are disposed and
  /// the dictionary is cleared.
  /// </summary>
  public void Switch(int g){Collect();group=g;loading=true;fieldArea.SuspendLayout();while(fieldArea.Controls.Count>0){var old=fieldArea.Controls[0];fieldArea.Controls.Remove(old);old.Dispose();}editors.Clear();
   foreach(var t in tabs){t.Primary=tabs.IndexOf(t)==g;t.Invalidate();}
   TableLayoutPanel table=new TableLayoutPanel{AutoSize=true,AutoSizeMode=AutoSizeMode.GrowAndShrink,Dock=DockStyle.Top,ColumnCount=2,Padding=new Padding(0,0,6,16),BackColor=Theme.Surface};
   table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,50));table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,50));
   // Fields of group g fill two columns: the n-th goes to column n%2, row n/2, so n=4 lands in
   // column 0, row 2.
   int n=0;foreach(Field f in Model.Fields.Where(delegate(Field x){return x.Group==g;})){Panel cell=new Panel{Dock=DockStyle.Fill,Margin=new Padding(0,0,18,12),Height=f.Kind=="notes"?164:92,TabIndex=n};
    Label l=Theme.Label(f.Label+(f.Required?" *":""),9,Theme.Muted);l.Dock=DockStyle.Top;l.Height=48;cell.Controls.Add(l);Control c;
    // A blank item comes first so an empty or unknown stored value, which leaves SelectedIndex at
    // -1, falls back to index 0 and shows empty.
    if(f.Kind=="choice"){ThemeCombo co=new ThemeCombo{BackColor=Theme.Input,ForeColor=Theme.Ink,DropDownStyle=ComboBoxStyle.DropDownList,Font=Theme.Font(11)};co.Dock=DockStyle.Bottom;co.Items.Add("");co.Items.AddRange(f.Options);co.SelectedItem=Current.Get(f.Key);if(co.SelectedIndex<0)co.SelectedIndex=0;c=co;co.SelectedIndexChanged+=delegate(object a,EventArgs b){Changed();};}
    else{TextBox tb=new TextBox{BackColor=Theme.Input,ForeColor=Theme.Ink,Text=Current.Get(f.Key),Font=Theme.Font(11),Dock=DockStyle.Bottom,BorderStyle=BorderStyle.FixedSingle,Multiline=f.Kind=="notes",Height=f.Kind=="notes"?100:30};ConfigureInput(tb,f);tb.TextChanged+=delegate(object a,EventArgs b){Changed();};c=tb;}
    c.Name=f.Key;c.AccessibleName=f.Label;cell.Controls.Add(c);editors[f.Key]=c;table.RowStyles.Add(new RowStyle(SizeType.AutoSize));table.Controls.Add(cell,n%2,n/2);n++;}
   fieldArea.Controls.Add(table);fieldArea.AutoScrollPosition=Point.Empty;fieldArea.ResumeLayout();loading=false;}
  void Changed(){if(!loading){dirty=true;state.Text="Есть несохранённые изменения  ·  Ctrl+S — сохранить";}}
  void ConfigureInput(TextBox tb,Field f){tb.TabIndex=0;
   // Setting tb.Text fires TextChanged again, but the second pass sees the text already formatted
   // and stops. Once the formatted text parses as a date and the box has focus, focus jumps to the
   // next control.
   if(f.Kind=="date")tb.TextChanged+=delegate(object s,EventArgs e){if(loading)return;string v=Model.FormatDate(tb.Text);if(v!=tb.Text){tb.Text=v;tb.SelectionStart=tb.Text.Length;DateTime d;if(Model.Date(v,out d)&&tb.Focused)SelectNextControl(tb,true,true,true,true);}};
   // On leaving, non-digits are stripped and an 11-digit number starting with 7 or 8 loses its
   // first digit: "+7 (912) 345-67-89" becomes "79123456789", then "9123456789".
   if(f.Kind=="phone")tb.Leave+=delegate(object s,EventArgs e){string p=Regex.Replace(tb.Text,@"\D","");if(p.Length==11&&(p.StartsWith("7")||p.StartsWith("8")))p=p.Substring(1);tb.Text=p;};
   // Suggestions are this key's non-empty values across all stored records, grouped ignoring case
   // and ordered most frequent first; each group is keyed by its first spelling seen.
   if(f.Kind=="text"||f.Kind=="line"){var values=store.Data.Records.Select(delegate(Record r){return r.Get(f.Key);}).Where(delegate(string v){return v!="";}).GroupBy(delegate(string v){return v;},StringComparer.CurrentCultureIgnoreCase).OrderByDescending(delegate(IGrouping<string,string> g){return g.Count();}).Select(delegate(IGrouping<string,string> g){return g.Key;}).ToList();
    // Fixed suggestions are appended after the stored ones, so stored spellings win when Distinct
    // later drops case-only duplicates.
    if(f.Key=="Citizenship"||f.Key=="BirthCountry")values.AddRange(new[]{"УЗБЕКИСТАН","ТАДЖИКИСТАН","КИРГИЗИЯ","КАЗАХСТАН","БЕЛАРУСЬ","АРМЕНИЯ","АЗЕРБАЙДЖАН","МОЛДОВА","БЕЗ ГРАЖДАНСТВА"});
    if(f.Key=="DocType"||f.Key=="HostDocType")values.Add("ПАСПОРТ");if(f.Key.EndsWith("House"))values.AddRange(new[]{"ДОМ","ВЛАДЕНИЕ"});if(f.Key.EndsWith("Flat"))values.AddRange(new[]{"КВ.","КОМНАТА","ПОМЕЩЕНИЕ"});
    var source=new AutoCompleteStringCollection();source.AddRange(values.Distinct(StringComparer.CurrentCultureIgnoreCase).ToArray());tb.AutoCompleteMode=AutoCompleteMode.Suggest;tb.AutoCompleteSource=AutoCompleteSource.CustomSource;tb.AutoCompleteCustomSource=source;}}
  /// <summary>
  /// A blank Current.Name blocks saving and returns to the first group; success clears dirty, and
  /// FormClosing relies on the returned bool.
  /// </summary>
  bool SaveRecord(){Collect();if(string.IsNullOrWhiteSpace(Current.Name)){MessageBox.Show("Укажите хотя бы фамилию или имя, чтобы найти черновик в базе.","ФМС");Switch(0);return false;}store.Save(Current);dirty=false;return true;}
  /// <summary>
  /// DialogResult is set to OK before Close so FormClosing does not ask again.
  /// </summary>
  void Save(){if(SaveRecord()){DialogResult=DialogResult.OK;Close();}}
  void Check(){Collect();var errors=Model.Errors(Current);state.Text=errors.Count==0?"Базовая проверка пройдена. Сверьте бланк с документами перед печатью.":"Найдено замечаний: "+errors.Count;ShowErrors(errors);}
  /// <summary>
  /// An empty list shows only a message box; otherwise a modal window lists the messages numbered
  /// from 1 and separated by blank lines.
  /// </summary>
  public static void ShowErrors(List<string> es)
  {
   if(es.Count==0)
   {
    MessageBox.Show(
     "Базовая проверка пройдена.\nПроверьте применимые к вашему случаю поля и сведения по оригиналам документов.",
     "Проверка",
     MessageBoxButtons.OK,
     MessageBoxIcon.Information);
    return;
   }

   using(Form w=new Form())
   {
    Theme.Apply(w);
    w.Text="Проверка анкеты — "+es.Count+" замечаний";
    w.Size=new Size(710,520);

    TextBox t=new TextBox{
     Multiline=true,
     ReadOnly=true,
     Dock=DockStyle.Fill,
     ScrollBars=ScrollBars.Vertical,
     BackColor=Theme.Surface,
     ForeColor=Theme.Ink,
     Font=Theme.Font(11),
     Text=string.Join("\r\n\r\n",es.Select(delegate(string s,int i){
      return (i+1)+". "+s;
     }).ToArray())
    };

    w.Controls.Add(t);
    w.ShowDialog();
   }
  }
  /// <summary>
  /// Item 0 is the placeholder, so templates sit at SelectedIndex-1. Every template key is removed
  /// first so keys missing from the chosen template don't keep old values; ToArray allows removal
  /// while iterating.
  /// </summary>
  void ApplyProfile(){if(profile.SelectedIndex<1)return;Collect();if(MessageBox.Show("Подставить принимающую сторону и адрес проживания из шаблона?","Шаблон",MessageBoxButtons.YesNo)!=DialogResult.Yes)return;foreach(string x in Current.Values.Keys.Where(Model.IsTemplate).ToArray())Current.Values.Remove(x);foreach(var v in store.Data.Hosts[profile.SelectedIndex-1].Values)Current.Values[v.Key]=v.Value;
   // editors is cleared before Switch so its Collect cannot overwrite the applied values with the
   // old editor text; dirty is set afterwards because the rebuild runs with loading set.
   var db=store.Clone();db.LastHost=store.Data.Hosts[profile.SelectedIndex-1].Name;store.Commit(db);editors.Clear();Switch(group);dirty=true;}
  /// <summary>
  /// The suggested name is the organisation name for an organisation host, otherwise surname and
  /// given name. Matching is case-insensitive, and a confirmed match is replaced in place.
  /// </summary>
  void SaveProfile(){Collect();string name=Ask("Название шаблона",Current.Get("HostType")=="Организация"?Current.Get("OrgName"):Current.Get("HostSurname")+" "+Current.Get("HostGiven"));if(string.IsNullOrWhiteSpace(name))return;var db=store.Clone();int old=db.Hosts.FindIndex(delegate(HostProfile h){return h.Name.Equals(name,StringComparison.CurrentCultureIgnoreCase);});if(old>=0&&MessageBox.Show("Заменить существующий шаблон «"+name+"»?","Шаблон",MessageBoxButtons.YesNo)!=DialogResult.Yes)return;
   var p=new HostProfile{Name=name,Values=Current.Values.Where(delegate(KeyValuePair<string,string> v){return Model.IsTemplate(v.Key);}).ToDictionary(delegate(KeyValuePair<string,string> v){return v.Key;},delegate(KeyValuePair<string,string> v){return v.Value;})};
   // The combo is refilled from the committed data with the placeholder first, keeping item index
   // equal to Hosts index plus one.
   if(old>=0)db.Hosts[old]=p;else db.Hosts.Add(p);db.LastHost=name;store.Commit(db);profile.Items.Clear();profile.Items.Add("Принимающий + адрес");foreach(var h in store.Data.Hosts)profile.Items.Add(h.Name);profile.SelectedIndex=0;state.Text="Шаблон «"+name+"» сохранён.";}
  /// <summary>
  /// Returns the trimmed text only when the button closed the dialog; any other close returns null,
  /// which SaveProfile treats like a blank name.
  /// </summary>
  static string Ask(string label,string value){using(Form f=new Form()){Theme.Apply(f);f.Text=label;f.ClientSize=new Size(460,125);f.FormBorderStyle=FormBorderStyle.FixedDialog;f.MaximizeBox=false;f.MinimizeBox=false;TextBox t=new TextBox{BackColor=Theme.Input,ForeColor=Theme.Ink,Text=value,Left=20,Top=20,Width=420};ActionButton ok=Theme.Button("Сохранить",delegate(){f.DialogResult=DialogResult.OK;f.Close();},true);ok.SetBounds(280,70,160,35);f.Controls.Add(t);f.Controls.Add(ok);f.AcceptButton=ok;return f.ShowDialog()==DialogResult.OK?t.Text.Trim():null;}}
 }
}
