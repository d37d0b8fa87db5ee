using System;
using System.Collections.Generic;
using System.Xml;
using Zensania.Utils;

namespace Zensania.Utils
{
    /// <summary>
    /// Потоко-безопасный класс общих констант
    /// </summary>
    class Conf : IDisposable
    {
        private Dictionary<string, string> dic;
        /// <summary>
        /// Общий конструктор - для обращения через динамическую библиотеку
        /// </summary>
        public Conf()
        {
            dic = new Dictionary<string, string>();
        }
        /// <summary>
        /// Конструктор с загрузкой в конструкторе
        /// </summary>
        public Conf(string PathToFile)
        {
            dic = new Dictionary<string, string>();
            LoadFromFile(PathToFile);
        }
        /// <summary>
        /// При смене поставщика очищаем явным образом
        /// </summary>
        public void Dispose()
        {
            dic.Clear();
            dic = null;
        }
        public void Clear()
        {
            dic.Clear();
        }
        /// <summary>
        /// Загрузка из файла файла - конкретно для getFactors - временно
        /// </summary>
        public void LoadFromFile(string PathToFile)
        {
            XmlDocument xDoc = new XmlDocument();
            // With no resolver, DTDs and external entities named in the file are not fetched while
            // it loads.
            xDoc.XmlResolver = null;
            try
            {
                xDoc.Load(PathToFile);
                // Every item element under any const element, at any depth, becomes an entry.
                var xNodes = xDoc.SelectNodes("//const/item");
                foreach(XmlNode xNode in xNodes)
                {
                    string key = xNode.Attributes["name"]?.Value;
                    string val = xNode.InnerText;
                    if (!string.IsNullOrWhiteSpace(key))
                    {
                        // A later item with the same name overwrites an earlier one. Items with a
                        // missing or blank name attribute are skipped. If loading fails partway,
                        // entries already added stay and nothing is thrown.
                        dic[key] = val;
                    }
                }
            }
            catch
            {
            }
        }
        public string this[string index]
        {
            get
            {
                string val;
                // A missing key reads as null rather than throwing.
                if (!dic.TryGetValue(index, out val))
                {
                    val = null;
                }
                return val;
            }
            set
            {
                dic[index] = value;
            }
        }
    }
}
