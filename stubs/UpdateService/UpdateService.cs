/*
 * Stand-in for the maker's update service (JcCheckVersion.asmx) that JcUpdateDetector asks through
 * com.dalsafen.JcCheckVersion. The maker's server cannot be had here, so this small console
 * program serves the same SOAP 1.1 call on 127.0.0.1:
 *
 *     mono bin/UpdateService.exe PORT DATAFILE
 *
 * CheckVersion(product, language) answers the product's latest "version#message#link" from the
 * data file, one line per product and language: product<TAB>language<TAB>version#message#link,
 * where the language "*" serves every language without a line of its own; empty lines and lines
 * starting with # are skipped. A product the file does not know gets "0.0##": a version no
 * installed version is older than, so the client finds no newer version.
 * Each request is written to stdout as "CheckVersion product=... language=... -> answer".
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security;
using System.Text;
using System.Xml;

namespace UpdateService
{
    public static class Program
    {
        private const string SoapNs = "http://schemas.xmlsoap.org/soap/envelope/";
        private const string ServiceNs = "http://tempuri.org/";

        public static void Main(string[] args)
        {
            var versions = new Dictionary<string, string>();
            foreach (string line in File.ReadAllLines(args[1]))
            {
                if (line.Length == 0 || line.StartsWith("#")) continue;
                string[] parts = line.Split('\t');
                versions[parts[0] + "\t" + parts[1]] = parts[2];
            }

            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + args[0] + "/");
            listener.Start();
            Console.WriteLine("Listening on http://127.0.0.1:" + args[0] + "/");

            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                XmlDocument request = new XmlDocument();
                request.Load(context.Request.InputStream);
                XmlNamespaceManager ns = new XmlNamespaceManager(request.NameTable);
                ns.AddNamespace("soap", SoapNs);
                ns.AddNamespace("t", ServiceNs);
                string product = request.SelectSingleNode("/soap:Envelope/soap:Body/t:CheckVersion/t:product", ns)?.InnerText;
                string language = request.SelectSingleNode("/soap:Envelope/soap:Body/t:CheckVersion/t:language", ns)?.InnerText;

                string answer;
                if (!versions.TryGetValue(product + "\t" + language, out answer)
                    && !versions.TryGetValue(product + "\t*", out answer))
                {
                    answer = "0.0##";
                }
                Console.WriteLine("CheckVersion product={0} language={1} -> {2}", product, language, answer);

                byte[] body = Encoding.UTF8.GetBytes(
                    "<?xml version=\"1.0\" encoding=\"utf-8\"?>"
                    + "<soap:Envelope xmlns:soap=\"" + SoapNs + "\"><soap:Body>"
                    + "<CheckVersionResponse xmlns=\"" + ServiceNs + "\"><CheckVersionResult>"
                    + SecurityElement.Escape(answer)
                    + "</CheckVersionResult></CheckVersionResponse></soap:Body></soap:Envelope>");
                context.Response.ContentType = "text/xml; charset=utf-8";
                context.Response.ContentLength64 = body.Length;
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }
    }
}
