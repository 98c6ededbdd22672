// A plain stand-in for the missing hidden-string routine of caa.eei: the table's text is not in the project and is
// not decoded. Every index holds one fixed placeholder, so Decode is never reached, and qyc returns the same text.
namespace caa
{
    internal partial class eei
    {
        internal const string Placeholder = "(hidden)";

        static eei()
        {
            qyb = new string[15780];
            System.Array.Fill(qyb, Placeholder);
        }

        internal static string qyc(int index, int offset, int length) => Placeholder;
    }
}
