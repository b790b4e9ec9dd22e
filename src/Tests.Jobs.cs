/*
 * Drives the update service through an in-memory HTTP handler, builds zip packages that each fail
 * one install check, then fills a throwaway Store and opens the main window, editor, preview and
 * About off-screen to read their controls. Feed answers from its swappable Reply and counts
 * requests, so comparing Calls shows whether a check went to the network or the cache. The clock
 * local is captured by the lambda handed to UpdateService, so assigning to it moves the service's
 * time. Every part writes to a fresh GUID-named path under outDir, so no run or step shares state
 * with another.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
namespace TalbeTix {
/// <summary>
/// Self-test of the jobs that Run does not reach: update check and package refusal, the foreigners
/// and notifications lists, host templates, preview and About.
/// </summary>
internal static partial class Tests {
 /// <summary>
 /// Answers every request from the test, so no update check reaches the network.
 /// </summary>
 private sealed class Feed : HttpMessageHandler {
  /// <summary>
  /// Reply is invoked anew for each request, so replacing it mid-test changes only later answers;
  /// Calls counts every request, failed ones included.
  /// </summary>
  public Func<HttpResponseMessage> Reply;public int Calls;
  protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request,CancellationToken cancel){Calls++;return Task.FromResult(Reply());}
 }
 /// <summary>
 /// Wraps the text as a 200 response with UTF-8 JSON content.
 /// </summary>
 private static HttpResponseMessage Json(string text){return new HttpResponseMessage(HttpStatusCode.OK){Content=new StringContent(text,Encoding.UTF8,"application/json")};}
 /// <summary>
 /// The manifest always announces 99.0.0 with a 10-byte size and one Russian note, which the first
 /// check reads back through NotesFor.
 /// </summary>
 private static string Manifest(string url,string sha){return "{\"schemaVersion\":1,\"version\":\"99.0.0\",\"downloadUrl\":\""+url+"\",\"bytes\":10,\"sha256\":\""+sha+"\",\"notes\":{\"ru\":[\"Новое\"]}}";}
 /// <summary>
 /// Depth-first walk yielding each child before its descendants, so Single over it finds a control
 /// however deeply nested.
 /// </summary>
 private static IEnumerable<Control> All(Control c){foreach(Control x in c.Controls){yield return x;foreach(Control y in All(x))yield return y;}}
 /// <summary>
 /// The form is placed at -15000,-15000 with a manual start position, then shown and given one pump
 /// of the message queue so it loads before the test reads it.
 /// </summary>
 private static T Show<T>(T f) where T:Form{f.StartPosition=FormStartPosition.Manual;f.Location=new Point(-15000,-15000);f.Show();Application.DoEvents();return f;}
 private static void Jobs(string outDir){
  string good=Manifest("https://downloads.example/fms-99.0.0.zip",new string('a',64));DateTime clock=new DateTime(2026,12,15,10,0,0,DateTimeKind.Utc);
  Feed feed=new Feed{Reply=()=>Json(good)};string statePath=Path.Combine(outDir,"update-"+Guid.NewGuid().ToString("N")+".json");
  using(UpdateService updates=new UpdateService(new HttpClient(feed),statePath,()=>clock)){
   FmsUpdateResult found=updates.CheckAsync(false).Result;Assert(found.Release!=null&&found.Release.version=="99.0.0"&&found.Release.IsNewer&&found.Release.NotesFor("ru")[0]=="Новое"&&!found.Failed&&File.ReadAllText(statePath).Contains("99.0.0"),"update check finds a newer release and caches it");
   // Five hours on, an unforced check sends no request: Calls stays 1 and the result is marked
   // FromCache.
   clock=clock.AddHours(5);FmsUpdateResult cached=updates.CheckAsync(false).Result;Assert(feed.Calls==1&&cached.FromCache&&cached.Release.version=="99.0.0","unforced check within a day answers from the cache");
   // A forced check does reach the feed (Calls becomes 2) and gets a 500, yet the result still
   // carries the cached 99.0.0 release.
   feed.Reply=()=>new HttpResponseMessage(HttpStatusCode.InternalServerError);FmsUpdateResult failed=updates.CheckAsync(true).Result;Assert(feed.Calls==2&&failed.Failed&&failed.Release!=null&&failed.Release.version=="99.0.0","failed check keeps the cached release");
  }
  // One manifest points at another host, the other gives a three-character hash instead of 64;
  // each gets a fresh state file, so no earlier cache can supply a release.
  foreach(string bad in new[]{Manifest("https://evil.example/fms-99.0.0.zip",new string('a',64)),Manifest("https://downloads.example/fms-99.0.0.zip","abc")}){
   string fresh=Path.Combine(outDir,"update-"+Guid.NewGuid().ToString("N")+".json");
   using(UpdateService updates=new UpdateService(new HttpClient(new Feed{Reply=()=>Json(bad)}),fresh,()=>clock)){FmsUpdateResult r=updates.CheckAsync(true).Result;Assert(r.Failed&&r.Release==null&&!File.ReadAllText(fresh).Contains("99.0.0"),"untrusted address or malformed hash rejected and not cached");}
  }
  // The packages are refused the way DownloadAsync refuses them: an exception, then CleanupStage.
  string exe=System.Reflection.Assembly.GetExecutingAssembly().Location;
  // Each refusal comes from its own check: the hash and content checks refuse before anything is
  // extracted, and an unsigned FMS.exe is refused only after extraction, by the signature check.
  foreach(string kind in new[]{"hash","no FMS.exe","unsigned"}){
   string stage=Path.Combine(outDir,"stage-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(stage);string archive=Path.Combine(stage,"release.zip");
   // The running test assembly is the single entry; only the "no FMS.exe" case names it Other.exe.
   using(ZipArchive zip=ZipFile.Open(archive,ZipArchiveMode.Create))zip.CreateEntryFromFile(exe,kind=="no FMS.exe"?"Other.exe":"FMS.exe");
   // Only "hash" gets a digest other than the one Hash computes; the size always matches the file,
   // so the other kinds fail on content or signature alone.
   FmsRelease release=new FmsRelease{schemaVersion=1,version="99.0.0",downloadUrl="https://downloads.example/fms-99.0.0.zip",bytes=new FileInfo(archive).Length,sha256=kind=="hash"?new string('0',64):UpdateInstaller.Hash(archive)};
   // next.exe is looked for before CleanupStage, because the cleanup empties the stage.
   Exception refusal=null;bool extracted=false;try{UpdateInstaller.ExtractVerified(archive,stage,release);}catch(Exception ex){refusal=ex;extracted=File.Exists(Path.Combine(stage,"next.exe"));UpdateInstaller.CleanupStage(stage);}
   string expected=kind=="hash"?"Контрольная сумма":kind=="no FMS.exe"?"Неверное содержимое":null;
   // Every kind must end with a refusal and an empty stage; hash and content refusals must also be
   // InvalidDataException with the expected prefix and nothing extracted.
   Assert(refusal!=null&&Directory.GetFiles(stage).Length==0&&(expected==null?extracted:!extracted&&refusal is InvalidDataException&&refusal.Message.StartsWith(expected)),"update package refused: "+kind);
  }
  using(Store store=new Store(Path.Combine(outDir,"jobs-"+Guid.NewGuid().ToString("N")))){
   // first and again are one person with two notifications, other differs by surname, and draft
   // and unrelated hold only a Middle value.
   Record first=Sample();store.Save(first);Record again=first.Copy(true);again.Values["Entry"]="01.06.2026";store.Save(again);Record other=Sample();other.Values["Surname"]="ДРУГОВ";store.Save(other);Record draft=new Record{Values={{"Middle","А"}}},unrelated=new Record{Values={{"Middle","Б"}}};store.Save(draft);store.Save(unrelated);
   // LastHost is "Дом", whose HostSurname the editor below must prefill.
   store.Commit(new Database{Records=store.Data.Records,Hosts=new List<HostProfile>{new HostProfile{Name="Дом",Values={{"HostSurname","ПЕРВОВ"}}},new HostProfile{Name="Офис",Values={{"HostSurname","ВТОРОВ"}}}},LastHost="Дом"});
   using(MainWindow main=Show(new MainWindow(store))){
    main.ShowView("Иностранные граждане");Application.DoEvents();DataGridView people=All(main).OfType<DataGridView>().Single();
    // Four rows: first and again merge into one person whose column 4 shows 2, plus other and the
    // two drafts on separate rows.
    Assert(people.Rows.Count==4&&people.Rows.Cast<DataGridViewRow>().Single(r=>(string)r.Cells[0].Value==first.Name).Cells[4].Value.ToString()=="2","foreigners list: one row per person with the number of notifications, unrelated drafts apart");
    // Five notifications are listed before the text in the only TextBox filters them.
    main.ShowView("Уведомления");Application.DoEvents();DataGridView list=All(main).OfType<DataGridView>().Single();int before=list.Rows.Count;All(main).OfType<TextBox>().Single().Text="ДРУГОВ";
    Assert(before==5&&list.Rows.Count==1&&(string)list.Rows[0].Cells[0].Value==other.Name,"notifications list and search");
    main.ShowView("Принимающие стороны");Application.DoEvents();DataGridView hosts=All(main).OfType<DataGridView>().Single();
    Assert(hosts.Rows.Count==2&&(string)hosts.Rows[0].Cells[0].Value=="Дом"&&(string)hosts.Rows[1].Cells[0].Value=="Офис","host templates listed");
    main.Close();
   }
   using(RecordEditor editor=new RecordEditor(store,new Record(),true))Assert(editor.Current.Get("HostSurname")=="ПЕРВОВ","last used host template prefilled");
  }
  // The record's surname leaves dark pixels inside the first «Фамилия» cell of the shown page.
  using(PreviewWindow preview=Show(new PreviewWindow(Sample()))){Bitmap page=(Bitmap)All(preview).OfType<PictureBox>().Single().Image;Box cell=Model.Fields.Single(f=>f.Key=="Surname").Places[0][0];float k=page.Width/FormRenderer.Width;bool ink=false;
   // Any pixel with brightness under 0.5 counts as text.
   for(int x=(int)((cell.X+2)*k);x<(cell.X+cell.W-2)*k;x++)for(int y=(int)((cell.Y+2)*k);y<(cell.Y+cell.H-2)*k;y++)ink|=page.GetPixel(x,y).GetBrightness()<0.5f;Assert(ink,"preview shows the page with the record's text");preview.Close();}
  using(ProductAbout about=Show(new ProductAbout())){Assert(All(about).Any(c=>c.Text=="Версия 1.0.0"),"about shows the version");about.Close();}
 }
}
}
