using System.Linq;

namespace Torrinex
{
    public sealed partial class Syrinoring
    {
        /// <summary>The longest incantation the writing book takes.</summary>
        public const int PromptLength = 160;

        /// <summary>An incantation the forge accepts: some words, within the book's length, no control characters.</summary>
        public static bool ValidPrompt(string prompt)
        {
            var text = prompt?.Trim();
            return !string.IsNullOrEmpty(text) && text.Length <= PromptLength && !text.Any(char.IsControl);
        }

        /// <summary>True while the latest request is on its way to the forge or forming there.</summary>
        public bool Submitting => !string.IsNullOrEmpty(Save.requestId) &&
            (Unresolved || Save.jobs.Any(j => j.requestId == Save.requestId && j.status == GameTerms.SyrinorForming));

        /// <summary>Sends again a request whose job never arrived.</summary>
        public void Recover() => _ = ReconcileSubmission();

        /// <summary>Shows one job of the casting history.</summary>
        public void SelectHistory(string id)
        {
            if (Save.jobs.Any(j => j.id == id)) Select(id);
        }

        /// <summary>Shows the finished relic that waits to be received.</summary>
        public void SelectPendingPreview()
        {
            var pending = Pending;
            if (pending != null) Select(pending.id);
        }

        /// <summary>Lets a failed request go before its outcome was confirmed, so a new one can be written.</summary>
        public void DiscardBeforeConfirmation()
        {
            if (Selected != null) MarkFailureSeen(Selected.id);
            Save.requestId = null;
            Save.requestBlurb = null;
            Save.selectedId = null;
            Persist();
            Changed?.Invoke();
        }
    }
}
