using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace ComBridge.Tests
{
    /// <summary>
    /// Passes the connections made to its address on to the server. Once DropNextReply is set, the
    /// connection that the next reply comes back on is closed instead, as when a connection drops
    /// after the server has run the call.
    /// </summary>
    public class DroppingRelay
    {
        readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        readonly IPEndPoint server;

        public volatile bool DropNextReply;

        public string Address { get; }

        public DroppingRelay(string serverAddress)
        {
            server = IPEndPoint.Parse(serverAddress);
            listener.Start();
            Address = "127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
            Task.Run(Accept);
        }

        async Task Accept()
        {
            while (true)
            {
                TcpClient client = await listener.AcceptTcpClientAsync();
                TcpClient upstream = new TcpClient();
                await upstream.ConnectAsync(server);
                _ = Pass(client, upstream, false);
                _ = Pass(upstream, client, true);
            }
        }

        async Task Pass(TcpClient from, TcpClient to, bool replies)
        {
            byte[] buffer = new byte[65536];
            try
            {
                int read;
                while ((read = await from.GetStream().ReadAsync(buffer)) > 0 && !(replies && DropNextReply))
                {
                    // The connection's preamble names the address that the client called, and the
                    // server takes only its own. Both are 127.0.0.1 and a five-digit port, so one
                    // stands in for the other at the same length. Replies carry no address.
                    if (!replies)
                        Encoding.Latin1.GetBytes(Encoding.Latin1.GetString(buffer, 0, read).Replace(Address, server.ToString()), buffer);
                    await to.GetStream().WriteAsync(buffer.AsMemory(0, read));
                }
            }
            catch (IOException)
            {
            }
            if (replies)
                DropNextReply = false;
            from.Close();
            to.Close();
        }
    }
}
