/*
 * Drives the shown MainForm through its message loop with TestSupport.Run, while the timer of
 * TestSupport.Answer presses the buttons of the dialogs it opens. The cases cover the window's
 * texts, a confirmed deep collection saved to an .opc file that Decrypt reads back, a save that
 * fails, a refused confirmation with a cancelled save, and a second click that stops a running
 * collection. Each said list holds, in order, the texts of the message boxes that were answered;
 * file dialogs add nothing to it.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using CollectConfig.Properties;
using Xunit;

namespace CollectConfig.Tests
{
  public class FormTests
  {
    [Fact]
    public void WindowOpensWithItsTextsAndIcon()
    {
      using (var form = new MainForm())
      {
        Assert.Equal("Сбор данных", form.Text);
        Assert.Equal(Resources.CollectString, TestSupport.Field<Button>(form, "CollectButton").Text);
        Assert.Contains(".opc", TestSupport.Field<RichTextBox>(form, "richTextBox1").Text);
        Assert.NotNull(form.Icon);
      }
    }

    static byte[] Decrypt(string path)
    {
      // Reverses the saved file's encoding: Base64 text, then AES in ECB mode with PKCS7 padding
      // under a 256-bit key, which is the SHA-256 hash of the UTF-8 passphrase.
      using (var aes = new AesManaged { Mode = CipherMode.ECB, Padding = PaddingMode.PKCS7 })
      {
        aes.Key = new SHA256Managed().ComputeHash(Encoding.UTF8.GetBytes("ENCRYPTION_PASSPHRASE_PLACEHOLDER"));
        var cipher = Convert.FromBase64String(File.ReadAllText(path));
        return aes.CreateDecryptor().TransformFinalBlock(cipher, 0, cipher.Length);
      }
    }

    [Fact]
    public void ConfirmedExtendedCollectionIsSavedEncryptedWithOnlineScan()
    {
      var path = Path.Combine(Path.GetTempPath(), "collect-test.opc");
      File.Delete(path);
      TestSupport.FillDatabase();
      var form = new MainForm();
      // Yes confirms the deep collection, the file dialog gets the path and Save, and OK closes
      // the saved message.
      var said = TestSupport.Answer("Yes", path + "|Save", "OK");
      TestSupport.Run(form, delegate
      {
        TestSupport.Field<CheckBox>(form, "DeepCheckBox").Checked = true;
        TestSupport.Field<Button>(form, "CollectButton").PerformClick();
      }, () => false);
      Assert.Equal(new[] { Resources.DeepCollectWarningString, Resources.DataSavedString }, said);
      var plain = Decrypt(path);
      // The plaintext starts with four bytes giving, as an Int32 in the machine's byte order, the
      // length of the UTF-8 XML after them: a 1000-byte plaintext starts with 996.
      Assert.Equal(plain.Length - 4, BitConverter.ToInt32(plain, 0));
      var data = XElement.Parse(Encoding.UTF8.GetString(plain, 4, plain.Length - 4));
      Assert.Equal("Data", data.Name.LocalName);
      Assert.NotNull(data.Element("CollectVersion"));
      Assert.NotNull(data.Element("OS"));
      Assert.NotNull(data.Element("Machine"));
      Assert.NotNull(data.Element("Server").Element("OnlineScan").Element("Devices"));
    }

    [Fact]
    public void SaveErrorIsReportedAndWritesNothing()
    {
      // Linux lets no file be created in /proc, so the save must fail.
      const string path = "/proc/collect-test.opc";
      var form = new MainForm();
      var said = TestSupport.Answer(path + "|Save", "OK");
      TestSupport.Run(form, () => TestSupport.Field<Button>(form, "CollectButton").PerformClick(), () => false);
      Assert.Single(said);
      // The message is SaveErrorString, a newline, then a non-empty detail.
      Assert.StartsWith(Resources.SaveErrorString + "\n", said[0]);
      Assert.True(said[0].Length > Resources.SaveErrorString.Length + 1);
      Assert.False(File.Exists(path));
    }

    [Fact]
    public void RefusedConfirmationUnticksAndCancelledSaveResetsTheForm()
    {
      var form = new MainForm();
      // No refuses the deep-collection warning; Cancel closes the save dialog.
      var said = TestSupport.Answer("No", "Cancel");
      var deep = TestSupport.Field<CheckBox>(form, "DeepCheckBox");
      var ticked = true;
      TestSupport.Run(form, delegate
      {
        deep.Checked = true;
        // Setting Checked shows the warning modally, so the refusal has unticked the box before
        // this line reads it.
        ticked = deep.Checked;
        TestSupport.Field<Button>(form, "CollectButton").PerformClick();
      }, () => TestSupport.Field<Thread>(form, "collector") == null);
      Assert.False(ticked);
      Assert.Equal(new[] { Resources.DeepCollectWarningString }, said);
      Assert.Equal(Resources.CollectString, TestSupport.Field<Button>(form, "CollectButton").Text);
      Assert.Equal(ProgressBarStyle.Blocks, TestSupport.Field<ProgressBar>(form, "progressBar1").Style);
    }

    [Fact]
    public void SecondClickInterruptsTheCollection()
    {
      var form = new MainForm();
      Thread worker = null;
      string collecting = null;
      // Mono reads the registry under a lock on its KeyHandler type: holding it, the collection waits at its
      // first registry read, so the second click comes while the collection runs and before it saves.
      lock (typeof(Microsoft.Win32.Registry).Assembly.GetType("Microsoft.Win32.KeyHandler"))
        TestSupport.Run(form, delegate
        {
          var button = TestSupport.Field<Button>(form, "CollectButton");
          // The first click starts the collector thread and turns the button into the interrupt
          // button; the thread then blocks on the held lock.
          button.PerformClick();
          collecting = button.Text;
          worker = TestSupport.Field<Thread>(form, "collector");
          // Waits at most five seconds for the worker to be blocked, so the second click surely
          // comes before any save.
          SpinWait.SpinUntil(() => (worker.ThreadState & ThreadState.WaitSleepJoin) != 0, 5000);
          button.PerformClick();
        }, () => true);
      Assert.Equal(Resources.InterruptString, collecting);
      // The lock is released once the form has closed. The interrupted thread must then end within
      // five seconds, and the form must have cleared its field and reset its button and progress
      // bar.
      Assert.True(worker.Join(5000));
      Assert.Null(TestSupport.Field<Thread>(form, "collector"));
      Assert.Equal(Resources.CollectString, TestSupport.Field<Button>(form, "CollectButton").Text);
      var progress = TestSupport.Field<ProgressBar>(form, "progressBar1");
      Assert.Equal(progress.Minimum, progress.Value);
      Assert.Equal(ProgressBarStyle.Blocks, progress.Style);
    }
  }
}
