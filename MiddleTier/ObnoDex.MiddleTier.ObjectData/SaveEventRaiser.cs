/*
 * Prepares a VBScript script control for a class's "onsave" event. It exposes the session, the
 * current user and the saved object to the script, loads the libraries listed in the event
 * element's "using" attribute, and then adds the element's own text as code. Any failure while
 * loading libraries or code is rethrown as a compile error naming the class.
 */
using System;
using System.Xml;
using Scripting;
using Sydaza;
using Sydaza.ObnoDex.Runtime;
using Sydaza.Utils;

namespace ObnoDex.MiddleTier.ObjectData
{
	internal class SaveEventRaiser
	{
		private readonly MetadataClass FClass;
		private readonly string FObjectId;
		private readonly System.Xml.XmlElement FEventElement;

		public SaveEventRaiser(MetadataClass @class, string objectId, XmlElement eventElement)
		{
			FClass = @class;
			FObjectId = objectId;
			FEventElement = eventElement;
		}

		public void Raise(DataSession session)
		{
			ScriptControl scriptControl = new ScriptControl();
			scriptControl.Language = "VBScript";
			scriptControl.Timeout = -1;
			scriptControl.AddObject("Session", session, false);
			scriptControl.AddObject("CurrentUser", new ScriptRuntimeCurrentUser(session), false);
			// The object is fetched by class and id outside the try block, so a lookup failure is
			// not turned into the compile error below.
			scriptControl.AddObject("ThisObject", new ScriptRuntimeDataObject(session[FClass].GetObject(new DataId(FObjectId))), true);
			try
			{
				string usingLibs = XmlUtils.GetAttr(FEventElement, "using");
				// A missing or empty attribute yields no libraries; "a,b" gives two names, split
				// without trimming.
				string[] libArray = string.IsNullOrEmpty(usingLibs) ? new string[0] : usingLibs.Split(',');
				session.AddScriptLibs(scriptControl, libArray);
				scriptControl.AddCode(XmlUtils.GetOwnText(FEventElement));
			}
			catch (Exception)
			{
				throw new ObnoDexException(scriptControl, ScriptErrorOperation.Compile, "Событие ввода \"onsave\" класса \"{0}\".", FClass.Name);
			}
		}
	}
}
