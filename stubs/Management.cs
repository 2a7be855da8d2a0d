// Stand-in for WMI (System.Management), whose searcher throws NotImplementedException under Mono; built only
// off Windows. It answers for one drive of this machine: its host name as Caption, /etc/machine-id as SerialNumber.
using System.Collections.Generic;
using System.IO;

namespace System.Management
{
    public class ManagementObjectSearcher
    {
        public ManagementObjectSearcher(string queryString) { }

        public IEnumerable<ManagementBaseObject> Get()
        {
            var drive = new ManagementBaseObject();
            drive["Caption"] = Environment.MachineName;
            drive["SerialNumber"] = File.Exists("/etc/machine-id") ? File.ReadAllText("/etc/machine-id").Trim() : "";
            yield return drive;
        }
    }

    public class ManagementBaseObject : Dictionary<string, object>
    {
    }
}
