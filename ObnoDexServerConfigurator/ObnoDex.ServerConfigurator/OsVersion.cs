namespace ObnoDex.ServerConfigurator
{
  /// <summary>Версии Windows, которые поддерживает конфигуратор (Vista и 2008 - одно ядро 6.0, 7 и 2008 R2 - 6.1).</summary>
  public enum OsVersion
  {
    /// <summary>
    /// This is the first member, so default(OsVersion) is Unsupported.
    /// </summary>
    Unsupported,
    Windows2000,
    WindowsXp,
    Windows2003,
    WindowsVista,
    Windows7
  }
}
