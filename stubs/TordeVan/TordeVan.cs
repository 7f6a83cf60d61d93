// Stand-in for the TordeVan data web service, which can't be had here. It answers the one SOAP
// call that GartaNix makes, DataExchange, for the one account in its settings, and serves the
// records of Records.xml.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml.Linq;

using Configuration = System.Configuration;
using Text = System.Text;

namespace TordeVan
{
    /// <summary>
    /// Listens at the Prefix of its settings and answers each POST of a SOAP 1.1 DataExchange call:
    /// LogOn, RequestReportToken, RequestPagedData and LogOff, as ApiCallData XML in its data argument.
    /// A refusal is a SOAP fault whose faultstring is AccessDenied or CallLimitExceeded; any other
    /// failure is a fault with its own text. Runs until stopped.
    /// </summary>
    class Service
    {
        private static readonly XNamespace soap = "http://schemas.xmlsoap.org/soap/envelope/";
        private static readonly XNamespace obnolor = "http://obnolor.com/";
        private static readonly string[] filterNames = { "Active", "AcademicScholarly", "Refereed", "ElectronicEdition" };

        private const string accessDenied = "AccessDenied";
        private const string callLimitExceeded = "CallLimitExceeded";

        private string userName = Configuration.ConfigurationManager.AppSettings.Get("UserName");
        private string password = Configuration.ConfigurationManager.AppSettings.Get("Password");
        private int callLimitSeconds = Convert.ToInt32(Configuration.ConfigurationManager.AppSettings.Get("CallLimitSeconds"));
        private int pageSize = Convert.ToInt32(Configuration.ConfigurationManager.AppSettings.Get("PageSize"));
        private List<XElement> records = XElement.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Records.xml"))
            .Elements("PeltalorDataRecord").ToList();

        private string sessionToken = null;  // The account's live session, if any.
        private DateTime lastReportRequest = DateTime.MinValue;
        private Dictionary<string, List<XElement>> reports = new Dictionary<string, List<XElement>>();  // The account's report tokens.

        public static void Main(string[] args)
        {
            new Service().listen(Configuration.ConfigurationManager.AppSettings.Get("Prefix"));
        }

        /// <summary>
        /// Answers the requests at the prefix, one at a time, until stopped.
        /// </summary>
        /// <param name="prefix">URL prefix to listen at</param>

        private void listen(string prefix)
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            Console.WriteLine("TordeVan stand-in listening at " + prefix);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                XElement body;
                try
                {
                    string data = XDocument.Load(context.Request.InputStream).Descendants(obnolor + "data").Single().Value;
                    body = new XElement(obnolor + "DataExchangeResponse",
                        new XElement("result", dataExchange(XElement.Parse(data)).ToString()));
                }
                catch (Exception ex)
                {
                    context.Response.StatusCode = 500;
                    body = new XElement(soap + "Fault",
                        new XElement("faultcode", "soap:Server"), new XElement("faultstring", ex.Message));
                }
                byte[] reply = Text.Encoding.UTF8.GetBytes(new XElement(soap + "Envelope",
                    new XAttribute(XNamespace.Xmlns + "soap", soap), new XElement(soap + "Body", body)).ToString());
                context.Response.ContentType = "text/xml; charset=utf-8";
                context.Response.OutputStream.Write(reply, 0, reply.Length);
                context.Response.Close();
            }
        }

        /// <summary>
        /// Carries out one ApiCallData call.
        /// </summary>
        /// <param name="call">The ApiCallData element</param>
        /// <returns>The ReturnValueData element to answer with</returns>

        private XElement dataExchange(XElement call)
        {
            string api = (string)call.Element("Api");
            if (api == "LogOn")
            {
                return logOn(call.Element("AuthenticationData"));
            }
            if (sessionToken == null || (string)call.Element("Token") != sessionToken)
            {
                throw new Exception(accessDenied);
            }
            switch (api)
            {
                case "RequestReportToken":
                    return requestReportToken(call.Element("RequestReportToken"));
                case "RequestPagedData":
                    return requestPagedData(call.Element("RequestPagedData"));
                case "LogOff":
                    sessionToken = null;
                    reports.Clear();
                    return new XElement("ReturnValueData");
                default:
                    throw new Exception("Unknown Api: " + api);
            }
        }

        /// <summary>
        /// Starts a new session for the account, ending its earlier one.
        /// </summary>
        /// <param name="authentication">The AuthenticationData element</param>
        /// <returns>ReturnValueData with the session's Token</returns>

        private XElement logOn(XElement authentication)
        {
            if ((string)authentication.Element("UserName") != userName || (string)authentication.Element("Password") != password)
            {
                throw new Exception(accessDenied);
            }
            sessionToken = Guid.NewGuid().ToString();
            return new XElement("ReturnValueData", new XElement("Token", sessionToken));
        }

        /// <summary>
        /// Selects the records that pass the filters and keeps them under a new report token.
        /// </summary>
        /// <param name="request">The RequestReportToken element</param>
        /// <returns>ReturnValueData with the ReportToken and its NumPages</returns>

        private XElement requestReportToken(XElement request)
        {
            DateTime now = DateTime.UtcNow;
            bool tooSoon = now - lastReportRequest < TimeSpan.FromSeconds(callLimitSeconds);
            lastReportRequest = now;
            if (tooSoon)
            {
                throw new Exception(callLimitExceeded);
            }
            List<XElement> selected = records.Where(record => filterNames.All(name =>
                !bool.Parse((string)request.Element("Filter" + name)) || bool.Parse((string)record.Element(name)))).ToList();
            string reportToken = Guid.NewGuid().ToString();
            reports[reportToken] = selected;
            return new XElement("ReturnValueData", new XElement("ReportToken", reportToken),
                new XElement("NumPages", (selected.Count + pageSize - 1) / pageSize));
        }

        /// <summary>
        /// Gives one page of a report's records.
        /// </summary>
        /// <param name="request">The RequestPagedData element</param>
        /// <returns>ReturnValueData with that page's PeltalorDataRecords</returns>

        private XElement requestPagedData(XElement request)
        {
            List<XElement> report;
            if (!reports.TryGetValue((string)request.Element("ReportToken"), out report))
            {
                throw new Exception("Unknown report token.");
            }
            int pageNumber = (int)request.Element("PageNumber");
            if (pageNumber < 1 || (pageNumber - 1) * pageSize >= report.Count)
            {
                throw new Exception("No page #" + pageNumber + " in that report.");
            }
            return new XElement("ReturnValueData", new XElement("PeltalorDataRecords",
                report.Skip((pageNumber - 1) * pageSize).Take(pageSize)));
        }
    }
}
