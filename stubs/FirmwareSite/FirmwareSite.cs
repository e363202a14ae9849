// Stand-in for the firmware website, which cannot be reached from here. It serves a site folder
// over HTTP: Source_Files/Source.xml and Default_Prog_Files/Def_Prog.xml list the files of the
// site's Source_Files and Default_Prog_Files folders as WebUpdate.get_file_info reads them, and
// any other path gives that file's bytes. Clients reach it through http_proxy.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace FirmwareSite
{
    public static class Site
    {
        static void Main(string[] args)   //  FirmwareSite.exe <site folder> <port>
        {
            Start(args[0], Convert.ToInt32(args[1]));
            Console.WriteLine("Serving " + args[0] + " on port " + args[1]);
            Thread.Sleep(Timeout.Infinite);
        }

        public static HttpListener Start(string site_dir, int port)
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://*:" + port + "/");
            listener.Start();
            Thread thread = new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = listener.GetContext();
                    }
                    catch (Exception)
                    {
                        return;    //  the listener was stopped
                    }
                    try
                    {
                        Answer(context, site_dir);
                    }
                    catch (Exception)
                    {
                        context.Response.Abort();
                    }
                }
            });
            thread.IsBackground = true;
            thread.Start();
            return listener;
        }

        private static void Answer(HttpListenerContext context, string site_dir)
        {
            string path = Uri.UnescapeDataString(context.Request.Url.AbsolutePath).TrimStart('/');
            string file = Path.Combine(site_dir, path);
            byte[] body;
            if (path == "Source_Files/Source.xml")
            {
                body = Listing(Path.Combine(site_dir, "Source_Files"));
            }
            else if (path == "Default_Prog_Files/Def_Prog.xml")
            {
                body = Listing(Path.Combine(site_dir, "Default_Prog_Files"));
            }
            else if (File.Exists(file))
            {
                body = File.ReadAllBytes(file);
            }
            else
            {
                context.Response.StatusCode = 404;
                body = new byte[0];
            }
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }

        // One <File Name SizeByte ModifiedDate/> a file: the size with thousands commas, the write
        // time in Eastern time as M/d/yyyy h:mm:ss tt.
        private static byte[] Listing(string dir)
        {
            TimeZoneInfo eastern = TimeZoneInfo.FindSystemTimeZoneById("Eastern Standard Time");
            XElement files = new XElement("Files", Directory.GetFiles(dir).Select(f => new XElement("File",
                new XAttribute("Name", Path.GetFileName(f)),
                new XAttribute("SizeByte", new FileInfo(f).Length.ToString("N0", CultureInfo.InvariantCulture)),
                new XAttribute("ModifiedDate", TimeZoneInfo.ConvertTime(File.GetLastWriteTime(f), eastern).ToString("M/d/yyyy h:mm:ss tt", CultureInfo.InvariantCulture)))));
            return Encoding.UTF8.GetBytes(files.ToString());
        }
    }
}
