// Stand-in for the back-end server (OpenHubWS) that commands the units: not a rebuild of it,
// only a plain SOAP 1.1 endpoint at /OpenHubWS/UIF.asmx on 127.0.0.1 that answers SignIn and
// Heartbeat with a methodResult of OK, so that Pieces' reports can be followed. Unit ids given
// after the port are the only units it knows; the calls of any other unit get "ERROR Unknown
// unit". It prints one line for each call, with the unit id and, for Heartbeat, the payload. The
// result element holds one element with methodResult and methodPayload: that inner element is
// the node the proxy returns under Mono, and the callers read it with
// SelectSingleNode("/methodResult").
// Start: mono stubs/OpenHubWS/bin/Debug/net48/OpenHubWS.exe <port> [unit id ...]
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml;

namespace OpenHubWS
{
    class Program
    {
        private const string Soap = "http://schemas.xmlsoap.org/soap/envelope/";
        private const string Service = "http://tempuri.org/";
        private static string[] _Units;

        static void Main(string[] args)
        {
            _Units = args.Skip(1).ToArray();
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + args[0] + "/OpenHubWS/");
            listener.Start();
            Console.WriteLine("OpenHubWS stand-in listening on http://127.0.0.1:" + args[0] + "/OpenHubWS/UIF.asmx");
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                try
                {
                    Answer(context);
                }
                catch (Exception Ex)
                {
                    Console.WriteLine("ERROR " + Ex.Message);
                    context.Response.StatusCode = 500;
                }
                context.Response.Close();
            }
        }

        private static void Answer(HttpListenerContext context)
        {
            XmlDocument request = new XmlDocument();
            request.XmlResolver = null;
            request.Load(context.Request.InputStream);
            XmlNamespaceManager ns = new XmlNamespaceManager(request.NameTable);
            ns.AddNamespace("soap", Soap);
            XmlElement call = (XmlElement)request.SelectSingleNode("/soap:Envelope/soap:Body/*", ns);
            string unitID = Value(call, "unitID");
            if (call.LocalName == "Heartbeat")
                Console.WriteLine("Heartbeat unitID=" + unitID + " payload=" + Value(call, "payload"));
            else if (call.LocalName == "SignIn")
                Console.WriteLine("SignIn unitID=" + unitID);
            else
                throw new Exception("Unknown call " + call.LocalName);

            string result = (_Units.Length == 0 || _Units.Contains(unitID)) ? "OK" : "ERROR Unknown unit";
            string response = "<?xml version=\"1.0\" encoding=\"utf-8\"?>" +
                "<soap:Envelope xmlns:soap=\"" + Soap + "\"><soap:Body>" +
                "<" + call.LocalName + "Response xmlns=\"" + Service + "\"><" + call.LocalName + "Result>" +
                "<methodResponse xmlns=\"\"><methodResult>" + result + "</methodResult><methodPayload /></methodResponse>" +
                "</" + call.LocalName + "Result></" + call.LocalName + "Response></soap:Body></soap:Envelope>";
            byte[] body = Encoding.UTF8.GetBytes(response);
            context.Response.ContentType = "text/xml; charset=utf-8";
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
        }

        private static string Value(XmlElement call, string name)
        {
            XmlElement element = call[name, Service];
            return element == null ? null : element.InnerText;
        }
    }
}
