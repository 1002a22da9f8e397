/*
 * Reads and writes the .EMU container and edits the XML entries it holds. Going outward,
 * ValidateForm checks a FormData, MakeEntry renders it as an <EMU> element, and InsertBeforeEmus
 * splices it into the document text. TextToBytes then encodes the text, and EmuCodec.Build wraps
 * it as an XOR-masked stored zlib stream behind an EMU! header. Going inward, Decode unmasks and
 * unpacks the stream, BytesToText picks UTF-8 or GBK, and ParseEntries splits the text into Entry
 * objects. The unrecognised markup an Entry keeps can be passed back to MakeEntry through
 * EntryMeta.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;

namespace EcBaseTool {
// ============================================================
//  数据模型
// ============================================================
class BaseItem   { public string Address = ""; public string Size = ""; }
/// <summary>
/// Tag is the child element's name, Bases its BASE rows in source order, and Other the trimmed text
/// left in it once the BASE tags are removed.
/// </summary>
class GroupItem  { public string Tag = ""; public List<BaseItem> Bases = new List<BaseItem>(); public string Other = ""; }
class AttrItem   { public string K = ""; public string V = ""; }
/// <summary>
/// Start and End are character offsets of the whole match in the parsed text, covering the leading
/// indent and any trailing newline, so Raw is exactly the text between them.
/// </summary>
class Entry {
    public int Start, End;
    public string Indent = "";
    public List<AttrItem> Attrs = new List<AttrItem>();
    public string Name = "", Check = "", Ver = "", Loadlib = "";
    public List<GroupItem> Groups = new List<GroupItem>();
    public string Extra = "";
    /// <summary>
    /// ParseEntries replaces this with the entry's own trailing newline, or with the document's
    /// newline style when the entry has none.
    /// </summary>
    public string Nl = "\r\n";
    public string Raw = "";
}
class FormData {
    public string Check = "";
    public string Name = "";
    public string Ver = "";
    public string Platform = "PS";
    public string Loadlib = "";
    /// <summary>
    /// Rows and RowGroups are parallel: MakeEntry and ValidateForm read RowGroups at each row's
    /// index, so it needs at least as many items as Rows.
    /// </summary>
    public List<BaseItem> Rows = new List<BaseItem>();
    public List<string> RowGroups = new List<string>(); // 每行一个机种标签
}
class EntryMeta {
    /// <summary>
    /// MakeEntry appends these after Name, CHECK, LoadLIB and Ver, in list order.
    /// </summary>
    public List<AttrItem> UnknownAttrs = new List<AttrItem>();
    /// <summary>
    /// Keys are case-insensitive, so MakeEntry's upper-cased lookup finds Other text stored under
    /// any spelling of the tag.
    /// </summary>
    public Dictionary<string, string> OtherByTag = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    public string Extra = "";
}

// ============================================================
//  .EMU 文件容器编解码
// ============================================================
static class Crc32Util {
    static readonly uint[] Table = BuildTable();
    /// <summary>
    /// Reflected CRC-32 table for polynomial 0xEDB88320: each byte value is shifted right eight
    /// times, XORing in the polynomial whenever the dropped bit is 1.
    /// </summary>
    static uint[] BuildTable() {
        uint[] t = new uint[256];
        for (uint n = 0; n < 256; n++) {
            uint c = n;
            for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : (c >> 1);
            t[n] = c;
        }
        return t;
    }
    public static uint Compute(byte[] b) { return Compute(b, 0, b.Length); }
    /// <summary>
    /// Starts from all ones and inverts the result; end is clamped to the array, so a count running
    /// past it stops at the last byte.
    /// </summary>
    public static uint Compute(byte[] b, int offset, int count) {
        uint c = 0xFFFFFFFFu;
        int end = offset + count; if (end > b.Length) end = b.Length;
        for (int i = offset; i < end; i++) c = Table[(int)((c ^ b[i]) & 0xFF)] ^ (c >> 8);
        return c ^ 0xFFFFFFFFu;
    }
    /// <summary>
    /// Adler-32: a sums the bytes plus one and s sums the running a, both modulo 65521. For bytes
    /// 01 02, a goes 2 then 4 and s goes 2 then 6, giving 0x00060004.
    /// </summary>
    public static uint Adler(byte[] b) {
        uint a = 1, s = 0;
        for (int i = 0; i < b.Length; i++) { a = (a + b[i]) % 65521; s = (s + a) % 65521; }
        return (s << 16) | a;
    }
    public static string Hex8(uint v) { return v.ToString("X8"); }
}

static class EmuCodec {
    // 最小 zlib 封装（仅存储型 deflate 块）
    public static byte[] ZlibStored(byte[] data) {
        MemoryStream ms = new MemoryStream(data.Length + 64);
        // 0x7801 is a multiple of 31, as the zlib header check requires; RoundTrip insists on
        // exactly these two bytes.
        ms.WriteByte(0x78); ms.WriteByte(0x01);
        int pos = 0;
        // Empty input still needs one final stored block, here of length 0 with complement 0xFFFF.
        if (data.Length == 0) ms.Write(new byte[] { 0x01, 0, 0, 0xFF, 0xFF }, 0, 5);
        while (pos < data.Length) {
            // A stored block carries at most 65535 bytes, so 70000 bytes become a non-final
            // 65535-byte block and a final 4465-byte block.
            int n = Math.Min(pos + 65535, data.Length) - pos;
            bool final = pos + n >= data.Length;
            ms.WriteByte((byte)(final ? 1 : 0));
            ms.WriteByte((byte)(n & 0xFF)); ms.WriteByte((byte)(n >> 8));
            ms.WriteByte((byte)(~n & 0xFF)); ms.WriteByte((byte)((~n >> 8) & 0xFF));
            ms.Write(data, pos, n);
            pos += n;
        }
        // The zlib trailer is big-endian, unlike the little-endian EMU! header fields.
        uint ad = Crc32Util.Adler(data);
        ms.WriteByte((byte)((ad >> 24) & 0xFF)); ms.WriteByte((byte)((ad >> 16) & 0xFF));
        ms.WriteByte((byte)((ad >> 8) & 0xFF)); ms.WriteByte((byte)(ad & 0xFF));
        return ms.ToArray();
    }

    // "EMU!" 头中的校验值：只对长度低 16 位所指的前部字节计算 CRC32
    static uint EcCrc(byte[] b) {
        // A 70000-byte core has low 16 bits 4464, so only its first 4464 bytes are covered. A low
        // half of 0, as at exactly 65536 bytes, means 0x10000, which is then clamped to the array.
        int len = b.Length & 0xFFFF;
        if (len == 0) len = 0x10000;
        if (len > b.Length) len = b.Length;
        return Crc32Util.Compute(b, 0, len);
    }

    // 生成 .EMU 全部字节
    public static byte[] Build(byte[] xml) {
        byte[] zs = ZlibStored(xml);
        // The CRC covers a core made of the XML length, the zlib length and the unmasked zlib
        // bytes, not the file itself; Decode rebuilds this same core to check it.
        byte[] core = new byte[8 + zs.Length];
        Write32(core, 0, (uint)xml.Length);
        Write32(core, 4, (uint)zs.Length);
        Buffer.BlockCopy(zs, 0, core, 8, zs.Length);
        uint crc = EcCrc(core);
        // Bits 8-15 of the CRC are the one-byte XOR key for the payload, so Decode recovers the
        // key from the header alone.
        byte key = (byte)((crc >> 8) & 0xFF);
        byte[] o = new byte[16 + zs.Length];
        o[0] = 0x45; o[1] = 0x4D; o[2] = 0x55; o[3] = 0x21; // "EMU!"
        Write32(o, 4, crc);
        // 0x21554D45 is "EMU!" read as a little-endian word. Decode never reads this word or the
        // one at offset 12.
        Write32(o, 8, ((uint)xml.Length ^ 0x21554D45) ^ crc);
        Write32(o, 12, ~((uint)zs.Length ^ crc));
        for (int i = 0; i < zs.Length; i++) o[16 + i] = (byte)(zs[i] ^ key);
        return o;
    }

    static void Write32(byte[] buf, int at, uint v) {
        buf[at] = (byte)(v & 0xFF); buf[at + 1] = (byte)((v >> 8) & 0xFF);
        buf[at + 2] = (byte)((v >> 16) & 0xFF); buf[at + 3] = (byte)((v >> 24) & 0xFF);
    }
    static uint Read32(byte[] b, int at) { return (uint)(b[at] | (b[at + 1] << 8) | (b[at + 2] << 16) | (b[at + 3] << 24)); }

    public static bool LooksLikeEmu(byte[] b) {
        return b.Length >= 4 && b[0] == 'E' && b[1] == 'M' && b[2] == 'U' && b[3] == '!';
    }

    public class Decoded {
        public byte[] Xml;
        public bool CrcOk;
        public bool AdOk;
        public string Note;
    }

    /// <summary>
    /// Throws on a missing magic, an input under 20 bytes, non-zlib data after unmasking, or broken
    /// stored-block framing. A checksum mismatch is only reported through CrcOk, AdOk and Note.
    /// </summary>
    public static Decoded Decode(byte[] emu) {
        if (emu.Length < 20 || !LooksLikeEmu(emu)) throw new Exception("不是有效的 .EMU 文件（缺少 EMU! 头）");
        uint headerCrc = Read32(emu, 4);
        byte key = (byte)((headerCrc >> 8) & 0xFF);
        byte[] z = new byte[emu.Length - 16];
        for (int i = 0; i < z.Length; i++) z[i] = (byte)(emu[16 + i] ^ key);
        if (z.Length < 7 || z[0] != 0x78) throw new Exception(".EMU 数据头异常（不是 zlib 流）");
        // 先按存储型 deflate 块直接读取；遇到压缩块时改用 DeflateStream
        List<byte[]> raw = new List<byte[]>();
        int p = 2, total = 0;
        bool needInflate = false;
        byte[] xml = null;
        // The reads stop before the last four bytes so the Adler trailer is never taken as block
        // data, and the loop ends after the block with BFINAL set.
        while (p < z.Length - 4) {
            int hdr = z[p++];
            int btype = (hdr >> 1) & 3;
            // Once any block is not stored, the blocks collected so far are discarded and the
            // whole stream is decoded again by DeflateStream.
            if (btype != 0) { needInflate = true; break; }
            if (p + 4 > z.Length - 4) throw new Exception(".EMU 数据块不完整");
            int len = z[p] | (z[p + 1] << 8);
            int nlen = z[p + 2] | (z[p + 3] << 8);
            if (((~len) & 0xFFFF) != nlen) throw new Exception(".EMU 数据块校验不符");
            p += 4;
            if (p + len > z.Length - 4) throw new Exception(".EMU 数据块长度超出");
            byte[] blk = new byte[len];
            Buffer.BlockCopy(z, p, blk, 0, len);
            raw.Add(blk);
            total += len; p += len;
            if ((hdr & 1) != 0) break;
        }
        if (needInflate) {
            // 动态/固定哈夫曼块：借助 .NET 自带的 DeflateStream 解码
            using (DeflateStream ds = new DeflateStream(new MemoryStream(z, 2, z.Length - 6), CompressionMode.Decompress)) {
                using (MemoryStream ms = new MemoryStream()) {
                    byte[] tmp = new byte[8192]; int n;
                    while ((n = ds.Read(tmp, 0, tmp.Length)) > 0) ms.Write(tmp, 0, n);
                    xml = ms.ToArray();
                }
            }
        } else {
            xml = new byte[total];
            int w = 0;
            foreach (byte[] blk in raw) { Buffer.BlockCopy(blk, 0, xml, w, blk.Length); w += blk.Length; }
        }
        uint adlerGot = ((uint)z[z.Length - 4] << 24) | ((uint)z[z.Length - 3] << 16) | ((uint)z[z.Length - 2] << 8) | z[z.Length - 1];
        bool ad = Crc32Util.Adler(xml) == adlerGot;
        // The core is rebuilt from the decoded XML length and the unmasked stream, so the header
        // CRC matches only if both lengths and the stream agree with Build's output.
        byte[] core = new byte[8 + z.Length];
        Write32(core, 0, (uint)xml.Length);
        Write32(core, 4, (uint)z.Length);
        Buffer.BlockCopy(z, 0, core, 8, z.Length);
        bool crc = EcCrc(core) == headerCrc;
        return new Decoded {
            Xml = xml, CrcOk = crc, AdOk = ad,
            Note = (crc ? "CRC 通过" : "CRC 不符") + " / " + (ad ? "Adler 通过" : "Adler 不符")
        };
    }

    // 检查 EMU 包是否全由存储型块组成、内容与 xml 完全一致且 Adler 校验值相符
    public static bool RoundTrip(byte[] emu, byte[] xml) {
        try {
            if (emu.Length < 20 || !LooksLikeEmu(emu)) return false;
            // Unlike Decode, this never compares the header CRC; it only proves the stream is a
            // stored-only zlib copy of xml.
            byte key = (byte)((Read32(emu, 4) >> 8) & 0xFF);
            byte[] z = new byte[emu.Length - 16];
            for (int i = 0; i < z.Length; i++) z[i] = (byte)(emu[16 + i] ^ key);
            // 11 bytes is the smallest such stream: a 2-byte header, one 5-byte block header and
            // the 4-byte trailer, as ZlibStored writes for empty input.
            if (z.Length < 11 || z[0] != 0x78 || z[1] != 0x01) return false;
            int p = 2, w = 0;
            while (p < z.Length - 4) {
                int hdr = z[p++];
                if (((hdr >> 1) & 3) != 0) return false;
                if (p + 4 > z.Length - 4) return false;
                int len = z[p] | (z[p + 1] << 8);
                if (((~len) & 0xFFFF) != (z[p + 2] | (z[p + 3] << 8))) return false;
                p += 4;
                if (p + len > z.Length - 4 || w + len > xml.Length) return false;
                for (int i = 0; i < len; i++) if (z[p + i] != xml[w + i]) return false;
                w += len; p += len;
                if ((hdr & 1) != 0) break;
            }
            // Every byte of xml must be matched and the last block must end exactly where the
            // trailer starts, so surplus blocks or padding fail.
            if (w != xml.Length || p != z.Length - 4) return false;
            uint adl = ((uint)z[z.Length - 4] << 24) | ((uint)z[z.Length - 3] << 16) | ((uint)z[z.Length - 2] << 8) | z[z.Length - 1];
            return Crc32Util.Adler(xml) == adl;
        } catch {
            return false;
        }
    }
}

// ============================================================
//  编码/解码（严格 UTF-8 → 解不出时按 GBK）
// ============================================================
static class TextCodec {
    /// <summary>
    /// Uses code page 936, throwing on unencodable characters and substituting on undecodable
    /// bytes; if the code page cannot be obtained, Encoding.Default is used.
    /// </summary>
    public static Encoding Gbk { get { try { return Encoding.GetEncoding(936, EncoderFallback.ExceptionFallback, DecoderFallback.ReplacementFallback); } catch { return Encoding.Default; } } }
    public class Decoded { public string Text; public bool Gbk; }
    /// <summary>
    /// Strict UTF-8 throws on the first invalid sequence, which is what triggers the GBK decode;
    /// the Gbk flag records which decoder was used.
    /// </summary>
    public static Decoded BytesToText(byte[] bytes) {
        try {
            UTF8Encoding strict = new UTF8Encoding(false, true);
            return new Decoded { Text = strict.GetString(bytes), Gbk = false };
        } catch {
            return new Decoded { Text = Gbk.GetString(bytes), Gbk = true };
        }
    }
    /// <summary>
    /// The output is ASCII when every character is at most 127, otherwise UTF-8 without a BOM. So
    /// text read as GBK that holds non-ASCII characters is written as UTF-8.
    /// </summary>
    public static byte[] TextToBytes(string text) {
        bool ascii = true;
        for (int i = 0; i < text.Length; i++) if (text[i] > 127) { ascii = false; break; }
        if (!ascii) return new UTF8Encoding(false).GetBytes(text);
        return Encoding.ASCII.GetBytes(text);
    }
}

// ============================================================
//  XML 解析/生成（EMU 条目）
// ============================================================
static class EcXml {
    /// <summary>
    /// &amp; is replaced first so the ampersands added by the later replacements are not escaped
    /// again; a&lt;b&amp;c becomes a&amp;lt;b&amp;amp;c.
    /// </summary>
    public static string Esc(string s) {
        return s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&apos;");
    }

    public static List<Entry> ParseEntries(string text) {
        List<Entry> list = new List<Entry>();
        if (string.IsNullOrEmpty(text)) return list;
        // 匹配每个 EMU 块
        Regex emuRx = new Regex(@"([ \t]*)<EMU\b([^>]*)>([\s\S]*?)</EMU>(\r?\n)?", RegexOptions.IgnoreCase);
        // Only double-quoted values are captured.
        Regex attrRx = new Regex(@"([A-Za-z_][\w:.\-]*)\s*=\s*""([^""]*)""");
        // A group is a child element whose open tag has no attributes and whose close tag repeats
        // the name through \1. BASE tags have attributes, so they are never taken as groups.
        Regex groupRx = new Regex(@"[ \t]*<([A-Za-z0-9_][\w:.\-]*)\s*>([\s\S]*?)</\1\s*>", RegexOptions.IgnoreCase);
        Regex baseRx = new Regex(@"<BASE\b([^>]*?)/?>\s*(?:</BASE\s*>)?", RegexOptions.IgnoreCase);
        Regex addrRx = new Regex(@"\bAddress\s*=\s*""([^""]*)""", RegexOptions.IgnoreCase);
        Regex sizeRx = new Regex(@"\bSIZE\s*=\s*""([^""]*)""", RegexOptions.IgnoreCase);
        string dnl = text.Contains("\r\n") ? "\r\n" : "\n";
        // The lazy inner match ends each entry at the first </EMU> after its start.
        foreach (Match m in emuRx.Matches(text)) {
            Entry e = new Entry { Start = m.Index, End = m.Index + m.Length, Indent = m.Groups[1].Value, Raw = m.Value };
            e.Nl = m.Groups[4].Success && m.Groups[4].Value.Length > 0 ? m.Groups[4].Value : dnl;
            foreach (Match a in attrRx.Matches(m.Groups[2].Value)) e.Attrs.Add(new AttrItem { K = a.Groups[1].Value, V = a.Groups[2].Value });
            foreach (AttrItem a in e.Attrs) {
                string k = a.K.ToUpperInvariant();
                // Keys compare case-insensitively, and a later duplicate overwrites an earlier
                // one.
                if (k == "NAME") e.Name = a.V; else if (k == "CHECK") e.Check = a.V;
                else if (k == "VER") e.Ver = a.V; else if (k == "LOADLIB") e.Loadlib = a.V;
            }
            string inner = m.Groups[3].Value;
            List<string> leftover = new List<string>();
            int ip = 0;
            foreach (Match gm in groupRx.Matches(inner)) {
                // Text between groups is collected so stray markup inside the entry survives as
                // Extra; whitespace-only pieces are dropped below.
                if (gm.Index > ip) leftover.Add(inner.Substring(ip, gm.Index - ip));
                GroupItem g = new GroupItem { Tag = gm.Groups[1].Value };
                string gin = gm.Groups[2].Value;
                // 识别 BASE 自闭合/开闭合两种写法
                foreach (Match bm in baseRx.Matches(gin)) {
                    Match am = addrRx.Match(bm.Groups[1].Value);
                    Match sm = sizeRx.Match(bm.Groups[1].Value);
                    g.Bases.Add(new BaseItem { Address = am.Success ? am.Groups[1].Value : "", Size = sm.Success ? sm.Groups[1].Value : "" });
                }
                g.Other = baseRx.Replace(gin, "").Trim();
                e.Groups.Add(g);
                ip = gm.Index + gm.Length;
            }
            if (ip < inner.Length) leftover.Add(inner.Substring(ip));
            List<string> extraKept = new List<string>();
            foreach (string l in leftover) if (l.Trim().Length > 0) extraKept.Add(l);
            e.Extra = string.Concat(extraKept);
            list.Add(e);
        }
        return list;
    }

    // 生成一个 EMU 条目
    public static string MakeEntry(FormData f, string indent, string nl, EntryMeta meta) {
        // Rows are bucketed by tag in first-appearance order. Rows tagged X, Y, X give X with rows
        // 0 and 2, then Y with row 1.
        List<string> order = new List<string>();
        Dictionary<string, List<int>> byTag = new Dictionary<string, List<int>>();
        for (int i = 0; i < f.Rows.Count; i++) {
            string tag = f.RowGroups[i];
            if (!byTag.ContainsKey(tag)) { byTag[tag] = new List<int>(); order.Add(tag); }
            byTag[tag].Add(i);
        }
        StringBuilder sb = new StringBuilder();
        // CHECK is written unescaped and relies on ValidateForm's eight-hex-digit rule.
        string head = " Name=\"" + Esc(f.Name) + "\" CHECK=\"" + f.Check + "\"";
        if (!string.IsNullOrEmpty(f.Loadlib)) head += " LoadLIB=\"" + Esc(f.Loadlib) + "\"";
        head += " Ver=\"" + Esc(f.Ver) + "\"";
        if (meta != null) foreach (AttrItem a in meta.UnknownAttrs) head += " " + a.K + "=\"" + Esc(a.V) + "\"";
        sb.Append(indent).Append("<EMU").Append(head).Append(">").Append(nl);
        foreach (string tag in order) {
            sb.Append(indent).Append('\t').Append('<').Append(tag).Append('>').Append(nl);
            foreach (int r in byTag[tag]) {
                // BASE 统一写成 <BASE ...></BASE> 形式
                string size = f.Rows[r].Size;
                // 0x1ffc is written as SIZE="1FFC".
                if (size.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) size = size.Substring(2);
                sb.Append(indent).Append("\t\t<BASE Address=\"").Append(Esc(f.Rows[r].Address)).Append("\" SIZE=\"").Append(Esc(size.ToUpperInvariant())).Append("\"></BASE>").Append(nl);
            }
            string other = null;
            // Other text is emitted only for tags that still have rows, because the loop runs over
            // row tags.
            if (meta != null) meta.OtherByTag.TryGetValue(tag.ToUpperInvariant(), out other);
            if (!string.IsNullOrEmpty(other)) sb.Append(other).Append(nl);
            sb.Append(indent).Append("\t</").Append(tag).Append('>').Append(nl);
        }
        // One trailing newline is stripped before nl is appended, so no blank line follows Extra.
        if (meta != null && !string.IsNullOrEmpty(meta.Extra)) sb.Append(Regex.Replace(meta.Extra, @"\r?\n$", "")).Append(nl);
        sb.Append(indent).Append("</EMU>").Append(nl);
        return sb.ToString();
    }

    /// <summary>
    /// Loadlib and Platform are ignored, so a form holding only those counts as empty.
    /// </summary>
    public static bool FormIsEmpty(FormData f) { return f.Check.Length == 0 && f.Name.Length == 0 && f.Ver.Length == 0 && f.Rows.Count == 0; }

    /// <summary>
    /// Throws on the first broken rule. CHECK must be eight uppercase hex digits. Name, Ver and at
    /// least one row are required, and each row needs an Address, a word-character tag and a hex
    /// SIZE, optionally prefixed 0x.
    /// </summary>
    public static void ValidateForm(FormData f) {
        if (!Regex.IsMatch(f.Check, "^[0-9A-F]{8}$")) throw new Exception("CHECK 需要 8 位十六进制（选 exe 可自动计算）");
        if (f.Name.Length == 0) throw new Exception("请填写 Name");
        if (f.Ver.Length == 0) throw new Exception("请填写 Ver");
        if (f.Rows.Count == 0) throw new Exception("至少填写一条基地址");
        for (int i = 0; i < f.Rows.Count; i++) {
            if (f.Rows[i].Address.Length == 0) throw new Exception("有 Address 为空");
            if (!Regex.IsMatch(f.RowGroups[i], @"^[A-Za-z0-9_]+$")) throw new Exception("机种标签只能是字母、数字或下划线");
            string s = f.Rows[i].Size;
            if (s.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) s = s.Substring(2);
            if (!Regex.IsMatch(s, @"^[0-9A-Fa-f]+$")) throw new Exception("SIZE 需要是十六进制数字，例如 200000");
        }
    }

    // 在 </EMUS> 结束标记之前插入新条目，换行符与原文一致
    public static string InsertBeforeEmus(string src, string entry) {
        // The first </EMUS> that starts a line is used. The entry goes right after the newline
        // before it, so the closing tag keeps its indentation below the entry.
        Match m = Regex.Match(src, @"(\r?\n)[ \t]*</EMUS>", RegexOptions.IgnoreCase);
        if (!m.Success) return src;
        string nlTag = m.Groups[1].Value;
        int at = m.Index + nlTag.Length;
        // CRLF in the entry becomes the newline found before </EMUS>, for example \n in
        // EmptyTemplate.
        string ent = entry.Replace("\r\n", nlTag);
        return src.Substring(0, at) + ent + src.Substring(at);
    }

    /// <summary>
    /// Uses LF line endings, so InsertBeforeEmus converts CRLF entries to LF when inserting into
    /// it.
    /// </summary>
    public static readonly string EmptyTemplate =
        "<?xml version=\"1.0\"?>\n<EMUCHEATE>\n\t<EMUS>\n\t</EMUS>\n</EMUCHEATE>";
}

} // namespace EcBaseTool
