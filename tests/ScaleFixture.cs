using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace TestNewScale.Tests
{
    /// <summary>
    /// Starts the stand-in scale on a free UDP port in a temporary folder, waits till it answers,
    /// and stops it after. Work is a folder for the tests' own files.
    /// </summary>
    public class ScaleFixture : IDisposable
    {
        public const string Id = "SCALE1";
        public readonly string Dir = Directory.CreateTempSubdirectory().FullName;
        public readonly string Work = Directory.CreateTempSubdirectory().FullName;
        public readonly int Port;
        private readonly Process udp;

        public ScaleFixture()
        {
            using (var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                Port = ((IPEndPoint)probe.Client.LocalEndPoint).Port;
            }
            udp = Start(Port.ToString());
            var link = new CommmunicationClass();
            link.AddDevice(Id);
            link.Config("127.0.0.1:" + Port, "", Id, 0, (int)TCommunicationsMode.cmUDP);
            SpinWait.SpinUntil(() => link.Connection(), 5000);
        }

        /// <summary>
        /// Starts a scale on Dir, on a UDP port or on a pseudo-terminal linked to a path.
        /// </summary>
        public Process Start(string portOrPath)
        {
            return Process.Start(Path.Combine(AppContext.BaseDirectory, "scale"), $"{Id} {Dir} {portOrPath}");
        }

        public void Dispose()
        {
            udp.Kill();
            udp.WaitForExit();
            Directory.Delete(Dir, true);
            Directory.Delete(Work, true);
        }
    }
}
