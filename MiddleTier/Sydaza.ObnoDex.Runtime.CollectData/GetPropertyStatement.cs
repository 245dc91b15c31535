namespace Sydaza.ObnoDex.Runtime.CollectData
{
  /// <summary>Значение свойства объекта (для подстановок - заголовок значения, если UseLookupCaption).</summary>
  public class GetPropertyStatement : Statement
  {
    public string PropertyName { get; set; }
    /// <summary>
    /// True only when use-lookup equals "true", ignoring case.
    /// </summary>
    public bool UseLookupCaption { get; set; }
  }
}
