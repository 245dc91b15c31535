/*
 * Builds a tree for each data object, holding its user-field property values and its child objects
 * under upper-case string keys, and uses these trees to compare objects by structure and merge
 * duplicates. FillData fills a tree from search criteria, while FillNotNullValues loads children
 * from storage and recurses through CreateChildTree, tracking the chain of ancestor objects to
 * detect cycles. Equals compares property keys and child trees recursively. The static
 * RemoveDuplicates first fills every tree, then, for each duplicate, points external links at the
 * kept object, deletes the duplicate and merges equal children, returning an XML-like log.
 */
using System;
using System.Collections.Generic;
using Sydaza.ObnoDex.Runtime;
using DataObject = Sydaza.ObnoDex.Runtime.DataObject;
using System.Xml;
using System.Windows.Forms;

namespace DuplicateAnalyzeClassLibrary {
  public class DataTree {
    /// <summary>
    /// Aggregation properties are treated as the link back to the parent, and FillNotNullValues
    /// leaves them out of the tree.
    /// </summary>
    private const MetadataPropertyPurpose ParentLinkPurpose = MetadataPropertyPurpose.Aggregation;

    public readonly DataObject Data;
    /// <summary>
    /// Ancestor objects from the root down to the direct parent; used to detect cycles and to match
    /// children by ancestor position in Equals.
    /// </summary>
    private readonly List<DataObject> FParentDataObjects = new List<DataObject>();
    /// <summary>
    /// Keyed by the parent's class name.
    /// </summary>
    private readonly SortedList<String, DataTree> FParentTrees = new SortedList<string, DataTree>();

    /// <summary>
    /// Keyed by each child's GetKeyString, so children with the same shape share one list.
    /// </summary>
    private readonly SortedList<String, DataTreeList> FChildren = new SortedList<string, DataTreeList>();

    /// <summary>
    /// Keys take the form &lt;PROPERTY NAME='X' VALUE='V'/&gt;, upper-cased, so the key set also
    /// encodes the values, and comparing keys compares values.
    /// </summary>
    private readonly SortedList<String, DataProperty> FProperties = new SortedList<string, DataProperty>();

    public List<DataObject> ParentDataObjects {
      get { return FParentDataObjects; }
    }

    public SortedList<String, DataTree> ParentTrees {
      get { return FParentTrees; }
    }

    public SortedList<String, DataTreeList> Children {
      get { return FChildren; }
    }

    public SortedList<String, DataProperty> Properties {
      get { return FProperties; }
    }

    public bool IsDeleted {
      get { return Data.IsDeleted; }
    }

    /// <summary>
    /// Set only at the end of FillNotNullValues; FillData leaves it false.
    /// </summary>
    public bool IsFull { get; private set; }

    public DataTree(DataObject obj) {
      IsFull = false;
      Data = obj;
    }

    /// <summary>
    /// With criteria, only the child classes listed in the criteria are followed, each with its own
    /// sub-criteria, and only the listed properties are added; without criteria the tree is filled
    /// in full.
    /// </summary>
    public void FillData(SearchCriteria searchCriteria) {
      if (searchCriteria == null) {
        FillNotNullValues();
        return;
      }
      foreach (SearchCriteria child in searchCriteria.Children) {
        DataObjectChildList children = Data.GetChilds(child.Class.Name);
        foreach (DataObject childObject in children) {
          CreateChildTree(childObject, child);
        }
      }
      foreach (MetadataProperty metadataProperty in searchCriteria.Properties) {
        AddUserFieldProperty(metadataProperty);
      }
    }

    public void FillNotNullValues() {
      FillNotNullValues(null);
    }

