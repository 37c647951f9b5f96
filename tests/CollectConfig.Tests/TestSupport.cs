/*
 * Gives the tests access to MainForm's private fields and methods by reflection, runs its message
 * loop, and answers its dialogs with a timer that ticks inside whichever modal loop is running. It
 * also sets registry values for the length of an action and puts the old ones back afterwards. It
 * writes the server's tables through ODBC with the same connection string the collector reads. The
 * registry and the database are shared by every test, so the assembly attribute runs the tests one
 * at a time.
 */
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Linq;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CollectConfig.Tests
{
  /// <summary>The form as Program creates it, its private parts, and the registry and database it reads.</summary>
  static class TestSupport
  {
    /// <summary>
    /// Full path with its hive name, as Registry.GetValue and SetValue take it; SetValue below
    /// strips the hive to open the key under HKEY_LOCAL_MACHINE.
    /// </summary>
    internal const string IxtalorKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Ixtalor";

    internal static T Field<T>(object o, string name)
    {
      // Only instance fields declared on the object's own type are found; an unknown name gives
      // null from GetField and so a NullReferenceException here.
      return (T)o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(o);
    }

    internal static void Call(object o, string method, params object[] args)
    {
      // An exception thrown by the method reaches the caller wrapped in a
      // TargetInvocationException.
      o.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(o, args);
    }

    /// <summary>
    /// Presses in turn the named buttons of the dialogs that open ("path|Save" first types the path as the file name)
    /// and gives the texts of the messages it answered.
    /// </summary>
    internal static List<string> Answer(params string[] presses)
    {
      var said = new List<string>();
      var queue = new Queue<string>(presses);
      // A Windows Forms timer ticks on the thread that runs the message loop, including the loop
      // of a modal dialog, so it can press buttons while ShowDialog or MessageBox.Show is waiting.
      var timer = new Timer { Interval = 200 };
      timer.Tick += delegate
      {
        // The list is copied because pressing a button closes its dialog and changes OpenForms. A
        // dialog without a button named by the next press is left for a later tick, so each press
        // waits until its dialog has opened.
        foreach (var dialog in Application.OpenForms.Cast<Form>().Where(f => !(f is MainForm)).ToList())
        {
          var press = queue.Count > 0 ? queue.Peek().Split('|') : new string[0];
          var button = Controls(dialog).OfType<Button>().FirstOrDefault(b => press.Length > 0 && b.Text == press.Last());
          if (button == null)
            continue;
          if (press.Length > 1)
            Controls(dialog).OfType<ComboBox>().First(c => c.Text == "ConfigData").Text = press[0];
          // Message boxes keep their text in a private msgbox_text field; file dialogs have none,
          // so they add nothing to said.
          var text = dialog.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic);
          if (text != null)
            said.Add((string)text.GetValue(dialog));
          // Dequeued before the click, because the click may open the next dialog and run its
          // loop, whose ticks must already see the next press.
          queue.Dequeue();
          button.PerformClick();
        }
        // With no presses left the timer stops; said keeps filling as dialogs are answered, so
        // callers read it after the form has run.
        if (queue.Count == 0)
          timer.Dispose();
      };
      timer.Start();
      return said;
    }

    static IEnumerable<Control> Controls(Control parent)
    {
      // Depth first: each control is followed by all its descendants.
      foreach (Control c in parent.Controls)
        foreach (var d in new[] { c }.Concat(Controls(c)))
          yield return d;
    }

    /// <summary>Shows the form, runs start when it is shown, and closes it once done holds.</summary>
    internal static void Run(MainForm form, Action start, Func<bool> done)
    {
      var timer = new Timer { Interval = 200 };
      timer.Tick += delegate
      {
        if (done())
          form.Close();
      };
      // The timer starts only after start returns, so done is first polled 200 ms after that;
      // start runs on the UI thread, and any dialog it opens runs its own loop there.
      form.Shown += delegate
      {
        start();
        timer.Start();
      };
      // Blocks until the form closes, whether done closed it or the form closed itself.
      Application.Run(form);
      timer.Dispose();
    }

    /// <summary>Runs AddIxtalorInfo on a new form and returns its Server element.</summary>
    internal static XElement CollectServer(Action<MainForm> prepare = null)
    {
      // The form is never shown: AddIxtalorInfo runs on the calling thread, after prepare has set
      // up the form.
      using (var form = new MainForm())
      {
        if (prepare != null)
          prepare(form);
        Call(form, "AddIxtalorInfo");
        return Field<XElement>(form, "data").Element("Server");
      }
    }

    /// <summary>Sets registry values (null deletes) for the action, then puts the old ones back.</summary>
    internal static void WithRegistry(Action action, params string[] keyNameValue)
    {
      // Arguments are key, name, value triples, and integer division ignores one or two trailing
      // strings. For example, (K, ConnectionString, null, B, ConnectionString, x) deletes K's
      // value and sets B's. Afterwards K's old string comes back, and B's value is deleted if it
      // had none.
      var old = new object[keyNameValue.Length / 3];
      for (int i = 0; i < old.Length; i++)
        old[i] = SetValue(keyNameValue[3 * i], keyNameValue[3 * i + 1], keyNameValue[3 * i + 2]);
      try
      {
        action();
      }
      finally
      {
        // In finally, so the registry is put back even when an assertion in the action fails.
        for (int i = 0; i < old.Length; i++)
          SetValue(keyNameValue[3 * i], keyNameValue[3 * i + 1], old[i]);
      }
    }

    static object SetValue(string key, string name, object value)
    {
      // The old value is returned for the caller to put back; null stands for a value that was
      // absent.
      var old = Registry.GetValue(key, name, null);
      // Registry.SetValue creates the key if it does not exist. A null value deletes the name only
      // when it is present, since DeleteValue throws for a missing one; the key path must be under
      // HKEY_LOCAL_MACHINE.
      if (value != null)
        Registry.SetValue(key, name, value);
      else if (old != null)
        using (var k = Registry.LocalMachine.OpenSubKey(key.Substring(key.IndexOf('\\') + 1), true))
          k.DeleteValue(name);
      return old;
    }

    /// <summary>Runs SQL statements on the server's database, through the registry's connection string.</summary>
    internal static void Sql(params string[] statements)
    {
      var csb = new OdbcConnectionStringBuilder((string)Registry.GetValue(IxtalorKey, "ConnectionString", null));
      // Provider is an OLE DB keyword that the ODBC driver does not take, and the ADODB stub drops
      // it the same way, so both reach the same database.
      csb.Remove("Provider");
      using (var con = new OdbcConnection(csb.ConnectionString))
      {
        con.Open();
        // Statements run in order on one connection without a transaction: a failing one throws
        // and leaves the earlier ones done.
        foreach (var s in statements)
          using (var cmd = new OdbcCommand(s, con))
            cmd.ExecuteNonQuery();
      }
    }

    internal static void ClearDatabase()
    {
      Sql("DELETE FROM CUSTOM_PARAMS", "DELETE FROM EVENTS", "DELETE FROM USERS", "DELETE FROM COMPUTERS", "DELETE FROM DEVICE_TYPES",
          "DELETE FROM DEVICES", "DELETE FROM DEVICE_PARAM_TYPES", "DELETE FROM DEVICE_PARAMS");
    }

    /// <summary>Rows of every table: one computer with a loopback port and a serial port, two devices with parameters.</summary>
    internal static void FillDatabase()
    {
      ClearDatabase();
      Sql("INSERT INTO CUSTOM_PARAMS VALUES ('DB_VERSION', '7.3.1')",
          "INSERT INTO EVENTS () VALUES (), (), ()",
          "INSERT INTO USERS () VALUES (), ()",
          "INSERT INTO COMPUTERS VALUES ('C1', 'Office', 'Main office')",
          "INSERT INTO DEVICE_TYPES VALUES (6, 'Controller'), (7, 'Reader')",
          "INSERT INTO DEVICES VALUES ('D1', NULL, 'Gate', 6, 'C1', '127.0.0.1:5000', '1', 'Gate controller', 1, 0, 0)," +
          " ('D2', NULL, 'Door', 7, 'C1', 'COM3', '2', NULL, 0, 0, 1)",
          "INSERT INTO DEVICE_PARAM_TYPES VALUES (1, 'Timeout'), (2, 'Mode')",
          "INSERT INTO DEVICE_PARAMS VALUES ('D1', 1, '30'), ('D1', 2, 'auto'), ('D2', 1, '15')");
    }
  }
}
