/*
 * Queue item that fetches the update descriptor and passes it to the callback as a parsed
 * XmlDocument. The URL comes from the updateurl configuration key, or from the built-in constant
 * when that key is absent. The timer is never scheduled and only serializes the callback with
 * Dispose.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Xml;

namespace Zensania.Queue
{
    class EgaHtmlItemUpdate: IHtmlQueueItem, IDisposable
    {
        private const string cUpdateURLver = @"http://service.example/egssrvc/update/update.ver";

        private EgaHtmlCallbackUpdate callback;
        private Timer tmr;

        public EgaHtmlItemUpdate(EgaHtmlCallbackUpdate _callback)
        {
            callback = _callback;
            tmr = new Timer(this.OnTimerTick);
        }

        private void OnTimerTick(object data)
        {
        }

        public void GetParams(out string url, out string fileName, out string fileData, out TimeSpan timeout)
        {
            url = logger.conf["updateurl"] ?? cUpdateURLver;
            fileName = null;
            fileData = null;
            timeout = new TimeSpan(0, 2, 0);
        }

        public void Proceed(HttpResponseMessage response)
        {
            bool isSuccess = (response != null) && response.IsSuccessStatusCode;
            string stringResult = null;
            XmlDocument doc = null; 
            try
            {
                if (isSuccess)
                {
                    stringResult = response.Content.ReadAsStringAsync().Result;
                    doc = new XmlDocument();
                    // A body that is not well-formed XML throws here, and the catch turns that
                    // into a failure.
                    doc.LoadXml(stringResult);
                }
            }
            catch (Exception exp)
            {
                isSuccess = false;
                logger.Log.Error("SUpdate: read answer", exp);
            }

            lock (tmr)
            {
                if (null != callback)
                {
                    // The document is passed only on success; on any failure the callback receives
                    // null.
                    callback(isSuccess, isSuccess ? doc : null);
                }
            }
        }

        public void Dispose()
        {
            lock (tmr)
            {
                if (null != tmr)
                {
                    tmr.Dispose();
                }
                callback = null;
            }
        }
    }
}
