/*
 * Last link of a download chain. Once the earlier links report their outcome, it downloads the
 * file named by the url child of the update node into a temp file. It then reports the result to
 * its callback together with that node. After an earlier failure, or when url is empty, it reports
 * failure without downloading.
 */
using System;
using System.Xml;

namespace Zensania.Queue
{
    class EgaTaskDownload: IDisposable, IEgaDownloadItem
    {
        private EgaController ctrl;
        private XmlNode updateNode;
        private EgaTaskDownloadCallback callback;
        private EgaHtmlItemS3 s3;

        public EgaTaskDownload(EgaController _ctrl, XmlNode _updateNode, EgaTaskDownloadCallback _callback)
        {
            ctrl = _ctrl;
            updateNode = _updateNode;
            callback = _callback;
        }

        public void Dispose()
        {
            callback = null;
            ctrl = null;
            updateNode = null;
            if(null != s3)
            {
                s3.Dispose();
                s3 = null;
            }
        }
        public void Start(bool success)
        {
            string url = null;
            if (success)
            {
                url = updateNode["url"]?.InnerText;
                if (string.IsNullOrWhiteSpace(url))
                {
                    logger.Log.Debug("TaskDownload: пустой параметр url");
                    success = false;
                }
                else
                {
                    success = true;
                }
            }
            if (success)
            {
                logger.Log.InfoFormat("TaskDownload: скачиваем обновление: {0}", url);
                // Saved unzipped, under an update- prefix with a .bin extension.
                s3 = new EgaHtmlItemS3("update-", url, this.S3Callback, "bin", true);
                ctrl.Queue.Enqueue(s3);
            }
            else
            {
                if (null != callback)
                {
                    callback(false, updateNode, null);
                }
            }
        }

        private void S3Callback(bool success, string fName)
        {
            if (!success)
            {
                logger.Log.DebugFormat("TaskDownload: не удалось загрузить обновление в файл {0}", fName);
            }
            else
            {
                logger.Log.InfoFormat("TaskDownload: обновление загружено в файл {0}", fName);
            }
            if (null != callback)
            {
                // The file path is passed even on failure, when it may be null or name a partial
                // file.
                callback(success, updateNode, fName);
            }
        }
    }
}
