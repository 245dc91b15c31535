namespace Sydaza.ObnoDex.Runtime.CollectData
{
  /// <summary>Вложенные инструкции для каждого агрегата класса ChildClass в порядке OrderBy.</summary>
  public class EnumerateChildrenStatement : CompoundStatement
  {
    /// <summary>
    /// Set from the required "class" attribute. OrderBy is null when absent.
    /// </summary>
    public MetadataClass ChildClass { get; set; }
    public string OrderBy { get; set; }
  }
}
