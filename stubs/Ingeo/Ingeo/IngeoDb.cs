// Stand-in for the Ingeo GIS COM API (type library Ingeo; Windows only, not to be had here): the spatial database,
// kept in one XML file (format in stubs/Ingeo/README.md). The file is read again when it changes on disk;
// IIngeoMapObjects.UpdateChanges writes it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Ingeo
{
	internal class IngeoDb : IIngeoDb
	{
		private readonly string FFileName;
		private XDocument FDocument;
		private DateTime FLoadedTime;
		private Dictionary<string, XElement> FById;

		internal IngeoDb(string fileName)
		{
			if (!File.Exists(fileName))
				throw new Exception(string.Format("Не найдена база данных ИнГео \"{0}\".", fileName));
			FFileName = fileName;
			Load();
		}

		private void Load()
		{
			FLoadedTime = File.GetLastWriteTimeUtc(FFileName);
			FDocument = XDocument.Load(FFileName);
			FById = new Dictionary<string, XElement>(StringComparer.OrdinalIgnoreCase);
			foreach (var e in FDocument.Root.Descendants().Where(e => e.Attribute("id") != null && e.Name != "id-space"))
				FById.Add((string)e.Attribute("id"), e);
		}

		private void Refresh()
		{
			if (File.GetLastWriteTimeUtc(FFileName) != FLoadedTime)
				Load();
		}

		private XElement Root
		{
			get
			{
				Refresh();
				return FDocument.Root;
			}
		}

		internal XElement Find(string kind, string id)
		{
			XElement e;
			Refresh();
			return id != null && FById.TryGetValue(id, out e) && e.Name == kind ? e : null;
		}

		internal XElement Need(string kind, string id)
		{
			var e = Find(kind, id);
			if (e == null)
				throw new Exception(string.Format("В базе данных ИнГео нет элемента \"{0}\" с идентификатором {1}.", kind, id));
			return e;
		}

		/// <summary>Объекты слоев; неизвестный слой - ошибка, как у ИнГео.</summary>
		internal IEnumerable<XElement> Objects(IEnumerable<string> layerIds)
		{
			return layerIds.Select(id => Need("layer", id)).ToList().SelectMany(l => l.Elements("object")).ToList();
		}

		/// <summary>Новый идентификатор в первом пространстве идентификаторов; счетчик - атрибут last-number корня.</summary>
		internal string NewId()
		{
			lock (this)
			{
				var root = Root;
				int alias = (int)root.Element("id-space").Attribute("alias");
				string prefix = alias.ToString("X4");
				int last = Math.Max((int?)root.Attribute("last-number") ?? 0, FById.Keys.Where(k => k.Length == 12 && k.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
					.Select(k => int.Parse(k.Substring(4), NumberStyles.AllowHexSpecifier)).DefaultIfEmpty().Max());
				root.SetAttributeValue("last-number", last + 1);
				return prefix + (last + 1).ToString("X8");
			}
		}

		internal void Commit(IEnumerable<MapObject> objects, IEnumerable<string> deletedIds)
		{
			lock (this)
			{
				foreach (var id in deletedIds)
				{
					var e = Find("object", id);
					if (e != null)
					{
						e.Remove();
						FById.Remove(id);
					}
				}
				foreach (var obj in objects)
				{
					var element = obj.ToXml();
					var old = Find("object", obj.ID);
					if (old != null)
						old.ReplaceWith(element);
					else
						Need("layer", obj.LayerID).Add(element);
					FById[obj.ID] = element;
				}
				FDocument.Save(FFileName);
				FLoadedTime = File.GetLastWriteTimeUtc(FFileName);
			}
		}

		public object IDSpaces
		{
			get
			{
				return Root.Elements("id-space").Select(e => (object)new object[] { (int)e.Attribute("alias"), (string)e.Attribute("guid") }).ToArray();
			}
		}

		public IIngeoMapObjects MapObjects
		{
			get { return new MapObjects(this); }
		}

		public bool AreaExists(string id)
		{
			return Find("area", id) != null;
		}

		public bool MapExists(string id)
		{
			return Find("map", id) != null;
		}

		public bool LayerExists(string id)
		{
			return Find("layer", id) != null;
		}

		public bool StyleExists(string id)
		{
			return Find("style", id) != null;
		}

		public bool SemTableExists(string id)
		{
			return Find("sem-table", id) != null;
		}

		public IIngeoLayer LayerFromID(string id)
		{
			return new IngeoLayer(this, Need("layer", id));
		}

		public IIngeoMap MapFromID(string id)
		{
			return new IngeoMap(Need("map", id));
		}

		public IIngeoStyle StyleFromID(string id)
		{
			return new IngeoStyle(Need("style", id));
		}

		public IIngeoRefBook RefBookFromID(string id)
		{
			return new SemTable(this, Need("ref-book", id));
		}

		/// <summary>
		/// Рисует &lt;paint&gt;: слои (&lt;layer oid&gt;, объекты в стилях их фигур) и контуры (&lt;contour&gt; с &lt;pen&gt;,
		/// &lt;brush&gt; и &lt;polygon&gt; из &lt;point x y convexity&gt;). Растровых данных в базе нет: &lt;map&gt; ничего не рисует.
		/// </summary>
		public void PaintXml(IIngeoPaintSurface surface, string xml)
		{
			var target = (PaintSurface)surface;
			foreach (var e in XElement.Parse(xml).Elements())
			{
				if (e.Name == "layer")
				{
					foreach (var o in Objects(new[] { (string)e.Attribute("oid") }))
						foreach (var shape in MapObject.FromXml(this, o).ShapeList)
						{
							var style = Find("style", shape.StyleID);
							if (style != null)
								new IngeoStyle(style).PaintContour(surface, shape.Contour, "");
						}
				}
				else if (e.Name == "contour")
				{
					var contour = new IngeoContour();
					foreach (var line in e.Elements("polygon"))
					{
						var part = contour.Insert(-1);
						part.Closed = (string)line.Attribute("closed") == "yes";
						foreach (var p in line.Elements("point"))
							part.InsertVertex(-1, PaintSurface.ParseDouble(p, "x"), PaintSurface.ParseDouble(p, "y"), PaintSurface.ParseDouble(p, "convexity"));
					}
					var pen = e.Element("pen");
					var brush = e.Element("brush");
					target.Draw(contour,
						(string)pen.Attribute("style") == "none" ? null : target.CreatePen(PaintSurface.ParseColor(pen, "color"), PaintSurface.ParseDouble(pen, "width")),
						(string)brush.Attribute("style") == "none" ? null : new System.Drawing.SolidBrush(PaintSurface.ParseColor(brush, "color")));
				}
			}
		}
	}
}
