/*
 * Checks MailQueue against Env's SMTP stub: a queued item arrives with its subject, body and
 * zipped file, and the file is deleted after the queue logs a successful send. A second test
 * checks that an item that fails to send does not block the item queued after it.
 */
using System.IO;
using System.IO.Compression;
using System.Text.RegularExpressions;
using Xunit;
using Zensania.Queue;

namespace egais.tests
{
    public class MailTests
    {
        public MailTests()
        {
            // Forces Env's static setup, so the SMTP stub and the log capture exist before any
            // queue is built.
            Env.Init();
        }

        static string MakeZip()
        {
            string zip = Path.GetTempFileName();
            using (ZipArchive z = ZipFile.Open(zip, ZipArchiveMode.Update))
            using (StreamWriter w = new StreamWriter(z.CreateEntry("reply.xml").Open()))
            {
                w.Write("<ns:ReplyRests/>");
            }
            return zip;
        }

        [Fact]
        public void MailArrivesWithSubjectBodyAndZipThenFileIsDeleted()
        {
            string zip = MakeZip();
            using (MailQueue mails = new MailQueue())
            {
                // The temp file from MakeZip holds one reply.xml entry, which ZipEntry reads back
                // out of the mail.
                mails.Enqueue(new MailQueueItem("Ega_srvc: mail-test", "Версия сервиса: 1.0.0.0", zip));
                string mail = Env.WaitMail("Ega_srvc: mail-test", 60);
                Assert.Contains("Версия сервиса: 1.0.0.0", Env.Body(mail));
                Assert.Equal("<ns:ReplyRests/>", Env.ZipEntry(mail));
                // The zip path is escaped because it becomes part of a regex pattern; the file is
                // checked only after the queue has logged the send.
                Env.WaitLog("Файл " + Regex.Escape(zip) + " успешно отправлен.", 5);
                Assert.False(File.Exists(zip));
            }
        }

        [Fact]
        public void FailedSendIsLoggedAndNextItemStillGoesOut()
        {
            using (MailQueue mails = new MailQueue())
            {
                // The missing attachment makes this item fail; the second item is queued behind
                // it.
                mails.Enqueue(new MailQueueItem("Ega_srvc: no-file", "", "/nonexistent/reply.zip"));
                mails.Enqueue(new MailQueueItem("Ega_srvc: after-failure", "", MakeZip()));
                Env.WaitMail("Ega_srvc: after-failure", 60);
                // The failure's log line is awaited only after the later mail has arrived;
                // WaitMail with zero seconds then checks once that the failed mail was never
                // stored.
                Env.WaitLog("^Send mail:$", 1);
                Assert.Throws<System.TimeoutException>(() => Env.WaitMail("Ega_srvc: no-file", 0));
            }
        }
    }
}
