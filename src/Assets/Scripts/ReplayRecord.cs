/*
 * Serializable records of replay upload progress: a versioned state holding one entry per file
 * plus files skipped with a reason. An entry tracks the file's size, modified ticks, hash, upload
 * state (new entries start Waiting), retry timing and block progress.
 */
using System;
using System.Collections.Generic;

namespace Torrinex {
[Serializable]
internal sealed class ReplayUploadState {
    public int version = 1;
    public List<ReplayUploadEntry> entries = new List<ReplayUploadEntry>();
    public List<ReplaySkip> skipped = new List<ReplaySkip>();
}

[Serializable]
public sealed class ReplayUploadEntry {
    public string file = "";
    public long bytes;
    public long modifiedTicks;
    public string sha256 = "";
    public string record = "";
    public string fingerprint = "";
    public string state = ReplayUploadQueue.Waiting;
    public int attempts;
    public long retryAtTicks;
    public string note = "";
    public int blocksSent;
    public int blockBytes;
    public bool backfill;
}

[Serializable]
public sealed class ReplaySkip {
    public string file = "";
    public string reason = "";
}
}
