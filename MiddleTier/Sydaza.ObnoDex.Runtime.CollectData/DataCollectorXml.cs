/*
 * Builds a tree of data-collection statements from XML. Load reads the name, caption and element
 * attributes common to every statement, then dispatches on the element's tag to a builder for that
 * statement type. The builders for main, enum-child-objects, goto-associated-object and script
 * recursively load each child element as a nested statement, so the XML nesting becomes the
 * statement tree. Class names are resolved against the given MetadataClassList while loading.
 */
using System;
using System.Xml;
using Sydaza.Utils;

namespace Sydaza.ObnoDex.Runtime.CollectData
{
  public static class DataCollectorXml
  {
    public static Statement Load(MetadataClassList classes, XmlElement statementElement)
    {
      // атрибуты для любой инструкции
      var statementName = GetAttribute(statementElement, "name");
      // The caption falls back to the name only when the attribute is absent; an attribute present
      // but empty stays the empty string.
      var statementCaption = GetAttribute(statementElement, "caption", statementName);
      var outputElementName = GetAttribute(statementElement, "element");

      // Tags are matched exactly, and any other tag, including one on a nested child, throws and
      // stops the whole load.
      switch (statementElement.Name)
      {
        case "main":
          return LoadMain(classes, statementElement, statementName, statementCaption, outputElementName);

        case "get-property":
          return LoadGetProperty(statementElement, statementName, statementCaption, outputElementName);

        case "get-view":
          return LoadGetView(statementElement, statementName, statementCaption, outputElementName);

        case "enum-child-objects":
          return LoadEnumerateChildren(classes, statementElement, statementName, statementCaption, outputElementName);

        case "goto-associated-object":
          return LoadGotoAssociatedObject(classes, statementElement, statementName, statementCaption, outputElementName);

        case "script":
          return LoadScript(classes, statementElement, statementName, statementCaption, outputElementName);

        default:
          throw new Exception(string.Format("Неизвестный тип инструкции \"{0}\"", statementElement.Name));
      }
    }

    public static MainStatement LoadMain(MetadataClassList classes, XmlElement element,
      string name, string caption, string outputElementName)
    {
      var inputClassName = GetAttribute(element, "input-class");
      var statement = new MainStatement
      {
        Name = name,
        Caption = caption,
        OutputElementName = outputElementName,
        RootElementName = GetAttribute(element, "root-element"),
        InputClass = !string.IsNullOrEmpty(inputClassName) ? classes.Need(inputClassName) : null
      };
      LoadChildStatements(classes, element, statement);
      return statement;
    }

    private static Statement LoadGetProperty(XmlElement element,
      string name, string caption, string outputElementName)
    {
      return new GetPropertyStatement
      {
        Name = name,
        Caption = caption,
        OutputElementName = outputElementName,
        PropertyName = GetAttribute(element, "property"),
        UseLookupCaption = String.Equals(GetAttribute(element, "use-lookup"), "true", StringComparison.InvariantCultureIgnoreCase)
      };
    }

    private static Statement LoadGetView(XmlElement element,
      string name, string caption, string outputElementName)
    {
      return new GetViewStatement
      {
        Name = name,
        Caption = caption,
        OutputElementName = outputElementName,
        ViewName = GetAttribute(element, "view")
      };
    }

    private static Statement LoadEnumerateChildren(MetadataClassList classes, XmlElement element,
      string name, string caption, string outputElementName)
    {
      var statement = new EnumerateChildrenStatement
      {
        Name = name,
        Caption = caption,
        OutputElementName = outputElementName,
        ChildClass = classes.Need(NeedAttribute(element, "class")),
        OrderBy = GetAttribute(element, "order-by")
      };
      LoadChildStatements(classes, element, statement);
      return statement;
    }

    private static Statement LoadGotoAssociatedObject(MetadataClassList classes, XmlElement element,
      string name, string caption, string outputElementName)
    {
      var statement = new GotoAssociatedObjectStatement
      {
        Name = name,
        Caption = caption,
        OutputElementName = outputElementName,
        AssociationPropertyName = GetAttribute(element, "association")
      };
      LoadChildStatements(classes, element, statement);
      return statement;
    }

    private static Statement LoadScript(MetadataClassList classes, XmlElement element,
      string name, string caption, string outputElementName)
    {
      var statement = new ScriptStatement
      {
        Name = name,
        Caption = caption,
        OutputElementName = outputElementName,
        MethodName = GetAttribute(element, "method"),
        Code = XmlUtils.GetOwnText(element)
      };
      LoadChildStatements(classes, element, statement);
      return statement;
    }

    private static void LoadChildStatements(MetadataClassList classes,
      XmlElement element, CompoundStatement statement)
    {
      // SelectNodes("*") visits only element children, in document order, so child statements
      // follow the XML order and text and comment nodes are skipped.
      foreach (XmlElement childElement in element.SelectNodes("*"))
      {
        var childStatement = Load(classes, childElement);
        statement.Add(childStatement);
      }
    }

    /// <summary>
    /// Tells absent from empty: only a missing attribute returns defaultValue, and a present but
    /// empty one returns "".
    /// </summary>
    private static string GetAttribute(XmlElement element, string name, string defaultValue)
    {
      return element.HasAttribute(name) ? element.GetAttribute(name) : defaultValue;
    }

    private static string GetAttribute(XmlElement element, string name)
    {
      return GetAttribute(element, name, null);
    }

    private static string NeedAttribute(XmlElement element, string name)
    {
      // XmlElement.GetAttribute returns an empty string for a missing attribute, so a missing
      // attribute and an empty one are both rejected here.
      string result = element.GetAttribute(name);
      if (string.IsNullOrEmpty(result))
      {
        throw new Exception(string.Format("Не задан обязательный атрибут \"{0}\".", name));
      }
      return result;
    }
  }
}
