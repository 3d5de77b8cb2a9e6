// Stand-in for WMI, which these machines lack: SELECT * FROM Win32_Product WHERE Name = '...' finds each
// registry Uninstall key whose DisplayName is that name, and Uninstall deletes that key.
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace System.Management
{
    public class ManagementObjectSearcher
    {
        private const string UNINSTALL_KEY = "SOFTWARE\\Wow6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\";

        private readonly string _query;

        public ManagementObjectSearcher(string query)
        {
            _query = query;
        }

        public List<ManagementObject> Get()
        {
            var name = Regex.Replace(Regex.Match(_query, "'(.*)'").Groups[1].Value, @"\\(.)", "$1");
            var products = new List<ManagementObject>();
            foreach (var subKey in Registry.LocalMachine.OpenSubKey(UNINSTALL_KEY).GetSubKeyNames())
                if (Registry.LocalMachine.OpenSubKey(UNINSTALL_KEY + subKey).GetValue("DisplayName") as string == name)
                    products.Add(new ManagementObject(UNINSTALL_KEY + subKey, name));
            return products;
        }
    }

    public class ManagementObject
    {
        private readonly string _key;
        private readonly string _name;

        public ManagementObject(string key, string name)
        {
            _key = key;
            _name = name;
        }

        public object this[string propertyName]
        {
            // Only Name is answered here; other Win32_Product properties such as Version, which
            // WMI fills, give null.
            get { return propertyName == "Name" ? _name : null; }
        }

        public object InvokeMethod(string methodName, object[] args)
        {
            if (methodName != "Uninstall")
                throw new NotSupportedException(methodName);
            Registry.LocalMachine.DeleteSubKeyTree(_key);
            // WMI returns Uninstall's numeric result, 0 on success; this stub returns true.
            return true;
        }
    }
}
