/*
 * Checks one candidate section against a list of selected ones. A selected section with the same
 * key is ignored. One with the same code is recorded as the same subject rather than checked for
 * time. Otherwise every pair of sessions on the same weekday with overlapping times is labelled:
 * it is a real conflict when the date ranges overlap or are incomplete, and a same-slot,
 * different-period clash when they don't. CountSelectedConflictPairs applies this to every
 * unordered pair.
 */
using QuabeZo.Models;

namespace QuabeZo.Services;

public static class ConflictService
{
    public static ConflictInfo Analyze(CourseSection candidate, IReadOnlyList<CourseSection> selected)
    {
        CourseSection? same = null;
        var real = new List<string>();
        var sameSlot = new List<string>();

        foreach (var s in selected)
        {
            if (s.Key == candidate.Key)
                continue;
            if (string.Equals(s.Code, candidate.Code, StringComparison.OrdinalIgnoreCase))
            {
                // If several selected sections share the code, the last one found is reported.
                same = s;
                continue;
            }

            foreach (var a in candidate.Sessions)
            {
                foreach (var b in s.Sessions)
                {
                    if (a.DayOfWeek != b.DayOfWeek)
                        continue;
                    // Intervals are half-open, so one session ending at 540 and another starting
                    // at 540 don't clash.
                    if (a.StartMinutes >= b.EndMinutes || b.StartMinutes >= a.EndMinutes)
                        continue;

                    // If any of the four dates is missing, the sessions are assumed to share a
                    // period.
                    var datesOverlap = a.StartDate.HasValue && a.EndDate.HasValue && b.StartDate.HasValue && b.EndDate.HasValue
                        ? a.StartDate <= b.EndDate && b.StartDate <= a.EndDate
                        : true;

                    if (datesOverlap)
                    {
                        var label = $"{s.Code} ({a.DayLabel} {a.StartStr}–{a.EndStr})";
                        // Labels are deduplicated, so repeated session pairs with the same text
                        // count once.
                        if (!real.Contains(label))
                            real.Add(label);
                    }
                    else
                    {
                        var label = $"{s.Code} ({s.Group})";
                        if (!sameSlot.Contains(label))
                            sameSlot.Add(label);
                    }
                }
            }
        }

        return new ConflictInfo
        {
            SameSubjectSelected = same,
            RealConflicts = real,
            SameSlotDifferentPeriod = sameSlot
        };
    }

    public static int CountSelectedConflictPairs(IReadOnlyList<CourseSection> selected)
    {
        var n = 0;
        for (var i = 0; i < selected.Count; i++)
            for (var j = i + 1; j < selected.Count; j++)
            {
                // Each pair is analysed once with a one-element list, so a pair counts at most
                // once however many sessions clash.
                var info = Analyze(selected[i], new[] { selected[j] });
                if (info.HasConflict)
                    n++;
            }

        return n;
    }
}
