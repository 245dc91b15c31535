/*
 * Models one node of a hierarchical workflow process as an ActivityState whose runtime fields live
 * in memory and are mirrored into a storage DataObject through the metadata resolved by
 * StateMetadata and ExecutionStageMetadata. A state is created through InitNew or reloaded through
 * InitExisting, and SaveToDataObject then writes back only the values that changed, including a
 * serialized form of the object itself. Parents track active children in a list, and finishing the
 * last child can cascade a Finish up the tree. Executor changes are recorded as execution stage
 * child rows, each closed when the executor changes again. The StateHistory classes read the same
 * stored rows back, parsing the serialized XML into a flat, read-only list of named properties.
 */
using System;
using System.Collections;
using System.Xml;
using Sydaza;
using System.Reflection;
using System.Runtime.Serialization;
using System.Web;
using Sydaza.Utils;
using Sydaza.ObnoDex.Runtime;

namespace Sydaza.ObnoDex.Activity
{
	/// <summary>
	/// Every field declared here is NonSerialized, so serializing a state captures only the fields
	/// added by subclasses; the base fields are rebuilt from the storage row or from the process
	/// tree.
	/// </summary>
	[Serializable]
	public class ActivityState : IDeserializationCallback
    {
        #region Поля

        /// <summary>
        /// The storage row backing this state; it stays null until InitNew or InitExisting runs,
        /// which is what IsPersisted checks.
        /// </summary>
        [NonSerialized]
        DataObject FStateData;

        /// <summary>
        /// Execution stage child rows of FStateData, one per period in which an executor was
        /// assigned; AssignExecutor treats the last entry as the current stage.
        /// </summary>
        [NonSerialized]
        DataObjectChildList FExecutionStages;

        [NonSerialized]
        DateTime FStartDate;
        
        [NonSerialized]
        DateTime FEndDate;
        
        [NonSerialized]
        DateTime FExpirationDate;
        
        [NonSerialized]
        DataObject FExecutor;
        
        [NonSerialized]
        bool FIsActive = true;

        /// <summary>
        /// Holds only the children that are still unfinished: StartSubStates adds to it,
        /// FinishSubState removes from it, and IsComposite and Finish depend on its count.
        /// </summary>
        [NonSerialized]
        ArrayList FSubStates = new ArrayList();

        [NonSerialized]
        ActivityState FParent;

        /// <summary>
        /// Set by Next on each successor and kept only until the next SaveToDataObject writes the
        /// link and clears it.
        /// </summary>
        [NonSerialized]
        ActivityState FPredecessor;

        [NonSerialized]
        internal ActivitySession FSession;
        #endregion

        #region Свойства

        public ActivitySession Session { get { return FSession; } }
        public bool IsActive { get { return FIsActive; } }

        public DataObject Executor { get { return FExecutor; } }

        public ActivityState Parent { get { return FParent; } }

        public ActivityState Predecessor { get { return FPredecessor; } }

        public DateTime StartDate { get { return FStartDate; } }

        public DateTime ExpirationDate 
        { 
            get { return FExpirationDate; }
            set { FExpirationDate = value; }
        }

        /// <summary>
        /// Reads the parent link straight from the stored row, so it needs FStateData and FSession
        /// and works before FParent has been restored.
        /// </summary>
        internal DataId ParentId { get { return ((LinkProperty)FStateData[FSession.StateMetadata.ParentProperty]).Value.Id; } }

        #endregion

        #region Методы

        #region Интерфейс ведения процесса

        /// <summary>
        /// Links in both directions, so the parent counts this state among its unfinished children.
        /// </summary>
        internal void SetParent(ActivityState parent)
        {
            FParent = parent;
            if (FParent != null)
                FParent.FSubStates.Add(this);
        }

        /// <summary>
        /// Opens a fresh storage row and starts the clock now; the first ExpirationPeriodAttribute
        /// on the concrete type sets the deadline, for example a start at 09:00 with a two-hour
        /// period gives 11:00, and without the attribute the expiration stays DateTime.MinValue,
        /// meaning none.
        /// </summary>
        internal void InitNew(ActivitySession session)
        {
            FSession = session;
            FStartDate = DateTime.Now;
            FStateData = FSession.StateDataStorage.AddNew();
            FExecutionStages = FStateData.GetChilds(session.StateMetadata.ExecutionStagesChildRef);
            ExpirationPeriodAttribute[] expPeriods= (ExpirationPeriodAttribute[])GetType().GetCustomAttributes(
                typeof(ExpirationPeriodAttribute), false);
            // если задано время исполнения, тогда вычислим срок окончания исполнения состояния
            if (expPeriods.Length > 0)
            {
                FExpirationDate = FStartDate + expPeriods[0].Period;
            }
        }

