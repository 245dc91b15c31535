/*
 * Keeps one component per distinct spatial database. On first use it connects a map control to
 * that database, then exposes the control's active Ingeo database and an identifier manager built
 * over it. Get searches the pool with SpatialDatabase.Equals, so databases that differ only in
 * password or caption share one component.
 */
using System;
using System.Collections.Generic;

namespace ObnoDex.Spatial
{
	class IngeoComponent
	{
		public readonly SpatialDatabase Database;
		
		private IngeoMapX.IIngeoMapXControl FMapXControl = null;
		private IdManager FIdManager = null;

		public IngeoComponent(SpatialDatabase database)
		{
			Database = database;
		}

		internal IngeoMapX.IIngeoMapXControl MapXControl
		{
			get 
			{
				// The control is created and logged on only once, and DbActive is set after the
				// server, database and credentials are assigned.
				if (FMapXControl == null)
				{
					IngeoMapX.IIngeoMapXControl mapXControl = new IngeoMapX.IngeoMapXControlClass();
					mapXControl.SpatialServer = Database.Server;
					mapXControl.SpatialDbID = Database.Id;
					mapXControl.SpatialLogonName = Database.LogonName;
					mapXControl.SpatialLogonPassword = Database.LogonPassword;
					mapXControl.DbActive = true;
					FMapXControl = mapXControl;
				}

				return FMapXControl; 
			}
		}

		internal Ingeo.IIngeoDb Db { get { return ((Ingeo.IIngeoApplication)MapXControl.Ingeo).ActiveDb; } }

		public IdManager IdManager
		{
			get 
			{
				if (FIdManager == null)
				{
					// The manager is created over whichever database is active on the first
					// request and is kept from then on.
					FIdManager = new IdManager(Db);
				}

				return FIdManager; 
			}
		}

		static List<IngeoComponent> FPool = new List<IngeoComponent>();

		public static IngeoComponent Get(SpatialDatabase database)
		{
			// Search and insertion run under one lock, so concurrent calls for equal databases get
			// a single pooled instance.
			lock (FPool)
			{
				foreach (IngeoComponent c in FPool)
				{
					if (SpatialDatabase.Equals(c.Database, database))
						return c;
				}

				IngeoComponent ingeoComponent = new IngeoComponent(database);
				FPool.Add(ingeoComponent);

				return ingeoComponent;
			}
		}
	}
}
