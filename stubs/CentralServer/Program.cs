// Stand-in for the ObnoDex central server (the platform's "inmetaserver" Windows service).
// A small HTTP server on 127.0.0.1 (port 3063 by default, or the first argument) that takes the request XML
// POSTed to "/" and answers the queries the project sends, from the application folders under OBNODEX_ROOT:
//   <QueryAppIds/>                                   -> <AppIds><App ID='...'/>...</AppIds>
//   <QueryApplicationMetadata AppID [Reduced|Incomplete]/> -> the application's merged metadata (root `meta`) with
//                                                       @AppRootFolder; Reduced gives the root element only
//   <ReloadApp AppID/>                               -> reloads the application's settings and metadata
//   <GenerateUpdateLogId AppID/>                     -> <UpdateLogId MajorId MinorId/>; MajorId grows at each start
//                                                       of the server, MinorId with each id; kept in
//                                                       OBNODEX_ROOT/central-server-counters.xml
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Xml;
using Sydaza.ObnoDex.Runtime;
using Sydaza.Utils;

namespace ObnoDex.CentralServer
{
	public static class Program
	{
		private static readonly object FLock = new object();

		public static void Main(string[] args)
		{
			int port = args.Length > 0 ? int.Parse(args[0]) : 3063;
			UpdateCounters(true);
			TcpListener listener = new TcpListener(IPAddress.Loopback, port);
			listener.Start();
			Console.WriteLine("Центральный сервер (заглушка): 127.0.0.1:{0}, приложения в {1}", port, DataApplication.ObnoDexInstallPath);
			while (true)
			{
				TcpClient client = listener.AcceptTcpClient();
				new System.Threading.Thread(() => Serve(client)) { IsBackground = true }.Start();
			}
		}

		private static void Serve(TcpClient client)
		{
			using (client)
			using (NetworkStream stream = client.GetStream())
			{
				int length = 0;
				string line;
				while ((line = ReadLine(stream)) != "")
					if (line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
						length = int.Parse(line.Substring(15).Trim());
				byte[] body = new byte[length];
				for (int read = 0; read < length; )
					read += stream.Read(body, read, length - read);
				string status = "200 OK", response;
				try
				{
					XmlDocument request = new XmlDocument();
					request.LoadXml(Encoding.UTF8.GetString(body));
					lock (FLock)
						response = Answer(request.DocumentElement);
				}
				catch (Exception e)
				{
					status = "500 Internal Server Error";
					response = "<Error>" + Escape(e.Message) + "</Error>";
				}
				byte[] content = Encoding.UTF8.GetBytes(response);
				byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + "\r\nContent-Type: text/xml; charset=utf-8\r\nContent-Length: " + content.Length + "\r\nConnection: close\r\n\r\n");
				stream.Write(head, 0, head.Length);
				stream.Write(content, 0, content.Length);
			}
		}

		private static string Answer(XmlElement request)
		{
			string appId = request.GetAttribute("AppID");
			switch (request.Name)
			{
				case "QueryAppIds":
					StringBuilder ids = new StringBuilder("<AppIds>");
					foreach (string folder in Directory.GetDirectories(DataApplication.ObnoDexInstallPath))
					{
						string dbInfo = Path.Combine(folder, "Meta", "_db_info.xml");
						if (File.Exists(dbInfo))
							ids.AppendFormat("<App ID='{0}'/>", Escape(XmlUtils.GetChildText(XmlUtils.LoadDocument(dbInfo).DocumentElement, "id", "")));
					}
					return ids.Append("</AppIds>").ToString();
				case "QueryApplicationMetadata":
					DataApplication app = new DataApplication(appId);
					XmlDocument metadata = new XmlDocument();
					metadata.AppendChild(metadata.ImportNode(app.Metadata.SourceNode.OwnerDocument.DocumentElement, request.GetAttribute("Reduced") != "true"));
					metadata.DocumentElement.SetAttribute("AppRootFolder", app.Settings.RootFolder);
					return metadata.OuterXml;
				case "ReloadApp":
					new DataApplication(appId).Reload();
					return "<ReloadApp/>";
				case "GenerateUpdateLogId":
					return UpdateCounters(false);
				default:
					throw new Exception("Неизвестный запрос \"" + request.Name + "\".");
			}
		}

		/// <summary>Счётчики журнала изменений: при запуске - новый MajorId, при запросе - следующий MinorId.</summary>
		private static string UpdateCounters(bool start)
		{
			string fileName = Path.Combine(DataApplication.ObnoDexInstallPath, "central-server-counters.xml");
			XmlDocument counters = File.Exists(fileName) ? XmlUtils.LoadDocument(fileName) : XmlUtils.CreateDocument("counters");
			XmlElement root = counters.DocumentElement;
			long major = XmlUtils.GetIntAttr(root, "MajorId", 0) + (start ? 1 : 0);
			long minor = start ? 0 : XmlUtils.GetIntAttr(root, "MinorId", 0) + 1;
			root.SetAttribute("MajorId", major.ToString());
			root.SetAttribute("MinorId", minor.ToString());
			counters.Save(fileName);
			return string.Format("<UpdateLogId MajorId='{0}' MinorId='{1}'/>", major, minor);
		}

		private static string ReadLine(Stream stream)
		{
			StringBuilder line = new StringBuilder();
			for (int ch = stream.ReadByte(); ch >= 0 && ch != '\n'; ch = stream.ReadByte())
				if (ch != '\r')
					line.Append((char)ch);
			return line.ToString();
		}

		private static string Escape(string text)
		{
			return System.Security.SecurityElement.Escape(text);
		}
	}
}
