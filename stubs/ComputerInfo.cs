// Stand-in for Microsoft.VisualBasic.Devices.ComputerInfo (not in Debian's Mono): this machine's memory
// from /proc/meminfo (virtual memory: physical memory and swap), installed UI culture and OS name.
using System;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Microsoft.VisualBasic.Devices
{
  public class ComputerInfo
  {
    public ulong TotalPhysicalMemory { get { return MemInfo("MemTotal"); } }
    public ulong AvailablePhysicalMemory { get { return MemInfo("MemAvailable"); } }
    /// <summary>
    /// Memory plus swap, unlike Windows' ComputerInfo, whose figure is this process's virtual
    /// address space.
    /// </summary>
    public ulong TotalVirtualMemory { get { return MemInfo("MemTotal") + MemInfo("SwapTotal"); } }
    public ulong AvailableVirtualMemory { get { return MemInfo("MemAvailable") + MemInfo("SwapFree"); } }
    public CultureInfo InstalledUICulture { get { return CultureInfo.InstalledUICulture; } }

    public string OSFullName
    {
      get
      {
        var line = File.ReadLines("/etc/os-release").First(l => l.StartsWith("PRETTY_NAME="));
        return line.Substring("PRETTY_NAME=".Length).Trim('"');
      }
    }

    static ulong MemInfo(string name)
    {
      var line = File.ReadLines("/proc/meminfo").First(l => l.StartsWith(name + ":"));
      return ulong.Parse(line.Substring(name.Length + 1).Trim().Split(' ')[0]) * 1024;
    }
  }
}
