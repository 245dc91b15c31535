using System;
using System.Collections.Generic;
using System.Data;
using System.Runtime.InteropServices;
using Sydaza.ObnoDex.Runtime;
using Ingeo;
using DataSession = Sydaza.ObnoDex.Runtime.DataSession;

namespace ObnoDex.Spatial
{
	/// <summary>
	/// Представляет главную точку доступа ко всем операциям с пространственными объектами и их данными.
	/// </summary>
	public class SpatialSession : IDisposable
	{
		/// <summary>
		/// Сеанс, для которого был получен данный объект.
		/// </summary>
		public readonly DataSession DataSession;
		private SpatialConfiguration FConfiguration;
		private IIngeoMapObjects FMapObjects;
		/// <summary>
		/// Cache of spatial objects keyed by local id. Global ids are converted to local ids before
		/// every lookup, so both forms of an id resolve to the same cached instance for the life of
		/// the session.
		/// </summary>
		private readonly Dictionary<string, SpatialObject> FObjectsByLocalId = new Dictionary<string, SpatialObject>();

		public SpatialSession(DataSession dataSession)
		{
			DataSession = dataSession;
		}

		public SpatialConfiguration Configuration
		{
			get
			{
				if (FConfiguration == null)
					FConfiguration = SpatialConfiguration.Get(DataSession);
				return FConfiguration;
			}
		}

		public List<SpatialDatabase> Databases
		{
			get { return Configuration.Databases; }
		}

		public List<SpatialAssociation> Associations
		{
			get { return Configuration.Associations; }
		}

		public List<SpatialLayerGroup> LayerGroups
		{
			get { return Configuration.LayerGroups; }
		}

		/// <summary>
		/// Базовый объект ИнГео для текущей базы геоданных.
		/// </summary>
		internal IngeoComponent MapX
		{
			get
			{
				// Exactly one database entry is required: zero entries or several both throw. This
				// check runs on every access to MapX.
				if (Databases.Count == 0)
					throw new Exception("Ошибка доступа к пространственным данным: файл конфигурации \"spatial-config.xml\" не содержит  параметров подключения к базе данных ИнГео.\r\n" +
						"Формат параметров подключения:\r\n" +
						"<SpatialDb \r\n" +
						"  ID=\"идентификатор базы данных ИнГео\"\r\n" +
						"  SpatialServer=\"имя компьютера сервера данных ИнГео\"\r\n" +
						"  SpatialLogonName=\"имя входа для базы данных ИнГео\"\r\n" +
						"  SpatialLogonPassword=\"пароль входа для базы данных ИнГео\"\r\n" +
						"  SpatialDbCaption=\"Произвольный заголовок базы данных ИнГео\">");
				if (Databases.Count > 1)
					throw new Exception(@"Ошибка доступа к пространственным данным: файл конфигурации ""spatial-config.xml"" содержит  несколько параметров подключения к базе данных ИнГео.");

				return IngeoComponent.Get(Databases[0]);
			}
		}

		/// <summary>
		/// Базовый объект ИнГео для базы данных по умолчанию.
		/// </summary>
		internal IIngeoDb Db
		{
			get { return MapX.Db; }
		}

		internal IIngeoMapObjects MapObjects
		{
			get
			{
				// The map objects collection is created on first use and kept. Commit and Dispose
				// act only if it was created.
				if (FMapObjects == null)
					FMapObjects = Db.MapObjects;
				return FMapObjects;
			}
		}

		internal SpatialAssociation NeedAssociation(string associationName)
		{
			foreach (var association in Associations)
				if (string.Equals(association.Name, associationName, StringComparison.InvariantCultureIgnoreCase))
					return association;
			throw new Exception(string.Format("В файле конфигурации \"spatial-config.xml\" не найдено отношение с именем \"{0}\".", associationName));
		}

		private SpatialLayerGroup NeedLayerGroup(string layerGroupName)
		{
			foreach (var layerGroup in LayerGroups)
				if (string.Equals(layerGroup.Name, layerGroupName, StringComparison.InvariantCultureIgnoreCase))
					return layerGroup;
			throw new Exception(string.Format("В файле конфигурации \"spatial-config.xml\" не найдена группа слоев с именем \"{0}\".", layerGroupName));
		}

