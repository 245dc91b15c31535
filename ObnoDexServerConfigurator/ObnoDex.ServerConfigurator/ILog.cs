namespace ObnoDex.ServerConfigurator
{
  /// <summary>Журнал конфигуратора; его даёт внешняя программа (консоль, окно). ErrorCount - число вызовов ErrorLine.</summary>
  public interface ILog
  {
    /// <summary>
    /// Opens a titled group of lines, for example one per configured application.
    /// </summary>
    void Section(string title);
    void InformationLine(string text);
    void WarningLine(string text);
    void ErrorLine(string text);
    /// <summary>
    /// Only ErrorLine calls are counted. Warnings do not raise it.
    /// </summary>
    int ErrorCount { get; }
  }
}
