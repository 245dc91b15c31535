namespace Sydaza.ObnoDex.Runtime.CollectData
{
  /// <summary>Скрипт (текст Code, метод MethodName) с вложенными инструкциями.</summary>
  public class ScriptStatement : CompoundStatement
  {
    public string MethodName { get; set; }
    /// <summary>
    /// The element's own text. Nested elements become child statements instead.
    /// </summary>
    public string Code { get; set; }
  }
}
