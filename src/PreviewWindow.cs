/*
 * Shows a four-page form preview for the record returned by r.Copy(false), and offers PDF export
 * and printing. Choosing a page in the combo drives Render, which draws that page to a bitmap,
 * swaps it into the PictureBox, sizes it through LayoutImage and reports the error count from
 * Model.Errors. Export and Print both pass through Valid first. Print draws each page with
 * FormRenderer.Draw over its background image, following any page range picked in the print
 * dialog.
 */
using System;
using System.Web.Script.Serialization;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows.Forms;


namespace TalbeTix {
    public class PreviewWindow:Form{
        /// <summary>
        /// page is the zero-based index of the shown page, and fit switches between fitting the
        /// whole sheet into the view and a fixed 827-pixel width.
        /// </summary>
        Record record;int page;ThemeCombo pages;PictureBox image=new PictureBox();Panel scroll=new Panel();Label status;bool fit=true;
        public PreviewWindow(Record r){record=r.Copy(false);Text=record.IsExample?"Пример заполнения — ФМС":"Бланк уведомления — ФМС";Theme.Apply(this);Size=new Size(1320,980);MinimumSize=new Size(1160,740);
            scroll.Dock=DockStyle.Fill;scroll.AutoScroll=true;scroll.BackColor=Theme.SidebarBg;scroll.Padding=new Padding(20);image.SizeMode=PictureBoxSizeMode.StretchImage;scroll.Controls.Add(image);Controls.Add(scroll);
            var bar=Theme.Bar(62);bar.Padding=new Padding(15,12,0,0);pages=new ThemeCombo{BackColor=Theme.Input,ForeColor=Theme.Ink,DropDownStyle=ComboBoxStyle.DropDownList,Width=260,Margin=new Padding(0,6,12,0)};pages.Items.AddRange(new object[]{"1 / 4 — лицо","2 / 4 — адрес","3 / 4 — принимающий","4 / 4 — подписи"});pages.SelectedIndexChanged+=delegate{page=pages.SelectedIndex;Render();};bar.Controls.Add(pages);bar.Controls.Add(Theme.Button("Сохранить PDF",Export,true));bar.Controls.Add(Theme.Button("Печать…",Print,false));bar.Controls.Add(Theme.Button("Масштаб 100% / лист",delegate{fit=!fit;LayoutImage();},false));Controls.Add(bar);
            // SelectedIndex is set last because it fires SelectedIndexChanged and the first
            // Render, which writes to status, so status must already exist.
            status=Theme.Label("",9,Theme.Muted);status.Dock=DockStyle.Bottom;status.Height=65;status.Padding=new Padding(16,8,8,0);Controls.Add(status);scroll.Resize+=delegate{LayoutImage();};pages.SelectedIndex=0;}
        /// <summary>
        /// The old bitmap is disposed only after the new one is assigned, so the PictureBox never
        /// holds a disposed image.
        /// </summary>
        void Render(){var img=FormRenderer.Render(page,record,130,false);var old=image.Image;image.Image=img;if(old!=null)old.Dispose();LayoutImage();int err=Model.Errors(record).Count;status.Text=(err>0?"Черновик: замечаний "+err+". Пустые поля можно дописать вручную.  ":"Базовая проверка пройдена.  ")+"А4 · 4 страницы / 2 листа · двусторонняя печать по длинной стороне";}
        /// <summary>
        /// In fit mode the width is the smaller of the view width minus 55 and the height-limited
        /// width (client height minus 40, scaled by the form's width/height ratio), never below
        /// 200. The height follows from the same ratio. The image is centred horizontally but kept
        /// at least 20 pixels from the left.
        /// </summary>
        void LayoutImage(){if(image.Image==null)return;int w=fit?Math.Max(200,Math.Min(scroll.ClientSize.Width-55,(int)((scroll.ClientSize.Height-40)*FormRenderer.Width/FormRenderer.Height))):827;image.Size=new Size(w,(int)(w*FormRenderer.Height/FormRenderer.Width));image.Location=new Point(Math.Max(20,(scroll.ClientSize.Width-w)/2),20);}
        /// <summary>
        /// Errors mentioning a missing field or an "Укажите" prompt count as blanks. Any other
        /// error shows the editor's error list and stops. With blanks only, up to 8 are listed,
        /// then "…", and the user decides whether to go on.
        /// </summary>
        bool Valid(){var errors=Model.Errors(record);if(errors.Count==0)return true;var serious=errors.Where(x=>!x.Contains("заполните поле")&&!x.Contains("Укажите")&&!x.Contains("укажите")).ToList();if(serious.Count>0){RecordEditor.ShowErrors(serious);return false;}return MessageBox.Show("Некоторые поля не заполнены:\n\n"+string.Join("\n",errors.Take(8))+(errors.Count>8?"\n…":"")+"\n\nПродолжить с пустыми полями? Их можно будет заполнить от руки.","Неполная анкета",MessageBoxButtons.YesNo,MessageBoxIcon.Warning)==DialogResult.Yes;}
        void Export(){if(!Valid())return;using(var dlg=new SaveFileDialog{Filter="PDF (*.pdf)|*.pdf",FileName=SafeName(record.Name)+"-уведомление.pdf"})if(dlg.ShowDialog(this)==DialogResult.OK){UseWaitCursor=true;try{FormRenderer.Pdf(dlg.FileName,record,false);}finally{UseWaitCursor=false;}status.Text="PDF сохранён.";MessageBox.Show("Сохранены все 4 страницы. Для печати из PDF выберите «Фактический размер» / 100%.","ФМС");}}
        /// <summary>
        /// Each character not allowed in a file name becomes '_', and the result is cut to 100
        /// characters.
        /// </summary>
        static string SafeName(string name){foreach(char ch in Path.GetInvalidFileNameChars())name=name.Replace(ch,'_');return name.Length>100?name.Substring(0,100):name;}
        /// <summary>
        /// current and end are zero-based page indices, 0 to 3 by default. The paper size is in
        /// hundredths of an inch, so 827 by 1169 is A4.
        /// </summary>
        void Print(){if(!Valid())return;using(var doc=new PrintDocument()){int current=0,end=3;doc.DocumentName="ФМС — "+record.Name;doc.DefaultPageSettings.PaperSize=new PaperSize("A4",827,1169);doc.DefaultPageSettings.Margins=new Margins(0,0,0,0);doc.DefaultPageSettings.Landscape=false;doc.OriginAtMargins=false;
                // Each job turns the dialog's one-based From/To pages into zero-based indices, or
                // uses all four. PrintPage then advances current and keeps going while current is
                // at most end.
                doc.BeginPrint+=delegate(object s,PrintEventArgs e){current=doc.PrinterSettings.PrintRange==PrintRange.SomePages?doc.PrinterSettings.FromPage-1:0;end=doc.PrinterSettings.PrintRange==PrintRange.SomePages?doc.PrinterSettings.ToPage-1:3;};
                // Page units are set to points, the form's own unit, with the origin at the
                // printable corner. Shifting by the hard margins (hundredths of an inch, 72/100 in
                // points) puts it at the paper corner.
                doc.PrintPage+=delegate(object s,PrintPageEventArgs ev){var g=ev.Graphics;var state=g.Save();g.PageUnit=GraphicsUnit.Point;g.TranslateTransform(-ev.PageSettings.HardMarginX*0.72f,-ev.PageSettings.HardMarginY*0.72f);using(var background=Model.Image("form"+(current+1)+".png"))FormRenderer.Draw(g,current,record,background,false);g.Restore(state);current++;ev.HasMorePages=current<=end;};
                // The dialog allows pages 1 to 4, and long-edge duplex is chosen when the printer
                // supports it. Paper under 800 by 1140 hundredths raises an exception instead of
                // printing.
                using(var dlg=new PrintDialog{Document=doc,UseEXDialog=true,AllowSomePages=true}){doc.PrinterSettings.MinimumPage=1;doc.PrinterSettings.MaximumPage=4;doc.PrinterSettings.FromPage=1;doc.PrinterSettings.ToPage=4;if(doc.PrinterSettings.CanDuplex)doc.PrinterSettings.Duplex=Duplex.Vertical;if(dlg.ShowDialog(this)==DialogResult.OK){if(doc.DefaultPageSettings.PaperSize.Width<800||doc.DefaultPageSettings.PaperSize.Height<1140)throw new Exception("Для бланка выберите бумагу А4 и книжную ориентацию.");doc.Print();status.Text="Задание отправлено на принтер. Проверьте полученные листы.";}}}}
        /// <summary>
        /// The displayed bitmap was created by Render, so it is disposed here along with the form.
        /// </summary>
        protected override void Dispose(bool disposing){if(disposing&&image.Image!=null)image.Image.Dispose();base.Dispose(disposing);}
    }
}
