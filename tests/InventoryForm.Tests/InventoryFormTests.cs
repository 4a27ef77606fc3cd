using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

public class InventoryFormTests
{
    private const string Uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
    private static readonly Type FormType = Assembly.Load("InventoryForm").GetType("InventoryForm");

    static InventoryFormTests()
    {
        // Mono keeps LocalMachine under this folder when it is set before the registry is first used.
        Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Path.GetTempPath(), "inventory-tests-registry"));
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
        byte[] jpeg = (byte[])Call(null, "ReadEquipmentPhoto", DrawImage(4000, 3000));
        Assert.True(jpeg.Length <= 250000);
        using (Image image = Image.FromStream(new MemoryStream(jpeg)))
        {
            Assert.Equal(ImageFormat.Jpeg.Guid, image.RawFormat.Guid);
            Assert.Equal(new Size(960, 720), image.Size);
        }
        string bad = Path.GetTempFileName();
        Assert.Throws<IOException>(() => Call(null, "ReadEquipmentPhoto", bad));
        File.WriteAllText(bad, "not an image");
        Assert.ThrowsAny<Exception>(() => Call(null, "ReadEquipmentPhoto", bad));
    }

    [Fact]
    public void CollectMergesWmiRegistryAndDrivesAndDescribeShowsThem()
    {
        AddProgram(Registry.LocalMachine, "zz-beta", "Zz Test Beta", "2.0");
        AddProgram(Registry.CurrentUser, "zz-alpha", "zz test alpha", "1.0");
        AddProgram(Registry.CurrentUser, "zz-beta", "Zz Test Beta", "2.0");
        AddProgram(Registry.CurrentUser, "zz-hidden", "Zz Test Hidden", "1.0").SetValue("SystemComponent", 1);
        try
        {
            Dictionary<string, object> data = (Dictionary<string, object>)Call(null, "Collect");
            Assert.Equal("Test Maker", data["brand"]);
            Assert.Equal("4c4c4544-0042-3510-8052-b3c04f305a33", data["hardware_uuid"]);
            Assert.Equal(16.0, data["ram_gb"]);
            Assert.Equal(15.87, data["detected_ram_gib"]);
            Assert.Equal("Windows 11 Pro 22631", data["operating_system"]);
            Assert.Equal(new DateTime(2020, 1, 15, 9, 30, 0, DateTimeKind.Utc).ToLocalTime().ToString("yyyy-MM-dd"), data["windows_install_on"]);
            Assert.StartsWith("/ · ≈", (string)data["storage"]);
            using (Form form = NewForm())
            {
                Call(form, "Describe", data);
                string[] lines = ((TextBox)Get(form, "preview")).Lines;
                Assert.Contains("RAM arrodonida (GiB): 16", lines);
                Assert.Contains("Unitat de Windows: " + data["storage"], lines);
                Assert.Contains("Adaptadors gràfics: GPU One, GPU Two", lines);
                Assert.Equal(new[] { "zz test alpha · 1.0", "Zz Test Beta · 2.0" }, lines.Where(line => line.StartsWith("zz test", StringComparison.OrdinalIgnoreCase)));
            }
        }
        finally
        {
            Registry.LocalMachine.DeleteSubKeyTree(Uninstall + @"\zz-beta");
            foreach (string key in new[] { "zz-alpha", "zz-beta", "zz-hidden" })
                Registry.CurrentUser.DeleteSubKeyTree(Uninstall + @"\" + key);
        }
    }

    [Fact]
    public void DiskCapacityIsRoundedSnappedOrShownExactly()
    {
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
            Assert.Equal(new DateTime(2020, 9, 13, 12, 26, 40, DateTimeKind.Utc).ToLocalTime().Date, Call(null, "ReadWindowsDate", "2020-01-15 10:30"));
        }
        finally { Registry.LocalMachine.DeleteSubKeyTree(key); }
    }

    private static Form NewForm() { return (Form)Activator.CreateInstance(FormType, true); }

    private static object Get(object target, string field) { return FormType.GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target); }

    private static object Call(object target, string name, params object[] args)
    {
        try { return FormType.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance).Invoke(target, args); }
        catch (TargetInvocationException e) { throw e.InnerException; }
    }

    private static string DrawImage(int width, int height)
    {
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
        RegistryKey program = hive.CreateSubKey(Uninstall + @"\" + key);
        program.SetValue("DisplayName", name);
        program.SetValue("DisplayVersion", version);
        return program;
    }
}
