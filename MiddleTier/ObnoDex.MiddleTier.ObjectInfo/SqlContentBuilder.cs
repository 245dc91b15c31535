/*
 * Accumulates SQL text and its positional parameters for one object view, through COM-visible
 * types. AppendParam adds to three parallel collections, so index i in values, data types and
 * lengths describes the same parameter. Clear resets the text and all three collections together.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace ObnoDex.MiddleTier.ObjectInfo
{
    /// <summary>
    /// A list wrapper exposed to COM: clients can count, index and remove, while adding and
    /// clearing stay internal to this assembly.
    /// </summary>
    [ComVisible(true)]
    public class VbCollection
    {
        private readonly List<object> FItems = new List<object>();

        public int Count
        {
            get { return FItems.Count; }
        }

        public object this[int index]
        {
            get { return FItems[index]; }
        }

        /// <summary>
        /// Removes from this collection only; the other parameter collections are not adjusted.
        /// </summary>
        public void Remove(int index)
        {
            FItems.RemoveAt(index);
        }

        internal void Add(object item)
        {
            FItems.Add(item);
        }

        internal void Clear()
        {
            FItems.Clear();
        }
    }

    [ComVisible(true)]
    public class SqlContentBuilder
    {
        private readonly string FObjectView;
        private readonly StringBuilder FContent = new StringBuilder();
        private readonly VbCollection FParamValues = new VbCollection();
        private readonly VbCollection FParamDataTypes = new VbCollection();
        private readonly VbCollection FParamDataLength = new VbCollection();

        public SqlContentBuilder(string objectView)
        {
            FObjectView = objectView;
        }

        public void Append(string text)
        {
            FContent.Append(text);
        }

        /// <summary>
        /// When dataLength is omitted, including by COM callers, it defaults to -1 through the
        /// Optional and DefaultParameterValue attributes.
        /// </summary>
        public void AppendParam(object value, string dataType, [Optional, DefaultParameterValue(-1)] int dataLength)
        {
            FParamValues.Add(value);
            FParamDataTypes.Add(dataType);
            FParamDataLength.Add(dataLength);
        }

        public void Clear()
        {
            // Setting Length to zero empties the text while keeping the builder's buffer.
            FContent.Length = 0;
            FParamValues.Clear();
            FParamDataTypes.Clear();
            FParamDataLength.Clear();
        }

        public string Content
        {
            get { return FContent.ToString(); }
        }

        public string ObjectView
        {
            get { return FObjectView; }
        }

        public VbCollection ParamValues
        {
            get { return FParamValues; }
        }

        public VbCollection ParamDataTypes
        {
            get { return FParamDataTypes; }
        }

        public VbCollection ParamDataLength
        {
            get { return FParamDataLength; }
        }
    }
}
