/*
 * Checks what MainForm collects into its private data element, calling the collecting methods by
 * reflection on a form that is never shown. Machine and OS values are compared with Environment,
 * /proc/meminfo and /etc/os-release. Server values come from registry values that each test sets
 * through WithRegistry and puts back, from licence files and USB key IDs laid out beforehand, and
 * from the rows FillDatabase writes. The tests share the registry, the environment and one
 * database, so each sets up the state it needs before collecting, and those that add files or
 * variables remove them in finally.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using CollectConfig.Properties;
using Microsoft.VisualBasic.Devices;
using Microsoft.Win32;
using Xunit;

namespace CollectConfig.Tests
{
  public class CollectTests
  {
    [Fact]
    public void OsAndMachineInfoComeFromThisMachine()
    {
      using (var form = new MainForm())
      {
        var ci = new ComputerInfo();
        // Both private methods take the ComputerInfo and leave their results in the form's data
        // field, which is read back below.
        TestSupport.Call(form, "AddOSInfo", ci);
        TestSupport.Call(form, "AddMachineInfo", ci);
        var data = TestSupport.Field<XElement>(form, "data");
        // A collection failure is written into the data as an Error element, as the
        // unreachable-database test shows, so none may appear anywhere here.
        Assert.Empty(data.Descendants("Error"));
        var os = data.Element("OS");
        Assert.Equal(Environment.OSVersion.Platform.ToString(), (string)os.Element("Platform"));
        Assert.Equal(Environment.OSVersion.VersionString, (string)os.Element("VersionString"));
        Assert.Equal(CultureInfo.InstalledUICulture.Name, (string)os.Element("InstalledUICulture"));
        // The ComputerInfo stub strips PRETTY_NAME= and the quotes, so putting them back must give
        // a whole line of the file.
        Assert.Contains("PRETTY_NAME=\"" + (string)os.Element("OSFullName") + "\"", File.ReadAllLines("/etc/os-release"));
        var machine = data.Element("Machine");
        Assert.Equal(Environment.MachineName, (string)machine.Element("Name"));
        Assert.Equal(Environment.ProcessorCount, (int)machine.Element("ProcessorCount"));
        Assert.NotEmpty((string)machine.Element("Processors").Element("CPU0").Element("Name"));
        // Splitting on single spaces leaves empty words for the padding; after dropping them the
        // number is the second word: "MemTotal:   16318532 kB" gives 16318532, which in bytes is
        // 16318532 × 1024 = 16710176768, as the stub computes.
        var memTotal = File.ReadLines("/proc/meminfo").First(l => l.StartsWith("MemTotal:")).Split(' ').Where(w => w != "").ElementAt(1);
        Assert.Equal(ulong.Parse(memTotal) * 1024, (ulong)machine.Element("Memory").Element("TotalPhysicalMemory"));
        Assert.Equal(4, machine.Element("Memory").Elements().Count());
        // The Management stub letters the first ready fixed drive C:, so this element exists on
        // any machine that has one; free space can never exceed the size.
        var disk = machine.Element("Disks").Element("C");
        Assert.True((ulong)disk.Element("Size") >= (ulong)disk.Element("FreeSpace"));
        Assert.Contains(machine.Element("Network").Elements("Interface"),
          i => (string)i.Element("Address") == "127.0.0.1" && (string)i.Element("Mask") == "255.0.0.0");
      }
    }

    [Fact]
    public void ServerInfoAndDatabaseDataAreCollected()
    {
      // The FlexServer service's ImagePath is set below to this assembly's own file, so the server
      // image exists and its Licenses folder is created beside it.
      var imagePath = typeof(ADODB.Connection).Assembly.Location;
      var licenses = Path.Combine(Path.GetDirectoryName(imagePath), "Licenses");
      Directory.CreateDirectory(licenses);
      // a.lic is well-formed and is expected back nested in its License element; b.lic does not
      // parse, and its License element is expected to hold only text.
      File.WriteAllText(Path.Combine(licenses, "a.lic"), "<License><Owner>Test</Owner></License>");
      File.WriteAllText(Path.Combine(licenses, "b.lic"), "<License>");
      // The FTChipID stub reads these IDs. 4023233417 is above int.MaxValue and reaches the
      // collector wrapped to -271733879, yet the Key is expected to read 4023233417 again.
      Environment.SetEnvironmentVariable("FTCHIPID_DEVICES", "305419896 4023233417");
      // Clears and refills every table, giving the counts and names asserted under DBData.
      TestSupport.FillDatabase();
      try
      {
        XElement server = null;
        TestSupport.WithRegistry(() => server = TestSupport.CollectServer(),
          @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\FlexServer", "ImagePath", imagePath);
        Assert.Equal(imagePath, (string)server.Element("ImagePath"));
        Assert.True((bool)server.Element("ServerExists"));
        Assert.NotEmpty((string)server.Element("ProductVersion"));
        // The collected connection string is the registry's own, left here as the machine has it.
        Assert.Equal(Registry.GetValue(TestSupport.IxtalorKey, "ConnectionString", null), (string)server.Element("ConnectionString"));
        var lics = server.Element("Licenses").Elements("License").ToList();
        Assert.Equal(2, lics.Count);
        Assert.Equal("Test", (string)lics.Single(l => l.HasElements).Element("License").Element("Owner"));
        Assert.NotEmpty(lics.Single(l => !l.HasElements).Value);
        Assert.Equal(new[] { "305419896", "4023233417" }, server.Element("Keys").Elements("Key").Select(k => k.Value));
        // DeepCheckBox was not ticked, so no online scan is made.
        Assert.Null(server.Element("OnlineScan"));
        var db = server.Element("DBData");
        // The database is MariaDB, which has no sp_spaceused procedure; Size is expected to carry
        // the failed query's message naming it.
        Assert.Contains("MariaDB", (string)db.Element("SQLVersion"));
        Assert.Contains("sp_spaceused", (string)db.Element("Size"));
        Assert.Equal("7.3.1", (string)db.Element("DBVersion"));
        Assert.Equal("3", (string)db.Element("EventCount"));
        Assert.Equal("2", (string)db.Element("UserCount"));
        Assert.Equal("2", (string)db.Element("DeviceCount"));
        // Device counts per type ID: D1 has type 6 and D2 type 7, one each.
        Assert.Equal(new[] { "6:1", "7:1" }, db.Element("TypeCount").Elements().Select(t => t.Element("ID").Value + ":" + t.Element("Count").Value));
        Assert.Equal("Office", (string)db.Element("Computers").Element("Computer").Element("Name"));
        // Port names are the devices' ports, the loopback address first.
        Assert.Equal(new[] { "127.0.0.1:5000", "COM3" }, db.Element("Ports").Elements().Select(p => p.Element("PortName").Value));
        Assert.Equal(new[] { "Controller", "Reader" }, db.Element("Types").Elements().Select(t => t.Element("TITLE").Value));
        Assert.Equal(new[] { "D1", "D2" }, db.Element("Devices").Elements().Select(d => d.Element("SID").Value));
      }
      finally
      {
        // Put back so that later tests see no keys and no licence files.
        Environment.SetEnvironmentVariable("FTCHIPID_DEVICES", null);
        Directory.Delete(licenses, true);
      }
    }

    [Fact]
    public void ConnectionStringComesFromTheFirstKeyHoldingOne()
    {
      // The Ixtalor value is read first and Bravario is the fallback: deleting the Ixtalor value
      // gives Bravario's, while with both present Ixtalor's wins. The Bravario value adds an ODBC
      // option so that the two strings differ.
      const string bravario = @"HKEY_LOCAL_MACHINE\SOFTWARE\Bravario";
      var ixtalor = (string)Registry.GetValue(TestSupport.IxtalorKey, "ConnectionString", null);
      var other = ixtalor + ";Option=3";
      TestSupport.WithRegistry(() => Assert.Equal(other, (string)TestSupport.CollectServer().Element("ConnectionString")),
        TestSupport.IxtalorKey, "ConnectionString", null, bravario, "ConnectionString", other);
      TestSupport.WithRegistry(() => Assert.Equal(ixtalor, (string)TestSupport.CollectServer().Element("ConnectionString")),
        bravario, "ConnectionString", other);
    }

    [Fact]
    public void JetDatabaseGivesItsFileSizeAndTheQueriesErrors()
    {
      // A file of 3 × 1024 × 1024 + 512 × 1024 = 3670016 bytes, that is 3.5 MB, set as the Jet
      // Data Source below. Only its size is reported, formatted as the form formats it.
      var file = Path.GetTempFileName();
      File.WriteAllBytes(file, new byte[3 * 1024 * 1024 + 512 * 1024]);
      try
      {
        TestSupport.WithRegistry(delegate
        {
          var db = TestSupport.CollectServer().Element("DBData");
          Assert.Equal(string.Format("{0:0.##} {1}", 3.5, Resources.MegabytesSizeString), (string)db.Element("Size"));
          // No SQLVersion is collected for Jet. The file holds no database, so the DBVersion and
          // event-count queries fail and both elements carry the same error text.
          Assert.Null(db.Element("SQLVersion"));
          Assert.NotEmpty((string)db.Element("DBVersion"));
          Assert.Equal((string)db.Element("DBVersion"), (string)db.Element("EventCount"));
        }, TestSupport.IxtalorKey, "ConnectionString", "Provider=Microsoft.Jet.OLEDB.4.0;Data Source=" + file);
      }
      finally
      {
        File.Delete(file);
      }
    }

    [Fact]
    public void UnreachableDatabaseGivesEachElementItsError()
    {
      var ixtalor = (string)Registry.GetValue(TestSupport.IxtalorKey, "ConnectionString", null);
      TestSupport.WithRegistry(delegate
      {
        var db = TestSupport.CollectServer().Element("DBData");
        var error = (string)db.Element("Size");
        // The message names the missing database. Every single-value element repeats it, and the
        // Types and Devices lists each hold one child whose Error element has it.
        Assert.Contains("no_such_db", error);
        foreach (var name in new[] { "SQLVersion", "DBVersion", "EventCount", "UserCount", "DeviceCount" })
          Assert.Equal(error, (string)db.Element(name));
        Assert.Equal(error, (string)db.Element("Types").Element("Type").Element("Error"));
        Assert.Equal(error, (string)db.Element("Devices").Element("Device").Element("Error"));
      }, TestSupport.IxtalorKey, "ConnectionString", ixtalor.Replace("Database=ixtalor", "Database=no_such_db"));
    }

    [Fact]
    public void OnlineScanPingsPortsAndReadsDeviceStatesAndParameters()
    {
      TestSupport.FillDatabase();
      // prepare runs before AddIxtalorInfo. Ticking DeepCheckBox raises a confirmation, which the
      // timer started by Answer answers Yes while the message box's own loop runs.
      var server = TestSupport.CollectServer(form =>
      {
        TestSupport.Answer("Yes");
        TestSupport.Field<CheckBox>(form, "DeepCheckBox").Checked = true;
      });
      var online = server.Element("OnlineScan");
      // The loopback address answers the ping; COM3 is not an address.
      Assert.Equal(new[] { "127.0.0.1:5000=True", "COM3=False" }, online.Element("Ports").Elements().Select(p => p.Element("PortName").Value + "=" + p.Element("ActiveIP").Value));
      Assert.Equal(new[] { "Timeout", "Mode" }, online.Element("ParamTypes").Elements().Select(t => t.Element("NAME").Value));
      var devices = online.Element("Devices").Elements().ToList();
      Assert.Equal(new[] { "D1", "D2" }, devices.Select(d => d.Element("SID").Value));
      // The FlexServer stub's modules claim every device type and report state 0 with a fixed
      // text, so both devices show the same module, state and text.
      Assert.All(devices, d => Assert.Equal("FlexACSModule.FlexACS", d.Element("Module").Value));
      Assert.All(devices, d => Assert.Equal("0", d.Element("State").Value));
      Assert.All(devices, d => Assert.NotEmpty(d.Element("Text").Value));
      // Each device's parameters from DEVICE_PARAMS: D1 has Timeout 30 and Mode auto, D2 only
      // Timeout 15.
      Assert.Equal(new[] { "1=30", "2=auto" }, devices[0].Elements("Param").Select(p => p.Element("TYPE_ID").Value + "=" + p.Element("PARAM_VALUE").Value));
      Assert.Equal(new[] { "1=15" }, devices[1].Elements("Param").Select(p => p.Element("TYPE_ID").Value + "=" + p.Element("PARAM_VALUE").Value));
      // Unticking asks nothing, so the single Yes covers the tick; the box ends unticked and no
      // scan is made.
      server = TestSupport.CollectServer(form =>
      {
        TestSupport.Answer("Yes");
        var deep = TestSupport.Field<CheckBox>(form, "DeepCheckBox");
        deep.Checked = true;
        deep.Checked = false;
      });
      Assert.Null(server.Element("OnlineScan"));
    }
  }
}
