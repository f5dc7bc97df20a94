// Stand-in for a Poynt terminal running the Moolah Bridge app (a device, not rebuilt): it answers the
// plug-in's HTTP calls on 127.0.0.1:8765 and mDNS queries for its service on the loopback interface,
// keeps its payments in memory, and lets a person at its console play the customer.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DNS.Protocol;
using DNS.Protocol.ResourceRecords;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MoolahBridge
{
    public class Terminal
    {
        public const int Port = 8765;
        public const string Service = "_nsdPoyntPaymentBridge._tcp.local";
        private static readonly string[] Statuses = { "AUTHORIZED", "CANCELLED", "COMPLETED", "FAILED", "REFUNDED", "VOIDED", "DECLINED" };

        public string Name { get; }
        public string LogPath { get; }
        private readonly Dictionary<string, Payment> payments = new Dictionary<string, Payment>();
        private readonly Random random = new Random();
        private readonly object sync = new object();
        private string openReference;
        private HttpListener http;
        private UdpClient mdns;

        public class Payment
        {
            public string reference_id;
            public int amount;
            public string status;
            public string method;
            public string approval_code;
            public string settlement_id;
            public string account_id;
        }

        public Terminal(string name)
        {
            Name = name;
            LogPath = Path.Combine(Path.GetTempPath(), "moolah-bridge-" + Port + ".log");
        }

        public void Start()
        {
            http = new HttpListener();
            http.Prefixes.Add("http://127.0.0.1:" + Port + "/");
            http.Start();
            Task.Run(ServeHttp);

            mdns = new UdpClient();
            mdns.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            mdns.Client.Bind(new IPEndPoint(IPAddress.Parse("224.0.0.251"), 5353));
            mdns.JoinMulticastGroup(IPAddress.Parse("224.0.0.251"), IPAddress.Loopback);
            Task.Run(ServeMdns);
            Log("started as " + Name);
        }

        public void Stop()
        {
            http?.Close();
            mdns?.Close();
            http = null;
            mdns = null;
        }

        /// <summary>A payment as the terminal stores it, or null.</summary>
        public Payment Find(string referenceId)
        {
            lock (sync)
            {
                return payments.TryGetValue(referenceId, out Payment payment) ? payment : null;
            }
        }

        public string OpenReference
        {
            get { lock (sync) return openReference; }
        }

        /// <summary>
        /// The customer's act on the open payment: a PaymentStatus name, COMPLETED optionally followed
        /// by card or cash. Returns what the console shows.
        /// </summary>
        public string Customer(string line)
        {
            string[] words = line.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            string status = words.Length > 0 ? words[0].ToUpperInvariant() : "";
            if (!Statuses.Contains(status))
            {
                return "Type one of " + string.Join(", ", Statuses) + " (COMPLETED may be followed by card or cash).";
            }
            lock (sync)
            {
                if (openReference == null)
                {
                    return "No payment is being collected.";
                }
                Payment payment = payments[openReference];
                payment.status = status;
                payment.method = status == "COMPLETED" && words.Length > 1 ? words[1].ToLowerInvariant() : "card";
                if (status != "AUTHORIZED")
                {
                    openReference = null;
                }
                Log("customer: " + payment.reference_id + " " + status + " " + payment.method);
                return "Payment " + payment.reference_id + " is " + status + (status == "COMPLETED" ? " by " + payment.method : "") + ".";
            }
        }

        private async Task ServeHttp()
        {
            HttpListener listener = http;
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }
                try
                {
                    Answer(context);
                }
                catch (Exception e)
                {
                    Log("error: " + e.Message);
                }
            }
        }

        private void Answer(HttpListenerContext context)
        {
            string path = context.Request.Url.AbsolutePath;
            string body = new StreamReader(context.Request.InputStream).ReadToEnd();
            Log(context.Request.HttpMethod + " " + context.Request.Url.PathAndQuery + " " + body);
            JObject request = body.Length > 0 ? JObject.Parse(body) : new JObject();
            string referenceId = (string)request["reference_id"];
            string reply;
            lock (sync)
            {
                switch (path)
                {
                    case "/basic":
                        reply = Name;
                        break;
                    case "/collect_payment":
                        if (openReference != null)
                        {
                            reply = Reply("BRIDGE_BUSY", "Another payment is being collected.", null);
                            break;
                        }
                        Payment payment = new Payment
                        {
                            reference_id = referenceId,
                            amount = (int)request["amount"],
                            approval_code = random.Next(100000, 999999).ToString(),
                            settlement_id = Guid.NewGuid().ToString("N").Substring(0, 12),
                            account_id = "**** **** **** " + random.Next(1000, 9999)
                        };
                        payments[referenceId] = payment;
                        openReference = referenceId;
                        reply = Reply("SUCCESS", "Collecting " + payment.amount + " cents.", null);
                        break;
                    case "/check_payment_status":
                        Payment checkedPayment = payments.TryGetValue(referenceId ?? "", out Payment found) ? found : null;
                        reply = Reply("SUCCESS", null, checkedPayment?.status != null ? checkedPayment : null);
                        break;
                    case "/cancel_payment_collection":
                        if (payments.TryGetValue(referenceId ?? "", out Payment cancelled))
                        {
                            cancelled.status = "CANCELLED";
                        }
                        if (openReference == referenceId)
                        {
                            openReference = null;
                        }
                        reply = Reply(cancelled != null ? "SUCCESS" : "NOT_FOUND", null, cancelled);
                        break;
                    case "/delete_payment":
                        reply = Reply(payments.Remove(referenceId ?? "") ? "SUCCESS" : "NOT_FOUND", null, null);
                        break;
                    case "/delete_all_payments":
                        payments.Clear();
                        openReference = null;
                        reply = Reply("SUCCESS", null, null);
                        break;
                    case "/list_log_files":
                        reply = JsonConvert.SerializeObject(new[] { new { id = "1", name = Path.GetFileName(LogPath) } });
                        break;
                    case "/get_log_file" when context.Request.QueryString["log_file_id"] == "1":
                        reply = File.ReadAllText(LogPath);
                        break;
                    default:
                        context.Response.StatusCode = 404;
                        reply = "Not found";
                        break;
                }
            }
            byte[] bytes = Encoding.UTF8.GetBytes(reply);
            context.Response.ContentType = reply.StartsWith("{") || reply.StartsWith("[") ? "application/json" : "text/plain";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        private static string Reply(string statusCode, string message, Payment data)
        {
            return JsonConvert.SerializeObject(new { statusCode, message, data });
        }

        // Answers PTR queries for the service: PTR to the instance, SRV with the port, A 127.0.0.1,
        // sent back to the asker's address and port.
        private async Task ServeMdns()
        {
            UdpClient socket = mdns;
            while (true)
            {
                UdpReceiveResult received;
                try
                {
                    received = await socket.ReceiveAsync();
                }
                catch (Exception)
                {
                    return;
                }
                try
                {
                    Request query = Request.FromArray(received.Buffer);
                    if (!query.Questions.Any(q => q.Type == RecordType.PTR && string.Equals(q.Name.ToString(), Service, StringComparison.OrdinalIgnoreCase)))
                    {
                        continue;
                    }
                    Domain instance = new Domain(Name + "." + Service);
                    Domain host = new Domain(Name.Replace(' ', '-').Replace('.', '-') + ".local");
                    Response answer = DNS.Protocol.Response.FromRequest(query);
                    answer.AnswerRecords.Add(new ResourceRecord(new Domain(Service), instance.ToArray(), RecordType.PTR));
                    answer.AdditionalRecords.Add(new ServiceResourceRecord(instance, 0, 0, Port, host));
                    answer.AdditionalRecords.Add(new IPAddressResourceRecord(host, IPAddress.Loopback));
                    byte[] packet = answer.ToArray();
                    await socket.SendAsync(packet, packet.Length, received.RemoteEndPoint);
                    Log("mDNS answer to " + received.RemoteEndPoint);
                }
                catch (Exception e)
                {
                    Log("mDNS error: " + e.Message);
                }
            }
        }

        private void Log(string line)
        {
            lock (LogPath)
            {
                File.AppendAllText(LogPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + line + Environment.NewLine);
            }
        }
    }
}
