/*
 * A stand-in for the inventory service, serving on 127.0.0.1 the one endpoint that the collector
 * posts to. Usage: InventoryServer PORT CODE...
 * Each CODE is a one-time code: a request whose bearer code is not one of them, or was already
 * used, gets 401; after 5 refused codes within a minute every request gets 429 until that minute
 * has passed. A body that is not the JSON object the collector sends gets 422. Otherwise the
 * answer is 202 with {"receipt":"<new GUID>"} and the code is used up. Each request's status is
 * printed, and for 202 also the receipt and the JSON received.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;

internal static class Program
{
    private const string Path = "/api/inventory-collection/submit-production";
    private static readonly string[] Types = { "Portàtil", "Sobretaula", "Servidor", "Altres" };
    private static readonly string[] Accessories = { "double_monitor", "dual_monitor_stand", "usb_monitor_dock", "wireless_keyboard_mouse" };
    private static readonly string[] Texts = { "hostname", "assigned_user", "location", "computer_type" };
    private static readonly string[] Hardware = { "collector_version", "brand", "model", "serial_number", "hardware_uuid", "processor", "ram_gb", "detected_ram_gib", "storage", "operating_system", "first_windows_install_on", "windows_install_on", "graphics", "disks", "installed_software", "software_truncated", "accessories" };

    private static void Main(string[] args)
    {
        string port = args[0];
        HashSet<string> codes = new HashSet<string>(args.Skip(1));
        List<DateTime> refused = new List<DateTime>();
        HttpListener listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        listener.Start();
        Console.WriteLine("Inventory service on http://127.0.0.1:" + port + Path);
        while (true)
        {
            HttpListenerContext context = listener.GetContext();
            string body;
            using (StreamReader reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                body = reader.ReadToEnd();
            string authorization = context.Request.Headers["Authorization"] ?? "";
            string code = authorization.StartsWith("Bearer ") ? authorization.Substring(7) : null;
            refused.RemoveAll(time => time < DateTime.UtcNow.AddMinutes(-1));
            int status;
            string reply = "";
            if (context.Request.HttpMethod != "POST" || context.Request.Url.AbsolutePath != Path)
                status = 404;
            else if (refused.Count >= 5)
                status = 429;
            else if (code == null || !codes.Contains(code))
            {
                refused.Add(DateTime.UtcNow);
                status = 401;
            }
            else if (!Valid(body))
                status = 422;
            else
            {
                codes.Remove(code);
                status = 202;
                reply = "{\"receipt\":\"" + Guid.NewGuid() + "\"}";
            }
            Console.WriteLine(context.Request.HttpMethod + " " + context.Request.Url.AbsolutePath + " -> " + status + (status == 202 ? " " + reply + Environment.NewLine + body : ""));
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            byte[] content = Encoding.UTF8.GetBytes(reply);
            context.Response.OutputStream.Write(content, 0, content.Length);
            context.Response.Close();
        }
    }

    private static bool Valid(string body)
    {
        try
        {
            using (JsonDocument document = JsonDocument.Parse(body))
            {
                JsonElement root = document.RootElement;
                if (root.ValueKind != JsonValueKind.Object || Hardware.Any(key => !root.TryGetProperty(key, out _)))
                    return false;
                foreach (string key in Texts)
                    if (!root.TryGetProperty(key, out JsonElement text) || text.ValueKind != JsonValueKind.String || text.GetString().Trim().Length == 0)
                        return false;
                if (!Types.Contains(root.GetProperty("computer_type").GetString()))
                    return false;
                if (!root.TryGetProperty("accessory_options", out JsonElement options) || options.ValueKind != JsonValueKind.Array
                    || options.EnumerateArray().Any(option => option.ValueKind != JsonValueKind.String || !Accessories.Contains(option.GetString())))
                    return false;
                if (!root.TryGetProperty("photo_jpeg", out JsonElement photo))
                    return false;
                if (photo.ValueKind == JsonValueKind.Null)
                    return true;
                if (photo.ValueKind != JsonValueKind.String)
                    return false;
                byte[] jpeg = Convert.FromBase64String(photo.GetString());
                return jpeg.Length > 2 && jpeg[0] == 0xFF && jpeg[1] == 0xD8;
            }
        }
        catch (Exception e) when (e is JsonException || e is FormatException)
        {
            return false;
        }
    }
}
