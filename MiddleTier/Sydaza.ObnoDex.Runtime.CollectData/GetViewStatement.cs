/*
 * Holds the name of the view whose text the statement produces.
 */
namespace Sydaza.ObnoDex.Runtime.CollectData
{
  /// <summary>Текст представления объекта.</summary>
  public class GetViewStatement : Statement
  {
    public string ViewName { get; set; }
  }
}
