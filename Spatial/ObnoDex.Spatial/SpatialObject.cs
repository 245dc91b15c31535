/*
 * Represents one map object of a session, created either from its identifier or from an Ingeo map
 * object that is already loaded. When created from an identifier, the map object is fetched by its
 * short identifier the first time it is needed. The shape and semantic-data wrappers are also
 * created once on demand and then cached.
 */
using Sydaza.Utils;
using IngeoMapX;
using Ingeo;

namespace ObnoDex.Spatial
{
	public class SpatialObject
	{
		public readonly SpatialSession Session;

		private string FId;
		private IIngeoMapObject FMapObject = null;
		private SpatialShapeList FShapes = null;
		private SpatialSemData FSemData = null;

		internal SpatialObject(SpatialSession session, string spatialObjectId)
		{
			Session = session;
			FId = spatialObjectId;
		}

		internal SpatialObject(SpatialSession session, IIngeoMapObject ingeoMapObject)
		{
			Session = session;
			FMapObject = ingeoMapObject;

			FId = ingeoMapObject.ID;
		}

		#region Публикуемые свойства

		/// <summary>
		/// Identifier of spatial object.
		/// </summary>
		public string Id { get { return Session.GetGlobalId(FId); } }

		/// <summary>
		/// Reading the layer forces the map object to load.
		/// </summary>
		public string LayerId { get { return Session.GetGlobalId(MapObject.LayerID); } }

		internal IIngeoMapObject MapObject
		{
			get
			{
				if (FMapObject == null)
				{
					// The stored identifier may be in either form, so it is converted to short
					// form before the lookup.
					FMapObject = Session.MapObjects.GetObject(Session.GetLocalId(FId));
				}

				return FMapObject;
			}
		}

		public SpatialShapeList Shapes
		{
			get
			{
				if (FShapes == null)
				{
					FShapes = new SpatialShapeList(this);
				}

				return FShapes;
			}
		}

		public SpatialSemData SemData
		{
			get
			{
				if (FSemData == null)
				{
					FSemData = new SpatialSemData(this);
				}

				return FSemData;
			}
		}

		/// <summary>
		/// Area and perimeter come straight from the map object, which is loaded first if needed.
		/// </summary>
		public double Square { get { return MapObject.Square; } }
		public double Perimeter { get { return MapObject.Perimeter; } }

		#endregion
	}
}