        /// <summary>
        /// Restores the base fields from an existing row; missing dates come back as
        /// DateTime.MinValue, the same sentinel that SetProperty later writes back as null.
        /// </summary>
        internal void InitExisting(ActivitySession session, DataObject stateData)
        {
            StateMetadata sm = session.StateMetadata;
            FExecutor = ((LinkProperty)stateData[sm.ExecutorProperty]).Value;
            FStartDate = ((DateTimeProperty)stateData[sm.StartDateProperty]).ValueDef(DateTime.MinValue);
            FEndDate = ((DateTimeProperty)stateData[sm.EndDateProperty]).ValueDef(DateTime.MinValue);
            FExpirationDate = ((DateTimeProperty)stateData[sm.ExpirationDateProperty]).ValueDef(DateTime.MinValue);
            FStateData = stateData;
            FExecutionStages = stateData.GetChilds(sm.ExecutionStagesChildRef);
            // Sorting by start date makes the last element the newest stage, which AssignExecutor
            // relies on when it closes the current stage.
            FExecutionStages.Sort(session.ExecutionStageMetadata.StartDateProperty.Name);
            FSession = session;
        }

        /// <summary>
        /// Writes only on a real change and stores the sentinel as a cleared property; for example,
        /// an unfinished state with FEndDate equal to DateTime.MinValue leaves EndDate null rather
        /// than storing the minimum date.
        /// </summary>
        void SetProperty(DateTimeProperty prop, DateTime value, DateTime nullValue)
        {
            if (prop.ValueDef(nullValue) != value)
            {
                if (value == nullValue)
                    prop.Clear();
                else
                    prop.Value = value;
            }
        }

        /// <summary>
        /// Builds a deterministic hash of the type's full name, 23 then times 31 plus each
        /// character code, wrapping on overflow in an unchecked context; for the string "AB" it
        /// gives 23*31+65 = 778, then 778*31+66 = 24184.
        /// </summary>
        internal static int GetTypeHash(Type type)
        {
            string s= type.FullName;
            int hash = 23;
            foreach (char ch in s)
                hash = hash * 31 + ch;
            return hash;
        }

        /// <summary>
        /// Copies the in-memory state into its row, comparing first so unchanged properties are not
        /// assigned; it needs FSession and FStateData, so it runs only after InitNew or
        /// InitExisting.
        /// </summary>
        internal void SaveToDataObject()
        {
            StateMetadata sm = FSession.StateMetadata;

            string data = ActivityUtils.Serialize(this);
            StringProperty dp = (StringProperty)FStateData[sm.DataProperty];
            if (data != dp.ValueDef(""))
                dp.Value = data;

            LinkProperty ex = (LinkProperty)FStateData[sm.ExecutorProperty];
            if (!DataObject.SameObjects(Executor, ex.Value))
                ex.Value = Executor;

            IntegerProperty isActive = (IntegerProperty)FStateData[sm.IsActiveProperty];
            // IsActive is stored as an integer 1 or 0, and a null value is always overwritten.
            if (isActive.IsNull || (isActive.Value != 0) != IsActive)
                isActive.Value = IsActive ? 1 : 0;

            SetProperty((DateTimeProperty)FStateData[sm.StartDateProperty], FStartDate, DateTime.MinValue);
            SetProperty((DateTimeProperty)FStateData[sm.EndDateProperty], FEndDate, DateTime.MinValue);
            SetProperty((DateTimeProperty)FStateData[sm.ExpirationDateProperty], FExpirationDate, DateTime.MinValue);

            LinkProperty parent = (LinkProperty)FStateData[sm.ParentProperty];
            DataId parentId = Parent != null ? Parent.FStateData.Id : DataId.Empty;
            if (parentId != parent.Value.Id)
                parent.Value = Parent.FStateData;

            LinkProperty topState = (LinkProperty)FStateData[sm.TopStateProperty];
            // TopState always points at the root of the tree found by GetTop, which is the state
            // itself when it has no parent.
            DataObject top = GetTop().FStateData;
            if (!top.SameObject(topState.Value))
                topState.Value = top;

            // The predecessor link is written once and then dropped from memory, so later saves
            // leave the stored link unchanged.
            if (FPredecessor != null)
            {
                ((LinkProperty)FStateData[sm.PredecessorStateProperty]).Value = FPredecessor.FStateData;
                FPredecessor = null;
            }

            // The search index is updated only when a subclass's GetView returns text, so the
            // default empty view leaves any stored value in place.
            string view = GetView();
            if (!StrUtils.IsNullOrEmpty(view))
            {
                StringProperty sip = (StringProperty)FStateData[sm.SearchIndexProperty];
                sip.Value = view;
            }
            ((IntegerProperty)FStateData[sm.TypeHashProperty]).Value = GetTypeHash(GetType());
        }

