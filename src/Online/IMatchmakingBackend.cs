using System.Threading.Tasks;

namespace Torrinex
{
    /// <summary>One matchmaking or lobby request and its typed answer.</summary>
    public interface IMatchmakingBackend
    {
        Task<T> Request<T>(object request);
    }
}
