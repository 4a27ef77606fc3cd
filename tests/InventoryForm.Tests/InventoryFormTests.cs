/*
 * Exercises the InventoryForm window through reflection, reaching its private fields and methods
 * by name through FormType, Get and Call. The static constructor points the registry and the
 * System.Management stub at temporary files before any test runs, so every collection reads the
 * same fixed WMI instances. Form tests show the window, wait with Pump until the send button is
 * enabled, fill the inputs, and press send through Click, which closes the notice boxes the form
 * opens. Service takes the place of the inventory endpoint on a free loopback port, recording each
 * request and answering with whatever reply was set last.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

public class InventoryFormTests
{
    private const string Uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
    /// <summary>
    /// Every reflective lookup goes through this type, loaded from the InventoryForm assembly with
    /// no namespace.
    /// </summary>
    private static readonly Type FormType = Assembly.Load("InventoryForm").GetType("InventoryForm");

    /// <summary>
    /// Runs before the first test touches the registry or the form, so both environment variables
    /// are already in place.
    /// </summary>
    static InventoryFormTests()
    {
        // Mono keeps LocalMachine under this folder when it is set before the registry is first used.
        Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Path.GetTempPath(), "inventory-tests-registry"));
        // Each bracketed line starts one instance for the stub's queries. Win32_VideoController
        // appears three times with GPU One repeated, so the adapter list can show the repeat
        // dropped.
        string repository = Path.Combine(Path.GetTempPath(), "inventory-tests-wmi.txt");
        File.WriteAllLines(repository, new[] {
            "[Win32_ComputerSystem]", "Manufacturer=Test Maker", "Model=Model 5", "TotalPhysicalMemory=17042677760",
            "[Win32_BIOS]", "SerialNumber=SN-42",
            "[Win32_ComputerSystemProduct]", "UUID=4C4C4544-0042-3510-8052-B3C04F305A33",
            "[Win32_Processor]", "Name=Test CPU",
            "[Win32_OperatingSystem]", "Caption=Windows 11 Pro", "BuildNumber=22631", "SystemDrive=/", "InstallDate=20200115103000.000000+060",
            "[Win32_VideoController]", "Name=GPU One", "[Win32_VideoController]", "Name=GPU One", "[Win32_VideoController]", "Name=GPU Two" });
        Environment.SetEnvironmentVariable("WMI_REPOSITORY", repository);
    }

    [Fact]
    public void PhotoIsShrunkToASmallJpegAndBadFilesAreRefused()
    {
        // A 4000×3000 PNG is expected back as a JPEG of at most 250000 bytes, scaled to 960×720 so
        // the 4:3 shape is kept.
        byte[] jpeg = (byte[])Call(null, "ReadEquipmentPhoto", DrawImage(4000, 3000));
        Assert.True(jpeg.Length <= 250000);
        using (Image image = Image.FromStream(new MemoryStream(jpeg)))
        {
            Assert.Equal(ImageFormat.Jpeg.Guid, image.RawFormat.Guid);
            Assert.Equal(new Size(960, 720), image.Size);
        }
        // GetTempFileName creates an empty file, which must fail with IOException. A file holding
        // plain text must fail with some exception.
        string bad = Path.GetTempFileName();
        Assert.Throws<IOException>(() => Call(null, "ReadEquipmentPhoto", bad));
        File.WriteAllText(bad, "not an image");
        Assert.ThrowsAny<Exception>(() => Call(null, "ReadEquipmentPhoto", bad));
    }

    [Fact]
    public void CollectMergesWmiRegistryAndDrivesAndDescribeShowsThem()
    {
        // The beta entry exists under both hives but must be listed once, and the entry flagged
        // SystemComponent must not be listed at all.
        AddProgram(Registry.LocalMachine, "zz-beta", "Zz Test Beta", "2.0");
        AddProgram(Registry.CurrentUser, "zz-alpha", "zz test alpha", "1.0");
        AddProgram(Registry.CurrentUser, "zz-beta", "Zz Test Beta", "2.0");
        AddProgram(Registry.CurrentUser, "zz-hidden", "Zz Test Hidden", "1.0").SetValue("SystemComponent", 1);
        try
        {
            Dictionary<string, object> data = (Dictionary<string, object>)Call(null, "Collect");
            Assert.Equal("Test Maker", data["brand"]);
            // The repository holds the UUID in upper case, so the lower case comes from Collect.
            Assert.Equal("4c4c4544-0042-3510-8052-b3c04f305a33", data["hardware_uuid"]);
            // 17042677760 bytes ÷ 1073741824 = 15.872 GiB. This is reported to two decimals as
            // detected RAM and as 16 in ram_gb.
            Assert.Equal(16.0, data["ram_gb"]);
            Assert.Equal(15.87, data["detected_ram_gib"]);
            Assert.Equal("Windows 11 Pro 22631", data["operating_system"]);
            // The stub turns 10:30 at +060 minutes into 09:30 UTC. The expected day is that
            // instant in local time, so the check holds in any time zone.
            Assert.Equal(new DateTime(2020, 1, 15, 9, 30, 0, DateTimeKind.Utc).ToLocalTime().ToString("yyyy-MM-dd"), data["windows_install_on"]);
            // SystemDrive is / in the repository, so storage must start with that drive, a
            // separator and an approximate capacity.
            Assert.StartsWith("/ · ≈", (string)data["storage"]);
            using (Form form = NewForm())
            {
                Call(form, "Describe", data);
                string[] lines = ((TextBox)Get(form, "preview")).Lines;
                Assert.Contains("RAM arrodonida (GiB): 16", lines);
                Assert.Contains("Unitat de Windows: " + data["storage"], lines);
                Assert.Contains("Adaptadors gràfics: GPU One, GPU Two", lines);
                // Only these two entries start with zz test. Alpha comes before Beta, whereas an
                // ordinal case-sensitive sort would put the capital Z first.
                Assert.Equal(new[] { "zz test alpha · 1.0", "Zz Test Beta · 2.0" }, lines.Where(line => line.StartsWith("zz test", StringComparison.OrdinalIgnoreCase)));
            }
        }
        finally
        {
            // Removes the test keys even when an assertion fails, so later runs start without
            // them.
            Registry.LocalMachine.DeleteSubKeyTree(Uninstall + @"\zz-beta");
            foreach (string key in new[] { "zz-alpha", "zz-beta", "zz-hidden" })
                Registry.CurrentUser.DeleteSubKeyTree(Uninstall + @"\" + key);
        }
    }

    [Fact]
    public void DiskCapacityIsRoundedSnappedOrShownExactly()
    {
        // 53687091200 bytes is exactly 50 GiB. 476000000000 bytes is about 443.3 GiB, expected as
        // ≈440. 2000398934016 bytes is about 1863 GiB, expected as ≈2 TB. 5000000000000 bytes is
        // 4656.6 GiB, expected with one decimal and no ≈.
        Assert.Equal("≈50 GiB", Call(null, "DisplayDiskCapacity", 53687091200L));
        Assert.Equal("≈440 GiB", Call(null, "DisplayDiskCapacity", 476000000000L));
        Assert.Equal("≈2 TB", Call(null, "DisplayDiskCapacity", 2000398934016L));
        Assert.Equal("4656.6 GiB", Call(null, "DisplayDiskCapacity", 5000000000000L));
    }

    [Fact]
    public void InstallDateFallsBackToTheRegistryWhenWmiTextIsMalformed()
    {
        const string key = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";
        using (RegistryKey version = Registry.LocalMachine.CreateSubKey(key))
            version.SetValue("InstallDate", 1600000000);
        try
        {
            // The text is not a 25-character DMTF value, so the stub converter throws and the
            // registry value must be used instead. 1600000000 is read as seconds since the Unix
            // epoch, which is the UTC time built here and compared as a local date.
            Assert.Equal(new DateTime(2020, 9, 13, 12, 26, 40, DateTimeKind.Utc).ToLocalTime().Date, Call(null, "ReadWindowsDate", "2020-01-15 10:30"));
        }
        finally { Registry.LocalMachine.DeleteSubKeyTree(key); }
    }

    [Fact]
    public void SendPostsTheInventoryAndTheReceiptClosesTheWindow()
    {
        // Service is created first, so INVENTORY_ENDPOINT already names its port when the form is
        // built and sends.
        using (Service service = new Service())
        using (Form form = NewForm())
        {
            Guid id = Guid.NewGuid();
            Fill(form, "Abc123Def4");
            Dictionary<string, CheckBox> options = (Dictionary<string, CheckBox>)Get(form, "accessoryOptions");
            options["double_monitor"].Checked = options["wireless_keyboard_mouse"].Checked = true;
            // Sets the private photo field directly with a 400×300 picture passed through
            // ReadEquipmentPhoto, instead of going through the window's controls.
            FormType.GetField("equipmentPhoto", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(form, Call(null, "ReadEquipmentPhoto", DrawImage(400, 300)));
            // Serve answers each request with the values current when it arrives, so the reply has
            // to be set before the click.
            service.Reply(HttpStatusCode.Accepted, "{\"receipt\":\"" + id + "\"}");
            Click(form);

            // Exactly one request must have been sent, carrying the typed code as a bearer token.
            Assert.Equal("Bearer Abc123Def4", service.Authorizations.Single());
            Dictionary<string, object> posted = (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(service.Bodies.Single());
            Assert.Equal("Anna Puig", posted["assigned_user"]);
            Assert.Equal("Secretaria", posted["location"]);
            Assert.Equal("Sobretaula", posted["computer_type"]);
            // The checked options are expected in this order.
            Assert.Equal(new object[] { "double_monitor", "wireless_keyboard_mouse" }, (IEnumerable)posted["accessory_options"]);
            // 0xFF is the first byte of the JPEG start marker, read after decoding the base64
            // field.
            Assert.Equal(0xFF, Convert.FromBase64String((string)posted["photo_jpeg"])[0]);
            Assert.Equal("Test CPU", posted["processor"]);
            // The receipt is looked for in the text of every nested control.
            Assert.Contains(id.ToString(), Texts(form));
            // After a confirmed receipt, the send button becomes a close button, and clicking it
            // hides the window.
            Assert.Equal("Tanca", ((Button)Get(form, "send")).Text);
            ((Button)Get(form, "send")).PerformClick();
            Assert.False(form.Visible);
        }
    }

    [Fact]
    public void SendStopsAtAFailedCheckAndReportsRefusedReplies()
    {
        using (Service service = new Service())
        using (Form form = NewForm())
        {
            Fill(form, "Abc123Def4");
            ((TextBox)Get(form, "office")).Text = " ";
            // A blank office fails the form's own check. This gives one notice box and no request,
            // and the status label names the missing field.
            Assert.Equal(1, Click(form));
            Assert.Empty(service.Bodies);
            Assert.Equal("Escriu l’oficina o el departament.", ((Label)Get(form, "status")).Text);

            ((TextBox)Get(form, "office")).Text = "Secretaria";
            service.Reply(HttpStatusCode.Unauthorized, "");
            Assert.Equal(1, Click(form));
            Assert.StartsWith("Mejà no ha acceptat el codi.", ((Label)Get(form, "status")).Text);

            // A 202 whose receipt is R-1 rather than a GUID is still reported as unconfirmed, and
            // the send button returns to its sending text, enabled.
            service.Reply(HttpStatusCode.Accepted, "{\"receipt\":\"R-1\"}");
            Assert.Equal(1, Click(form));
            Assert.StartsWith("No s’ha pogut confirmar la connexió", ((Label)Get(form, "status")).Text);
            Assert.Equal(new[] { "Envia a Mejà Assistència", "True" }, new[] { ((Button)Get(form, "send")).Text, ((Button)Get(form, "send")).Enabled.ToString() });
            // Two bodies arrive: the 401 attempt and this one. The blank-office click sent
            // nothing.
            Assert.Equal(2, service.Bodies.Count);
        }
    }

    /// <summary>Shows the form as Main does, waits for its collection, and fills the inputs.</summary>
    private static void Fill(Form form, string code)
    {
        form.Show();
        // Collection has finished once send is enabled. Index 1 of the type box is the value the
        // send test expects as Sobretaula.
        Pump(() => ((Button)Get(form, "send")).Enabled);
        ((TextBox)Get(form, "person")).Text = "Anna Puig";
        ((TextBox)Get(form, "office")).Text = "Secretaria";
        ((ComboBox)Get(form, "type")).SelectedIndex = 1;
        ((TextBox)Get(form, "code")).Text = code;
    }

    /// <summary>Clicks send, closes each notice box it opens, and returns how many it closed.</summary>
    private static int Click(Form form)
    {
        int notices = 0;
        using (System.Windows.Forms.Timer closer = new System.Windows.Forms.Timer { Interval = 50 })
        {
            // Ticks arrive whenever window messages are processed, including inside a modal box.
            // Each tick closes every open form except the window under test and counts it.
            closer.Tick += delegate
            {
                foreach (Form box in Application.OpenForms.Cast<Form>().Where(open => open != form).ToList())
                {
                    box.Close();
                    notices++;
                }
            };
            closer.Start();
            Button send = (Button)Get(form, "send");
            send.PerformClick();
            // Waits first for send to be enabled again and then for every box to be closed, so the
            // count is complete when it is returned.
            Pump(() => send.Enabled);
            Pump(() => Application.OpenForms.Count == 1);
        }
        return notices;
    }

    private static void Pump(Func<bool> done)
    {
        // Polls done every 10 ms for up to 30 seconds while processing window messages, then
        // asserts it, so a wait that never ends fails the test instead of hanging.
        for (DateTime end = DateTime.Now.AddSeconds(30); !done() && DateTime.Now < end; Thread.Sleep(10))
            Application.DoEvents();
        Assert.True(done());
    }

    private static IEnumerable<string> Texts(Control parent)
    {
        // Collects the text of every descendant control, depth first, so a value shown in a nested
        // label is found.
        return parent.Controls.Cast<Control>().SelectMany(child => new[] { child.Text }.Concat(Texts(child)));
    }

    /// <summary>
    /// Passing true lets Activator use a non-public parameterless constructor.
    /// </summary>
    private static Form NewForm() { return (Form)Activator.CreateInstance(FormType, true); }

    private static object Get(object target, string field) { return FormType.GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target); }

    private static object Call(object target, string name, params object[] args)
    {
        // Looks up a non-public static or instance method by name, with a null target for static
        // ones. It rethrows the inner exception so assertions see the method's own exception, such
        // as the IOException for an empty photo file.
        try { return FormType.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance).Invoke(target, args); }
        catch (TargetInvocationException e) { throw e.InnerException; }
    }

    private static string DrawImage(int width, int height)
    {
        // Writes a PNG of 400 coloured ellipses to a temp file and returns its path. The fixed
        // seed draws the same picture on each run.
        string path = Path.GetTempFileName();
        using (Bitmap bitmap = new Bitmap(width, height))
        {
            using (Graphics graphics = Graphics.FromImage(bitmap))
            {
                Random random = new Random(1);
                for (int i = 0; i < 400; i++)
                    graphics.FillEllipse(new SolidBrush(Color.FromArgb(random.Next(256), random.Next(256), random.Next(256))), random.Next(width), random.Next(height), width / 8, height / 8);
            }
            bitmap.Save(path, ImageFormat.Png);
        }
        return path;
    }

    private static RegistryKey AddProgram(RegistryKey hive, string key, string name, string version)
    {
        // The key is returned still open, so a caller can add values such as SystemComponent.
        RegistryKey program = hive.CreateSubKey(Uninstall + @"\" + key);
        program.SetValue("DisplayName", name);
        program.SetValue("DisplayVersion", version);
        return program;
    }

    /// <summary>The inventory service on 127.0.0.1, answering each request with the reply set last.</summary>
    private sealed class Service : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        /// <summary>
        /// Reply sets these fields, and Serve's thread reads them on each request.
        /// </summary>
        private HttpStatusCode status;
        private string reply;
        public readonly List<string> Bodies = new List<string>(), Authorizations = new List<string>();

        public Service()
        {
            // Binding port 0 lets the system choose a free port, which is read back and released
            // for HttpListener to take.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            string prefix = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port + "/";
            free.Stop();
            listener.Prefixes.Add(prefix);
            listener.Start();
            Environment.SetEnvironmentVariable("INVENTORY_ENDPOINT", prefix + "api/inventory-collection/submit-production");
            Task.Run(() => Serve());
        }

        public void Reply(HttpStatusCode status, string reply) { this.status = status; this.reply = reply; }

        private void Serve()
        {
            // GetContext throws once Dispose closes the listener, and the empty catch then ends
            // the loop quietly.
            try
            {
                while (true)
                {
                    HttpListenerContext context = listener.GetContext();
                    using (StreamReader body = new StreamReader(context.Request.InputStream))
                        Bodies.Add(body.ReadToEnd());
                    Authorizations.Add(context.Request.Headers["Authorization"]);
                    context.Response.StatusCode = (int)status;
                    byte[] content = Encoding.UTF8.GetBytes(reply);
                    context.Response.OutputStream.Write(content, 0, content.Length);
                    context.Response.Close();
                }
            }
            catch (Exception) { }
        }

        public void Dispose() { listener.Close(); }
    }
}