        /// <summary>
        /// Hands the state to another executor, closing the open stage with the current time and
        /// opening a new stage for the new executor; passing null closes the stage without opening
        /// one, and assigning the same executor returns early without firing OnExecutorChanged.
        /// </summary>
        public void AssignExecutor(DataObject executor)
        {
            if (DataObject.SameObjects(FExecutor, executor)) return;

            DateTime now = DateTime.Now;

            // A stage is closed only if one exists and an executor was set, so the first
            // assignment on a new state just opens a stage.
            if (FExecutionStages.Count > 0 && DataObject.Assigned(FExecutor))
            {
                FExecutionStages[FExecutionStages.Count - 1][FSession.ExecutionStageMetadata.EndDateProperty].UntypedValue = now;
            }

            FExecutor = executor;

            if (DataObject.Assigned(FExecutor))
            {
                DataObject stage = FExecutionStages.AddNew();
                stage[FSession.ExecutionStageMetadata.StartDateProperty].UntypedValue = now;
                stage[FSession.ExecutionStageMetadata.ExecutorProperty].UntypedValue = FExecutor;
            }

            OnExecutorChanged();
        }
        #endregion

		#region IDeserializationCallback Members

		/// <summary>
		/// Deserialization does not run field initializers, so the active flag and the child list
		/// are reset here; otherwise they would be false and null.
		/// </summary>
		void IDeserializationCallback.OnDeserialization(object sender)
		{
			FIsActive = true;
			FSubStates = new ArrayList();
		}

		#endregion

        #region Перегружаемые методы

        /// <summary>
        /// Text put into the search index by SaveToDataObject; an empty result means no index
        /// update.
        /// </summary>
        public virtual string GetView()
        {
            return string.Empty;
        }

        #endregion

        #region функциональность конструктора процесса

        #region Методы, вызываемые в конструкторе процесса

        /// <summary>
        /// Climbs Parent links to the root; it never returns null.
        /// </summary>
        public ActivityState GetTop()
        {
            ActivityState state = this;
            while (state.Parent != null) 
                state = state.Parent;
            return state;
        }

		/// <summary>
		/// Определяет, является ли состояние составным по определению конструктора процесса, так как является родительским для других состояний
		/// </summary>
		public bool IsComposite
		{
            // True only while unfinished children remain, because finished children are removed
            // from FSubStates.
            get { return FSubStates.Count > 0; }
		}


        /// <summary>
        /// Возвращает массив подсостояний для данного состояния
        /// </summary>
        /// <returns>Массив подсостояний</returns>
        public ActivityState[] GetSubStates()
        {
            // A copy, so callers can iterate while children finish and FSubStates shrinks.
            ActivityState[] result = new ActivityState[FSubStates.Count];
            FSubStates.CopyTo(result);
            return result;
        }

