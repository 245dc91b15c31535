// Stand-in for the Ingeo GIS COM API (type library IngeoMapX, the ActiveX map control; Windows only, not to be had here).
// The "server" is a folder: the database SpatialDbID is the file <root>/<SpatialServer>/<SpatialDbID>.xml, where the root
// is the folder named by the environment variable INGEO_ROOT, else <OBNODEX_ROOT>/Ingeo. Logon name and password are not checked.
using System;
using System.IO;
using Ingeo;

namespace IngeoMapX
{
	public class IngeoMapXControlClass : IIngeoMapXControl, IIngeoApplication
	{
		private IngeoDb FDb;

		public string SpatialServer { get; set; }
		public string SpatialDbID { get; set; }
		public string SpatialLogonName { get; set; }
		public string SpatialLogonPassword { get; set; }

		public bool DbActive
		{
			get { return FDb != null; }
			set { FDb = value ? new IngeoDb(DbFileName) : null; }
		}

		private string DbFileName
		{
			get
			{
				string root = Environment.GetEnvironmentVariable("INGEO_ROOT");
				if (string.IsNullOrEmpty(root))
				{
					string obnodexRoot = Environment.GetEnvironmentVariable("OBNODEX_ROOT");
					if (string.IsNullOrEmpty(obnodexRoot))
						throw new Exception("Не задана папка баз данных ИнГео: переменная окружения INGEO_ROOT или OBNODEX_ROOT.");
					root = Path.Combine(obnodexRoot, "Ingeo");
				}
				return Path.Combine(root, SpatialServer ?? "", SpatialDbID + ".xml");
			}
		}

		public object Ingeo
		{
			get { return this; }
		}

		public IIngeoDb ActiveDb
		{
			get
			{
				if (FDb == null)
					throw new Exception("База данных ИнГео не открыта.");
				return FDb;
			}
		}

		public object CreateObject(TIngeoObjectClass objectClass, object parameter)
		{
			switch (objectClass)
			{
				case TIngeoObjectClass.ICT_Contour:
					return new IngeoContour();
				case TIngeoObjectClass.ICT_Image:
					return new InImage();
				default:
					return new StdPainter();
			}
		}
	}
}
