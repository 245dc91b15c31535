/*
 * Copies the Sample and Ingeo application folders to a temporary root and opens a SpatialSession
 * over a sample data session. Through it the program runs a chain of spatial operations:
 * identifiers, layer metadata, parcel areas, contour operations, a new building, queries, object
 * links, adjacency and a rendered map. The parcels a, b and c read early on are reused by the
 * later steps. The data session and the spatial session are committed separately.
 */
using System;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using ObnoDex.Spatial;
using Sydaza.ObnoDex.Runtime;

namespace SpatialExample
{
	/// <summary>
	/// Пространственные данные (011) учебного приложения: копия apps (Sample и база ИнГео Ingeo/localhost/sample.xml)
	/// во временной папке, SpatialSession над сеансом приложения "sample".
	/// </summary>
	static class Program
	{
		/// <summary>
		/// Space is a shared prefix, and each layer, style, object and reference book id below is
		/// Space followed by a suffix.
		/// </summary>
		const string Space = "{1E3FF842-E24C-476C-9CDD-11F4EF256559}";
		const string ParcelsLayer = Space + "4", BuildingsLayer = Space + "8", BuildingStyle = Space + "9";

		static void Main()
		{
			// The invariant culture makes {n:F1} and other number output use a dot as the decimal
			// separator, whatever the machine's settings.
			Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
			string root = CopyApps();
			// The variable must be set before the DataApplication is created so that "sample"
			// resolves to the copy under root.
			Environment.SetEnvironmentVariable("OBNODEX_ROOT", root);
			using (DataSession session = new DataApplication("sample").CreateSession("manager"))
			using (SpatialSession spatial = new SpatialSession(session))
			{
				Console.WriteLine("База \"{0}\", отношение \"{1}\", группы слоёв: {2}", spatial.Databases[0].Caption, spatial.Associations[0].Caption,
					string.Join(", ", spatial.LayerGroups.Select(g => g.Name)));
				// Converts the global layer id to a local id and back, so the three printed values
				// show the round trip.
				Console.WriteLine("Идентификаторы: {0} -> {1} -> {2}", ParcelsLayer, spatial.GetLocalId(ParcelsLayer), spatial.GetGlobalId(spatial.GetLocalId(ParcelsLayer)));
				Layer layer = spatial.NeedLayer(ParcelsLayer);
				SemTable table = layer.SemTables.First();
				Console.WriteLine("Слой \"{0}\", таблица \"{1}\" ({2}): {3}", layer.Caption, table.Caption, table.DbTableName,
					string.Join(", ", table.Fields.Select(f => f.DbFieldName + " \"" + f.Caption + "\"")));

				// Площади и периметры участков (участок 4 - круг радиусом 30 из двух дуг).
				SpatialObjectList parcels = spatial.Select(ParcelsLayer);
				foreach (SpatialObject parcel in parcels)
					Console.WriteLine("  {0}: КН {1}, {2}, площадь {3:F1}, периметр {4:F1}, фигур {5}", parcel.Id, parcel.SemData.GetDisplayText("Участки", "KN"),
						parcel.SemData.GetDisplayText("Участки", "KIND"), parcel.Square, parcel.Perimeter, parcel.Shapes.Count);
				// The first three selected parcels serve as a, b and c in the operations, links
				// and adjacency checks below.
				SpatialObject a = parcels[0], b = parcels[1], c = parcels[2];

				// Операции над контурами и буфер.
				SpatialObject house = spatial[Space + "20"];
				// Combine returns a new contour and leaves the parcels unchanged, so a is still
				// whole for the subtraction and intersection with the house.
				SpatialContour union = spatial.Combine(ContourOperation.Union, a, b);
				Console.WriteLine("Объединение участков 1 и 2: площадь {0:F1}, периметр {1:F1}", union.Square, union.Perimeter);
				Console.WriteLine("Участок 1 без дома: площадь {0:F1}; пересечение: {1:F1}", spatial.Combine(ContourOperation.Subtract, a, house).Square,
					spatial.Combine(ContourOperation.Intersect, a, house).Square);
				// The buffer is built from the union of a's shapes, with a width of 10.
				Console.WriteLine("Буфер 10 м вокруг участка 1: площадь {0:F1}", spatial.CreateShapesUnion(a).BuildBufferZone(10).Square);

				// Новое здание: фигура, контур, семантика.
				SpatialObject garage = spatial.AddNew(BuildingsLayer);
				SpatialContourPart part = garage.Shapes.Insert(-1, BuildingStyle).Contour.Parts.Insert(-1);
				// Closed is set on the part before the vertices are added. The four points form a
				// 20 by 15 rectangle, so a closed contour has area 300 and perimeter 70.
				part.Closed = true;
				part.AddVertexes(new Point2D(60, 60), new Point2D(80, 60), new Point2D(80, 75), new Point2D(60, 75));
				garage.SemData.SetValue("Здания", "NAME", "Гараж");
				garage.SemData.SetValue("Здания", "FLOORS", 1);
				// The building's new shape, contour and semantic values are stored here, while the
				// DataObject links below are committed later.
				spatial.Commit();
				Console.WriteLine("Добавлено здание {0}: контур {1}", garage.Id, garage.Shapes[0].Contour);

				// Запросы по отношению и по семантике, справочник.
				Console.WriteLine("В участке 1: {0}", Names(spatial.Select(a, SpatialRelation.ContainedIn, "Карта")));
				Console.WriteLine("Касаются участка 1: {0}", Names(spatial.Select(a, SpatialRelation.Touched, "Карта")));
				// The ? in the filter is filled from the argument that follows, here 1, to match
				// one-storey buildings.
				Console.WriteLine("Одноэтажные здания: {0}", Names(spatial.Select(BuildingsLayer, "Здания", "t.[FLOORS] = ?", 1)));
				// The using disposes the reader after the loop. Columns 0 and 1 follow the CODE,
				// NAME order of the field list.
				using (IDataReader reader = spatial.SelectRefBookData(Space + "13", "CODE, NAME"))
					while (reader.Read())
						Console.WriteLine("  вид угодий {0} = {1}", reader.GetInt32(0), reader.GetString(1));

				// Связи: номер участка 1 переходит в новый объект; номер объекта - в участок 3 (с классификатором).
				DataObject plot1 = session["Sample/LandPlot"].AddNew();
				plot1.SetString("Owner", "Альфа");
				// RaiseError makes SetLink throw on a conflict instead of choosing a value.
				// According to the heading comment, here the parcel's number flows into plot1.
				spatial.SetLink(a, plot1, SetLinkConflictResolution.RaiseError);
				DataObject plot3 = session["Sample/LandPlot"].AddNew();
				plot3.SetString("Owner", "Бета");
				plot3.SetString("CadastralNumber", "77:01:0001:3");
				// plot3 already has a cadastral number, and according to the heading comment it
				// flows into parcel c together with the classifier value.
				spatial.SetLink(c, plot3, SetLinkConflictResolution.RaiseError);
				session.Commit();
				// Both sessions are committed before the printouts read back plot1's number and
				// c's semantic values.
				spatial.Commit();
				Console.WriteLine("Связь: объект \"{0}\" получил КН {1}", plot1.GetString("Owner"), plot1.GetString("CadastralNumber"));
				Console.WriteLine("Связь: участок {0} получил КН {1}, класс {2}", c.Id, c.SemData.GetValue("Участки", "KN"), c.SemData.GetValue("Участки", "OWNER_CLASS"));
				foreach (DataObject plot in new[] { plot1, plot3 })
					Console.WriteLine("  объект \"{0}\" -> участки {1}; обратно -> {2}", plot.GetString("Owner"), Names(spatial.GetLinks(plot, "LandPlots")),
						string.Join(", ", spatial.GetLinks(spatial.GetLinks(plot, "LandPlots")[0], "LandPlots").Select(o => o.GetString("Owner"))));
				try
				{
					DataObject plot2 = session["Sample/LandPlot"].AddNew();
					plot2.SetString("CadastralNumber", "77:01:0001:9");
					// plot2 carries a cadastral number different from parcel b's. With RaiseError
					// this SetLink is expected to throw, and the catch prints the message.
					spatial.SetLink(b, plot2, SetLinkConflictResolution.RaiseError);
				}
				catch (Exception e)
				{
					Console.WriteLine("Участок 2 и объект с другим КН: {0}", e.Message);
				}

				// Смежные участки: по рёбрам и вершинам участка 1.
				foreach (SpatialAdjacent adjacent in spatial.FindAdjacents(a, spatial.LayerGroups[1], 0.5))
					Console.WriteLine("  смежный {0}: вершины {1}-{2}", adjacent.Object.SemData.GetValue("Участки", "KN"), adjacent.SourceStartingVertexIndex, adjacent.SourceEndingVertexIndex);
				try
				{
					// The group names a layer id that the space does not hold, and the call is
					// expected to throw.
					spatial.FindAdjacents(a, new SpatialLayerGroup(new SpatialLayerGroupItem(SpatialLayerGroupItemType.Layer, Space + "999")), 0.5);
				}
				catch (Exception e)
				{
					Console.WriteLine("Неизвестный слой: {0}", e.Message);
				}

				// Карта и легенда.
				SpatialImageBuilder builder = new SpatialImageBuilder(spatial)
				{
					WidthInMm = 120, HeightInMm = 90, CenterX = 150, CenterY = 90, ZoomScale = 1.0 / 3000, XAngleInDegree = 0, YMirror = false,
					Mark = SpatialImageMark.Hollow, MarkX1 = 20, MarkY1 = 20, MarkX2 = 50, MarkY2 = 40,
					Legend = SpatialImageLegend.All, LegendWidthInMm = 12, LegendHeightInMm = 8
				};
				// Output names are built from the map_ prefix under root and the png extension.
				// The created files are then listed through GeneratedImageFiles and
				// GeneratedLegendFiles.
				builder.Generate(spatial.LayerGroups[0], Path.Combine(root, "map_"), "png");
				Console.WriteLine("Карта: {0}", string.Join(", ", builder.GeneratedImageFiles));
				foreach (SpatialImageLegendFile legend in builder.GeneratedLegendFiles)
					Console.WriteLine("  легенда \"{0}\": {1}", legend.StyleName, legend.ImageFileName);
			}
		}

