/*
 * Entry point of the updater: without command-line arguments it shows a message and exits,
 * otherwise it runs mainForm with the arguments passed through unchanged.
 */
using System;
using System.Windows.Forms;

namespace NCREOneProjectUpdate
{
    static class Program
    {
        /// <summary>
        /// 调用参数列表：
        /// 下载地址｜需要保存的文件名｜主进程程序名｜更新的版本号
        /// </summary>
        /// <param name="args">调用参数</param>
        [STAThread]
        static void Main(string[] args)
        {
            // Only the first argument is checked here; mainForm reads four positional values.
            if (args.Length < 1)
            {
                MessageBox.Show("更新程序由题库软件调用无需单独启动");
                return;
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new mainForm(args));
        }
    }
}
