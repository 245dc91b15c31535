using System;
using Sydaza.Utils;
using Xunit;

namespace ObnoDex.Tests
{
    // The value forms that MiddleTier requests and responses carry.
    public class XStrUtilsTests
    {
        [Fact]
        public void NullDateAndBoolFormsRoundTrip()
        {
            Assert.Equal("{{null}}", XStrUtils.ToXStr((object)null));
            Assert.Null(XStrUtils.ToObject("{{null}}", TypeCode.DateTime));
            Assert.Equal(7, XStrUtils.ToInt("{{null}}", 7));

            DateTime date = new DateTime(2026, 3, 5, 14, 7, 9);
            string text = XStrUtils.ToXStr(date);
            Assert.Equal(date, XStrUtils.ToObject(text, TypeCode.DateTime));
            Assert.Equal(date, XStrUtils.ToObject("05.03.2026 14:07:09", TypeCode.DateTime));
            Assert.Equal(date, XStrUtils.ToObject("2026-03-05T14:07:09", TypeCode.DateTime));
            Assert.Equal(new DateTime(2049, 1, 2), XStrUtils.ToDateTime("02.01.49", DateTime.MinValue));

            Assert.Equal(true, XStrUtils.ToObject("1", TypeCode.Boolean));
            Assert.False(XStrUtils.ToBool("False", true));
            Assert.Equal(1.5m, XStrUtils.ToObject(XStrUtils.ToXStr(1.5m), TypeCode.Decimal));
        }

        [Fact]
        public void BadDateIsReported()
        {
            Exception error = Assert.ThrowsAny<Exception>(() => XStrUtils.ToObject("31-02", TypeCode.DateTime));
            Assert.Contains("31-02", error.Message);
        }
    }
}