    /// <summary>
    /// parent is used only to drop the aggregation link that points back to it.
    /// </summary>
    public void FillNotNullValues(DataObject parent) {
      if (Data.IsError || IsFull || IsDeleted)
        return;
      // When the flag is off, a child tree that already holds content from the criteria keeps that
      // content rather than being filled in full.
      if (ParentTrees.Count > 0 && !UseFullSearchCriteriaForAggregates && (Properties.Count > 0 || Children.Count > 0)) {
        return;
      }
      // Child data is loaded before Data.GetChilds enumerates the children below.
      LoadChildsData();
      foreach (MetadataChildRef childRef in Data.Class.Childs) {
        DataObjectChildList childList = Data.GetChilds(childRef);
        foreach (DataObject childObject in childList) {
          if (!ParentDataObjects.Contains(childObject)) {
            CreateChildTree(childObject, null);
          }
          else {
            // The child is already an ancestor, so the chain is logged and the existing ancestor
            // tree is linked in instead of being built again.
            var circleList = new List<DataObject>();
            circleList.AddRange(ParentDataObjects);
            circleList.Add(childObject);
            SaveCircleRefLog(circleList);
            DataTree parentTree = this;
            // Walks up one parent tree per step, starting from the nearest ancestor. Example: with
            // ancestors [A, B] and child A, i=1 reaches B's tree (no match) and i=0 reaches A's
            // tree, which matches.
            for (int i = ParentDataObjects.Count - 1; i >= 0; --i) {
              parentTree = parentTree.ParentTrees[ParentDataObjects[i].Class.Name];
              if (parentTree.Data.SameObject(childObject)) {
                break;
              }
            }
            parentTree.FParentTrees.Add(Data.Class.Name, this);
            AddChildDataTree(parentTree);
          }
        }
      }
      foreach (MetadataProperty property in Data.Class.Properties) {
        // With no parent, every aggregation property is left out; with a parent, only the
        // aggregation link that points at that parent is skipped.
        if (!DataObject.Assigned(parent)) {
          if (property.Purpose != ParentLinkPurpose) {
            AddUserFieldProperty(property);
          }
        }
        else {
          if (property.Purpose == ParentLinkPurpose) {
            DataObject linkObject = Data.GetLink(property.Name);
            if (DataObject.SameObjects(parent, linkObject)) {
              continue;
            }
          }
          AddUserFieldProperty(property);
        }
      }
      IsFull = true;
    }

    /// <summary>
    /// Two trees are equal when their property keys (and so their values) match, and every child
    /// key holds the same number of trees, each matched to a different tree on the other side.
    /// </summary>
    public override bool Equals(Object obj) {
      DataTree item;
      if (obj is DataTree) {
        item = (DataTree)obj;
      }
      else {
        return false;
      }
      if (Properties.Count != item.Properties.Count) {
        return false;
      }
      foreach (String propKey in Properties.Keys) {
        if (!item.Properties.ContainsKey(propKey))
          return false;
      }

      if (Children.Count != item.Children.Count) {
        return false;
      }

      foreach (String propKey in Children.Keys) {
        if (!item.Children.ContainsKey(propKey)) {
          return false;
        }
        // Copies are used so that RemoveAt, which stops a matched tree from being matched twice,
        // leaves the real child lists unchanged.
        var children1 = new DataTreeList();
        var children2 = new DataTreeList();
        children1.AddRange(Children[propKey]);
        children2.AddRange(item.Children[propKey]);

        if (children1.Count != children2.Count) {
          return false;
        }

        for (int i = 0; i < children1.Count; i++) {
          DataTree child1 = children1[i];
          Boolean childrenIsEqual = false;
          for (int j = 0; j < children2.Count; j++) {
            DataTree child2 = children2[j];
            // A match needs the same ancestor position on both sides: both -1 for ordinary
            // children, or the same depth for cycle links.
            if (ParentDataObjects.IndexOf(child1.Data) != item.ParentDataObjects.IndexOf(child2.Data)) {
              continue;
            }
            // A child that is itself an ancestor counts as equal by position alone, with no
            // recursion, which stops Equals from looping around a cycle.
            childrenIsEqual = ParentDataObjects.IndexOf(child1.Data) != -1 || child1.Equals(child2);
            if (childrenIsEqual) {
              children2.RemoveAt(j);
              break;
            }
          }
          if (!childrenIsEqual) {
            return false;
          }
        }
      }
      return true;
    }

