/*
 * Turns an update log parsed from JSON, held as nested non-generic dictionaries, into typed
 * update-log model arrays. Convert walks the top level, one entry per class name, and
 * DecodeClassUpdates splits each class into its Deleted, Modified and New sections. Each section
 * has its own helper, which decodes it into objects keyed by object id. Captions for classes and
 * properties come from the application's metadata when it is available and fall back to empty
 * strings otherwise, and all values are turned into strings.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.Linq;
using Sydaza.ObnoDex.Runtime;

namespace ObnoDex.MiddleTier
{
    internal class UpdateLogJsonToModelConverter
    {
        /// <summary>
        /// Each top-level key must be a string class name and each value a dictionary, or the casts
        /// throw. Output order follows the dictionary's enumeration order, and empty input yields
        /// an empty array.
        /// </summary>
        public static UpdateLogClassUpdates[] Convert(IDictionary updatesJson, DataApplication app)
        {
            var classUpdates = new List<UpdateLogClassUpdates>();
            foreach (DictionaryEntry item in updatesJson)
            {
                var classUpdate = DecodeClassUpdates((string)item.Key, (IDictionary)item.Value, app);
                classUpdates.Add(classUpdate);
            }
            return classUpdates.ToArray();
        }

        /// <summary>
        /// Looks up metadata once per class and shares it with all three section decoders, so a
        /// class without metadata gets empty captions instead of failing. A section whose lookup
        /// yields null decodes to an empty array. Deleted is passed uncast because it may be either
        /// a list or a dictionary.
        /// </summary>
        private static UpdateLogClassUpdates DecodeClassUpdates(string className, IDictionary classUpdatesJson, DataApplication app)
        {
            var metaClass = GetMetaClass(app, className);
            var result = new UpdateLogClassUpdates
                             {
                                 ClassName = className,
                                 Caption = metaClass == null ? String.Empty : metaClass.Caption,
                                 Deleted = DecodeDeletedObjects(classUpdatesJson["Deleted"], metaClass),
                                 Modified = DecodeModifiedObjects((IDictionary)classUpdatesJson["Modified"], metaClass),
                                 New = DecodeNewObjects((IDictionary)classUpdatesJson["New"], metaClass)
                             };
            return result;
        }

        /// <summary>
        /// A null application means no metadata. A null result from Find is passed through the same
        /// way, and callers treat both cases as missing captions.
        /// </summary>
        private static Sydaza.ObnoDex.Runtime.MetadataClass GetMetaClass(Sydaza.ObnoDex.Runtime.DataApplication app, string className)
        {
            if (app == null)
                return null;
            return app.Metadata.Classes.Find(className);
        }

        /// <summary>
        /// Each entry maps an object id to a dictionary of its property values; for example, {"17":
        /// {"Name": "A"}} gives one object with id 17 and one property.
        /// </summary>
        private static UpdateLogNewObject[] DecodeNewObjects(IDictionary newJson, MetadataClass metaClass)
        {
            if (newJson == null)
                return new UpdateLogNewObject[0];

            var result = new List<UpdateLogNewObject>();
            foreach (DictionaryEntry newObjectEntry in newJson)
            {
                var newObject = new UpdateLogNewObject
                                    {
                                        ObjectId = (string)newObjectEntry.Key,
                                        Properties = DecodePropertyValues((IDictionary)newObjectEntry.Value, metaClass)
                                    };
                result.Add(newObject);
            }
            return result.ToArray();
        }

        /// <summary>
        /// Each entry maps an object id to a dictionary of property changes, which
        /// DecodePropertyChanges reads as old/new pairs.
        /// </summary>
        private static UpdateLogModifiedObject[] DecodeModifiedObjects(IDictionary modifiedJson, MetadataClass metaClass)
        {
            if (modifiedJson == null)
                return new UpdateLogModifiedObject[0];

            var result = new List<UpdateLogModifiedObject>();
            foreach (DictionaryEntry modifiedObject in modifiedJson)
            {
                var updateLogModifiedObject = new UpdateLogModifiedObject
                                                  {
                                                      ObjectId = (string)modifiedObject.Key,
                                                      Properties = DecodePropertyChanges(
                                                          (IDictionary)modifiedObject.Value, metaClass)
                                                  };
                result.Add(updateLogModifiedObject);
            }
            return result.ToArray();
        }

        /// <summary>
        /// Deleted objects come in two shapes: a dictionary from object id to the values the object
        /// held, or a plain list of id strings with no properties.
        /// </summary>
        private static UpdateLogDeletedObject[] DecodeDeletedObjects(object deletedJson, MetadataClass metaClass)
        {
            if (deletedJson == null)
                return new UpdateLogDeletedObject[0];

            var deletedDictionary = deletedJson as IDictionary;
            if (deletedDictionary != null)
                return DecodeDeletedObjectsFromDictionary(deletedDictionary, metaClass);

            // Anything that is not a dictionary must be enumerable, and each element must be a
            // string, or the foreach cast throws.
            return DecodeDeletedObjectsFromArray((IEnumerable)deletedJson);
        }

        private static UpdateLogDeletedObject[] DecodeDeletedObjectsFromArray(IEnumerable deletedJson)
        {
            var result = new List<UpdateLogDeletedObject>();
            foreach (string objectId in deletedJson)
            {
                var deletedObject = new UpdateLogDeletedObject { ObjectId = objectId };
                result.Add(deletedObject);
            }
            return result.ToArray();
        }

        private static UpdateLogDeletedObject[] DecodeDeletedObjectsFromDictionary(IDictionary deletedJsonDictionary, MetadataClass metaClass)
        {
            var result = new List<UpdateLogDeletedObject>();
            foreach (DictionaryEntry deletedObject in deletedJsonDictionary)
            {
                // Unlike the list form, this keeps the deleted object's property values together
                // with their captions.
                var updateLogDeletedObject = new UpdateLogDeletedObject
                                         {
                                             ObjectId = (string)deletedObject.Key,
                                             Properties = DecodePropertyValues((IDictionary)deletedObject.Value, metaClass)
                                         };
                result.Add(updateLogDeletedObject);
            }
            return result.ToArray();
        }

        private static UpdateLogPropertyValue[] DecodePropertyValues(IDictionary propertiesJson, MetadataClass metaClass)
        {
            if (propertiesJson == null)
                return new UpdateLogPropertyValue[0];

            var values = new List<UpdateLogPropertyValue>();
            foreach (DictionaryEntry property in propertiesJson)
            {
                var propertyName = (string)property.Key;
                var updateLogPropertyValue = new UpdateLogPropertyValue
                                                 {
                                                     PropertyName = propertyName,
                                                     Caption = GetPropertyCaption(metaClass, propertyName),
                                                     Value = property.Value + String.Empty
                                                 };
                values.Add(updateLogPropertyValue);
            }
            return values.ToArray();
        }

        private static UpdateLogPropertyChange[] DecodePropertyChanges(IDictionary propertiesJson, MetadataClass metaClass)
        {
            if (propertiesJson == null)
                return new UpdateLogPropertyChange[0];

            var changes = new List<UpdateLogPropertyChange>();
            foreach (DictionaryEntry property in propertiesJson)
            {
                // Each change value is a list whose first entry is the old value and whose second
                // is the new one, and it needs at least two entries. For example, ["a", "b"] gives
                // OldValue "a" and NewValue "b".
                var pair = (IList)property.Value;
                var propertyName = (string)property.Key;
                var updateLogPropertyChange = new UpdateLogPropertyChange
                                                  {
                                                      PropertyName = propertyName,
                                                      Caption = GetPropertyCaption(metaClass, propertyName),
                                                      OldValue = pair[0] + String.Empty,
                                                      NewValue = pair[1] + String.Empty
                                                  };
                changes.Add(updateLogPropertyChange);
            }
            return changes.ToArray();
        }

        /// <summary>
        /// Returns an empty string when either the class or the property has no metadata, so the
        /// log can still be built for unknown classes and properties.
        /// </summary>
        private static string GetPropertyCaption(MetadataClass metaClass, string propertyName)
        {
            if (metaClass == null)
                return String.Empty;

            var metaProperty = metaClass.Properties.Find(propertyName);
            return metaProperty == null ? String.Empty : metaProperty.Caption;
        }
    }
}