		/// <summary>
		/// Возвращает локальный идентификатор для пространственного объекта или слоя по как по глобальному, так и по локальному идентификатору.
		/// </summary>
		public string GetLocalId(string globalOrLocalId)
		{
			return MapX.IdManager.GetLocalId(globalOrLocalId);
		}

		/// <summary>
		/// Возвращает глобальный идентификатор для пространственного объекта или слоя по как по глобальному, так и по локальному идентификатору.
		/// </summary>
		public string GetGlobalId(string globalOrLocalId)
		{
			return MapX.IdManager.GetGlobalId(globalOrLocalId);
		}

		/// <summary>
		/// Возвращает истину, если в базе геоданных существует окружение с заданным идентификатором.
		/// </summary>
		public bool AreaExists(string id)
		{
			return Db.AreaExists(GetLocalId(id));
		}

		/// <summary>
		/// Возвращает истину, если в базе геоданных существует карта с заданным идентификатором.
		/// </summary>
		public bool MapExists(string id)
		{
			return Db.MapExists(GetLocalId(id));
		}

		/// <summary>
		/// Возвращает истину, если в базе геоданных существует слой с заданным идентификатором.
		/// </summary>
		public bool LayerExists(string id)
		{
			return Db.LayerExists(GetLocalId(id));
		}

		/// <summary>
		/// Возвращает истину, если в базе геоданных существует стиль с заданным идентификатором.
		/// </summary>
		public bool StyleExists(string id)
		{
			return Db.StyleExists(GetLocalId(id));
		}

		/// <summary>
		/// Возвращает истину, если в базе геоданных существует семантическая таблица с заданным идентификатором.
		/// </summary>
		public bool SemTableExists(string id)
		{
			return Db.SemTableExists(GetLocalId(id));
		}

		/// <summary>
		/// Возвращает слой с заданным идентификатором.
		/// </summary>
		public Layer NeedLayer(string id)
		{
			return new Layer(this, Db.LayerFromID(GetLocalId(id)));
		}

		/// <summary>
		/// Возвращает пространственный объект по заданному идентификатору.
		/// Пространственный объект считывается из базы геоданных при первом обращении к нему.
		/// </summary>
		public SpatialObject this[string spatialObjectId]
		{
			get
			{
				var localId = GetLocalId(spatialObjectId);
				SpatialObject result;
				// Repeated lookups return the same SpatialObject instance. Only the first lookup
				// constructs one.
				if (FObjectsByLocalId.TryGetValue(localId, out result))
					return result;

				result = new SpatialObject(this, localId);
				FObjectsByLocalId.Add(localId, result);
				return result;
			}
		}

		/// <summary>
		/// Добавляет новый пространственный объект в указанный слой и возвращает его.
		/// </summary>
		public SpatialObject AddNew(string layerId)
		{
			var protoObj = MapObjects.AddObject(GetLocalId(layerId));
			var obj = new SpatialObject(this, protoObj);
			// The new object is cached under the ID the map objects collection assigned to it.
			// Dictionary.Add throws if that ID is already cached.
			FObjectsByLocalId.Add(protoObj.ID, obj);
			return obj;
		}

		/// <summary>
		/// Удаляет пространственный объект по его идентификатору.
		/// </summary>
		public void Delete(string spatialObjectId)
		{
			string localId = GetLocalId(spatialObjectId);
			// The geodata delete runs first. If it throws, the cached entry stays in place.
			MapObjects.DeleteObject(localId);
			// Если был объект в кэше - удалить и оттуда.
			if (FObjectsByLocalId.ContainsKey(localId))
				FObjectsByLocalId.Remove(localId);
		}

		/// <summary>
		/// Выполняет фиксацию изменений во всех пространственных объектах, затронутых данной сессией.
		/// </summary>
		public void Commit()
		{
			// If MapObjects was never requested, UpdateChanges is never called.
			if (FMapObjects != null)
				FMapObjects.UpdateChanges();
		}

