/*
 * Runs a search defined by a named SQL template from the class metadata and returns one page of
 * matching objects. HandleRequest asks SelectIds for every matching id, cuts a window out of them
 * with GetPortion, loads those objects and puts them back in id order. SelectIds builds a VBScript
 * from the template, its declared params, the request params and scope joins. Running that script
 * fills a SqlContentBuilder with the SQL text and its positional bind values. FClass is set first
 * in HandleRequest, and every later step relies on it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using Sydaza.InDbs;
using Sydaza.ObnoDex.Runtime;
using Sydaza.Utils;

namespace ObnoDex.MiddleTier.ObjectInfo
{
  [System.Runtime.InteropServices.ComVisible(false)]
  class SqlSelectHandler : ObjectInfoHandler
  {
    private MetadataClass FClass;

    public override void HandleRequest()
    {
      FClass = NeedMetadataClass(NeedRequestAttribute("class"));

      string objectView = GetRequestAttribute("object-view", "default");
      VirtualPropertyLoader[] virtualPropertyList = GetRequestVirtualProperties(FClass);
      PropertyLoader[] propertiesToLoad = GetRequestProperties(FClass, virtualPropertyList);

      // The request's start is 1-based and becomes a 0-based offset, floored at 0: start=1 and
      // start=0 both give 0, start=11 gives 10. A non-numeric value makes int.Parse throw.
      int start = Math.Max(int.Parse(GetRequestAttribute("start", "1")) - 1, 0);
      int count = int.Parse(GetRequestAttribute("count", "-1"));
      DataId[] foundIds = SelectIds();           // id в нужной последовательности.
      DataId[] portionOfIds = GetPortion(foundIds, start, count);  // окно в id для текущего ответа.
      // The query may return objects in any order, so the loop below rebuilds the order of
      // portionOfIds. An id with no loaded object is simply left out.
      DataObjectList objects = Session[FClass].Query(string.Empty, portionOfIds);
      // отсортировать объекты в соответствии с порядком их id
      DataObjectList sortedObjects = new DataObjectList();
      for (int portionIdx = 0; portionIdx < portionOfIds.Length; portionIdx++)
      {
        DataId expectedId = portionOfIds[portionIdx];
        for (int objectIdx = 0; objectIdx < objects.Count; objectIdx++)
        {
          DataObject loadedObject = objects[objectIdx];
          if (loadedObject.Id == expectedId)
          {
            sortedObjects.Add(loadedObject);
            break;
          }
        }
      }
      AppendResultObjects(sortedObjects, objectView, propertiesToLoad, 0, -1);
      // The total is the number of all found ids, not the size of the returned page, so the client
      // can page through the results.
      Response.SetAttribute("total-count", foundIds.Length.ToString());
      ReplaceDeniedViewTexts(FClass.Name, objectView);
    }

    private DataId[] SelectIds()
    {
      List<object> paramValues = new List<object>();
      List<DataType> paramTypes = new List<DataType>();
        string sql = GenerateSqlTextAndCollectParams(paramValues, paramTypes);
        // Without an ORDER BY in the generated SQL, ReadIds sorts the ids, so paging by start and
        // count sees the same order on every call.
        bool sortedById = !SqlContainsOrderByClause(sql);

        using (InDbCommand command = Session.Db.CreateCommand(sql, paramTypes.ToArray()))
        using (IDataReader cursor = command.ExecuteReader(paramValues.ToArray()))
          return ReadIds(cursor, sortedById);
    }

    /// <summary>
    /// Matches the words order and by as whole words, in any case, separated by any whitespace
    /// including line breaks. It runs over the whole SQL text, string literals included.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex FOrderByClauseTester
        = new System.Text.RegularExpressions.Regex(
            @"\border\s+by\b",
            System.Text.RegularExpressions.RegexOptions.Compiled |
            System.Text.RegularExpressions.RegexOptions.CultureInvariant |
            System.Text.RegularExpressions.RegexOptions.IgnoreCase |
            System.Text.RegularExpressions.RegexOptions.Multiline
        );
    private static bool SqlContainsOrderByClause(string sql)
    {
      return FOrderByClauseTester.IsMatch(sql);
    }

    /// <summary>
    /// Writes one VBScript line of the form name = "value", with the value encoded as a VBScript
    /// string literal by StrUtils.
    /// </summary>
    private static void AppendVbLiteralAssignment(StringBuilder text, string name, string value)
    {
      text.Append(name).Append(" = ");
      StrUtils.AppendEncodedVbLiteralString(value, text);
      text.AppendLine();
    }

    /// <summary>
    /// Builds the script in this order: a Dim line and an Empty value for each declared template
    /// param, then an assignment from QueryParams for each request param, then the scope variables,
    /// then the template body turned into Content.Append calls. Running the script fills content,
    /// whose SQL and parallel value/type lists are returned. The values and types go through the
    /// caller's collections.
    /// </summary>
    private string GenerateSqlTextAndCollectParams(ICollection<object> paramValues, ICollection<DataType> paramTypes)
    {
      string templateName = NeedRequestAttribute("template");
      string scopePath = GetRequestAttribute("scope-path", string.Empty);
      string scopeId = GetRequestAttribute("scope-id", string.Empty);

      System.Xml.XmlElement template = FindNamedChild(FClass.SourceNode, "sql-select-template", templateName);
      if (template == null)
        throw new ObnoDexException(string.Format("Не найден шаблон sql-запроса: {0}.", templateName));

      StringBuilder scriptHead = new StringBuilder();
      foreach (System.Xml.XmlElement templateParam in template.SelectNodes("param"))
      {
        string paramName = templateParam.NeedAttr("name");
        scriptHead.AppendLine("Dim " + paramName);
        // A declared param that the request does not send stays Empty inside the script.
        scriptHead.AppendLine(paramName + " = Empty");
      }

      Scripting.Dictionary queryParams = new Scripting.DictionaryClass();
      try
      {
        foreach (System.Xml.XmlElement requestParam in Request.SelectNodes("param"))
        {
          string paramName = requestParam.NeedAttr("name");

          // Every request param must be declared in the template, or GetTemplateParamDataTypeName
          // throws. Its text is converted to that declared type.
          DataType paramType = GetTemplateParamDataType(template, paramName);
          object paramValue = XStrUtils.ToObject(
            requestParam.GetOwnText(), InDbUtils.DataTypeToTypeCode(paramType));
          // Decimal values are passed to the COM dictionary as double.
          if (paramValue is decimal)
            paramValue = Convert.ToDouble(paramValue);

          queryParams.Add(paramName, paramValue);
          scriptHead.AppendLine(paramName + " = QueryParams(\"" + paramName + "\")");
        }

        string scopeWhereSql;
        string scopeWhereAndSql;
        string scopeFromSql;
        // Scope values are inserted as string literals, so template code can embed ScopeFromSql or
        // ScopeWhereAndSql directly in its SQL text.
        GetScopeSqlSections(scopePath, scopeId, out scopeWhereSql, out scopeWhereAndSql, out scopeFromSql);
        scriptHead.AppendLine("Dim ScopePath, ScopeID, ScopeWhereSql, ScopeWhereAndSql, ScopeFromSql");
        AppendVbLiteralAssignment(scriptHead, "ScopePath", scopePath);
        AppendVbLiteralAssignment(scriptHead, "ScopeId", scopeId);
        AppendVbLiteralAssignment(scriptHead, "ScopeWhereSql", scopeWhereSql);
        AppendVbLiteralAssignment(scriptHead, "ScopeWhereAndSql", scopeWhereAndSql);
        AppendVbLiteralAssignment(scriptHead, "ScopeFromSql", scopeFromSql);

        string templateText = template.GetOwnText();
        scriptHead.AppendLine(StrUtils.ConvertActiveContentToScriptText(ParseParams(templateText, template), "Content.Append"));

        SqlContentBuilder content = new SqlContentBuilder(GetRequestAttribute("object-view", "default"));
        using (Scripting.ScriptControl script = new Scripting.ScriptControl {
          Language = "VBScript",
          Timeout = -1
        })
        {
          // With addMembers false, the script reaches the dictionary only through the QueryParams
          // name. Content and the runtime helper also expose their members globally.
          script.AddObject("QueryParams", queryParams, false);
          script.AddObject("Content", content, true);
          script.AddObject("SqlSelectScriptRuntime", new SqlSelectScriptRuntime(this), true);
          try
          {
            string scripts = template.GetAttr("using", null);
            Session.AddScriptLibs(script,
                string.IsNullOrEmpty(scripts) ? new string[0] : scripts.Split(','));
            // AddCode runs the script's top-level statements at once, so content is complete when
            // this call returns.
            script.AddCode(scriptHead.ToString());
          }
          catch (Exception)
          {
             // A failure while loading the script libraries or running the script is rethrown with
             // the script's error details and the template and class names.
             throw new ObnoDexException(
              script, ScriptErrorOperation.Executing,
              "Шаблон поиска \"{0}\" класса \"{1}\".", templateName, FClass.Name);
          }
        }

        string sql = content.Content;
        // ParamValues and ParamDataTypes are aligned by index and follow the order of the ?
        // placeholders in the SQL.
        for (int i = 0; i < content.ParamValues.Count; i++)
        {
          paramValues.Add(content.ParamValues[i]);
          paramTypes.Add(InDbUtils.ObnoDexDataTypeToDataType(content.ParamDataTypes[i].ToString()));
        }
        return sql;
      }
      finally
      {
        // The COM dictionary is released in finally, so it is also released when building or
        // running the script throws.
        if (System.Runtime.InteropServices.Marshal.IsComObject(queryParams))
          System.Runtime.InteropServices.Marshal.ReleaseComObject(queryParams);
      }
    }

    /// <summary>
    /// Replaces each {name} with a ? placeholder plus an active-content block that records the
    /// value and its type. For example, a = {x} becomes a =  ? &lt;%Content.AppendParam x, "T",
    /// 0%&gt;, where T is the data-type of param x. If a { has no closing }, the rest of the text
    /// is appended as is, without the brace.
    /// </summary>
    private static string ParseParams(string templateText, System.Xml.XmlNode templateElement)
    {
      StringBuilder result = new StringBuilder();
      string scan = templateText;
      do
      {
        int openBracePos = scan.IndexOf('{');
        if (openBracePos >= 0)
        {
          string beforeTag = scan.Substring(0, openBracePos);
          result.Append(beforeTag);
          scan = scan.Substring(openBracePos + 1);
          openBracePos = scan.IndexOf('}');
          if (openBracePos >= 0)
          {
            beforeTag = scan.Substring(0, openBracePos);
            scan = scan.Substring(openBracePos + 1);
            string paramName = beforeTag;
            beforeTag = string.Format(
              " ? <%Content.AppendParam {0}, \"{1}\", 0%>",
              paramName, GetTemplateParamDataTypeName(templateElement, paramName));
          }
          else
          {
            beforeTag = beforeTag + scan;
            scan = string.Empty;
          }
          result.Append(beforeTag);
        }
        else
        {
          result.Append(scan);
          scan = string.Empty;
        }
      } while (!string.IsNullOrEmpty(scan));
      return result.ToString();
    }

    /// <summary>
    /// scopePath is a dot-separated chain of class names, walked from last to first and starting at
    /// FClass's table. Each parent class must have a child ref to the class before it, and is
    /// joined on its id field equal to that class's aggregation field. For path P.S over table T,
    /// the result is T joined to S's table, then to P's table. Empty segments are skipped, so an
    /// empty path yields just T.
    /// </summary>
    private void GetScopeSqlSections(string scopePath, string scopeId,
      out string scopeWhereSql, out string scopeWhereAndSql, out string scopeFromSql)
    {
      string[] chainIds = scopePath.Split('.');

      MetadataClass scopeSourceClass = FClass;
      string scopeTable = scopeSourceClass.DataTable;
      scopeFromSql = scopeTable;
      for (int i = chainIds.Length - 1; i >= 0; i--)
      {
        string parentClassName = chainIds[i];
        if (string.IsNullOrEmpty(parentClassName))
          continue;
        string parentTable = scopeTable;
        MetadataClass parentClass = NeedMetadataClass(parentClassName);
        MetadataChildRef childRef = parentClass.Childs.Need(scopeSourceClass);
        string joinParentField = childRef.AggregationRef.Association.Property.DataField;
        scopeSourceClass = parentClass;
        scopeTable = scopeSourceClass.DataTable;
        scopeFromSql += string.Format(
          " INNER JOIN [{0}] ON [{0}].[{1}]=[{2}].[{3}]",
          scopeTable, scopeSourceClass.IDProperty.DataField, parentTable, joinParentField);
      }

      // scopeId filters the last joined table, the one of the first class in the path, on its id.
      // Single quotes are doubled inside the literal. The AND variant lets a template put further
      // conditions after it.
      if (!string.IsNullOrEmpty(scopeId))
      {
        scopeWhereSql = string.Format(
          "[{0}].[{1}]='{2}'",
          scopeTable, scopeSourceClass.IDProperty.DataField, scopeId.Replace("'", "''"));
        scopeWhereAndSql = "(" + scopeWhereSql + ") AND ";
      }
      else
      {
        scopeWhereSql = string.Empty;
        scopeWhereAndSql = string.Empty;
      }
    }

    private static string GetTemplateParamDataTypeName(System.Xml.XmlNode templateElement, string paramName)
    {
      System.Xml.XmlElement templateParam = FindNamedChild(templateElement, "param", paramName);
      if (templateParam == null)
        throw new ObnoDexException(string.Format("Не найден параметр \"{0}\" в шаблоне запроса.", paramName));
      return templateParam.NeedAttr("data-type");
    }

    private static System.Xml.XmlElement FindNamedChild(System.Xml.XmlNode parent, string elementName, string name)
    {
      // Returns the first child element whose name attribute equals name, or null when none
      // matches.
      foreach (System.Xml.XmlElement child in parent.SelectNodes(elementName))
        if (child.GetAttr("name", null) == name)
          return child;
      return null;
    }

    private static DataType GetTemplateParamDataType(System.Xml.XmlNode templateElement, string paramName)
    {
      return InDbUtils.ObnoDexDataTypeToDataType(
        GetTemplateParamDataTypeName(templateElement, paramName));
    }

    /// <summary>
    /// Skips null and empty ids, and keeps only the first occurrence of a duplicate, so the query's
    /// row order is preserved. The result set must have a column named id.
    /// </summary>
    private static DataId[] ReadIds(IDataReader cursor, bool sortedById)
    {
      SortedDictionary<DataId, object> seenSet = new SortedDictionary<DataId, object>();
      List<DataId> seenList = new List<DataId>();
      int idColumn = cursor.GetOrdinal("id");
      while (cursor.Read())
      {
        if (cursor.IsDBNull(idColumn))
          continue;
        string id = cursor.GetString(idColumn);
        if (string.IsNullOrEmpty(id))
          continue;
        DataId dataId = new DataId(id);
        if (seenSet.ContainsKey(dataId))
          continue;
        seenSet.Add(dataId, null);
        seenList.Add(dataId);
      }
      if (sortedById)
        seenList.Sort(((a, b) => a.CompareTo(b)));
      return seenList.ToArray();
    }

    /// <summary>
    /// A zero count gives an empty array. A window covering the whole list returns the same array
    /// without a copy. Any other window is copied, starting at start.
    /// </summary>
    private static DataId[] GetPortion(DataId[] foundIds, int start, int count)
    {
      count = AdjustCount(start, count, foundIds.Length);
      if (count == 0)
      {
        return new DataId[0];
      }
      else if (start == 0 && count == foundIds.Length)
      {
        return foundIds;
      }
      else
      {
        DataId[] result = new DataId[count];
        for (int i = 0; i < count; i++)
          result[i] = foundIds[start + i];

        return result;
      }
    }
  }
}
