// A stand-in for the game's server, not the server itself: a TCP server on 127.0.0.1 that reads
// each client packet in the frame the client documents (serial number, servant id and body length,
// 4 bytes each, little-endian, then the body) and sends it back to that client in the same frame.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Stubs
{
    public class GameServer
    {
        private readonly TcpListener listener;
        private readonly List<TcpClient> clients = new List<TcpClient>();

        /// <summary>
        /// Listens at once on the given port; 0 takes a free one, which Port reports.
        /// </summary>
        public GameServer(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public int Port { get; }

        public void Stop()
        {
            listener.Stop();
            lock (clients)
            {
                foreach (TcpClient client in clients)
                    client.Close();
                clients.Clear();
            }
        }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    lock (clients)
                        clients.Add(client);
                    new Thread(() => Echo(client)) { IsBackground = true }.Start();
                }
            }
            catch (Exception)
            {
                // The listener was stopped.
            }
        }

        private static void Echo(TcpClient client)
        {
            try
            {
                NetworkStream stream = client.GetStream();
                BinaryReader reader = new BinaryReader(stream);
                while (true)
                {
                    byte[] header = reader.ReadBytes(12);
                    if (header.Length < 12)
                        break;
                    byte[] body = reader.ReadBytes((int)BitConverter.ToUInt32(header, 8));
                    byte[] packet = new byte[header.Length + body.Length];
                    header.CopyTo(packet, 0);
                    body.CopyTo(packet, header.Length);
                    stream.Write(packet, 0, packet.Length);
                }
            }
            catch (Exception)
            {
                // The client or the server closed the connection.
            }
            client.Close();
        }
    }
}