        /// <summary>
        /// Возвращает массив с уникальными именами ролей
        /// </summary>
		public string[] GetRoleNames()
		{
			// Role names are collected as lowercased Hashtable keys, so duplicates differing only
			// in case merge: "Manager" and "manager" give the single entry "manager", and the
			// order of the result is not defined.
			Hashtable h = new Hashtable();
			
			RolesAttribute[] attributes = (RolesAttribute[])GetType().GetCustomAttributes(typeof(RolesAttribute), false);
			foreach (RolesAttribute attribute in attributes)
			{
				string[] roleNames = attribute.RoleNames;
				for (int j = 0; j < roleNames.Length; j++)
				{
					string roleName = roleNames[j];
					h[roleName.ToLower()] = null;
				}
			}

			string[] result = new string[h.Count];
			h.Keys.CopyTo(result, 0);
            return result;
        }
        #endregion

		#region методы, исполняемые конечным пользователем
		
		/// <summary>
		/// Возвращает понятное имя состояния
		/// </summary>
		public string Caption
		{
			// Derived from the concrete type's name, not from stored data.
			get{return ActivityUtils.IdentifierToStringWithSpaces(this.GetType().Name);}
		}
		
		/// <summary>
		/// Возвращает системное имя состояния
		/// </summary>
		public string SysView
		{
			// Reads FStateData.Id, so this works only on a persisted state.
			get{return string.Format("{0}[{1}]", this.Caption, this.FStateData.Id);}
		}

        bool IsPersisted
        {
            get { return FStateData != null; }
        }

        /// <summary>
        /// Guards StartSubStates: a state that already has a storage row cannot be started again.
        /// </summary>
        internal void AssertIsNew()
        {
            if (IsPersisted)
                throw new ActivityException(string.Format("Состояние {0} уже было активизировано.", SysView));
        }

        /// <summary>
        /// Запускает указанные подсостояния
        /// </summary>
        public void StartSubStates(params ActivityState[] states)
        {
            // All states are checked before any is started, so one persisted state stops the whole
            // batch before any is added.
            foreach (ActivityState state in states) state.AssertIsNew();

            foreach (ActivityState state in states)
            {
                // FParent is set directly instead of through SetParent, because AddRange below
                // adds the whole batch to FSubStates at once.
                state.FParent = this;
                FSession.AddNew(state);
            }

            FSubStates.AddRange(states);
		}

		/// <summary>
		/// Вызывается при завершении подсостояния. 
		/// Если подсостояний не осталось, завершает составное состояние и, если у него нет исполнителя, завершает и его самого
		/// </summary>
		private void FinishSubState(ActivityState state)
		{
            // When the last child leaves, the composite hook runs, and a still-active state with
            // no executor finishes itself; that Finish then calls this same method on its own
            // parent, so completion can cascade to the root.
            FSubStates.Remove(state);
            if (FSubStates.Count == 0)
			{
				OnFinishComposite();
			
	            if (IsActive && !DataObject.Assigned(FExecutor))
				{
					this.Finish();
				}
			}
		}
		

        /// <summary>
        /// Заменяет данное состояние новым
        /// </summary>
		protected void Next(params ActivityState[] states)
		{
		    // The executor is captured first because Finish calls AssignExecutor(null) and clears
		    // it.
		    DataObject prevExecutor = FExecutor; 
            // Successors become siblings under the same Parent and are registered before Finish,
            // so the parent's child count never drops to zero and the parent does not finish
            // early; Next therefore needs a non-null Parent.
            Parent.StartSubStates(states);

            foreach (ActivityState state in states)
            {
                state.FPredecessor = this;
            }
			Finish();
			// The captured executor passes to an active successor chosen by ActivityUtils from
			// that executor's role names, if one is found.
			ActivityState sucessor = ActivityUtils.FindSuitableActiveSucessor(this,
				this.FSession.GetExecutorRoleNames(prevExecutor));
			if (sucessor != null)
				sucessor.AssignExecutor(prevExecutor);
		}

        /// <summary>
        /// Throws while children remain; otherwise it closes the current execution stage, stamps
        /// the end time, marks the state inactive and reports to the parent.
        /// </summary>
        protected void Finish()
        {
            if (FSubStates.Count > 0) throw new ActivityException("Незавершены вложенные состояния.");
            
            AssignExecutor(null);
            FEndDate = DateTime.Now;
            FIsActive = false;
            if (Parent != null) Parent.FinishSubState(this);
        }

        #endregion

        #region обработчики событий

        public virtual void OnStart()
        { }

        protected virtual void OnFinishComposite()
        { }

        public virtual void OnExpired()
        { }

        protected virtual void OnExecutorChanged()
        { }