		private static IIngeoSemTable NeedSemTable(IIngeoLayer layer, string name)
		{
			foreach (IIngeoSemTable semTable in layer.SemTables)
				if (string.Equals(semTable.Name, name, StringComparison.InvariantCultureIgnoreCase))
					return semTable;
			throw new Exception(String.Format("Не найдена семантическая таблица \"{0}\" для слоя \"{1}\".", name, layer.Name));
		}

		/// <summary>
		/// Возвращает список пространственных объектов, связанных по указанному отношению с данными для заданного реестрового объекта.
		/// </summary>
		public SpatialObjectList GetLinks(DataObject dataObject, string associationName)
		{
			var association = NeedAssociation(associationName);
			var associationDataClass = association.NeedDataClass(dataObject.Class.Name);

			var result = new SpatialObjectList();

			// A null link value returns an empty list without opening any layer.
			if (dataObject[associationDataClass.LinkPropertyName].IsNull)
				return result;
			var linkValue = dataObject[associationDataClass.LinkPropertyName].UntypedValue;

			foreach (var associationLayer in association.Layers)
			{
				var layer = Db.LayerFromID(GetLocalId(associationLayer.Id));
				var linkTable = NeedSemTable(layer, associationLayer.LinkTableName);
				// The field name is placed into the condition inside square brackets. The link
				// value goes in as the "?" parameter. Only the ID column is selected, so field 0
				// is the object ID.
				var dataSet = linkTable.SemDbTable.SelectData("ID", "t.[" + associationLayer.LinkFieldName + "]=?", new object[] { linkValue });
				while (!dataSet.EOF)
				{
					// Objects come through the indexer, so they share the session cache. There is
					// no duplicate check here, so an object matched in several layers is added
					// once per match.
					result.Add(this[(string)dataSet.Fields[0].Value]);
					dataSet.MoveNext();
				}
				dataSet.Close();
			}

			return result;
		}

		/// <summary>
		/// Возвращает список реестровых объектов, связанных по указанному отношению с данными и геометрией заданного пространственного объекта.
		/// </summary>
		public DataObjectList GetLinks(SpatialObject spatialObject, string associationName)
		{
			var association = NeedAssociation(associationName);
			var associationLayer = association.NeedLayer(this, spatialObject.LayerId);

			var result = new DataObjectList();

			var linkValue = spatialObject.SemData.GetValue(associationLayer.LinkTableName, associationLayer.LinkFieldName);
			foreach (var associationDataClass in association.DataClasses)
			{
				var storage = DataSession[associationDataClass.ClassName];
				// Matches from every data class of the association are appended into one list.
				var query = storage.Query("", associationDataClass.LinkPropertyName + "=?", new [] { linkValue });
				foreach (DataObject dataObject in query)
					result.Add(dataObject);
			}

			return result;
		}

		private static bool ValueIsNull(object value)
		{
			// Both null and DBNull.Value count as "not set".
			return value == null || value == DBNull.Value;
		}

