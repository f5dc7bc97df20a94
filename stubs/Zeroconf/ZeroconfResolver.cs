// Stand-in for the Zeroconf mDNS browsing library (not served): ResolveAsync sends a real mDNS PTR
// query to 224.0.0.251:5353 over the loopback interface and reads the answers until the scan time
// ends. The NuGet package DNS gives the message format. No packet leaves this machine.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using DNS.Protocol;
using DNS.Protocol.ResourceRecords;

namespace Zeroconf
{
    /// <summary>A service instance that answered.</summary>
    public interface IZeroconfHost
    {
        /// <summary>
        /// This stub's host carries only a display name and one address, while the library's
        /// IZeroconfHost also exposes an id, the list of all addresses and the services found.
        /// </summary>
        string DisplayName { get; }
        string IPAddress { get; }
    }

    public static class ZeroconfResolver
    {
        private static readonly IPEndPoint MulticastEndPoint = new IPEndPoint(System.Net.IPAddress.Parse("224.0.0.251"), 5353);

        private class ZeroconfHost : IZeroconfHost
        {
            public string DisplayName { get; set; }
            public string IPAddress { get; set; }
        }

        /// <summary>One host per instance of the protocol that answers within scanTime.</summary>
        public static async Task<IReadOnlyList<IZeroconfHost>> ResolveAsync(string protocol, TimeSpan scanTime)
        {
            // Takes only protocol and scanTime, with no default for scanTime, while the library's
            // ResolveAsync also accepts optional retries, retry delay, callback, cancellation
            // token and network interfaces.
            Request query = new Request();
            query.Questions.Add(new Question(new Domain(protocol.TrimEnd('.')), RecordType.PTR));
            byte[] packet = query.ToArray();

            Dictionary<string, ZeroconfHost> hosts = new Dictionary<string, ZeroconfHost>();
            using (UdpClient client = new UdpClient(new IPEndPoint(System.Net.IPAddress.Loopback, 0)))
            {
                client.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, System.Net.IPAddress.Loopback.GetAddressBytes());
                await client.SendAsync(packet, packet.Length, MulticastEndPoint);

                Task delay = Task.Delay(scanTime);
                while (true)
                {
                    Task<UdpReceiveResult> receive = client.ReceiveAsync();
                    if (await Task.WhenAny(receive, delay) != receive)
                    {
                        break;
                    }
                    Response response;
                    try
                    {
                        response = Response.FromArray(receive.Result.Buffer);
                    }
                    catch (Exception)
                    {
                        continue;
                    }
                    AddAnswers(response, protocol.TrimEnd('.'), hosts);
                }
            }
            return hosts.Values.Where(h => h.IPAddress != null).ToList<IZeroconfHost>();
        }

        // Follows PTR (instance) to SRV (target host) to A (address) within one answer.
        private static void AddAnswers(Response response, string protocol, Dictionary<string, ZeroconfHost> hosts)
        {
            List<IResourceRecord> records = response.AnswerRecords.Concat(response.AdditionalRecords).ToList();
            foreach (PointerResourceRecord pointer in records.OfType<PointerResourceRecord>())
            {
                if (!string.Equals(pointer.Name.ToString(), protocol, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                string instance = pointer.PointerDomainName.ToString();
                string target = records.OfType<ServiceResourceRecord>()
                    .Where(s => s.Name.ToString() == instance).Select(s => s.Target.ToString()).FirstOrDefault() ?? instance;
                IPAddressResourceRecord address = records.OfType<IPAddressResourceRecord>()
                    .FirstOrDefault(a => a.Name.ToString() == target && a.Type == RecordType.A);
                if (!hosts.TryGetValue(instance, out ZeroconfHost host))
                {
                    host = new ZeroconfHost { DisplayName = InstanceLabel(instance, protocol) };
                    hosts[instance] = host;
                }
                if (address != null)
                {
                    host.IPAddress = address.IPAddress.ToString();
                }
            }
        }

        private static string InstanceLabel(string instance, string protocol)
        {
            return instance.EndsWith("." + protocol, StringComparison.OrdinalIgnoreCase)
                ? instance.Substring(0, instance.Length - protocol.Length - 1)
                : instance;
        }
    }
}
