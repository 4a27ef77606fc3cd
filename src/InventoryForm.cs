/*
 * Collects a machine inventory and submits it from a single Windows Forms window. When the window
 * is first shown, Collect runs off the UI thread and combines WMI queries, registry reads and
 * drive information into a dictionary that is kept in the hardware field; Describe then shows it
 * as read-only text. The user adds the person, office, type, accessories, an optional photo that
 * ReadEquipmentPhoto shrinks to a small JPEG, and a one-time code. Send checks those inputs,
 * merges them into a copy of the hardware dictionary, posts it as JSON with the code as a bearer
 * token, and ShowReceipt replaces the form with the returned reference.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Management;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

internal sealed class InventoryForm : Form
{
    private const string Endpoint = "https://app.ixrorix.example/api/inventory-collection/submit-production";
    /// <summary>
    /// Upper limit for the serialized request, in characters, passed to
    /// JavaScriptSerializer.MaxJsonLength; 524288 is 512 × 1024. The photo limit and the
    /// software-list budget are set well below it.
    /// </summary>
    private const int MaxPayload = 524288;
    /// <summary>
    /// 2^30, so the RAM and disk figures are binary gibibytes rather than decimal gigabytes.
    /// </summary>
    private const double BytesPerGiB = 1073741824.0;
    private readonly TextBox code, person, office, accessories;
    private readonly ComboBox type;
    private readonly Dictionary<string, CheckBox> accessoryOptions = new Dictionary<string, CheckBox>();
    /// <summary>
    /// Holds the already re-encoded JPEG bytes, not the chosen file; null means no photo, and Send
    /// then posts photo_jpeg as null.
    /// </summary>
    private byte[] equipmentPhoto;
    private readonly TextBox preview;
    private readonly Label status;
    private readonly TableLayoutPanel formLayout;
    private readonly Button send;
    /// <summary>
    /// Null until the Shown handler's Collect call finishes; the send button stays disabled until
    /// then, so Send always has this dictionary available.
    /// </summary>
    private Dictionary<string, object> hardware;
    /// <summary>
    /// Set only by ShowReceipt; it switches the send button from submitting to closing and stops
    /// Send's finally block from restoring the button.
    /// </summary>
    private bool submissionComplete;

    [STAThread]
    private static void Main()
    {
        // Set before any request is created, because on .NET Framework 4.5 the default protocol
        // list may not offer TLS 1.2 for HTTPS connections.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new InventoryForm());
    }

    private InventoryForm()
    {
        Text = "Mejà · Inventari PC";
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(540, 690);
        MinimumSize = new Size(490, 510);
        Font = new Font("Segoe UI", 10f);

        // A single column that grows by one row per added control, so the order of the
        // Controls.Add calls below is also the top-to-bottom order on screen; AutoScroll lets the
        // form shrink to MinimumSize.
        formLayout = new TableLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(18), ColumnCount = 1, GrowStyle = TableLayoutPanelGrowStyle.AddRows };
        formLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        Controls.Add(formLayout);

        // Masked by default; the "show code" checkbox below toggles the masking in both
        // directions.
        code = new TextBox { UseSystemPasswordChar = true, MaxLength = 100 };
        person = new TextBox { MaxLength = 200 };
        office = new TextBox { MaxLength = 200 };
        type = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        type.Items.AddRange(new[] { "Portàtil", "Sobretaula", "Servidor", "Altres" });
        accessories = new TextBox { MaxLength = 1000, Multiline = true, Height = 50 };
        preview = new TextBox { ReadOnly = true, Multiline = true, ScrollBars = ScrollBars.Vertical, Height = 180 };
        status = new Label { AutoSize = true, MaximumSize = new Size(480, 0) };
        send = new Button { Text = "Envia a Mejà Assistència", AutoSize = true, Enabled = false, Anchor = AnchorStyles.Right, MinimumSize = new Size(218, 48), Margin = new Padding(3, 10, 3, 5), Padding = new Padding(14, 4, 14, 4) };

        Add(formLayout, "Dades detectades en aquest ordinador", preview);
        Add(formLayout, "Nom de l’usuari habitual (o «Equip compartit»)", person);
        Add(formLayout, "Oficina o departament", office);
        Add(formLayout, "Tipus d’ordinador", type);
        formLayout.Controls.Add(new Label { Text = "Accessoris (opcional)", AutoSize = true });
        AddAccessory(formLayout, "double_monitor", "Doble monitor");
        AddAccessory(formLayout, "dual_monitor_stand", "Suport per a doble monitor");
        AddAccessory(formLayout, "usb_monitor_dock", "Dock USB per connectar monitors");
        AddAccessory(formLayout, "wireless_keyboard_mouse", "Teclat i ratolí sense fils");
        Add(formLayout, "Altres accessoris", accessories);
        AddPhotoPicker(formLayout);
        Add(formLayout, "Codi temporal d’inventari", code);
        code.AccessibleDescription = "Demana a Mejà el codi d’un sol ús de 10 lletres i números.";
        formLayout.Controls.Add(new Label { Text = "Demana a Mejà el codi d’un sol ús de 10 lletres i números.", AutoSize = true, MaximumSize = new Size(445, 0), Margin = new Padding(3, 2, 3, 0) });
        CheckBox showCode = new CheckBox { Text = "Mostra el codi", AutoSize = true };
        showCode.CheckedChanged += (s, a) => code.UseSystemPasswordChar = !showCode.Checked;
        formLayout.Controls.Add(showCode);
        send.Font = new Font(Font, FontStyle.Bold);
        // The custom black flat style is skipped in high-contrast mode, so the button keeps the
        // system colours there.
        if (!SystemInformation.HighContrast)
        {
            send.FlatStyle = FlatStyle.Flat;
            send.FlatAppearance.BorderColor = Color.Black;
            send.FlatAppearance.MouseOverBackColor = Color.FromArgb(42, 42, 42);
            send.FlatAppearance.MouseDownBackColor = Color.FromArgb(62, 62, 62);
            send.UseVisualStyleBackColor = false;
            send.BackColor = Color.Black;
            send.ForeColor = Color.White;
        }
        formLayout.Controls.Add(send);
        formLayout.Controls.Add(status);
        status.Text = "Llegint les dades de l’ordinador…";
        // Collect runs on a thread-pool thread, and the await resumes on the UI thread before
        // Describe and the control updates run. Any exception, including the invalid-hostname
        // exception thrown by Collect, leaves the send button disabled, so nothing can be sent
        // without hardware data.
        Shown += async (s, e) => { try { hardware = await Task.Run(() => Collect()); Describe(hardware); status.Text = "Revisa les dades i prem Envia per compartir-les amb Mejà."; send.Enabled = true; person.Focus(); } catch (Exception) { status.Text = "No s’han pogut llegir les dades bàsiques. Contacta amb Mejà."; } };
        // One button serves two roles: after ShowReceipt sets submissionComplete, the same click
        // closes the window instead of sending again.
        send.Click += async (s, e) => { if (submissionComplete) { Close(); return; } await Send(); };
    }

    private static void Add(TableLayoutPanel layout, string label, Control input)
    {
        layout.Controls.Add(new Label { Text = label, AutoSize = true, Margin = new Padding(3, 5, 3, 1) });
        input.Anchor = AnchorStyles.Left | AnchorStyles.Right;
        // The caption also becomes the input's accessible name, so screen readers announce the
        // same text the label shows.
        input.AccessibleName = label;
        layout.Controls.Add(input);
    }

    private void AddAccessory(TableLayoutPanel layout, string key, string label)
    {
        CheckBox input = new CheckBox { Text = label, AutoSize = true };
        // The key, not the visible label, is what Send posts in accessory_options; Dictionary.Add
        // throws if the same key is registered twice.
        accessoryOptions.Add(key, input);
        layout.Controls.Add(input);
    }

    private void AddPhotoPicker(TableLayoutPanel layout)
    {
        FlowLayoutPanel row = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        Button choose = new Button { Text = "Tria una foto de l’equip", AutoSize = true };
        Button remove = new Button { Text = "Retira la foto", AutoSize = true, Enabled = false };
        Label selected = new Label { Text = "Foto opcional · JPG o PNG", AutoSize = true };
        choose.Click += delegate
        {
            using (OpenFileDialog dialog = new OpenFileDialog { Filter = "Fotografies JPEG o PNG|*.jpg;*.jpeg;*.png", CheckFileExists = true })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK)
                    return;
                // On a failed read the previous photo and label are kept, because equipmentPhoto
                // is only replaced after ReadEquipmentPhoto returns.
                try { equipmentPhoto = ReadEquipmentPhoto(dialog.FileName); selected.Text = "Foto seleccionada: " + Path.GetFileName(dialog.FileName); remove.Enabled = true; }
                catch (Exception) { Notice("No s’ha pogut preparar la foto. Tria una imatge JPG o PNG de fins a 10 MB.", MessageBoxIcon.Warning); }
            }
        };
        remove.Click += delegate { equipmentPhoto = null; selected.Text = "Foto opcional · JPG o PNG"; remove.Enabled = false; };
        row.Controls.Add(choose); row.Controls.Add(remove); layout.Controls.Add(row); layout.Controls.Add(selected);
    }

    /// <summary>
    /// Turns an image file into a JPEG of at most 250000 bytes, or throws IOException. For example,
    /// a 4000×3000 photo becomes 960×720 and is encoded at quality 82, then 65, then 45, and the
    /// first result that fits is returned.
    /// </summary>
    private static byte[] ReadEquipmentPhoto(string path)
    {
        using (FileStream file = File.OpenRead(path))
        {
            // The 10485760-byte limit is 10 × 1024 × 1024, which matches the 10 MB in the error
            // message; an empty file is also rejected.
            if (file.Length == 0 || file.Length > 10485760)
                throw new IOException();
            // The last argument turns on image data validation at load time, so a corrupt file
            // fails here rather than while drawing.
            using (Image original = Image.FromStream(file, true, true))
            {
                // The pixel count is computed in long so that width × height cannot overflow int
                // before it is compared with 40,000,000.
                if ((long)original.Width * original.Height > 40000000)
                    throw new IOException();
                if (Array.IndexOf(original.PropertyIdList, 274) >= 0)
                {
                    byte[] orientation = original.GetPropertyItem(274).Value;
                    // Indexed by the first byte of the orientation property; index 0 and 1 both
                    // mean no change. Values outside the table leave the image as it is.
                    RotateFlipType[] flips = new RotateFlipType[] { RotateFlipType.RotateNoneFlipNone, RotateFlipType.RotateNoneFlipNone, RotateFlipType.RotateNoneFlipX, RotateFlipType.Rotate180FlipNone, RotateFlipType.Rotate180FlipX, RotateFlipType.Rotate90FlipX, RotateFlipType.Rotate90FlipNone, RotateFlipType.Rotate270FlipX, RotateFlipType.Rotate270FlipNone };
                    if (orientation.Length > 0 && orientation[0] < flips.Length)
                        original.RotateFlip(flips[orientation[0]]);
                }
                // Only shrinks, never enlarges: the scale is capped at 1. The long side becomes
                // 960, so a 1200×3000 image gives scale 0.32 and a size of 384×960.
                double scale = Math.Min(1, 960.0 / Math.Max(original.Width, original.Height));
                // Math.Max keeps each side at least one pixel when a very thin image is scaled
                // down.
                using (Bitmap bitmap = new Bitmap(Math.Max(1, (int)(original.Width * scale)), Math.Max(1, (int)(original.Height * scale))))
                {
                    using (Graphics graphics = Graphics.FromImage(bitmap))
                    {
                        // The white fill stays behind transparent PNG areas, because JPEG has no
                        // alpha channel.
                        graphics.Clear(Color.White); graphics.DrawImage(original, 0, 0, bitmap.Width, bitmap.Height);
                    }
                    ImageCodecInfo codec = Array.Find(ImageCodecInfo.GetImageEncoders(), delegate (ImageCodecInfo item) { return item.FormatID == ImageFormat.Jpeg.Guid; });
                    foreach (long quality in new long[] { 82, 65, 45 })
                    using (MemoryStream output = new MemoryStream())
                    using (EncoderParameters parameters = new EncoderParameters(1))
                    {
                        parameters.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, quality);
                        bitmap.Save(output, codec, parameters);
                        // A result that fits is returned at once; if even quality 45 is over
                        // 250000 bytes, the loop ends and the IOException below is thrown.
                        if (output.Length <= 250000)
                            return output.ToArray();
                    }
                }
            }
        }
        throw new IOException();
    }

    /// <summary>
    /// Returns null for null or blank input, otherwise the trimmed text cut to 200 characters; a
    /// 250-character model string keeps its first 200.
    /// </summary>
    private static string Clean(string value)
    { return string.IsNullOrWhiteSpace(value) ? null : (value = value.Trim()).Length <= 200 ? value : value.Substring(0, 200); }

    /// <summary>
    /// Returns the first row, or an array of nulls of the same length when nothing was found, so
    /// callers can index fields[0] and so on without checking.
    /// </summary>
    private static string[] ReadWmi(string className, params string[] fields)
    {
        List<string[]> rows = ReadWmiRows(className, 1, fields);
        return rows.Count == 0 ? new string[fields.Length] : rows[0];
    }

    /// <summary>
    /// Builds the WQL query straight from the given class and field names, so only fixed
    /// identifiers are passed in. Each value is converted invariantly and passed through Clean.
    /// WMI, access and COM errors end the scan quietly, and the rows read so far are still
    /// returned.
    /// </summary>
    private static List<string[]> ReadWmiRows(string className, int limit, params string[] fields)
    {
        List<string[]> rows = new List<string[]>();
        try
        {
            // The four-second timeout stops an unresponsive WMI provider from stalling the
            // background collection for long.
            EnumerationOptions options = new EnumerationOptions { Timeout = TimeSpan.FromSeconds(4), ReturnImmediately = true };
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("root\\cimv2", "SELECT " + string.Join(", ", fields) + " FROM " + className, options))
            using (ManagementObjectCollection found = searcher.Get())
                foreach (ManagementObject item in found)
                    using (item)
                    {
                        string[] row = new string[fields.Length];
                        for (int i = 0; i < fields.Length; i++)
                            row[i] = Clean(Convert.ToString(item[fields[i]], CultureInfo.InvariantCulture));
                        rows.Add(row);
                        if (rows.Count == limit)
                            break;
                    }
        }
        catch (ManagementException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
        catch (System.Runtime.InteropServices.COMException)
        {
        }

        return rows;
    }

    /// <summary>
    /// Prefers the WMI install date string, which ManagementDateTimeConverter parses as a DMTF
    /// datetime. If it is missing or malformed, it falls back to the registry InstallDate. Either
    /// way only the date part is kept.
    /// </summary>
    private static DateTime? ReadWindowsDate(string wmiDate)
    {
        if (!string.IsNullOrEmpty(wmiDate))
        {
            try { return ManagementDateTimeConverter.ToDateTime(wmiDate).Date; }
            catch (ArgumentException) { }
        }
        try
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                return RegistryDate(key);
        }
        catch (UnauthorizedAccessException) { return null; }
        catch (System.Security.SecurityException) { return null; }
        catch (IOException) { return null; }
    }

    private static DateTime? RegistryDate(RegistryKey key)
    {
        long seconds;
        // InstallDate is read as Unix seconds; missing, non-numeric, zero, negative or implausibly
        // large values give null.
        if (key == null || !long.TryParse(Convert.ToString(key.GetValue("InstallDate"), CultureInfo.InvariantCulture), out seconds) || seconds <= 0 || seconds > 4102444800)
            return null;
        // For example, 1600000000 seconds is converted from UTC to the local date, which can move
        // the day when the local offset crosses midnight.
        DateTime local = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(seconds).ToLocalTime().Date;
        // A date later than today on this machine's clock is discarded.
        return local <= DateTime.Today ? (DateTime?)local : null;
    }

    /// <summary>
    /// Starts from the current install date and lowers it to the earliest valid InstallDate found
    /// under the Source OS subkeys. With no such keys, or on any access error, the current date is
    /// returned unchanged, which may be null.
    /// </summary>
    private static DateTime? FirstWindowsDate(DateTime? current)
    {
        DateTime? oldest = current;
        try
        {
            using (RegistryKey setup = Registry.LocalMachine.OpenSubKey(@"SYSTEM\Setup"))
            {
                if (setup == null)
                    return oldest;
                foreach (string name in setup.GetSubKeyNames())
                    if (name.StartsWith("Source OS", StringComparison.OrdinalIgnoreCase))
                        using (RegistryKey sourceOs = setup.OpenSubKey(name))
                        {
                            DateTime? candidate = RegistryDate(sourceOs);
                            if (candidate.HasValue && (!oldest.HasValue || candidate.Value < oldest.Value))
                                oldest = candidate;
                        }
            }
        }
        catch (UnauthorizedAccessException) { }
        catch (System.Security.SecurityException) { }
        catch (IOException) { }
        return oldest;
    }

    /// <summary>
    /// Lowercase property names become the JSON keys when JavaScriptSerializer writes the disks
    /// list.
    /// </summary>
    private sealed class DiskSpace
    {
        public string drive { get; set; }
        public long total_bytes { get; set; }
        public long free_bytes { get; set; }
    }

    private sealed class InstalledProgram
    {
        public string name { get; set; }
        public string version { get; set; }
    }

    /// <summary>
    /// Lists fixed, ready drives only. A drive that throws while being read is skipped, not the
    /// whole scan. Only entries with total &gt; 0 and 0 ≤ free ≤ total are kept, which is what
    /// Describe's percentage relies on.
    /// </summary>
    private static List<DiskSpace> ReadDisks()
    {
        List<DiskSpace> disks = new List<DiskSpace>();
        foreach (DriveInfo drive in DriveInfo.GetDrives())
            try
            {
                if (drive.DriveType != DriveType.Fixed || !drive.IsReady)
                    continue;
                long total = drive.TotalSize, free = drive.TotalFreeSpace;
                if (total > 0 && free >= 0 && free <= total)
                    disks.Add(new DiskSpace { drive = drive.Name.TrimEnd('\\').ToUpperInvariant(), total_bytes = total, free_bytes = free });
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        return disks;
    }

    /// <summary>
    /// Adds one registry view's uninstall entries to the shared results. Entries flagged as system
    /// components, or with no display name, are skipped. Access errors on a single entry skip that
    /// entry only, while errors on the root skip the whole view.
    /// </summary>
    private static void ReadPrograms(RegistryHive hive, RegistryView view, SortedDictionary<string, InstalledProgram> results)
    {
        try
        {
            using (RegistryKey root = RegistryKey.OpenBaseKey(hive, view))
            using (RegistryKey uninstall = root.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"))
            {
                if (uninstall == null)
                    return;
                foreach (string key in uninstall.GetSubKeyNames())
                    try
                    {
                        using (RegistryKey program = uninstall.OpenSubKey(key))
                        {
                            if (program == null || Convert.ToString(program.GetValue("SystemComponent")) == "1")
                                continue;
                            string name = Clean(program.GetValue("DisplayName") as string);
                            if (name == null)
                                continue;
                            string version = Clean(program.GetValue("DisplayVersion") as string);
                            if (version != null && version.Length > 80)
                                version = version.Substring(0, 80);
                            // The key is name plus a newline plus version, so the same program
                            // listed in several hives or views is stored once. Two versions of a
                            // program stay separate, and a later duplicate overwrites an earlier
                            // one.
                            results[name + "\n" + version] = new InstalledProgram { name = name, version = version };
                        }
                    }
                    catch (UnauthorizedAccessException) { }
                    catch (System.Security.SecurityException) { }
                    catch (IOException) { }
            }
        }
        catch (UnauthorizedAccessException) { }
        catch (System.Security.SecurityException) { }
        catch (IOException) { }
    }

    /// <summary>
    /// Merges the 32-bit and, on 64-bit Windows, the 64-bit views of both machine and user hives.
    /// The SortedDictionary with a case-insensitive ordinal comparer gives an alphabetical,
    /// case-insensitive order.
    /// </summary>
    private static List<InstalledProgram> ReadPrograms(out bool truncated)
    {
        SortedDictionary<string, InstalledProgram> results = new SortedDictionary<string, InstalledProgram>(StringComparer.OrdinalIgnoreCase);
        foreach (RegistryHive hive in new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser })
        {
            ReadPrograms(hive, RegistryView.Registry32, results);
            if (Environment.Is64BitOperatingSystem)
                ReadPrograms(hive, RegistryView.Registry64, results);
        }

        List<InstalledProgram> programs = new List<InstalledProgram>();
        JavaScriptSerializer serializer = new JavaScriptSerializer();
        int size = 0;
        foreach (InstalledProgram program in results.Values)
        {
            // The running size counts each entry's JSON in UTF-8 bytes plus one byte for a
            // separator. It is checked before the entry is added, so the entry that crosses 110000
            // bytes, or the 251st entry, is left out.
            size += Encoding.UTF8.GetByteCount(serializer.Serialize(program)) + 1;
            if (programs.Count == 250 || size > 110000)
                break;
            programs.Add(program);
        }

        // Set whenever any merged entry was dropped by the limits above; Describe shows a note
        // about it and the value is also posted.
        truncated = programs.Count < results.Count;
        return programs;
    }

    /// <summary>
    /// Below 900 GiB the size is rounded to 1 GiB, or to 10 GiB from 100 GiB up, for example
    /// 476000000000 bytes ≈ 443.3 GiB, shown as "≈440 GiB". Larger disks snap to the nearest listed
    /// decimal size: 2000398934016 bytes ≈ 2000.4 GB becomes "≈2 TB".
    /// </summary>
    private static string DisplayDiskCapacity(long bytes)
    {
        double gib = bytes / BytesPerGiB;
        if (gib < 900)
        {
            double step = gib >= 100 ? 10 : 1;
            return "≈" + Math.Max(1, Math.Round(gib / step, MidpointRounding.AwayFromZero) * step).ToString("0") + " GiB";
        }

        double decimalGigabytes = bytes / 1000000000.0;
        int nearest = 1000;
        foreach (int candidate in new[] { 1000, 2000, 3000, 4000, 6000, 8000, 12000, 16000, 20000, 24000 })
            if (Math.Abs(candidate - decimalGigabytes) < Math.Abs(nearest - decimalGigabytes))
                nearest = candidate;

        // If the nearest listed size is more than 8% away, the exact GiB value with one decimal is
        // shown instead; 5000 GB, for example, lies 16.7% from 6000 and 25% from 4000, so it is
        // shown as 4656.6 GiB.
        if (Math.Abs(nearest - decimalGigabytes) / decimalGigabytes > 0.08)
            return gib.ToString("0.#") + " GiB";

        return "≈" + (nearest >= 1000 ? (nearest / 1000.0).ToString("0.#") + " TB" : nearest + " GB");
    }

    private static Dictionary<string, object> Collect()
    {
        string host = Environment.MachineName;
        // A hostname that is not 1–63 letters, digits or hyphens starting with a letter or digit
        // aborts the whole collection, and the Shown handler then shows its error message.
        if (!Regex.IsMatch(host, @"\A[A-Za-z0-9][A-Za-z0-9-]{0,62}\z"))
            throw new InvalidOperationException();
        string[] computerSystem = ReadWmi("Win32_ComputerSystem", "Manufacturer", "Model", "TotalPhysicalMemory");
        string[] serial = ReadWmi("Win32_BIOS", "SerialNumber");
        string[] uuid = ReadWmi("Win32_ComputerSystemProduct", "UUID");
        string[] processor = ReadWmi("Win32_Processor", "Name");
        string[] operatingSystem = ReadWmi("Win32_OperatingSystem", "Caption", "BuildNumber", "SystemDrive", "InstallDate");
        DateTime? installedOn = ReadWindowsDate(operatingSystem[3]);
        DateTime? firstInstalledOn = FirstWindowsDate(installedOn);
        double memory; Guid parsedUuid;
        // The byte count is kept as GiB to two decimals; for example 16976000000 bytes gives
        // 15.81, and ram_gb below rounds that to 16, with a minimum of 1.
        double? detectedRam = double.TryParse(computerSystem[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out memory) && memory > 0 ? (double?)Math.Round(memory / BytesPerGiB, 2) : null;
        List<string> graphics = new List<string>();
        // Up to 32 adapters are read, and duplicate names are listed once.
        foreach (string[] card in ReadWmiRows("Win32_VideoController", 32, "Name"))
            if (card[0] != null && !graphics.Contains(card[0]))
                graphics.Add(card[0]);

        List<DiskSpace> disks = ReadDisks();
        string storage = null;
        // Only the drive that matches the WMI SystemDrive is used for storage; if none matches,
        // storage stays null and is shown as not detected.
        foreach (DiskSpace disk in disks)
            if (String.Equals(disk.drive, operatingSystem[2], StringComparison.OrdinalIgnoreCase))
                storage = disk.drive + " · " + DisplayDiskCapacity(disk.total_bytes);
        bool softwareTruncated;
        List<InstalledProgram> software = ReadPrograms(out softwareTruncated);
        // Keys become the JSON field names sent by Send; null values are kept, so every key is
        // always present in the request.
        return new Dictionary<string, object>
        {
            { "collector_version", "1.2.0" }, { "hostname", host }, { "brand", computerSystem[0] }, { "model", computerSystem[1] }, { "serial_number", serial[0] }, { "hardware_uuid", Guid.TryParse(uuid[0], out parsedUuid) ? parsedUuid.ToString() : null }, { "processor", processor[0] }, { "ram_gb", detectedRam.HasValue ? (object)Math.Max(1, Math.Round(detectedRam.Value, MidpointRounding.AwayFromZero)) : null }, { "detected_ram_gib", detectedRam }, { "storage", storage }, { "operating_system", Clean(string.Join(" ", operatingSystem[0], operatingSystem[1])) }, { "first_windows_install_on", firstInstalledOn.HasValue ? firstInstalledOn.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : null }, { "windows_install_on", installedOn.HasValue ? installedOn.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : null }, { "graphics", graphics }, { "disks", disks }, { "installed_software", software }, { "software_truncated", softwareTruncated }
        };
    }

    private void Describe(Dictionary<string, object> data)
    {
        // The two arrays are parallel: labels[i] is the caption for fields[i], so an entry added
        // to one needs a matching entry in the other.
        string[] fields = new[] { "hostname", "brand", "model", "serial_number", "hardware_uuid", "processor", "ram_gb", "storage", "operating_system", "first_windows_install_on", "windows_install_on" }, labels = new[] { "Nom de l’equip", "Fabricant", "Model", "Número de sèrie", "UUID", "Processador", "RAM arrodonida (GiB)", "Unitat de Windows", "Windows", "Primera instal·lació de Windows detectada", "Instal·lació actual de Windows" };
        List<string> lines = new List<string>();
        for (int i = 0; i < fields.Length; i++)
            lines.Add(labels[i] + ": " + (data[fields[i]] ?? "No detectat"));
        List<string> graphics = (List<string>)data["graphics"];
        lines.Add("Adaptadors gràfics: " + (graphics.Count == 0 ? "No detectats" : string.Join(", ", graphics)));
        lines.Add("");
        lines.Add("Unitats locals i percentatge ocupat");
        List<DiskSpace> disks = (List<DiskSpace>)data["disks"];
        if (disks.Count == 0)
            lines.Add("Cap unitat llegida.");
        foreach (DiskSpace disk in disks)
        {
            // Cannot divide by zero, because ReadDisks only keeps drives whose total is greater
            // than zero.
            double percentUsed = 100.0 * (disk.total_bytes - disk.free_bytes) / disk.total_bytes;
            lines.Add(string.Format("{0} · {1} · {2:0.#}% ocupat", disk.drive, DisplayDiskCapacity(disk.total_bytes), percentUsed));
        }
        lines.Add("");
        List<InstalledProgram> software = (List<InstalledProgram>)data["installed_software"];
        lines.Add("Programari amb entrada al registre de Windows (" + software.Count + ")");
        if (software.Count == 0)
            lines.Add("Cap programa detectat.");
        if ((bool)data["software_truncated"])
            lines.Add("Llista limitada als primers programes detectats.");
        foreach (InstalledProgram program in software)
            lines.Add(program.name + (program.version == null ? "" : " · " + program.version));
        preview.Lines = lines.ToArray();
    }

    private async Task Send()
    {
        string oneTimeCode = code.Text.Trim();
        // The checks short-circuit in screen order, so only the first failing field gets a message
        // and focus. The code must be 10 letters or digits, or 43 URL-safe Base64 characters.
        if (!Require(person, !string.IsNullOrWhiteSpace(person.Text), "Escriu el nom de l’usuari habitual.") || !Require(office, !string.IsNullOrWhiteSpace(office.Text), "Escriu l’oficina o el departament.") || !Require(type, type.SelectedIndex >= 0, "Selecciona el tipus d’ordinador.") || !Require(code, Regex.IsMatch(oneTimeCode, @"\A(?:[A-Za-z0-9]{10}|[A-Za-z0-9_-]{43})\z"), "Comprova el codi temporal. Els codis nous tenen 10 caràcters, només lletres i números."))
            return;
        List<string> selectedAccessories = new List<string>();
        foreach (KeyValuePair<string, CheckBox> option in accessoryOptions)
            if (option.Value.Checked)
                selectedAccessories.Add(option.Key);
        // A fresh copy is made on every attempt, because the Add calls below would throw on keys
        // that were already added if hardware were changed directly.
        Dictionary<string, object> payload = new Dictionary<string, object>(hardware);
        payload.Add("assigned_user", person.Text.Trim()); payload.Add("location", office.Text.Trim()); payload.Add("computer_type", type.SelectedItem.ToString()); payload.Add("accessories", accessories.Text.Trim()); payload.Add("accessory_options", selectedAccessories); payload.Add("photo_jpeg", equipmentPhoto == null ? null : Convert.ToBase64String(equipmentPhoto));
        try
        {
            send.Enabled = false; send.Text = "Enviant…"; status.Text = "Enviant les dades per HTTPS…";
            // With redirects off, a 3xx response is not followed and falls to the default branch
            // with its status code. The client lives only for this single request.
            using (HttpClientHandler handler = new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false })
            using (HttpClient client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(20) })
            using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, Environment.GetEnvironmentVariable("INVENTORY_ENDPOINT") ?? Endpoint))
            {
                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", oneTimeCode);
                // Serialize throws if the JSON exceeds MaxPayload characters; the general catch
                // below then shows the connection notice.
                JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = MaxPayload };
                request.Content = new StringContent(serializer.Serialize(payload), Encoding.UTF8, "application/json");
                using (HttpResponseMessage response = await client.SendAsync(request))
                {
                    // Only 202 counts as success. The body must be a JSON object of strings with a
                    // receipt that parses as a GUID, otherwise a FormatException leads to the
                    // general notice.
                    if (response.StatusCode == HttpStatusCode.Accepted)
                    {
                        Dictionary<string, string> reply = serializer.Deserialize<Dictionary<string, string>>(await response.Content.ReadAsStringAsync());
                        Guid id;
                        if (!reply.ContainsKey("receipt") || !Guid.TryParse(reply["receipt"], out id))
                            throw new FormatException();
                        ShowReceipt(id);
                    }
                    else
                    {
                        string message;
                        switch ((int)response.StatusCode)
                        {
                            case 401: message = "Mejà no ha acceptat el codi. Comprova’l o demana’n un de nou."; break;
                            case 422: message = "Mejà ha rebut la petició, però hi ha dades amb un format no vàlid."; break;
                            case 429: message = "Hi ha hagut massa intents. Espera un minut i torna-ho a provar."; break;
                            default: message = "Mejà no ha acceptat l’enviament (resposta " + (int)response.StatusCode + ")."; break;
                        }
                        Notice(message, MessageBoxIcon.Warning);
                    }
                }
            }
        }
        catch (Exception) { Notice("No s’ha pogut confirmar la connexió amb Mejà. Torna-ho a provar amb el mateix codi i les mateixes dades.", MessageBoxIcon.Warning); }
        finally { if (!submissionComplete) { send.Text = "Envia a Mejà Assistència"; send.Enabled = true; } }
    }

    /// <summary>
    /// Hides the input form and shows a result panel instead. The same send button is moved into
    /// it, so its click handler, which checks submissionComplete, now closes the window. The code
    /// field is cleared.
    /// </summary>
    private void ShowReceipt(Guid id)
    {
        submissionComplete = true;
        code.Clear();
        formLayout.Hide();
        TableLayoutPanel result = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(24), ColumnCount = 1, GrowStyle = TableLayoutPanelGrowStyle.AddRows };
        result.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        result.Controls.Add(new Label { Text = "Gràcies per la col·laboració.", AutoSize = true, Font = new Font(Font.FontFamily, 15f, FontStyle.Bold) });
        result.Controls.Add(new Label { Text = "Mejà ha rebut les dades. Estan pendents de revisió.", AutoSize = true, Margin = new Padding(3, 10, 3, 14) });
        Add(result, "Referència de recepció", new TextBox { Text = id.ToString(), ReadOnly = true });
        formLayout.Controls.Remove(send);
        send.Text = "Tanca"; send.Enabled = true;
        result.Controls.Add(send);
        Controls.Add(result);
        result.BringToFront();
        AcceptButton = send;
        send.Focus();
    }

    private bool Require(Control input, bool valid, string message)
    {
        if (valid)
            return true;
        Notice(message, MessageBoxIcon.Warning);
        input.Focus();
        return false;
    }

    /// <summary>
    /// Shows the message both in the status label, where it stays, and in a modal box owned by this
    /// window.
    /// </summary>
    private void Notice(string message, MessageBoxIcon icon)
    {
        status.Text = message;
        MessageBox.Show(this, message, Text, MessageBoxButtons.OK, icon);
    }
}
