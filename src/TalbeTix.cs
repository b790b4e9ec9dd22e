/*
 * Holds four parts of the program: the About dialog, the entry point, a self-test suite and shared
 * theme helpers with custom-painted controls. Main reads the command line and chooses one of four
 * modes: applying an update, exporting a record to PDF without a window, running the self-tests,
 * or starting the normal window on a data folder. If the normal start fails, Main can restore the
 * database from its backup. The dialogs and windows take their fonts, colours, icon and buttons
 * from Theme.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;
namespace TalbeTix {
/// <summary>
/// A fixed-size dialog with no minimize or maximize buttons, laid out with absolute pixel bounds.
/// </summary>
public sealed class ProductAbout : Form {
 /// <summary>
 /// Theme.Apply sets StartPosition to CenterScreen, so the CenterParent assignment has to come
 /// after it to take effect.
 /// </summary>
 public ProductAbout(){Theme.Apply(this);Text="О программе — ФМС";ClientSize=new Size(740,610);FormBorderStyle=FormBorderStyle.FixedDialog;MaximizeBox=false;MinimizeBox=false;StartPosition=FormStartPosition.CenterParent;
 // The bitmap is disposed together with the picture box, so the window's close releases the image
 // loaded here.
 Bitmap image=Model.Image("logo.png");PictureBox logo=new PictureBox{Image=image,SizeMode=PictureBoxSizeMode.Zoom};logo.SetBounds(32,28,100,100);Controls.Add(logo);logo.Disposed+=(s,e)=>image.Dispose();
 // Sizes are Theme point sizes that Theme.Font scales into pixels. For example, 29 becomes 46.4 px
 // (×1.6) and 11 becomes 22 px (×2).
 Add("ФМС",164,28,530,56,29,Theme.Ink);Add("Версия "+UpdateService.DisplayVersion,166,91,530,34,11,Theme.Muted);
 // The embedded newline splits the text into two lines, and the 70-pixel height leaves room for
 // both at 22 px.
 Add("Уведомления о прибытии иностранцев в России.\nАнкеты, шаблоны, печать и сохранение PDF.",34,164,675,70,11,Theme.Ink);
 // A one-pixel-high panel serves as a horizontal divider between the description and the developer
 // block.
 Panel line=new Panel{BackColor=Theme.Line};line.SetBounds(34,254,672,1);Controls.Add(line);
 // The address is opened through the shell so the system's default handler receives it. Theme.Safe
 // turns a launch failure into a message box instead of an unhandled exception.
 Add("Разработчик",34,278,670,30,10,Theme.Muted);Add("© 2026 Иван Петров",34,313,670,40,14,Theme.Ink);LinkLabel site=new LinkLabel{Text="studio.example",Font=Theme.Font(12,FontStyle.Regular),LinkColor=Theme.Accent,ActiveLinkColor=Theme.Lime,VisitedLinkColor=Theme.Accent,AutoSize=true};site.Location=new Point(34,364);site.LinkClicked+=(s,e)=>Theme.Safe(()=>Process.Start(new ProcessStartInfo("https://studio.example"){UseShellExecute=true}));Controls.Add(site);
 Add("Northwind Apps · авторские программы",34,407,670,34,10,Theme.Muted);Add("support@studio.example",34,449,670,34,11,Theme.Ink);
 // The close button is both AcceptButton and CancelButton, so Enter and Esc also close the dialog.
 Add("Windows 10 / 11 · Бесплатно",34,533,450,34,10,Theme.Muted);ActionButton close=Theme.Button("Закрыть",Close,false);close.SetBounds(534,524,172,52);Controls.Add(close);AcceptButton=close;CancelButton=close;}
 /// <summary>
 /// Theme.Label turns AutoSize off, so the width and height given here set the area the text is
 /// laid out in.
 /// </summary>
 private void Add(string text,int x,int y,int w,int h,float size,Color color){Label l=Theme.Label(text,size,color);l.SetBounds(x,y,w,h);Controls.Add(l);}
}}

namespace TalbeTix {
internal static class Program {
 /// <summary>
 /// Set to true only in the --self-test branch, before Tests.Run starts.
 /// </summary>
 internal static bool IsTest;
 [DllImport("user32.dll")][return:MarshalAs(UnmanagedType.Bool)] private static extern bool SetProcessDPIAware();
 [STAThread]
 private static void Main(string[] args) {
  // Runs before any window exists. A missing DLL or entry point is ignored so startup continues
  // without it.
  try{SetProcessDPIAware();}catch(DllNotFoundException){}catch(EntryPointNotFoundException){}
  Application.EnableVisualStyles();
  Application.SetCompatibleTextRenderingDefault(false);
  // Each mode is matched by exact argument count. With --apply-update and one argument, the
  // updater runs and the process exits without showing any window.
  if(args.Length==2&&args[0]=="--apply-update"){UpdateInstaller.Apply(args[1]);return;}
  // Headless export: args[1] is a JSON record and args[2] is the PDF path. On any failure, the
  // exception text goes to the target path plus ".error.txt" (for example, out.pdf becomes
  // out.pdf.error.txt) and the exit code is set to 1.
  if(args.Length==3&&args[0]=="--export-record"){try{
    Record record=Model.Json.Deserialize<Record>(File.ReadAllText(args[1]));
    // Rejects JSON that deserialises to null or has no Values before anything is rendered.
    if(record==null||record.Values==null)throw new InvalidDataException("Invalid record");
    FormRenderer.Pdf(args[2],record,false);
   }catch(Exception ex){File.WriteAllText(args[2]+".error.txt",ex.ToString());Environment.ExitCode=1;}
   return;}
  if(args.Contains("--self-test")){
   IsTest=true;
   try{Tests.Run();}catch(Exception ex){File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"qa","test-failure.txt"),ex.ToString());Environment.ExitCode=1;}
   return;}
  // The handler is registered only for the interactive mode, so UI-thread exceptions show a short
  // message instead of the default crash dialog.
  Application.ThreadException+=(s,e)=>MessageBox.Show(Theme.UserError(e.Exception),"ФМС",MessageBoxButtons.OK,MessageBoxIcon.Error);
  string data=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"data");
  // The i+1 bound makes sure a value follows --data, and ++i skips that value. The last --data
  // wins, and a relative path is resolved against the current directory.
  for(int i=0;i+1<args.Length;i++)if(args[i]=="--data")data=Path.GetFullPath(args[++i]);
  // The store is opened and given its example before the window is created, and it outlives the
  // window. The tests show a second Store on the same folder throws IOException, which the next
  // handler reports as "close other windows".
  try{using(Store store=new Store(data)){store.InitializeExampleIfNew();using(MainWindow window=new MainWindow(store)){Application.Run(window);}}}
  catch(IOException){MessageBox.Show("Не удалось открыть анкеты. Закройте другие окна ФМС и попробуйте снова.","ФМС",MessageBoxButtons.OK,MessageBoxIcon.Warning);}
  catch(Exception){
   // Any other startup failure leads here, and recovery is offered only when database.json.bak
   // exists.
   string backup=Path.Combine(data,"database.json.bak");
   if(File.Exists(backup)&&MessageBox.Show("Не удалось открыть анкеты. Восстановить предыдущую резервную копию? Текущие данные будут сохранены отдельно.","Восстановление базы",MessageBoxButtons.YesNo,MessageBoxIcon.Warning)==DialogResult.Yes){
    // The backup is read first, so an unreadable backup throws before database.json is touched.
    // The current file is then copied to a name with a yyyyMMdd-HHmmss suffix before being
    // overwritten, and the app restarts. A failure at any step goes to the catch below.
    try{Database restored=Store.Read(backup);string mainFile=Path.Combine(data,"database.json");if(File.Exists(mainFile))File.Copy(mainFile,mainFile+".damaged-"+DateTime.Now.ToString("yyyyMMdd-HHmmss"));Store.WriteAtomic(mainFile,restored);Application.Restart();}
    catch(Exception) {MessageBox.Show("Не удалось восстановить анкеты. Выберите другую резервную копию.");}
   }else MessageBox.Show("Не удалось запустить программу. Попробуйте ещё раз или свяжитесь с разработчиком.","ФМС",MessageBoxButtons.OK,MessageBoxIcon.Error);
  }
 }
}
}

namespace TalbeTix {
internal static partial class Tests {
 /// <summary>
 /// The pass count and names accumulate over one Run. Assert throws on the first failure, so
 /// test-results.txt is only written when every check passes.
 /// </summary>
 private static int count;static List<string> results=new List<string>();
 private static void Assert(bool ok,string name){if(!ok)throw new Exception("TEST FAILED: "+name);count++;results.Add("PASS "+name);}
 /// <summary>
 /// A complete record with a private-person host that passes validation; the tests build their
 /// invalid variants from copies of it.
 /// </summary>
 public static Record Sample(){Record r=new Record();r.Values=new Dictionary<string,string>{{"Surname","ТЕСТОВ"},{"SurnameLatin","TESTOV"},{"Given","ИВАН"},{"GivenLatin","IVAN"},{"Middle","ПЕТРОВИЧ"},{"MiddleLatin","PETROVICH"},{"Citizenship","УЗБЕКИСТАН"},{"Birth","19.06.1977"},{"Sex","Мужской"},{"BirthCountry","УЗБЕКИСТАН"},{"BirthCity","ТАШКЕНТ"},{"DocType","ПАСПОРТ"},{"DocSeries","FA"},{"DocNumber","1234567"},{"DocIssued","25.12.2020"},{"DocUntil","24.12.2030"},{"Purpose","Работа"},{"Entry","05.04.2026"},{"Until","31.12.2026"},{"MigrationSeries","4026"},{"MigrationNumber","0000001"},{"Stay1","ЛЕНИНГРАДСКАЯ ОБЛ."},{"Stay2","ВОЛХОВСКИЙ Р-Н"},{"Stay3","Г. ВОЛХОВ"},{"Stay4","УЛ. ПРИМЕРНАЯ"},{"StayHouse","ДОМ"},{"StayBuilding","32"},{"StayFlat","КВ."},{"StayRoom","35"},{"StayType","Жилое помещение"},{"HostType","Физическое лицо"},{"HostSurname","ПРИМЕРОВ"},{"HostGiven","ПЕТР"},{"HostMiddle","ИВАНОВИЧ"},{"HostDocType","ПАСПОРТ"},{"HostDocSeries","0000"},{"HostDocNumber","000001"},{"HostDocIssued","02.02.2021"},{"HostAddress1","ЛЕНИНГРАДСКАЯ ОБЛ."},{"HostAddress2","ВОЛХОВСКИЙ Р-Н"},{"HostAddress3","Г. ВОЛХОВ"},{"HostAddress4","УЛ. ПРИМЕРНАЯ"},{"HostAddressHouse","ДОМ"},{"HostAddressBuilding","9А"},{"HostAddressFlat","КВ."},{"HostAddressRoom","28"}};return r;}
 public static void Run(){string outDir=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"qa");Directory.CreateDirectory(outDir);
  // Every store gets a fresh GUID-named folder, so runs never see data or locks from earlier runs.
  string work=Path.Combine(outDir,"db-test-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(work);
  Record good=Sample();Assert(Model.Errors(good).Count==0,"valid physical host notification");
  // These checks match substrings of Model's Russian error texts, so rewording those messages
  // breaks the tests.
  Record bad=good.Copy(false);bad.Values["Birth"]="31.02.2020";Assert(Model.Errors(bad).Any(x=>x.Contains("существующую")),"invalid date rejected");
  bad=good.Copy(false);bad.Values["Until"]="01.01.2020";Assert(Model.Errors(bad).Any(x=>x.Contains("раньше даты въезда")),"inverted stay interval rejected");
  // Eleven digits against a ten-character limit must produce an error rather than a cut-down
  // value.
  bad=good.Copy(false);bad.Values["DocNumber"]="12345678901";Assert(Model.Errors(bad).Any(x=>x.Contains("максимум 10")),"detachable part overflow rejected, no silent truncation");
  // With an organisation host and no organisation data there must be at least three errors.
  // Filling OrgName, OrgInn and OrgAddress1 must clear all of them.
  Record org=good.Copy(false);org.Values["HostType"]="Организация";Assert(Model.Errors(org).Count>=3,"organization requires organization details");org.Values["OrgName"]="ООО ПРИМЕР";org.Values["OrgInn"]="1234567890";org.Values["OrgAddress1"]="МОСКВА";Assert(Model.Errors(org).Count==0,"organization fields supported");
  Record stateless=good.Copy(false);stateless.Values["Citizenship"]="БЕЗ ГРАЖДАНСТВА";Assert(Model.Errors(stateless).Count==0,"stateless citizen supported");
  // Copy(true) gives a new Id but keeps PersonId and the personal fields, and it empties Entry and
  // Until.
  Record repeat=good.Copy(true);Assert(repeat.Id!=good.Id&&repeat.PersonId==good.PersonId&&repeat.Get("Entry")==""&&repeat.Get("Until")==""&&repeat.Get("Surname")==good.Get("Surname"),"repeat arrival retains identity and clears trip dates");
  Assert(Model.FormatDate("19061977")=="19.06.1977","eight-digit date entry");
  Assert(Model.IsTemplate("StayBuilding")&&Model.IsTemplate("HostSurname")&&!Model.IsTemplate("Surname"),"template includes host and address, excludes foreigner identity");
  using(Store store=new Store(work)){
   // Copy(true) gives each of the 25 saves a distinct Id, so all of them are added rather than
   // replaced.
   for(int i=0;i<25;i++){Record r=good.Copy(true);r.Values["Entry"]="05.04.2026";store.Save(r);}
   Assert(store.Data.Records.Count==25,"25 notifications on same day: no free-version limits");
   Assert(Store.Read(store.PathName).Records.Count==25,"all notifications persist across reload");
   // The .bak holds the database as it was before the last save. After 25 saves, that is the state
   // after the 24th.
   Assert(Store.Read(store.PathName+".bak").Records.Count==24,"previous complete database backup");
   // Copy(false) keeps the Id, so saving the edit replaces record 0 and the count stays at 25.
   Record edited=store.Data.Records[0].Copy(false);edited.Values["Notes"]="Изменение";store.Save(edited);Assert(store.Data.Records.Count==25&&Store.Read(store.PathName).Records[0].Get("Notes")=="Изменение","editing does not duplicate records");
   // Opening a second Store on the same folder while the first is open must throw IOException.
   bool locked=false;try{using(Store second=new Store(work)){}}catch(IOException){locked=true;}Assert(locked,"second process cannot write same database");
   // Adding the same record object twice gives a duplicate. Commit must refuse it with
   // InvalidDataException and leave the file byte-for-byte as before.
   string before=File.ReadAllText(store.PathName);Database invalid=store.Clone();invalid.Records.Add(invalid.Records[0]);bool rejected=false;try{store.Commit(invalid);}catch(InvalidDataException){rejected=true;}Assert(rejected&&before==File.ReadAllText(store.PathName),"invalid database cannot replace good data");
  }
  HashSet<string> cells=new HashSet<string>();
  // Every field except notes needs print boxes or choices. Each box must lie strictly inside the
  // page, and the page:X:Y key (for example "0:120:340") is shared across all fields, so two
  // fields printing into one cell fail.
  foreach(Field f in Model.Fields){if(f.Kind=="notes")continue;Assert(f.Places.Count>0||f.Choices.Count>0,"print mapping: "+f.Key);foreach(var placeList in f.Places)foreach(Box b in placeList){Assert(b.X>=0&&b.Y>=0&&b.X+b.W<FormRenderer.Width&&b.Y+b.H<FormRenderer.Height,"page bounds: "+f.Key);string key=b.Page+":"+b.X+":"+b.Y;Assert(cells.Add(key),"unique cell: "+f.Key);}}
  for(int p=0;p<4;p++)using(Bitmap bmp=FormRenderer.Render(p,good,130,true))bmp.Save(Path.Combine(outDir,"print-"+(p+1)+".png"));
  // A file over 10000 bytes is taken as evidence that all four pages were written.
  FormRenderer.Pdf(Path.Combine(outDir,"test-notification.pdf"),good,true);Assert(new FileInfo(Path.Combine(outDir,"test-notification.pdf")).Length>10000,"four-page PDF exported");
  string uiDir=Path.Combine(outDir,"ui-test-"+Guid.NewGuid().ToString("N"));
  using(Store ui=new Store(uiDir)){
   using(MainWindow main=new MainWindow(ui)){
    // Windows are shown far off-screen so they don't appear during tests. DoEvents lets layout and
    // painting finish before each capture.
    main.StartPosition=FormStartPosition.Manual;main.Location=new Point(-15000,-15000);main.Show();Application.DoEvents();Capture(main,Path.Combine(outDir,"ui-main-empty.png"));
    ui.Save(good);main.ShowView("Уведомления");Application.DoEvents();Capture(main,Path.Combine(outDir,"ui-main.png"));
    using(RecordEditor editor=new RecordEditor(ui,good.Copy(false),false)){editor.StartPosition=FormStartPosition.Manual;editor.Location=new Point(-15000,-15000);editor.Show();Application.DoEvents();Capture(editor,Path.Combine(outDir,"ui-editor.png"));
     // Visits every group tab and collects its controls, then checks that values typed on earlier
     // tabs survive the navigation.
     for(int g=0;g<Model.Groups.Length;g++){editor.Switch(g);Application.DoEvents();editor.Collect();}Assert(editor.Current.Get("Surname")==good.Get("Surname")&&editor.Current.Get("StayBuilding")=="32","tab navigation preserves entered fields");
     Capture(editor,Path.Combine(outDir,"ui-additional.png"));
     // DialogResult is set to OK before Close.
     editor.DialogResult=DialogResult.OK;editor.Close();
    }
    main.ShowView("Данные и помощь");Application.DoEvents();Capture(main,Path.Combine(outDir,"ui-about.png"));
    main.Close();
   }
  }
  string exampleDir=Path.Combine(outDir,"example-"+Guid.NewGuid().ToString("N"));
  using(Store example=new Store(exampleDir)){
   // A new folder must start with exactly one record, flagged as an example.
   example.InitializeExampleIfNew();Assert(example.Data.Records.Count==1&&example.Data.Records[0].IsExample,"new database contains one labelled example");
   Assert(Model.Errors(example.Data.Records[0]).Count==0,"example passes field validation");
   Assert(Model.Status(example.Data.Records[0])=="Пример"&&example.Data.Records[0].Copy(false).IsExample,"example remains labelled after editing copy");
   // A second InitializeExampleIfNew on the same store must leave the file unchanged.
   string before=File.ReadAllText(example.PathName);example.InitializeExampleIfNew();Assert(before==File.ReadAllText(example.PathName),"example is not duplicated or rewritten");
   using(MainWindow main=new MainWindow(example)){main.StartPosition=FormStartPosition.Manual;main.Location=new Point(-15000,-15000);main.Show();Application.DoEvents();Capture(main,Path.Combine(outDir,"demo-registry.png"));main.Close();}
   using(RecordEditor editor=new RecordEditor(example,example.Data.Records[0].Copy(false),false)){editor.StartPosition=FormStartPosition.Manual;editor.Location=new Point(-15000,-15000);editor.Show();Application.DoEvents();Capture(editor,Path.Combine(outDir,"demo-editor.png"));editor.Close();}
   // After the example is deleted by committing an empty database, a further initialisation must
   // not bring it back, in this session or after reopening below.
   example.Commit(new Database());example.InitializeExampleIfNew();Assert(example.Data.Records.Count==0,"deleted example stays deleted in empty database");
  }
  using(Store deleted=new Store(exampleDir)){deleted.InitializeExampleIfNew();Assert(deleted.Data.Records.Count==0,"restart does not restore deleted example");}
  // A database that already has records must stay byte-for-byte identical after initialisation.
  using(Store populated=new Store(work)){string before=File.ReadAllText(populated.PathName);populated.InitializeExampleIfNew();Assert(before==File.ReadAllText(populated.PathName),"existing populated database left byte-for-byte unchanged");}
  Jobs(outDir);
  // Reached only if Jobs and every earlier Assert returned without throwing.
  File.WriteAllText(Path.Combine(outDir,"test-results.txt"),"ALL PASSED: "+count+"\r\n"+string.Join("\r\n",results));
 }
 /// <summary>
 /// DrawToBitmap at the form's full size captures the frame as well as the client area.
 /// </summary>
 private static void Capture(Form f,string path){using(Bitmap bmp=new Bitmap(f.Width,f.Height)){f.DrawToBitmap(bmp,new Rectangle(0,0,f.Width,f.Height));bmp.Save(path);}}
}
}

namespace TalbeTix {
public static class Theme {
 /// <summary>
 /// The shared palette read by every themed control. Each value is assigned once here.
 /// </summary>
 public static Color Ink=Color.FromArgb(0xf5,0xdb,0xc4),Muted=Color.FromArgb(0xc8,0xc0,0xb7),Accent=Color.FromArgb(0xb5,0x88,0x63),Bg=Color.FromArgb(0x12,0x13,0x15),Line=Color.FromArgb(0x42,0x40,0x3e),Lime=Color.FromArgb(0xf0,0xd9,0xb5),Surface=Color.FromArgb(0x1c,0x1d,0x20),Input=Color.FromArgb(0x24,0x25,0x29),SidebarBg=Color.FromArgb(0x0b,0x0b,0x0d);
 [DllImport("dwmapi.dll")] private static extern int DwmSetWindowAttribute(IntPtr handle,int attribute,ref int value,int size);
 /// <summary>
 /// Sizes are in pixels, so they don't depend on system DPI. Below 20 they are doubled and from 20
 /// up they are multiplied by 1.6, so 10 becomes 20 px and 22 becomes 35.2 px.
 /// </summary>
 public static Font Font(float size=10,FontStyle style=FontStyle.Regular){return new Font("Segoe UI",size*(size>=20?1.6f:2f),style,GraphicsUnit.Pixel);}
 public static Label Label(string text,float size=10,Color? color=null){return new Label{Text=text,Font=Font(size),ForeColor=color??Ink,AutoSize=false,BackColor=Color.Transparent};}
 /// <summary>
 /// The click runs through Safe, so an exception from the action shows a message instead of
 /// escaping.
 /// </summary>
 public static ActionButton Button(string text,Action action,bool primary=false){ActionButton b=new ActionButton{Text=text,Primary=primary,Height=46,Width=210,Margin=new Padding(0,0,10,0)};b.Click+=(s,e)=>Safe(action);return b;}
 /// <summary>
 /// Catches every exception, shows it as a message, and returns normally.
 /// </summary>
 public static void Safe(Action a){try{a();}catch(Exception x){MessageBox.Show(UserError(x),"ФМС",MessageBoxButtons.OK,MessageBoxIcon.Error);}}
 /// <summary>
 /// Maps three exception types to specific advice; anything else gets the generic message.
 /// </summary>
 public static string UserError(Exception e){
  if(e is UnauthorizedAccessException) return "Нет доступа к выбранному файлу. Выберите другую папку и попробуйте снова.";
  if(e is InvalidDataException) return "Не удалось прочитать выбранный файл. Выберите другую копию.";
  if(e is IOException) return "Не удалось открыть или сохранить файл. Закройте его в других программах и попробуйте снова.";
  return "Не удалось выполнить действие. Попробуйте ещё раз. Если ошибка повторится, свяжитесь с разработчиком через «О программе».";
 }
 public static Panel Panel(){return new Panel{BackColor=Surface};}
 /// <summary>
 /// A top-docked strip that lays its children out in a single row without wrapping.
 /// </summary>
 public static FlowLayoutPanel Bar(int height=66){return new FlowLayoutPanel{Dock=DockStyle.Top,Height=height,Padding=new Padding(0,8,0,8),WrapContents=false,BackColor=Color.Transparent};}
 /// <summary>
 /// AutoScaleMode None keeps every hard-coded bound unscaled. The window attribute is set in
 /// HandleCreated because the call needs a real handle, and a missing DLL or entry point is
 /// ignored. The icon is read from an embedded resource.
 /// </summary>
 public static void Apply(Form f){f.Font=Font(); f.ForeColor=Ink; f.BackColor=Bg; f.StartPosition=FormStartPosition.CenterScreen; f.AutoScaleMode=AutoScaleMode.None; f.HandleCreated+=(sender,args)=>{try{int dark=1;DwmSetWindowAttribute(f.Handle,20,ref dark,4);}catch(DllNotFoundException){}catch(EntryPointNotFoundException){}};using(Stream s=Model.Resource("app.ico"))f.Icon=new Icon(s);}
}
/// <summary>
/// Paints itself from Primary, Nav and Enabled, so it looks the same under Mono as on Windows.
/// </summary>
public class ActionButton : Button {
 public bool Primary,Nav;
 public ActionButton(){FlatStyle=FlatStyle.Flat;FlatAppearance.BorderSize=0;Cursor=Cursors.Hand;}
 /// <summary>
 /// Colour precedence is disabled, then primary, then nav, then plain. A disabled primary button
 /// therefore still draws in Line and Muted.
 /// </summary>
 protected override void OnPaint(PaintEventArgs e){Color back=!Enabled?Theme.Line:Primary?Theme.Accent:Nav?Theme.SidebarBg:Theme.Surface,fore=!Enabled?Theme.Muted:Primary?Theme.Bg:Theme.Ink;
  // Only enabled plain buttons get a one-pixel border.
  using(SolidBrush b=new SolidBrush(back))e.Graphics.FillRectangle(b,ClientRectangle);if(!Primary&&!Nav&&Enabled)using(Pen p=new Pen(Theme.Line))e.Graphics.DrawRectangle(p,0,0,Width-1,Height-1);
  // Nav buttons are left-aligned with a 20-pixel indent; all others are centred with 2-pixel side
  // margins. Text is kept on one line and ends in an ellipsis if too long.
  using(SolidBrush b=new SolidBrush(fore))using(StringFormat f=new StringFormat(StringFormatFlags.NoWrap){Alignment=Nav?StringAlignment.Near:StringAlignment.Center,LineAlignment=StringAlignment.Center,Trimming=StringTrimming.EllipsisCharacter})e.Graphics.DrawString(Text,Font,b,new RectangleF(Nav?20:2,0,Width-(Nav?20:4),Height),f);}
}
/// <summary>
/// The left navigation column with the program's name above y 128, where the nav buttons start.
/// </summary>
public class Sidebar : Panel {
 /// <summary>
 /// Fixed 284-pixel width, docked to the left edge.
 /// </summary>
 public Sidebar(){Dock=DockStyle.Left;Width=284;BackColor=Theme.SidebarBg;
  Bitmap image=Model.Image("logo.png");PictureBox logo=new PictureBox{Image=image,SizeMode=PictureBoxSizeMode.Zoom};logo.SetBounds(24,36,56,56);Controls.Add(logo);logo.Disposed+=(s,e)=>image.Dispose();
  Label name=Theme.Label("ФМС",22,Theme.Ink);name.SetBounds(92,30,180,68);Controls.Add(name);}
}
/// <summary>
/// Draws its items in its own BackColor and ForeColor, the selected one in the accent colour.
/// </summary>
public class ThemeCombo : ComboBox {
 public ThemeCombo(){DrawMode=DrawMode.OwnerDrawFixed;FlatStyle=FlatStyle.Flat;}
 /// <summary>
 /// A negative index comes with no item to draw, so it is skipped.
 /// </summary>
 protected override void OnDrawItem(DrawItemEventArgs e){if(e.Index<0)return;bool selected=(e.State&DrawItemState.Selected)!=0;
  // A selected item gets the accent background with Bg-coloured text; other items use the combo's
  // own colours.
  using(SolidBrush b=new SolidBrush(selected?Theme.Accent:BackColor))e.Graphics.FillRectangle(b,e.Bounds);
  using(SolidBrush b=new SolidBrush(selected?Theme.Bg:ForeColor))using(StringFormat f=new StringFormat(StringFormatFlags.NoWrap){LineAlignment=StringAlignment.Center,Trimming=StringTrimming.EllipsisCharacter})e.Graphics.DrawString(GetItemText(Items[e.Index]),Font,b,e.Bounds,f);}
}
}
