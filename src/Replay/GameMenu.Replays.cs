using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Torrinex
{
    // The replay pages' list, delete, export-status and export-drawer actions over the archive,
    // the index and the render jobs.
    public sealed partial class GameMenu
    {
        static readonly string[] ExportResolutionNames = { "720p", "1080p", "1440p", "2160p" };
        static readonly int[] ExportHeights = { 720, 1080, 1440, 2160 };

        // The render job state the export page was built for; RefreshReplayExportPage rebuilds on a change.
        string replayExportState;

        /// <summary>Every finished match in the archive, newest first, with its sidecar summary
        /// when there is one (null until the backfill writes it).</summary>
        List<ReplayEntry> ReplayEntries(out string oddness)
        {
            oddness = null;
            var entries = new List<ReplayEntry>();
            string[] files;
            try { files = MatchArchive.Files(); }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                oddness = "Could not read the replay folder.";
                return entries;
            }
            string account = PlayFabAccount.Instance.PlayerId;
            string localName = PlayerIdentity.Current;
            foreach (string path in files)
            {
                var entry = new ReplayEntry { path = path, summary = ReplayIndex.ReadSidecar(path) };
                try { entry.fileTime = File.GetLastWriteTimeUtc(path); }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { entry.unreadable = true; }
                if (entry.summary != null)
                {
                    var summary = entry.summary;
                    entry.seat = ReplayFilter.Perspective(summary, account);
                    entry.opponents = ReplayFilter.Opponents(summary, entry.seat, i => SeatName(summary, i), localName).ToList();
                }
                entries.Add(entry);
            }
            return entries;
        }

        IEnumerable<ReplayEntry> Filtered(IEnumerable<ReplayEntry> entries, ReplayFilter filter) =>
            entries.Where(e => Accepts(filter, e));

        void ConfirmDeleteReplay(string path)
        {
            ConfirmDialog("Delete replay", Path.GetFileName(path) + " is removed from this device.", async () =>
            {
                try
                {
                    await MatchArchive.DeleteAsync(path);
                    replayLibraryNotice = "Deleted the replay.";
                }
                catch (Exception e) when (e is IOException || e is ArgumentException || e is UnauthorizedAccessException)
                {
                    replayLibraryNotice = "Could not delete this replay: " + e.Message;
                }
                if (this != null) BuildPage();
            }, "Delete");
        }

        void BuildReplayExport(ref string title, ref string sub)
        {
            ReplayRenderJobs.Ensure();
            ReplayRenderJob job = ReplayRenderJobs.Latest;
            replayExportState = job?.state;
            title = "Video export";
            if (job == null)
            {
                sub = "No video is rendering.";
                Add("No video export", "Export a replay from the replay player to render it here.", null, "");
            }
            else
            {
                sub = job.label;
                Add(job.label, job.message, null, RenderJobStatus(job));
                if (job.Active) Add("Cancel export", "Stop this video and discard it.", () => CancelRenderJob(job), "");
                Add("Open folder", job.folder, () => OpenRenderFolder(job), "");
            }
            Add("Back", "Return to the replays.", Back, "");
        }

        void SeekReplay(float seconds)
        {
            matchViewer.Seek(seconds);
            UpdateReplayControls();
        }

        void SetReplayScope(bool wholeMatch)
        {
            replayWholeMatch = wholeMatch;
            UpdateReplayControls();
        }

        void SaveReplayClip()
        {
            matchViewer.ExportVideo(ReplayExportFrom, ReplayExportTo, ExportHeights[replayExportQuality], replayExportFps, replayExportMov);
            UpdateReplayControls();
        }

        void CancelReplayClip()
        {
            matchViewer.CancelExport();
            UpdateReplayControls();
        }

        // The drawer's choices stay among the heights and rates the viewer's export takes.
        void EnsureReplayExportFits()
        {
            replayExportQuality = Math.Clamp(replayExportQuality, 0, ExportHeights.Length - 1);
            if (replayExportFps != 30) replayExportFps = 60;
        }
    }
}