		/// <summary>
		/// Устанавливает связь между данными заданного пространственного объекта и реестрового объекта.
		/// </summary>
		/// <param name="spatialObject">
		/// Объект, данные которого должны быть связаны с данными заданного реестрового объекта.
		/// </param>
		/// <param name="dataObject">
		/// Реестровый объект, данные которого по заданному отношению должны быть связаны с данными пространственного объекта.
		/// </param>
		/// <param name="conflictResolution">
		/// Что следует делать, если у обоих объектов заданы значения связующих атрибутов.
		/// </param>
		public void SetLink(SpatialObject spatialObject, DataObject dataObject, SetLinkConflictResolution conflictResolution)
		{
			SpatialAssociationLayer associationLayer;
			SpatialAssociationDataClass associationDataClass;
			if (!FindAssociationEnds(spatialObject.LayerId, dataObject.Class, out associationLayer, out associationDataClass))
				throw new Exception(string.Format("Ошибка установки связи: не определено отношение между слоем {0} и классом реестровых объектов {1}",
				                                  spatialObject.LayerId, dataObject.Class.Name));
			var semValue = spatialObject.SemData.GetValue(associationLayer.LinkTableName, associationLayer.LinkFieldName);
			var dataValue = dataObject[associationDataClass.LinkPropertyName].UntypedValue;

			var semValueIsNull = ValueIsNull(semValue);
			var dataValueIsNull = ValueIsNull(dataValue);
			// Both values unset throws. Both values set uses the caller's choice unless it is
			// RaiseError. If only one value is set, it is copied to the other side.
			if (semValueIsNull && dataValueIsNull)
				throw new Exception(string.Format("Ошибка установки связи: не заданы значения связующих атрибутов"));
			SetLinkConflictResolution finalResolution;
			if (!semValueIsNull && !dataValueIsNull)
			{
				if (conflictResolution == SetLinkConflictResolution.RaiseError)
					throw new Exception(string.Format("Ошибка установки связи: заданы оба значения связующих атрибутов"));
				finalResolution = conflictResolution;
			}
			else
				finalResolution = semValueIsNull
					? SetLinkConflictResolution.UseDataProperty
					: SetLinkConflictResolution.UseSemData;
			switch (finalResolution)
			{
				case SetLinkConflictResolution.UseSemData:
					dataObject[associationDataClass.LinkPropertyName].UntypedValue = semValue;
					break;
				case SetLinkConflictResolution.UseDataProperty:
					spatialObject.SemData.SetValue(associationLayer.LinkTableName, associationLayer.LinkFieldName, dataValue);
					// The classifier field is written only when the layer configures one. It
					// stores the data class name next to the link value.
					if (!string.IsNullOrEmpty(associationLayer.LinkClassifierFieldName))
						spatialObject.SemData.SetValue(associationLayer.LinkTableName, associationLayer.LinkClassifierFieldName, dataObject.Class.Name);
					break;
			}
		}

		/// <summary>
		/// The first association that lists both this layer and this class wins. Layer ids are
		/// compared in local form, so global and local ids match each other. Class names are
		/// compared case-sensitively, unlike association and group names. On failure, both out
		/// values are null.
		/// </summary>
		private bool FindAssociationEnds(string layerId, MetadataClass metadataClass,
		                                 out SpatialAssociationLayer associationLayer, out SpatialAssociationDataClass associationDataClass)
		{
			foreach (var association in Associations)
			{
				associationLayer = null;
				foreach (var associationLayer1 in association.Layers)
					if (GetLocalId(associationLayer1.Id) == GetLocalId(layerId))
					{
						associationLayer = associationLayer1;
						break;
					}

				associationDataClass = null;
				foreach (var associationDataClass1 in association.DataClasses)
					if (associationDataClass1.ClassName == metadataClass.Name)
					{
						associationDataClass = associationDataClass1;
						break;
					}

				if (associationLayer != null && associationDataClass != null)
					return true;
			}

			associationLayer = null;
			associationDataClass = null;
			return false;
		}

		/// <summary>
		/// Only items of type Layer are used; other group items are skipped. The result is an
		/// object[] holding local ids.
		/// </summary>
		private object[] GetLayerLocalIds(SpatialLayerGroup layerGroup)
		{
			var list = new List<object>();
			foreach (var item in layerGroup.Items)
				if (item.ItemType == SpatialLayerGroupItemType.Layer)
					list.Add(GetLocalId(item.Id));
			return list.ToArray();
		}

