using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Xml;
using Sydaza.ObnoDex.Runtime;
using Sydaza.ObnoDex.Runtime.CentralServer;
using Xunit;

namespace ObnoDex.Tests
{
    // The central server stand-in answers what 009, 014 and 015 send, through CentralServerClient.
    public class CentralServerTests
    {
        [Fact]
        public void StandInAnswersTheProjectQueries()
        {
            string folder = SampleApp.Copy();
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            string port = ((IPEndPoint)probe.LocalEndpoint).Port.ToString();
            probe.Stop();
            new Thread(() => ObnoDex.CentralServer.Program.Main(new[] { port })) { IsBackground = true }.Start();
            string server = "127.0.0.1:" + port;

            string[] ids = null;
            for (int attempt = 0; ids == null; attempt++)
                try { ids = DataApplication.GetAppIds(server); }
                catch (WebException) when (attempt < 50) { Thread.Sleep(100); }
            Assert.Equal(new[] { SampleApp.Id }, ids);

            CentralServerClient client = new CentralServerClient();
            XmlDocument reduced = new XmlDocument();
            reduced.LoadXml(client.Query("<QueryApplicationMetadata AppID='sample' Reduced='true' Version='1'/>", server));
            Assert.Equal(folder, reduced.DocumentElement.GetAttribute("AppRootFolder"));
            Assert.False(reduced.DocumentElement.HasChildNodes);
            XmlDocument incomplete = new XmlDocument();
            incomplete.LoadXml(client.Query("<QueryApplicationMetadata AppID='sample' Incomplete='true' Version='1'/>", server));
            Assert.NotNull(incomplete.DocumentElement.SelectSingleNode("class[@name='Sample/Order']"));

            XmlDocument request = new XmlDocument();
            request.LoadXml("<GenerateUpdateLogId AppID='sample'/>");
            XmlElement id1 = client.Query(request, server).DocumentElement;
            XmlElement id2 = client.Query(request, server).DocumentElement;
            Assert.Equal(id1.GetAttribute("MajorId"), id2.GetAttribute("MajorId"));
            Assert.Equal(long.Parse(id1.GetAttribute("MinorId")) + 1, long.Parse(id2.GetAttribute("MinorId")));
            Assert.Throws<WebException>(() => client.Query("<Unknown/>", server));
        }
    }
}
