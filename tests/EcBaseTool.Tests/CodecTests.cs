using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using Xunit;

namespace EcBaseTool.Tests
{
    public class EmuCodecTests
    {
        static readonly byte[] Xml = Encoding.UTF8.GetBytes(JobTests.Three);

        [Fact]
        public void BuildThenDecodeGivesTheXmlBackWithBothChecks()
        {
            EmuCodec.Decoded d = EmuCodec.Decode(EmuCodec.Build(Xml));
            Assert.Equal(Xml, d.Xml);
            Assert.True(d.CrcOk && d.AdOk);
        }

        [Fact]
        public void DecodesACompressedDeflateBlock()
        {
            var z = new MemoryStream();
            z.WriteByte(0x78); z.WriteByte(0x9C);
            using (var ds = new DeflateStream(z, CompressionMode.Compress, true)) ds.Write(Xml, 0, Xml.Length);
            uint ad = Crc32Util.Adler(Xml);
            z.Write(new[] { (byte)(ad >> 24), (byte)(ad >> 16), (byte)(ad >> 8), (byte)ad }, 0, 4);
            var emu = new List<byte>(Encoding.ASCII.GetBytes("EMU!"));
            emu.AddRange(new byte[12]);          // CRC 0：异或密钥为 0，载荷原样
            emu.AddRange(z.ToArray());
            EmuCodec.Decoded d = EmuCodec.Decode(emu.ToArray());
            Assert.Equal(Xml, d.Xml);
            Assert.True(d.AdOk);
        }

        [Fact]
        public void AChangedHeaderCrcIsReportedNotThrown()
        {
            byte[] emu = EmuCodec.Build(Xml);
            emu[4] ^= 0xFF;                      // CRC 低字节；密钥取自第二字节，解扰不受影响
            EmuCodec.Decoded d = EmuCodec.Decode(emu);
            Assert.False(d.CrcOk);
            Assert.True(d.AdOk);
            Assert.Equal(Xml, d.Xml);
        }

        [Fact]
        public void InputWithoutTheMagicIsRefused()
        {
            Assert.Throws<Exception>(() => EmuCodec.Decode(Xml));
        }

        [Fact]
        public void RoundTripIsFalseForATamperedPayload()
        {
            byte[] emu = EmuCodec.Build(Xml);
            Assert.True(EmuCodec.RoundTrip(emu, Xml));
            emu[40] ^= 1;
            Assert.False(EmuCodec.RoundTrip(emu, Xml));
        }
    }

    public class TextCodecTests
    {
        [Fact]
        public void ReadsStrictUtf8ElseGbk()
        {
            TextCodec.Decoded u = TextCodec.BytesToText(Encoding.UTF8.GetBytes("模拟器"));
            Assert.False(u.Gbk);
            Assert.Equal("模拟器", u.Text);
            TextCodec.Decoded g = TextCodec.BytesToText(TextCodec.Gbk.GetBytes("模拟器"));
            Assert.True(g.Gbk);
            Assert.Equal("模拟器", g.Text);
        }

        [Fact]
        public void WritesAsciiAsAsciiAndOtherTextAsUtf8WithoutBom()
        {
            Assert.Equal(new byte[] { 0x61, 0x0D, 0x0A }, TextCodec.TextToBytes("a\r\n"));
            Assert.Equal(new byte[] { 0x61, 0xE6, 0xA8, 0xA1 }, TextCodec.TextToBytes("a模"));
        }
    }

    public class EcXmlTests
    {
        [Fact]
        public void ParseEntriesReadsBothBaseFormsRepeatedTagsAndKeepsExtra()
        {
            string t = "<EMUS>\n  <EMU Name=\"A\" CHECK=\"01020304\" Ver=\"1\" LoadLIB=\"x.dll\" Author=\"me\">\n" +
                "<PS><BASE Address=\"[+1]\" SIZE=\"10\"/></PS>\n<!-- c -->\n<PS><BASE Address=\"[+2]\" SIZE=\"20\"></BASE><NOTE/></PS>\n" +
                "  </EMU>\n</EMUS>";
            Entry e = Assert.Single(EcXml.ParseEntries(t));
            Assert.Equal(new[] { "A", "01020304", "1", "x.dll", "  " }, new[] { e.Name, e.Check, e.Ver, e.Loadlib, e.Indent });
            Assert.Equal(5, e.Attrs.Count);
            Assert.Equal(2, e.Groups.Count);
            Assert.Equal("PS", e.Groups[1].Tag);
            Assert.Equal("[+1]/10", e.Groups[0].Bases[0].Address + "/" + e.Groups[0].Bases[0].Size);
            Assert.Equal("[+2]/20", e.Groups[1].Bases[0].Address + "/" + e.Groups[1].Bases[0].Size);
            Assert.Equal("<NOTE/>", e.Groups[1].Other);
            Assert.Equal("\n<!-- c -->\n", e.Extra);
            Assert.Equal(t.IndexOf("  <EMU"), e.Start);
            Assert.Equal(t.IndexOf("</EMUS>"), e.End);
        }

