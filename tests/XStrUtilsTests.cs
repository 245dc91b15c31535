/*
 * These tests check the XStrUtils text forms of values: the null marker, several date forms,
 * booleans and decimals, plus a bad date. Serializer must rebuild an object graph written under an
 * XmlDocument element. SysUtils must detect UTF-32 text files, and XmlUtils.XmlRequestDispatcher
 * must treat a root element without a handler as a batch. StrUtils.FindNameInVb must skip VB
 * comment lines of both kinds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using Sydaza;
using Sydaza.Utils;
using Xunit;

namespace ObnoDex.Tests
{
    // The value forms that MiddleTier requests and responses carry, and 016's other helpers.
    public class XStrUtilsTests
    {
        [Fact]
        public void NullDateAndBoolFormsRoundTrip()
        {
            // Null is written as "{{null}}" and read back as null; ToInt falls back to its default
            // of 7 for that marker.
            Assert.Equal("{{null}}", XStrUtils.ToXStr((object)null));
            Assert.Null(XStrUtils.ToObject("{{null}}", TypeCode.DateTime));
            Assert.Equal(7, XStrUtils.ToInt("{{null}}", 7));

            DateTime date = new DateTime(2026, 3, 5, 14, 7, 9);
            string text = XStrUtils.ToXStr(date);
            Assert.Equal(date, XStrUtils.ToObject(text, TypeCode.DateTime));
            // The ToXStr form, day.month.year with time, and ISO 8601 all read back as the same
            // date.
            Assert.Equal(date, XStrUtils.ToObject("05.03.2026 14:07:09", TypeCode.DateTime));
            Assert.Equal(date, XStrUtils.ToObject("2026-03-05T14:07:09", TypeCode.DateTime));
            // The two-digit year 49 is read as 2049.
            Assert.Equal(new DateTime(2049, 1, 2), XStrUtils.ToDateTime("02.01.49", DateTime.MinValue));

            Assert.Equal(true, XStrUtils.ToObject("1", TypeCode.Boolean));
            Assert.False(XStrUtils.ToBool("False", true));
            Assert.Equal(1.5m, XStrUtils.ToObject(XStrUtils.ToXStr(1.5m), TypeCode.Decimal));
        }

        [Fact]
        public void BadDateIsReported()
        {
            // The error message must quote the text that failed to parse.
            Exception error = Assert.ThrowsAny<Exception>(() => XStrUtils.ToObject("31-02", TypeCode.DateTime));
            Assert.Contains("31-02", error.Message);
        }

        [Serializable]
        public class Node
        {
            public string Name;
            public int Count;
            public Node Next;
            public int[] Items;
            public TimeSpan Span;
            public Dictionary<string, int> Totals;
        }

        [Fact]
        public void SerializerRestoresTheObjectGraph()
        {
            XmlDocument doc = XmlUtils.CreateDocument("Graph");
            Serializer.Serialize(new Node { Name = "a", Count = 2, Next = new Node { Name = "b" },
                Items = new[] { 1, 2 }, Span = TimeSpan.FromMinutes(5), Totals = new Dictionary<string, int> { { "k", 3 } } }, doc.DocumentElement);
            Node node = (Node)Serializer.Deserialize(doc.DocumentElement);
            Assert.Equal("a", node.Name);
            Assert.Equal(2, node.Count);
            Assert.Equal("b", node.Next.Name);
            Assert.Equal(new[] { 1, 2 }, node.Items);
            Assert.Equal(TimeSpan.FromMinutes(5), node.Span);
            Assert.Equal(3, node.Totals["k"]);
        }

        [Fact]
        public void Utf32FileEncodingIsDetected()
        {
            // The temporary file is deleted in the finally block even when the assert fails.
            string path = Path.GetTempFileName();
            try
            {
                File.WriteAllText(path, "текст", Encoding.UTF32);
                Assert.Equal(Encoding.UTF32, SysUtils.DetectTextFileEncoding(path));
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void RequestWithoutHandlerIsDispatchedAsBatch()
        {
            XmlUtils.XmlRequestDispatcher dispatcher = new XmlUtils.XmlRequestDispatcher();
            // Each ping request gets a pong response whose text is the request's n attribute.
            dispatcher.Add("ping", "pong", (request, response) => response.InnerText = XmlUtils.GetAttr(request, "n"));
            // No handler is registered for batch, so each child is dispatched in order and the
            // answers are wrapped in BatchResponse.
            XmlDocument answer = dispatcher.DispatchRequest(XmlUtils.LoadDocumentFromXml("<batch><ping n='1'/><ping n='2'/></batch>"));
            Assert.Equal("<BatchResponse><pong>1</pong><pong>2</pong></BatchResponse>", answer.OuterXml);
        }

        [Fact]
        public void VbNameAfterCommentLineIsWhole()
        {
            // Both calls reuse start and end by ref; end is exclusive, as Substring(start, end -
            // start) shows.
            int start = 0, end = 0;
            string vb = "' note\r\nTotal = 1";
            Assert.True(StrUtils.FindNameInVb(vb, 0, ref start, ref end));
            Assert.Equal("Total", vb.Substring(start, end - start));
            // A rem comment line ended by a bare LF must be skipped just like the apostrophe line
            // ended by CRLF.
            vb = "rem note\nx = 1";
            Assert.True(StrUtils.FindNameInVb(vb, 0, ref start, ref end));
            Assert.Equal("x", vb.Substring(start, end - start));
        }
    }
}
