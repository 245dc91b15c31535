/*
 * Maps object classes to configured handler types and runs those handlers on the objects of a
 * request, then commits them. The constructor fills the static handler map from the
 * "config/event-handlers" settings, under a lock. It skips the reload when the cached application
 * has the same metadata Version. HandleEvents walks each top-level "object" element and its
 * aggregation children and keeps every handler it creates. Commit then reads an id map from the
 * response text and passes it to those handlers. Runtime errors are written to the Windows event
 * log instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Xml;
using Sydaza.ObnoDex.Runtime;
using Sydaza.Utils;

namespace ObnoDex.Events
{
    /// <summary>
    /// Класс выполняет генерацию событий
    /// </summary>
    public class EventsBinderManager
    {
        #region Fields
        /// <summary>
        /// Event log source under which every error and warning from this class is written.
        /// </summary>
        private const string EventLogSourceName = "ObnoDexServer";

        /// <summary>
        /// Guards the static application and handler map, which all manager instances share, while
        /// a constructor decides whether to reload them.
        /// </summary>
        private static readonly object _lock = new object();

        private static DataApplication _application;

        /// <summary>
        /// Keys are values of the "class" attribute; each list holds handler types in configuration
        /// order.
        /// </summary>
        private static Dictionary<string, List<Type>> _eventHandlers;

        /// <summary>
        /// Handler instances created by this manager during HandleEvents, kept so that Commit can
        /// reach them.
        /// </summary>
        private readonly List<ObnoDexEventHandler> _raisedHandlers;
        #endregion

        /// <summary>
        /// Конструктор
        /// </summary>
        public EventsBinderManager(DataApplication application)
        {
            _raisedHandlers = new List<ObnoDexEventHandler>();
            lock (_lock)
            {
                // The reload is skipped only when an application is already cached and both
                // metadata Version attributes are non-empty and equal. For example, "5" and "5"
                // reuse the cached map, while "5" and "6", or a missing Version, cause a reload.
                if ((_application != null) && IsVersionMetadataEquals(application))
                    return;
                _application = application;

                try
                {
                    LoadEventHandlers();
                }
                catch
                {
                    // Clearing the cached application makes the next constructor call reload
                    // rather than reuse a partly built map; the exception still reaches the
                    // caller.
                    _application = null;
                    throw;
                }
            }
        }

        public void HandleEvents(string userName, XmlDocument requestDoc)
        {
            try
            {
                // With no configured handlers there is nothing to do. Any exception below is
                // logged, not thrown, so a failing handler does not fail the caller.
                if (_eventHandlers.Keys.Count == 0)
                    return;

                // Only direct "object" children of the root are visited here; nested objects are
                // reached through HandleEvent's recursion.
                foreach (XmlElement objectElement in requestDoc.DocumentElement.SelectNodes("object"))
                    HandleEvent(objectElement, userName);
            }
            catch (Exception e)
            {
                WriteError("Ошибка: {0}.\n{1}", e.Message, e.StackTrace);
            }
        }

        public void Commit(string handleResponse)
        {
            try
            {
                // Keys are old ids and values are new ids; for example, <id-map><id old="-1"
                // new="42"/></id-map> yields {"-1" → "42"}.
                var handlerIdMap = new Dictionary<string, string>();
                if (!string.IsNullOrEmpty(handleResponse))
                {
                    try
                    {
                        var idMapDocument = new XmlDocument();
                        idMapDocument.LoadXml(handleResponse);
                        foreach (XmlElement idElement in idMapDocument.SelectNodes("//id-map/id"))
                        {
                            var oldId = idElement.GetAttribute("old");
                            var newId = idElement.GetAttribute("new");
                            if (!string.IsNullOrEmpty(oldId) && !string.IsNullOrEmpty(newId))
                            {
                                // For duplicate old ids the first mapping wins, and entries
                                // missing either attribute are ignored.
                                if (!handlerIdMap.ContainsKey(oldId))
                                {
                                    handlerIdMap.Add(oldId, newId);
                                }
                            }
                        }
                    }
                    catch
                    {
                        // A response that is not well-formed XML counts as having no mappings, so
                        // handlers are still committed with an empty map.
                        handlerIdMap = new Dictionary<string, string>();
                    }
                }
                // Handlers are committed in the order they were first raised; an exception from
                // one stops the rest and is logged.
                foreach (var handler in _raisedHandlers)
                {
                    handler.Commit(handlerIdMap);
                }
            }
            catch (Exception e)
            {
                WriteError("Ошибка: {0}.\n{1}", e.Message, e.StackTrace);
            }
        }

        private void HandleEvent(XmlElement objectElement, string userName)
        {
            #region Handle
            {
                var className = objectElement.GetAttribute("class");
                if (!string.IsNullOrEmpty(className))
                {
                    List<Type> types;
                    if (_eventHandlers.TryGetValue(className, out types))
                    {
                        foreach (var handlerType in types)
                        {
                            // A fresh instance is created for each matching element and type,
                            // through a constructor that takes the application and the user name.
                            ObnoDexEventHandler handlerInstance =
                                (ObnoDexEventHandler)
                                Activator.CreateInstance(handlerType,
                                    new object[] { _application, userName });

                            // Execute does nothing unless the request's root element is named
                            // "update".
                            handlerInstance.Execute(objectElement);

                            if (!_raisedHandlers.Contains(handlerInstance))
                            {
                                _raisedHandlers.Add(handlerInstance);
                            }
                        }
                    }
                }
            }
            #endregion
            #region Children
            {
                // Recursion follows only objects under "aggregation" that carry class, id and
                // state attributes, so deeper levels are reached the same way.
                foreach (XmlElement childObjectElement in
                                                      objectElement.SelectNodes(
                                                                       "aggregation/object[@class and @id and @state]"))
                {
                    HandleEvent(childObjectElement, userName);
                }
            }
            #endregion
        }

        private void LoadEventHandlers()
        {
            #region Читаем настройки
            // The map is replaced before the settings are read. A missing "config/event-handlers"
            // node therefore leaves an empty map, and HandleEvents then returns at once.
            _eventHandlers = new Dictionary<string, List<Type>>();
            var handlersNode = _application.Settings.SourceNode.SelectSingleNode("config/event-handlers");
            if (handlersNode == null)
                return;

            foreach (XmlNode handlerNode in handlersNode.SelectNodes("handler"))
            {
                var className = XmlUtils.GetAttr(handlerNode, "class");
                var assemblyName = XmlUtils.GetAttr(handlerNode, "assembly");
                var handlerTypeName = XmlUtils.GetAttr(handlerNode, "type");
                var handlerTypeNameFull = handlerNode.InnerText.Trim();
                // Each incomplete entry is logged and skipped, and the remaining entries are still
                // read.
                if (string.IsNullOrEmpty(className))
                {
                    WriteError(
                        "В конфигурации в узле с параметрами обработчика события не задано наименование реестра (аттрибут class)");
                    continue;
                }
                if (string.IsNullOrEmpty(assemblyName))
                {
                    WriteError(
                        "В конфигурации в узле с параметрами обработчика события не задана сборка (аттрибут assembly)");
                    continue;
                }
                if (string.IsNullOrEmpty(handlerTypeNameFull))
                {
                    WriteError(
                        "В конфигурации в узле с параметрами обработчика события не задано полное имя класса обрабочика события (текст узла)");
                    continue;
                }
                if (string.IsNullOrEmpty(handlerTypeName))
                {
                    WriteError(
                        "В конфигурации в узле с параметрами обработчика события не задано полное имя класса обрабочика события (аттрибут type)");
                    continue;
                }

                var handlerType = GetEventHandlerType(assemblyName, handlerTypeName, handlerTypeNameFull);
                if (handlerType != null)
                {
                    List<Type> types;
                    // Several entries with the same class share one list, so all of their handlers
                    // run for that class in configuration order.
                    if (!_eventHandlers.TryGetValue(className, out types))
                    {
                        types = new List<Type>(1);
                        _eventHandlers.Add(className, types);
                    }
                    types.Add(handlerType);
                }
            }
            #endregion
        }

        private Type GetEventHandlerType(string assemblyName, string handlerTypeName, string handlerTypeNameFull)
        {
            // The lookup tries three places in order: the node text through Type.GetType, then the
            // "type" attribute in each assembly already loaded, then the named assembly file under
            // RootFolder/Web/bin.
            var handlerType = Type.GetType(handlerTypeNameFull);
            if (handlerType == null)
            {
                foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    handlerType = asm.GetType(handlerTypeName, false);
                    if (handlerType != null)
                    {
                        break;
                    }
                }
            }
            if (handlerType == null)
            {
                // If the file cannot be loaded, the exception leaves LoadEventHandlers, and the
                // constructor then clears the cached application.
                var assemblyPath = Path.Combine(_application.Settings.RootFolder, "Web", "bin", assemblyName);
                Assembly.LoadFrom(assemblyPath);
                handlerType = Assembly.LoadFrom(assemblyPath).GetType(handlerTypeName);
            }
            #region Проверяем - можно ли хендлер добавить
            if (handlerType == null)
            {
                WriteError("Не найден тип обработчика события '{0}'", handlerTypeName);
                return null;
            }
            // Types not derived from ObnoDexEventHandler are rejected here, which keeps the cast
            // in HandleEvent valid.
            if (!typeof(ObnoDexEventHandler).IsAssignableFrom(handlerType))
            {
                WriteError(
                    "Тип обработчика события '{0}' имеет неправильный базовый класс", handlerTypeName);
                return null;
            }
            #endregion
            return handlerType;
        }

        private void WriteError(string error, params object[] args)
        {
            // The message is prefixed with the application Id, so this needs a non-null cached
            // application.
            EventLog.WriteEntry(
                EventLogSourceName,
                "Подсистема ИнМеты - Генерация событий. Приложение '" + _application.Id + "'. " +
                string.Format(error, args),
                EventLogEntryType.Error);
        }

        private void WriteWarning(string error, params object[] args)
        {
            EventLog.WriteEntry(
                EventLogSourceName,
                "Подсистема ИнМеты - Генерация событий. Приложение '" + _application.Id + "'. " +
                string.Format(error, args),
                EventLogEntryType.Warning);
        }

        /// <summary>
        /// Compares the "Version" attribute of the metadata source node of the cached application
        /// with that of the incoming one.
        /// </summary>
        private bool IsVersionMetadataEquals(DataApplication app)
        {
            var versionMetadata = XmlUtils.GetAttr(_application.Metadata.SourceNode, "Version");
            var versionMetadataNew = XmlUtils.GetAttr(app.Metadata.SourceNode, "Version");
            if (String.IsNullOrEmpty(versionMetadata) || String.IsNullOrEmpty(versionMetadataNew))
            {
                WriteWarning("Отсутствует версия метаданных");
                return false;
            }
            return versionMetadata == versionMetadataNew;
        }
    }
}