    public override int GetHashCode() {
      return GetKeyString().GetHashCode();
    }

    /// <summary>
    /// Joins the class name with the property and child keys, repeating each child key once per
    /// child. Example: class A/B with properties P1 and P2 and two children under K gives
    /// &lt;A_B&gt;P1P2KK&lt;/A_B&gt; in upper case; object ids are not included.
    /// </summary>
    public String GetKeyString() {
      String res = "<" + Data.Class.Name.Replace('/', '_') + ">";
      foreach (String propKey in Properties.Keys) {
        res += propKey;
      }
      foreach (String childKey in Children.Keys) {
        for (int i = 0; i < Children[childKey].Count; i++) {
          res += childKey;
        }
      }
      res += "</" + Data.Class.Name.Replace('/', '_') + ">";
      return res.ToUpper();
    }

    /// <summary>
    /// Builds a load plan that covers every child reference with its user-field data properties and
    /// the associations of its link fields, then queries storage with it for this object's Id.
    /// </summary>
    private void LoadChildsData() {
      var entityLoadPlan = new LoadPlan(Data.Class);
      foreach (MetadataChildRef child in Data.Class.Childs) {
        var childLoadPlan = new LoadPlan(child.ChildClass);
        foreach (MetadataProperty property in child.ChildClass.Properties) {
          if (!property.IsUserField) continue;
          if (property.IsLink) {
            foreach (MetadataAssociationRef refproperty in property.Association.Refs) {
              childLoadPlan.EnsureAssociationRef(refproperty, new LoadPlan(refproperty.RefClass));
            }
          }
          else {
            childLoadPlan.EnsureDataProperty(property);
          }
        }
        entityLoadPlan.EnsureChildRef(child, childLoadPlan);
      }
      Data.Storage.QueryObject(entityLoadPlan, Data.Id);
    }

    /// <summary>
    /// When true, a link from the kept object to the removed duplicate is cleared instead of being
    /// pointed at the object itself.
    /// </summary>
    public static Boolean RemoveSelfRefs = true;

    /// <summary>
    /// When true, child trees are always filled in full; when false, an existing child tree is not
    /// filled again by CreateChildTree.
    /// </summary>
    public static Boolean UseFullSearchCriteriaForAggregates = true;

    /// <summary>
    /// Runs two passes, so progress covers 0–49 while filling and 50–99 while replacing, then
    /// resets to 0. Example: with 4 items, item 2 reports 25 in the first pass and 75 in the
    /// second, using integer division.
    /// </summary>
    public static String RemoveDuplicates(DataSession session, List<KeyValuePair<DataTree, DataTreeList>> duplicateList,
      ExecutionProgressHandler progress) {
      String res = "";
      for (Int32 itemIndex = 0; itemIndex < duplicateList.Count; itemIndex++) {
        KeyValuePair<DataTree, DataTreeList> item = duplicateList[itemIndex];
        foreach (DataTree obj in item.Value) {
          obj.FillNotNullValues();
        }
        item.Key.FillNotNullValues();
        progress(50 * itemIndex / duplicateList.Count);
      }
      for (Int32 itemIndex = 0; itemIndex < duplicateList.Count; itemIndex++) {
        KeyValuePair<DataTree, DataTreeList> item = duplicateList[itemIndex];
        DataTree replacingDataTree = item.Key;
        progress(50 + 50 * itemIndex / duplicateList.Count);
        res += replacingDataTree.RemoveDuplicates(session, item.Value);
      }
      progress(0);
      return res;
    }

