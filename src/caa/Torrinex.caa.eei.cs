// The caa.eei table as the files in namespace Torrinex reach it (Torrinex.caa.eei.X()): the same accessors.
namespace Torrinex.caa
{
    internal class eei : global::caa.eei { }
}
