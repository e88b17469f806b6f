// Stand-in for the application server: it listens on 127.0.0.1, speaks the .NET Message Framing
// duplex session protocol with the binary session encoding, as NetTcpBinding with security none
// does, and hands each message to the IAppServerWcf operation of the connection's session.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading;
using System.Xml;

using KNmIdomiBD.ServiceReference;
using Microsoft.Data.Sqlite;

namespace AppServer
{
    /// <summary>
    /// Stand-in for the application server. One thread a connection, and each connection is one
    /// session; the database and the processes are shared by all sessions.
    /// </summary>
    public class AppServerHost
    {
        const string Ns = "http://kactus";
        static readonly Type[] KnownTypes = { typeof(object[]) };

        readonly TcpListener listener;
        readonly int idleSeconds;
        internal readonly SqliteConnection Database = new SqliteConnection("Data Source=:memory:");
        internal readonly ConcurrentDictionary<string, int[]> Processes = new ConcurrentDictionary<string, int[]>();

        public AppServerHost(int port, int idleSeconds)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            this.idleSeconds = idleSeconds;
            Database.Open();
        }

        public int Port
        {
            get { return ((IPEndPoint)listener.LocalEndpoint).Port; }
        }

        static void Main(string[] args)
        {
            var server = new AppServerHost(int.Parse(args[0]), args.Length > 1 ? int.Parse(args[1]) : 600);
            server.Start();
            Console.WriteLine("Servidor de aplicaciones (stand-in) escuchando en 127.0.0.1:" + server.Port);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Reads the preamble, then answers each sized envelope until the end record. A connection
        /// that sends nothing for idleSeconds is aborted, as the real server's inactivity timeout does.
        /// </summary>
        void Serve(TcpClient client)
        {
            var session = new AppServerSession(this);
            MessageEncoder encoder = new BinaryMessageEncodingBindingElement().CreateMessageEncoderFactory().CreateSessionEncoder();
            BufferManager buffers = BufferManager.CreateBufferManager(0, int.MaxValue);
            client.ReceiveTimeout = idleSeconds * 1000;
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                try
                {
                    int record;
                    // The version, mode, via and encoding records are read here and their values
                    // discarded, so every value is accepted. A WCF net.tcp listener checks them
                    // and answers one it does not support with a fault record. Here an unknown
                    // record type just closes the connection.
                    while ((record = stream.ReadByte()) != 0x0C)
                    {
                        if (record == 0x00)
                            ReadBytes(stream, 2);
                        else if (record == 0x01 || record == 0x03)
                            ReadBytes(stream, 1);
                        else if (record == 0x02)
                            ReadBytes(stream, ReadSize(stream));
                        else
                            return;
                    }
                    stream.WriteByte(0x0B);
                    while ((record = stream.ReadByte()) == 0x06)
                    {
                        byte[] envelope = ReadBytes(stream, ReadSize(stream));
                        Message request = encoder.ReadMessage(new ArraySegment<byte>(envelope), buffers, encoder.ContentType);
                        ArraySegment<byte> reply = encoder.WriteMessage(Dispatch(session, request), int.MaxValue, buffers);
                        stream.WriteByte(0x06);
                        WriteSize(stream, reply.Count);
                        stream.Write(reply.Array, reply.Offset, reply.Count);
                    }
                    if (record == 0x07)
                        stream.WriteByte(0x07);
                }
                catch (IOException)
                {
                    // Aborted, as the real server aborts an idle or broken session.
                    client.LingerState = new LingerOption(true, 0);
                }
            }
        }

        static int ReadSize(Stream stream)
        {
            int size = 0;
            for (int shift = 0; ; shift += 7)
            {
                int next = stream.ReadByte();
                if (next < 0)
                    throw new EndOfStreamException();
                size |= (next & 0x7F) << shift;
                if (next < 0x80)
                    return size;
            }
        }

        static void WriteSize(Stream stream, int size)
        {
            for (; size >= 0x80; size >>= 7)
                stream.WriteByte((byte)(size | 0x80));
            stream.WriteByte((byte)size);
        }

        static byte[] ReadBytes(Stream stream, int count)
        {
            var bytes = new byte[count];
            stream.ReadExactly(bytes);
            return bytes;
        }

        static DataContractSerializer Serializer(ParameterInfo parameter)
        {
            Type type = parameter.ParameterType.IsByRef ? parameter.ParameterType.GetElementType() : parameter.ParameterType;
            return new DataContractSerializer(type, parameter.Name, Ns, KnownTypes);
        }

        /// <summary>
        /// Calls the operation whose Action is the request's, and answers its result, out and ref
        /// parameters, or a fault with the exception's message.
        /// </summary>
        Message Dispatch(AppServerSession session, Message request)
        {
            MethodInfo method = typeof(IAppServerWcf).GetMethods().First(m => m.GetCustomAttribute<OperationContractAttribute>().Action == request.Headers.Action);
            ParameterInfo[] parameters = method.GetParameters();
            var args = new object[parameters.Length];
            using (XmlDictionaryReader reader = request.GetReaderAtBodyContents())
            {
                reader.ReadStartElement(method.Name, Ns);
                foreach (ParameterInfo parameter in parameters.Where(p => !p.IsOut))
                    args[parameter.Position] = Serializer(parameter).ReadObject(reader);
            }
            Console.WriteLine(method.Name + " " + session.User);
            Message reply;
            try
            {
                if (session.User == null && method.Name != "ProgramLogin")
                    throw new InvalidOperationException("Sesión no iniciada");
                object result = method.Invoke(session, BindingFlags.DoNotWrapExceptions, null, args, null);
                reply = Message.CreateMessage(request.Version, method.GetCustomAttribute<OperationContractAttribute>().ReplyAction, new ReplyWriter(method, result, args));
            }
            catch (Exception ex)
            {
                reply = Message.CreateMessage(request.Version, new FaultCode("Sender"), ex.Message, (string)null);
            }
            reply.Headers.RelatesTo = request.Headers.MessageId;
            return reply;
        }

        /// <summary>
        /// Writes the reply's wrapper: the result when the operation is not void, then each out and
        /// ref parameter in order.
        /// </summary>
        class ReplyWriter : BodyWriter
        {
            readonly MethodInfo method;
            readonly object result;
            readonly object[] args;

            public ReplyWriter(MethodInfo method, object result, object[] args) : base(true)
            {
                this.method = method;
                this.result = result;
                this.args = args;
            }

            protected override void OnWriteBodyContents(XmlDictionaryWriter writer)
            {
                writer.WriteStartElement(method.Name + "Response", Ns);
                if (method.ReturnType != typeof(void))
                    new DataContractSerializer(method.ReturnType, method.Name + "Result", Ns, KnownTypes).WriteObject(writer, result);
                foreach (ParameterInfo parameter in method.GetParameters().Where(p => p.ParameterType.IsByRef))
                    Serializer(parameter).WriteObject(writer, args[parameter.Position]);
                writer.WriteEndElement();
            }
        }
    }
}
