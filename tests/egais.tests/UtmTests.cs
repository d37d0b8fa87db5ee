/*
 * Runs one EgaController against the UTM stub for the whole UtmTests class and checks its log and
 * mail. The status job reads the ID and certificate data from the stub's home page, a query reply
 * is zipped and mailed, a Ticket makes the task retry, and a query that was already sent hits the
 * stub's repeat interval. A theory drives EgaTask's S1Callback directly to check the retry delay
 * taken from refusal answers.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Stubs;
using Xunit;
using Zensania.Queue;

namespace egais.tests
{
    // Один запуск EgaController против заглушки УТМ: QueryNATTN отвечается тикетом,
    // QueryRestsShop_v2 уже был отправлен перед запуском (повтор в пределах интервала)
    public class UtmRun : IDisposable
    {
        public readonly UtmStub Utm;
        internal readonly EgaController Ctrl;

        public UtmRun()
        {
            XDocument data = XDocument.Load(Path.Combine(Env.Root, "stubs/utm.xml"));
            // Refusing QueryNATTN makes the stub answer it with a Ticket, which the Ticket test
            // below expects.
            data.Root.Element("QueryNATTN").SetAttributeValue("refuse", "1");
            string dataFile = Path.GetTempFileName();
            data.Save(dataFile);
            Utm = new UtmStub(dataFile, "http://localhost:18080/");
            // Builds request 23 exactly as the controller does and posts it first, so the stub
            // records the query time and the controller's own send of task 23 falls inside the
            // repeat interval.
            new EgaHtmlItemS1(23, "030000123456", null).GetParams(out string url, out string fileName, out string fileData, out TimeSpan timeout);
            using (HttpClient client = new HttpClient())
            using (MultipartFormDataContent content = new MultipartFormDataContent())
            {
                content.Add(new ByteArrayContent(Encoding.UTF8.GetBytes(fileData)), "xml_file", fileName);
                client.PostAsync("http://localhost:18080" + url, content).Result.EnsureSuccessStatusCode();
            }
            // The controller starts only after the stub and the early post, so its first requests
            // meet that state.
            Ctrl = new EgaController("http://localhost:18080");
        }

        public void Dispose()
        {
            Ctrl.Dispose();
            Utm.Dispose();
        }
    }

    /// <summary>
    /// xunit builds one UtmRun for every test in this class, so all of them wait on log lines from
    /// the same controller run, in whatever order the tests run.
    /// </summary>
    public class UtmTests : IClassFixture<UtmRun>
    {
        private UtmRun run;

        public UtmTests(UtmRun _run)
        {
            run = _run;
        }

        [Fact]
        public void StatusJobReadsIdAndStatusFromHomePage()
        {
            // The expected values come from stubs/utm.xml, shown on the stub's home page.
            Env.WaitLog(@"\*\* Получен ID: 030000123456$", 40);
            Assert.Contains("Дата создания БД: 2025-03-14 09:12:40", run.Ctrl.BaseData);
            Assert.Contains("PKI: FSRAR-RSA-030000123456 действителен с 2025-03-01 по 2026-12-31", run.Ctrl.BaseData);
            Assert.Contains("Сертификат ГОСТ: ООО Ромашка до 2027-02-28", run.Ctrl.BaseData);
        }

        [Fact]
        public void QueryReplyIsZippedAndMailed()
        {
            // Group 1 captures the zip path from the log; the test later checks that the file was
            // deleted after the mail went out.
            string zip = Env.WaitLog(@"Task-12: ответ загружен в файл (\S+)$", 240).Groups[1].Value;
            string mail = Env.WaitMail("Ega_srvc: ID-030000123456 Task-12", 60);
            Assert.Contains("<ns:ReplyRests>", Env.ZipEntry(mail));
            Assert.Contains("<FullName>Водка Пшеничная</FullName>", Env.ZipEntry(mail));
            Env.WaitLog("Файл " + Regex.Escape(zip) + " успешно отправлен.", 5);
            Assert.False(File.Exists(zip));
        }

        [Fact]
        public void TicketRestartsTaskInsteadOfDownload()
        {
            Env.WaitLog(@"Task-24: Повтор запроса через \(сек\): 3600, тикет ответа: /opt/out/Ticket/\d+$", 240);
            // A zero-second check that the Ticket never led to a processed request.
            Assert.Throws<TimeoutException>(() => Env.WaitLog("Task-24: запрос обработан", 0));
        }

        [Fact]
        public void RepeatedQueryIsRetriedNoLaterThanTaskDefault()
        {
            // Task 23 was already posted by UtmRun, so the stub refuses it with the seconds left
            // and the task logs a retry of 300 s.
            Env.WaitLog(@"Task-23: повтор запрос через \(сек\): 300$", 40);
        }

        [Theory]
        [InlineData(91, "Повторите отправку документа через 3 сек", 15)]
        [InlineData(92, "Повторите отправку документа через 100 сек", 105)]
        [InlineData(93, "Документ не принят", 300)]
        public void RefusedQueryRetryTimeIsTakenFromAnswerAndBounded(int reqID, string answer, int seconds)
        {
            // Task numbers 91 to 93 are not used by the controller run, so their log lines cannot
            // be mixed up with it. The rows are: an answer asking for 3 s expects a 15 s retry,
            // one asking for 100 s expects 105 s, and an answer without seconds expects 300 s.
            EgaTask task = new EgaTask(reqID, "030000123456", null);
            // Sets etS1Waiting before calling S1Callback with false and the answer text, as if the
            // query had been refused.
            typeof(EgaTask).GetField("state", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(task, EgaTaskState.etS1Waiting);
            typeof(EgaTask).GetMethod("S1Callback", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(task, new object[] { false, answer });
            task.Dispose();
            Env.WaitLog($@"Task-{reqID}: повтор запрос через \(сек\): {seconds}$", 1);
        }
    }
}
