// Replaces the VISA COM library (Ivi.Visa.Interop) where there is no VISA and no COM: only the
// members that the programs call, talking SCPI over a TCP socket as instruments offer on their
// raw socket. The setting VISA_SOCKET=host:port points every resource that the programs open at
// that socket; the addresses written in the programs are never dialled.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Ivi.Visa.Interop
{
    public enum AccessMode { NO_LOCK }

    public enum IEEEASCIIType { ASCIIType_Any }

    public enum IEEEBinaryType { BinaryType_UI1 }

    public interface IResourceManager
    {
        IMessage Open(string resourceName, AccessMode mode, int openTimeout, string optionString);
    }

    public class ResourceManager : IResourceManager
    {
        public IMessage Open(string resourceName, AccessMode mode, int openTimeout, string optionString)
        {
            string socket = Environment.GetEnvironmentVariable("VISA_SOCKET");
            if (string.IsNullOrEmpty(socket))
                throw new InvalidOperationException("VISA_SOCKET is not set: give it as host:port of the instrument's socket to open " + resourceName);
            int colon = socket.LastIndexOf(':');
            var client = new TcpClient();
            client.ConnectAsync(socket.Substring(0, colon), int.Parse(socket.Substring(colon + 1)),
                new CancellationTokenSource(openTimeout).Token).AsTask().GetAwaiter().GetResult();
            return new SocketSession(client);
        }
    }

    public class ResourceManagerClass : ResourceManager { }

    public interface IMessage
    {
        int Timeout { get; set; }
        void Clear();
        void Close();
    }

    internal class SocketSession : IMessage
    {
        private readonly TcpClient client;
        private readonly NetworkStream stream;
        private readonly byte[] buffer = new byte[65536];
        private int position, length;

        public SocketSession(TcpClient client)
        {
            this.client = client;
            stream = client.GetStream();
        }

        public int Timeout { get; set; } = 2000;

        /// <summary>
        /// The VISA Clear sends a device clear to the instrument. Here nothing is sent: only input
        /// bytes that have already arrived are dropped.
        /// </summary>
        public void Clear()
        {
            position = length = 0;
            while (client.Available > 0)
                stream.Read(buffer, 0, buffer.Length);
        }

        public void Close() => client.Close();

        public void Write(byte[] data) => stream.Write(data, 0, data.Length);

        public byte ReadByte()
        {
            if (position == length)
            {
                stream.ReadTimeout = Timeout;
                try { length = stream.Read(buffer, 0, buffer.Length); }
                catch (IOException) { throw new TimeoutException("VISA timeout: no reply within " + Timeout + " ms"); }
                if (length == 0)
                    throw new IOException("The instrument closed the connection");
                position = 0;
            }
            return buffer[position++];
        }
    }

    public class FormattedIO488
    {
        public IMessage IO { get; set; }

        private SocketSession Session => (SocketSession)IO;

        /// <summary>
        /// flushAndEND is ignored, and every call sends its text at once with a newline added.
        /// </summary>
        public void WriteString(string data, bool flushAndEND = true) => Session.Write(Encoding.ASCII.GetBytes(data + "\n"));

        public string ReadString()
        {
            var reply = new MemoryStream();
            for (byte b = Session.ReadByte(); b != '\n'; b = Session.ReadByte())
                reply.WriteByte(b);
            return Encoding.ASCII.GetString(reply.ToArray());
        }

        public object ReadList(IEEEASCIIType type, string listSeparator) =>
            ReadString().Split(listSeparator.ToCharArray()).Select(item => (object)double.Parse(item, CultureInfo.InvariantCulture)).ToArray();

        public object ReadNumber(IEEEASCIIType type, bool flushToEND = true) => double.Parse(ReadString(), CultureInfo.InvariantCulture);

        public object ReadIEEEBlock(IEEEBinaryType type, bool seekToBlock, bool flushToEND)
        {
            // seekToBlock is ignored: a reply whose first byte is not '#' throws, where VISA would
            // skip ahead to the block.
            if (Session.ReadByte() != '#')
                throw new IOException("The reply is not a definite-length block");
            var digits = new char[Session.ReadByte() - '0'];
            for (int i = 0; i < digits.Length; i++)
                digits[i] = (char)Session.ReadByte();
            var data = new byte[int.Parse(new string(digits))];
            for (int i = 0; i < data.Length; i++)
                data[i] = Session.ReadByte();
            if (flushToEND)
                while (Session.ReadByte() != '\n') { }
            return data;
        }

        public void WriteIEEEBlock(string command, object data, bool flushAndEND)
        {
            var bytes = (byte[])data;
            string count = bytes.Length.ToString(CultureInfo.InvariantCulture);
            Session.Write(Encoding.ASCII.GetBytes(command + "#" + count.Length + count).Concat(bytes).Append((byte)'\n').ToArray());
        }
    }

    public class FormattedIO488Class : FormattedIO488 { }
}
