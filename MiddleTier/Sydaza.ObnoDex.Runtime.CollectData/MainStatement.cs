namespace Sydaza.ObnoDex.Runtime.CollectData
{
  /// <summary>Корень сбора данных: элемент документа-результата и класс входного объекта.</summary>
  public class MainStatement : CompoundStatement
  {
    public string RootElementName { get; set; }
    /// <summary>
    /// Null when input-class is absent or empty.
    /// </summary>
    public MetadataClass InputClass { get; set; }
  }
}
