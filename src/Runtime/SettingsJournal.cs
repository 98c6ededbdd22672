/*
 * Holds serializable settings snapshots in a versioned journal list, and compares whether two
 * snapshots describe the same setup.
 */
namespace Torrinex{
[System.Serializable]
public sealed class SettingsSnapshot{public string id,time,scheme,note,account,physics,camera;public string[]keyboard,pad;public int secondPlayer,configurationVersion;
/// <summary>
/// Ignores id, time, note, account and configurationVersion, and treats null key arrays as empty.
/// </summary>
public bool SameSetup(SettingsSnapshot other){return other!=null&&scheme==other.scheme&&physics==other.physics&&camera==other.camera&&secondPlayer==other.secondPlayer&&string.Join(caa.eei.Ej(),keyboard??System.Array.Empty<string>())==string.Join(caa.eei.Ej(),other.keyboard??System.Array.Empty<string>())&&string.Join(caa.eei.Ej(),pad??System.Array.Empty<string>())==string.Join(caa.eei.Ej(),other.pad??System.Array.Empty<string>());}}
[System.Serializable]internal sealed class SettingsJournal{public int version=1;public System.Collections.Generic.List<SettingsSnapshot>entries=new System.Collections.Generic.List<SettingsSnapshot>();}
}
