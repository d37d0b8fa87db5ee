/*
 * Emails files from a background thread, one MailQueueItem at a time, with the same wait/pulse
 * queue pattern as HtmlQueue. The SMTP host, port and recipient come from logger.conf, and the
 * connection uses SSL. Each send happens under the queue lock, the lock Abort takes before
 * disposing the client. The attached file is deleted after a successful send.
 */
using System.Net.Mail;
using System.Collections.Generic;
using System.Threading;
using System.Net;
using Zensania.Utils;
using System;

namespace Zensania.Queue
{
    /// <summary>
    /// Immutable; the file named by FName is attached and then deleted after sending.
    /// </summary>
    class MailQueueItem
    {
        private string subj;
        private string msg;
        private string fname;

        public MailQueueItem(string _subj, string _msg, string _fname)
        {
            subj = _subj;
            msg = _msg;
            fname = _fname;
        }

        public string Subj
        {
            get { return subj;  }
        }
        public string Msg
        {
            get { return msg; }
        }
        public string FName
        {
            get { return fname;  }
        }
    }


    class MailQueue : IDisposable
    {
        private const int cThreadStepWait = 15000;

        // уравнение создания пароля
        private const string smtpP1 = "<SMTP_PASSWORD_PART1>";
        private const string smtpLogin = "robot@mailrobot.example";
        private const string smtpP2 = "<SMTP_PASSWORD_PART2>";

        private Thread thread;
        private Queue<MailQueueItem> queue;
        private SmtpClient client;
        private volatile bool aborting;
        public MailQueue()
        {
            queue = new Queue<MailQueueItem>();
            // Needs "smtphost" and "smtpport" in logger.conf; the conf indexer returns null for a
            // missing key, and int.Parse then throws.
            client = new SmtpClient(logger.conf["smtphost"]/*приходится обходный яндекс*/, int.Parse(logger.conf["smtpport"]));
            client.EnableSsl = true;
            client.Credentials = new NetworkCredential(smtpLogin, smtpP1 + smtpP2);
            client.DeliveryMethod = SmtpDeliveryMethod.Network;
            thread = new Thread(DoThread);
            thread.Priority = ThreadPriority.BelowNormal;
            thread.Start();
        }
        public void Dispose()
        {
            lock (queue)
            {
                queue.Clear();
                Abort();
            }
            if (!thread.Join(30000))
            {
                thread.Abort();
            }
        }
        public void Abort()
        {
            lock (queue)
            {
                // Taken under the same lock DoItem holds around Send, so the client is not
                // disposed in the middle of a send.
                aborting = true;
                client.Dispose();
                Monitor.Pulse(queue);
            }
            client.Dispose();
        }
        public void Enqueue(MailQueueItem item)
        {
            if (item == null) return;
            lock (queue)
            {
                if (aborting == false)
                {
                    queue.Enqueue(item);
                    Monitor.Pulse(queue);
                }
            }
        }
        // внутренности
        private void DoThread()
        {
            while (true)
            {
                MailQueueItem item = null;
                lock (queue)
                {
                    while (queue.Count == 0 && aborting == false)
                    {
                        // Wakes at least every 15 s and re-checks the conditions.
                        Monitor.Wait(queue, cThreadStepWait);
                    }
                    if (aborting == false)
                    {
                        item = queue.Dequeue();
                    }
                }
                // Null only after Abort.
                if (item == null)
                {
                    thread.Abort();
                    return;
                }
                DoItem(item);
            }
        }
        private void DoItem(MailQueueItem item)
        {
            try
            {
                // The recipient comes from the "mailto" conf entry.
                using (MailMessage msg = new MailMessage(smtpLogin, logger.conf["mailto"]))
                {
                    msg.Subject = item.Subj;
                    msg.Body = item.Msg;
                    using (Attachment attachment = new Attachment(item.FName, "application/octet-stream"))
                    {
                        msg.Attachments.Add(attachment);
                        lock (queue)
                        {
                            // Returning here skips the success log and the deletion, so the file
                            // stays on disk.
                            if (aborting) return;
                            client.Send(msg);
                        }
                    }
                }
                logger.Log.InfoFormat("Файл {0} успешно отправлен.", item.FName);
                // Reached only after Send returns; on any exception the file is kept.
                System.IO.File.Delete(item.FName); // на случай попадания на отгрузку нескольких файлов с одинаковым названием
            }
            catch (Exception ex)
            {
                // внутренняя ошибка сервера
                logger.Log.Error("Send mail:", ex);
            }
        }
    }
}
