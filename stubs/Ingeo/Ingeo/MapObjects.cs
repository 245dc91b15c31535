// Stand-in for the Ingeo GIS COM API (type library Ingeo; Windows only, not to be had here): a working set of map objects.
// Objects read, added or deleted through it are kept in memory until UpdateChanges writes them to the database file;
// its queries see the file's objects with its own changes over them.
using System;
using System.Collections.Generic;
using System.Linq;
using NetTopologySuite.Geometries;

namespace Ingeo
{
	internal class MapObjects : IIngeoMapObjects
	{
		internal readonly IngeoDb Db;
		private readonly Dictionary<string, MapObject> FLoaded = new Dictionary<string, MapObject>(StringComparer.OrdinalIgnoreCase);
		private readonly HashSet<string> FDeleted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

		internal MapObjects(IngeoDb db)
		{
			Db = db;
		}

		public IIngeoMapObject GetObject(string id)
		{
			MapObject result;
			if (FLoaded.TryGetValue(id, out result))
				return result;
			var element = FDeleted.Contains(id) ? null : Db.Find("object", id);
			if (element == null)
				throw new Exception(string.Format("В базе данных ИнГео нет объекта с идентификатором {0}.", id));
			result = MapObject.FromXml(Db, element);
			FLoaded.Add(id, result);
			return result;
		}

		public IIngeoMapObject AddObject(string layerId)
		{
			Db.Need("layer", layerId);
			var result = new MapObject(Db, Db.NewId(), layerId);
			FLoaded.Add(result.ID, result);
			return result;
		}

		public void DeleteObject(string id)
		{
			FLoaded.Remove(id);
			FDeleted.Add(id);
		}

		public void UpdateChanges()
		{
			Db.Commit(FLoaded.Values, FDeleted);
			FDeleted.Clear();
		}

		/// <summary>Объекты слоев: из файла (или их правленые копии), кроме удаленных, и новые.</summary>
		private IEnumerable<MapObject> View(object layerIds)
		{
			var layers = new HashSet<string>((layerIds as object[])?.Cast<string>() ?? new[] { (string)layerIds }, StringComparer.OrdinalIgnoreCase);
			var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			foreach (var element in Db.Objects(layers))
			{
				var id = (string)element.Attribute("id");
				seen.Add(id);
				MapObject loaded;
				if (!FDeleted.Contains(id))
					yield return FLoaded.TryGetValue(id, out loaded) ? loaded : MapObject.FromXml(Db, element);
			}
			foreach (var obj in FLoaded.Values.ToList())
				if (!seen.Contains(obj.ID) && layers.Contains(obj.LayerID))
					yield return obj;
		}

		private static IIngeoMapObjectsQuery Query(IEnumerable<MapObject> found)
		{
			return new MapObjectsQuery(found.Select(o => o.ID).ToList());
		}

		/// <summary>Сам объект objectId в результат не входит.</summary>
		public IIngeoMapObjectsQuery QueryByObject(object layerIds, string objectId, TIngeoContourRelation mask, TIngeoContourRelation relation)
		{
			var source = ((MapObject)GetObject(objectId)).Geometry;
			return Query(View(layerIds).Where(o => !string.Equals(o.ID, objectId, StringComparison.OrdinalIgnoreCase) && Geo.Matches(o.Geometry, source, mask, relation)));
		}

		public IIngeoMapObjectsQuery QueryByContour(object layerIds, IIngeoContour contour, TIngeoContourRelation mask, TIngeoContourRelation relation)
		{
			var source = Geo.ToGeometry((IngeoContour)contour);
			return Query(View(layerIds).Where(o => Geo.Matches(o.Geometry, source, mask, relation)));
		}

		public IIngeoMapObjectsQuery QueryByLayers(object layerIds)
		{
			return Query(View(layerIds));
		}

		public IIngeoMapObjectsQuery QueryByRect(object layerIds, double x1, double y1, double x2, double y2, bool inside)
		{
			Geometry rect = Geo.Rectangle(x1, y1, x2, y2);
			return Query(View(layerIds).Where(o => rect.Intersects(o.Geometry)));
		}

		private class MapObjectsQuery : IIngeoMapObjectsQuery
		{
			private readonly List<string> FIds;
			private int FPosition;

			internal MapObjectsQuery(List<string> ids)
			{
				FIds = ids;
			}

			public bool EOF
			{
				get { return FPosition >= FIds.Count; }
			}

			public string ObjectID
			{
				get { return FIds[FPosition]; }
			}

			public void MoveNext()
			{
				FPosition++;
			}
		}
	}
}
