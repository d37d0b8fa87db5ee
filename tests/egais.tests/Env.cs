/*
 * The static constructor runs once per test domain, on the first Init call. It sends the DLL
 * logger's events to an in-memory appender and starts the Python SMTP stub on port 12525, which
 * stores mail under a Maildir that is new for each run. WaitLog and WaitMail poll these two every
 * 200 ms until they find a match or reach the deadline. Body and ZipEntry decode the base64 parts
 * of a stored mail.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using log4net.Appender;
using Zensania.Queue;

namespace egais.tests
{
    // Общее окружение тестов: журнал DLL_LOGGER в памяти, почтовая заглушка stubs/smtp.py на своем порту
    static class Env
    {
        /// <summary>
        /// Walks up from the test binaries to the folder that holds egais.slnx, so paths such as
        /// stubs/utm.xml resolve wherever the build output is.
        /// </summary>
        public static readonly string Root = FindRoot(AppDomain.CurrentDomain.BaseDirectory);
        /// <summary>
        /// A fresh Guid per run keeps mail from earlier runs out of WaitMail's search.
        /// </summary>
        public static readonly string Maildir = Path.Combine(Path.GetTempPath(), "egais-maildir-" + Guid.NewGuid());
        /// <summary>
        /// Keeps every event since start-up, so WaitLog also matches lines written by earlier tests
        /// in the same domain; the tests keep these apart by using distinct ports and task numbers.
        /// </summary>
        static readonly MemoryAppender log = new MemoryAppender();

        static Env()
        {
            logger.InitLogger();
            ((log4net.Repository.Hierarchy.Logger)logger.Log.Logger).AddAppender(log);
            logger.conf["smtphost"] = "localhost";
            logger.conf["smtpport"] = "12525";
            Process smtp = Process.Start(new ProcessStartInfo("/usr/bin/python3", $"\"{Root}/stubs/smtp.py\" 12525 \"{Maildir}\"")
                { UseShellExecute = false, RedirectStandardOutput = true });
            // Blocks until the stub writes its first line of output, so no test starts before
            // that.
            smtp.StandardOutput.ReadLine();
            AppDomain.CurrentDomain.DomainUnload += (s, e) => smtp.Kill(); // xunit выгружает домен тестов
            AppDomain.CurrentDomain.ProcessExit += (s, e) => smtp.Kill();
        }

        // запускает статический конструктор
        public static void Init()
        {
        }

        static string FindRoot(string dir)
        {
            // Recursion stops at the first directory that contains egais.slnx; TrimEnd('/') makes
            // GetDirectoryName step up a level even when the base directory ends in a slash.
            return File.Exists(Path.Combine(dir, "egais.slnx")) ? dir : FindRoot(Path.GetDirectoryName(dir.TrimEnd('/')));
        }

        // ждет строку журнала DLL по шаблону
        public static Match WaitLog(string pattern, int seconds)
        {
            // The deadline is checked after each attempt, so seconds = 0 still makes exactly one
            // check, which tests use to assert that a line is absent through TimeoutException.
            for (DateTime end = DateTime.Now.AddSeconds(seconds); ; Thread.Sleep(200))
            {
                Match m = log.GetEvents().Select(e => Regex.Match(e.RenderedMessage, pattern)).FirstOrDefault(x => x.Success);
                if (m != null) return m;
                if (DateTime.Now > end) throw new TimeoutException("нет в журнале: " + pattern);
            }
        }

        // ждет письмо с темой
        public static string WaitMail(string subject, int seconds)
        {
            for (DateTime end = DateTime.Now.AddSeconds(seconds); ; Thread.Sleep(200))
            {
                // The subject must fill the whole header line, so "Ega_srvc: a" does not match a
                // mail with the subject "Ega_srvc: ab".
                string mail = Directory.GetFiles(Path.Combine(Maildir, "new")).Select(File.ReadAllText)
                    .FirstOrDefault(t => t.Contains("Subject: " + subject + "\n"));
                if (mail != null) return mail;
                if (DateTime.Now > end) throw new TimeoutException("нет письма: " + subject);
            }
        }

        // части письма в base64: [0] - текст, [1] - вложение
        static byte[][] Parts(string mail)
        {
            // Matches a lowercase base64 transfer header, any further header lines, a blank line
            // and the base64 lines after it; parts come in mail order, so a mail without an
            // attachment has no index 1.
            return Regex.Matches(mail, "content-transfer-encoding: base64\n(?:[^\n]+\n)*\n([A-Za-z0-9+/=\n]+)").Cast<Match>()
                .Select(m => Convert.FromBase64String(m.Groups[1].Value)).ToArray();
        }

        public static string Body(string mail)
        {
            return Encoding.UTF8.GetString(Parts(mail)[0]);
        }

        public static string ZipEntry(string mail)
        {
            // Only the first entry of the attached zip is read.
            using (ZipArchive zip = new ZipArchive(new MemoryStream(Parts(mail)[1])))
            using (StreamReader r = new StreamReader(zip.Entries[0].Open()))
            {
                return r.ReadToEnd();
            }
        }
    }
}
