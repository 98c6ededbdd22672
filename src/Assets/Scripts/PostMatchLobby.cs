/*
 * Keeps shared post-match state for up to six seats as bitmasks over seat index. members are
 * seated, ready have confirmed a rematch, and departed have left or been removed. participants
 * gathers the members present at each removal, and stayed marks seats removed at the results card.
 * Ready changes and every added log line bump revision, and chat and status lines form a rolling
 * log.
 */
using System;
using System.Linq;

namespace Torrinex
{
[Serializable]
public sealed class PostMatchLobby
{
    public uint epoch;
    public int members, ready, departed, revision, participants, stayed;
    public string closedNote = Words.E;
    public bool closed;
    public int next;
    public string[] names = Array.Empty<string>(), messages = Array.Empty<string>();

    /// <summary>
    /// A member who has departed blocks a rematch, and so does an empty lobby.
    /// </summary>
    public bool CanRematch => !closed && (departed & members) == 0 && members != 0;
    /// <summary>
    /// Every member bit must also be in ready: members 0b101 needs ready to include 0b101.
    /// </summary>
    public bool AllReady => CanRematch && (ready & members) == members;
    public bool Contains(int seat) => seat >= 0 && seat < 6 && (members & (1 << seat)) != 0;
    public bool IsReady(int seat) => Contains(seat) && (ready & (1 << seat)) != 0;

    public bool SetReady(int seat, bool value)
    {
        if (!CanRematch || !Contains(seat)) return false;
        int updated = value ? ready | (1 << seat) : ready & ~(1 << seat);
        if (updated == ready) return false;
        ready = updated; revision++; return true;
    }

    public void Leave(int seat)
    {
        if (!Contains(seat) || (departed & (1 << seat)) != 0) return;
        // The member bit stays set, so CanRematch turns false; everyone's ready flags are cleared.
        departed |= 1 << seat; ready = 0;
        AddLine(Name(seat) + Words.BF);
    }

    public void Remove(int seat, string line, bool atResults = false)
    {
        if (!Contains(seat)) return;
        // Taken before clearing the member bit, so Roster still lists the removed seat.
        participants |= members;
        members &= ~(1 << seat); ready &= ~(1 << seat); departed |= 1 << seat;
        if (atResults) stayed |= 1 << seat;
        AddLine(line);
    }

    /// <summary>Seats that must decide before the party's next match may begin.</summary>
    public string[] Waiting => closed ? Array.Empty<string>()
        : Enumerable.Range(0, names.Length).Where(s => Contains(s) && !IsReady(s) && (departed & (1 << s)) == 0)
            .Select(Name).ToArray();

    /// <summary>
    /// One name is shown as is; more are shown as a count followed by Words.vd.
    /// </summary>
    public static string Short(string[] names) => names.Length == 1 ? names[0] : names.Length + Words.vd;

    public string NextName => next == 1 ? Words.WG9 : next == 2 ? Words.WG6 : Words.E;

    /// <summary>The shared sentence broadcast to the group before anyone has left the results card.</summary>
    public string PartyStatus(string leader, bool leading)
    {
        if (closed) return string.IsNullOrEmpty(closedNote) ? Words.NW002 : closedNote;
        if (next == 0) return leading ? Words.WC027 : leader + Words.BC;
        string[] waiting = Waiting;
        return Words.WqK + NextName + Words.eB
            + (waiting.Length == 0 ? Words.BD : Words.ni + string.Join(Words.jk, waiting) + Words.Hc);
    }
    public string Name(int seat) => seat >= 0 && seat < names.Length && !string.IsNullOrEmpty(names[seat]) ? names[seat] : Words.BNC;

    public bool Chat(int seat, string text)
    {
        if (closed || !Contains(seat) || (departed & (1 << seat)) != 0) return false;
        text = Clean(text); if (text.Length == 0) return false;
        AddLine(Name(seat) + Words.wV + text);
        return true;
    }

    public void AddLine(string text)
    {
        // Only the newest 12 lines are kept.
        messages = messages.Concat(new[] { text }).TakeLast(12).ToArray();
        revision++;
    }

    public static string Clean(string text) =>
        new string((text ?? Words.E).Where(c => !char.IsControl(c) && c != '<' && c != '>')
            .Take(160).ToArray()).Trim();

    public string Roster => string.Join(Words.Ej, Enumerable.Range(0, names.Length)
        .Where(s => ((participants | members) & (1 << s)) != 0)
        .Select(s => Name(s) + Words.BF + ((stayed & (1 << s)) != 0 ? Words.WC028 : (departed & (1 << s)) != 0 || !Contains(s) ? Words.BED : IsReady(s) ? Words.WGF : Words.BNE)));
    public string Status => closed ? Words.BEE : departed == 0 ? Words.WC029 : Words.BC;
}
}
