using System;
using System.Collections.Generic;

namespace Torrinex
{
    /// <summary>How a cloud value reconciles with the device's own value.</summary>
    public readonly struct CloudKey
    {
        public readonly string key;
        public readonly CloudKind kind;
        public readonly CloudMerge merge;
        public CloudKey(string key, CloudKind kind, CloudMerge merge)
        {
            this.key = key; this.kind = kind; this.merge = merge;
        }
    }

    /// <summary>One serialized value. Exactly one payload slot is meaningful, chosen by kind.</summary>
    [Serializable]
    public sealed class CloudEntry
    {
        public string key;
        /// <summary>
        /// A plain int selects whether text or number carries the value. Unlike CloudKey, there is
        /// no CloudKind here.
        /// </summary>
        public int kind;
        public string text;
        public float number;
    }

    /// <summary>The versioned settings document. Field names are the on-the-wire contract.</summary>
    [Serializable]
    public sealed class CloudSettingsBlob
    {
        /// <summary>
        /// New documents start at schema 1 with rev 0 and empty strings, so none of these fields
        /// starts out null.
        /// </summary>
        public int schema = 1;
        public int rev;
        public string updatedAtUtc = "";
        public string device = "";
        public string account = "";
        public List<CloudEntry> entries = new List<CloudEntry>();
    }

    [Serializable]
    public sealed class CloudLabDraft
    {
        public string scheme;
        public string physics;
        public string time;
    }

    /// <summary>
    /// The separate physics-lab document, kept apart from <see cref="CloudSettingsBlob"/>.
    /// </summary>
    [Serializable]
    public sealed class CloudLabBlob
    {
        /// <summary>
        /// Versioned on its own, so the lab document's schema can change without touching the
        /// settings document.
        /// </summary>
        public int schema = 1;
        public List<CloudLabDraft> drafts = new List<CloudLabDraft>();
    }
}
