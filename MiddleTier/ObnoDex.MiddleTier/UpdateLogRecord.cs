/*
 * Plain data classes hold one decoded update-log entry. A record holds who and when, a stack, and
 * per-class groups of new, modified and deleted objects. Each object lists property values, or old
 * and new pairs, with captions. The shared EmptyArray fields give a single zero-length array per
 * object kind.
 */
using System;
using System.Collections.Generic;

namespace ObnoDex.MiddleTier {
    public class UpdateLogRecord {
        public DateTime Time;
        public string User;
        public string Ip;
        public string[] Stack;
        /// <summary>
        /// Record filtering replaces this array with only the class groups that pass.
        /// </summary>
        public UpdateLogClassUpdates[] Classes;
    }

    public class UpdateLogClassUpdates
    {
        public string ClassName;
        public string Caption;
        public UpdateLogModifiedObject[] Modified;
        public UpdateLogNewObject[] New;
        public UpdateLogDeletedObject[] Deleted;
    }

    public class UpdateLogModifiedObject {
        public string ObjectId;
        /// <summary>
        /// Each entry pairs a property's old and new value as text.
        /// </summary>
        public UpdateLogPropertyChange[] Properties;

        public static readonly UpdateLogModifiedObject[] EmptyArray = new UpdateLogModifiedObject[0];
    }

    public class UpdateLogPropertyChange {
        public string PropertyName;
        public string Caption;
        public string OldValue;
        public string NewValue;
    }

    public class UpdateLogNewObject {
        public string ObjectId;
        public UpdateLogPropertyValue[] Properties;

        public static readonly UpdateLogNewObject[] EmptyArray = new UpdateLogNewObject[0];
    }

    public class UpdateLogPropertyValue {
        public string PropertyName;
        public string Caption;
        public string Value;
    }

    public class UpdateLogDeletedObject
    {
        public string ObjectId;
        public UpdateLogPropertyValue[] Properties;

        public static readonly UpdateLogDeletedObject[] EmptyArray = new UpdateLogDeletedObject[0];
    }

}
