/*
 * Gathers a diagnostic snapshot of the machine and of a device-server installation into one XML
 * tree, then saves it to a file the user picks, encrypted when possible. A click on the button
 * starts a worker thread running Collect. Collect clears the shared data element and appends the
 * OS, machine and server sections in that order. It then marshals back to the UI thread through
 * the captured synchronization context to show the save dialog. Database reads go through
 * GetStaticRecordset, and every section catches its own exceptions and writes the message into the
 * XML, so one failure never stops the sections after it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.OleDb;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using ADODB;
using FLEXGLOBALSILib;
using FLEXMODULESLib;
using FLEXSERVERLib;
using FTChipID;
using Microsoft.VisualBasic.Devices;
using Microsoft.Win32;

namespace CollectConfig
{
  class MainForm : Form
  {
    /// <summary>
    /// Root element shared by two threads: the worker fills it, and the UI-thread save callback
    /// serializes it. Collect clears it first, so a repeated run never appends to old content.
    /// </summary>
    XElement data = new XElement("Data");
    SHA256Managed sha = new SHA256Managed();
    AesManaged aes = new AesManaged();
    /// <summary>
    /// Captured in the constructor because that runs on the UI thread. On the worker thread
    /// SynchronizationContext.Current would not be this form's context.
    /// </summary>
    SynchronizationContext uicontext;
    /// <summary>
    /// Created once and reused for every save. crypto is true only when this encryptor was built,
    /// and the save path uses crypto to choose between base64 ciphertext and plain XML.
    /// </summary>
    ICryptoTransform enc;
    bool crypto;

    internal MainForm()
    {
      InitializeComponent();
      uicontext = SynchronizationContext.Current;
      SD.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
      try
      {
        // The key is the SHA-256 hash of the UTF-8 passphrase, which is 32 bytes, so AES runs with
        // a 256-bit key. Mode, padding and key must be set before CreateEncryptor, because the
        // encryptor takes them at creation.
        byte[] k = sha.ComputeHash(Encoding.UTF8.GetBytes("ENCRYPTION_PASSPHRASE_PLACEHOLDER"));
        aes.Mode = CipherMode.ECB;
        aes.Padding = PaddingMode.PKCS7;
        aes.Key = k;
        enc = aes.CreateEncryptor();
        crypto = true;
      }
      catch
      {
        // After this warning, saves fall back to plain XML through data.Save.
        crypto = false;
        MessageBox.Show(Properties.Resources.EncryptionWarningString, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
      }
    }

    #region Windows Form Designer generated code
    Button CollectButton;
    CheckBox DeepCheckBox;
    SaveFileDialog SD;
    RichTextBox richTextBox1;
    ProgressBar progressBar1;
    IContainer components = null;

    protected override void Dispose(bool disposing)
    {
      if (disposing && (components != null))
        components.Dispose();
      base.Dispose(disposing);
    }

    void InitializeComponent()
    {
      ComponentResourceManager resources = new ComponentResourceManager(typeof(MainForm));
      CollectButton = new Button();
      DeepCheckBox = new CheckBox();
      SD = new SaveFileDialog();
      richTextBox1 = new RichTextBox();
      progressBar1 = new ProgressBar();
      SuspendLayout();
      // 
      // CollectButton
      // 
      CollectButton.Location = new Point(313, 194);
      CollectButton.Name = "CollectButton";
      CollectButton.Size = new Size(143, 55);
      CollectButton.TabIndex = 0;
      CollectButton.Text = "Собрать";
      CollectButton.UseVisualStyleBackColor = true;
      CollectButton.Click += new EventHandler(CollectButton_Click);
      // 
      // DeepCheckBox
      // 
      DeepCheckBox.AutoSize = true;
      DeepCheckBox.CheckAlign = ContentAlignment.MiddleRight;
      DeepCheckBox.Location = new Point(359, 171);
      DeepCheckBox.Name = "DeepCheckBox";
      DeepCheckBox.Size = new Size(97, 17);
      DeepCheckBox.TabIndex = 1;
      DeepCheckBox.Text = "Расширенный";
      DeepCheckBox.UseVisualStyleBackColor = true;
      DeepCheckBox.CheckedChanged += new EventHandler(DeepCheckBox_CheckedChanged);
      // 
      // SD
      // 
      SD.FileName = "ConfigData";
      SD.Filter = "OPC|*.opc";
      // 
      // richTextBox1
      // 
      richTextBox1.Location = new Point(12, 12);
      richTextBox1.Name = "richTextBox1";
      richTextBox1.ReadOnly = true;
      richTextBox1.Size = new Size(444, 153);
      richTextBox1.TabIndex = 2;
      richTextBox1.Text = resources.GetString("richTextBox1.Text");
      // 
      // progressBar1
      // 
      progressBar1.Location = new Point(12, 194);
      progressBar1.Name = "progressBar1";
      progressBar1.Size = new Size(295, 55);
      progressBar1.TabIndex = 3;
      // 
      // MainForm
      // 
      AutoScaleDimensions = new SizeF(6F, 13F);
      AutoScaleMode = AutoScaleMode.Font;
      ClientSize = new Size(468, 262);
      Controls.Add(progressBar1);
      Controls.Add(richTextBox1);
      Controls.Add(DeepCheckBox);
      Controls.Add(CollectButton);
      FormBorderStyle = FormBorderStyle.FixedToolWindow;
      Icon = (Icon)resources.GetObject("$this.Icon");
      Name = "MainForm";
      StartPosition = FormStartPosition.CenterScreen;
      Text = "Сбор данных";
      ResumeLayout(false);
      PerformLayout();
    }
    #endregion

    #region Events
    /// <summary>
    /// Makes the warning dialog appear only until the user first answers Yes. Later checks of the
    /// box go through without asking.
    /// </summary>
    Boolean deepasked = false;
    void DeepCheckBox_CheckedChanged(object sender, EventArgs e)
    {
      if (DeepCheckBox.Checked)
      {
        if (!deepasked)
        {
          if (MessageBox.Show(Properties.Resources.DeepCollectWarningString, Properties.Resources.ConfirmationString, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
          {
            // Unchecking here raises CheckedChanged again with Checked false, which falls through
            // without asking a second time.
            DeepCheckBox.Checked = false;
          }
          else deepasked = true;
        }
      }
    }

    Thread collector;

    /// <summary>
    /// Works as a toggle. When no collector exists it starts one; otherwise it aborts the running
    /// collector and restores the idle button text and progress bar.
    /// </summary>
    void CollectButton_Click(object sender, EventArgs e)
    {
      if (collector != null)
      {
        // Aborting is skipped when the thread is already aborting or aborted, so a second click
        // during teardown does nothing.
        if (collector.ThreadState != System.Threading.ThreadState.AbortRequested && collector.ThreadState != System.Threading.ThreadState.Aborted)
        {
          collector.Abort();
          collector = null;
          progressBar1.Value = progressBar1.Minimum;
          progressBar1.Style = ProgressBarStyle.Blocks;
          CollectButton.Text = Properties.Resources.CollectString;
        }
      }
      else
      {
        // The thread is created with the default foreground setting, so it keeps the process alive
        // until Collect returns or is aborted.
        collector = new Thread(new ThreadStart(Collect));
        collector.Start();
        progressBar1.Style = ProgressBarStyle.Marquee;
        CollectButton.Text = Properties.Resources.InterruptString;
      }
    }

    void Collect()
    {
      // RemoveAll also clears attributes, so each run writes a fresh tree. Child order in the file
      // follows the call order below: CollectVersion, OS, Machine, Server.
      data.RemoveAll();
      data.Add(new XElement("CollectVersion", Application.ProductVersion));
      ComputerInfo ci = new ComputerInfo();
      AddOSInfo(ci);
      AddMachineInfo(ci);
      AddIxtalorInfo();
      // Send is synchronous, so the worker blocks here until the dialog and the save finish. The
      // delegate runs on the UI thread, which lets it touch the controls and the SaveFileDialog
      // directly.
      uicontext.Send(delegate
      {
        progressBar1.Style = ProgressBarStyle.Continuous;
        progressBar1.Value = progressBar1.Maximum;
        if (SD.ShowDialog() == DialogResult.OK)
        {
          try
          {
            if (crypto)
            {
              // Plaintext layout: a 4-byte length of the UTF-8 XML, then the XML bytes. The whole
              // buffer is encrypted in one TransformFinalBlock call with PKCS7 padding and written
              // as base64 text. Example: 1000 XML bytes become 1004 plaintext bytes, padded to
              // 1008 (a multiple of 16), which encode to 1344 base64 characters.
              List<byte> temp = new List<byte>();
              byte[] buf = Encoding.UTF8.GetBytes(data.ToString());
              byte[] lenbuf = BitConverter.GetBytes(buf.Length);
              // BitConverter follows host byte order, so reversing on big-endian hosts keeps the
              // length prefix little-endian on every platform.
              if (!BitConverter.IsLittleEndian)
                Array.Reverse(lenbuf);
              temp.AddRange(lenbuf);
              temp.AddRange(buf);
              File.WriteAllText(SD.FileName, Convert.ToBase64String(enc.TransformFinalBlock(temp.ToArray(), 0, temp.Count)));
            }
            else
              data.Save(SD.FileName);
            MessageBox.Show(Properties.Resources.DataSavedString, Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
          }
          catch(Exception xe)
          {
              // Format argument 1 (the localized heading) comes first and the exception message
              // goes on the next line.
              MessageBox.Show(String.Format("{1}\n{0}", xe.Message, Properties.Resources.SaveErrorString), Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
          }
          // Exit is requested after any save attempt, whether it failed or succeeded. Cancelling
          // the dialog skips this and leaves the form open.
          Application.Exit();
        }
        // Reached on cancel as well. It aborts the worker that is still blocked in Send and clears
        // collector, so the next click starts a new collection instead of taking the abort branch.
        if (collector.ThreadState != System.Threading.ThreadState.AbortRequested && collector.ThreadState != System.Threading.ThreadState.Aborted)
        {
          collector.Abort();
          collector = null;
          progressBar1.Style = ProgressBarStyle.Blocks;
          progressBar1.Value = progressBar1.Minimum;
          CollectButton.Text = Properties.Resources.CollectString;
        }
      }, null);
    }

    void AddIxtalorInfo()
    {
      // Builds the Server section. In order, it adds the service image path and version, the
      // connection string, license files, hardware key IDs, database statistics and, when the
      // extended option is checked, a live scan.
      XElement serv = new XElement("Server");
      // ReadRegistryAsString returns the exception message instead of throwing. If the key is
      // missing, ImagePath holds error text and File.Exists reports false.
      XElement oip = new XElement("ImagePath", ReadRegistryAsString(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Services\FlexServer", "ImagePath"));
      serv.Add(oip);
      Boolean srvex = File.Exists(oip.Value);
      serv.Add(new XElement("ServerExists", srvex));
      if (srvex)
      {
        var ovr = new XElement("ProductVersion");
        try
        {
          ovr.Value = FileVersionInfo.GetVersionInfo(oip.Value).ProductVersion;
        }
        catch (Exception xe)
        {
          ovr.Value = xe.Message;
        }
        serv.Add(ovr);
      }
      var cs = new XElement("ConnectionString");
      // Keys are tried in this order, and the first value that the OleDbConnectionStringBuilder
      // constructor accepts is kept. The constructor serves only as a parse check. If no value
      // parses, ConnectionString stays empty and the database queries below record their own
      // errors.
      String[] keys = { @"SOFTWARE\Ixtalor", @"SOFTWARE\Bravario", @"SOFTWARE\Wow6432Node\Ixtalor", @"SOFTWARE\Wow6432Node\Bravario" };
      foreach (String k in keys)
      {
        try
        {
          var csv = ReadRegistryAsString(RegistryHive.LocalMachine, k, "ConnectionString");
          new OleDbConnectionStringBuilder(csv);
          cs.Value = csv;
          break;
        }
        catch
        {
          continue;
        }
      }
      serv.Add(cs);
      var lics = new XElement("Licenses");
      try
      {
        // The Licenses folder sits next to the service executable: the path up to the last
        // separator, plus "Licenses". Example: dir\server.exe gives dir\Licenses. If the path has
        // no separator, LastIndexOf returns -1, Substring throws, and the message goes into
        // Licenses.
        var files = Directory.GetFiles(oip.Value.Substring(0, oip.Value.LastIndexOf(Path.DirectorySeparatorChar)) + Path.DirectorySeparatorChar + "Licenses");
        foreach (var file in files)
        {
          var lic = new XElement("License");
          try
          {
            lic.Add(new XElement("Path", file));
            lic.Add(XElement.Load(file));
          }
          catch (Exception xe)
          {
            // Setting Value replaces all children, including the Path already added, so a failed
            // file leaves only the message.
            lic.Value = xe.Message;
          }
          lics.Add(lic);
        }
      }
      catch (Exception xe)
      {
        lics.Value = xe.Message;
      }
      serv.Add(lics);
      XElement keyz = new XElement("Keys");
      try
      {
        var count = 0;
        // The count is filled by reference. If the call throws, Keys holds the message and no Key
        // elements are added.
        ChipID.GetNumDevices(ref count);
        for (int i = 0; i < count; i++)
        {
          var key = new XElement("Key");
          try
          {
            var chipid = 0;
            ChipID.GetDeviceChipID(i, ref chipid);
            // The cast to UInt32 reinterprets the bits, so an ID with the high bit set prints as
            // positive. For example, -1 prints as 4294967295.
            key.Value = ((UInt32)chipid).ToString();
          }
          catch (Exception xe)
          {
            key.Value = xe.Message;
          }
          keyz.Add(key);
        }
      }
      catch (Exception xe)
      {
        keyz.Value = xe.Message;
      }
      serv.Add(keyz);
      var dbdata = new XElement("DBData");
      var dbsize = new XElement("Size");
      // ql is the quote character for SQL string literals in later queries. It is a double quote
      // for Jet providers and a single quote otherwise. If the connection string fails to parse,
      // ql stays as the single quote.
      var ql = @"'";
      try
      {
        OleDbConnectionStringBuilder csb = new OleDbConnectionStringBuilder(cs.Value);
        if (csb.Provider.Contains("Microsoft.Jet"))
        {
          ql = @"""";
          string[] sizes = { Properties.Resources.BytesSizeString, Properties.Resources.KilobytesSizeString, Properties.Resources.MegabytesSizeString, Properties.Resources.GigabytesSizeString, Properties.Resources.TerabytesSizeString };
          double sz = new FileInfo(csb.DataSource).Length;
          int sizeord = 0;
          // Divides by 1024 until the value is under 1024 or the largest unit is reached. Example:
          // 5,242,880 bytes → 5120 → 5, so the text is 5 plus the megabyte unit string. With the
          // 0.## format, 1536 bytes gives 1.5 plus the kilobyte unit.
          while (sz >= 1024 && sizeord + 1 < sizes.Length)
          {
            sizeord++;
            sz = sz / 1024;
          }
          dbsize.Value = string.Format("{0:0.##} {1}", sz, sizes[sizeord]);
        }
        else
        {
          ql = "'";
          ADODB.Recordset r = GetStaticRecordset(cs.Value, "exec sp_spaceused");
          // GetStaticRecordset's failure recordset has a single field named Error. Checking the
          // first field name reads that field instead of throwing on a missing database_size.
          string fld = r.Fields[0].Name == "Error" ? "Error" : "database_size";
          dbsize.Value = string.Format("{0}", r.Fields[fld].Value);
          r.Close();
          r = GetStaticRecordset(cs.Value, @"select @@VERSION");
          dbdata.Add(new XElement("SQLVersion", r.Fields[0].Value));
          r.Close();
        }
      }
      catch (Exception xe)
      {
        dbsize.Value = xe.Message;
      }
      dbdata.Add(dbsize);
      var dbver = new XElement("DBVersion");
      try
      {
        // The literal is wrapped in ql, so the same statement works with either quoting style.
        var r = GetStaticRecordset(cs.Value, string.Format(@"SELECT PARAM_VALUE FROM CUSTOM_PARAMS WHERE PARAM_NAME = {0}DB_VERSION{0}", ql));
        dbver.Value = r.Fields[0].Value.ToString();
        r.Close();
      }
      catch (Exception xe)
      {
        dbver.Value = xe.Message;
      }
      dbdata.Add(dbver);
      var dbev = new XElement("EventCount");
      try
      {
        var r = GetStaticRecordset(cs.Value, @"select count(*) from events");
        dbev.Value = string.Format("{0}", r.Fields[0].Value);
        r.Close();
      }
      catch (Exception xe)
      {
        dbev.Value = xe.Message;
      }
      dbdata.Add(dbev);
      var dbuc = new XElement("UserCount");
      try
      {
        var r = GetStaticRecordset(cs.Value, @"select count(*) from users");
        dbuc.Value = string.Format("{0}", r.Fields[0].Value);
        r.Close();
      }
      catch (Exception xe)
      {
        dbuc.Value = xe.Message;
      }
      dbdata.Add(dbuc);
      var dbdc = new XElement("DeviceCount");
      try
      {
        // {0}{0} yields an empty string literal ('' or ""), so devices whose parent is empty or
        // null are counted. TypeCount below uses the same type list and filter.
        var r = GetStaticRecordset(cs.Value, String.Format(@"select count(*) from devices where (parent_sid = {0}{0} or parent_sid is null) and type_id in (6, 7, 22, 28, 29, 40, 48, 49, 64, 76, 90, 220, 221, 222, 223, 224, 226, 227, 228)", ql));
        dbdc.Value = r.Fields[0].Value.ToString();
        r.Close();
      }
      catch (Exception xe)
      {
        dbdc.Value = xe.Message;
      }
      dbdata.Add(dbdc);
      var dtypec = new XElement("TypeCount");
      try
      {
        var r = GetStaticRecordset(cs.Value, String.Format(@"select type_id, count(*) as typenum from devices where (parent_sid = {0}{0} or parent_sid is null) and type_id in (6, 7, 22, 28, 29, 40, 48, 49, 64, 76, 90, 220, 221, 222, 223, 224, 226, 227, 228) group by type_id", ql));
        // On a failed query the failure recordset has one row and one field. Reading Fields[1]
        // then throws, and that Type element holds the exception message.
        while (!r.EOF)
        {
          var dt = new XElement("Type");
          try
          {
            dt.Add(new XElement("ID", r.Fields[0].Value.ToString()), new XElement("Count", r.Fields[1].Value.ToString()));
          }
          catch (Exception xe)
          {
            dt.Value = xe.Message;
          }
          dtypec.Add(dt);
          r.MoveNext();
        }
        r.Close();
      }
      catch (Exception xe)
      {
        dtypec.Value = xe.Message;
      }
      dbdata.Add(dtypec);
      var dcomps = new XElement("Computers");
      try
      {
        var r = GetStaticRecordset(cs.Value, @"SELECT SID, NAME, DESCRIPTION FROM COMPUTERS");
        while (!r.EOF)
        {
          var comp = new XElement("Computer");
          try
          {
            comp.Add(new XElement("SID", r.Fields[0].Value), new XElement("Name", r.Fields[1].Value), new XElement("Description", r.Fields[2].Value));
          }
          catch (Exception xe)
          {
            comp.Value = xe.Message;
          }
          dcomps.Add(comp);
          r.MoveNext();
        }
        r.Close();
      }
      catch (Exception xe)
      {
        dcomps.Value = xe.Message;
      }
      dbdata.Add(dcomps);
      var dports = new XElement("Ports");
      try
      {
        var r = GetStaticRecordset(cs.Value, @"SELECT COMPUTERS.SID, DEVICES.PORT_NAME FROM DEVICES INNER JOIN COMPUTERS ON DEVICES.COMPUTER_SID = COMPUTERS.SID GROUP BY COMPUTERS.SID, DEVICES.PORT_NAME HAVING (DEVICES.PORT_NAME IS NOT NULL) ORDER BY COMPUTERS.SID, DEVICES.PORT_NAME");
        while (!r.EOF)
        {
          var port = new XElement("Port");
          try
          {
            port.Add(new XElement("Computer", r.Fields[0].Value), new XElement("PortName", r.Fields[1].Value));
          }
          catch (Exception xe)
          {
            port.Value = xe.Message;
          }
          dports.Add(port);
          r.MoveNext();
        }
        r.Close();
      }
      catch (Exception xe)
      {
        dports.Value = xe.Message;
      }
      dbdata.Add(dports);
      var dtypes = new XElement("Types");
      try
      {
        var r = GetStaticRecordset(cs.Value, @"SELECT ID, TITLE FROM DEVICE_TYPES");
        while (!r.EOF)
        {
          var dt = new XElement("Type");
          try
          {
            // Element names come from the column names. The failure recordset therefore produces a
            // single child named Error holding the query message.
            foreach (ADODB.Field f in r.Fields)
              dt.Add(new XElement(f.Name, f.Value));
          }
          catch (Exception xe)
          {
            dt.Value = xe.Message;
          }
          dtypes.Add(dt);
          r.MoveNext();
        }
        r.Close();
      }
      catch (Exception xe)
      {
        dtypes.Value = xe.Message;
      }
      dbdata.Add(dtypes);
      var ddevs = new XElement("Devices");
      try
      {
        var r = GetStaticRecordset(cs.Value, @"SELECT SID, PARENT_SID, NAME, TYPE_ID, COMPUTER_SID, PORT_NAME, ADDRESS, DESCRIPTION, AUTO_CONNECT, COMMON_PARAMS_DIRTY, PARAM_UPDATE_MODE FROM DEVICES");
        while (!r.EOF)
        {
          var dev = new XElement("Device");
          try
          {
            foreach (ADODB.Field f in r.Fields)
              dev.Add(new XElement(f.Name, f.Value));
          }
          catch (Exception xe)
          {
            dev.Value = xe.Message;
          }
          ddevs.Add(dev);
          r.MoveNext();
        }
        r.Close();
      }
      catch (Exception xe)
      {
        ddevs.Value = xe.Message;
      }
      dbdata.Add(ddevs);
      serv.Add(dbdata);
      if (DeepCheckBox.Checked)
      {
        var online = new XElement("OnlineScan");
        try
        {
          var ports = new XElement("Ports");
          try
          {
            // Reuses the Ports elements already gathered from the database. PortName is split at
            // ':' and the part before it is pinged. A name that is not an IP address, such as
            // COM3, gives False without a ping.
            foreach (var p in dports.Elements())
            {
              var port = new XElement("Port");
              try
              {
                // p's children already have a parent, and LINQ to XML copies an element that has a
                // parent when it is added elsewhere, so the DB Ports section stays intact.
                port.Add(p.Element("Computer"), p.Element("PortName"));
                var act = new XElement("ActiveIP");
                var adr = p.Element("PortName").Value.Split(':')[0];
                IPAddress ipa;
                if (IPAddress.TryParse(adr, out ipa))
                {
                  try
                  {
                    using (Ping ping = new Ping())
                    {
                      PingReply reply = ping.Send(ipa);
                      act.Value = (reply.Status == IPStatus.Success).ToString();
                    }
                  }
                  catch (Exception xe)
                  {
                    act.Value = xe.Message;
                  }
                }
                else
                {
                  act.Value = false.ToString();
                }
                port.Add(act);
              }
              catch (Exception xe)
              {
                port.Value = xe.Message;
              }
              ports.Add(port);
            }
          }
          catch (Exception xe)
          {
            ports.Value = xe.Message;
          }
          online.Add(ports);
          // Module objects are fetched only when the device query returned rows. An error row from
          // that query still counts as a row.
          if (ddevs.HasElements)
          {
            var helper = new FlexConnectionHelper();
            // The client object is tried first. If it is null, the code falls back to the server
            // object with stored credentials, fetches modules through an authenticated handle, and
            // closes that handle afterwards. Modules that fail to load are skipped silently, so
            // the list may be partial or empty.
            var gmod = (IFlexGlobalClientModule)helper.GetClientObject();
            string[] modnames = { "FlexACSModule.FlexACS", "FlexGoalModule.FlexGoal", "FlexGSMModule.FlexGSM", "FlexGUModule.FlexGU", "FlexHodTestModule.FlexHodTest", "FlexITVModule.FlexITV", "FlexPhobosModule.FlexPhobos" };
            var modules = new List<IFlexDeviceModule>();
            if (gmod != null)
              foreach (var m in modnames)
                try { modules.Add(gmod.GetObject(m)); }
                catch { }
            else
            {
              var cred = new FlexCredentials(false);
              var srv = (FlexServerGlobal)helper.GetServerObject(cred.Server);
              var hnd = srv.AuthenticateUser(cred.Login, cred.Password, true);
              foreach (var m in modnames)
                try { modules.Add(srv.GetObject(hnd, m)); }
                catch { }
              srv.CloseHandle(hnd);
            }
            var ptyp = new XElement("ParamTypes");
            try
            {
              var r = GetStaticRecordset(cs.Value, @"SELECT ID, NAME FROM DEVICE_PARAM_TYPES");
              while (!r.EOF)
              {
                var pt = new XElement("ParamType");
                try
                {
                  foreach (ADODB.Field f in r.Fields)
                    pt.Add(new XElement(f.Name, f.Value));
                }
                catch (Exception xe)
                {
                  pt.Value = xe.Message;
                }
                ptyp.Add(pt);
                r.MoveNext();
              }
              r.Close();
            }
            catch (Exception xe)
            {
              ptyp.Value = xe.Message;
            }
            online.Add(ptyp);
            var deval = new XElement("Devices");
            try
            {
              foreach (var d in ddevs.Elements())
              {
                var dev = new XElement("Device");
                try
                {
                  var okay = false;
                  foreach (var m in modules)
                  {
                    // The first module whose IsMyDevice accepts the TYPE_ID reports the state, and
                    // break stops the search. The (int) cast parses the element text, so a missing
                    // or non-numeric TYPE_ID throws and the device holds the message.
                    if (m.IsMyDevice((int)d.Element("TYPE_ID")))
                    {
                      IFlexDeviceStateInfo dinf = m[d.Element("SID").Value];
                      dev.Add(new XElement("SID", d.Element("SID").Value),
                              new XElement("Module", m.strName),
                              new XElement("State", dinf.iStateID),
                              new XElement("Text", dinf.strText));
                      okay = true;
                      break;
                    }
                  }
                  // Devices that no loaded module claims get State 0 and the localized "module not
                  // available" text.
                  if (!okay)
                    dev.Add(new XElement("SID", d.Element("SID").Value),
                            new XElement("State", 0),
                            new XElement("Text", Properties.Resources.ModuleNotAvailableString));
                  // Quote characters inside the SID are doubled (ql + ql) so they stay inside the
                  // literal. The parameter rows are appended after the state elements of the same
                  // Device.
                  var pr = GetStaticRecordset(cs.Value, String.Format(@"SELECT TYPE_ID, PARAM_VALUE FROM DEVICE_PARAMS WHERE (DEVICE_SID = {0}{1}{0})", ql, d.Element("SID").Value.Replace(ql, ql + ql)));
                  while (!pr.EOF)
                  {
                    var par = new XElement("Param");
                    try
                    {
                      foreach (ADODB.Field f in pr.Fields)
                        par.Add(new XElement(f.Name, f.Value));
                    }
                    catch (Exception xe)
                    {
                      par.Value = xe.Message;
                    }
                    dev.Add(par);
                    pr.MoveNext();
                  }
                  pr.Close();
                }
                catch (Exception xe)
                {
                  dev.Value = xe.Message;
                }
                deval.Add(dev);
              }
            }
            catch (Exception xe)
            {
              deval.Value = xe.Message;
            }
            online.Add(deval);
          }
        }
        catch (Exception xe)
        {
          online.Value = xe.Message;
        }
        serv.Add(online);
      }
      data.Add(serv);
    }

    /// <summary>
    /// Reads an HGLOBAL-backed format from a COM data object. The first 4 bytes of the block are an
    /// int length, and len + 4 bytes are copied. The 4-byte prefix is skipped and the rest decoded
    /// as UTF-16. Example: a length of 10 copies 14 bytes and decodes 10 bytes into 5 characters.
    /// Any exception is returned as its message text.
    /// </summary>
    static String ExtractHTML(System.Runtime.InteropServices.ComTypes.IDataObject o)
    {
      try
      {
        FORMATETC f = new FORMATETC();
        f.cfFormat = 13006;
        f.dwAspect = DVASPECT.DVASPECT_CONTENT;
        f.tymed = TYMED.TYMED_HGLOBAL;
        f.lindex = -1;
        f.ptd = IntPtr.Zero;
        STGMEDIUM m = new STGMEDIUM();
        byte[] barr;
        try
        {
          o.GetData(ref f, out m);

          GCHandle ha = new GCHandle();
          try
          {
            ha = GCHandle.Alloc(m.unionmember, GCHandleType.Pinned);
            // The value stored at unionmember is read as the address of the data, and the int
            // stored at that address is the length.
            IntPtr ptr = (IntPtr)Marshal.PtrToStructure(m.unionmember, typeof(IntPtr));

            GCHandle hb = new GCHandle();
            try
            {
              hb = GCHandle.Alloc(ptr, GCHandleType.Pinned);
              int len = (int)Marshal.PtrToStructure(ptr, typeof(int));
              len = len + 4;
              barr = new byte[len];

              Marshal.Copy(ptr, barr, 0, barr.Length);
            }
            finally
            {
              hb.Free();
            }
          }
          finally
          {
            ha.Free();
          }
        }
        finally
        {
          // Runs even when GetData throws, before the outer catch turns the exception into the
          // returned text.
          Marshal.FreeHGlobal(m.unionmember);
        }

        if (null != barr)
          return Encoding.Unicode.GetString(barr.Skip(4).ToArray());
      }
      catch (Exception xe)
      {
        return xe.Message;
      }
      return String.Empty;
    }

    void AddMachineInfo(ComputerInfo ci)
    {
      // Each subsection catches its own errors. A failure is stored as an Error child, or as the
      // element's text, and the remaining subsections still run.
      XElement mach = new XElement("Machine");
      try
      {
        mach.Add(new XElement("Name", Environment.MachineName), new XElement("ProcessorCount", Environment.ProcessorCount));
      }
      catch (Exception xe)
      {
        mach.Add(new XElement("Error", xe.Message));
      }
      XElement procs = new XElement("Processors");
      try
      {
        using (var s = new ManagementObjectSearcher("select * from Win32_Processor"))
        {
          foreach (ManagementObject mo in s.Get())
          {
            // Each processor element is named after its WMI DeviceID, for example CPU0. A DeviceID
            // that is not a valid XML name makes this line throw, and the outer catch then records
            // one Error for all processors.
            XElement proc = new XElement(mo["DeviceID"].ToString());
            try
            {
              proc.Add(new XElement("Name", mo["Name"]), new XElement("NumberOfCores", mo["NumberOfCores"]), new XElement("NumberOfLogicalProcessors", mo["NumberOfLogicalProcessors"]), new XElement("MaxClockSpeed", mo["MaxClockSpeed"]), new XElement("CurrentClockSpeed", mo["CurrentClockSpeed"]), new XElement("LoadPercentage", mo["LoadPercentage"]));
            }
            catch (Exception xe)
            {
              proc.Add(new XElement("Error", xe.Message));
            }
            procs.Add(proc);
          }
        }
      }
      catch (Exception xe)
      {
        procs.Add(new XElement("Error", xe.Message));
      }
      mach.Add(procs);
      XElement mem = new XElement("Memory");
      try
      {
        mem.Add(new XElement("TotalPhysicalMemory", ci.TotalPhysicalMemory), new XElement("AvailablePhysicalMemory", ci.AvailablePhysicalMemory), new XElement("TotalVirtualMemory", ci.TotalVirtualMemory), new XElement("AvailableVirtualMemory", ci.AvailableVirtualMemory));
      }
      catch (Exception xe)
      {
        mem.Add(new XElement("Error", xe.Message));
      }
      mach.Add(mem);
      XElement disks = new XElement("Disks");
      try
      {
        using (var s = new ManagementObjectSearcher("select * from Win32_LogicalDisk"))
        {
          foreach (ManagementObject disk in s.Get())
          {
            // The colon is removed because it cannot appear in an XML element name. For example,
            // drive C: becomes element C.
            XElement drive = new XElement(disk["DeviceID"].ToString().Replace(":", String.Empty));
            try
            {
              drive.Add(new XElement("Name", disk["Name"]), new XElement("DriveType", disk["DriveType"]), new XElement("FileSystem", disk["FileSystem"]), new XElement("Size", disk["Size"]), new XElement("FreeSpace", disk["FreeSpace"]), new XElement("Compressed", disk["Compressed"]), new XElement("VolumeDirty", disk["VolumeDirty"]), new XElement("Status", disk["Status"]));
            }
            catch (Exception xe)
            {
              drive.Add(new XElement("Error", xe.Message));
            }
            disks.Add(drive);
          }
        }
      }
      catch (Exception xe)
      {
        disks.Add(new XElement("Error", xe.Message));
      }
      mach.Add(disks);
      XElement net = new XElement("Network");
      XElement av = new XElement("IsNetworkAvailable");
      try
      {
        av.Value = NetworkInterface.GetIsNetworkAvailable().ToString();
      }
      catch (Exception xe)
      {
        av.Value = xe.Message;
      }
      net.Add(av);
      try
      {
        foreach (NetworkInterface iface in NetworkInterface.GetAllNetworkInterfaces())
        {
          XElement ie = new XElement("Interface");
          try
          {
            ie.Add(new XElement("Name", iface.Name), new XElement("Description", iface.Description), new XElement("Status", iface.OperationalStatus.ToString()));
            IPInterfaceProperties ip = iface.GetIPProperties();
            // Only IPv4 unicast addresses and gateways are recorded. Each address is followed by
            // its IPv4 mask.
            foreach (UnicastIPAddressInformation ua in ip.UnicastAddresses)
              if (ua.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                ie.Add(new XElement("Address", ua.Address.ToString()), new XElement("Mask", ua.IPv4Mask.ToString()));
            foreach (GatewayIPAddressInformation ga in ip.GatewayAddresses)
              if (ga.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                ie.Add(new XElement("Gateway", ga.Address.ToString()));
          }
          catch (Exception xe)
          {
            // Setting Value replaces the children added so far, so a failing interface keeps only
            // the message.
            ie.Value = xe.Message;
          }
          net.Add(ie);
        }
      }
      catch (Exception xe)
      {
        net.Value = xe.Message;
      }
      mach.Add(net);
      data.Add(mach);
    }

    void AddOSInfo(ComputerInfo ci)
    {
      XElement os = new XElement("OS");
      try
      {
        os.Add(new XElement("Platform", Environment.OSVersion.Platform), new XElement("ServicePack", Environment.OSVersion.ServicePack), new XElement("VersionString", Environment.OSVersion.VersionString), new XElement("Is64BitOperatingSystem", Environment.Is64BitOperatingSystem), new XElement("InstalledUICulture", ci.InstalledUICulture), new XElement("OSFullName", ci.OSFullName));
      }
      catch (Exception xe)
      {
        os.Add(new XElement("Error", xe.Message));
      }
      data.Add(os);
    }
    #endregion
    #region Library Functions
    /// <summary>
    /// Возвращает статический набор записей Recordset с обработкой ошибок.
    /// При возникновении ошибки, будет возвращён набор записей Recordset с одним полем Error,
    /// содержащим текст ошибки в одной единственной записи.
    /// </summary>
    /// <param name="connectionstring">Строка подключения к базе данных.</param>
    /// <param name="querytext">Текст запроса SQL.</param>
    /// <returns></returns>
    Recordset GetStaticRecordset(string connectionstring, string querytext)
    {
      ADODB.Connection acon = null;
      ADODB.Recordset ars = null;
      try
      {
        // A new connection is opened for every call, and it is closed before returning on both the
        // success and the failure paths.
        acon = new ADODB.Connection();
        acon.ConnectionString = connectionstring;
        acon.Open();
        try
        {
          ars = new ADODB.Recordset();
          // A client-side static cursor loads all rows locally. Clearing ActiveConnection
          // disconnects the recordset, so it stays readable after acon.Close(). Callers must still
          // Close the returned recordset.
          ars.CursorLocation = ADODB.CursorLocationEnum.adUseClient;
          ars.Open(querytext, acon, ADODB.CursorTypeEnum.adOpenStatic, ADODB.LockTypeEnum.adLockReadOnly, -1 /*adCmdUnspecified*/);
          ars.ActiveConnection = null;
        }
        catch (Exception qex)
        {
          // A query failure is handled here, so the connection is still closed normally below and
          // the caller gets the one-row Error recordset.
          if (ars != null && ars.State != 0) ars.Close();
          ars = new ADODB.Recordset();
          ars.ActiveConnection = null;
          ars.CursorLocation = ADODB.CursorLocationEnum.adUseClient;
          ars.LockType = ADODB.LockTypeEnum.adLockOptimistic;
          // Builds a recordset with no data source: a single 4000-character Unicode field is
          // appended, the recordset is opened empty, and one row holding the message is added.
          ars.Fields.Append("Error", ADODB.DataTypeEnum.adVarWChar, 4000, ADODB.FieldAttributeEnum.adFldUnspecified, System.Reflection.Missing.Value);
          ars.Open(System.Reflection.Missing.Value, System.Reflection.Missing.Value, ADODB.CursorTypeEnum.adOpenUnspecified, ADODB.LockTypeEnum.adLockUnspecified, -1 /*adCmdUnspecified*/);
          ars.AddNew("Error", qex.Message);
        }
        acon.Close();
      }
      catch (Exception ex)
      {
        // Reached when the connection itself fails to open. It closes the connection only if it is
        // still open, then returns the same shape of Error recordset.
        if (acon != null && acon.State != 0) acon.Close();
        ars = new ADODB.Recordset();
        ars.ActiveConnection = null;
        ars.CursorLocation = ADODB.CursorLocationEnum.adUseClient;
        ars.LockType = ADODB.LockTypeEnum.adLockOptimistic;
        ars.Fields.Append("Error", ADODB.DataTypeEnum.adVarWChar, 4000, ADODB.FieldAttributeEnum.adFldUnspecified, System.Reflection.Missing.Value);
        ars.Open(System.Reflection.Missing.Value, System.Reflection.Missing.Value, ADODB.CursorTypeEnum.adOpenUnspecified, ADODB.LockTypeEnum.adLockUnspecified, -1 /*adCmdUnspecified*/);
        ars.AddNew("Error", ex.Message);
      }
      return ars;
    }

    static string ReadRegistryAsString(RegistryHive basekey, string subkey, string valuename)
    {
      string value = String.Empty;
      try
      {
        // On 64-bit Windows the 64-bit registry view is opened explicitly, so native keys are read
        // even from a 32-bit process. Wow6432Node paths can still be named directly.
        using (RegistryKey baseKey = RegistryKey.OpenBaseKey(basekey, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Default))
        {
          using (RegistryKey srvKey = baseKey.OpenSubKey(subkey, false))
          {
            // A missing key makes OpenSubKey return null, and a missing value makes GetValue
            // return null. Either case throws here, and the catch returns the message, so callers
            // never get null.
            value = srvKey.GetValue(valuename).ToString();
            srvKey.Close();
          }
          baseKey.Close();
        }
      }
      catch (Exception ex)
      {
        value = ex.Message;
      }
      return value;
    }
    #endregion
  }
}