        [Fact]
        public void MakeEntryWritesSizeUpperCaseWithoutPrefixAndKeepsUnknownContent()
        {
            var f = new FormData { Check = "0A0B0C0D", Name = "N", Ver = "1" };
            foreach (string[] r in new[] { new[] { "[+1]", "0x1f0000", "ps" }, new[] { "[+2]", "a", "GBA" }, new[] { "[+3]", "b", "ps" } })
            { f.Rows.Add(new BaseItem { Address = r[0], Size = r[1] }); f.RowGroups.Add(r[2]); }
            var meta = new EntryMeta { Extra = "<!-- c -->\n" };
            meta.UnknownAttrs.Add(new AttrItem { K = "Author", V = "a&b" });
            meta.OtherByTag["PS"] = "<NOTE/>";
            Assert.Equal(
                "<EMU Name=\"N\" CHECK=\"0A0B0C0D\" Ver=\"1\" Author=\"a&amp;b\">\n" +
                "\t<ps>\n\t\t<BASE Address=\"[+1]\" SIZE=\"1F0000\"></BASE>\n\t\t<BASE Address=\"[+3]\" SIZE=\"B\"></BASE>\n<NOTE/>\n\t</ps>\n" +
                "\t<GBA>\n\t\t<BASE Address=\"[+2]\" SIZE=\"A\"></BASE>\n\t</GBA>\n<!-- c -->\n</EMU>\n",
                EcXml.MakeEntry(f, "", "\n", meta));
            f.Loadlib = "x.dll";
            Assert.StartsWith("<EMU Name=\"N\" CHECK=\"0A0B0C0D\" LoadLIB=\"x.dll\" Ver=\"1\">", EcXml.MakeEntry(f, "", "\n", null));
        }

        [Theory]
        [InlineData("0040ab12", "N", "1", "[+1]", "10", "PS", "CHECK")]
        [InlineData("0040AB1", "N", "1", "[+1]", "10", "PS", "CHECK")]
        [InlineData("0040AB12", "", "1", "[+1]", "10", "PS", "Name")]
        [InlineData("0040AB12", "N", "", "[+1]", "10", "PS", "Ver")]
        [InlineData("0040AB12", "N", "1", null, "10", "PS", "至少")]
        [InlineData("0040AB12", "N", "1", "", "10", "PS", "Address")]
        [InlineData("0040AB12", "N", "1", "[+1]", "10", "P-S", "机种")]
        [InlineData("0040AB12", "N", "1", "[+1]", "0xZ1", "PS", "SIZE")]
        public void ValidateFormRefuses(string check, string name, string ver, string addr, string size, string tag, string says)
        {
            var f = new FormData { Check = check, Name = name, Ver = ver };
            if (addr != null) { f.Rows.Add(new BaseItem { Address = addr, Size = size }); f.RowGroups.Add(tag); }
            Assert.Contains(says, Assert.Throws<Exception>(() => EcXml.ValidateForm(f)).Message);
        }

        [Fact]
        public void InsertBeforeEmusKeepsTheFileNewlines()
        {
            Assert.Equal("<EMUS>\r\n<E/>\r\n  </EMUS>", EcXml.InsertBeforeEmus("<EMUS>\r\n  </EMUS>", "<E/>\r\n"));
            Assert.Equal("<EMUS>\n<E/>\n</emus>", EcXml.InsertBeforeEmus("<EMUS>\n</emus>", "<E/>\r\n"));
            Assert.Equal("<EMUS></EMUS>", EcXml.InsertBeforeEmus("<EMUS></EMUS>", "<E/>\r\n"));
        }
    }
}
