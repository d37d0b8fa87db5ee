/*
 * Extracts six values from a status HTML page and renders them as multi-line text: the database
 * creation date, the date of the oldest unsent retail document, two certificate validity lines,
 * and the RSA and GOST certificate blocks. Load fills the fields that AsString reads, and
 * EgaController calls Load on each successful page fetch.
 */
using System;
using System.Text.RegularExpressions;

namespace Zensania.Queue
{
    class EgaBaseData
    {
        private string baseDate;
        private string lastDoc;
        private string sert1;
        private string sert2;
        private string sertRSA;
        private string sertGOST;

        public EgaBaseData()
        {
        }

        public EgaBaseData(string content)
        {
            this.Load(content);
        }

        public void Load(string content)
        {
            // Singleline lets .* cross line breaks, so the sections may sit far apart, but they
            // must appear in this order. If any section is missing, the whole match fails and
            // every field keeps its earlier value, which is null before the first success.
            Regex rgx = new Regex(@"Дата создания базы данных:\s*</h3>[^<]*<pre>([^<""]*)</pre>.*" +
                @"Дата самого старого неотправленного розничного документа:\s*</h3>[^<]*<pre>([^<""]*)</pre>.*" +
                @"Срок действия сертификата:\s*</h3>[^<]*<pre>.*(PKI[^<""]*)</pre>.*<pre>.*(ГОСТ[^<""]*)</pre>.*" +
                @"<pre id=""RSA""[^>]*>([^<""]*)</pre>.*<pre id=""GOST""[^>]*>([^<""]*)</pre>"
                , RegexOptions.Singleline | RegexOptions.IgnoreCase);
            Match m = rgx.Match(content);
            if (m.Success)
            {
                baseDate = m.Groups[1].Value;
                lastDoc = m.Groups[2].Value;
                sert1 = m.Groups[3].Value;
                sert2 = m.Groups[4].Value;
                sertRSA = m.Groups[5].Value;
                sertGOST = m.Groups[6].Value;
            }
        }

        public string AsString()
        {
            // Index 6 is the newline, so a null field prints as empty text.
            return string.Format("Дата создания БД: {0}{6}" + 
                "Дата самого старого неотправленного розничного документа:{6}{1}{6}{6}" + 
                "Срок действия сертификата:{6}{2}{6}{3}{6}" + 
                "Сертификат RSA: {4}{6}" + "Сертификат ГОСТ: {5}{6}", 
                baseDate, lastDoc, sert1, sert2, sertRSA, sertGOST, Environment.NewLine);
        }
    }
}
