/*
 * Holds process-wide logging and configuration state, which InitLogger must fill before any other
 * code logs or reads conf. It records the assembly version and location, configures log4net from a
 * .logconfig file beside the DLL, and loads conf.xml from the same folder.
 */
using System;
using System.IO;
using System.Reflection;
using log4net;
using log4net.Config;
using Zensania.Utils;

namespace Zensania.Queue
{
    class logger
    {
        private static ILog log;
        private static Conf cnf;
        public static Version version;
        public static string dllPath;
        public static string dirPath;
        public static bool debugVer;

        public static void InitLogger()
        {
            Assembly assm = typeof(logger).Assembly;
            version = assm.GetName().Version;
            dllPath = new Uri(assm.CodeBase).LocalPath;
            dirPath = Path.GetDirectoryName(dllPath);

            log = LogManager.GetLogger("DLL_LOGGER");
            XmlConfigurator.Configure(new FileInfo(dllPath + ".logconfig"));

            cnf = new Conf();

            // Defaults are assigned before conf.xml is read.
            cnf["baseaddress"] = "http://localhost:8080";
            cnf["smtphost"] = "smtp.yandex.ru";
            cnf["smtpport"] = "25";
            cnf.LoadFromFile(Path.Combine(dirPath, "conf.xml"));

            // Any non-blank debugver value sets debugVer and picks the test recipient for mailto.
            if (debugVer = !string.IsNullOrWhiteSpace(cnf["debugver"]))
            {
                cnf["mailto"] = "test@test.example";
            }
            else
            {
                cnf["mailto"] = "monitoring@service.example";
            }
        }

        public static ILog Log
        {
            get { return log; }
        }

        public static Conf conf
        {
            get { return cnf; }
        }
    }
}
