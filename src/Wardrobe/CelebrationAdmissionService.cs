using System.Threading;
using System.Threading.Tasks;

namespace Torrinex
{
    /// <summary>The server that admits an imported victory celebration: it issues a signed permission and resolves one.</summary>
    internal interface ICelebrationAdmission
    {
        Task<CelebrationPermission> Issue(CelebrationPermission request, CancellationToken cancel);
        Task<CelebrationPermission> Resolve(CelebrationPermission request, CancellationToken cancel);
    }

    /// <summary>What the player is told when a celebration cannot be admitted.</summary>
    internal static class CelebrationMission
    {
        public const string Unavailable = "That celebration is not available right now.";
    }
}