		static string Names(SpatialObjectList objects)
		{
			// Only objects in the buildings layer get their NAME value appended to the id.
			return string.Join(", ", objects.Select(o => o.Id + (o.LayerId == BuildingsLayer ? " " + o.SemData.GetValue("Здания", "NAME") : "")));
		}

		/// <summary>Копия apps/Sample и apps/Ingeo без файлов БД во временной папке.</summary>
		static string CopyApps()
		{
			string source = AppDomain.CurrentDomain.BaseDirectory;
			while (!Directory.Exists(Path.Combine(source, "apps", "Sample")))
				source = Path.GetDirectoryName(source.TrimEnd(Path.DirectorySeparatorChar));
			// Source now points at apps, so the relative paths below start with Sample or Ingeo.
			source = Path.Combine(source, "apps");
			string root = Path.Combine(Path.GetTempPath(), "obnodex-spatial-" + Guid.NewGuid().ToString("N"));
			foreach (string folder in new[] { "Sample", "Ingeo" })
				foreach (string file in Directory.GetFiles(Path.Combine(source, folder), "*", SearchOption.AllDirectories))
					if (!file.EndsWith(".db"))
					{
						// Each copy keeps its Sample or Ingeo subfolder under root, which mirrors
						// the apps layout that OBNODEX_ROOT points to.
						string copy = Path.Combine(root, file.Substring(source.Length + 1));
						Directory.CreateDirectory(Path.GetDirectoryName(copy));
						File.Copy(file, copy);
					}
			return root;
		}
	}
}
