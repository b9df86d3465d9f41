using System;
using System.Collections.Generic;
using System.Text;
using Xunit;

namespace TaldeVan.Tests
{
    public class JsonTests
    {
        [Fact]
        public void SoGiuNguyenChuKhiGhiLai()
        {
            // The numbers 1.50, 1e3, -0 and a 20-digit integer must be written back exactly as
            // spelled, so parsing keeps their original text.
            var t = "{\"b\":1.50,\"a\":[1e3,-0,12345678901234567890],\"c\":\"x\\u00e9\\n\",\"d\":null,\"e\":true}";
            var o = (JObj)Json.Parse(t);
            Assert.Equal(t.Replace("\\u00e9", "é"), Json.Dump(o));
            Assert.IsType<JNum>(o["b"]);
            Assert.Equal(5, o.Count);
        }

        [Fact]
        public void DangChuanXepKhoa()
        {
            var o = new JObj { ["z"] = 1, ["a"] = new JObj { ["y"] = true, ["B"] = "x" }, ["m"] = new List<object> { 2L, 0.5 } };
            // Sorting is ordinal, so uppercase "B" comes before "y" in the nested object.
            Assert.Equal("{\"a\":{\"B\":\"x\",\"y\":true},\"m\":[2,0.5],\"z\":1}", Json.Dump(o, true));
            Assert.Equal("{\"z\":1,\"a\":{\"y\":true,\"B\":\"x\"},\"m\":[2,0.5]}", Json.Dump(o, false));
        }

        [Theory]
        [InlineData("{\"a\":1,}")]
        [InlineData("{\"a\" 1}")]
        [InlineData("[01]")]
        [InlineData("\"mở")]
        [InlineData("{} x")]
        public void ChuSaiNemFormatException(string t)
        {
            // The five inputs are a trailing comma, a missing colon, a leading zero, an
            // unterminated string and extra text after the value.
            Assert.Throws<FormatException>(() => Json.Parse(t));
            Assert.Null(Json.TryParse(t));
        }

        [Fact]
        public void KyHopLeTheoKhoaTrongClientJson()
        {
            Chung.Moi(new JObj { ["khoa_ky"] = Stubs.NguonMau.KhoaCongKhai });
            var l = (JObj)Json.Parse("{\"luc\":1700000000,\"dinh_dang\":2,\"index\":{\"ten\":\"index.solvono\",\"co\":10,\"b2\":\"ab\"}}");
            Stubs.NguonMau.Ky(l);
            // Re-parsing the pretty-printed copy shows that the check does not depend on the
            // whitespace of the signed text.
            l = (JObj)Json.Parse(Json.DumpPretty(l, 2));
            string why;
            Assert.True(Updater.KyHopLe(l, out why));
            l.Obj("index")["co"] = 11;
            Assert.False(Updater.KyHopLe(l, out why));
            Assert.Equal("sai chữ ký", why);
            l.Remove("ky");
            Assert.False(Updater.KyHopLe(l, out why));
            Assert.Equal("thiếu chữ ký", why);
        }
    }
}
