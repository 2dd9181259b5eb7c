// Stand-in for the controller that BR.AN.PviServices reaches: it holds named integer variables and
// answers the PviServices stand-in on 127.0.0.1 port 11169. A request line is a variable name, the
// answer line its value or "unknown". Values come as name=value arguments and as name=value lines
// typed on standard input while it runs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Controller
{
    internal class Program
    {
        private static readonly Dictionary<string, int> variables = new Dictionary<string, int>();

        private static void Main(string[] args)
        {
            foreach (string arg in args)
            {
                Set(arg);
            }
            TcpListener listener = new TcpListener(IPAddress.Loopback, 11169);
            listener.Start();
            Console.WriteLine("Controller listening on 127.0.0.1:11169");
            new Thread(ReadInput) { IsBackground = true }.Start();
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        private static void ReadInput()
        {
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                Set(line);
            }
        }

        private static void Set(string line)
        {
            string[] parts = line.Split('=');
            string name = parts[0].Trim();
            if (parts.Length != 2 || name.Length == 0 || !int.TryParse(parts[1].Trim(), out int value))
            {
                Console.WriteLine($"Not name=integer, nothing changed: {line}");
                return;
            }
            lock (variables)
            {
                variables[name] = value;
            }
            Console.WriteLine($"{name}={value}");
        }

        private static void Serve(TcpClient client)
        {
            try
            {
                using (client)
                {
                    StreamReader reader = new StreamReader(client.GetStream());
                    StreamWriter writer = new StreamWriter(client.GetStream()) { AutoFlush = true };
                    string name;
                    while ((name = reader.ReadLine()) != null)
                    {
                        bool known;
                        int value;
                        lock (variables)
                        {
                            known = variables.TryGetValue(name, out value);
                        }
                        writer.WriteLine(known ? value.ToString() : "unknown");
                    }
                }
            }
            catch (IOException)
            {
            }
        }
    }
}
