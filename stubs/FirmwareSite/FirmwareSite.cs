// Stand-in for the firmware website, which cannot be reached from here. It serves a site folder
// over HTTPS: Source_Files/Source.xml and Default_Prog_Files/Def_Prog.xml list the files of the
// site's Source_Files and Default_Prog_Files folders as WebUpdate.get_file_info reads them, and
// any other path gives that file's bytes. Clients reach it through http_proxy (Mono's WebClient
// takes it for https addresses too): each connection opens with CONNECT, then TLS with site.pfx,
// a self-signed certificate for the site's host name (site.crt is its public part).
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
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

        public static readonly X509Certificate2 Certificate = Load_Certificate();

        private static X509Certificate2 Load_Certificate()
        {
            using (Stream pfx = typeof(Site).Assembly.GetManifestResourceStream("FirmwareSite.site.pfx"))
            using (MemoryStream bytes = new MemoryStream())
            {
                pfx.CopyTo(bytes);
                return new X509Certificate2(bytes.ToArray(), "");
            }
        }

        public static TcpListener Start(string site_dir, int port)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Thread thread = new Thread(() =>
            {
                while (true)
                {
                    TcpClient client;
                    try
                    {
                        client = listener.AcceptTcpClient();
                    }
                    catch (Exception)
                    {
                        return;    //  the listener was stopped
                    }
                    ThreadPool.QueueUserWorkItem(state =>
                    {
                        using (client)
                        {
                            try
                            {
                                Answer(client.GetStream(), site_dir);
                            }
                            catch (Exception)
                            {
                                //  the connection closes without an answer
                            }
                        }
                    });
                }
            });
            thread.IsBackground = true;
            thread.Start();
            return listener;
        }

        private static void Answer(NetworkStream network, string site_dir)
        {
            if (!Read_Head(network).StartsWith("CONNECT "))
            {
                return;    //  plain HTTP is not answered
            }
            Send(network, "HTTP/1.1 200 Connection established\r\n\r\n", new byte[0]);
            using (SslStream tls = new SslStream(network))
            {
                tls.AuthenticateAsServer(Certificate);
                string path = Uri.UnescapeDataString(Read_Head(tls).Split(' ')[1]).TrimStart('/');
                string file = Path.Combine(site_dir, path);
                string status = "200 OK";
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
                    status = "404 Not Found";
                    body = new byte[0];
                }
                Send(tls, "HTTP/1.1 " + status + "\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n", body);
            }
        }

        // Reads a request's line and headers; returns the request line.
        private static string Read_Head(Stream stream)
        {
            StringBuilder head = new StringBuilder();
            while (!head.ToString().EndsWith("\r\n\r\n"))
            {
                int b = stream.ReadByte();
                if (b < 0)
                {
                    throw new IOException("The connection closed");
                }
                head.Append((char)b);
            }
            return head.ToString().Substring(0, head.ToString().IndexOf('\r'));
        }

        private static void Send(Stream stream, string head, byte[] body)
        {
            byte[] head_bytes = Encoding.ASCII.GetBytes(head);
            stream.Write(head_bytes, 0, head_bytes.Length);
            stream.Write(body, 0, body.Length);
            stream.Flush();
        }

        // One <File Name SizeByte ModifiedDate/> a file: the size with thousands commas, the write
        // time in Central time as M/d/yyyy h:mm:ss tt.
        private static byte[] Listing(string dir)
        {
            TimeZoneInfo central = TimeZoneInfo.FindSystemTimeZoneById("Central Standard Time");
            XElement files = new XElement("Files", Directory.GetFiles(dir).Select(f => new XElement("File",
                new XAttribute("Name", Path.GetFileName(f)),
                new XAttribute("SizeByte", new FileInfo(f).Length.ToString("N0", CultureInfo.InvariantCulture)),
                new XAttribute("ModifiedDate", TimeZoneInfo.ConvertTime(File.GetLastWriteTime(f), central).ToString("M/d/yyyy h:mm:ss tt", CultureInfo.InvariantCulture)))));
            return Encoding.UTF8.GetBytes(files.ToString());
        }
    }
}
