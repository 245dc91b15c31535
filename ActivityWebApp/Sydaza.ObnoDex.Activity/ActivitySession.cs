/*
 * Wraps a DataSession to run workflow states (ActivityState subclasses) that are stored as data
 * objects. The constructor resolves the current user to an actor record and its lower-cased role
 * names, and these roles then filter which state types and pending tasks the user sees. State
 * types come from reflection over the assemblies named in the ObnoDexActivityAssemblies app
 * setting. Get loads a whole tree of active states sharing one top state, deserializes each one
 * and caches it by id, so later lookups and Commit work on the same instances. History queries
 * link past and present states into a graph by predecessor and parent.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using Sydaza.ObnoDex.Runtime;
using System.Reflection;
using Sydaza.Utils;
using System.Web.Configuration;

namespace Sydaza.ObnoDex.Activity
{
	public class ActivitySession
	{
		public readonly DataSession DataSession;
		public readonly StateMetadata StateMetadata;
		public readonly ExecutionStageMetadata ExecutionStageMetadata;
		public readonly DataStorage StateDataStorage;
		public readonly DataObject CurrentActor;
		public readonly string CurrentActorName;
		public readonly string[] CurrentActorRoleNames;

		/// <summary>
		/// Returns one lower-cased role name per role link of the actor, in link order. A null
		/// actor gives an empty array, so a session without an actor has no roles.
		/// </summary>
		public string[] GetExecutorRoleNames(DataObject executor)
		{
			// Casting to object makes this a plain reference check, bypassing any == overload on
			// DataObject.
			if ((object)executor == null)
				return new string[0];

			DataObjectChildList childs = executor.GetChilds("Activity/LinkActorWithRole");
			string[] result = new string[childs.Count];
			
			for (int i = 0; i < childs.Count; i++)
			{
				DataObject child = childs[i];
				DataObject roleRef = (DataObject) child["Role"].UntypedValue;
				result[i] = roleRef["Name"].ToString().ToLower();
			}

			return result;
		}

		/// <summary>
		/// Maps a state DataId to its loaded ActivityState. AddNew and Get fill it, Commit saves
		/// its contents and Rollback empties it. Hashtable.Add rejects a duplicate id.
		/// </summary>
		private Hashtable FStatesCache = new Hashtable();

		public ActivitySession(DataSession dataSession)
		{
			DataSession = dataSession;
			StateMetadata = new StateMetadata(DataSession.Application.Metadata);
			ExecutionStageMetadata = new ExecutionStageMetadata(DataSession.Application.Metadata);
			StateDataStorage = dataSession[StateMetadata.StateClass];

			CurrentActor = null;
			// An empty account name leaves CurrentActor null. Otherwise the actor whose Account
			// matches case-insensitively is looked up with its role links prefetched, and the
			// first match is taken if there are several.
			if (DataSession.UserAccount.Length > 0)
			{
				DataObjectList actors = DataSession["Activity/Actor"].Query("<query-all-properties/><Activity_LinkActorWithRole><Role query-all-properties='true'/></Activity_LinkActorWithRole>",
					"lower([Account]) = ?", DataSession.UserAccount.ToLower());
				if (actors.Count > 0)
					CurrentActor = actors[0];
			}

			CurrentActorRoleNames = GetExecutorRoleNames(CurrentActor);
			CurrentActorName = DataObject.Assigned(CurrentActor) ? CurrentActor["Name"].ToString() : "";
		}

		/// <summary>
		/// Finds active states whose expiration date is already past, loads each one through Get
		/// and calls OnExpired. A failure on one state is collected and the loop goes on, so the
		/// caller gets every error. Nothing is committed here.
		/// </summary>
		public ArrayList CheckExpirations()
		{
			ArrayList errors = new ArrayList();
			string where = string.Format(" {0} = 1 AND {1} < ?", StateMetadata.IsActiveProperty.Name, StateMetadata.ExpirationDateProperty.Name);
			foreach (DataObject dataObject in StateDataStorage.Query("", where, DateTime.Now))
			{
				try
				{
					this.Get(dataObject.Id).OnExpired();
				}
				catch (Exception error)
				{
					errors.Add(error);
				}
			}
			return errors;
		}

		public void AddNew(ActivityState state)
		{
			// The state is bound to this session before it is cached by Id, and it is in the cache
			// before OnStart runs, so Get and Commit already see it.
			state.InitNew(this);
			FStatesCache.Add(state.Id, state);
			state.OnStart();
		}
		
		private Assembly[] GetActivityAssemblies()
		{
			// сборки лежат в настройках
			string assemblyNames = WebConfigurationManager.AppSettings["ObnoDexActivityAssemblies"];

			// A missing or empty setting is treated as an error, not as an empty type list.
			if (string.IsNullOrEmpty(assemblyNames))
				throw new Exception(
					"Не задан список сборок техпроцессов. Для задания списка сборок необходимо добавить параметр \r\n\t\t\t\t \t\t<add key=\"ObnoDexActivityAssemblies\" value=\"имя файлов через запятую\"/> в раздел \t<appSettings> файла web.config");

			var assemblies = new List<Assembly>();
			// Each comma-separated item is passed to Assembly.Load exactly as written. A load
			// failure propagates to the caller.
			var assemblyNameList = assemblyNames.Split(',');
			foreach (var assemblyName in assemblyNameList)
			{
				Assembly assembly = Assembly.Load(assemblyName);
				assemblies.Add(assembly);
			}

			return assemblies.ToArray();
		}

		/// <summary>
		/// Same filter as GetCurrentUserStateTypes, but it also drops nested public types, so only
		/// top-level public state types matching the user's roles remain.
		/// </summary>
		public Type[] GetCurrentUserNewStateTypes()
		{
			var stateTypes = new List<Type>();
			Type[] types = GetStateTypes();
			for (int i = 0; i < types.Length; i++)
			{
				Type stateType = types[i];
				if (!(StateTypeRolesIntersectsWithCurrentUserRoles(stateType) && !stateType.IsNestedPublic))
					continue;

				stateTypes.Add(stateType);
			}

			return stateTypes.ToArray();
		}

		public Type[] GetCurrentUserStateTypes()
		{
			var stateTypes = new List<Type>();
			Type[] types = GetStateTypes();
			foreach (Type stateType in types)
			{
				if (StateTypeRolesIntersectsWithCurrentUserRoles(stateType))
					stateTypes.Add(stateType);

			}

			return stateTypes.ToArray();
		}

		/// <summary>
		/// Collects every public or nested-public subclass of ActivityState. The setting is read
		/// and the assemblies are scanned anew on each call.
		/// </summary>
		public Type[] GetStateTypes()
		{
			var stateTypes = new List<Type>();
			Assembly[] assemblies = this.GetActivityAssemblies();
			for (int iAssemble = 0; iAssemble < assemblies.Length; iAssemble++)
			{
				Assembly assembly = assemblies[iAssemble];
				Type[] types = assembly.GetTypes();
				for (int i = 0; i < types.Length; i++)
				{
					Type type = types[i];
					if (!(type.IsSubclassOf(typeof (ActivityState)) && (type.IsPublic || type.IsNestedPublic)))
						continue;
					stateTypes.Add(type);
				}
			}

			return stateTypes.ToArray();
		}

		/// <summary>
		/// Returns the distinct type hashes of the state types the user's roles allow. The Contains
		/// check keeps a hash shared by several types from appearing twice.
		/// </summary>
		private int[] GetCurrentUserStateTypeHashes()
		{
			var result = new List<int>();
			Type[] stateTypes = this.GetCurrentUserStateTypes();
			for (int i = 0; i < stateTypes.Length; i++)
			{
				Type stateType = stateTypes[i];
				var typeHash = ActivityState.GetTypeHash(stateType);
				if (!result.Contains(typeHash))
					result.Add(typeHash);
			}
			return result.ToArray();
		}

		/// <summary>
		/// Queries active non-top states that are either assigned to the current actor or
		/// unassigned with a type hash the user may handle. It then loads each one through Get and
		/// splits them by Executor. Unassigned states are rechecked against roles by their actual
		/// type. Both arrays come back sorted by StartDate, earliest first.
		/// </summary>
		public void GetCurrentUserActivities(out ActivityState[] unassigned, out ActivityState[] executing)
		{
			string whereClauseNewStates = string.Format("({0} = 1)", StateMetadata.IsActiveProperty.Name);
			string whereParentIsNotNull = string.Format("({0} is not null)", StateMetadata.ParentProperty.Name);
			// Without a current actor, the executor is compared against DataId.Empty.
			string whereCurrentUserAssignedExecutor = string.Format("({0} = '{1}')", StateMetadata.ExecutorProperty.Name, DataObject.Assigned(CurrentActor) ? CurrentActor.Id : DataId.Empty);
			// Each hash is formatted as ",hash" after a literal null, so hashes 5 and 9 give "in
			// (null,5,9)", and no hashes gives "in (null)", which is still a valid list.
			string whereCanEval = string.Format("({0} is null AND ({1} is null OR {1} in (null{2})))", StateMetadata.ExecutorProperty.Name, 
				StateMetadata.TypeHashProperty.Name,  StrUtils.Join(GetCurrentUserStateTypeHashes(), ",{0}", ""));
			string whereClauseItems = string.Format("{0} AND {1} AND ({2} OR {3})", whereClauseNewStates, whereParentIsNotNull, whereCurrentUserAssignedExecutor, whereCanEval);
			DataObjectList dataObjects = StateDataStorage.Query("<query-all-properties/><Data/>", whereClauseItems);
			var unassignedList = new ArrayList();
			var executingList = new ArrayList();

			foreach (DataObject dataObject in dataObjects)
			{
				ActivityState state = this.Get(dataObject.Id);
				// Composite states are left out of both lists even when the query matched them.
				if (state.IsComposite)
					continue;

				if (DataObject.SameObjects(state.Executor, CurrentActor))
					executingList.Add(state);
				else if (StateTypeRolesIntersectsWithCurrentUserRoles(state.GetType()))
					unassignedList.Add(state);
			}

			unassignedList.Sort(new ActivityStateComparerByStartDate());
			unassigned = new ActivityState[unassignedList.Count];
			unassignedList.CopyTo(unassigned);

			executingList.Sort(new ActivityStateComparerByStartDate());
			executing = new ActivityState[executingList.Count];
			executingList.CopyTo(executing);
		}
		
		internal ActivityState CreateStateFromDataObject(DataObject stateData)
		{
			// Rebuilds the state object from the serialized text in its Data property, then binds
			// it to this session and its data row.
			var dataProperty = ((StringProperty)stateData[StateMetadata.DataProperty]);
			var state = ((ActivityState)ActivityUtils.Deserialize(dataProperty.Value, DataSession));
			state.InitExisting(this, stateData);
			return state;
		}

		/// <summary>
		/// Returns the cached instance when there is one. Otherwise the row must exist and be
		/// active, or StateNotFound is thrown. Then every active state under the same top state is
		/// loaded in one query and cached, so a single call brings in the whole tree.
		/// </summary>
		public ActivityState Get(DataId id)
		{
			var result = (ActivityState)FStatesCache[id];
			if (result != null)
				return result;
			
			var stateData = StateDataStorage.QueryObject("<IsActive/><TopState/>", id);
			if (stateData.IsNull || ((IntegerProperty)stateData[StateMetadata.IsActiveProperty]).Value != 1)
				throw new ActivityException.StateNotFound(id);

			DataId topStateId = ((LinkProperty) stateData[StateMetadata.TopStateProperty]).Value.Id;
			DataObjectList dataObjects = StateDataStorage.Query("<query-all-properties/><Activity_ExecutionStage><query-view name='default'/></Activity_ExecutionStage>",
				string.Format("{0} = '{1}' AND {2} = 1", StateMetadata.TopStateProperty.Name, topStateId, StateMetadata.IsActiveProperty.DataField));
			var states = new ArrayList();
			foreach (DataObject dataObject in dataObjects)
			{
				result = CreateStateFromDataObject(dataObject);
				states.Add(result);
				FStatesCache.Add(result.Id, result);
			}

			// Parents are assigned only after the whole tree is cached, because a child may come
			// out of the query before its parent.
			foreach (ActivityState state in states)
				state.SetParent((ActivityState)FStatesCache[state.ParentId]);

			// Read again from the cache because result holds the last state loaded, which need not
			// be the one requested.
			return (ActivityState)FStatesCache[id];
		}

		/// <summary>
		/// Ids of active states with no parent, the roots of running activity trees.
		/// </summary>
		public DataId[] GetAllTopActivitiesIds()
		{
			string whereClauseItems = string.Format("{0} = 1 AND {1} IS NULL", StateMetadata.IsActiveProperty.Name, StateMetadata.ParentProperty.Name);
			var dataObjects = StateDataStorage.Query("", whereClauseItems);
			DataId[] result = new DataId[dataObjects.Count];
			for (int i = 0; i < dataObjects.Count; i++)
				result[i] =	dataObjects[i].Id;
			return result;
		}

		/// <summary>
		/// Сохранить контекст в хранилища данных.
		/// </summary>
		public void Commit()
		{
			// Each cached state first writes itself into its data object, so the DataSession
			// commit includes its latest in-memory values.
			foreach (ActivityState state in FStatesCache.Values)
				state.SaveToDataObject();
			DataSession.Commit();
		}

		public bool StateTypeRolesIntersectsWithCurrentUserRoles(Type activityStateType)
		{
			return ActivityUtils.StateTypeRolesIntersectsWithRoleNames(activityStateType, CurrentActorRoleNames);
		}

		/// <summary>
		/// Looks up a role by case-insensitive name with its actor links prefetched. No match
		/// returns null and more than one match throws, so callers can tell a missing role from an
		/// ambiguous one.
		/// </summary>
		public DataObject GetRole(string roleName)
		{
			DataObjectList roles = this.DataSession["Activity/Role"].Query(
				"<Activity_LinkActorWithRole><Actor query-all-properties='true'/></Activity_LinkActorWithRole>", 
				"lower([Name]) = ?", (roleName).ToLower());
			switch (roles.Count)
			{
				case 0:
					return null;
				case 1:
					return roles[0];
				default:
					throw new ActivityException("Неоднозначность: найдено более одной роли с именем " + roleName);
			}
		}

		/// <summary>
		/// Gathers actors across all the named roles, skipping unknown roles and links without an
		/// actor. The Hashtable is used as a set keyed by actor, so repeats are dropped. Result
		/// order follows the Hashtable keys, not the order of the roles.
		/// </summary>
		public DataObject[] GetActorsByRoleNames(string[] roleNames)
		{
			var actorSet = new Hashtable();
			foreach (string roleName in roleNames)
			{
				DataObject roleRef = this.GetRole(roleName);
				if (roleRef == null)
					continue;
				DataObjectChildList links = roleRef.GetChilds("Activity/LinkActorWithRole");
				foreach (DataObject link in links)
				{
					DataObject actor = ((LinkProperty) link["Actor"]).Value;
					if (DataObject.Assigned(actor) && !actorSet.ContainsKey(actor))
						actorSet.Add(actor, null);
				}
			}
			var result = new DataObject[actorSet.Count];
			actorSet.Keys.CopyTo(result, 0);
			return result;
		}
		
		/// <summary>
		/// Returns the history node for a row id, creating and registering it on first request.
		/// This lets a predecessor or parent get its node before its own row is reached in the
		/// loop.
		/// </summary>
		private StateHistory EnsureStateHistory(DataObject dataObject, Hashtable stateHistories)
		{
			if (stateHistories.ContainsKey(dataObject.Id))
				return (StateHistory)stateHistories[dataObject.Id];

			var result = new StateHistory(dataObject);
			stateHistories.Add(dataObject.Id, result);
			return result;
		}

		/// <summary>
		/// Top-level states whose IsActive is not 1, the counterpart of GetAllTopActivitiesIds.
		/// </summary>
		public DataId[] GetAllTopHistoryActivitiesIds()
		{
			string whereClauseItems = string.Format("{0} <> 1 AND {1} IS NULL", StateMetadata.IsActiveProperty.Name, StateMetadata.ParentProperty.Name);
			var dataObjects = StateDataStorage.Query("", whereClauseItems);
			DataId[] result = new DataId[dataObjects.Count];
			for (int i = 0; i < dataObjects.Count; i++)
				result[i] = dataObjects[i].Id;
			return result;
		}

		/// <summary>
		/// Loads all states under the same top state, active or not, and links them: a state with a
		/// predecessor joins that node's Next list, otherwise a state with a parent is added to the
		/// parent's Start list and records it as Parent. Returns the node for id, or null if it is
		/// not in that tree, and passes the top state's node out.
		/// </summary>
		public StateHistory GetActivityStateHistory(DataId id, out StateHistory topStateHistory)
		{
			DataObject data = StateDataStorage.QueryObject("<TopState/>", id);
			DataId topStateId = ((LinkProperty)data[StateMetadata.TopStateProperty]).Value.Id;
			DataObjectList items = StateDataStorage.Query("<query-all-properties/>", string.Format("[{0}] = '{1}'", StateMetadata.TopStateProperty.DataField, topStateId));
			var stateHistories = new Hashtable();
			topStateHistory = null;
			StateHistory currentStateHistory = null;
			foreach (DataObject item in items)
			{
				StateHistory stateHistory = this.EnsureStateHistory(item, stateHistories);
				DataObject predecessorStateData = ((LinkProperty)item[StateMetadata.PredecessorStateProperty]).Value;
				DataObject parentStateData = ((LinkProperty)item[StateMetadata.ParentProperty]).Value;
				if (DataObject.Assigned(predecessorStateData))
					EnsureStateHistory(predecessorStateData, stateHistories).Next.Add(stateHistory);
				else if (DataObject.Assigned(parentStateData))
				{
					StateHistory parentHistory = EnsureStateHistory(parentStateData, stateHistories);
					stateHistory.Parent = parentHistory;
					parentHistory.Start.Add(stateHistory);
				}
				if (stateHistory.StateId == topStateId)
					topStateHistory = stateHistory;
				if (stateHistory.StateId == id)
					currentStateHistory = stateHistory;
			}
			return currentStateHistory;
		}

		/// <summary>
		/// Сброс состояния хранилищ до предыдущей команды Commit.
		/// </summary>
		public void Rollback()
			{
			// Clearing the cache makes the next Get reload states from storage instead of
			// returning instances that hold uncommitted changes.
			FStatesCache.Clear();
			DataSession.Rollback();
		}

		#region IComparer members

		private class ActivityStateComparerByStartDate : IComparer
		{
			#region IComparer Members

			/// <summary>
			/// Orders by StartDate, earliest first. Equal dates compare as 0, and since
			/// ArrayList.Sort is not stable, their relative order is not fixed.
			/// </summary>
			public int Compare(object x, object y)
			{
				DateTime dateX = ((ActivityState)x).StartDate;
				DateTime dateY = ((ActivityState)y).StartDate;
				return DateTime.Compare(dateX, dateY);
			}

			#endregion
		}

		#endregion

	}
}
