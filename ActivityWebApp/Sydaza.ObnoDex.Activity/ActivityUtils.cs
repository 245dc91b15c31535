/*
 * Static helpers shared by the activity pages: a stored activity-number counter, table builders
 * for state histories and execution stages, and SOAP serialization that routes data objects
 * through session-aware surrogates. It also holds reflection getters and setters, and searches
 * over the state tree by predecessor chain and role attributes. The class keeps no state; callers
 * pass in the database, session or states.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters;
using System.Runtime.Serialization.Formatters.Soap;
using System.Web.UI;
using System.Web.UI.WebControls;
using Sydaza.Utils;
using System.Data;
using Sydaza.InDbs;
using Sydaza.ObnoDex.Runtime;
using Sydaza.ObnoDex;

namespace Sydaza.ObnoDex.Activity
{
	public class ActivityUtils
	{
		/// <summary>
		/// Reads the LastObjectNumber counter stored for the RcpActivity kind, adds one and writes
		/// it back, all inside one db.InTransaction call. With no counter row the read leaves 0, so
		/// 1 is returned and a new row is inserted; a stored 41 is updated to 42 and 42 is
		/// returned.
		/// </summary>
		public static int GetNextRcpActivityNumber(InDbDatabase db)
		{
			int temp_activity_num = 0;
			db.InTransaction(() =>
			{
				using (InDbCommand command = db.CreateCommand(
								   string.Format(@"SELECT [{0}] FROM [{1}] WHERE [{2}] = ?",
												 "LastObjectNumber",
												 "_ObnoDexCustomNoObject",
												 "ObjectKindShortcut"),
								   DataType.Var))
				{
					using (IDataReader reader = command.ExecuteReader("RcpActivity"))
					{
						if (reader.Read())
							temp_activity_num = reader.GetInt32(reader.GetOrdinal("LastObjectNumber"));
					}
				}
				temp_activity_num++;
				if (temp_activity_num == 1)
					db.Execute(string.Format(
								   @"INSERT INTO [{0}] ([{1}], [GroupNumber], [{2}]) VALUES ('{3}', 1, {4})",
								   "_ObnoDexCustomNoObject",
								   "ObjectKindShortcut",
								   "LastObjectNumber",
								   "RcpActivity",
								   temp_activity_num));
				else
					db.Execute(string.Format(
								   @"UPDATE [{0}] SET [{1}] = {2} WHERE [{3}] = '{4}' ",
								   "_ObnoDexCustomNoObject",
								   "LastObjectNumber",
								   temp_activity_num,
								   "ObjectKindShortcut",
								   "RcpActivity"));
			});
			return temp_activity_num;
		}

		/// <summary>
		/// Returns an empty string for an unassigned object and otherwise its default HTML view; if
		/// building the view throws, a red bold marker naming the class and id is returned, worded
		/// by obj.IsError.
		/// </summary>
		public static string GetObjectView(DataObject obj)
		{
			if (!DataObject.Assigned(obj))
				return string.Empty;
			try
			{
				return obj.GetViewHtml("default");
			}
			catch
			{
				return string.Format(
					"<b color='red'>{0} {1}[{2}]</b>",
					obj.IsError ? "Не найден объект" : "Ошибка получения представления объекта",
					obj.Class.Name,
					obj.Id);
			}
		}

		/// <summary>
		/// Converts each item with ToString and drops nulls and empty results before handing the
		/// rest to StrUtils.Join with the delimiter, so Concat(", ", "a", null, "", "b") keeps only
		/// "a" and "b".
		/// </summary>
		private static string Concat(string delimiter, IList list)
		{
			StringCollection strings = new StringCollection();
			foreach (object o in list)
			{
				if (o == null)
					continue;
				string s = o.ToString();
				if (!StrUtils.IsNullOrEmpty(s))
					strings.Add(s);
			}
			return StrUtils.Join(strings, "{0}", delimiter);
		}

		public static string Concat(string delimiter, params string[] strings)
		{
			// The cast to IList makes the call bind to the private overload instead of recursing
			// into this one.
			return Concat(delimiter, (IList)strings);
		}

		/// <summary>
		/// Builds rowCount rows of columnCount empty cells with zero spacing and padding; callers
		/// then fill cells by index.
		/// </summary>
		public static Table CreateTable(int rowCount, int columnCount)
		{
			Table table = new Table();
			table.CellSpacing = 0;
			table.CellPadding = 0;
			for (int a = 0; a < rowCount; a++)
			{
				TableRow row = new TableRow();
				table.Rows.Add(row);
				for (int b = 0; b < columnCount; b++)
					row.Cells.Add(new TableCell());
			}
			return table;
		}

		public static TableRow AddRow(Table table, int cellCount)
		{
			TableRow row = new TableRow();
			table.Rows.Add(row);
			TableCell[] cells = new TableCell[cellCount];
			for (int a = 0; a < cells.Length; a++)
				cells[a] = new TableCell();
			row.Cells.AddRange(cells);
			return row;
		}

		private static void InitCell(TableCell cell, string text, string cssClass)
		{
			cell.Text = text;
			cell.CssClass = cssClass;
		}

		/// <summary>
		/// Builds a two-column table with one header row, whose second cell holds the state name,
		/// and one row per history property. Property names are spaced out by
		/// IdentifierToStringWithSpaces. Plain values are HTML-encoded, while data-object values
		/// are loaded through the session and rendered as links.
		/// </summary>
		public static Table CreateActivityHistoryDetailsTable(StateHistory stateHistory, DataSession session)
		{
			Table table = CreateTable(stateHistory.Properties.Length + 1, 2);

			table.CellSpacing = 10;
			table.CssClass = "properties";
			InitCell(table.Rows[0].Cells[0], "", "formatter");
			InitCell(table.Rows[0].Cells[1], stateHistory.Name, "header");
			for(int a = 0; a < stateHistory.Properties.Length; a++)
			{
				StateHistoryProperty property = stateHistory.Properties[a];
				TableRow row = table.Rows[a + 1];
				InitCell(row.Cells[0], IdentifierToStringWithSpaces(property.Name) + ":", "name");
				TableCell cell = row.Cells[1];
				cell.CssClass = "value";
				if (!(property is StateHistoryDataObjectProperty))
					cell.Text = System.Web.HttpUtility.HtmlEncode(property.ToString());
				else
				{
					StateHistoryDataObjectProperty objectProperty = (StateHistoryDataObjectProperty)property;
					// The referenced object is loaded before GetDataObjectLinkHtml reads its
					// class, id and view.
					objectProperty.EnsureDataObject(session);
					cell.Controls.Add(new LiteralControl(GetDataObjectLinkHtml(objectProperty.Value)));
				}
			}
			return table;
		}

		public static HyperLink CreateToMainPageLink()
		{
			HyperLink link = new HyperLink();
			link.Font.Bold = true;
			link.ForeColor = System.Drawing.Color.White;
			link.Text = "^^";
			link.ToolTip = "На страницу со списком задач";
			link.NavigateUrl = "EmployeeMain.aspx";
			return link;
		}

		public static HyperLink CreateToEmployeeActivityHyperlink(DataId id)
		{
			HyperLink link = new HyperLink();
			link.Font.Bold = true;
			link.Text = ">>";
			link.NavigateUrl = "EmployeeActivity.aspx?id=" + id;
			return link;
		}

		/// <summary>
		/// Renders a bordered grid with a header row for executor, start and end date, then one row
		/// per stage in array order.
		/// </summary>
		public static Table CreateExecutionStagesTable(ExecutionStage[] stages)
		{
			Table table = CreateTable(stages.Length + 1, 3);
			table.GridLines = GridLines.Both;
			table.CellPadding = 5;
			table.BorderColor = System.Drawing.Color.Black;
			TableRow header = table.Rows[0];
			header.Cells[0].Text = "Исполнитель";
			header.Cells[0].Font.Bold = true;
			header.Cells[1].Text = "Дата&nbsp;начала";
			header.Cells[1].Font.Bold = true;
			header.Cells[1].Width = new Unit(1, UnitType.Pixel);
			header.Cells[2].Text = "Дата&nbsp;окончания";
			header.Cells[2].Font.Bold = true;
			header.Cells[2].Width = new Unit(1, UnitType.Pixel);

			for (int a = 0; a < stages.Length; a++)
			{
				ExecutionStage stage = stages[a];
				TableRow row = table.Rows[a + 1];
				row.Cells[0].Text = stage.ExecutorName;
				row.Cells[0].Wrap = false;
				row.Cells[1].Text = stage.StartDate.ToString();
				row.Cells[1].Wrap = false;
				// DateTime.MinValue is what ExecutionStage stores for a missing end date, so an
				// unfinished stage shows an empty cell.
				row.Cells[2].Text = stage.EndDate == DateTime.MinValue ? "" : stage.EndDate.ToString();
				row.Cells[2].Wrap = false;
			}
			return table;
		}

		/// <summary>
		/// An uppercase letter after a lowercase one, from the third character on, becomes a space
		/// plus its lowercase form; underscores then become spaces and the ends are trimmed. So
		/// "StartDate" gives "Start date" and "Executor_Name" gives "Executor Name". The identifier
		/// must be non-empty, since its first character is always read.
		/// </summary>
		public static string IdentifierToStringWithSpaces(string identifier)
		{
			string result = string.Empty;
			result += identifier[0];
			for (int a = 1; a < identifier.Length; a++)
			{
				char ch = identifier[a];
				if (Char.IsUpper(ch))
				{
					char ch1 = identifier[a - 1];
					if (a > 1 && Char.IsLower(ch1) && ch1 != '_' && ch1 != ' ')
						result += " " + Char.ToLower(ch);
					else
						result += ch;
				}
				else
					result += ch;
			}
			return result.Replace("_", " ").Trim();
		}

		/// <summary>
		/// Writes SOAP text in which DataObject instances go through SerializationSurrogate, every
		/// element carries its type, and assemblies are named without version; the stream is
		/// rewound before being read back.
		/// </summary>
		public static string Serialize(object obj)
		{
			Stream stream = new MemoryStream();
			SoapFormatter serializer = new SoapFormatter(new DataObject.SerializationSurrogate(), new StreamingContext());
			serializer.TypeFormat = FormatterTypeStyle.TypesAlways;
			serializer.AssemblyFormat = FormatterAssemblyStyle.Simple;
			serializer.Serialize(stream, obj);
			stream.Position = 0;
			return new StreamReader(stream).ReadToEnd();
		}

		/// <summary>
		/// Reverses Serialize: the text is written to a rewound memory stream and parsed with a
		/// surrogate that rebuilds DataObjects in the given session, with DateTimeSurrogate chained
		/// to its selector.
		/// </summary>
		public static object Deserialize(string data, DataSession session)
		{
			Stream stream = new MemoryStream();
			StreamWriter writer = new StreamWriter(stream);
			writer.Write(data);
			writer.Flush();
			stream.Position = 0;
			SoapFormatter deserializer = new SoapFormatter(new DataObject.DeserializationSurrogate(session), new StreamingContext());
			deserializer.SurrogateSelector.ChainSelector(new DateTimeSurrogate());
			return deserializer.Deserialize(stream);
		}

		/// <summary>
		/// Any member other than a field or property raises ActivityException with InvalidMember.
		/// </summary>
		public static Type GetMemberValueType(MemberInfo memberInfo)
		{
			switch (memberInfo.MemberType)
			{
				case MemberTypes.Field:
					return ((FieldInfo) memberInfo).FieldType;
				case MemberTypes.Property:
					return ((PropertyInfo) memberInfo).PropertyType;
				default:
					throw new ActivityException(ActivityMessages.InvalidMember);
			}
		}

		/// <exception cref="ActivityException"/>
		/// <exception cref="Exception"/>
		public static void SetMemberValue(MemberInfo memberInfo, object obj, object value)
		{
			// A null value skips conversion. An untyped-null DataObject becomes null, and a value
			// that is not already of the member's type goes through Convert.ChangeType, so the
			// string "5" for an int member becomes 5. A failed conversion is rethrown as an
			// Exception naming the member and value, with the original exception inside.
			if (value != null)
			{
				Type type = GetMemberValueType(memberInfo);
				try
				{
					if (value is DataObject && ((DataObject) value).IsUntypedNull)
						value = null;
					else if (!type.IsInstanceOfType(value))
						value = Convert.ChangeType(value, type);
				}
				catch (Exception ex)
				{
					string strValue = "<undefined value>";
					if (value != null)
						strValue = string.Format("({0}){1}", value.GetType(), value.ToString());
					throw new Exception(
						string.Format("Невозможно присвоить ({0}){1}.{2} = {3}",
									  type.FullName,
									  value.GetType().ToString(),
									  memberInfo.Name,
									  strValue), ex);
				}
			}
			switch (memberInfo.MemberType)
			{
				case MemberTypes.Field:
					((FieldInfo) memberInfo).SetValue(obj, value);
					break;
				case MemberTypes.Property:
					((PropertyInfo) memberInfo).SetValue(obj, value, null);
					break;
				default:
					throw new ActivityException(ActivityMessages.InvalidMember);
			}
		}

		/// <exception cref="ActivityException"/>
		public static object GetMemberValue(MemberInfo memberInfo, object obj)
		{
			switch (memberInfo.MemberType)
			{
				case MemberTypes.Field:
					return ((FieldInfo) memberInfo).GetValue(obj);
				case MemberTypes.Property:
					return ((PropertyInfo) memberInfo).GetValue(obj, null);
				default:
					throw new ActivityException(ActivityMessages.InvalidMember);
			}
		}

		/// <summary>
		/// Returns null for an unassigned object; otherwise an anchor to its data form under the
		/// configured application URL, the same address the object page builds, with GetObjectView
		/// as the text.
		/// </summary>
		public static string GetDataObjectLinkHtml(DataObject obj)
		{
			return !DataObject.Assigned(obj) ? null :
				string.Format(
					"<a href='/{0}/obnodex/object_data_form.asp?class={1}&id={2}'>{3}</a>",
					obj.Storage.Session.Application.Settings.Url,
					obj.Class.Name,
					obj.Id,
					GetObjectView(obj));
		}

		/// <summary>
		/// Only RolesAttribute instances declared directly on the type are read; any role equal to
		/// any given name, ignoring case, gives true, and a type without the attribute always gives
		/// false.
		/// </summary>
		public static bool StateTypeRolesIntersectsWithRoleNames(Type activityStateType, string[] roleNames)
		{
			RolesAttribute[] roles = (RolesAttribute[]) activityStateType.GetCustomAttributes(typeof(RolesAttribute), false);
			foreach (RolesAttribute role in roles)
				foreach (string name in roleNames)
					foreach (string roleName in role.RoleNames)
						if (String.Compare(name, roleName, true) == 0)
							return true;
			return false;
		}

		/// <summary>
		/// Walks the chain from state's own predecessor, comparing by reference; state itself is
		/// not counted, and the walk returns false at the first state with no predecessor.
		/// </summary>
		public static bool IsPredecessor(ActivityState predecessor, ActivityState state)
		{
			while (state.Predecessor != null)
			{
				if (state.Predecessor == predecessor)
					return true;
				else
					state = state.Predecessor;
			}
			return false;
		}

		/// <summary>
		/// Ищется состояние у которого все предки активны и 
		/// размещение которого имеет роли указанные в <code>roleNames</code> и
		/// состояние которое использует <code>predecessorFilter</code>
		/// в качестве <see cref="Sydaza.ObnoDex.Activity.ActivityState.Predecessor"/>
		/// должно быть включено в размещение найденного состояния.
		/// </summary>
		/// <remarks>
		/// В качестве <code>predecessorFilter</code> может выступать <code>null</code> -
		/// в этом случае фильтрация по предшествующему состоянию не используется.
		/// </remarks>
		public static ActivityState FindSuitableActiveSubState(ActivityState parent, ActivityState predecessorFilter, string[] roleNames)
		{
			// Searches depth-first in GetSubStates order and returns the first hit. The
			// predecessor filter applies only at this level, because composite substates are
			// searched with a null filter; only non-composite states are checked against
			// roleNames.
			ActivityState[] substates = parent.GetSubStates();
			foreach (ActivityState substate in substates)
			{
				if (predecessorFilter != null && !IsPredecessor(predecessorFilter, substate))
					continue;
				if (substate.IsComposite)
				{
					ActivityState suitableSubState = FindSuitableActiveSubState(substate, null, roleNames);
					if (suitableSubState != null)
						return suitableSubState;
				}
				else
				{
					if (StateTypeRolesIntersectsWithRoleNames(substate.GetType(), roleNames))
						return substate;
				}
			}
			return null;
		}

		/// <remarks>
		/// Аналогична <see cref="Sydaza.ObnoDex.Activity.ActivityUtils.FindSuitableActiveSubState"/>
		/// за исключением того, что в качестве фильтра выступает не предок прототипируемого состояния,
		/// а предок того состояния, подходящего состояния для которого ищутся.
		/// </remarks>
		public static ActivityState FindSuitableActiveSucessor(ActivityState state, string[] roleNames)
		{
			// Climbs while the parent is inactive, then searches the nearest active ancestor,
			// using the climbed-to state as the predecessor filter; reaching the root gives null.
			while (state.Parent != null && !state.Parent.IsActive)
				state = state.Parent;
			if (state.Parent != null)
				return FindSuitableActiveSubState(state.Parent, state, roleNames);
			else
				return null;
		}

		/// <summary>
		/// A case-insensitive intersection that returns lowercase strings, each at most once, in
		/// second-array order, and skips nulls. For {"A","b"} and {"B","a","a"} it gives {"b","a"}:
		/// a key is removed after its first match, so the repeated "a" is left out.
		/// </summary>
		public static string[] Intersection(string[] strings, string[] strings1)
		{
			Hashtable hashtable = new Hashtable();
			StringCollection result = new StringCollection();
			foreach (string s in strings)
				if (s != null)
					hashtable[s.ToLower()] = null;
			foreach (string s in strings1)
				if (s != null)
				{
					string lower = s.ToLower();
					if (hashtable.ContainsKey(lower))
					{
						result.Add(lower);
						hashtable.Remove(lower);
					}
				}
			string[] intersection = new string[result.Count];
			result.CopyTo(intersection, 0);
			return intersection;
		}
	}
}
