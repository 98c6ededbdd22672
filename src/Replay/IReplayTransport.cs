using System.Threading;
using System.Threading.Tasks;

namespace Torrinex
{
    /// <summary>The replay host as the uploader talks to it: declare a file, send its blocks and
    /// block list to the URL the declare answered with, then commit it.</summary>
    public interface IReplayTransport
    {
        Task<ReplayReply> Declare(string json, CancellationToken token);
        Task<ReplayReply> Commit(string sha256, CancellationToken token);
        /// <summary>201 when the block is stored; 403 when the URL has expired.</summary>
        Task<int> PutBlock(string url, string blockId, byte[] data, int count, CancellationToken token);
        /// <summary>201 when the blob is assembled; 400 to resend the blocks; 403 when the URL has expired.</summary>
        Task<int> PutBlockList(string url, string xml, CancellationToken token);
    }
}
