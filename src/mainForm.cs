/*
 * Downloads an update archive with a native download library, unpacks it and copies its contents
 * over the program's startup directory. On load the form creates the update and backup folders and
 * builds the progress delegate, then starts DownloadUpdateZip on a thread-pool thread through
 * BeginInvoke. DownloadUpdateZip polls the library and pushes progress to the form through
 * Control.Invoke. CallWhenDownloadComplete then runs on that worker thread to extract, back up,
 * copy and write the new version number, restoring from the backup folder if copying fails. The
 * isUpdateDone flag is shared with FormClosing so that the final close after a successful update
 * skips the exit confirmation.
 */
using System;
using System.IO;
using System.Xml.Linq;
using System.Threading;
using System.Diagnostics;
using System.Configuration;
using System.Windows.Forms;

using ICSharpCode.SharpZipLib.Zip;

using System.Runtime.InteropServices;

namespace NCREOneProjectUpdate
{
    /// <summary>
    /// Signature of DownloadUpdateZip, declared so the download can be started asynchronously with
    /// BeginInvoke and finished with EndInvoke.
    /// </summary>
    delegate bool DownloadDel(char[] url, char[] saveName, char[] savePath);
    /// <summary>
    /// Used to marshal label text and progress values onto the UI thread through Control.Invoke;
    /// the returned string is not used by callers.
    /// </summary>
    delegate string ControlTextDel(string text);

