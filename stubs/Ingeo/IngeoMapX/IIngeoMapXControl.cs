// Stand-in for the Ingeo GIS COM API (type library IngeoMapX, the ActiveX map control; Windows only, not to be had here).
using Ingeo;

namespace IngeoMapX
{
	public interface IIngeoMapXControl
	{
		string SpatialServer { get; set; }
		string SpatialDbID { get; set; }
		string SpatialLogonName { get; set; }
		string SpatialLogonPassword { get; set; }
		/// <summary>true открывает базу геоданных, заданную параметрами подключения.</summary>
		bool DbActive { get; set; }
		/// <summary>IIngeoApplication.</summary>
		object Ingeo { get; }
		/// <summary>Свободный контур, изображение или стандартный рисовальщик.</summary>
		object CreateObject(TIngeoObjectClass objectClass, object parameter);
	}
}
