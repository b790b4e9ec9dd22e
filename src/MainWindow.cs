/*
 * Main application window for the notification register: a sidebar switches between views that are
 * rebuilt into one body panel, and list views map grid rows back to records for editing, preview
 * and deletion. Every change goes through Store: Clone() is edited and then passed to Commit(),
 * after which the view is rebuilt. Update checks run on an hourly timer and from the sidebar
 * button, and they share the checkingUpdates and updating flags with the release dialog.
 * Installing an update is two steps in that dialog: first a download into a staging folder, then a
 * handoff to a worker, after which this window closes.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace TalbeTix
{
    /// <summary>
    /// Holds the current view name, the grid and its visible record list for the current list view,
    /// and the update state. The grid, search box and counts label are recreated on every ShowView.
    /// </summary>
    public class MainWindow : Form
    {
        /// <summary>
        /// Sidebar button whose text and highlight show whether a newer release is known.
        /// </summary>
        private ActionButton updateNotice;
        private UpdateService updates;
        private System.Windows.Forms.Timer updateTimer;
        /// <summary>
        /// The newest release found by the last check, or null when none is newer. A manual check
        /// reuses it without going back to the network.
        /// </summary>
        private FmsRelease availableRelease;
        /// <summary>
        /// Guards that stop overlapping checks and stop a second update dialog from opening.
        /// </summary>
        private bool checkingUpdates, updating;
        public Store Store;
        private Panel body=new Panel();
        private string view="Уведомления";
        private DataGridView grid;
        private TextBox search;
        private Label counts;
        /// <summary>
        /// Records in the same order as the grid rows, so a row index can be used directly as an
        /// index into this list.
        /// </summary>
        private List<Record> visible=new List<Record>();
        /// <summary>
        /// Sidebar buttons keyed by full view name, used to highlight the active view.
        /// </summary>
        private Dictionary<string,ActionButton> navigation=new Dictionary<string,ActionButton>();
        /// <summary>
        /// Runs once, after the form is first shown. It checks immediately and then every 3600000
        /// ms (one hour), and it disposes the timer and the service when the form closes.
        /// </summary>
        private void StartUpdates()
        {
            updates=new UpdateService();
            updateTimer=new System.Windows.Forms.Timer { Interval=3600000 };
            updateTimer.Tick+=delegate{CheckUpdates(false);};
            updateTimer.Start();
            FormClosed+=delegate{ updateTimer.Dispose(); updates.Dispose(); };
            CheckUpdates(false);
        }
        /// <summary>
        /// async void because it is called from event handlers. Automatic checks stay silent, and
        /// only manual ones report results or failures in a message box.
        /// </summary>
        private async void CheckUpdates(bool manual)
        {
            if(checkingUpdates||updating||IsDisposed||Program.IsTest)return;
            // A release that is already known is shown directly instead of being checked again.
            if(manual&&availableRelease!=null){ ShowRelease();return; }
            checkingUpdates=true;
            try
            {
                FmsUpdateResult result=await updates.CheckAsync(manual);
                // The form may have closed while the check was awaited, so nothing is touched
                // after that.
                if(IsDisposed)return;
                // A release that is found is kept only when it is newer than the running version.
                // Otherwise the notice goes back to its plain state.
                availableRelease=result.Release!=null&&result.Release.IsNewer?result.Release:null;
                updateNotice.Text=availableRelease==null?"Обновления":"Новая версия "+availableRelease.version;
                updateNotice.Primary=availableRelease!=null;updateNotice.Invalidate();
                if(manual){
                    if(availableRelease!=null)ShowRelease();
                    else MessageBox.Show(this,result.Failed?"Не удалось проверить обновления. Проверьте подключение и попробуйте позже. Работа с анкетами доступна без интернета.":"Установлена актуальная версия ФМС "+UpdateService.DisplayVersion+".","Обновления ФМС",MessageBoxButtons.OK,MessageBoxIcon.Information);
                }
            }
            catch(Exception){ if(manual&&!IsDisposed)MessageBox.Show(this,"Не удалось проверить обновления. Попробуйте позже.","Обновления ФМС"); }
            finally{ checkingUpdates=false; }
        }
        private void ShowAbout()
        {
            using(ProductAbout about=new ProductAbout())about.ShowDialog(this);
        }
        /// <summary>
        /// The action button has two stages: when stage is null it downloads, and after that it
        /// installs. busy stops clicks while work is running, installing stops the dialog from
        /// closing during the handoff, and abandoned tells a finishing download that the dialog has
        /// gone.
        /// </summary>
        private void ShowRelease()
        {
            // Taken into a local so the dialog keeps working on this release even if a check
            // changes availableRelease.
            FmsRelease release=availableRelease;
            if(updating||release==null)return;
            updating=true;
            using(Form dialog=new Form()){
            Theme.Apply(dialog);
            dialog.Text="Обновление ФМС";dialog.ClientSize=new Size(680,430);dialog.FormBorderStyle=FormBorderStyle.FixedDialog;dialog.MaximizeBox=false;dialog.MinimizeBox=false;dialog.StartPosition=FormStartPosition.CenterParent;
            Label head=Theme.Label("ФМС "+release.version,22,null);head.SetBounds(28,24,620,52);dialog.Controls.Add(head);
            Label notes=Theme.Label(string.Join("\n",release.NotesFor("ru")),10,null);notes.SetBounds(28,86,620,135);dialog.Controls.Add(notes);
            Label status=Theme.Label("Ваши анкеты и шаблоны сохранятся.",10,Theme.Muted);status.SetBounds(28,230,620,74);dialog.Controls.Add(status);
            ProgressBar progress=new ProgressBar { Minimum=0,Maximum=100,Visible=false };progress.SetBounds(28,312,620,8);dialog.Controls.Add(progress);
            string stage=null;bool busy=false,installing=false,abandoned=false;CancellationTokenSource cancel=new CancellationTokenSource();
            ActionButton action=Theme.Button("Скачать обновление",delegate{},true);action.SetBounds(28,347,360,52);dialog.Controls.Add(action);
            ActionButton later=Theme.Button("Позже",delegate{dialog.Close();},false);later.SetBounds(410,347,238,52);dialog.Controls.Add(later);
            action.Click+=async delegate{
                if(busy)return;busy=true;action.Enabled=false;
                try{
                    if(stage==null){
                        progress.Visible=true;status.Text="Скачивание обновления…";
                        string downloaded=await UpdateInstaller.DownloadAsync(release,new Progress<int>(n=>{ if(!dialog.IsDisposed){progress.Value=n;status.Text="Скачивание: "+n+"%";} }),cancel.Token);
                        // If the dialog was closed while the download ran, the downloaded files
                        // are removed and not kept as the stage.
                        if(abandoned){ UpdateInstaller.CleanupStage(downloaded);return; }
                        stage=downloaded;
                        status.Text="Всё готово. Можно установить обновление.";action.Text="Установить и перезапустить";
                        return;
                    }
                    // Installing is refused while an editor is open, so unsaved work is not lost
                    // when the window closes. The IOException goes to the generic catch below.
                    if(OwnedForms.Any(f=>f is RecordEditor))throw new IOException("Сначала сохраните и закройте открытую анкету.");
                    // If this read throws, the catch reports failure and the install does not
                    // start.
                    if(File.Exists(Store.PathName))Store.Read(Store.PathName);
                    installing=true;later.Enabled=false;status.Text="Подготовка перезапуска…";
                    // The worker is given the full data folder path through --data.
                    await UpdateInstaller.PrepareWorker(stage,release,new[]{"--data",Path.GetFullPath(Store.Folder)});
                    // The "go" file is written only after the worker is prepared. Every failure
                    // path below deletes it again.
                    File.WriteAllText(Path.Combine(stage,"go"),"install");
                    // installing is cleared first so FormClosing lets the dialog close. Close() on
                    // the main window can still be cancelled by a handler.
                    installing=false;dialog.Close();Close();
                    // If the main window is still open, closing was cancelled. The go file is
                    // removed and the failure message is shown.
                    if(!IsDisposed){ File.Delete(Path.Combine(stage,"go")); throw new IOException("Закрытие отменено; программа осталась открытой."); }
                }
                catch(OperationCanceledException){ if(!dialog.IsDisposed)status.Text="Скачивание отменено."; }
                catch(Exception){ if(stage!=null)try{File.Delete(Path.Combine(stage,"go"));}catch{} if(!dialog.IsDisposed)status.Text="Не удалось обновить программу. Попробуйте позже."; }
                finally{ busy=false;installing=false;if(!dialog.IsDisposed){action.Enabled=true;later.Enabled=true;} }
            };
            // A close during download sets abandoned and cancels the token. The download then ends
            // in the OperationCanceledException branch, or in the abandoned check if it had
            // already finished.
            dialog.FormClosing+=delegate(object s,FormClosingEventArgs e){ if(installing){e.Cancel=true;return;}abandoned=true;cancel.Cancel(); };
            // The stage is deleted only while this window is still alive. Once the window has
            // closed for an install, the stage is left in place for the worker.
            try{dialog.ShowDialog(this);}finally{updating=false;if(stage!=null&&!IsDisposed)UpdateInstaller.CleanupStage(stage);}
            }
        }
        /// <summary>
        /// Builds the fixed sidebar and shows the first view. Update checks start on Shown, so they
        /// never run before the window is visible, and they never run in test mode.
        /// </summary>
        public MainWindow(Store store)
        {
            Store=store;Text="ФМС — Sample Works";Theme.Apply(this);Size=new Size(1500,960);MinimumSize=new Size(1260,760);
            body.Dock=DockStyle.Fill;body.Padding=new Padding(32,26,32,24);body.BackColor=Theme.Bg;Controls.Add(body);
            Sidebar side=new Sidebar();Controls.Add(side);
            // Navigation buttons are placed at y = 128, 194, 260 and 326 (a 66-pixel step). Two
            // long view names get shorter captions, but the dictionary key is always the full
            // name.
            int y=128;
            foreach(string n in new[]{"Уведомления","Иностранные граждане","Принимающие стороны","Данные и помощь"}){
                ActionButton b=Theme.Button(n=="Иностранные граждане"?"Иностранцы":n=="Принимающие стороны"?"Принимающие":n,delegate{ShowView(n);},false);b.Nav=true;b.SetBounds(16,y,252,54);side.Controls.Add(b);navigation[n]=b;y+=66;
            }
            // Lets the form see Ctrl+N and Ctrl+F before the focused control does.
            KeyPreview=true;
            KeyDown+=delegate(object s,KeyEventArgs e){
                if(e.Control&&e.KeyCode==Keys.N){Edit(null,false);e.SuppressKeyPress=true;}
                // search is checked because it is null or disposed when a non-list view is shown.
                if(e.Control&&e.KeyCode==Keys.F&&search!=null&&!search.IsDisposed){search.Focus();e.SuppressKeyPress=true;}
            };
            ActionButton about=Theme.Button("О программе",ShowAbout,false);about.SetBounds(16,442,252,48);side.Controls.Add(about);
            updateNotice=Theme.Button("Обновления",delegate{CheckUpdates(true);},false);updateNotice.SetBounds(16,500,252,56);side.Controls.Add(updateNotice);
            Shown+=delegate{ if(!Program.IsTest)StartUpdates(); };
            ShowView(view);
        }
        /// <summary>
        /// Removes and disposes the first child until none are left, so the controls of the old
        /// view do not leak.
        /// </summary>
        private void ClearBody(){while(body.Controls.Count>0){Control c=body.Controls[0];body.Controls.Remove(c);c.Dispose();}}
        /// <summary>
        /// Rebuilds the whole body for the named view. Only "Данные и помощь" and "Принимающие
        /// стороны" have their own builders. Any other name gets the list layout, and the
        /// foreigners view changes its last column and groups rows by identity.
        /// </summary>
        public void ShowView(string name)
        {
            view=name;
            foreach(KeyValuePair<string,ActionButton> item in navigation)
            {
                item.Value.Primary=item.Key==name;
                item.Value.Invalidate();
            }
            ClearBody();
            if(view=="Данные и помощь"){Help();return;}
            if(view=="Принимающие стороны"){Hosts();return;}
            Panel header=new Panel{Dock=DockStyle.Top,Height=91};
            Label title=Theme.Label(view,25,null);title.SetBounds(0,24,650,56);header.Controls.Add(title);
            ActionButton add=Theme.Button("+  Новое уведомление",delegate{Edit(null,false);},true);add.Width=280;add.Anchor=AnchorStyles.Top|AnchorStyles.Right;header.Controls.Add(add);
            header.Resize+=delegate{add.Location=new Point(header.Width-280,30);};
            TableLayoutPanel stats=new TableLayoutPanel{Dock=DockStyle.Top,Height=112,ColumnCount=3,RowCount=1,BackColor=Color.Transparent,Margin=new Padding(0)};
            // Number of distinct people, where notifications with the same Model.Identity count
            // once.
            int all=Store.Data.Records.Select(Model.Identity).Distinct().Count();
            // Counts stays that end between today and seven days ahead, inclusive. For example, on
            // the 10th, Until 17th counts, while the 18th and any past date do not. A date that
            // cannot be parsed never counts.
            int expiring=Store.Data.Records.Count(delegate(Record r){DateTime until;return Model.Date(r.Get("Until"),out until)&&until>=DateTime.Today&&until<=DateTime.Today.AddDays(7);});
            string[] values={Store.Data.Records.Count.ToString(),all.ToString(),expiring.ToString()};
            string[] labels={"уведомлений в базе","иностранных граждан","срок истекает за 7 дней"};
            for(int i=0;i<3;i++){
                stats.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,33.333f));
                // A right gap of 14 on the first two cards only separates the three equal columns.
                Panel p=Theme.Panel();p.Dock=DockStyle.Fill;p.Margin=new Padding(0,0,i<2?14:0,12);
                Label n=Theme.Label(values[i],25,Theme.Accent);n.SetBounds(19,4,110,51);p.Controls.Add(n);
                Label l=Theme.Label(labels[i],10,Theme.Muted);l.SetBounds(20,62,340,32);p.Controls.Add(l);stats.Controls.Add(p,i,0);
            }
            FlowLayoutPanel tools=Theme.Bar(72);
            search=new TextBox { BackColor=Theme.Input, ForeColor=Theme.Ink, Width=390, Font=Theme.Font(12,FontStyle.Regular), Margin=new Padding(0,6,14,0), BorderStyle=BorderStyle.FixedSingle };
            tools.Controls.Add(search);search.TextChanged+=delegate{RefreshGrid();};
            Label hint=Theme.Label("Поиск: ФИО, паспорт, гражданство, адрес",9,Theme.Muted);hint.Width=550;hint.Height=32;hint.Margin=new Padding(0,10,0,0);tools.Controls.Add(hint);
            FlowLayoutPanel actions=Theme.Bar(72);actions.Dock=DockStyle.Bottom;
            actions.Controls.Add(Theme.Button("Открыть",delegate{EditSelected(false);},false));
            ActionButton repeat=Theme.Button("Повторное прибытие",delegate{EditSelected(true);},false);repeat.Width=250;actions.Controls.Add(repeat);
            actions.Controls.Add(Theme.Button("Бланк и PDF",PreviewSelected,false));
            ActionButton remove=Theme.Button("Удалить",Delete,false);remove.Width=125;actions.Controls.Add(remove);
            counts=Theme.Label("",9,Theme.Muted);counts.Dock=DockStyle.Bottom;counts.Height=34;
            grid=NewGrid();grid.Dock=DockStyle.Fill;
            grid.Columns.Add("Name","ФИО");grid.Columns.Add("Country","Гражданство");grid.Columns.Add("Entry","Въезд");grid.Columns.Add("Until","Пребывание до");grid.Columns.Add("State",view=="Иностранные граждане"?"Уведомлений":"Состояние");
            grid.Columns[0].FillWeight=180;grid.Columns[1].FillWeight=115;grid.Columns[2].FillWeight=85;grid.Columns[3].FillWeight=100;grid.Columns[4].FillWeight=125;
            grid.CellDoubleClick+=delegate(object s,DataGridViewCellEventArgs e){ if(e.RowIndex>=0)EditSelected(false); };
            // WinForms docks children from the last added to the first, so header, stats and tools
            // stack down from the top. Actions and counts sit at the bottom, and the grid, added
            // first, fills what is left.
            body.Controls.Add(grid);body.Controls.Add(counts);body.Controls.Add(actions);body.Controls.Add(tools);body.Controls.Add(stats);body.Controls.Add(header);
            RefreshGrid();
        }
        /// <summary>
        /// Shared read-only grid with single full-row selection, used by the list view and the
        /// hosts view.
        /// </summary>
        public static DataGridView NewGrid()
        {
            DataGridView g=new DataGridView {
                ReadOnly=true,AllowUserToAddRows=false,AllowUserToDeleteRows=false,AllowUserToResizeRows=false,MultiSelect=false,SelectionMode=DataGridViewSelectionMode.FullRowSelect,RowHeadersVisible=false,
                BackgroundColor=Theme.Surface,BorderStyle=BorderStyle.None,CellBorderStyle=DataGridViewCellBorderStyle.SingleHorizontal,GridColor=Theme.Line,
                AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill,EnableHeadersVisualStyles=false,ColumnHeadersBorderStyle=DataGridViewHeaderBorderStyle.Single,
                ColumnHeadersHeight=54,ColumnHeadersHeightSizeMode=DataGridViewColumnHeadersHeightSizeMode.DisableResizing
            };
            g.ColumnHeadersDefaultCellStyle=new DataGridViewCellStyle{BackColor=Color.FromArgb(35,35,38),ForeColor=Theme.Muted,Font=Theme.Font(9,FontStyle.Bold),Padding=new Padding(10,0,0,0),SelectionBackColor=Color.FromArgb(35,35,38)};
            g.DefaultCellStyle=new DataGridViewCellStyle{BackColor=Theme.Surface,ForeColor=Theme.Ink,SelectionBackColor=Color.FromArgb(62,48,37),SelectionForeColor=Theme.Ink,Font=Theme.Font(10,FontStyle.Regular),Padding=new Padding(10,0,0,0)};
            g.RowTemplate.Height=64;
            // Header clicks don't sort, so the rows keep the order they were filled in.
            g.ColumnAdded+=delegate(object s,DataGridViewColumnEventArgs e){e.Column.SortMode=DataGridViewColumnSortMode.NotSortable;};
            return g;
        }
        /// <summary>
        /// Rows are ordered newest first by Updated. In the foreigners view GroupBy keeps that
        /// order within each group, so First() is each person's most recent notification.
        /// </summary>
        private void RefreshGrid()
        {
            if(grid==null||grid.IsDisposed)return;
            string q=search.Text.Trim();
            IEnumerable<Record> source=Store.Data.Records.OrderByDescending(r=>r.Updated);
            if(view=="Иностранные граждане")source=source.GroupBy(Model.Identity).Select(g=>g.First());
            // The query matches as a case-insensitive substring of any stored value. An empty
            // query keeps every record.
            visible=source.Where(delegate(Record r){return q==""||r.Values.Values.Any(delegate(string v){return v.IndexOf(q,StringComparison.CurrentCultureIgnoreCase)>=0;});}).ToList();
            grid.Rows.Clear();
            foreach(Record r in visible){
                // The number of notifications for this person is counted over the whole store, not
                // just the filtered rows.
                int copies=Store.Data.Records.Count(x=>Model.Identity(x)==Model.Identity(r));
                grid.Rows.Add(r.Name,r.Get("Citizenship"),r.Get("Entry"),r.Get("Until"),view=="Иностранные граждане"?copies.ToString():Model.Status(r));
            }
            counts.Text=visible.Count==0?(q==""?"База пока пуста. Начните с кнопки «Новое уведомление».":"По вашему запросу ничего не найдено.")
                :"Показано: "+visible.Count+"   ·   Двойной щелчок открывает запись   ·   Ctrl+N — новое уведомление";
        }
        /// <summary>
        /// Returns null when no row is current or the index falls outside visible.
        /// </summary>
        private Record Selected(){ if(grid==null||grid.CurrentRow==null)return null;int i=grid.CurrentRow.Index;return i>=0&&i<visible.Count?visible[i]:null; }
        private void EditSelected(bool repeat){Record r=Selected();if(r!=null)Edit(r,repeat);else MessageBox.Show("Выберите запись в списке.","ФМС");}
        /// <summary>
        /// For a null record it opens a blank Record, otherwise a copy, so the stored record is not
        /// edited in place. The third argument is true for new records and repeat arrivals. The
        /// view is rebuilt only when the editor returns OK.
        /// </summary>
        public void Edit(Record r,bool repeat)
        {
            using(RecordEditor d=new RecordEditor(Store,r==null?new Record():r.Copy(repeat),r==null||repeat))
                if(d.ShowDialog(this)==DialogResult.OK)ShowView(view);
        }
        private void PreviewSelected()
        {
            Record r=Selected();if(r==null){MessageBox.Show("Выберите уведомление.","ФМС");return;}
            using(PreviewWindow w=new PreviewWindow(r))w.ShowDialog(this);
        }
        /// <summary>
        /// Removes every record sharing the selected Id from a cloned database, then commits the
        /// clone. Other notifications for the same person stay.
        /// </summary>
        private void Delete()
        {
            Record r=Selected();if(r==null)return;
            if(MessageBox.Show("Удалить уведомление «"+r.Name+"»? Остальные уведомления сохранятся.","Удаление записи",MessageBoxButtons.YesNo,MessageBoxIcon.Question)!=DialogResult.Yes)return;
            Database next=Store.Clone();
            next.Records.RemoveAll(delegate(Record x){return x.Id==r.Id;});
            Store.Commit(next);ShowView(view);
        }
        /// <summary>
        /// Row i of this grid is Store.Data.Hosts[i], because rows are added in list order and
        /// sorting is disabled. Both buttons rely on that mapping.
        /// </summary>
        private void Hosts()
        {
            Label title=Theme.Label("Принимающие стороны",25,null);title.Dock=DockStyle.Top;title.Height=58;
            Label note=Theme.Label("Сохраните данные принимающей стороны в анкете — их можно будет применять к новым уведомлениям.",11,Theme.Muted);note.Dock=DockStyle.Top;note.Height=67;
            DataGridView list=NewGrid();list.Dock=DockStyle.Fill;
            list.Columns.Add("Name","Название шаблона");list.Columns.Add("Role","Тип");list.Columns.Add("Person","Принимающее лицо");
            foreach(HostProfile h in Store.Data.Hosts){
                // A key missing from a template shows as an empty cell instead of throwing.
                Func<string,string> v=delegate(string k){return h.Values.ContainsKey(k)?h.Values[k]:"";};
                list.Rows.Add(h.Name,v("HostType"),v("HostSurname")+" "+v("HostGiven"));
            }
            FlowLayoutPanel actions=Theme.Bar(66);actions.Dock=DockStyle.Bottom;
            // The template values are copied into a new dictionary, so editing the notification
            // leaves the template unchanged. With no row selected the notification starts blank.
            actions.Controls.Add(Theme.Button("Создать уведомление",delegate{Record r=new Record();if(list.CurrentRow!=null)r.Values=new Dictionary<string,string>(Store.Data.Hosts[list.CurrentRow.Index].Values);Edit(r,false);},true));
            actions.Controls.Add(Theme.Button("Удалить шаблон",delegate{if(list.CurrentRow==null)return;int i=list.CurrentRow.Index;if(MessageBox.Show("Удалить шаблон? Уже сохранённые уведомления не изменятся.","ФМС",MessageBoxButtons.YesNo)!=DialogResult.Yes)return;Database next=Store.Clone();next.Hosts.RemoveAt(i);Store.Commit(next);ShowView(view);},false));
            body.Controls.Add(list);body.Controls.Add(actions);body.Controls.Add(note);body.Controls.Add(title);
        }
        private void Help()
        {
            Label title=Theme.Label("Данные и помощь",25,null);title.Dock=DockStyle.Top;title.Height=70;
            Panel panel=Theme.Panel();panel.Dock=DockStyle.Fill;panel.Padding=new Padding(26);panel.AutoScroll=true;
            FlowLayoutPanel flow=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.TopDown,WrapContents=false,AutoScroll=true};
            panel.Controls.Add(flow);
            // The height argument is scaled by 1.35 to get the label height. For example, 30
            // becomes 40 and 157 becomes 211.
            Action<string,int,float> text=delegate(string t,int h,float f){Label l=Theme.Label(t,f,null);l.Size=new Size(960,(int)(h*1.35));l.Margin=new Padding(0,0,0,15);flow.Controls.Add(l);};
            text("Как работать",30,15);
            text("1. Создайте уведомление и заполните сведения по документам.\n2. Сохраните принимающую сторону и адрес проживания как шаблон.\n3. Нажмите «Проверить», затем «Бланк и PDF».\n4. Печатайте 4 страницы на 2 листах А4 с двусторонней печатью по длинной стороне.\n5. Поставьте необходимые подписи от руки. Поля МВД остаются пустыми.\nTab — следующее поле; Ctrl+S — сохранить; Ctrl+N — новая анкета; Ctrl+F — поиск.\nВ датах можно вводить 8 цифр без точек: 19061977 → 19.06.1977.",157,11);
            text("Сохраните резервную копию, чтобы перенести анкеты или восстановить их позже.",45,11);
            FlowLayoutPanel actions=Theme.Bar(70);actions.Dock=DockStyle.None;actions.Width=960;
            actions.Controls.Add(Theme.Button("Резервная копия",Backup,true));actions.Controls.Add(Theme.Button("Восстановить копию",Restore,false));
            // Opens the data folder through the shell.
            actions.Controls.Add(Theme.Button("Открыть папку",delegate{Process.Start(new ProcessStartInfo(Store.Folder){UseShellExecute=true});},false));
            flow.Controls.Add(actions);
            body.Controls.Add(panel);body.Controls.Add(title);
        }
        /// <summary>
        /// Writes the current in-memory database to a timestamped JSON file chosen by the user.
        /// </summary>
        private void Backup()
        {
            using(SaveFileDialog d=new SaveFileDialog{Filter="Резервная копия (*.json)|*.json",FileName="FMS-backup-"+DateTime.Now.ToString("yyyy-MM-dd-HHmm")+".json"})
                if(d.ShowDialog(this)==DialogResult.OK){
                    // Writing the backup over the live database file is refused. The paths are
                    // compared in full form, ignoring case.
                    if(Path.GetFullPath(d.FileName).Equals(Path.GetFullPath(Store.PathName),StringComparison.OrdinalIgnoreCase))throw new Exception("Выберите другой путь для резервной копии.");
                    Store.WriteAtomic(d.FileName,Store.Data);
                    MessageBox.Show("Копия сохранена. Уведомлений: "+Store.Data.Records.Count,"ФМС");
                }
        }
        /// <summary>
        /// The chosen file is read and parsed before the user is asked, so a file that cannot be
        /// read fails without changing anything. The current data is then saved to a before-restore
        /// file with a timestamp down to milliseconds, and only after that is the restored database
        /// committed and the view rebuilt.
        /// </summary>
        private void Restore()
        {
            using(OpenFileDialog d=new OpenFileDialog{Filter="Копия базы (*.json;*.bak)|*.json;*.bak"})
                if(d.ShowDialog(this)==DialogResult.OK){
                    Database data=Store.Read(d.FileName);
                    if(MessageBox.Show("В копии уведомлений: "+data.Records.Count+". Заменить текущую базу? Перед заменой будет сохранена отдельная копия текущих данных.","Восстановление",MessageBoxButtons.YesNo,MessageBoxIcon.Question)!=DialogResult.Yes)return;
                    Store.WriteAtomic(Path.Combine(Store.Folder,"before-restore-"+DateTime.Now.ToString("yyyyMMdd-HHmmss-fff")+".json"),Store.Data);
                    Store.Commit(data);ShowView(view);MessageBox.Show("База восстановлена.","ФМС");
                }
        }
    }
}
