using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

namespace Torrinex {
  public sealed class ReplayFilter {
    public enum Result { Any, Won, Lost, Draw }
    public enum Margin { Any, OneGoal, TwoPlus, ThreePlus }
    public enum Length { Any, Short, Medium, Long }
    public enum Goals { Any, Scored, NotScored }
    public enum Sort { Newest, Oldest, Longest, MostGoals }

    public const float ShortSeconds = 180f, LongSeconds = 360f;

    const string ConfirmedResult = "confirmed";
    public const string AbandonedMode = "abandoned";

    public Result result;
    public Margin margin;
    public Length length;
    public Goals goals;
    public Sort sort;
    public string type = "", opponent = "";
    public int court = -1, hoops = -1;

    public bool Active => result != Result.Any || margin != Margin.Any || length != Length.Any
      || goals != Goals.Any || type != "" || opponent != "" || court >= 0 || hoops >= 0;

    public int ActiveCount => (result == Result.Any ? 0 : 1) + (margin == Margin.Any ? 0 : 1)
      + (length == Length.Any ? 0 : 1) + (goals == Goals.Any ? 0 : 1)
      + (type != "" ? 1 : 0) + (opponent != "" ? 1 : 0) + (court < 0 ? 0 : 1) + (hoops < 0 ? 0 : 1);

    public void Clear() {
      result = Result.Any; margin = Margin.Any; length = Length.Any; goals = Goals.Any;
      type = opponent = "";
      court = hoops = -1;
    }

    public ReplayFilter Copy() => (ReplayFilter)MemberwiseClone();

    // Which seat a summary is judged from: the account's own seat in a local recording,
    // otherwise the recorder's slot.
    public static int Perspective(MatchReplaySummary s, string account) {
      if (!string.IsNullOrEmpty(account) && s.accounts != null && !s.imported) {
        int i = Array.IndexOf(s.accounts, account);
        if (i >= 0) return i;
      }
      return s.recorderSlot;
    }

    // -1 when the summary can't say, not 0: every pre-score replay would read as shutouts.
    public static int GoalsOf(MatchReplaySummary s, int seat) => s.goals != null &&
      seat >= 0 && seat < s.goals.Length ? s.goals[seat] : -1;

    public static Result Outcome(MatchReplaySummary s, int seat) {
      // A default-constructed summary has winner 0 and firstScore 0; without completeness it
      // reads as a win, so an unfilterable outcome has to match nothing rather than everything.
      if (!s.complete || seat < 0
        || (!string.IsNullOrEmpty(s.resultConfirmation) && s.resultConfirmation != ConfirmedResult)) return Result.Any;
      if (s.winner < 0) return Result.Draw;
      return s.winner == (seat & 1) ? Result.Won : Result.Lost;
    }

    public static int MarginOf(MatchReplaySummary s) => Mathf.Abs(s.firstScore - s.secondScore);

    public static IEnumerable<string> Names(MatchReplaySummary s) =>
      s.names != null && s.names.Length > 0 ? s.names : new[] { s.first, s.second };

    public static bool Placeholder(string name) =>
      string.IsNullOrWhiteSpace(name) || string.Equals(name.Trim(), "You", StringComparison.OrdinalIgnoreCase)
      || Regex.IsMatch(name.Trim(), @"^(Player|Net)\s*[12]$", RegexOptions.IgnoreCase);

    public static IEnumerable<string> Opponents(MatchReplaySummary s, int seat, Func<int, string> display, string localName) {
      string[] slots = Names(s).ToArray();
      for (int i = 0; i < slots.Length; i++) {
        if (seat >= 0 ? (i & 1) == (seat & 1) : i == 0 && !string.IsNullOrEmpty(localName)
          && string.Equals(display(i), localName, StringComparison.OrdinalIgnoreCase)) continue;
        string name = display(i);
        if (Placeholder(name)) continue;
        yield return name;
      }
    }

