// The table's data ships in the assembly as caa/eei.tsv (index, name, offset, text); each string is laid out at its
// accessor's offset, as the accessors read it. tools/eei-table.py keeps the offsets and the accessors in step.
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace caa
{
    internal partial class eei
    {
        static eei()
        {
            var rows = new List<(int index, int offset, byte[] bytes)>();
            int size = 0, count = 0;
            using (var reader = new StreamReader(typeof(eei).Assembly.GetManifestResourceStream("caa.eei.tsv"), Encoding.UTF8))
            {
                reader.ReadLine();
                for (string line; (line = reader.ReadLine()) != null;)
                {
                    if (line.Length == 0) continue;
                    var parts = line.Split('\t', 4);
                    var bytes = Encoding.UTF8.GetBytes(Unescape(parts[3]));
                    var row = (int.Parse(parts[0]), int.Parse(parts[2]), bytes);
                    rows.Add(row);
                    size = System.Math.Max(size, row.Item2 + bytes.Length);
                    count = System.Math.Max(count, row.Item1 + 1);
                }
            }
            qya = new byte[size];
            qyb = new string[count];
            foreach (var (_, offset, bytes) in rows) bytes.CopyTo(qya, offset);
        }

        static string Unescape(string text)
        {
            if (text.IndexOf('\\') < 0) return text;
            var sb = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c == '\\' && i + 1 < text.Length)
                {
                    char n = text[++i];
                    sb.Append(n == 'n' ? '\n' : n == 't' ? '\t' : n == 'r' ? '\r' : n);
                }
                else sb.Append(c);
            }
            return sb.ToString();
        }

        internal static string qyc(int index, int offset, int length) => Decode(index, offset, length);
    }
}
