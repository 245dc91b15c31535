/*
 * Wraps a stored Exchange/OutputMessage object and writes exchange packages for other
 * applications. A new message gets a fresh GUID UniqueId and Sent false; SaveUnsentToFile writes
 * every unsent message plus a confirmation for every unconfirmed incoming message into one
 * ExchangePackage XML file. Sent is set only when InputMessage.LoadIncomingFromFile reads a
 * matching Confirmation, so a message is written into each package until confirmed.
 * GetUnsentReceivers lists the parties such a package is needed for.
 */
using System;
using Sydaza.ObnoDex.Runtime;
using System.Xml;
using Sydaza.Utils;

namespace Sydaza.ObnoDex.Exchange
{
	public class OutputMessage
	{
		public const string ClassName = "Exchange/OutputMessage";
		internal const string UniqueIdPropertyName = "UniqueId";
		internal const string CaptionPropertyName = "Caption";
		internal const string ReceiverPropertyName = "Receiver";
		internal const string ThemePropertyName = "Theme";
		internal const string ContentPropertyName = "Content";
		internal const string SentPropertyName = "Sent";
		internal const string SentDatePropertyName = "SentDate";
		internal const string ReceiveDatePropertyName = "ReceiveDate";

		
		private static readonly string[] SerializedPropertyNames = 
			{ UniqueIdPropertyName, CaptionPropertyName, ReceiverPropertyName, ThemePropertyName };

		private readonly DataObject FObject;

		public string Caption
		{
			get {
				return FObject.GetString(CaptionPropertyName);
			}
			set {
				FObject.SetString(CaptionPropertyName, value);
			}
		}

		public byte[] ContentBytes
		{
			get {
				return (byte[])FObject[ContentPropertyName].UntypedValue;
			}
			set {
				FObject[ContentPropertyName].UntypedValue = value;
			}
		}

		public string Receiver
		{
			get {
				return FObject.GetString(ReceiverPropertyName);
			}
			set {
				FObject.SetString(ReceiverPropertyName, value);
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

		public bool Sent
		{
			get
			{
				return FObject.GetBoolean(SentPropertyName);
			}
		}

		/// <summary>
		/// Adds a new stored object at once; SentDate records creation time, not the time it is
		/// written to a package.
		/// </summary>
		public OutputMessage(DataSession session)
		{
			FObject = session[ClassName].AddNew();
			FObject.SetString(UniqueIdPropertyName, Guid.NewGuid().ToString());
			FObject.SetDateTime(SentDatePropertyName, DateTime.Now);
			FObject.SetBoolean(SentPropertyName, false);
		}

		/// <summary>
		/// Writes the fields InputMessage.LoadFromXml reads back: attributes are skipped when null,
		/// SentDate is written as UTC, and a Content child holds the Base64 bytes only when there
		/// is content.
		/// </summary>
		internal static void SaveToXml(DataObject message, XmlElement element)
		{
			foreach (string propertyName in SerializedPropertyNames)
			{
				if (!message[propertyName].IsNull)
					element.SetAttribute(propertyName, message.GetString(propertyName));
			}
			element.SetAttribute(SentDatePropertyName, XmlConvert.ToString(message.GetDateTime(SentDatePropertyName), XmlDateTimeSerializationMode.Utc));
			var content = (byte[])message[ContentPropertyName].UntypedValue;
			if (content != null)
			{
				var contentNode = element.OwnerDocument.CreateElement(ContentPropertyName);
				contentNode.InnerText = Convert.ToBase64String(content);
				element.AppendChild(contentNode);
			}
		}

		/// <summary>
		/// Merges distinct receivers of unsent messages with distinct senders of unconfirmed
		/// incoming messages, without duplicates; e.g. unsent to "a", "b" and unconfirmed from "b",
		/// "c" give "a", "b", "c".
		/// </summary>
		public static string[] GetUnsentReceivers(DataSession session)
		{
			var outputMessageStorage = session[ClassName];
			Totals query = outputMessageStorage.QueryTotals("DISTINCT Receiver", "Sent=?", new object[] { false }, "");
			var result = new System.Collections.Generic.List<string>();
			for (var i = 0; i < query.Count; i++)
				result.Add(query[i].AsString(0));
			var inputMessageStorage = session[InputMessage.ClassName];
			Totals query2 = inputMessageStorage.QueryTotals("DISTINCT Sender", "Confirmed=?", new object[] { false }, "");
			for (var i = 0; i < query2.Count; i++)
			{
				var receiver = query2[i].AsString(0);
				if (!result.Contains(receiver))
					result.Add(receiver);
			}
			return result.ToArray();
		}

		/// <summary>
		/// Builds a filter on statePropertyName being false, optionally limited to the given
		/// parties; for "a" and "b" the filter is Receiver in (?,?) AND Sent=? with parameters "a",
		/// "b", false, so the state value is always the last parameter.
		/// </summary>
		private static DataObjectList QueryMessages(DataStorage storage, string receiverPropertyName, string statePropertyName, string[] receivers)
		{
			// No receivers means every party.
			if (receivers == null || receivers.Length == 0)
				return storage.Query("", statePropertyName + "=?", new object[]{false});
			if (receivers.Length == 1)
				return storage.Query("", receiverPropertyName + "=? AND " + statePropertyName + "=?", new object[]{receivers[0], false});
			var parameters = new object[receivers.Length + 1];
			var questions = new string[receivers.Length];
			for (int i = 0; i < receivers.Length; i++)
			{
				parameters[i] = receivers[i];
				questions[i] = "?";
			}
			parameters[parameters.Length - 1] = false;
			return storage.Query("", receiverPropertyName + " in (" + string.Join(",", questions) + ") AND " + statePropertyName + "=?", parameters);
		}

		public static void SaveUnsentToFile(DataSession session, string packageFilename, params string[] receivers)
		{
			var xmlDoc = new XmlDocument();
			XmlElement packageElement = xmlDoc.CreateElement("ExchangePackage");
			// The Sender attribute is what the receiving side stores as each message's sender.
			packageElement.SetAttribute("Sender", ExchangeUtility.NeedExchangeUri(session.Application));
			if (receivers != null && receivers.Length > 0)
				packageElement.SetAttribute("Receivers", string.Join(",", receivers));
			xmlDoc.AppendChild(packageElement);

			foreach (DataObject message in QueryMessages(session[ClassName], ReceiverPropertyName, SentPropertyName, receivers))
			{
				var messageElement = xmlDoc.CreateElement("Message");
				packageElement.AppendChild(messageElement);
				OutputMessage.SaveToXml(message, messageElement);
			}

			// Incoming messages are filtered on their Sender, since a confirmation goes back to
			// whoever sent the message.
			var unsentConfirmations = QueryMessages(session[InputMessage.ClassName], "Sender", "Confirmed", receivers);
			foreach (DataObject confirmation in unsentConfirmations)
			{
				var confirmationElement = xmlDoc.CreateElement("Confirmation");
				packageElement.AppendChild(confirmationElement);
				confirmationElement.SetAttribute(UniqueIdPropertyName, confirmation.GetString(UniqueIdPropertyName));
				confirmationElement.SetAttribute(ReceiveDatePropertyName,
												  XmlConvert.ToString(confirmation.GetDateTime(ReceiveDatePropertyName), XmlDateTimeSerializationMode.Utc));
				// Marked confirmed as soon as it is written to the package; the flag is saved only
				// when the caller commits the session.
				confirmation.SetBoolean(InputMessage.ConfirmedPropertyName, true);
			}

			xmlDoc.Save(packageFilename);
		}
	}
}
