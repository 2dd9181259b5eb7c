// Stand-in for the BR.AN.PviServices library, with only the members that src/Program.cs calls.
// It reaches the controller stand-in (stubs/Controller) over TCP with a line protocol: a request is
// a variable name, the answer is its value or "unknown".
using System;
using System.IO;
using System.Net.Sockets;

namespace BR.AN.PviServices
{
    public delegate void PviEventHandler(object sender, PviEventArgs e);

    public class PviEventArgs : EventArgs
    {
        public PviEventArgs(int errorCode, string errorText)
        {
            ErrorCode = errorCode;
            ErrorText = errorText;
        }

        public int ErrorCode { get; }

        public string ErrorText { get; }
    }

    public class VariableEventArgs : EventArgs
    {
    }

    public enum DeviceType
    {
        TCP
    }

    public class ANSLTcp
    {
        public string DestinationIpAddress { get; set; }
    }

    public class Connection
    {
        public DeviceType DeviceType { get; set; }

        public ANSLTcp ANSLTcp { get; } = new ANSLTcp();
    }

    /// <summary>
    /// Nothing stands behind the service here, so Connect reports Connected at once. The Error
    /// event reports the errors of every Cpu and Variable under it.
    /// </summary>
    public class Service
    {
        public Service(string name)
        {
        }

        public event PviEventHandler Connected;

        public event PviEventHandler Error;

        public void Connect()
        {
            Connected?.Invoke(this, new PviEventArgs(0, null));
        }

        internal void OnError(object sender, int errorCode, string errorText)
        {
            Error?.Invoke(sender, new PviEventArgs(errorCode, errorText));
        }
    }

    public class Cpu
    {
        private const int Port = 11169;
        internal readonly Service Service;
        private StreamReader reader;
        private StreamWriter writer;

        public Cpu(Service service, string name)
        {
            Service = service;
        }

        public Connection Connection { get; } = new Connection();

        public event PviEventHandler Connected;

        public void Connect()
        {
            string address = Connection.ANSLTcp.DestinationIpAddress;
            try
            {
                NetworkStream stream = new TcpClient(address, Port).GetStream();
                reader = new StreamReader(stream);
                writer = new StreamWriter(stream) { AutoFlush = true };
            }
            catch (SocketException ex)
            {
                Service.OnError(this, (int)ex.SocketErrorCode, $"Cpu can't connect to {address}:{Port}: {ex.Message}");
                return;
            }
            Connected?.Invoke(this, new PviEventArgs(0, null));
        }

        /// <summary>
        /// Returns the controller's answer to one request, or null when the connection is lost.
        /// The lock keeps reads from several threads from mixing on the one connection.
        /// </summary>
        internal string Request(string line)
        {
            lock (this)
            {
                try
                {
                    writer.WriteLine(line);
                    return reader.ReadLine();
                }
                catch (IOException)
                {
                    return null;
                }
            }
        }
    }

    public class Variable
    {
        private const int UnknownVariable = 1;
        private const int ConnectionLost = 2;
        private readonly Cpu cpu;
        private readonly string name;

        public Variable(Cpu cpu, string name)
        {
            this.cpu = cpu;
            this.name = name;
        }

        public bool Active { get; set; }

        public int RefreshTime { get; set; }

        public bool Polling { get; set; }

        public object Value { get; private set; }

        public event PviEventHandler Connected;

        public event PviEventHandler ValueRead;

        public void Connect()
        {
            if (Fetch(out _))
            {
                Connected?.Invoke(this, new PviEventArgs(0, null));
            }
        }

        public void ReadValue()
        {
            if (Fetch(out int value))
            {
                Value = value;
                ValueRead?.Invoke(this, new PviEventArgs(0, null));
            }
        }

        private bool Fetch(out int value)
        {
            string answer = cpu.Request(name);
            if (int.TryParse(answer, out value))
            {
                return true;
            }
            if (answer == null)
            {
                cpu.Service.OnError(this, ConnectionLost, $"Variable {name}: connection to the controller lost");
            }
            else
            {
                cpu.Service.OnError(this, UnknownVariable, $"Variable {name}: the controller has no variable {name}");
            }
            return false;
        }
    }
}