    public bool Matches(MatchReplaySummary s, int seat, IEnumerable<string> opponents,
                        Func<ReplayFilter, bool> skip = null) {
      if (result != Result.Any && Outcome(s, seat) != result) return false;
      int margin = MarginOf(s);
      if (this.margin != Margin.Any &&
        (!s.complete || (this.margin == Margin.OneGoal ? margin != 1 : this.margin == Margin.TwoPlus ? margin < 2 : margin < 3)))
        return false;
      if (length != Length.Any &&
        (length == Length.Short ? s.duration >= ShortSeconds : length == Length.Medium ? s.duration < ShortSeconds || s.duration >= LongSeconds : s.duration < LongSeconds))
        return false;
      if (type != "" && !(type == "Mode" ? s.mode == "Mode" : ReplayLabel.TypeKey(s) == type)) return false;
      if (court >= 0 && s.field != court) return false;
      if (hoops >= 0 && s.hoops != hoops) return false;
      // A summary with no score record must not read as a shutout.
      int isGoals = GoalsOf(s, seat);
      if (goals != Goals.Any) {
        if (isGoals < 0 || (goals == Goals.Scored ? isGoals == 0 : isGoals > 0)) return false;
      }
      if (opponent != "" && !opponents.Any(o => string.Equals(o, opponent, StringComparison.OrdinalIgnoreCase)))
        return false;
      return true;
    }

    // A recorded time that fails to parse falls back to the file's write stamp.
    public static DateTimeOffset When(MatchReplaySummary s, DateTime fileTime) =>
      DateTimeOffset.TryParse(s.createdUtc, out DateTimeOffset t) ? t : new DateTimeOffset(fileTime, TimeSpan.Zero);

    public IEnumerable<T> Order<T>(IEnumerable<T> items, Func<T, MatchReplaySummary> summary,
                                   Func<T, DateTimeOffset> when) => sort switch {
      Sort.Oldest => items.OrderBy(when),
      Sort.Longest => items.OrderByDescending(i => summary(i).duration).ThenByDescending(when),
      Sort.MostGoals => items.OrderByDescending(i => summary(i).firstScore + summary(i).secondScore).ThenByDescending(when),
      _ => items.OrderByDescending(when)
    };

    public static string Name(Result r) => r switch { Result.Won => "Won", Result.Lost => "Lost", Result.Draw => "Draw", _ => "Any" };
    public static string Name(Margin m) => m switch { Margin.OneGoal => "1 goal", Margin.TwoPlus => "2+ goals", Margin.ThreePlus => "3+ goals", _ => "Any" };
    public static string Name(Length l) => l switch { Length.Short => "Short", Length.Medium => "Medium", Length.Long => "Long", _ => "Any" };
    public static string Name(Goals g) => g switch { Goals.Scored => "Scored", Goals.NotScored => "Shutout", _ => "Any" };
    public static string Name(Sort s) => s switch { Sort.Oldest => "Oldest", Sort.Longest => "Longest", Sort.MostGoals => "Most goals", _ => "Newest" };

    // Every active filter, described the way the screen shows it, so the empty state can say
    // what fell through.
    public string Describe(Func<string, string> typeName) {
      var parts = new List<string>();
      if (result != Result.Any) parts.Add(Name(result));
      if (type != "") parts.Add(typeName(type));
      if (court >= 0) parts.Add(ReplayLabel.Court(court));
      if (hoops >= 0) parts.Add(hoops == 0 ? "Classic" : ReplayLabel.Hoops(hoops));
      if (opponent != "") parts.Add("vs " + opponent);
      if (margin != Margin.Any) parts.Add(Name(margin).ToLowerInvariant());
      if (length != Length.Any) parts.Add(Name(length).ToLowerInvariant());
      if (goals != Goals.Any) parts.Add(Name(goals).ToLowerInvariant());
      return string.Join(" · ", parts);
    }
  }
}