        #endregion

        #endregion

        #endregion

        #region Модель данных

        public DataId Id { get { return FStateData.Id; } }

        public string GetFieldEditText(string name)
        {
            // Looks up only public instance fields by name, not properties, and turns a null value
            // into an empty string.
            object val = GetType().InvokeMember(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.GetField,
                null, this, null);
            return val != null ? val.ToString() : string.Empty;
        }

        /// <summary>
        /// Joins captions from the root down with " &gt; ", for example "Parent &gt; Child" for a
        /// one-level child.
        /// </summary>
        public string FullCaption { get { return Parent == null ? Caption : Parent.FullCaption + " > " + Caption; } }

        internal MemberInfo[] GetTypeMembersWithAttribute(Type attributeType)
        {
            ArrayList res = new ArrayList();
            // GetMembers without flags returns only public members, and attributes are matched
            // with inheritance enabled.
            foreach (MemberInfo mi in GetType().GetMembers())
                if (mi.GetCustomAttributes(attributeType, true).Length > 0)
                    res.Add(mi);
            MemberInfo[] a= new MemberInfo[res.Count];
            res.CopyTo(a);
            return a;
        }

        #endregion

        #region категории процесса

        public bool HasCategory(string categoryCaption)
        {
            string[] realCategories = this.GetCategories();
            // An empty caption matches a state that has no categories; otherwise captions are
            // compared ignoring case.
            if (categoryCaption == string.Empty && realCategories.Length == 0) 
                return true;
            foreach (string s in realCategories) 
                if (string.Compare(s, categoryCaption, true) == 0) return true;
            return false;
        }


        public string[] GetCategories()
        {
            // One caption per UiStateCategoryAttribute on the concrete type, not on its base
            // types.
            UiStateCategoryAttribute[] a = (UiStateCategoryAttribute[])GetType().GetCustomAttributes(typeof(
                UiStateCategoryAttribute), false);
            string[] res = new string[a.Length];
            for (int i = 0; i < a.Length; i++) res[i] = a[i].Caption;
            return res;
        }
        #endregion
    }

    #region Классы истории состояний

    public class StateHistoryList : ArrayList
    {
        /// <summary>
        /// Typed read-only indexer over the untyped list; the cast fails if another type was added.
        /// </summary>
        public new StateHistory this[int index] { get { return (StateHistory)base[index]; } }
    }

    public class StateHistoryPropertyList : ArrayList
    {
        public new StateHistoryProperty this[int index] { get { return (StateHistoryProperty)base[index]; } }
    }

    public class StateHistoryProperty
    {
        public string Name;
        public StateHistoryProperty()
        { }
    }

    public class StateHistoryStringProperty : StateHistoryProperty
    {
        public string Value;
        public StateHistoryStringProperty(string name, string value)
        {
            Name = name;
            Value = value;
        }

        public override string ToString()
        {
            return Value;
        }
    }

    public class StateHistoryDateTimeProperty : StateHistoryProperty
    {
        public DateTime Value;
        public StateHistoryDateTimeProperty(string name, DateTime value)
        {
            Name = name;
            Value = value;
        }

        public override string ToString()
        {
            // DateTime.MinValue stands for no date and shows as an empty string.
            return Value == DateTime.MinValue ? string.Empty : Value.ToShortDateString();
        }
    }

    /// <summary>
    /// Holds a reference to a stored object by class name and id; Value stays null until
    /// EnsureDataObject loads it.
    /// </summary>
    public class StateHistoryDataObjectProperty : StateHistoryProperty
    {
        public readonly string ClassName;
        public DataObject Value;
        public readonly DataId ObjectId;

        public StateHistoryDataObjectProperty(string name, string className, DataId objectId)
        {
            Name = name;
            ClassName = className;
            ObjectId = objectId;
        }

        public void EnsureDataObject(DataSession session)
        {
            // Loads only once; later calls keep the object already fetched.
            if (Value == null) Value = session[ClassName].GetObject(ObjectId);
        }

        public override string ToString()
        {
            // Without a prior EnsureDataObject call this returns a message naming the class and id
            // instead of the object's view.
            if (Value == null) return String.Format("Объект {0}[{1}] не получен из базы.", ClassName, ObjectId);
            return ActivityUtils.GetObjectView(Value);
        }
    }

