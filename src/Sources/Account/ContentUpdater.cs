/*
 * Serializable data shapes for a content package: its hash, format, minimum client string and its
 * list of files.
 */
using System;
using System.Security.Cryptography;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using PlayFab;

namespace Torrinex
{
    [Serializable] public sealed class ContentPackage
    {
        public string packageHash;
        public string format;
        public string minClient;
        public ContentFile[] files;
    }
    /// <summary>
    /// One entry per file: name, URL, SHA-256 string and byte count.
    /// </summary>
    [Serializable] public sealed class ContentFile
    {
        public string name;
        public string url;
        public string sha256;
        public int bytes;
    }
}
