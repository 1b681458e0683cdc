// Stand-in for the update server, which can't be had here: it answers update.svc (LastVersionClient,
// LastVersionCDP) over SOAP 1.1 as connectServer/IupdateClient.cs asks it, and serves the files of a folder
// (updates and plug-in zips). Arguments: an HttpListener prefix and the folder of update files.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace UpdateServer
{
    public static class Program
    {
        private static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
        private static readonly XNamespace Contract = "http://update.vendor.example";

        public static void Main(string[] args)
        {
            Start(args[0], args[1]);
            Console.WriteLine("Escuchando en " + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        public static HttpListener Start(string prefix, string folder)
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    try
                    {
                        Answer(listener.GetContext(), folder);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex.Message);
                    }
                }
            }) { IsBackground = true }.Start();
            return listener;
        }

        private static void Answer(HttpListenerContext context, string folder)
        {
            string name = Path.GetFileName(context.Request.Url.AbsolutePath);
            byte[] body = new byte[0];

            if (context.Request.HttpMethod == "POST" && name == "update.svc")
            {
                //SOAPAction: "http://update.vendor.example/Iupdate/<operación>"
                string operation = context.Request.Headers["SOAPAction"].Trim('"');
                operation = operation.Substring(operation.LastIndexOf('/') + 1);
                string terminalVersion = (string)XDocument.Load(context.Request.InputStream).Descendants(Contract + "terminalVersion").FirstOrDefault();
                string result = LastVersion(folder, operation == "LastVersionCDP" ? "WelvitiaCDP-" : "Welvitia-", terminalVersion);

                XElement envelope = new XElement(Soap + "Envelope", new XAttribute(XNamespace.Xmlns + "s", Soap),
                    new XElement(Soap + "Body",
                        new XElement(Contract + (operation + "Response"),
                            new XElement(Contract + (operation + "Result"), result))));
                body = Encoding.UTF8.GetBytes(envelope.ToString(SaveOptions.DisableFormatting));
                context.Response.ContentType = "text/xml; charset=utf-8";
            }
            else if (File.Exists(Path.Combine(folder, name)))
            {
                body = File.ReadAllBytes(Path.Combine(folder, name));
            }
            else
            {
                context.Response.StatusCode = 404;
            }

            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }

        /// <summary>
        /// El nombre del fichero <prefijo><versión>.zip de la versión más alta sobre la del terminal, o vacío
        /// </summary>
        private static string LastVersion(string folder, string prefix, string terminalVersion)
        {
            string last = string.Empty;
            Version lastVersion = ToVersion(terminalVersion);

            foreach (string file in Directory.GetFiles(folder, prefix + "*.zip"))
            {
                string name = Path.GetFileName(file);
                Version version = ToVersion(name.Substring(prefix.Length, name.Length - prefix.Length - ".zip".Length));
                if (version > lastVersion)
                {
                    last = name;
                    lastVersion = version;
                }
            }
            return last;
        }

        //"1", que da FileVersion sin ejecutable, no es una versión: queda por debajo de todas
        private static Version ToVersion(string version)
        {
            Version result;
            return Version.TryParse(version, out result) ? result : new Version();
        }
    }
}
