// Stand-in for FaceLog's two servers, on one HttpListener bound to 127.0.0.1: the registration server
// (customers.txt) and the customer's server (projects.txt), speaking the protocol FaceLog's Comms and
// CommsImport speak. Each clocking is appended to a file.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using FaceLog;

namespace Server
{
    public sealed class StubServers : IDisposable
    {
        private readonly HttpListener m_listener = new HttpListener();
        private readonly string m_szClockings;
        private readonly Dictionary<string, string[]> m_customers;
        private readonly Dictionary<string, string[]> m_projects;

        /// <summary>Starts both servers on http://127.0.0.1:PORT/, writing clockings to szClockings.</summary>
        public StubServers(int nPort, string szClockings)
        {
            Address = "127.0.0.1:" + nPort;
            m_szClockings = szClockings;
            m_customers = Read("customers.txt");
            m_projects = Read("projects.txt");
            m_listener.Prefixes.Add("http://" + Address + "/");
            m_listener.Start();
            Task.Run(Serve);
        }

        /// <summary>host:port, as the customer's server address is stored.</summary>
        public string Address { get; }

        public void Dispose()
        {
            m_listener.Close();
        }

        private static Dictionary<string, string[]> Read(string szFile)
        {
            return File.ReadAllLines(Path.Combine(AppContext.BaseDirectory, szFile))
                .Where(line => line != "" && !line.StartsWith("#"))
                .Select(line => line.Split('\t'))
                .ToDictionary(cells => cells[0], cells => cells.Skip(1).ToArray());
        }

        private async Task Serve()
        {
            while (m_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await m_listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }
                using (var response = context.Response)
                {
                    string szBody = new StreamReader(context.Request.InputStream).ReadToEnd();
                    string szReply = Answer(context.Request.Url.AbsolutePath, HttpUtility.ParseQueryString(szBody));
                    if (szReply == null)
                    {
                        response.StatusCode = 404;
                        continue;
                    }
                    byte[] bytes = Encoding.ASCII.GetBytes(szReply);
                    response.ContentType = "text/plain";
                    response.OutputStream.Write(bytes, 0, bytes.Length);
                }
            }
        }

        /// <summary>The reply to a request, or null for an unknown function or project.</summary>
        private string Answer(string szPath, NameValueCollection form)
        {
            if (szPath == "/RegistrationService/Customer.asmx/GetTabletSetupEx")
            {
                return m_customers.TryGetValue(form["ID"] ?? "", out string[] row)
                    ? ";;;" + string.Join(":::", row.Select(cell => cell.Replace("{this}", Address))) + ";;;"
                    : ";;;;;;";
            }
            const string szService = "/GPSService/Service1.asmx/";
            if (!szPath.StartsWith(szService) || !szPath.EndsWith("IncludeProject") || !m_projects.TryGetValue(form["nProject"] ?? "", out string[] project))
            {
                return null;
            }
            string szFunction = szPath.Substring(szService.Length, szPath.Length - szService.Length - "IncludeProject".Length);
            string[][] rows;
            if (szFunction == "GetBiometricApis")
            {
                rows = new[] { new[] { "Keys" }, new[] { project[0] }, new[] { project[1] }, new[] { project[2] } };
            }
            else if (szFunction == "ClockIn" || szFunction == "ClockOut")
            {
                string szInOut = szFunction == "ClockIn" ? "in" : "out";
                File.AppendAllText(m_szClockings, form["szTime"] + "\tproject " + form["nProject"] + "\t" + szFunction + "\tnumber " + form["szNumber"] + "\tdevice " + form["szUnique"] + Environment.NewLine);
                rows = new[] { new[] { "Number " + form["szNumber"] + " clocked " + szInOut + " at " + form["szTime"] + "." } };
            }
            else
            {
                return null;
            }
            return ";;;" + Comms.Encrypt(string.Concat(rows.Select(row => string.Join(":::", row) + ";;;"))) + ";;;";
        }
    }
}
