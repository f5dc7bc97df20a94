// Stand-in for the Moolah Bridge app on a Poynt terminal: its console, where the tester plays the customer.
using System;
using System.Threading;

namespace MoolahBridge
{
    public static class Program
    {
        /// <summary>Usage: MoolahBridge.exe [terminal name]</summary>
        public static void Main(string[] args)
        {
            Terminal terminal = new Terminal(args.Length > 0 ? string.Join(" ", args) : "Poynt Terminal");
            terminal.Start();
            Console.WriteLine("Terminal \"" + terminal.Name + "\" answers on http://127.0.0.1:" + Terminal.Port + "/ and to mDNS on the loopback interface.");
            Console.WriteLine("When a payment is being collected, type what the customer does: AUTHORIZED, CANCELLED,");
            Console.WriteLine("COMPLETED [card|cash], FAILED, REFUNDED, VOIDED or DECLINED. Type quit to stop.");
            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                if (line.Trim().Length > 0)
                {
                    Console.WriteLine(terminal.Customer(line));
                }
            }
            if (line == null)
            {
                // No console (started in the background): keep answering until the process is ended.
                Thread.Sleep(Timeout.Infinite);
            }
            terminal.Stop();
        }
    }
}
