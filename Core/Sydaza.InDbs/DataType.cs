namespace Sydaza.InDbs
{
	/// <summary>
	/// Тип данных поля или параметра. Старший байт (TypeMask) - группа хранения,
	/// младший - уточнение типа метаданных внутри группы.
	/// </summary>
	public enum DataType
	{
		Var = 0,
		String = 0x0100,
		MetaString = 0x0101,
		Text = 0x0200,
		Memo = Text,
		MetaText = 0x0201,
		Integer = 0x0300,
		MetaInteger = 0x0301,
		Bigint = 0x0302,
		Float = 0x0400,
		MetaDouble = 0x0401,
		MetaCurrency = 0x0402,
		DateTime = 0x0500,
		MetaDate = 0x0501,
		MetaTime = 0x0502,
		MetaDateTime = 0x0503,
		Bool = 0x0600,
		MetaBoolean = 0x0601,
		Boolean = MetaBoolean,
		TypeBin = 0x0700,
		SchemaBinary = 0x0701,
		MetaDuration = 0x0702,
		MetaTimestamp = 0x0703,
		TypeMask = 0xFF00,
		MetaTypeMask = 0xFFFF,
	}
}
