// Stand-in for the Ingeo GIS COM API (type library Ingeo; Windows only, not to be had here): the forward-only result of SelectData.
using System.Collections.Generic;

namespace Ingeo
{
	internal class DataSet : IIngeoDataSet, IIngeoDataFields
	{
		private readonly string[] FNames;
		private readonly List<object[]> FRows;
		private int FPosition;

		internal DataSet(string[] names, List<object[]> rows)
		{
			FNames = names;
			FRows = rows;
		}

		public bool EOF
		{
			get { return FPosition >= FRows.Count; }
		}

		public IIngeoDataFields Fields
		{
			get { return this; }
		}

		public void MoveNext()
		{
			FPosition++;
		}

		public void Close()
		{
			FPosition = FRows.Count;
		}

		public int Count
		{
			get { return FNames.Length; }
		}

		public IIngeoDataField this[int index]
		{
			get { return new DataField { Name = FNames[index], Value = EOF ? null : FRows[FPosition][index] }; }
		}

		private class DataField : IIngeoDataField
		{
			public string Name { get; set; }
			public object Value { get; set; }
		}
	}
}
