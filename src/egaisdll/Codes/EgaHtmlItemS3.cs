/*
 * Queue item that downloads a URL into a new file under the system temp folder and reports the
 * file path. Proceed writes the body either unchanged or as the single entry of a new zip archive,
 * then calls the callback with the outcome. The timer is never scheduled and only guards the
 * callback against Dispose.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Threading;

namespace Zensania.Queue
{
    internal class EgaHtmlItemS3 : IHtmlQueueItem, IDisposable
    {
        private string dataurl;
        private string fprefix;
        private string ext;
        private bool noZip;
        private EgaHtmlCallbackS3 callback;
        private Timer tmr;

        public EgaHtmlItemS3(string f_prefix, string _url, EgaHtmlCallbackS3 _callback, string _ext = "xml", bool no_zip = false)
        {
            dataurl = _url;
            fprefix = f_prefix;
            callback = _callback;
            ext = _ext;
            noZip = no_zip;
            tmr = new Timer(this.OnTimerTick);
        }

        private void OnTimerTick(object data)
        {
        }

        public void GetParams(out string url, out string fileName, out string fileData, out TimeSpan timeout)
        {
            url = dataurl;
            fileName = null;
            fileData = null;
            timeout = new TimeSpan(0, 30, 0);
        }

        public void Proceed(HttpResponseMessage response)
        {
            bool isSuccess = (response != null) && response.IsSuccessStatusCode;
            string stringFile = null;

            try
            {
                if (isSuccess)
                {
                    if (noZip)
                    {
                        // The GUID keeps names unique. For example, prefix update- and ext bin
                        // give <temp>update-<guid>.bin.
                        stringFile = string.Format("{0}{1}{2}.{3}", Path.GetTempPath(), fprefix, Guid.NewGuid(), ext);
                        using (FileStream fullF = new FileStream(stringFile, FileMode.Create, FileAccess.Write))
                        {
                            response.Content.CopyToAsync(fullF).Wait();
                        }
                    }
                    else
                    {
                        // Example: prefix task12-42- and ext xml give an entry named
                        // task12-42-<guid>.xml inside <temp>task12-42-<guid>.xml.zip.
                        string fname = string.Format("{0}{1}.{2}", fprefix, Guid.NewGuid(), ext);
                        stringFile = string.Format("{0}{1}.zip", Path.GetTempPath(), fname);
                        using (FileStream fullF = new FileStream(stringFile, FileMode.Create, FileAccess.Write))
                        {
                            using (ZipArchive zip = new ZipArchive(fullF, ZipArchiveMode.Create))
                            {
                                ZipArchiveEntry entry = zip.CreateEntry(fname);
                                using (Stream stream = entry.Open())
                                {
                                    // Wait rethrows a copy error as an exception, which the catch
                                    // below turns into a failure.
                                    response.Content.CopyToAsync(stream).Wait();
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception exp)
            {
                // The path may already point to a created, partly written file. It is still passed
                // on, and EgaTask deletes such a file on failure.
                isSuccess = false;
                logger.Log.Error("S3: read answer", exp);
            }

            lock (tmr)
            {
                if (null != callback)
                {
                    callback(isSuccess, stringFile);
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