    /// <summary>
    /// A read-only snapshot of one stored state row, with dates, the active flag and the fields
    /// parsed from the serialized Data XML.
    /// </summary>
    public class StateHistory
    {
        public readonly string Name;
        public readonly DateTime StartDate;
        public readonly DateTime EndDate;
        public readonly DateTime ExpirationDate;
        public readonly StateHistoryProperty[] Properties;
        public readonly DataId StateId;
        public readonly StateHistoryList Next = new StateHistoryList();
        public readonly StateHistoryList Start = new StateHistoryList();
        public readonly bool IsActive;
        public StateHistory Parent;
        StateMetadata Metadata;

        public bool NeverExpired { get { return ExpirationDate == DateTime.MinValue; } }
        public bool Expired
        {
            get
            {
                if (NeverExpired) return false;
                if (IsActive) return DateTime.Now > ExpirationDate;
                // A finished state counts as expired only if it ended at least one whole day late:
                // 10 hours after the deadline gives Days 0 and not expired, 25 hours gives Days 1
                // and expired.
                return (EndDate - ExpirationDate).Days > 0;
            }
        }

        public TimeSpan TimeSpent
        {
            get
            {
                // Active states are measured up to now, finished ones up to EndDate.
                return (IsActive ? DateTime.Now : EndDate) - StartDate;
            }
        }

        public TimeSpan TimeOut
        {
            get
            {
                // The allowed duration, or zero when there is no deadline.
                return NeverExpired ? new TimeSpan(0) : ExpirationDate - StartDate;
            }
        }

        public StateHistory GetTop()
        {
            StateHistory subject = this;
            while (subject.Parent != null)
                subject = subject.Parent;
            return subject;
        }

        public StateHistory(DataObject stateData)
        {
            StateId = stateData.Id;
            // Metadata starts null for each new instance, so each constructor call builds a
            // StateMetadata from the application's metadata.
            if (Metadata == null) Metadata = new StateMetadata(stateData.Storage.Session.Application.Metadata);
            StartDate = ((DateTimeProperty) stateData[Metadata.StartDateProperty]).Value;
            EndDate = ((DateTimeProperty)stateData[Metadata.EndDateProperty]).ValueDef(DateTime.MinValue);
            ExpirationDate = ((DateTimeProperty)stateData[Metadata.ExpirationDateProperty]).ValueDef(DateTime.MinValue);
            IsActive = ((IntegerProperty)stateData[Metadata.IsActiveProperty]).ValueDef(0) == 1;
            XmlDocument doc = XmlUtils.LoadDocumentFromXml(stateData[Metadata.DataProperty].UntypedValue.ToString());
            // The state element is taken as the first child of the first child of the root, and
            // its local name supplies the caption.
            XmlNode node = doc.DocumentElement.ChildNodes[0].ChildNodes[0];
            Name= GetCaptionFromSoapCaption(node.LocalName);
            ArrayList list = new ArrayList();
            foreach (XmlNode subNode in node.ChildNodes)
            {
                // Direct DataObjectRef children are skipped; an object reference is recognized
                // only after a field's href has been resolved to a DataObjectRef element.
                if (subNode.LocalName == "DataObjectRef") continue;
                string caption = subNode.Name;
				XmlNode xmlNode = ProcessRefNodes(subNode);
                string value = xmlNode.InnerText;
                StateHistoryProperty prop = null;
                if (xmlNode.LocalName == "DataObjectRef")
                    prop = new StateHistoryDataObjectProperty(caption,
                        GetSoapPropertyValue(xmlNode.SelectSingleNode("Class")),
                        new DataId(GetSoapPropertyValue(xmlNode.SelectSingleNode("Id"))));
                else
                {
					// The value type is the xsi:type text after its last colon; only "dateTime"
					// becomes a date property, and every other type is kept as a string.
					string type = XmlUtils.GetAttr(xmlNode, "xsi:type");
					string[] parts = type.Split(':');
					string tp = parts[parts.Length-1];
					if (tp == "dateTime")	
						prop = new StateHistoryDateTimeProperty(caption, XStrUtils.ToDateTime(value, DateTime.MinValue));
					else
						prop = new StateHistoryStringProperty(caption, value);
                }	
                list.Add(prop);
            }
            Properties = new StateHistoryProperty[list.Count];
            list.CopyTo(Properties);
        }

