/*
 * A stand-in for Windows' WMI, used where the program is built off Windows. It holds only what
 * InventoryForm calls. Instances come from the plain text repository file named by the
 * WMI_REPOSITORY setting: each "[ClassName]" line starts one instance and the "Property=Value"
 * lines under it fill it. A query returns the instances of its FROM class in file order; a
 * property that an instance lacks reads as null.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace System.Management
{
    public class ManagementException : Exception
    {
        public ManagementException(string message) : base(message) { }
    }

    public class EnumerationOptions
    {
        public TimeSpan Timeout { get; set; }
        public bool ReturnImmediately { get; set; }
    }

    public class ManagementObject : IDisposable
    {
        private readonly Dictionary<string, string> properties;

        internal ManagementObject(Dictionary<string, string> properties) { this.properties = properties; }

        public object this[string propertyName]
        {
            get { string value; return properties.TryGetValue(propertyName, out value) ? value : null; }
        }

        public void Dispose() { }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementObject> items;

        internal ManagementObjectCollection(List<ManagementObject> items) { this.items = items; }

        public IEnumerator GetEnumerator() { return items.GetEnumerator(); }

        public void Dispose() { }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private readonly string query;

        public ManagementObjectSearcher(string scope, string query, EnumerationOptions options) { this.query = query; }

        public ManagementObjectCollection Get()
        {
            string path = Environment.GetEnvironmentVariable("WMI_REPOSITORY");
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
                throw new ManagementException("No WMI repository file: set WMI_REPOSITORY.");
            int from = query.LastIndexOf(" FROM ", StringComparison.OrdinalIgnoreCase);
            if (from < 0)
                throw new ManagementException("Invalid query: " + query);
            string className = query.Substring(from + 6).Trim();
            List<ManagementObject> found = new List<ManagementObject>();
            Dictionary<string, string> current = null;
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    current = null;
                    if (string.Equals(line.Substring(1, line.Length - 2).Trim(), className, StringComparison.OrdinalIgnoreCase))
                    {
                        current = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        found.Add(new ManagementObject(current));
                    }
                }
                else if (current != null && equals > 0)
                    current[line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
            }
            return new ManagementObjectCollection(found);
        }

        public void Dispose() { }
    }

    public static class ManagementDateTimeConverter
    {
        /// <summary>
        /// Parses a DMTF datetime, "yyyyMMddHHmmss.ffffff" followed by the signed UTC offset in
        /// minutes (for example "20200115103000.000000+060"), and returns it as local time.
        /// </summary>
        public static DateTime ToDateTime(string dmtfDate)
        {
            DateTime time;
            int offset;
            if (dmtfDate == null || dmtfDate.Length != 25 || (dmtfDate[21] != '+' && dmtfDate[21] != '-')
                || !DateTime.TryParseExact(dmtfDate.Substring(0, 21), "yyyyMMddHHmmss.ffffff", CultureInfo.InvariantCulture, DateTimeStyles.None, out time)
                || !int.TryParse(dmtfDate.Substring(22), NumberStyles.None, CultureInfo.InvariantCulture, out offset))
                throw new ArgumentOutOfRangeException("dmtfDate");
            if (dmtfDate[21] == '-')
                offset = -offset;
            return DateTime.SpecifyKind(time.AddMinutes(-offset), DateTimeKind.Utc).ToLocalTime();
        }
    }
}
