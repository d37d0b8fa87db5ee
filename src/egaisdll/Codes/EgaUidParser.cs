/*
 * Polls the "opt/out" page on behalf of pending reply ids and reports, once per id, the URL path
 * that answers it. AddItem registers a callback per id and arms a one-shot 45-second timer. Each
 * tick, while ids remain, enqueues the parser itself into the HtmlQueue and re-arms. Proceed runs
 * on the queue thread: it parses the XML reply, removes the first registered id that has a
 * matching url element, and invokes its callback outside the lock. All state is guarded by
 * lock(uids), and a null tmr marks a disposed parser.
 */
using Zensania.Utils;
using System;
using System.Net.Http;
using System.Threading;
using System.Xml;
using System.Collections.Generic;

namespace Zensania.Queue
{
    // !!! класс содержит в себе клиент страницы ДЫРА
    // т.е. при потребности нужно будет переходить на C#-Html-wrapper

    // синхронный вызов callback-функции
    delegate void EgaUidParserCallback(bool notTicket, string url);

    /// <summary>
    /// As an IHtmlQueueItem, the HtmlQueue thread calls GetParams and then Proceed on it.
    /// </summary>
    class EgaUidParser : IDisposable, IHtmlQueueItem
    {
        /// <summary>
        /// Poll interval in milliseconds (45 s).
        /// </summary>
        private const int cUidParserStepWait = 45000;
        private Dictionary<string, EgaUidParserCallback> uids;
        private HtmlQueue queue;
        private System.Threading.Timer tmr;
        /// <summary>
        /// True while a tick is pending; it keeps AddItem from pushing back a countdown that is
        /// already running.
        /// </summary>
        private bool timerOn;

        public EgaUidParser(HtmlQueue _queue)
        {
            queue = _queue;
            uids = new Dictionary<string, EgaUidParserCallback>(4);
            tmr = new System.Threading.Timer(OnTimerTick);
            timerOn = false;
        }
        public void Dispose()
        {
            lock (uids)
            {
                tmr.Dispose();
                tmr = null;
                queue = null;
                uids.Clear();
            }
        }
        // каждые несколько секунд подмешиваем запрос ДЫРЫ
        private void OnTimerTick(object data)
        {
            lock (uids)
            {
                // Dispose sets tmr to null under this lock, so a tick that raced with it does
                // nothing.
                if (tmr == null) return;

                if (uids.Count > 0)
                {
                    queue.Enqueue(this);
                }
                // Re-arms only while ids remain; otherwise timerOn drops to false and the next
                // AddItem starts polling again.
                __LOCK_UpdateTimer(true);
            }
        }
        /// <summary>
        /// A tick always re-evaluates; a call from AddItem arms the timer only if it is not already
        /// running, so adding ids never delays the pending tick.
        /// </summary>
        private void __LOCK_UpdateTimer(bool fromTick)
        {
            if (fromTick || !timerOn)
            {
                // условие включения
                if ((timerOn = (uids.Count > 0)))
                {
                    tmr.Change(cUidParserStepWait, -1);
                }
            }
        }

        // реализация интерфейса IHtmlQueueItem
        public void GetParams(out string url, out string fileName, out string fileData, out TimeSpan timeout)
        {
            // A relative path, resolved against the HttpClient base address; with null fileData,
            // HtmlQueue sends a GET.
            url = "opt/out";
            fileName = null;
            fileData = null;
            timeout = new TimeSpan(0, 2, 0);
        }
        public void Proceed(HttpResponseMessage response)
        {
            // A null response, which HtmlQueue passes on a request failure, counts as failure.
            bool success = (response?.IsSuccessStatusCode ?? false);
            string body = null;
            XmlDocument xDoc = null;
            try
            {
                if (success)
                {
                    body = response.Content.ReadAsStringAsync().Result;
                    xDoc = new XmlDocument();
                    xDoc.XmlResolver = null;
                    xDoc.LoadXml(body);
                }
            }
            catch (Exception ex)
            {
                success = false;
                xDoc = null;
                logger.Log.Error("Parser: read XML", ex);
            }
            // On failure nothing is removed, so every id is polled again on the next tick.
            if (xDoc != null) // нормальный ответ
            {
                // ищем по uuid
                string uuid = null;
                string url = null;
                EgaUidParserCallback callback = null;
                lock (uids)
                {
                    if (tmr == null) return;

                    foreach (KeyValuePair<string, EgaUidParserCallback> kw in uids)
                    {
                        // Takes the first id, in dictionary enumeration order, for which a url
                        // element with an equal replyId attribute exists.
                        var xNode = xDoc.SelectSingleNode("//url[@replyId=\"" + kw.Key + "\"]");
                        if (xNode != null)
                        {
                            uuid = kw.Key;
                            callback = kw.Value;
                            url = new Uri(xNode.InnerText).AbsolutePath;
                            break;
                        }
                    }
                    // убить отработанный элемент
                    if (uuid != null)
                    {
                        uids.Remove(uuid);
                    }
                }
                // вызов callback
                if (uuid != null)
                {
                    // A case-sensitive check: notTicket is true when the path lacks "Ticket".
                    bool notTicket = !url.Contains("Ticket");
                    // Invoked after the lock is released, so the callback may call AddItem or
                    // RemoveItem.
                    callback.Invoke(notTicket, url);
                }
            }
        }

        // работа с GUI - добавление/удаление активных uids
        public void AddItem(string uid, EgaUidParserCallback callback)
        {
            lock (uids)
            {
                if (tmr == null) return;
                // Registering an existing uid replaces its callback.
                uids[uid] = callback;
                __LOCK_UpdateTimer(false);
            }
        }
        public void RemoveItem(string uid)
        {
            lock (uids)
            {
                if (tmr == null) return;
                // The timer is left alone; if no ids remain, the next tick stops polling.
                uids.Remove(uid);
            }
        }
    }
}
