/*
 * Wraps a stored Exchange/InputMessage object received from another application.
 * LoadIncomingFromFile reads a package written by OutputMessage.SaveUnsentToFile: each Message
 * addressed to this application is stored once per UniqueId through LoadFromXml, and each
 * Confirmation marks the matching output messages as sent. Handlers then fetch unhandled messages
 * by theme and call MarkHandled. Nothing here commits the session.
 */
using System;
using System.Xml;
using Sydaza.ObnoDex.Runtime;
using Sydaza.Utils;

namespace Sydaza.ObnoDex.Exchange
{
	public class InputMessage
	{
		public const string ClassName = "Exchange/InputMessage";
		internal const string UniqueIdPropertyName = "UniqueId";
		internal const string CaptionPropertyName = "Caption";
		internal const string SenderPropertyName = "Sender";
		internal const string ThemePropertyName = "Theme";
		internal const string ContentPropertyName = "Content";
		internal const string HandledPropertyName = "Handled";
		internal const string ConfirmedPropertyName = "Confirmed";
		internal const string SentDatePropertyName = "SentDate";
		internal const string ReceiveDatePropertyName = "ReceiveDate";

		/// <summary>
		/// Only these three are copied from message attributes; Sender comes from the package root
		/// instead.
		/// </summary>
		private static readonly string[] SerializedPropertyNames =
			{ UniqueIdPropertyName, CaptionPropertyName, ThemePropertyName };

		private readonly DataObject FObject;

		public string Caption
		{
			get {
				return FObject.GetString(CaptionPropertyName);
			}
		}

		public byte[] ContentBytes
		{
			get
			{
				return (byte[])FObject[ContentPropertyName].UntypedValue;
			}
		}

		public string Sender
		{
			get
			{
				return FObject.GetString(SenderPropertyName);
			}
		}

		public string Theme
		{
			get {
				return FObject.GetString(ThemePropertyName);
			}
			set {
				FObject.SetString(ThemePropertyName, value);
			}
		}

		public bool Handled
		{
			get {
				return FObject.GetBoolean(HandledPropertyName);
			}
		}

		/// <summary>
		/// Sets the flag and drops the stored content, so ContentBytes no longer returns the
		/// payload after handling.
		/// </summary>
		public void MarkHandled()
		{
			FObject.SetBoolean(HandledPropertyName, true);
			FObject[ContentPropertyName].Clear();
		}

		internal InputMessage(DataObject dataObject)
		{
			FObject = dataObject;
		}

		/// <summary>
		/// Creates a new stored message, never updates one. Missing attributes become empty
		/// strings, content is decoded from Base64 only when present and non-empty, and both flags
		/// start false so the message is unhandled and still needs a confirmation. SentDate is read
		/// as UTC, while ReceiveDate is the local time of loading.
		/// </summary>
		internal static DataObject LoadFromXml(DataSession session, XmlElement element, string sender)
		{
			var message = session[ClassName].AddNew();
			foreach (string attrName in SerializedPropertyNames)
				message.SetString(attrName, element.GetAttribute(attrName));
			message.SetString(SenderPropertyName, sender);
			var contentNode = element.SelectSingleNode(ContentPropertyName);
			var contentText = contentNode != null ? contentNode.InnerText : null;
			if (!string.IsNullOrEmpty(contentText))
				message[ContentPropertyName].UntypedValue = Convert.FromBase64String(contentText);
			message.SetBoolean(HandledPropertyName, false);
			message.SetBoolean(ConfirmedPropertyName, false);
			message.SetDateTime(SentDatePropertyName, XmlConvert.ToDateTime(element.GetAttribute(SentDatePropertyName), XmlDateTimeSerializationMode.Utc));
			message.SetDateTime(ReceiveDatePropertyName, DateTime.Now);
			return message;
		}

		public static InputMessage[] GetUnhandledMessages(DataSession session, string theme)
		{
			var storage = session[ClassName];
			// Only messages with this exact theme and Handled false are returned.
			var objs = storage.Query("", "Theme=? and Handled=?", new object[] { theme, false });
			var result = new InputMessage[objs.Count];
			for (var i = 0; i < result.Length; i++)
				result[i] = new InputMessage(objs[i]);
			return result;
		}

		public static void LoadIncomingFromFile(DataSession session, string packageFilename)
		{
			var xmlDoc = new XmlDocument();
			xmlDoc.XmlResolver = null;
			xmlDoc.Load(packageFilename);
			// The package root's Sender attribute becomes the sender of every message taken from
			// it.
			string sender = xmlDoc.DocumentElement.GetAttribute(InputMessage.SenderPropertyName);
			string receiverUri = ExchangeUtility.NeedExchangeUri(session.Application);

			foreach (XmlElement messageElement in xmlDoc.DocumentElement.SelectNodes("Message"))
			{
				// Messages for other receivers in the same package are ignored.
				if (messageElement.GetAttribute("Receiver") == receiverUri)
				{
					string uniqueId = messageElement.GetAttribute(InputMessage.UniqueIdPropertyName);
					DataObjectList messages = session[InputMessage.ClassName].Query("", UniqueIdPropertyName + "=?", new object[] { uniqueId });
					// A UniqueId already stored is not loaded again; instead its Confirmed flag is
					// reset so the next outgoing package confirms it again.
					if (messages.Count == 0)
						InputMessage.LoadFromXml(session, messageElement, sender);
					else
						messages[0].SetBoolean(ConfirmedPropertyName, false);
				}
			}
			// Confirmations of this application's own output messages set Sent and copy the
			// receiver's receive date, stored as UTC.
			foreach (XmlElement confirmedElement in xmlDoc.DocumentElement.SelectNodes("Confirmation"))
			{
				string uniqueId = confirmedElement.GetAttribute(UniqueIdPropertyName);
				DateTime receiveDate = XmlConvert.ToDateTime(confirmedElement.GetAttribute(ReceiveDatePropertyName), XmlDateTimeSerializationMode.Utc);
				DataObjectList messages = session[OutputMessage.ClassName].Query("", UniqueIdPropertyName + "=?", new object[] { uniqueId });
				foreach (DataObject message in messages)
				{
					message.SetBoolean(OutputMessage.SentPropertyName, true);
					message.SetDateTime(ReceiveDatePropertyName, receiveDate);
				}
			}
		}
	}
}
