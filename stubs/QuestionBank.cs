// Stand-in for the question-bank main program that starts the updater; it plays that part only.
// With the new version as its argument it serves a sample update zip on a local HTTP server and
// starts the updater with its four arguments; started with none, as the updater restarts it, it
// shows that it was restarted and the version the updater recorded.
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;

using ICSharpCode.SharpZipLib.Zip;

namespace QuestionBank
{
    static class Program
    {
        static void Main(string[] args)
        {
            if (args.Length < 1)
            {
                MessageBox.Show("题库软件已由更新程序重启，版本 " +
                    XDocument.Load("version.xml").Root.Element("Version").Attribute("NO").Value, "题库软件");
                return;
            }

            byte[] zip = SampleUpdateZip();
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            string url = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port + "/";
            free.Stop();

            HttpListener server = new HttpListener();
            server.Prefixes.Add(url);
            server.Start();
            new Thread(() =>
            {
                while (true)
                {
                    HttpListenerContext context = server.GetContext();
                    context.Response.ContentLength64 = zip.Length;
                    for (int i = 0; i < zip.Length; i += 4096)      //慢速发送，以便看到下载进度
                    {
                        context.Response.OutputStream.Write(zip, i, Math.Min(4096, zip.Length - i));
                        Thread.Sleep(20);
                    }
                    context.Response.Close();
                }
            }) { IsBackground = true }.Start();

            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "NCREOneProjectUpdate.exe");
            Process.Start(exe, string.Format("{0}update.zip update.zip QuestionBank.exe {1}", url, args[0])).WaitForExit();
        }

        /// <summary>
        /// 生成带密码的示例更新包：一个替换文件和一个替换文件夹
        /// </summary>
        static byte[] SampleUpdateZip()
        {
            Random random = new Random();
            byte[] filler = new byte[1000000];
            random.NextBytes(filler);

            MemoryStream memory = new MemoryStream();
            using (ZipOutputStream zip = new ZipOutputStream(memory))
            {
                zip.Password = "ZIP_PASSWORD_PLACEHOLDER";
                zip.PutNextEntry(new ZipEntry("notes.txt"));
                byte[] notes = Encoding.UTF8.GetBytes("题库更新说明 " + DateTime.Now);
                zip.Write(notes, 0, notes.Length);
                zip.PutNextEntry(new ZipEntry("questions/bank.dat"));
                zip.Write(filler, 0, filler.Length);
            }
            return memory.ToArray();
        }
    }
}
