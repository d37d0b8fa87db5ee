/*
 * Checks the update path of the service. With the UtmStub's update site serving a newer
 * egaisdll.dll, a controller in a separate domain downloads it along with a pre file, keeps the
 * old DLL as egaisdll.dll.bak and restarts on the new one. Other tests feed update.ver straight
 * into EgaTaskUpdate through reflection to check size and MD5 validation, the case of no newer
 * version and a failed pre-file download. Each test uses its own ports and temp folders, so stubs
 * and log lines do not collide.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml;
using dllController;
using Stubs;
using Xunit;
using Zensania.Queue;

namespace egais.tests
{
    public class UpdateTests
    {
        public UpdateTests()
        {
            Env.Init();
        }

        internal static string TempDir(string name)
        {
            // The Guid suffix gives each call a new folder; the folders are not removed
            // afterwards.
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), name + Guid.NewGuid())).FullName;
        }

        // сервис в своем домене, с базой во временной папке: там DLLController и меняет egaisdll.dll
        static DLLController service;
        /// <summary>
        /// Static and argument-free so it can be passed to DoCallBack; the field it sets lives in
        /// the service domain's own copy of the statics, and StopService disposes it from there.
        /// </summary>
        static void StartService()
        {
            service = new DLLController();
            service.Start();
        }
        static void StopService()
        {
            service.Dispose();
        }

        [Fact]
        public void NewerVersionIsDownloadedCheckedAndSwappedInByService()
        {
            string dir = TempDir("egais-srv-");
            string site = TempDir("egais-site-");
            // Copies the whole build output except log files, so the service domain starts from a
            // clean log and the old egaisdll.dll, version 1.0.0.0.
            foreach (string f in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*.*").Where(f => !f.EndsWith(".log")))
            {
                File.Copy(f, Path.Combine(dir, Path.GetFileName(f)));
            }
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "update", "egaisdll.dll"), Path.Combine(site, "egaisdll.dll"));
            File.WriteAllText(Path.Combine(site, "pre.txt"), "pre-file");
            // УТМ на 18182 нет: контроллер только ждет его, обновление идет своим чередом
            File.WriteAllText(Path.Combine(dir, "conf.xml"), "<const><item name=\"debugver\">1</item>" +
                "<item name=\"baseaddress\">http://localhost:18182</item><item name=\"updateurl\">http://localhost:18181/update.ver</item></const>");
            string dll = Path.Combine(dir, "egaisdll.dll");
            // conf.xml sends the controller to port 18182, so the stub's UTM listener on 18180
            // gets no traffic; only the site on 18181 is used.
            using (new UtmStub(Path.Combine(Env.Root, "stubs/utm.xml"), "http://localhost:18180/", site, "http://localhost:18181/"))
            {
                AppDomain domain = AppDomain.CreateDomain("srv", null, new AppDomainSetup { ApplicationBase = dir });
                domain.DoCallBack(StartService);
                try
                {
                    // Polls every 500 ms for up to 240 s until the .bak file appears, then waits 3
                    // s more so the swap and restart are logged before the service is disposed.
                    for (DateTime end = DateTime.Now.AddSeconds(240); !File.Exists(dll + ".bak") && DateTime.Now < end; Thread.Sleep(500)) { }
                    Thread.Sleep(3000);
                }
                finally
                {
                    // StopService has to run inside the service domain, because only that domain's
                    // copy of service is set.
                    domain.DoCallBack(StopService);
                    AppDomain.Unload(domain);
                }
            }
            // pre.txt reaching the service folder shows that the pre file was fetched.
            Assert.Equal("pre-file", File.ReadAllText(Path.Combine(dir, "pre.txt")));
            Assert.Equal(new Version(1, 0, 0, 0), AssemblyName.GetAssemblyName(dll + ".bak").Version);
            Assert.Equal(new Version(99, 0, 0, 0), AssemblyName.GetAssemblyName(dll).Version);
            Assert.Contains("** Контроллер запущен, версия 99.0.0.0", File.ReadAllText(Path.Combine(dir, "egaisdll.log")));
        }

        [Theory]
        [InlineData(8, true, true)]
        [InlineData(9, true, false)]
        [InlineData(8, false, false)]
        public void DownloadedFileIsRefusedOnWrongSizeOrMd5(int size, bool rightMd5, bool accepted)
        {
            // File.WriteAllText writes "pre-file" as 8 bytes, so size 8 is right and 9 is wrong.
            // The right digest is uppercase hex from BitConverter with the dashes removed. The
            // rows are: right size and digest are accepted, a wrong size is refused, and the
            // placeholder digest is refused.
            string file = Path.GetTempFileName();
            File.WriteAllText(file, "pre-file");
            string md5 = "00000000000000000000000000000000";
            if (rightMd5)
            {
                using (MD5 m = MD5.Create())
                {
                    md5 = BitConverter.ToString(m.ComputeHash(Encoding.ASCII.GetBytes("pre-file"))).Replace("-", "");
                }
            }
            XmlDocument xDoc = new XmlDocument();
            xDoc.LoadXml($"<pre><size>{size}</size><md5>{md5}</md5></pre>");
            Assert.Equal(accepted, EgaTaskUpdate._FileCheckSizeHash(file, xDoc.DocumentElement));
        }

        [Fact]
        public void NoNewerVersionLeadsToNoDownload()
        {
            string site = TempDir("egais-site-");
            // The site DLL is the same build as the test's own egaisdll.dll, so update.ver offers
            // no newer version.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "egaisdll.dll"), Path.Combine(site, "egaisdll.dll"));
            XmlDocument xDoc = new XmlDocument();
            using (new UtmStub(Path.Combine(Env.Root, "stubs/utm.xml"), "http://localhost:18280/", site, "http://localhost:18281/"))
            using (HttpClient client = new HttpClient())
            {
                xDoc.LoadXml(client.GetStringAsync("http://localhost:18281/update.ver").Result);
            }
            EgaTaskUpdate task = new EgaTaskUpdate(null);
            Select(task, xDoc);
            task.Dispose();
            Env.WaitLog("^Task-Update: нет новой версии", 1);
            // With zero seconds this is a single check that no download from the site's port was
            // logged.
            Assert.Throws<TimeoutException>(() => Env.WaitLog("^TaskDownload.*localhost:18281/", 0));
        }

        // ответ update.ver пришел задаче обновления
        static void Select(EgaTaskUpdate task, XmlDocument xDoc)
        {
            // Puts the task into etS1Waiting, then calls S1Callback with true and the update.ver
            // document, as if the task's request had just been answered.
            typeof(EgaTaskUpdate).GetField("state", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(task, EgaTaskState.etS1Waiting);
            typeof(EgaTaskUpdate).GetMethod("S1Callback", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(task, new object[] { true, xDoc });
        }

        [Fact]
        public void FailedPreFileDownloadEndsUpdateTaskWithError()
        {
            string site = TempDir("egais-site-");
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "update", "egaisdll.dll"), Path.Combine(site, "egaisdll.dll"));
            File.WriteAllText(Path.Combine(site, "pre.txt"), "pre-file");
            XmlDocument xDoc = new XmlDocument();
            // УТМ на 18382 нет, сайт обновлений отвечает 404 на pre-файл из update.ver
            using (new UtmStub(Path.Combine(Env.Root, "stubs/utm.xml"), "http://localhost:18380/", site, "http://localhost:18381/"))
            using (HttpClient client = new HttpClient())
            using (EgaController ctrl = new EgaController("http://localhost:18382"))
            {
                // update.ver is built while pre.txt still exists, so it lists the pre file;
                // deleting the file afterwards makes the stub answer 404 when the task downloads
                // it.
                xDoc.LoadXml(client.GetStringAsync("http://localhost:18381/update.ver").Result);
                File.Delete(Path.Combine(site, "pre.txt"));
                using (EgaTaskUpdate task = new EgaTaskUpdate(ctrl))
                {
                    Select(task, xDoc);
                    // Waits up to 30 s for the task's error line after the failed download.
                    Env.WaitLog("^Task-Update: ошибка при загрузке обновлений", 30);
                }
            }
        }
    }
}
