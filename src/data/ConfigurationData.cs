/*
 * Plain serializable records for a versioned configuration: a schema of named, typed, bounded
 * fields, schema-tagged value arrays, releases with payload and digest, a default-scheme record, a
 * release history, and request bodies for publishing, rolling back and restoring. None of the
 * types holds logic; each exposes public fields for field-based serializers to map by name.
 */
using System;

namespace Torrinex
{
    [Serializable]
    public sealed class ConfigurationField
    {
        public string name;
        public string type;
        public float min;
        public float max;
    }

    [Serializable]
    public sealed class ConfigurationSchema
    {
        public int schemaVersion;
        public int legacyFieldCount;
        public int[] checkpoints;
        public int[] cameraCheckpoints;
        /// <summary>
        /// The two field lists are separate arrays, each entry giving a name, a type string and a
        /// min–max range.
        /// </summary>
        public ConfigurationField[] fields;
        public ConfigurationField[] cameraFollowFields;
    }

    [Serializable]
    public sealed class ConfigurationValues
    {
        public int schemaVersion;
        public float[] values;
        public float[] cameraFollow;
    }

    [Serializable]
    public sealed class ConfigurationRelease
    {
        public int schemaVersion;
        public int version;
        public int activationRevision;
        public int latestVersion;
        public string payload;
        /// <summary>
        /// Held as text next to payload; these types neither compute nor compare it.
        /// </summary>
        public string sha256;
        public string publishedAt;
        public string publishedBy;
        public string note;
        public string defaultScheme;
    }

    [Serializable]
    public sealed class ConfigurationDefault
    {
        public string scheme;
        public int revision;
        public string updatedAt;
        public string updatedBy;
    }

    [Serializable]
    public sealed class ConfigurationHistory
    {
        public ConfigurationRelease[] releases;
    }

    [Serializable]
    public sealed class ConfigurationPublish
    {
        public int baseVersion;
        public int baseRevision;
        public string requestId;
        public string payload;
        public string note;
    }

    [Serializable]
    public sealed class ConfigurationRollback
    {
        public int baseVersion;
        /// <summary>
        /// Rollback is the only request without a baseRevision; publish and restore both send a
        /// base version and a base revision.
        /// </summary>
        public int rollbackVersion;
        public string requestId;
        public string note;
    }

    [Serializable]
    public sealed class ConfigurationRestore
    {
        public int baseVersion;
        public int baseRevision;
        public int restoreVersion;
        public string requestId;
        public string note;
    }
}