		/// <summary>
		/// Each SpatialRelation maps to a mask plus the value expected under that mask. For
		/// Touched, the mask spans four relations and the expected value is DoesNotContain. Any
		/// other relation maps to NotRelated for both.
		/// </summary>
		private static void GetSpatialQueryRelations(SpatialRelation relation,
		                                             out TIngeoContourRelation ingeoRelationMask, out TIngeoContourRelation ingeoRelation)
		{
			switch (relation)
			{
				case SpatialRelation.Intersected:
					ingeoRelationMask = TIngeoContourRelation.cmrIncludes;
					ingeoRelation = TIngeoContourRelation.cmrIncludes;
					return;
				case SpatialRelation.Contains:
					ingeoRelationMask = TIngeoContourRelation.cmrContains;
					ingeoRelation = TIngeoContourRelation.cmrContains;
					return;
				case SpatialRelation.ContainedIn:
					ingeoRelationMask = TIngeoContourRelation.cmrIncludedTo;
					ingeoRelation = TIngeoContourRelation.cmrIncludedTo;
					return;
				case SpatialRelation.Touched:
					ingeoRelationMask = TIngeoContourRelation.cmrIncludedTo | TIngeoContourRelation.cmrIncludes
					                    | TIngeoContourRelation.cmrContains | TIngeoContourRelation.cmrDoesNotContain;
					ingeoRelation = TIngeoContourRelation.cmrDoesNotContain;
					return;
				default:
					ingeoRelationMask = TIngeoContourRelation.cmrNotRelated;
					ingeoRelation = TIngeoContourRelation.cmrNotRelated;
					return;
			}
		}

		private SpatialObjectList ExtractSpatialQueryResults(IIngeoMapObjectsQuery queryResults)
		{
			var result = new SpatialObjectList();
			// Results are collected in query order, duplicates included.
			while (!queryResults.EOF)
			{
				result.Add(this[queryResults.ObjectID]);
				queryResults.MoveNext();
			}
			return result;
		}

		/// <summary>
		/// Выполняет выборку пространственных объектов, расположенных относительно заданного объекта в соответствии с указанным отношением.
		/// Возвращает результирующее множество объектов.
		/// </summary>
		/// <param name="source">Исходный пространственный объект.</param>
		/// <param name="relation">Тип отношения между пространственными объектами.</param>
		/// <param name="layerGroup">Группа слоев, из которых будет производиться выборка.</param>
		public SpatialObjectList Select(SpatialObject source, SpatialRelation relation, SpatialLayerGroup layerGroup)
		{
			var localIds = GetLayerLocalIds(layerGroup);
			TIngeoContourRelation ingeoRelationMask;
			TIngeoContourRelation ingeoRelation;
			GetSpatialQueryRelations(relation, out ingeoRelationMask, out ingeoRelation);
			return ExtractSpatialQueryResults(MapObjects.QueryByObject(localIds, GetLocalId(source.Id), ingeoRelationMask, ingeoRelation));
		}

		/// <summary>
		/// Выполняет выборку пространственных объектов по заданному условию
		/// к семантической таблице слоя.
		/// </summary>
		/// <param name="layerId">Идентификатор слоя.</param>
		/// <param name="tableName">Семантическая таблица слоя.</param>
		/// <param name="condition">Условие выборки.</param>
		/// <param name="conditionParameters">Параметры условия выборки.</param>
		/// <returns>Возвращает список пространственных объектов.</returns>
		public SpatialObjectList Select(string layerId, string tableName, string condition, params object[] conditionParameters)
		{
			var result = new SpatialObjectList();
			Select(result, layerId, tableName, condition, conditionParameters);
			return result;
		}

		/// <summary>
		/// Выполняет выборку пространственных объектов из указанного слоя.
		/// </summary>
		/// <returns>Возвращает список пространственных объектов.</returns>
		public SpatialObjectList Select(string layerId)
		{
			SpatialObjectList result = new SpatialObjectList();
			IIngeoMapObjectsQuery queryResults = MapObjects.QueryByLayers(GetLocalId(layerId));
			while (!queryResults.EOF)
			{
				SpatialObject obj = this[queryResults.ObjectID];
				// An object is added only once, even if its ID comes back repeatedly. Contains is
				// a linear scan, so cost grows with the square of the result size.
				if (!result.Contains(obj))
					result.Add(obj);
				queryResults.MoveNext();
			}
			return result;
		}

