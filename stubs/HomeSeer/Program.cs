// Stand-in for HomeSeer: starts the real plug-in (HSPI) as HomeSeer does, serves its pages and the
// files under html/ on http://127.0.0.1:PORT/, and takes typed commands on standard input.
// Arguments: the plug-in instance name ("" for none), the web port (8080).
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using HSPI_ITUNES_DAAP;

namespace HomeSeerStandIn
{
    internal class Program
    {
        private const string HELP = "Commands: list | press REF LABEL [VALUE] | speak TEXT | quit";

        private static void Main(string[] args)
        {
            var instance = args.Length > 0 ? args[0] : "";
            var port = args.Length > 1 ? int.Parse(args[1]) : 8080;
            var hs = new HomeSeerHost();
            var plugin = new HSPI(hs, hs, instance);
            hs.Plugin = plugin;
            Console.WriteLine("Starting plug-in {0} \"{1}\": capabilities {2}, access level {3}", plugin.Name, plugin.InstanceFriendlyName(), plugin.Capabilities(), plugin.AccessLevel());
            var error = plugin.InitIO("");
            Console.WriteLine(error == "" ? "Plug-in started, status " + plugin.InterfaceStatus() : "Plug-in failed to start: " + error);

            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    var context = listener.GetContext();
                    ThreadPool.QueueUserWorkItem(_ => Serve(hs, context));
                }
            }) { IsBackground = true }.Start();
            Console.WriteLine("Web server on http://127.0.0.1:{0}/", port);
            Console.WriteLine(HELP);

            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                try
                {
                    Command(hs, line.Trim());
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Command failed: " + ex.Message);
                }
            }
            plugin.ShutdownIO();
            Console.WriteLine("Plug-in shut down");
            Environment.Exit(0);
        }

        private static void Command(HomeSeerHost hs, string line)
        {
            var words = line.Split(new[] { ' ' }, 3);
            if (words[0] == "list")
            {
                foreach (var device in hs.Devices)
                {
                    var dvRef = device.get_Ref(hs);
                    Console.WriteLine("device {0} | {1} | {2} | {3} | {4}", dvRef, device.get_Name(hs), device.get_devValue(hs), device.get_devString(hs), string.Join(", ", hs.ControlLabels(dvRef)));
                }
                Console.WriteLine("listed {0} devices", hs.Devices.Count);
            }
            else if (words[0] == "press" && words.Length == 3)
            {
                // A last word that is a number is the slider's value when the whole text is no label.
                var dvRef = int.Parse(words[1]);
                var label = words[2];
                var control = hs.CAPIGetSingleControl(dvRef, true, label, false, true);
                double value = 0;
                var split = label.LastIndexOf(' ');
                if (control == null && split > 0 && double.TryParse(label.Substring(split + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                {
                    control = hs.CAPIGetSingleControl(dvRef, true, label.Substring(0, split), false, true);
                    if (control != null)
                    {
                        control.ControlValue = value;
                    }
                }
                if (control == null)
                {
                    Console.WriteLine("Device {0} has no control \"{1}\"", dvRef, label);
                    return;
                }
                hs.CAPIControlHandler(control);
                Console.WriteLine("pressed {0} {1} {2}", dvRef, control.Label, control.ControlValue);
            }
            else if (words[0] == "speak" && words.Length > 1)
            {
                var text = line.Substring(6);
                if (hs.ProxySpeaker)
                {
                    hs.Plugin.SpeakIn(0, text, false, "");
                }
                else
                {
                    hs.SpeakProxy(0, text, false, "");
                }
            }
            else
            {
                Console.WriteLine(HELP);
            }
        }

        /// <summary>
        /// A registered page goes to the plug-in (GET with the query, POST with the form); any other
        /// path is a file under html/, the current folder's first, then the program's.
        /// </summary>
        private static void Serve(HomeSeerHost hs, HttpListenerContext context)
        {
            var response = context.Response;
            try
            {
                var path = Uri.UnescapeDataString(context.Request.Url.AbsolutePath.TrimStart('/'));
                byte[] body;
                if (hs.Pages.Contains(path))
                {
                    // Both calls pass the fixed user "admin" with rights 1, where HomeSeer passes
                    // the name and rights of the user signed in to its web pages.
                    string html;
                    if (context.Request.HttpMethod == "POST")
                    {
                        html = hs.Plugin.PostBackProc(path, new StreamReader(context.Request.InputStream).ReadToEnd(), "admin", 1);
                    }
                    else
                    {
                        html = hs.Plugin.GetPagePlugin(path, "admin", 1, context.Request.Url.Query.TrimStart('?'));
                    }
                    response.ContentType = "text/html; charset=utf-8";
                    body = Encoding.UTF8.GetBytes(html);
                }
                else
                {
                    var file = new[] { "html", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "html") }.Select(root => Path.Combine(root, path)).FirstOrDefault(File.Exists);
                    if (path.Contains("..") || file == null)
                    {
                        response.StatusCode = 404;
                        body = Encoding.UTF8.GetBytes("Not found");
                    }
                    else
                    {
                        body = File.ReadAllBytes(file);
                    }
                }
                response.ContentLength64 = body.Length;
                response.OutputStream.Write(body, 0, body.Length);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Web request failed: " + ex.Message);
                response.StatusCode = 500;
            }
            response.Close();
        }
    }
}
