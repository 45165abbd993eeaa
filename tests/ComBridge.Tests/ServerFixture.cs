/*
 * Picks a free loopback port, then starts the application server under mono with that address, the
 * test user, password and a temporary database file. Stop and Start reuse the same address and
 * file, so data survives a restart, and Dispose deletes the file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;

namespace ComBridge.Tests
{
    /// <summary>
    /// Runs the stand-in application server, built with the solution, under mono on a free port
    /// of 127.0.0.1 with a new database file.
    /// </summary>
    public class ServerFixture : IDisposable
    {
        public const string Service = "Kactus";
        public const string User = "admin";
        public const string Password = "secret";

        public string Address { get; }

        readonly string database = Path.GetTempFileName();
        Process server;

        public ServerFixture()
        {
            // Port 0 lets the system choose a free port. The listener is stopped again so that the
            // server can bind that port.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Address = "127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Start();
        }

        public void Start()
        {
            string exe = typeof(ServerFixture).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "AppServer").Value;
            ProcessStartInfo start = new ProcessStartInfo("mono") { RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (string argument in new[] { exe, Address, Service, User, Password, database })
                start.ArgumentList.Add(argument);
            server = Process.Start(start);
            // The server writes its first line only after its host has opened. Reading it waits
            // until connections are accepted, and null means the process ended first.
            if (server.StandardOutput.ReadLine() == null)
                throw new InvalidOperationException("The stand-in server did not start: " + server.StandardError.ReadToEnd());
        }

        public void Stop()
        {
            server.Kill();
            server.WaitForExit();
        }

        public void Dispose()
        {
            Stop();
            File.Delete(database);
        }
    }
}
