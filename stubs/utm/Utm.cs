// Заглушка: заменяет УТМ ЕГАИС (Универсальный транспортный модуль) и сайт обновлений egaisdll.dll.
// Только адреса, которые вызывает egaisdll; ответы строятся из файла данных (stubs/utm.xml) и папки сайта.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;

namespace Stubs
{
    /// <summary>
    /// Serves two HttpListener prefixes, each on its own background thread, and builds each answer
    /// from the handler's status and text; a null text sends the named file from the site folder as
    /// is. A POST to /opt/in/&lt;query&gt; needs a multipart xml_file whose Documents root holds
    /// that query and the FSRAR_ID from the data file. A second POST of the same query inside the
    /// repeat interval gets 500 with the seconds left. Otherwise a reply, or a Ticket when
    /// refuse="1", goes into an in-memory outbox numbered from 1, which /opt/out lists and
    /// /opt/out/&lt;type&gt;/&lt;n&gt; returns. The update site builds update.ver from the folder,
    /// giving size, lowercase MD5 and URL for egaisdll.dll and for each other file.
    /// </summary>
    public class UtmStub : IDisposable
    {
        static readonly XNamespace ns = "http://fsrar.ru/WEGAIS/WB_DOC_SINGLE_01";

        class Doc { public string Id, Type, Xml; public int N; }

        private XElement data;
        private string siteDir;
        private List<HttpListener> listeners = new List<HttpListener>();
        private Dictionary<string, DateTime> lastQuery = new Dictionary<string, DateTime>();
        private List<Doc> outbox = new List<Doc>();

        // utm.exe <данные.xml> <адрес УТМ> [<папка сайта> <адрес сайта>]
        static void Main(string[] args)
        {
            using (new UtmStub(args[0], args[1], args.Length > 3 ? args[2] : null, args.Length > 3 ? args[3] : null))
            {
                Thread.Sleep(Timeout.Infinite);
            }
        }

        public UtmStub(string dataFile, string utmPrefix, string siteFolder = null, string sitePrefix = null)
        {
            data = XElement.Load(dataFile);
            Listen(utmPrefix, Utm);
            if ((siteDir = siteFolder) != null)
            {
                Listen(sitePrefix, Site);
            }
        }

        public void Dispose()
        {
            foreach (HttpListener l in listeners)
            {
                l.Close();
            }
        }

        private void Listen(string prefix, Func<HttpListenerContext, string, Tuple<int, string>> handler)
        {
            HttpListener l = new HttpListener();
            l.Prefixes.Add(prefix);
            l.Start();
            listeners.Add(l);
            new Thread(() =>
            {
                while (l.IsListening)
                {
                    HttpListenerContext ctx;
                    try { ctx = l.GetContext(); } catch { return; }
                    Tuple<int, string> res;
                    try
                    {
                        res = handler(ctx, ctx.Request.Url.GetLeftPart(UriPartial.Authority) + "/");
                    }
                    catch (Exception e)
                    {
                        res = Tuple.Create(400, e.Message);
                    }
                    Console.WriteLine("{0:s} {1} {2} -> {3}", DateTime.Now, ctx.Request.HttpMethod, ctx.Request.Url, res.Item1);
                    byte[] body = res.Item2 == null ? File.ReadAllBytes(Path.Combine(siteDir, Path.GetFileName(ctx.Request.Url.AbsolutePath))) : Encoding.UTF8.GetBytes(res.Item2);
                    ctx.Response.StatusCode = res.Item1;
                    ctx.Response.ContentLength64 = body.Length;
                    ctx.Response.OutputStream.Write(body, 0, body.Length);
                    ctx.Response.Close();
                }
            }) { IsBackground = true }.Start();
        }

        private Tuple<int, string> Utm(HttpListenerContext ctx, string addr)
        {
            string path = ctx.Request.Url.AbsolutePath.TrimEnd('/');
            if (ctx.Request.HttpMethod == "POST" && path.StartsWith("/opt/in/"))
            {
                return Query(ctx.Request, path.Substring(8));
            }
            if (path == "")
            {
                XElement st = data.Element("status");
                return Tuple.Create(200, string.Format("<html><body><div id=\"home\">" +
                    "<h3>Дата создания базы данных: </h3>\n<pre>{0}</pre>\n" +
                    "<h3>Дата самого старого неотправленного розничного документа: </h3>\n<pre>{1}</pre>\n" +
                    "<h3>Срок действия сертификата: </h3>\n<pre>PKI: FSRAR-RSA-{2} {3}</pre>\n<pre>{4}</pre>\n" +
                    "<pre id=\"RSA\">{5}</pre>\n<pre id=\"GOST\">{6}</pre>\n</div></body></html>",
                    (string)st.Attribute("basedate"), (string)st.Attribute("lastdoc"), (string)data.Attribute("fsrar"),
                    (string)st.Attribute("pki"), (string)st.Attribute("gost"), (string)st.Attribute("rsa"), (string)st.Attribute("gostline")));
            }
            if (path == "/opt/out")
            {
                return Tuple.Create(200, new XElement("A", outbox.Select(d => new XElement("url", new XAttribute("replyId", d.Id),
                    addr + "opt/out/" + d.Type + "/" + d.N))).ToString());
            }
            Doc doc = outbox.FirstOrDefault(d => path == "/opt/out/" + d.Type + "/" + d.N);
            return doc == null ? Tuple.Create(404, "Документ не найден") : Tuple.Create(200, doc.Xml);
        }

