/*
 * Routes an XML request to a handler from one of the per-endpoint tables and returns the handler's
 * XML output. The HTTP entry picks a table from Endpoints by file name, case-insensitively.
 * HandleRequest passes that table to a DispatchContext, which prepares the call, runs the handler
 * and holds the response. Update requests are wrapped by application event handling: events are
 * processed before the handler runs, then committed together with its output. Exceptions from
 * preparation, events or handling are logged with the request and returned as error XML instead of
 * being thrown.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using ObnoDex.Events;

namespace ObnoDex.MiddleTier
{
	/// <summary>
	/// Сервер приложений: запрос (XML) обрабатывается тем обработчиком таблицы точки входа, чьё имя запроса
	/// совпадает с именем корневого элемента; ответ - XML, при ошибке - Error[Message, Details, DetailsHtml].
	/// </summary>
	public static class RequestDispatcher
	{
		/// <summary>
		/// Each entry pairs a handler type with the request name it answers. The same name can sit
		/// in several tables ("get" is in ObjectData, RegNo and UserInfo) because the endpoint
		/// chooses the table before the name is matched.
		/// </summary>
		public static readonly MethodHandlerInfo[] ObjectDataHandlers =
		{
			new MethodHandlerInfo(typeof(ObjectData.GetHandler), "get", "object"),
			new MethodHandlerInfo(typeof(ObjectData.UpdateHandler), "update", "id-map")
		};

		public static readonly MethodHandlerInfo[] ObjectInfoHandlers =
		{
			new MethodHandlerInfo(typeof(ObjectInfo.SelectHandler), "select"),
			new MethodHandlerInfo(typeof(ObjectInfo.ObjectsHandler), "objects"),
			new MethodHandlerInfo(typeof(ObjectInfo.SqlSelectHandler), "sql-select"),
			new MethodHandlerInfo(typeof(ObjectInfo.CustomSqlSelectHandler), "custom-sql-select"),
			new MethodHandlerInfo(typeof(ObjectInfo.GetReadableObjectDataHandler), "get-readable-object-data")
		};

		public static readonly MethodHandlerInfo[] MetadataHandlers = { new MethodHandlerInfo(typeof(Metadata.MetadataHandler), "metadata") };

		public static readonly MethodHandlerInfo[] ProfilesHandlers = { new MethodHandlerInfo(typeof(Profiles.ProfilesHandler), "profiles") };

		public static readonly MethodHandlerInfo[] DeveloperHandlers = { new MethodHandlerInfo(typeof(Developer.MethodsHandler), "methods") };

		public static readonly MethodHandlerInfo[] RegNoHandlers = { new MethodHandlerInfo(typeof(RegNo.GetHandler), "get") };

		public static readonly MethodHandlerInfo[] UserInfoHandlers = { new MethodHandlerInfo(typeof(UserInfo.GetHandler), "get") };

		public static readonly MethodHandlerInfo[] DbLinkHandlers =
		{
			new MethodHandlerInfo(typeof(DbLink.GetIdGroupsHandler), "get-id-groups"),
			new MethodHandlerInfo(typeof(DbLink.GenerateIdHandler), "generate-id"),
			new MethodHandlerInfo(typeof(DbLink.CreateIdConverterHandler), "create-id-converter")
		};

		/// <summary>Таблицы по именам точек входа (web/&lt;имя&gt;.ashx).</summary>
		public static readonly Dictionary<string, MethodHandlerInfo[]> Endpoints = new Dictionary<string, MethodHandlerInfo[]>(StringComparer.OrdinalIgnoreCase)
		{
			{ "ObjectData", ObjectDataHandlers }, { "ObjectInfo", ObjectInfoHandlers }, { "Metadata", MetadataHandlers },
			{ "Profiles", ProfilesHandlers }, { "Developer", DeveloperHandlers }, { "RegNo", RegNoHandlers },
			{ "UserInfo", UserInfoHandlers }, { "DbLink", DbLinkHandlers }
		};

		/// <summary>
		/// Обрабатывает запрос; вокруг сохранения (update) вызываются обработчики событий приложения (005).
		/// Ошибка записывается в журнал Log\MiddleTier\Failed и возвращается в ответе.
		/// </summary>
		public static string HandleRequest(string appId, string appUrl, string user, string ip, XmlDocument request, MethodHandlerInfo[] handlers)
		{
			// Created outside the try so the catch block can still read whatever the context
			// collected before the failure.
			DispatchContext context = new DispatchContext();
			try
			{
				// Runs before the handler check on the next line, because context.Handler and
				// context.Application are only read after Prepare.
				context.Prepare(appId, appUrl, request, user, ip, handlers);
				// Only an ObjectData update gets event handling. For every other handler, events
				// stays null and both event steps are skipped.
				EventsBinderManager events = context.Handler is ObjectData.UpdateHandler ? new EventsBinderManager(context.Application) : null;
				if (events != null)
					events.HandleEvents(user, request);
				context.Handle();
				if (events != null)
					events.Commit(context.ResponseOutput);
				return context.ResponseOutput;
			}
			catch (Exception e)
			{
				// One timestamp is shared by the log entry and the log call, so both carry the
				// same time.
				DateTime now = DateTime.Now;
				// Setting Error before CreateRequestLogEntry lets the entry include the exception
				// alongside the request data.
				context.Error = e;
				XmlDocument logEntry = context.CreateRequestLogEntry(now);
				Log.LogFailedRequest(context.Application, logEntry, now);
				// The reply is built from the same entry that was logged, so the client and the
				// log show one description of the failure.
				return RequestLogFormatter.CreateUnifiedErrorXml(logEntry);
			}
		}
	}
}