        /// <summary>
        /// Follows a reference such as href="#id" to the element carrying that id anywhere in the
        /// document; a node without a leading '#' href is returned unchanged.
        /// </summary>
        XmlNode ProcessRefNodes(XmlNode node)
        {
            string idStr = XmlUtils.GetAttr(node, "href");
            if (idStr.Length == 0 || idStr[0] != '#') return node;
            return node.OwnerDocument.DocumentElement.ParentNode.SelectSingleNode(
                string.Format("//*[@id='{0}']", idStr.Substring(1)));
        }

        string GetSoapPropertyValue(XmlNode node)
        {
            return ProcessRefNodes(node).InnerText;
        }
        
        string GetCaptionFromSoapCaption(string caption)
        {
            // Keeps only the text after the last "_x002B_" marker before turning the identifier
            // into spaced words.
            int n = caption.LastIndexOf("_x002B_");
            if (n > -1) caption = caption.Substring(n + "_x002B_".Length);
            return ActivityUtils.IdentifierToStringWithSpaces(caption);
        }

        public StateHistoryProperty GetPropertyByName(string propertyName)
        {
            // Returns the first property whose name matches exactly, case included, or null.
            foreach (StateHistoryProperty prop in Properties)
                if (String.Compare(prop.Name, propertyName) == 0) return prop;
            return null;
        }
    }

    #endregion

    /// <summary>
    /// Resolves, by fixed names, the state class and every property and child reference the state
    /// code reads and writes, so lookups happen once per instance instead of on every access.
    /// </summary>
    public class StateMetadata
    {
        public readonly MetadataClass StateClass;
        public readonly MetadataChildRef ExecutionStagesChildRef;
        public readonly MetadataProperty DataProperty;
        public readonly MetadataProperty ExecutorProperty;
        public readonly MetadataProperty StartDateProperty;
        public readonly MetadataProperty EndDateProperty;
        public readonly MetadataProperty ExpirationDateProperty;
        public readonly MetadataProperty IsActiveProperty;
        public readonly MetadataProperty ParentProperty;
        public readonly MetadataProperty TopStateProperty;
        public readonly MetadataProperty PredecessorStateProperty;
        public readonly MetadataProperty SearchIndexProperty;
        public readonly MetadataProperty TypeHashProperty;

        public StateMetadata(ApplicationMetadata sessionMetadata)
        {
            StateClass = sessionMetadata.Classes.Need("Activity/State");
            ExecutionStagesChildRef = StateClass.Childs.Need("Activity/ExecutionStage");
            DataProperty = StateClass.Properties.Need("Data");
            ExecutorProperty = StateClass.Properties.Need("Executor");
            StartDateProperty = StateClass.Properties.Need("StartDate");
            EndDateProperty = StateClass.Properties.Need("EndDate");
            ExpirationDateProperty = StateClass.Properties.Need("ExpirationDate");
            IsActiveProperty = StateClass.Properties.Need("IsActive");
            ParentProperty = StateClass.Properties.Need("Parent");
            TopStateProperty = StateClass.Properties.Need("TopState");
            PredecessorStateProperty = StateClass.Properties.Need("Predecessor");
            SearchIndexProperty = StateClass.Properties.Need("SearchIndex");
            TypeHashProperty = StateClass.Properties.Need("TypeHash");
        }
    }

    /// <summary>
    /// The same kind of lookup for the execution stage class that AssignExecutor writes into.
    /// </summary>
    public class ExecutionStageMetadata
    {
        public readonly MetadataClass ExecutionStageClass;
        public readonly MetadataProperty ExecutorProperty;
        public readonly MetadataProperty StartDateProperty;
        public readonly MetadataProperty EndDateProperty;

        public ExecutionStageMetadata(ApplicationMetadata sessionMetadata)
        {
            ExecutionStageClass = sessionMetadata.Classes.Need("Activity/ExecutionStage");
            ExecutorProperty = ExecutionStageClass.Properties.Need("Executor");
            StartDateProperty = ExecutionStageClass.Properties.Need("StartDate");
            EndDateProperty = ExecutionStageClass.Properties.Need("EndDate");
        }
    }
}
