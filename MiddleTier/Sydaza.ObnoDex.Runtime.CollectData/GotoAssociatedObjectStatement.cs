namespace Sydaza.ObnoDex.Runtime.CollectData
{
  /// <summary>Вложенные инструкции для объекта, на который указывает ссылка.</summary>
  public class GotoAssociatedObjectStatement : CompoundStatement
  {
    /// <summary>
    /// Null when the "association" attribute is absent.
    /// </summary>
    public string AssociationPropertyName { get; set; }
  }
}
