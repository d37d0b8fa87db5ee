/*
 * Queue item that sends one query document for a given request code and reports the ticket
 * identifier the server returns. GetParams picks the endpoint, the upload file name and the XML
 * body for codes 12, 23 and 24. Proceed reads the answer and calls the callback once, with either
 * the identifier or the raw response text. The timer is never scheduled and serves only as a lock
 * between Proceed and Dispose, so a disposed item does not call back.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Xml;

namespace Zensania.Queue
{
    internal class EgaHtmlItemS1 : IHtmlQueueItem, IDisposable
    {
        private int reqID;
        private string fsrarID;
        private EgaHtmlCallbackS1 callback;
        private Timer tmr;

        public EgaHtmlItemS1(int req_ID, string fsrar_ID, EgaHtmlCallbackS1 _callback)
        {
            reqID = req_ID;
            fsrarID = fsrar_ID;
            callback = _callback;
            tmr = new Timer(this.OnTimerTick);
        }

        private void OnTimerTick(object data)
        {
        }

        public void GetParams(out string url, out string fileName, out string fileData, out TimeSpan timeout)
        {
            // Any other code throws NotSupportedException. The FSRAR ID goes into the owner
            // element, and for code 24 also into the value of a query parameter.
            switch (reqID)
            {
                case 12:
                    url = @"/opt/in/QueryRests";
                    fileName = "QueryParameters.xml";
                    fileData = @"<?xml version='1.0' encoding='UTF-8'?><ns:Documents Version='1.0' xmlns:xsi='http://www.w3.org/2001/XMLSchema-instance' xmlns:ns='http://fsrar.ru/WEGAIS/WB_DOC_SINGLE_01' xmlns:qp='http://fsrar.ru/WEGAIS/QueryParameters'><ns:Owner><ns:FSRAR_ID>" + fsrarID + "</ns:FSRAR_ID></ns:Owner><ns:Document><ns:QueryRests></ns:QueryRests></ns:Document></ns:Documents>";
                    timeout = new TimeSpan(0, 2, 0);
                    break;
                case 23:
                    url = @"/opt/in/QueryRestsShop_v2";
                    fileName = "QueryParameters.xml";
                    fileData = @"<?xml version='1.0' encoding='UTF-8'?><ns:Documents Version='1.0' xmlns:xsi='http://www.w3.org/2001/XMLSchema-instance' xmlns:ns='http://fsrar.ru/WEGAIS/WB_DOC_SINGLE_01' xmlns:qp='http://fsrar.ru/WEGAIS/QueryParameters'><ns:Owner><ns:FSRAR_ID>" + fsrarID + "</ns:FSRAR_ID></ns:Owner><ns:Document><ns:QueryRestsShop_v2></ns:QueryRestsShop_v2></ns:Document></ns:Documents>";
                    timeout = new TimeSpan(0, 2, 0);
                    break;
                case 24:
                    url = @"/opt/in/QueryNATTN";
                    fileName = "QueryNATTN.xml";
                    fileData = @"<?xml version='1.0' encoding='UTF-8'?><ns:Documents Version='1.0' xmlns:xsi='http://www.w3.org/2001/XMLSchema-instance' xmlns:ns='http://fsrar.ru/WEGAIS/WB_DOC_SINGLE_01' xmlns:qp='http://fsrar.ru/WEGAIS/QueryParameters'><ns:Owner><ns:FSRAR_ID>" + fsrarID + "</ns:FSRAR_ID></ns:Owner><ns:Document><ns:QueryNATTN><qp:Parameters><qp:Parameter><qp:Name>КОД</qp:Name><qp:Value>" + fsrarID + "</qp:Value></qp:Parameter></qp:Parameters></ns:QueryNATTN></ns:Document></ns:Documents>";
                    timeout = new TimeSpan(0, 2, 0);
                    break;
                default:
                    throw new NotSupportedException();
            }
        }

        public void Proceed(HttpResponseMessage response)
        {
            bool isSuccess = (response != null) && response.IsSuccessStatusCode;
            // A 500 response body is also read, even though it counts as a failure, so the caller
            // can inspect the error text. EgaTask looks in that text for a retry delay.
            bool bRead = isSuccess || ((response != null) && (response.StatusCode == System.Net.HttpStatusCode.InternalServerError));
            string stringResult = null;
            string stringUID = null;
            try
            {
                if (bRead)
                {
                    stringResult = response.Content.ReadAsStringAsync().Result;
                }
                if(isSuccess)
                {
                    XmlDocument doc = new XmlDocument();
                    doc.LoadXml(stringResult);
                    // The first url element anywhere in the reply carries the identifier; a reply
                    // without one is a failure.
                    XmlNode nodeUrl = doc.SelectSingleNode(@"//url");
                    if (null == nodeUrl)
                    {
                        isSuccess = false;
                    }
                    else
                    {
                        stringUID = nodeUrl.InnerText;
                    }
                }
            }
            catch (Exception exp)
            {
                // If the body was read but is not XML, stringResult still holds it and is passed
                // to the callback.
                isSuccess = false;
                logger.Log.Error("S1: read answer", exp);
            }

            lock (tmr)
            {
                if (null != callback)
                {
                    // On success the second argument is the identifier. On failure it is the body
                    // text, or null when nothing was read.
                    callback(isSuccess, isSuccess ? stringUID : stringResult);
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
