/*
 * Reply shape parsed from the upload service's JSON; the transport sets http and requestId itself.
 */
using System;
using UnityEngine;

namespace Torrinex {
[Serializable]
public sealed class ReplayReply {
    public int http;
    public string status = "";
    public string url = "";
    public int retryAfter;     // HTTP 429's seconds
    public string error = "";
    public string reason = "";
    public int blockBytes;
    public string requestId = "";
}
}
