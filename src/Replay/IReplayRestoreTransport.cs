using System;
using System.Threading;
using System.Threading.Tasks;

namespace Torrinex
{
    /// <summary>The replay host as the restorer talks to it: page through the account's library,
    /// ask for one match, and download it into a partial file from an offset.</summary>
    public interface IReplayRestoreTransport
    {
        Task<RestoreLibraryReply> Library(string cursor, CancellationToken token);
        Task<RestoreReply> Restore(string matchId, string sha256, CancellationToken token);
        Task<RestoreDownload> Download(string url, string partial, long offset, Action<long> progress, CancellationToken token);
    }
}
