namespace Sydaza.ObnoDex.Runtime.CollectData
{
  /// <summary>Инструкция сбора данных: имя, заголовок и имя элемента результата.</summary>
  public abstract class Statement
  {
    public string Name { get; set; }
    /// <summary>
    /// Falls back to Name when the caption attribute is absent.
    /// </summary>
    public string Caption { get; set; }
    public string OutputElementName { get; set; }
  }
}
