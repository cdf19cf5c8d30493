// STAND-IN: plays the physical smart card, a device outside this product. It connects to the
// vsmartcard vpcd reader driver loaded by pcscd (127.0.0.1:35963 = "Virtual PCD 00 00",
// :35964 = "Virtual PCD 00 01"), answers with a fixed ATR, and pulls the card when disposed.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace VirtualCard
{
    /// <summary>
    /// A card with a given ATR inserted into a vpcd reader. vpcd frames are a 2-byte big-endian length
    /// and a payload; a 1-byte payload is a control (0x00 off, 0x01 on, 0x02 reset, 0x04 send ATR),
    /// anything longer is an APDU, answered 6D 00 (instruction not supported).
    /// </summary>
    public class VirtualCardDevice : IDisposable
    {
        private readonly TcpClient _client;
        private readonly NetworkStream _stream;
        private readonly Thread _thread;

        public VirtualCardDevice(int port, string atrHex)
        {
            Port = port;
            Atr = Convert.FromHexString(atrHex.Replace(" ", ""));
            _client = new TcpClient { NoDelay = true };
            _client.Connect(IPAddress.Loopback, port);
            _stream = _client.GetStream();
            _thread = new Thread(Serve) { IsBackground = true, Name = "VirtualCard " + port };
            _thread.Start();
        }

        public int Port { get; }
        public byte[] Atr { get; }

        private void Serve()
        {
            var header = new byte[2];
            try
            {
                while (true)
                {
                    _stream.ReadExactly(header);
                    var payload = new byte[header[0] << 8 | header[1]];
                    _stream.ReadExactly(payload);
                    if (payload.Length > 1)
                    {
                        Send(new byte[] { 0x6D, 0x00 });
                    }
                    else if (payload.Length == 1 && payload[0] == 0x04)
                    {
                        Send(Atr);
                    }
                }
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is SocketException)
            {
                // vpcd closed the connection or the card was pulled.
            }
        }

        private void Send(byte[] data)
        {
            var frame = new byte[data.Length + 2];
            frame[0] = (byte)(data.Length >> 8);
            frame[1] = (byte)data.Length;
            data.CopyTo(frame, 2);
            _stream.Write(frame);
        }

        /// <summary>Pulls the card (closes the connection to vpcd).</summary>
        public void Dispose()
        {
            _client.Close();
            _thread.Join(2000);
        }
    }

    public static class Program
    {
        /// <summary>Usage: VirtualCard &lt;port&gt; &lt;ATRhex&gt;; runs until Enter or end of input.</summary>
        public static int Main(string[] args)
        {
            if (args.Length != 2 || !int.TryParse(args[0], out var port))
            {
                Console.Error.WriteLine("usage: VirtualCard <port> <ATRhex>   (35963 = Virtual PCD 00 00, 35964 = Virtual PCD 00 01)");
                return 2;
            }
            using (new VirtualCardDevice(port, args[1]))
            {
                Console.WriteLine("Card " + args[1] + " inserted on vpcd port " + port + "; press Enter to pull it.");
                Console.ReadLine();
            }
            return 0;
        }
    }
}