    /// <summary>
    /// The kept object itself and duplicates that are already deleted are skipped.
    /// </summary>
    private String RemoveDuplicates(DataSession session, IEnumerable<DataTree> group) {
      String res = "";
      if (!IsFull) {
        FillNotNullValues();
      }
      foreach (DataTree removingDataTree in group) {
        if (!removingDataTree.IsFull) {
          removingDataTree.FillNotNullValues();
        }
        if (Data.SameObject(removingDataTree.Data) || removingDataTree.IsDeleted) {
          continue;
        }
        res += ReplaceDataTree(session, removingDataTree);
      }
      return res;
    }

    /// <summary>
    /// Returns an empty string when both trees hold the same object or either is deleted; otherwise
    /// returns a fragment tagged with the old and new ids.
    /// </summary>
    private String ReplaceDataTree(DataSession session, DataTree removingDataTree) {
      if (!IsFull) {
        FillNotNullValues();
      }
      if (!removingDataTree.IsFull) {
        removingDataTree.FillNotNullValues();
      }
      DataObject savingObject = Data;
      DataObject removingObject = removingDataTree.Data;
      if (savingObject.SameObject(removingObject)) {
        return "";
      }
      if (savingObject.IsDeleted || removingObject.IsDeleted) {
        return "";
      }
      String res = "";
      String objName = Data.Class.Name;
      res += "<" + objName.Replace('/', '_') + " old-id='" + removingObject.Id + "' new-id='" + savingObject.Id + "'>";

      // External links are moved to the kept object before the duplicate is deleted, so that no
      // link is left pointing at a deleted object.
      DataObjectExternalLinks[] refIds = session.QueryExternalLinks(new DataObject[] { removingObject });
      foreach (DataObjectExternalLinks objectLink in refIds) {
        foreach (DataObjectExternalLink link in objectLink.Links) {
          foreach (DataObject linkContainingObject in link.Objects) {
            if (!linkContainingObject.IsDeleted && !linkContainingObject.IsError) {
              if (linkContainingObject.SameObject(savingObject) && RemoveSelfRefs) {
                linkContainingObject[link.Ref.Association.Property].UntypedValue = null;
              }
              else {
                linkContainingObject[link.Ref.Association.Property].UntypedValue = savingObject;
                res += "<" + objName.Replace('/', '_') + " id='" + linkContainingObject.Id + "'/>";
              }
            }
          }
        }
      }

      // Records the ids of the duplicate's non-null association targets before it is deleted.
      foreach (MetadataProperty property in removingObject.Class.Properties) {
        if (property.IsAssociation && !removingObject[property].IsNull) {
          res += "<" + property.Name.Replace('/', '_') + " old-id='" + ((DataObject)removingObject[property].UntypedValue).Id + "'/>";
        }
      }

      removingObject.Delete();

      // After the delete, each non-cycle child of the kept tree absorbs equal siblings in the same
      // tree and equal children of the removed tree, recursively; the IsDeleted checks stop a tree
      // from being merged twice.
      foreach (String childKey in Children.Keys) {
        foreach (DataTree subItem in Children[childKey]) {
          if (ParentDataObjects.Contains(subItem.Data)) {
            continue;
          }
          foreach (DataTree subItem2 in Children[childKey]) {
            if ((!subItem2.Data.SameObject(subItem.Data) && !subItem2.IsDeleted) && subItem2.Equals(subItem)) {
              res += subItem.ReplaceDataTree(session, subItem2);
            }
          }
          if (removingDataTree.Children.ContainsKey(childKey)) {
            foreach (DataTree subItem2 in removingDataTree.Children[childKey]) {
              if ((!subItem2.IsDeleted && !subItem2.Data.SameObject(subItem.Data)) && subItem.Equals(subItem2)) {
                res += subItem.ReplaceDataTree(session, subItem2);
              }
            }
          }
        }
      }
      res += "</" + objName.Replace('/', '_') + ">";
      return res;
    }

