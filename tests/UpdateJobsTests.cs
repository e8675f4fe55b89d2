/*
 * Tests the updater's form by calling its private steps through reflection: downloading the update
 * zip, unpacking the password-protected zip, backing up old files and copying new ones in, and
 * restoring the backup after a failed copy. Tests write into update and backup folders beside the
 * test host and put a notes.txt and a bank folder in the startup folder itself. The download tests
 * run the form's work on their own threads, so a message box shown on failure ends in a timed-out
 * assertion rather than a hung run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;

using ICSharpCode.SharpZipLib.Zip;
using NCREOneProjectUpdate;
using Xunit;

// mainForm works in Application.StartupPath, which is the test host's folder here: each test clears what it makes there.
public class UpdateJobsTests : IDisposable
{
    /// <summary>
    /// The four arguments follow the order the main program uses when it starts the updater:
    /// download URL, zip file name, program to restart and new version.
    /// </summary>
    readonly mainForm form = new mainForm(new[] { "http://127.0.0.1/update.zip", "update.zip", "QuestionBank.exe", "2.0" });
    readonly string update = Path.Combine(Application.StartupPath, "update");
    readonly string backup = Path.Combine(Application.StartupPath, "backup");

    object Call(string method, params object[] args)
    {
        // Looks a non-public instance method up by name only, so the name must be unique;
        // exceptions thrown inside it arrive wrapped in TargetInvocationException.
        return typeof(mainForm).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, args);
    }

    /// 更新包 update/pkg 里有新的 notes.txt 和 bank/q.dat，程序文件夹里有旧的
    string OldAndNewFiles()
    {
        // The same layout is written twice, "new" in the package and "old" in the startup folder,
        // so assertions can tell which copy ended up where.
        string pkg = Path.Combine(update, "pkg");
        foreach (string folder in new[] { pkg, Application.StartupPath })
        {
            Directory.CreateDirectory(Path.Combine(folder, "bank"));
            File.WriteAllText(Path.Combine(folder, "notes.txt"), folder == pkg ? "new" : "old");
            File.WriteAllText(Path.Combine(folder, "bank", "q.dat"), folder == pkg ? "new" : "old");
        }
        return pkg;
    }

    public UpdateJobsTests()
    {
        // Clearing first removes what an earlier run left behind if it stopped before its own
        // Dispose.
        Dispose();
        Directory.CreateDirectory(update);
        Directory.CreateDirectory(backup);
    }

    public void Dispose()
    {
        foreach (string folder in new[] { update, backup, Path.Combine(Application.StartupPath, "bank") })
            if (Directory.Exists(folder))
                Directory.Delete(folder, true);
        // File.Delete does not throw when the file is missing, so this line needs no existence
        // check.
        File.Delete(Path.Combine(Application.StartupPath, "notes.txt"));
    }

    [Fact]
    public void DownloadUpdateZipSavesTheServedFileByteForByte()
    {
        byte[] zip = new byte[300000];
        new Random(7).NextBytes(zip);
        TcpListener server = new TcpListener(IPAddress.Loopback, 0);
        server.Start();
        string url = "http://127.0.0.1:" + ((IPEndPoint)server.LocalEndpoint).Port + "/";
        new Thread(() =>
        {
            using (NetworkStream client = server.AcceptTcpClient().GetStream())
            {
                StreamReader request = new StreamReader(client, Encoding.ASCII);
                // Skips the request headers up to the blank line, then answers a single connection
                // with a minimal response carrying Content-Length and Connection: close.
                while (request.ReadLine() != string.Empty) { }
                byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: " + zip.Length + "\r\nConnection: close\r\n\r\n");
                client.Write(head, 0, head.Length);
                client.Write(zip, 0, zip.Length);
            }
        }) { IsBackground = true }.Start();

        // Paths are passed as null-terminated char arrays to match the method's parameters;
        // running on a background thread lets Join time out if the method stops at a message box.
        Thread download = new Thread(() => Call("DownloadUpdateZip", (url + "update.zip\0").ToCharArray(), "update.zip\0".ToCharArray(), (update + "\0").ToCharArray())) { IsBackground = true };
        download.Start();
        Assert.True(download.Join(30000), "the download stopped at a message box");
        server.Stop();

        Assert.Equal(zip, File.ReadAllBytes(Path.Combine(update, "update.zip")));
    }

    [Fact]
    public void AFailedDownloadClosesTheWindowWithoutStartingTheUpdate()
    {
        //保存文件夹里没有 nodir，下载任务建不起来；窗口在自己的界面线程上运行，它弹出的每个提示框都按确定关掉
        mainForm window = new mainForm(new[] { "http://127.0.0.1/update.zip", "nodir/update.zip", "QuestionBank.exe", "2.0" });
        // The loop polls every 100 ms up to 300 times, about 30 seconds, and answers each new
        // dialog once on its own thread; setting DialogResult closes a modal box.
        Thread ui = new Thread(() => Application.Run(window)) { IsBackground = true };
        ui.Start();
        HashSet<Form> answered = new HashSet<Form>();
        for (int wait = 0; !ui.Join(100); wait++)
        {
            Assert.True(wait < 300, "the update window did not close");
            foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f != window && f.IsHandleCreated).ToArray())
                if (answered.Add(box))
                    box.BeginInvoke(new MethodInvoker(() => box.DialogResult = DialogResult.OK));
        }

        // The label still shows the status from before any download, showing the run stopped
        // before downloading began.
        Label status = (Label)typeof(mainForm).GetField("lb_updateStatus", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(window);
        Assert.Equal("准备下载更新文件", status.Text);
    }

    [Fact]
    public void UnZipFileSetupUnpacksThePasswordZipAndSkipsEntriesOutsideItsFolder()
    {
        string zipFile = Path.Combine(update, "pkg.zip");
        using (ZipOutputStream zip = new ZipOutputStream(File.Create(zipFile)))
        {
            zip.Password = "ZIP_PASSWORD_PLACEHOLDER";
            // The "../outside.txt" entry checks that unpacking skips names that would land outside
            // the target folder.
            foreach (string name in new[] { "notes.txt", "bank/q.dat", "../outside.txt" })
            {
                zip.PutNextEntry(new ZipEntry(name));
                byte[] data = Encoding.UTF8.GetBytes(name);
                zip.Write(data, 0, data.Length);
            }
        }

        // The asserts show the zip unpacks into a folder named after the zip, here update/pkg.
        Call("UnZipFileSetup", zipFile, update);

        Assert.Equal("notes.txt", File.ReadAllText(Path.Combine(update, "pkg", "notes.txt")));
        Assert.Equal("bank/q.dat", File.ReadAllText(Path.Combine(update, "pkg", "bank", "q.dat")));
        Assert.False(File.Exists(Path.Combine(update, "outside.txt")));
    }

    [Fact]
    public void BackupThenReplaceMovesTheOldFileAndFolderAsideAndPutsTheNewOnes()
    {
        string pkg = OldAndNewFiles();

        Call("BackupOldFiles", pkg);
        Assert.True((bool)Call("FilesMove", pkg, Application.StartupPath));

        Assert.Equal("old", File.ReadAllText(Path.Combine(backup, "notes.txt")));
        Assert.Equal("old", File.ReadAllText(Path.Combine(backup, "bank", "q.dat")));
        Assert.Equal("new", File.ReadAllText(Path.Combine(Application.StartupPath, "notes.txt")));
        Assert.Equal("new", File.ReadAllText(Path.Combine(Application.StartupPath, "bank", "q.dat")));
    }

    [Fact]
    public void AFailingCopyInAFolderIsUndoneByCopyingTheBackupBack()
    {
        string pkg = OldAndNewFiles();

        // Holding q.dat open with read-only sharing makes overwriting it fail, so FilesMove
        // returns false; notes.txt may already be replaced by then, and copying the backup back
        // after the handle closes restores both files.
        using (new FileStream(Path.Combine(Application.StartupPath, "bank", "q.dat"), FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            Call("BackupOldFiles", pkg);
            Assert.False((bool)Call("FilesMove", pkg, Application.StartupPath));
        }
        Assert.True((bool)Call("FilesMove", backup, Application.StartupPath));

        Assert.Equal("old", File.ReadAllText(Path.Combine(Application.StartupPath, "notes.txt")));
        Assert.Equal("old", File.ReadAllText(Path.Combine(Application.StartupPath, "bank", "q.dat")));
    }
}
