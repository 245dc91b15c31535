/*
 * Collects data objects to export into per-class groups, each keyed by object id so an object is
 * kept only once, with the navigation path it was first added with. The set creates groups on
 * demand through Ensure, which relies on Find and its one-entry cache of the last class matched.
 * AddObject, AddObjects and MergeWith all go through Ensure. Each group stores links pairing an
 * object with its path, and can list its objects, its ids, or how many objects arrived by each
 * path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Sydaza.ObnoDex.Runtime;
using ICSharpCode.SharpZipLib.Zip;

namespace Sydaza.ObnoDex.Exchange {
	/// <summary>
	/// Содержит объекты, которые планируется выгрузить.
	/// При добавлении объектов, уже добавленные в набор объекты не добавляются.
	/// </summary>
	class DataExportDataObjectSet {
		/// <summary>
		/// Наборы объектов, сгруппированные по классу.
		/// </summary>
		public readonly List<DataExportDataObjectsOfSameClass> ObjectsByClass = new List<DataExportDataObjectsOfSameClass>();

		/// <summary>
		/// One-entry cache for Find, holding the class last matched and its group. It is set only
		/// on a hit, so a miss leaves the previous pair in place; Clear resets both.
		/// </summary>
		MetadataClass FLastSearchCriteria = null;
		DataExportDataObjectsOfSameClass FLastFoundResult = null;

		int Count {
			get {
				return ObjectsByClass.Count;
			}
		}

		public DataExportDataObjectsOfSameClass this[int index] {
			get {
				return ObjectsByClass[index];
			}
		}

		public void Clear() {
			ObjectsByClass.Clear();
			FLastSearchCriteria = null;
			FLastFoundResult = null;
		}

		/// <summary>
		/// Returns the group for cls, or null if there is none. A repeat query for the class last
		/// found skips the linear scan. Because the cache starts as null, Find(null) returns null
		/// without scanning while no hit is cached.
		/// </summary>
		DataExportDataObjectsOfSameClass Find(MetadataClass cls) {
			if (cls != FLastSearchCriteria) {
				for (int i = 0; i < ObjectsByClass.Count; ++i) {
					var objects = this[i];
					if (objects.Class == cls) {
						FLastSearchCriteria = cls;
						FLastFoundResult = objects;
						return objects;
					}
				}
				return null;
			} else return FLastFoundResult;
		}

		/// <summary>
		/// Returns the existing group or appends a new empty one, so each class appears at most
		/// once in ObjectsByClass as long as groups are added only here.
		/// </summary>
		DataExportDataObjectsOfSameClass Ensure(MetadataClass cls) {
			var result = Find(cls);
			if (result == null) {
				result = new DataExportDataObjectsOfSameClass(cls);
				ObjectsByClass.Add(result);
			}
			return result;
		}

		/// <summary>
		/// False when the object's class has no group yet.
		/// </summary>
		public bool Contains(DataObject obj) {
			var objects = Find(obj.Class);
			return objects != null ? objects.Contains(obj) : false;
		}

		public void AddObject(DataObject obj, string navPath) {
			var objectsOfSameClass = Ensure(obj.Class);
			objectsOfSameClass.Add(obj, navPath);
		}

		public void AddObjects(IDataObjectList objects) {
			for (int i = 0; i < objects.Count; ++i) {
				// Objects added in bulk carry an empty navigation path.
				AddObject(objects[i], string.Empty);
			}
		}

		/// <summary>
		/// Ensure gives each incoming group a counterpart of the same class, so the group's class
		/// check cannot throw here. Objects already present keep their own path.
		/// </summary>
		public void MergeWith(DataExportDataObjectSet objectSet) {
			for (int i = 0; i < objectSet.ObjectsByClass.Count; ++i) {
				var objectsOfSameClass = objectSet[i];
				var thisObjectsOfSameClass = Ensure(objectsOfSameClass.Class);
				thisObjectsOfSameClass.MergeWith(objectsOfSameClass);
			}
		}

		/// <summary>
		/// Sums group sizes on each read; groups of 2 and 3 objects give 5.
		/// </summary>
		public int TotalCount {
			get {
				int result = 0;
				for (int i = 0; i < Count; ++i) {
					result += this[i].Count;
				}
				return result;
			}
		}
	}

	/// <summary>
	/// Содержит объекты, которые планируется выгрузить.
	/// При добавлении объектов, уже добавленные в набор объекты не добавляются.
	/// Все объекты должны принадлежать одному классу.
	/// </summary>
	class DataExportDataObjectsOfSameClass {
		public readonly MetadataClass Class;

		/// <summary>
		/// Keyed by object id; the first link added for an id wins.
		/// </summary>
		internal readonly Dictionary<DataId, DataExportObjectLink> FObjectLinks = new Dictionary<DataId, DataExportObjectLink>();

		public DataExportDataObjectsOfSameClass(MetadataClass cls) {
			Class = cls;
		}

		/// <summary>
		/// A repeat id is ignored, which keeps the first path. A null path is stored as empty.
		/// </summary>
		public void Add(DataObject obj, string navPath) {
			if (!FObjectLinks.ContainsKey(obj.Id)) {
				FObjectLinks[obj.Id] = new DataExportObjectLink(obj, navPath ?? string.Empty);
			}
		}

		public bool Contains(DataObject obj) {
			return FObjectLinks.ContainsKey(obj.Id);
		}

		public void MergeWith(DataExportDataObjectsOfSameClass objects) {
			if (objects.Class != Class) {
				throw new Exception("Ошибка слияния списков объектов: не совпадают классы.");
			}
			foreach (var objectIdPair in objects.FObjectLinks) {
				Add(objectIdPair.Value.Object, objectIdPair.Value.NavPath);
			}
		}

		/// <summary>
		/// Copies the objects into a new array in dictionary enumeration order, the same order
		/// GetIds yields while the dictionary is unchanged.
		/// </summary>
		public IEnumerable<DataObject> GetObjects() {
			DataObject[] result = new DataObject[FObjectLinks.Count];
			int i = 0;
			foreach (var objectIdPair in FObjectLinks) {
				result[i++] = objectIdPair.Value.Object;
			}
			return result;
		}

		public DataId[] GetIds() {
			DataId[] result = new DataId[FObjectLinks.Count];
			int i = 0;
			foreach (var objectIdPair in FObjectLinks) {
				result[i++] = objectIdPair.Key;
			}
			return result;
		}

		public int Count {
			get {
				return FObjectLinks.Count;
			}
		}

		/// <summary>
		/// Counts objects per navigation path; paths "a", "a" and "" give {"a": 2, "": 1}.
		/// </summary>
		public Dictionary<string, int> GetNavPaths() {
			Dictionary<string, int> pathCounts = new Dictionary<string, int>();
			foreach (var objectIdPair in FObjectLinks) {
				DataExportObjectLink link = objectIdPair.Value;
				int count;
				if (pathCounts.TryGetValue(link.NavPath, out count)) {
					pathCounts[link.NavPath] = count + 1;
				} else {
					pathCounts.Add(link.NavPath, 1);
				}
			}
			return pathCounts;
		}
	}

	class DataExportNavigationStep {
		public readonly DataId ObjectId;
		public readonly string Member; //имя метода или свойства

		public DataExportNavigationStep(DataId id, string member) {
			ObjectId = id;
			Member = member;
		}
	}

	class DataExportObjectLink {
		public readonly DataObject Object;
		public readonly string NavPath;
		public DataExportObjectLink(DataObject o, string navPath) {
			Object = o;
			NavPath = navPath;
		}
	}
}