    /// <summary>
    /// Non-user fields are ignored, and a property whose name already has a key is not added a
    /// second time. Link values are stored by target Id and data values by ToString. Empty or null
    /// values get no key; for example, Code = ab1 gives &lt;PROPERTY NAME='CODE' VALUE='AB1'/&gt;.
    /// </summary>
    private void AddUserFieldProperty(MetadataProperty property) {
      if (!property.IsUserField) {
        return;
      }
      String val = "<property name='" + property.Name + "' value='";
      val = val.ToUpper();
      foreach (String propKey in Properties.Keys) {
        if (propKey.StartsWith(val)) {
          return;
        }
      }
      String propValue = null;
      if (property.IsLink) {
        if (!Data[property].IsNull) {
          propValue = Data.GetLink(property.Name).Id.ToString();
        }
      }
      else if (property.IsData) {
        propValue = Data[property].ToString();
      }
      if (!String.IsNullOrEmpty(propValue)) {
        propValue = propValue.ToUpper();
        val = "<property name='" + property.Name + "' value='" + propValue + "'/>";
        val = val.ToUpper();
        FProperties.Add(val, Data[property]);
      }
    }

    /// <summary>
    /// A child is grouped under its key string as it is when added; later changes to the child do
    /// not move it to another key.
    /// </summary>
    private void AddChildDataTree(DataTree dataTree) {
      if (dataTree == null) {
        return;
      }
      String keyStr = dataTree.GetKeyString();
      if (!FChildren.ContainsKey(keyStr)) {
        FChildren.Add(keyStr, new DataTreeList());
      }
      FChildren[keyStr].Add(dataTree);
    }

    /// <summary>
    /// Writes the ancestor chain and the repeated object as XML into a Log folder next to the
    /// executable, with a file name built from the current time to the second.
    /// </summary>
    private static void SaveCircleRefLog(IEnumerable<DataObject> dataObjectCircleList) {
      String dirName = System.IO.Directory.GetParent(Application.ExecutablePath).FullName;
      var xdoc = new XmlDocument();
      String xmlFileName = System.IO.Path.Combine(dirName, "Log", DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".xml");
      System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(xmlFileName));
      String xml = "<?xml version=\"1.0\"?>\n<CircleRefList>\n";
      foreach (DataObject objItem in dataObjectCircleList) {
        xml += "<" + objItem.Class.Name.Replace("/", "_") + " id='" + objItem.Id + "'/>\n";
      }
      xml += "\n</CircleRefList>";
      xdoc.LoadXml(xml);
      if (!String.IsNullOrEmpty(xmlFileName)) {
        xdoc.Save(xmlFileName);
      }
    }

    /// <summary>
    /// If a tree for this object already sits among the children, its key entry is removed, and the
    /// tree is filled again and added back at the end under its current key.
    /// </summary>
    private void CreateChildTree(DataObject childDataObject, SearchCriteria searchCriteria) {
      DataTree childDataTree = null;
      String findString = ("<" + childDataObject.Class.Name.Replace('/', '_') + ">").ToUpper();
      foreach (String key in Children.Keys) {
        if (key.StartsWith(findString) && Children[key].Find(childDataObject) != null) {
          childDataTree = Children[key].Find(childDataObject);
          Children.Remove(key);
          break;
        }
      }
      // A new tree inherits this tree's ancestor chain plus this object, and records this tree as
      // its parent.
      Boolean current = childDataTree == null;
      if (current) {
        childDataTree = new DataTree(childDataObject);
        childDataTree.FParentDataObjects.AddRange(FParentDataObjects);
        childDataTree.FParentDataObjects.Add(Data);
        childDataTree.FParentTrees.Add(Data.Class.Name, this);
      }
      if (searchCriteria != null) {
        childDataTree.FillData(searchCriteria);
      }
      else if (UseFullSearchCriteriaForAggregates || current) {
        childDataTree.FillNotNullValues(Data);
      }
      AddChildDataTree(childDataTree);
    }
  }
}
