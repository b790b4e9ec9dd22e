/*
 * Holds the data model, validation, file storage and printing for a four-page registration form
 * whose fields are described in an embedded fields.json. Records are plain string dictionaries
 * keyed by field key. Model checks them and derives their status. Store keeps the whole Database
 * in one JSON file, changing a deep clone and then swapping it in only after an atomic write
 * succeeds. FormRenderer draws each page in PDF points over an embedded background image,
 * rasterises it, and packs the pages into a PDF written by hand.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace TalbeTix
{
    /// <summary>
    /// One printable cell on the form, in PDF points (72 per inch); Page is zero-based, since
    /// Render loads "form" + (page + 1) + ".png".
    /// </summary>
    public class Box
    {
        public int Page;
        public float X, Y, W, H;
    }
    /// <summary>
    /// Describes one form field as deserialised from fields.json. Each inner list of Places is a
    /// separate run of boxes that receives the same printed text. For choice fields, Options,
    /// Choices and each list in ChoiceCopies are matched by index.
    /// </summary>
    public class Field
    {
        public string Key, Label, Kind;
        public int Group, Max;
        public bool Required;
        public List<List<Box>> Places = new List<List<Box>>();
        public string[] Options = new string[0];
        public List<Box> Choices = new List<Box>();
        public List<List<Box>> ChoiceCopies = new List<List<Box>>();
    }
    /// <summary>
    /// Id names this registration, while PersonId is shared by every registration that Store.Save
    /// matches to the same person through Model.Identity.
    /// </summary>
    public class Record
    {
        public string Id = Guid.NewGuid().ToString("N");
        public string PersonId = Guid.NewGuid().ToString("N");
        public bool IsExample;
        public string Created = DateTime.Now.ToString("s");
        public string Updated = DateTime.Now.ToString("s");
        public Dictionary<string, string> Values = new Dictionary<string, string>();
        /// <summary>
        /// A missing key and a stored null both read as "", so callers never need a null check.
        /// </summary>
        public string Get(string k) { string v; return Values.TryGetValue(k, out v) ? v ?? "" : ""; }
        /// <summary>
        /// With newArrival false this is a full copy with the same Id, which Save stores so the
        /// caller's instance stays separate. With true it gets a new Id and Created time, keeps
        /// PersonId, and drops the trip-specific keys listed below.
        /// </summary>
        public Record Copy(bool newArrival)
        {
            var c = new Record { IsExample = IsExample, Id = newArrival ? Guid.NewGuid().ToString("N") : Id, PersonId = PersonId, Created = newArrival ? DateTime.Now.ToString("s") : Created, Updated = Updated, Values = new Dictionary<string, string>(Values) };
            if (newArrival) foreach (var k in new[] { "Entry", "Until", "MigrationSeries", "MigrationNumber", "Previous1", "Previous2", "Previous3", "Previous4", "PreviousHouse", "PreviousBuilding", "PreviousStructure", "PreviousFlat", "PreviousRoom", "Notes" }) c.Values.Remove(k);
            return c;
        }
        /// <summary>
        /// Only the outer spaces are trimmed, so an empty Given gives "SURNAME  MIDDLE" with two
        /// spaces.
        /// </summary>
        public string Name { get { return (Get("Surname") + " " + Get("Given") + " " + Get("Middle")).Trim(); } }
    }
    public class HostProfile
    {
        public string Name;
        public Dictionary<string, string> Values = new Dictionary<string, string>();
    }
    public class Database
    {
        public int Version = 1;
        public string LastHost = "";
        public List<Record> Records = new List<Record>();
        public List<HostProfile> Hosts = new List<HostProfile>();
    }

    public static class Model
    {
        /// <summary>
        /// The limits are raised above the serializer defaults so that a large database can be read
        /// and written.
        /// </summary>
        public static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 100 * 1024 * 1024, RecursionLimit = 128 };
        /// <summary>
        /// Loaded once when Model is first used; a missing or malformed resource makes that first
        /// use throw.
        /// </summary>
        public static readonly List<Field> Fields = Json.Deserialize<List<Field>>(ReadResource("fields.json"));
        public static readonly string[] Groups = { "Иностранец", "Поездка", "Место пребывания", "Принимающая сторона", "Организация", "Прежний адрес", "Дополнительно" };
        public static Stream Resource(string n) { var s = Assembly.GetExecutingAssembly().GetManifestResourceStream(n); if (s == null) throw new FileNotFoundException("Не найден встроенный ресурс: " + n); return s; }
        public static string ReadResource(string n) { using (var s = Resource(n)) using (var r = new StreamReader(s, Encoding.UTF8)) return r.ReadToEnd(); }
        /// <summary>
        /// The bitmap is copied because GDI+ needs the source stream for the life of a Bitmap, and
        /// this stream is closed on return.
        /// </summary>
        public static Bitmap Image(string n) { using (var s = Resource(n)) using (var b = new Bitmap(s)) return new Bitmap(b); }
        /// <summary>
        /// Example: "  ivanov   petr " becomes "IVANOV PETR". Null becomes "".
        /// </summary>
        public static string Normalize(string v) { return Regex.Replace((v ?? "").Trim().ToUpperInvariant(), @"\s+", " "); }
        /// <summary>
        /// Only strictly dd.MM.yyyy calendar dates pass, so "31.02.2024" and "1.2.2024" are both
        /// rejected.
        /// </summary>
        public static bool Date(string v, out DateTime d) { return DateTime.TryParseExact(v, "dd.MM.yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out d); }
        // Every printed field is drawn character by character. Date dots are
        // therefore removed before drawing; the stored value keeps DD.MM.YYYY.
        public static string Printed(Field f, Record r) { var v = r.Get(f.Key); return f.Kind == "date" ? v.Replace(".", "") : Normalize(v); }
        /// <summary>
        /// These are case-sensitive prefix checks. IsTemplate covers every host or organisation
        /// key, plus the Stay*, Actual* and Cadastre keys.
        /// </summary>
        public static bool IsHost(string k) { return k.StartsWith("Host", StringComparison.Ordinal) || k.StartsWith("Org", StringComparison.Ordinal); }
        public static bool IsTemplate(string k) { return IsHost(k) || k.StartsWith("Stay", StringComparison.Ordinal) || k == "Cadastre" || k.StartsWith("Actual", StringComparison.Ordinal); }
        /// <summary>
        /// Reverses the dot removal done for printing: "19061977" becomes "19.06.1977". Any other
        /// text, including null, is returned unchanged.
        /// </summary>
        public static string FormatDate(string text)
        {
            if (Regex.IsMatch(text ?? "", @"^\d{8}$")) return text.Substring(0, 2) + "." + text.Substring(2, 2) + "." + text.Substring(4, 4);
            return text;
        }
        /// <summary>
        /// Builds user-facing messages in Russian. An empty list means the record is complete, and
        /// Status depends on that.
        /// </summary>
        public static List<string> Errors(Record r)
        {
            var e = new List<string>();
            foreach (var f in Fields) {
                string v = r.Get(f.Key).Trim();
                // Birth-act records legitimately have no identity-document number.
                bool required = f.Required;
                // A filled BirthAct lifts the required flag only; a value that is entered is still
                // checked below.
                if ((f.Key == "DocType" || f.Key == "DocNumber") && r.Get("BirthAct") != "") required = false;
                if (required && v == "") e.Add(f.Label + ": заполните поле.");
                // Empty optional fields skip all per-field format checks.
                if (v == "") continue;
                if (f.Kind == "date") { DateTime d; if (!Date(v, out d)) e.Add(f.Label + ": используйте существующую дату ДД.ММ.ГГГГ."); }
                if (f.Kind == "choice" && !f.Options.Contains(v)) e.Add(f.Label + ": выберите значение из списка.");
                if (f.Kind == "phone" && !Regex.IsMatch(v, @"^\d{10}$")) e.Add(f.Label + ": нужны 10 цифр, без +7.");
                if (f.Kind == "inn" && !Regex.IsMatch(v, @"^(\d{10}|\d{12})$")) e.Add("ИНН: должно быть 10 или 12 цифр.");
                // Length is measured after Normalize, matching what Printed draws. Choice, notes
                // and date fields are exempt, so their Max is never consulted here.
                if (f.Kind != "choice" && f.Kind != "notes" && f.Kind != "date" && Normalize(v).Length > f.Max) e.Add(f.Label + ": максимум " + f.Max + " знаков (включая отрывную часть).");
                // Applies to any key ending in "Latin", whatever its Kind.
                if (f.Key.EndsWith("Latin") && !Regex.IsMatch(v, @"^[A-Za-z '\-]+$")) e.Add(f.Label + ": используйте латинские буквы.");
            }
            // The checks that follow compare fields with each other. Each fires only when both
            // dates parse, so bad dates are reported once, above.
            DateTime birth, start, until;
            if (Date(r.Get("Birth"), out birth) && birth > DateTime.Today) e.Add("Дата рождения не может быть в будущем.");
            if (Date(r.Get("Entry"), out start) && Date(r.Get("Until"), out until) && until < start) e.Add("Срок пребывания заканчивается раньше даты въезда.");
            if (Date(r.Get("Birth"), out birth) && Date(r.Get("Entry"), out start) && start < birth) e.Add("Дата въезда раньше даты рождения.");
            // Checks the Issued/Until pair for the main document, the permit and the host's
            // document.
            foreach (var p in new[] { "Doc", "Permit", "HostDoc" })
                if (Date(r.Get(p + "Issued"), out start) && Date(r.Get(p + "Until"), out until) && until < start) e.Add("Срок действия документа раньше даты выдачи: " + p + ".");
            // Organisation hosts need these fields even if fields.json does not mark them
            // required.
            if (r.Get("HostType") == "Организация") { if (r.Get("OrgName") == "") e.Add("Укажите наименование организации."); if (r.Get("OrgInn") == "") e.Add("Укажите ИНН организации."); if (r.Get("OrgAddress1") == "") e.Add("Укажите адрес организации: субъект РФ."); }
            if (r.Get("Stay1") == "" && r.Get("Actual1") == "") e.Add("Укажите субъект РФ места пребывания или фактического нахождения.");
            if (r.Get("PermitType") != "" && r.Get("PermitNumber") == "") e.Add("Для выбранной визы / ВНЖ / РВП укажите номер.");
            if (r.Get("BirthAct") != "" && (r.Get("BirthActDate") == "" || r.Get("BirthActAuthority") == "")) e.Add("Для записи акта о рождении укажите дату и орган регистрации.");
            return e;
        }
        /// <summary>
        /// The separators keep field boundaries distinct, so "AB" + "C" does not match "A" + "BC".
        /// A record with none of these fields filled in is identified by its own PersonId, so
        /// unrelated drafts are not merged into one person.
        /// </summary>
        public static string Identity(Record r) { var id = Normalize(r.Get("Surname") + "|" + r.Get("Given") + "|" + r.Get("Birth") + "|" + r.Get("DocSeries") + "|" + r.Get("DocNumber") + "|" + r.Get("BirthAct")); return id.Trim('|', ' ') == "" ? r.PersonId : id; }
        /// <summary>
        /// Expiry is strict: a stay ending today is not yet expired. A missing or invalid Until
        /// never counts as expired.
        /// </summary>
        public static bool Expired(Record r) { DateTime d; return Date(r.Get("Until"), out d) && d < DateTime.Today; }
        /// <summary>
        /// Example records are always reported as examples. Otherwise any error makes a draft, and
        /// an error-free record is either expired or ready to print.
        /// </summary>
        public static string Status(Record r) { if (r.IsExample) return "Пример"; return Errors(r).Count == 0 ? (Expired(r) ? "Срок истёк" : "Готово к печати") : "Черновик"; }
    }

    /// <summary>
    /// Owns the lock on the data folder from construction until Dispose. Every change goes through
    /// Commit, so Data always matches the last file written successfully.
    /// </summary>
    public class Store : IDisposable
    {
        public string Folder, PathName;
        public Database Data;
        private FileStream gate;
        public Store(string folder)
        {
            Folder = folder; Directory.CreateDirectory(folder);
            PathName = Path.Combine(folder, "database.json");
            // A second open copy must not work on the same database at the same time;
            // the lock file is held exclusively while this store is open.
            gate = new FileStream(Path.Combine(folder, "database.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            try
            {
                // Mono does not enforce FileShare between processes, so the first byte is locked too.
                gate.Lock(0, 1);
                // Read rejects a corrupt file. The exception passes to the caller after the lock
                // is released below, so no half-loaded store remains.
                Data = File.Exists(PathName) ? Read(PathName) : new Database();
            }
            catch
            {
                gate.Dispose();
                throw;
            }
        }
        // The illustrative registration is created only once for a new database,
        // not each time a corrupt file is recovered.
        public void InitializeExampleIfNew()
        {
            // The backup check keeps an empty database restored after corruption from getting the
            // example again.
            if (File.Exists(PathName) || File.Exists(PathName + ".bak") || Data.Records.Count != 0 || Data.Hosts.Count != 0) return;
            var next = Clone();
            next.Records.Add(ExampleData.Create());
            Commit(next);
        }
        /// <summary>
        /// Validates everything the rest of the code relies on. This includes unique Ids, non-null
        /// values and named host profiles, so later lookups never meet nulls.
        /// </summary>
        public static Database Read(string path)
        {
            var d = Model.Json.Deserialize<Database>(File.ReadAllText(path, Encoding.UTF8));
            if (d == null || d.Version != 1 || d.Records == null || d.Hosts == null) throw new InvalidDataException("Неподдерживаемый формат базы.");
            var ids = new HashSet<string>();
            foreach (var r in d.Records)
            {
                if (r == null || r.Values == null || string.IsNullOrEmpty(r.Id) || !ids.Add(r.Id) || string.IsNullOrEmpty(r.PersonId)) throw new InvalidDataException("Повреждена запись базы.");
                if (r.Values.Any(x => x.Value == null)) throw new InvalidDataException("Повреждены поля базы.");
            }
            if (d.Hosts.Any(h => h == null || h.Values == null || string.IsNullOrWhiteSpace(h.Name))) throw new InvalidDataException("Повреждены шаблоны принимающей стороны.");
            return d;
        }
        public static void WriteAtomic(string path, Database data)
        {
            // A unique temporary name, together with CreateNew, means an existing file is never
            // overwritten part-way.
            var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                var json = new UTF8Encoding(false).GetBytes(Model.Json.Serialize(data));
                // Flush(true) forces the bytes to disk before the file is swapped in.
                using (var f = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { f.Write(json, 0, json.Length); f.Flush(true); }
                // Reads the written file back with the same validation as on load, so a database
                // that could not be reopened never replaces the current one.
                Read(temp);
                // File.Replace keeps the previous database as database.json.bak.
                if (File.Exists(path)) File.Replace(temp, path, path + ".bak", true); else File.Move(temp, path);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }
        /// <summary>
        /// Data changes only after the write succeeds, so a failed write leaves the in-memory state
        /// unchanged.
        /// </summary>
        public void Commit(Database data) { WriteAtomic(PathName, data); Data = data; }
        /// <summary>
        /// A JSON round trip gives a deep copy, so edits to the result cannot touch Data before
        /// Commit.
        /// </summary>
        public Database Clone() { return Model.Json.Deserialize<Database>(Model.Json.Serialize(Data)); }
        public void Save(Record r)
        {
            // Changes the caller's record: it stamps Updated and may replace PersonId with that of
            // an existing record for the same person.
            var next = Clone();
            r.Updated = DateTime.Now.ToString("s");
            // Matches on Identity, so a new arrival of a known person joins that person's
            // PersonId. Records with no identity fields match only their own PersonId.
            var existing = next.Records.FirstOrDefault(x => Model.Identity(x) == Model.Identity(r)); if (existing != null) r.PersonId = existing.PersonId;
            int i = next.Records.FindIndex(x => x.Id == r.Id);
            // An existing Id is replaced in place and a new one is appended. A copy is stored so
            // later edits to r stay out of the database.
            if (i < 0) next.Records.Add(r.Copy(false)); else next.Records[i] = r.Copy(false);
            Commit(next);
        }
        public void Dispose() { if (gate != null) gate.Dispose(); }
    }

    public static class FormRenderer
    {
        public const float Width = 595.32f, Height = 842.04f;
        /// <summary>
        /// Draws in PDF point units, so the caller must scale g; Render does this for a given dpi.
        /// </summary>
        public static void Draw(Graphics g, int page, Record r, Image background, bool sample)
        {
            g.SmoothingMode = SmoothingMode.HighQuality;
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            g.DrawImage(background, new RectangleF(0, 0, Width, Height));
            using (var font = new Font("Arial", 10.3f, FontStyle.Regular, GraphicsUnit.World))
            using (var sf = new StringFormat(StringFormat.GenericTypographic) { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center, FormatFlags = StringFormatFlags.NoWrap | StringFormatFlags.NoClip })
            {
                foreach (var f in Model.Fields)
                {
                    if (f.Kind == "choice")
                    {
                        // A value that is not one of Options prints no mark.
                        int i = Array.IndexOf(f.Options, r.Get(f.Key));
                        if (i < 0) continue;
                        var alternatives = new List<List<Box>> { f.Choices };
                        alternatives.AddRange(f.ChoiceCopies);
                        // The same option index is marked in the main choice list and in each copy
                        // list whose box lies on this page; lists too short for the index are
                        // skipped.
                        foreach (var list in alternatives) if (i < list.Count && list[i].Page == page) { var b = list[i]; g.DrawString("V", font, Brushes.Black, new RectangleF(b.X, b.Y, b.W, b.H), sf); }
                        continue;
                    }
                    string s = Model.Printed(f, r);
                    foreach (var row in f.Places)
                    {
                        // Each run is tied to the page of its first box.
                        if (row.Count == 0 || row[0].Page != page) continue;
                        if (f.Kind == "line")
                        {
                            var b = row[0];
                            float size = 10.3f;
                            using (var probe = new Font("Arial", size, FontStyle.Regular, GraphicsUnit.World))
                            {
                                float w = g.MeasureString(s, probe, int.MaxValue, StringFormat.GenericTypographic).Width;
                                // Shrinks the font in proportion to fit one box. Example: text 200
                                // wide in a 150-wide box gives 10.3 × 0.75 ≈ 7.7.
                                if (w > b.W) size *= b.W / w;
                            }
                            using (var one = new Font("Arial", size, FontStyle.Regular, GraphicsUnit.World)) g.DrawString(s, one, Brushes.Black, new RectangleF(b.X, b.Y, b.W, b.H), sf);
                        }
                        else for (int i = 0; i < Math.Min(s.Length, row.Count); i++) { var b = row[i]; g.DrawString(s[i].ToString(), font, Brushes.Black, new RectangleF(b.X, b.Y, b.W, b.H), sf); }
                    }
                }
            }
            if (sample) using (var foot = new Font("Arial", 6.0f, FontStyle.Bold, GraphicsUnit.World)) g.DrawString("ТЕСТОВЫЙ ОБРАЗЕЦ — НЕ ДЛЯ ПОДАЧИ", foot, Brushes.DarkRed, 60, 833);
        }
        public static Bitmap Render(int page, Record r, int dpi, bool sample)
        {
            // Example at 300 dpi: 595.32 × 300 / 72 = 2480.5 and 842.04 × 300 / 72 = 3508.5,
            // rounded up to 2481 × 3509 pixels.
            var b = new Bitmap((int)Math.Ceiling(Width * dpi / 72f), (int)Math.Ceiling(Height * dpi / 72f), PixelFormat.Format24bppRgb);
            b.SetResolution(dpi, dpi);
            using (var g = Graphics.FromImage(b))
            using (var bg = Model.Image("form" + (page + 1) + ".png"))
            {
                g.Clear(Color.White);
                // Scaling by dpi/72 lets Draw use point coordinates at any resolution.
                g.ScaleTransform(dpi / 72f, dpi / 72f);
                Draw(g, page, r, bg, sample);
            }
            return b;
        }
        // A self-contained PDF writer: each page is embedded as a 300 dpi grayscale
        // image on an A4 MediaBox.
        private static byte[] CompressedGray(Bitmap b)
        {
            var gray = new byte[b.Width * b.Height];
            var bits = b.LockBits(new Rectangle(0, 0, b.Width, b.Height), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
            try
            {
                // Stride can include padding at the end of a row, so each row is copied separately
                // and indexed by x.
                var row = new byte[Math.Abs(bits.Stride)];
                for (int y = 0; y < b.Height; y++)
                {
                    Marshal.Copy(IntPtr.Add(bits.Scan0, y * bits.Stride), row, 0, row.Length);
                    // A 24bpp pixel is stored blue, green, red, so the weights 114, 587 and 299
                    // apply to B, G and R in that order.
                    for (int x = 0; x < b.Width; x++) gray[y * b.Width + x] = (byte)((row[x * 3] * 114 + row[x * 3 + 1] * 587 + row[x * 3 + 2] * 299) / 1000);
                }
            }
            finally { b.UnlockBits(bits); }
            using (var bytes = new MemoryStream())
            {
                // PDF FlateDecode expects a zlib stream. DeflateStream writes raw deflate, so the
                // two-byte zlib header and the Adler-32 trailer are added by hand.
                bytes.WriteByte(0x78); bytes.WriteByte(0x9C);
                using (var all = new MemoryStream())
                {
                    // leaveOpen keeps all readable after the deflater is disposed, and disposal
                    // flushes the last compressed block.
                    using (var d = new DeflateStream(all, CompressionMode.Compress, true)) d.Write(gray, 0, gray.Length);
                    var data = all.ToArray(); bytes.Write(data, 0, data.Length);
                }
                uint a = 1, s = 0;
                // Adler-32 over the uncompressed gray bytes, written big-endian below as zlib
                // requires.
                foreach (var c in gray) { a = (a + c) % 65521; s = (s + a) % 65521; }
                uint adler = (s << 16) | a;
                bytes.WriteByte((byte)(adler >> 24)); bytes.WriteByte((byte)(adler >> 16)); bytes.WriteByte((byte)(adler >> 8)); bytes.WriteByte((byte)adler);
                return bytes.ToArray();
            }
        }
        /// <summary>
        /// Renders all four pages at 300 dpi and writes them to a temporary file, then moves that
        /// file onto path. A failure part-way leaves any existing PDF untouched.
        /// </summary>
        public static void Pdf(string path, Record r, bool sample)
        {
            var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                using (var file = new FileStream(temp, FileMode.CreateNew, FileAccess.Write))
                {
                    // The placeholder at index 0 makes offsets[n] the byte offset of object n.
                    // Objects must therefore be written in order 1, 2, 3 and so on.
                    var offsets = new List<long>(); offsets.Add(0);
                    Action<string> write = s => { var b = Encoding.ASCII.GetBytes(s); file.Write(b, 0, b.Length); };
                    Action<int, string> obj = (n, content) => { offsets.Add(file.Position); write(n + " 0 obj\n" + content + "\nendobj\n"); };
                    write("%PDF-1.4\n%AFMS\n");
                    obj(1, "<< /Type /Catalog /Pages 2 0 R >>");
                    obj(2, "<< /Type /Pages /Count 4 /Kids [3 0 R 6 0 R 9 0 R 12 0 R] >>");
                    for (int page = 0; page < 4; page++)
                    {
                        using (var img = Render(page, r, 300, sample))
                        {
                            var data = CompressedGray(img);
                            // Each page uses three objects: page o, its image o + 1 and its
                            // content stream o + 2. Pages therefore get numbers 3, 6, 9 and 12,
                            // matching Kids above.
                            int o = 3 + page * 3;
                            obj(o, "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595.32001 842.04] /Resources << /XObject << /Im " + (o + 1) + " 0 R >> >> /Contents " + (o + 2) + " 0 R >>");
                            // The image object holds binary data, so it is written here rather
                            // than through obj, and its offset is recorded by hand.
                            offsets.Add(file.Position);
                            write((o + 1) + " 0 obj\n<< /Type /XObject /Subtype /Image /Width " + img.Width + " /Height " + img.Height + " /ColorSpace /DeviceGray /BitsPerComponent 8 /Filter /FlateDecode /Length " + data.Length + " >>\nstream\n");
                            file.Write(data, 0, data.Length);
                            write("\nendstream\nendobj\n");
                            // The cm operator stretches the unit-square image over the whole page.
                            string content = "q 595.32001 0 0 842.04 0 0 cm /Im Do Q\n";
                            obj(o + 2, "<< /Length " + Encoding.ASCII.GetByteCount(content) + " >>\nstream\n" + content + "endstream");
                        }
                    }
                    long xref = file.Position;
                    // Each cross-reference entry must be exactly 20 bytes. The free entry and the
                    // "D10 00000 n \n" lines both meet this.
                    write("xref\n0 " + offsets.Count + "\n0000000000 65535 f \n");
                    foreach (var o in offsets.Skip(1)) write(o.ToString("D10", CultureInfo.InvariantCulture) + " 00000 n \n");
                    write("trailer\n<< /Size " + offsets.Count + " /Root 1 0 R >>\nstartxref\n" + xref + "\n%%EOF\n");
                    file.Flush(true);
                }
                // No backup is kept here, unlike the database file.
                if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }
    }

    public static class ExampleData
    {
        /// <summary>
        /// Builds the demonstration record that InitializeExampleIfNew adds to a new database.
        /// IsExample keeps Status at the example status even though the data would validate.
        /// </summary>
        public static Record Create()
        {
            var r = new Record { IsExample = true, Values = new Dictionary<string,string>{
                {"Surname","ТЕСТОВ"},{"SurnameLatin","TESTOV"},{"Given","ИВАН"},{"GivenLatin","IVAN"},{"Middle","ПЕТРОВИЧ"},{"MiddleLatin","PETROVICH"},
                {"Citizenship","УЗБЕКИСТАН"},{"Birth","19.06.1977"},{"Sex","Мужской"},{"BirthCountry","УЗБЕКИСТАН"},{"BirthCity","ТАШКЕНТ"},
                {"DocType","ПАСПОРТ"},{"DocSeries","FA"},{"DocNumber","1234567"},{"DocIssued","25.12.2020"},{"DocUntil","24.12.2030"},
                {"Purpose","Работа"},{"Entry","05.04.2026"},{"Until","31.12.2026"},{"MigrationSeries","4026"},{"MigrationNumber","0000001"},{"Stay1","ЛЕНИНГРАДСКАЯ ОБЛ."},{"Stay2","ВОЛХОВСКИЙ Р-Н"},{"Stay3","Г. ВОЛХОВ"},{"Stay4","УЛ. ПРИМЕРНАЯ"}, {"StayHouse","ДОМ"},{"StayBuilding","32"},{"StayFlat","КВ."},{"StayRoom","35"}, {"StayType","Жилое помещение"},
                {"HostType","Физическое лицо"},{"HostSurname","ПРИМЕРОВ"},{"HostGiven","ПЕТР"},{"HostMiddle","ИВАНОВИЧ"},{"HostDocType","ПАСПОРТ"},{"HostDocSeries","0000"},{"HostDocNumber","000001"},{"HostDocIssued","02.02.2021"},
                {"HostAddress1","ЛЕНИНГРАДСКАЯ ОБЛ."},{"HostAddress2","ВОЛХОВСКИЙ Р-Н"},{"HostAddress3","Г. ВОЛХОВ"},{"HostAddress4","УЛ. ПРИМЕРНАЯ"},
                {"HostAddressHouse","ДОМ"},{"HostAddressBuilding","9А"},{"HostAddressFlat","КВ."},{"HostAddressRoom","28"}
            } };
            // These assignments replace entries set in the initializer above and add Notes. The
            // later values are the ones stored.
            r.Values["Surname"] = "ПРИМЕРОВ"; r.Values["SurnameLatin"] = "PRIMEROV"; r.Values["DocSeries"] = "AA"; r.Values["DocNumber"] = "0000000"; r.Values["Notes"] = "Пример заполнения. Все данные вымышлены.";
            return r;
        }
    }
}
