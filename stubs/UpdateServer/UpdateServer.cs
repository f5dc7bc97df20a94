// Stand-in for the plug-in's update web server (which can't be had): it listens on 127.0.0.1 and is
// reached as the web proxy (http_proxy=http://127.0.0.1:8080, no_proxy=127.0.0.1,localhost). It
// answers the internet check (/generate_204) with 204, serves every other request's path from a
// folder, and answers 404 where there is no file. It answers no https, so the licence server stays
// unreachable.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UpdateServer
{
    public class UpdateServer
    {
        private readonly string folder;
        private readonly TcpListener listener;

        public UpdateServer(string folder, int port)
        {
            this.folder = Path.GetFullPath(folder);
            listener = new TcpListener(IPAddress.Loopback, port);
        }

        public void Start()
        {
            listener.Start();
            Task.Run(Serve);
        }

        public void Stop()
        {
            listener.Stop();
        }

        private async Task Serve()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = await listener.AcceptTcpClientAsync();
                }
                catch (Exception)
                {
                    return;
                }
                _ = Task.Run(() => Answer(client));
            }
        }

        private void Answer(TcpClient client)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                StreamReader reader = new StreamReader(stream, Encoding.ASCII);
                string[] request = (reader.ReadLine() ?? "").Split(' ');
                while (!string.IsNullOrEmpty(reader.ReadLine()))
                {
                }
                if (request.Length < 3 || request[0] != "GET")
                {
                    Reply(stream, "405 Method Not Allowed", new byte[0]);
                    return;
                }
                // Through a proxy the target is a whole URL; only its path picks the file.
                string path = Uri.TryCreate(request[1], UriKind.Absolute, out Uri url) ? url.AbsolutePath : request[1].Split('?')[0];
                string file = Path.GetFullPath(Path.Combine(folder, Uri.UnescapeDataString(path).TrimStart('/')));
                if (path == "/generate_204")
                {
                    Reply(stream, "204 No Content", null);
                }
                else if (file.StartsWith(folder + Path.DirectorySeparatorChar) && File.Exists(file))
                {
                    Reply(stream, "200 OK", File.ReadAllBytes(file));
                }
                else
                {
                    Reply(stream, "404 Not Found", Encoding.ASCII.GetBytes("Not found"));
                }
                Console.WriteLine(request[0] + " " + request[1]);
            }
        }

        private static void Reply(NetworkStream stream, string status, byte[] body)
        {
            string head = "HTTP/1.1 " + status + "\r\nConnection: close\r\n"
                + (body != null ? "Content-Type: application/octet-stream\r\nContent-Length: " + body.Length + "\r\n" : "") + "\r\n";
            byte[] headBytes = Encoding.ASCII.GetBytes(head);
            stream.Write(headBytes, 0, headBytes.Length);
            if (body != null)
            {
                stream.Write(body, 0, body.Length);
            }
        }

        /// <summary>Usage: UpdateServer.exe folder [port]; the port is 8080 by default.</summary>
        public static void Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("Usage: UpdateServer.exe folder [port]");
                return;
            }
            int port = args.Length > 1 ? int.Parse(args[1]) : 8080;
            new UpdateServer(args[0], port).Start();
            Console.WriteLine("Serving " + Path.GetFullPath(args[0]) + " as the web proxy on 127.0.0.1:" + port);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
