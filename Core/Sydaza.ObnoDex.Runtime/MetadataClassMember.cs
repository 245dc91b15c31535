namespace Sydaza.ObnoDex.Runtime
{
	/// <summary>Вид члена класса, на который указывает виртуальное свойство; None - простое свойство данных.</summary>
	public enum MetadataClassMember
	{
		None,
		Association,
		ChildRef,
		ObjectView,
	}
}
