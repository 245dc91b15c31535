/*
 * Holds message text as constants grouped under nested classes, here one string in DataObjectBox.
 */
using Sydaza.ObnoDex.Web;

namespace Sydaza.ObnoDex.ServerUI
{
	#region MessagesEn
	
	public class Messages
	{
		public Messages()
		{
		}

		public class DataObjectBox
		{
			#region Code

			public const string ClassNamesNotSpecified = "Не задан список классов.";

			public DataObjectBox()
			{
			}

			#endregion
		}
	}

	#endregion MessagesEn
}
