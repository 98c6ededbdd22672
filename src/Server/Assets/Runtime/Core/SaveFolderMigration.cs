using System;
using System.IO;
using UnityEngine;

namespace Torrinex
{
    // Moves the save folder left under the product's former name into the current one, once, at launch.
    public static class SaveFolderMigration
    {
        public const string Marker = ".moved-from-syrinor-arena";
        public const string Note = "MOVED-TO.txt";

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Run()
        {
            // Editor/batch tests must not retarget or import the shipped product's real save. Other dedicated
            // checkers run from the installed build, but still must not mutate that same owner account.
            if (Application.isEditor || Application.isBatchMode || CollectionDeliveryProbe.Requested ||
                ShopSpecialNativeCheck.Requested)
                return;
            try
            {
                string newRoot = Application.persistentDataPath;
                string parent = Path.GetDirectoryName(Path.GetDirectoryName(newRoot));  // .../LocalLow
                int moved = Move(Path.Combine(parent, caa.eei.bjI(), caa.eei.bji()), newRoot, Debug.Log);
                // -1 means nothing was done, so a real migration is logged even when it moved zero
                // entries.
                if (moved >= 0) Debug.Log(caa.eei.bjJ() + moved + caa.eei.bjj() + newRoot);
            }
            catch (Exception e)
            {
                Debug.LogWarning(caa.eei.bjK() + e.Message);
            }
        }

        // Returns the number of entries moved, or -1 if the move was already done or there was nothing to move.
        public static int Move(string oldRoot, string newRoot, Action<string> log = null)
        {
            // The marker in the new root makes this run once. It is written only after the whole
            // move, so an interrupted run repeats on the next launch.
            if (File.Exists(Path.Combine(newRoot, caa.eei.bjk())) || !Directory.Exists(oldRoot)) return -1;
            Directory.CreateDirectory(newRoot);
            int n = 0, left = 0;
            Move(oldRoot, newRoot, true, ref n, ref left, log);
            File.WriteAllText(Path.Combine(newRoot, caa.eei.bjk()),
                $"{DateTime.UtcNow.ToString(caa.eei.bjL())}{caa.eei.ajl()}{oldRoot}{caa.eei.wV()}{n}{caa.eei.bjl()}{left}{caa.eei.bjM()}");
            // The note left in the old root is skipped by the top-level filter if the migration
            // runs again.
            File.WriteAllText(Path.Combine(oldRoot, caa.eei.bjm()), caa.eei.bjN() + newRoot + caa.eei.Ej());
            return n;
        }

        // Moves every entry, preserving whatever is already at the destination.
        // Same name and same kind: a directory merges. Anything else is left where it is rather than
        // overwritten, so an interrupted run can simply be run again.
        private static void Move(string from, string to, bool top, ref int moved, ref int left, Action<string> log)
        {
            foreach (string source in Directory.GetFileSystemEntries(from))
            {
                string name = Path.GetFileName(source);
                string target = Path.Combine(to, name);

                // Skip this migration's own bookkeeping files.
                if (top && (name == caa.eei.bjm() || name == caa.eei.bjk())) continue;

                if (Directory.Exists(source))
                {
                    if (!Directory.Exists(target) && !File.Exists(target))
                    {
                        // A directory moved whole counts as one entry, however many files it
                        // holds.
                        Directory.Move(source, target);
                        moved++;
                    }
                    else if (Directory.Exists(target))
                    {
                        Move(source, target, false, ref moved, ref left, log);
                        // The source directory is removed only when every child moved. Any
                        // conflict keeps it and its leftovers.
                        if (Directory.GetFileSystemEntries(source).Length == 0) Directory.Delete(source);
                    }
                    else
                    {
                        // A source directory whose name is taken by a file at the destination
                        // stays put.
                        left++;
                        log?.Invoke(caa.eei.bjn() + name);
                    }
                    continue;
                }

                if (File.Exists(target) || Directory.Exists(target))
                {
                    left++;
                    log?.Invoke(caa.eei.bjn() + name);
                    continue;
                }
                File.Move(source, target);
                moved++;
            }
        }
    }
}
