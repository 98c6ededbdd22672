namespace Torrinex
{
    /// <summary>How a ranged download ended: the HTTP code (200/206 kept, 403 asks for a fresh URL,
    /// 0 for no answer) and the partial file's length afterwards.</summary>
    public sealed class RestoreDownload
    {
        public int http;
        public long length;
    }
}