        private Tuple<int, string> Query(HttpListenerRequest req, string query)
        {
            XElement q = data.Element(query);
            if (q == null)
            {
                return Tuple.Create(404, "Неизвестный запрос " + query);
            }
            string[] type = (req.ContentType ?? "").Split(new[] { "boundary=" }, StringSplitOptions.None);
            if (type.Length < 2)
            {
                return Tuple.Create(400, "Ожидается multipart/form-data с полем xml_file");
            }
            string body = new StreamReader(req.InputStream, Encoding.UTF8).ReadToEnd();
            string part = body.Split(new[] { "--" + type[1].Trim('"') }, StringSplitOptions.None)
                .FirstOrDefault(p => Regex.IsMatch(p, "^[^\r]*\r\nContent-Disposition:[^\r]*name=\"?xml_file\"?[;\r]", RegexOptions.Multiline));
            if (part == null)
            {
                return Tuple.Create(400, "Нет поля xml_file");
            }
            XElement root = XElement.Parse(part.Substring(part.IndexOf("\r\n\r\n") + 4).TrimEnd('\r', '\n', '-'));
            if (root.Name != ns + "Documents" || root.Element(ns + "Document")?.Element(ns + query) == null)
            {
                return Tuple.Create(400, "Документ не является запросом " + query);
            }
            string id = (string)root.Element(ns + "Owner")?.Element(ns + "FSRAR_ID");
            if (id != (string)data.Attribute("fsrar"))
            {
                return Tuple.Create(400, "FSRAR_ID " + id + " не принадлежит этому УТМ");
            }
            DateTime last;
            if (lastQuery.TryGetValue(query, out last))
            {
                int left = (int)Math.Ceiling((int)data.Attribute("repeat") - (DateTime.Now - last).TotalSeconds);
                if (left > 0)
                {
                    return Tuple.Create(500, string.Format("<error>Повторите отправку документа через {0} сек</error>", left));
                }
            }
            lastQuery[query] = DateTime.Now;
            Doc doc = new Doc { Id = Guid.NewGuid().ToString(), N = outbox.Count + 1 };
            if ((string)q.Attribute("refuse") == "1")
            {
                doc.Type = "Ticket";
                doc.Xml = Documents(doc.Type, new XElement("DocType", query),
                    new XElement("Result", new XElement("Conclusion", "Rejected"), new XElement("Comments", "Запрос " + query + " отклонен")));
            }
            else
            {
                doc.Type = (string)q.Attribute("reply");
                doc.Xml = Documents(doc.Type, q.Elements().Select(p => new XElement(p.Name, p.Attributes().Select(a => new XElement(a.Name, a.Value)))));
            }
            outbox.Add(doc);
            return Tuple.Create(200, new XElement("A", new XElement("url", doc.Id), new XElement("ver", 2)).ToString());
        }

        private string Documents(string type, params object[] content)
        {
            return new XDocument(new XElement(ns + "Documents", new XAttribute("Version", "1.0"), new XAttribute(XNamespace.Xmlns + "ns", ns),
                new XElement(ns + "Owner", new XElement(ns + "FSRAR_ID", (string)data.Attribute("fsrar"))),
                new XElement(ns + "Document", new XElement(ns + type, new XElement("Date", DateTime.Now.ToString("s")), content)))).ToString();
        }

        // сайт обновлений: update.ver по содержимому папки, остальное - файлы папки
        private Tuple<int, string> Site(HttpListenerContext ctx, string addr)
        {
            string name = Path.GetFileName(ctx.Request.Url.AbsolutePath);
            if (name != "update.ver")
            {
                return File.Exists(Path.Combine(siteDir, name)) ? Tuple.Create(200, (string)null) : Tuple.Create(404, "Файл не найден");
            }
            XElement updates = new XElement("updates");
            string dll = Path.Combine(siteDir, "egaisdll.dll");
            if (File.Exists(dll))
            {
                XElement item = new XElement("item", new XAttribute("name", "egaisdll.dll"),
                    new XElement("version", AssemblyName.GetAssemblyName(dll).Version), FileData(dll, addr),
                    Directory.GetFiles(siteDir).Where(f => Path.GetFileName(f) != "egaisdll.dll")
                        .Select(f => new XElement("pre", new XElement("fname", Path.GetFileName(f)), FileData(f, addr))));
                updates.Add(item, new XElement(item) { Name = "itemdebug" });
            }
            return Tuple.Create(200, updates.ToString());
        }

        private static object[] FileData(string file, string addr)
        {
            byte[] bytes = File.ReadAllBytes(file);
            using (MD5 md5 = MD5.Create())
            {
                return new object[] { new XElement("size", bytes.Length),
                    new XElement("md5", string.Concat(md5.ComputeHash(bytes).Select(b => b.ToString("x2")))),
                    new XElement("url", addr + Uri.EscapeDataString(Path.GetFileName(file))) };
            }
        }
    }
}
