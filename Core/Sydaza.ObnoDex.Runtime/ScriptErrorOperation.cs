namespace Sydaza.ObnoDex.Runtime
{
	/// <summary>Стадия, на которой скрипт дал ошибку.</summary>
	public enum ScriptErrorOperation
	{
		Compile,
		Executing
	}
}