    public partial class mainForm : Form
    {
        /// <summary>
        /// Native download API. InitXLDownload must succeed before a task is created, and
        /// DeleteXLTask and UnInitXLDownload are called after the download finishes.
        /// </summary>
        [DllImport("ThunderDownloadingDll.dll")]
        static extern bool InitXLDownload();
        /// <summary>
        /// Takes pointers to null-terminated UTF-16 buffers that DownloadUpdateZip builds in
        /// unmanaged memory.
        /// </summary>
        [DllImport("ThunderDownloadingDll.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        static extern bool CreateAndStartXLTask(IntPtr taskUrl, IntPtr fileName, IntPtr savePath);
        /// <summary>
        /// Fills in total size, completed fraction and current speed; DownloadUpdateZip polls it
        /// every half second.
        /// </summary>
        [DllImport("ThunderDownloadingDll.dll")]
        static extern bool QureyXLTaskInfo(ref Int64 totalSize, ref float percent, ref int speed);
        [DllImport("ThunderDownloadingDll.dll")]
        static extern bool DeleteXLTask();
        [DllImport("ThunderDownloadingDll.dll")]
        static extern bool UnInitXLDownload();

        public mainForm()
        {
            InitializeComponent();

            this.StartPosition = FormStartPosition.CenterScreen;
        }

        string downFileUrl;                     //下载文件地址
        string saveFileName;                    //保存文件的文件名
        string saveFilePath;                    //保存文件的路径
        string mainProcessName;                 //主进程程序名
        bool isUpdateDone;                      //标记是否更新完成
        private string serverVersion;           //获取的最新版本号

        /// <summary>
        /// Arguments are positional: 0 download URL, 1 archive file name, 2 main program to
        /// restart, 3 version to record. The archive is saved under the startup directory in the
        /// folder named by the updateFolderName setting.
        /// </summary>
        public mainForm(string[] args)
            : this()
        {
            this.downFileUrl = args[0];
            this.saveFileName = args[1];
            this.mainProcessName = args[2];
            this.serverVersion = args[3];

            this.isUpdateDone = false;
            this.saveFilePath = Path.Combine(Application.StartupPath, ConfigurationManager.AppSettings["updateFolderName"]);
           
        }

        #region 创建更新任务
        private void InitUpdateWork()
        {
            //调用非托管DLL是参数需要数值直接内存拷贝，需在字符串后添加\0
            char[] url = (this.downFileUrl + "\0").ToCharArray();
            // For example, "pack.zip" becomes 9 chars including the terminator, which is 18 bytes
            // once copied.
            char[] name = (this.saveFileName + "\0").ToCharArray();
            char[] path = (this.saveFilePath + "\0").ToCharArray();

            // The folder is emptied first so that an archive or extracted files from an earlier
            // run cannot mix with this download. This throws if the folder is missing, which is
            // why mainForm_Load creates it first.
            ClearAppointedDirectoryFiles(this.saveFilePath);                                 //清空保存文件夹
            DownloadDel del = DownloadUpdateZip;                                                      //异步下载更新文件
            AsyncCallback callBack = CallWhenDownloadComplete;
            // Runs DownloadUpdateZip on a thread-pool thread; CallWhenDownloadComplete is invoked
            // on that worker thread once it returns.
            del.BeginInvoke(url, name, path, callBack, null);
        }

        /// <summary>
        /// 清空指定文件夹下的所有文件
        /// </summary>
        /// <param name="path">指定文件夹路径</param>
        private void ClearAppointedDirectoryFiles(string path)
        {
            // Only top-level entries are listed, and subfolders are removed recursively, so the
            // folder itself remains but empty.
            string[] files = Directory.GetFileSystemEntries(path);

            foreach (string item in files)
            {
                if (Directory.Exists(item))                 //如果是文件夹
                    Directory.Delete(item, true);
                else                                        //如果是文件
                    File.Delete(item);
            }
        }

        /// <summary>
        /// 当文件下载完成时，对文件进行解压、替换等操作
        /// </summary>
        /// <param name="result"></param>
        private void CallWhenDownloadComplete(IAsyncResult result)
        {
            // The original delegate is needed for EndInvoke, which yields DownloadUpdateZip's bool
            // or rethrows its exception.
            DownloadDel del = ((System.Runtime.Remoting.Messaging.AsyncResult)result).AsyncDelegate as DownloadDel;
            if (!del.EndInvoke(result))                             //下载失败则不再更新
            {
                // Close is marshalled to the UI thread; since isUpdateDone is still false,
                // FormClosing asks the user to confirm.
                this.Invoke(new MethodInvoker(this.Close));
                return;
            }

            // This callback runs on the worker thread, so the Invoke branch is the one normally
            // taken.
            if (this.lb_updateStatus.InvokeRequired)
            {
                ControlTextDel controlText = (text) => { return this.lb_updateStatus.Text = text; };
                this.lb_updateStatus.Invoke(controlText, "更新文件下载完成，开始更新");
            }
            else
            {
                this.lb_updateStatus.Text = "更新文件下载完成，开始更新";
            }

            Thread.Sleep(500);

            //解压更新文件
            string updateZipFileName = Path.Combine(this.saveFilePath, this.saveFileName);
            // Any extraction error aborts the update; partial output in the update folder is
            // removed by the next run's clearing step.
            try
            {
                //解压
                UnZipFileSetup(updateZipFileName, this.saveFilePath);
            }
            catch (Exception)
            {
                MessageBox.Show("解压更新文件出错，请稍后重试");
                this.Invoke(new MethodInvoker(this.Close));
                return;
            }

            if (this.lb_updateStatus.InvokeRequired)
            {
                ControlTextDel controlText = (text) => { return this.lb_updateStatus.Text = text; };
                this.lb_updateStatus.Invoke(controlText, "更新文件解压完成，正在替换");
            }
            else
            {
                this.lb_updateStatus.Text = "更新文件解压完成，正在替换";
            }

            //备份现有文件
            //确定解压文件夹，更新版本存放在应该存放在自身更新zip名对应的文件夹下
            string filePath = Path.Combine(this.saveFilePath, Path.GetFileNameWithoutExtension(updateZipFileName));
            //优先清空备份文件夹下的所有文件（一定是之前临时产生的备份）
            ClearAppointedDirectoryFiles(Path.Combine(Application.StartupPath, ConfigurationManager.AppSettings["backupFolderName"]));
            //生成需要备份的文件
            BackupOldFiles(filePath);

            //移动文件覆盖更新
            if (FilesMove(filePath, Application.StartupPath))
            {
                //更新软件版本
                XDocument versionXml = XDocument.Load(ConfigurationManager.AppSettings["versionFile"]);
                // Writes serverVersion into the NO attribute of the root's Version element in the
                // file named by the versionFile setting.
                versionXml.Root.Element("Version").SetAttributeValue("NO", serverVersion);
                versionXml.Save(ConfigurationManager.AppSettings["versionFile"]);

                // Set before the final Close so FormClosing lets the form close without asking.
                isUpdateDone = true;

                if (this.lb_updateStatus.InvokeRequired)
                {
                    ControlTextDel controlText = (text) => { return this.lb_updateStatus.Text = text; };
                    this.lb_updateStatus.Invoke(controlText, "更新文件替换完成");
                }
                else
                {
                    this.lb_updateStatus.Text = "更新文件替换完成";
                }

                // The download loop caps the display at 90%, so 100% is shown only after
                // replacement succeeds.
                if (this.lb_percent.InvokeRequired)
                {
                    ControlTextDel controlText = (text) => { return this.lb_percent.Text = text; };
                    this.lb_percent.Invoke(controlText, "100%");
                }

                if (this.progressBar_download.InvokeRequired)
                {
                    // progressDel parses the text, so "100" fills the bar.
                    this.progressBar_download.Invoke(progressDel, "100");
                }

                //提示重启
                if (MessageBox.Show("更新完成，是否重启题库软件", "提示", MessageBoxButtons.YesNo) == DialogResult.Yes)
                {
                    // Starts the program named by the third command-line argument.
                    Process.Start(this.mainProcessName);
                }
            }
            else
            {
                //如果替换文件出错，则尝试还原备份文件，并提示用户稍后重试
                FilesMove(Path.Combine(Application.StartupPath, ConfigurationManager.AppSettings["backupFolderName"]), Application.StartupPath);
                // Reached when a copy inside FilesMove threw; the line above copies the backed-up
                // files back over the startup directory first.
                MessageBox.Show("替换更新文件出错，请稍后重试");
            }

            // Closes on both success and failure; only an unfinished update triggers the
            // confirmation prompt.
            this.Invoke(new MethodInvoker(this.Close));
        }

        /// <summary>
        /// 拷贝文件夹
        /// </summary>
        /// <param name="floderName">被拷贝的文件夹名（含路径）</param>
        /// <param name="destPath">目标文件夹名（含路径）</param>
        private void CopyFloder(string floderName, string destPath)
        {
            // Recreates the source folder under destPath, e.g. CopyFloder(@"C:\App\data",
            // @"C:\App\backup") yields C:\App\backup\data. File.Copy does not overwrite, which is
            // one reason the backup folder is cleared before BackupOldFiles runs.
            DirectoryInfo info = Directory.CreateDirectory(Path.Combine(destPath, Path.GetFileName(floderName)));

            string[] files = Directory.GetFileSystemEntries(floderName);
            foreach (string item in files)
            {
                if (Directory.Exists(item))                         //递归复制文件夹
                    this.CopyFloder(item, info.FullName);
                else                                                //复制文件
                    File.Copy(item, Path.Combine(info.FullName, Path.GetFileName(item)));
            }
        }

        /// <summary>
        /// 备份文件或文件夹（将原文件移动至备份文件夹）
        /// </summary>
        /// <param name="fileName">指定需要备份的文件或文件夹</param>
        private void BackupOldFiles(string fileName)
        {
            // The extracted update folder decides what gets backed up: each of its top-level names
            // is looked up in the startup directory. Matching files are moved into the backup
            // folder, matching folders are copied whole, and names with no counterpart are
            // skipped.
            string[] files = Directory.GetFileSystemEntries(fileName);
            string[] names = new string[files.Length];
            int index = 0;
            foreach (string s in files)
                names[index++] = Path.GetFileName(s);

            foreach (string item in names)
            {
                string tmpPath = Path.Combine(Application.StartupPath, item);
                //如果是文件夹
                if (Directory.Exists(tmpPath))
                {
                    CopyFloder(tmpPath, Path.Combine(Application.StartupPath,
                                                    ConfigurationManager.AppSettings["backupFolderName"]));
                }
                //如果是文件
                else if (File.Exists(tmpPath))
                {
                    File.Move(tmpPath, Path.Combine(Application.StartupPath,
                                                    ConfigurationManager.AppSettings["backupFolderName"], item));
                }
            }
        }


        /// <summary>
        /// Recursively copies every file from source to destination, overwriting same-named files
        /// and leaving the source in place. It returns false at the first exception, including one
        /// from a nested call, and files already copied stay copied.
        /// </summary>
        private bool FilesMove(string sourceDirectoryName, string destDirectoryName)
        {
            try
            {
                string[] pathArr = Directory.GetFileSystemEntries(sourceDirectoryName);

                foreach (string path in pathArr)
                {
                    if (Directory.Exists(path))
                    {
                        //如果是文件夹，则递归
                        if (!FilesMove(path, Path.Combine(destDirectoryName, Path.GetFileName(path))))
                            return false;
                        // A folder entry is fully handled by the recursive call, so the file copy
                        // below is skipped.
                        continue;
                    }

                    //判断目标文件夹是否存在，不存在则创建
                    Directory.CreateDirectory(destDirectoryName);
                    //否则移动文件，覆盖目标文件夹下的同名文件
                    File.Copy(path, Path.Combine(destDirectoryName, Path.GetFileName(path)), true);
                }
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// 利用迅雷下载模块下载更新文件
        /// </summary>
        /// <param name="downloadUrl">下载url</param>
        /// <param name="saveFileName">保存文件名</param>
        /// <param name="saveFilePath">保存文件路径</param>
        /// <returns>是否下载完成</returns>
        private bool DownloadUpdateZip(char[] downloadUrl, char[] saveFileName, char[] saveFilePath)
        {
            // Runs on the worker thread. Each failure path shows a message and returns false,
            // which makes the completion callback close the form.
            try
            {
                if (!InitXLDownload())
                {
                    MessageBox.Show("下载器初始化失败，请重启软件");
                    return false;
                }
            }
            catch (Exception)
            {
                MessageBox.Show("下载器初始化异常，请稍后重试");
                return false;
            }

            //调用非托管dll函数需要用内存拷贝的方式传递数值
            IntPtr url = Marshal.AllocHGlobal(sizeof(char) * downloadUrl.Length);
            // Each buffer holds sizeof(char) = 2 bytes per character, including the terminator
            // appended in InitUpdateWork.
            Marshal.Copy(downloadUrl, 0, url, downloadUrl.Length);
            IntPtr fileName = Marshal.AllocHGlobal(sizeof(char) * saveFileName.Length);
            Marshal.Copy(saveFileName, 0, fileName, saveFileName.Length);
            IntPtr filePath = Marshal.AllocHGlobal(sizeof(char) * saveFilePath.Length);
            Marshal.Copy(saveFilePath, 0, filePath, saveFilePath.Length);
            try
            {
                if (!CreateAndStartXLTask(url, fileName, filePath))
                {
                    MessageBox.Show("创建更新任务失败，请重启软件");
                    return false;
                }
            }
            catch (Exception)
            {
                MessageBox.Show("创建或启动更新任务出现异常，请稍后重试");
                return false;
            }

            // Status label text changes are marshalled to the UI thread when called off it.
            if (this.lb_updateStatus.InvokeRequired)
            {
                ControlTextDel controlText = (text) => { return this.lb_updateStatus.Text = text; };
                this.lb_updateStatus.Invoke(controlText, "正在下载更新文件");
            }
            else
            {
                this.lb_updateStatus.Text = "正在下载更新文件";
            }

            Int64 totalSize = 0;
            float percent = 0.0f;
            int speed = 0;
            // Counts consecutive polls reporting zero speed; any nonzero speed resets it.
            int no_info_times = 0;          //记录速度为0的次数
            do
            {
                // Polling interval: each pass waits 500 ms before querying.
                Thread.Sleep(500);

                QureyXLTaskInfo(ref totalSize, ref percent, ref speed);
                if (speed == 0)             //速度为0计数
                    no_info_times++;
                else
                    no_info_times = 0;

                // 60 polls × 500 ms gives 30 seconds without progress before the timeout message
                // and the request to exit.
                if (no_info_times == 60)    //网络超时30秒提示用户
                {
                    no_info_times = 0;
                    MessageBox.Show("下载任务超时，请检查网络连接");
                    Application.Exit();
                }

                // percent is a fraction from 0 to 1. Progress is shown only once it rounds above
                // 0.0 percent, e.g. 0.0004 gives 0.04, which rounds to 0.0 and is skipped.
                if (Math.Round(percent * 100, 1) > 0)
                {
                    if (this.progressBar_download.InvokeRequired)
                    {
                        // The fraction is scaled to 90, leaving the last part of the bar for
                        // extraction and replacement, e.g. 0.5 sets the bar to 45.
                        this.progressBar_download.Invoke(progressDel, Math.Round((percent * 90), 0) + "");
                    }

                    if (this.lb_percent.InvokeRequired)
                    {
                        ControlTextDel controlText = (text) => { return this.lb_percent.Text = text; };
                        // One decimal is kept for the label, e.g. 0.25 × 90 shows "22.5%".
                        this.lb_percent.Invoke(controlText, string.Format("{0}%", Math.Round((percent * 90), 1)));
                    }
                }

            } while (percent != 1);

            //下载完毕删除下载任务
            DeleteXLTask();

            // The unmanaged string buffers are released only after the task has been deleted.
            Marshal.FreeHGlobal(url);
            Marshal.FreeHGlobal(fileName);
            Marshal.FreeHGlobal(filePath);
            //卸载迅雷下载组件
            UnInitXLDownload();
            return true;
        }
        #endregion

        #region 事件处理
        private void mainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Closing before isUpdateDone is set, including closes triggered by the worker thread,
            // asks for confirmation; Cancel keeps the form open.
            if (!isUpdateDone)
            {
                if (MessageBox.Show("更新任务还未完成，确认退出？", "提示", MessageBoxButtons.OKCancel) == DialogResult.Cancel)
                    e.Cancel = true;
            }
        }

        #region 进度委托
        ControlTextDel setTextDel;
        /// <summary>
        /// Assigned in mainForm_Load before the download starts, because the worker thread calls it
        /// to set the progress bar.
        /// </summary>
        ControlTextDel progressDel;
        #endregion

        private void mainForm_Load(object sender, EventArgs e)
        {
            //进度委托
            progressDel = (text) =>
                {
                    // The text is a whole number such as "45" or "100", within the progress bar's
                    // default 0–100 range.
                    this.progressBar_download.Value = Convert.ToInt32(text);
                    return "";
                };

            //获取更新文件路径
            string updateFilePath = Path.Combine(Application.StartupPath, ConfigurationManager.AppSettings["updateFolderName"]);
            //需要先判断文件夹是否存在，不存在则创建
            string backupFilePath = Path.Combine(Application.StartupPath, ConfigurationManager.AppSettings["backupFolderName"]);

            // Both folders must exist before InitUpdateWork and the completion callback clear
            // them, because listing a missing folder throws.
            if (!Directory.Exists(updateFilePath))
                Directory.CreateDirectory(updateFilePath);
            if (!Directory.Exists(backupFilePath))
                Directory.CreateDirectory(backupFilePath);

            //开始下载更新文件准备更新
            InitUpdateWork();
        }

        /// <summary>
        /// 解压指定的压缩文件
        /// </summary>
        /// <param name="zipFileName">需要解压缩文件的名称，如果需要解压压缩包，应指定包的路径(文件夹)</param>
        /// <param name="zipFileSavePath">解压缩文件保存位置</param>
        private void UnZipFileSetup(string zipFileName, string zipFileSavePath)
        {
            // Output goes into a subfolder named after the archive, e.g. update\pack.zip extracts
            // into update\pack\, which is the folder the callback then backs up from and copies.
            string fileName = Path.GetFileNameWithoutExtension(zipFileName);
            zipFileSavePath = Path.Combine(zipFileSavePath, fileName);
            // A trailing separator is added so the prefix test below cannot accept a sibling such
            // as update\pack2.
            string extractRoot = Path.GetFullPath(zipFileSavePath);
            if (!extractRoot.EndsWith(Path.DirectorySeparatorChar.ToString()))
                extractRoot += Path.DirectorySeparatorChar;

            using (ZipInputStream s = new ZipInputStream(File.OpenRead(zipFileName)))
            {
                //生成解压文件时需要密码，但为了方便在此硬编码，一切安装程序都为自己开发所以加不加都一样
                s.Password = "ZIP_PASSWORD_PLACEHOLDER";

                ZipEntry theEntry;
                // Entries are read in sequence, and each Read on the stream returns only the
                // current entry's data.
                while ((theEntry = s.GetNextEntry()) != null)
                {
                    string directoryName = string.Empty;
                    string pathToZip = theEntry.Name;

                    // Entries with an empty name are skipped entirely.
                    if (pathToZip != string.Empty)
                    {
                        directoryName = Path.GetDirectoryName(pathToZip);

                        string fileNameToZip = Path.GetFileName(pathToZip);

                        // Full paths are resolved so that ".." segments are collapsed before the
                        // prefix comparison.
                        string fileFullName = Path.GetFullPath(Path.Combine(zipFileSavePath, directoryName, fileNameToZip));
                        string entryDirectory = Path.GetFullPath(Path.Combine(zipFileSavePath, directoryName));
                        if (!entryDirectory.EndsWith(Path.DirectorySeparatorChar.ToString()))
                            entryDirectory += Path.DirectorySeparatorChar;

                        //只解压位于解压文件夹内的条目
                        if (!fileFullName.StartsWith(extractRoot, StringComparison.OrdinalIgnoreCase)
                            || !entryDirectory.StartsWith(extractRoot, StringComparison.OrdinalIgnoreCase))
                            continue;

                        // Directory entries have an empty file name, so for them only the folder
                        // is created.
                        Directory.CreateDirectory(entryDirectory);

                        if (fileNameToZip != string.Empty)
                        {
                            using (FileStream streamWriter = new FileStream(fileFullName, FileMode.Create))
                            {
                                // Copies in 4 KB chunks until Read returns 0 at the end of the
                                // current entry.
                                int size = 4096;
                                byte[] data = new byte[size];
                                while (true)
                                {
                                    size = s.Read(data, 0, data.Length);
                                    if (size > 0)
                                    {
                                        streamWriter.Write(data, 0, size);
                                    }
                                    else
                                    {
                                        break;
                                    }
                                }
                                streamWriter.Close();
                            }
                        }
                    }
                }
                s.Close();
            }
        }
        #endregion
    }
}