		private void Select(ICollection<SpatialObject> selected, string layerId, string tableName, string condition, object[] conditionParameters)
		{
			var ingeoLayer = Db.LayerFromID(GetLocalId(layerId));
			var semTable = NeedSemTable(ingeoLayer, tableName);
			// The condition and its parameters are passed through unchanged. Field 0 is the
			// selected ID column.
			var dataSet = semTable.SemDbTable.SelectData("ID", condition, conditionParameters);
			while (!dataSet.EOF)
			{
				var obj = this[(string)dataSet.Fields[0].Value];
				if (!selected.Contains(obj))
					selected.Add(obj);
				dataSet.MoveNext();
			}
			dataSet.Close();
		}

		/// <summary>
		/// Выполняет выборку пространственных объектов, расположенных относительно заданного контура в соответствии с указанным отношением.
		/// Возвращает результирующее множество объектов.
		/// </summary>
		/// <param name="source">Исходный контур.</param>
		/// <param name="relation">Тип отношения между пространственными объектами.</param>
		/// <param name="layerGroup">Группа слоев, из которых будет производиться выборка.</param>
		public SpatialObjectList Select(SpatialContour source, SpatialRelation relation, SpatialLayerGroup layerGroup)
		{
			// An empty contour returns an empty list without querying.
			if (source.Parts.Count == 0)
				return new SpatialObjectList();
			var localIds = GetLayerLocalIds(layerGroup);
			TIngeoContourRelation ingeoRelationMask;
			TIngeoContourRelation ingeoRelation;
			GetSpatialQueryRelations(relation, out ingeoRelationMask, out ingeoRelation);
			return ExtractSpatialQueryResults(MapObjects.QueryByContour(localIds, source.IngeoContour, ingeoRelationMask, ingeoRelation));
		}

		/// <summary>
		/// Выполняет выборку пространственных объектов, расположенных относительно заданного объекта в соответствии с указанным отношением.
		/// Возвращает результирующее множество объектов.
		/// </summary>
		/// <param name="source">Исходный пространственный объект.</param>
		/// <param name="relation">Тип отношения между пространственными объектами.</param>
		/// <param name="layerGroupName">Имя группы слоев, из которых будет производиться выборка.</param>
		public SpatialObjectList Select(SpatialObject source, SpatialRelation relation, string layerGroupName)
		{
			return Select(source, relation, NeedLayerGroup(layerGroupName));
		}

		/// <summary>
		/// Возвращает кортеж выборки из БД
		/// </summary>
		/// <param name="refBookId">идентификатор справочника</param>
		/// <param name="fieldNames">выбираемые поля (содержание подставляется перед словом FROM в SQL-запросе </param>
		/// <returns>кортеж</returns>
		public IDataReader SelectRefBookData(string refBookId, string fieldNames)
		{
			var refBookValues = new List<object[]>();
			// The reference book is read through the application's active database, not through
			// Db. fieldNames is inserted before FROM. All rows are copied into memory before the
			// dataset is closed, so the returned reader does not depend on the dataset.
			var dataSet = ((IIngeoApplication)MapX.MapXControl.Ingeo).ActiveDb.RefBookFromID(MapX.IdManager.GetLocalId(refBookId)).SemDbTable.SelectData(fieldNames, string.Empty, DBNull.Value);
			var refBookNames = new string[dataSet.Fields.Count];
			for (var f = 0; f < refBookNames.Length; f++)
				refBookNames[f] = dataSet.Fields[f].Name;
			while (!dataSet.EOF)
			{
				var refBookValue = new object[refBookNames.Length];
				for (var f = 0; f < refBookNames.Length; f++)
					refBookValue[f] = dataSet.Fields[f].Value;
				refBookValues.Add(refBookValue);
				dataSet.MoveNext();
			}
			dataSet.Close();
			return new RefBookDataReader(refBookNames, refBookValues.ToArray());
		}

		/// <summary>
		/// Выполняет выборку пространственных объектов, расположенных относительно заданного контура в соответствии с указанным отношением.
		/// Возвращает результирующее множество объектов.
		/// </summary>
		/// <param name="source">Исходный контур.</param>
		/// <param name="relation">Тип отношения между пространственными объектами.</param>
		/// <param name="layerGroupName">Группа слоев, из которых будет производиться выборка.</param>
		public SpatialObjectList Select(SpatialContour source, SpatialRelation relation, string layerGroupName)
		{
			return Select(source, relation, NeedLayerGroup(layerGroupName));
		}

