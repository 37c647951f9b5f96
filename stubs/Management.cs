// Stand-in for System.Management (WMI; Mono throws NotImplementedException): answers the two queries
// CollectConfig makes from this machine. Win32_Processor: one object a physical processor from
// /proc/cpuinfo; Win32_LogicalDisk: the ready fixed drives, lettered C:, D:, ... in order.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace System.Management
{
  public class ManagementObject
  {
    readonly Dictionary<string, object> properties;

    internal ManagementObject(Dictionary<string, object> properties)
    {
      this.properties = properties;
    }

    public object this[string propertyName]
    {
      get
      {
        object value;
        // An unknown property gives null here, unlike WMI, which throws ManagementException.
        return properties.TryGetValue(propertyName, out value) ? value : null;
      }
    }
  }

  public class ManagementObjectSearcher : IDisposable
  {
    readonly string query;

    public ManagementObjectSearcher(string queryString)
    {
      query = queryString;
    }

    public List<ManagementObject> Get()
    {
      // The query is matched only by the class name it ends with, so no selected properties or
      // clauses are evaluated as WMI would; any other query throws.
      if (query.EndsWith("Win32_Processor", StringComparison.OrdinalIgnoreCase))
        return Processors();
      if (query.EndsWith("Win32_LogicalDisk", StringComparison.OrdinalIgnoreCase))
        return Disks();
      throw new NotSupportedException("Unsupported query: " + query);
    }

    static List<ManagementObject> Processors()
    {
      // Each block of /proc/cpuinfo is one logical processor; "physical id" names its package (absent on Arm: one).
      var logical = File.ReadAllText("/proc/cpuinfo").Split(new[] { "\n\n" }, StringSplitOptions.RemoveEmptyEntries)
        .Select(b => b.Split('\n').Where(l => l.Contains(':')).GroupBy(l => l.Substring(0, l.IndexOf(':')).Trim())
          .ToDictionary(g => g.Key, g => g.First().Substring(g.First().IndexOf(':') + 1).Trim()))
        .Where(p => p.ContainsKey("processor")).ToList();
      return logical.GroupBy(p => Value(p, "physical id") ?? "0").Select((g, i) =>
      {
        var p = g.First();
        var mhz = Value(p, "cpu MHz");
        var maxkhz = "/sys/devices/system/cpu/cpu" + p["processor"] + "/cpufreq/cpuinfo_max_freq";
        return new ManagementObject(new Dictionary<string, object>
        {
          { "DeviceID", "CPU" + i },
          { "Name", Value(p, "model name") ?? Value(p, "Hardware") ?? string.Format("CPU implementer {0} part {1}", Value(p, "CPU implementer"), Value(p, "CPU part")) },
          { "NumberOfCores", Value(p, "cpu cores") != null ? (object)uint.Parse(p["cpu cores"]) : (uint)g.Count() },
          { "NumberOfLogicalProcessors", (uint)g.Count() },
          { "MaxClockSpeed", File.Exists(maxkhz) ? (object)(uint.Parse(File.ReadAllText(maxkhz).Trim()) / 1000) : null },
          { "CurrentClockSpeed", mhz != null ? (object)(uint)double.Parse(mhz, System.Globalization.CultureInfo.InvariantCulture) : null },
        });
      }).ToList();
    }

    static string Value(Dictionary<string, string> p, string key)
    {
      string value;
      return p.TryGetValue(key, out value) ? value : null;
    }

    static List<ManagementObject> Disks()
    {
      return DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed && d.IsReady).Select((d, i) => new ManagementObject(new Dictionary<string, object>
      {
        { "DeviceID", (char)('C' + i) + ":" },
        { "Name", d.Name },
        { "DriveType", 3u },
        { "FileSystem", d.DriveFormat },
        { "Size", (ulong)d.TotalSize },
        { "FreeSpace", (ulong)d.TotalFreeSpace },
      })).ToList();
    }

    public void Dispose()
    {
    }
  }
}
