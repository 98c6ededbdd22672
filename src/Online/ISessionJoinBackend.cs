using System.Collections.Generic;
using System.Threading.Tasks;

namespace Torrinex
{
    /// <summary>The session service as SessionJoinRecovery uses it: join, list joined ids,
    /// read a membership, reconnect, and discard a late result.</summary>
    internal interface ISessionJoinBackend<T>
    {
        Task<T> Join();
        Task<List<string>> JoinedIds();
        Task<SessionJoinMembership> Read(string id);
        Task<T> Reconnect(string id);
        Task Discard(T value);
    }
}