		private IIngeoContour CreateIngeoContour()
		{
			return (IIngeoContour) MapX.MapXControl.CreateObject(TIngeoObjectClass.ICT_Contour, DBNull.Value);
		}

		/// <summary>
		/// Создает и возвращает новый пустой контур.
		/// </summary>
		public SpatialContour CreateContour()
		{
			return new SpatialContour(CreateIngeoContour());
		}

		/// <summary>
		/// Выполняет указанную операцию над двумя контурами и возвращает результат значением.
		/// Входные контуры не изменяются.
		/// </summary>
		/// <param name="operation">Тип выполняемой операции над контурами.</param>
		/// <param name="contour1">Первый контур.</param>
		/// <param name="contour2">Второй контур.</param>
		public SpatialContour Combine(ContourOperation operation, SpatialContour contour1, SpatialContour contour2)
		{
			// The parts of contour1 are copied into a fresh contour, so neither input is modified
			// by Combine.
			var result = CreateIngeoContour();
			result.AddPartsFrom(contour1.IngeoContour);
			result.Combine(operation, contour2.IngeoContour);
			return new SpatialContour(result);
		}

		/// <summary>
		/// Возвращает объединение контуров фигур, образующих данный объект.
		/// </summary>
		public SpatialContour CreateShapesUnion(SpatialObject obj)
		{
			// Shapes that do not define geometry are skipped. Null means no geometry shape has
			// been seen yet.
			SpatialContour result = null;
			foreach (var shape in obj.Shapes)
			{
				if (shape.IsDecoration)
					continue;
				// With a single geometry shape, the result is that shape's own cached contour, not
				// a copy. Each further shape produces a new union contour.
				result = result != null ? Combine(ContourOperation.Union, result, shape.Contour) : shape.Contour;
			}
			return result ?? new SpatialContour(CreateIngeoContour()); // Возвращает пустой контур, когда в образующих его фигурах нет контура
		}

		/// <summary>
		/// Выполняет указанную операцию над контурами фигур двух пространственных объектов и возвращает результат значением.
		/// Пространственные объекты не изменяются.
		/// </summary>
		/// <param name="operation">Тип выполняемой операции над контурами.</param>
		/// <param name="object1">Первый объект.</param>
		/// <param name="object2">Второй объект.</param>
		public SpatialContour Combine(ContourOperation operation, SpatialObject object1, SpatialObject object2)
		{
			return Combine(operation, CreateShapesUnion(object1), CreateShapesUnion(object2));
		}
		
		void IDisposable.Dispose()
		{
			// Only the map objects wrapper is released here. The cached spatial objects are not
			// cleared. Dispose is implemented explicitly, so callers need an IDisposable reference
			// or a using block.
			if (FMapObjects != null)
			{
				if (Marshal.IsComObject(FMapObjects)) Marshal.ReleaseComObject(FMapObjects);
				FMapObjects = null;
			}
		}

		internal IInImage CreateIngeoImage()
		{
			return (IInImage) MapX.MapXControl.CreateObject(TIngeoObjectClass.ICT_Image, DBNull.Value);
		}

		internal IIngeoStdPainter CreateIngeoStdPainter()
		{
			return
				(IIngeoStdPainter)
				MapX.MapXControl.CreateObject(TIngeoObjectClass.ICT_StdPainter, TIngeoPainterType.ptAll);
		}

		public SpatialAdjacent[] FindAdjacents(SpatialObject source, SpatialLayerGroup layerGroup, double tolerance)
		{
			var finder = new SpatialAdjacentsFinder(source, tolerance);
			finder.FindIn(layerGroup);
			return finder.Adjacents;
		}

		public void DebugCreateAdjacentZones(SpatialObject source, double tolerance)
		{
			var finder = new SpatialAdjacentsFinder(source, tolerance);
			finder.DEBUG_CreateAdjacentZones();
		}
	}
}
