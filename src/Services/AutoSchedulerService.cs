/*
 * Builds ranked timetable plans from a pool of sections, choosing at most one section per subject
 * code. Sections are first filtered and grouped by code. Each group keeps its pinned section, or
 * else its eight best sections by a quick per-strategy score. A depth-first search then combines
 * groups, enforcing the credit cap and using ConflictService to reject sections that clash with
 * ones already chosen. Each finished combination is scored by EvaluatePlan, and the results are
 * sorted, deduplicated by section set and numbered.
 */
using QuabeZo.Models;

namespace QuabeZo.Services;

public static class AutoSchedulerService
{
    /// <summary>
    /// Top N phương án thời khoá biểu, mỗi môn học tối đa 1 lớp (backtracking nhỏ gọn + điểm theo state).
    /// </summary>
    public static List<SchedulePlan> GenerateTopPlans(
        IReadOnlyList<CourseSection> candidatePool,
        IReadOnlySet<string> pinnedKeys,
        OptimizeStrategy strategy,
        int? avoidDayOfWeek = null,
        bool onlyAvailable = true,
        int maxCredits = 25,
        int maxPlans = 5)
    {
        // When onlyAvailable is set, full sections (Remaining <= 0) are dropped, but a pinned
        // section is always kept; codes are grouped case-insensitively.
        var subjectGroups = candidatePool
            .Where(c => !onlyAvailable || c.Remaining > 0 || pinnedKeys.Contains(c.Key))
            .GroupBy(c => c.Code, StringComparer.OrdinalIgnoreCase)
            .Select(g =>
            {
                // A pinned section skips both the avoided-day filter and scoring; if a group has
                // several pinned sections, only the first is used.
                var chosen =
                    g.FirstOrDefault(c => pinnedKeys.Contains(c.Key)) is { } pinned
                    ? new List<CourseSection> { pinned }
                    : g.Where(c => avoidDayOfWeek == null || !c.Sessions.Any(s => s.DayOfWeek == avoidDayOfWeek.Value))
                        .OrderByDescending(c => QuickSectionScore(c, strategy))
                        .Take(8)
                        .ToList();
                // Groups left empty by the avoided-day filter are removed next, and groups with
                // the fewest options are placed first so the search branches least near its root.
                return (Code: g.Key, Sections: chosen);
            })
            .Where(x => x.Sections.Count > 0)
            .OrderBy(x => x.Sections.Count)
            .ToList();

        // No group survived the filters, so there is nothing to search.
        if (subjectGroups.Count == 0)
            return new List<SchedulePlan>();

        var results = new List<SchedulePlan>();
        var current = new List<CourseSection>();
        // This counter is shared by every recursive call and caps the search at 40000 visits; once
        // it is reached, unexplored branches return without adding plans, so results can be
        // partial.
        var nodesVisited = 0;

        void Recurse(int idx, double currentCredits)
        {
            if (nodesVisited >= 40000) return;
            nodesVisited++;

            // Every group has been decided; current is still mutated by callers, so EvaluatePlan
            // copies it into the plan.
            if (idx == subjectGroups.Count)
            {
                if (current.Count > 0)
                    results.Add(EvaluatePlan(current, strategy));
                return;
            }

            var (_, sections) = subjectGroups[idx];
            var anyFit = false;
            foreach (var c in sections)
            {
                // Example: with 22 credits chosen, a 4-credit section gives 26 > 25 and is
                // skipped.
                if (currentCredits + c.Credits > maxCredits)
                    continue;
                var info = ConflictService.Analyze(c, current);
                if (info.HasConflict)
                    continue;

                current.Add(c);
                anyFit = true;
                Recurse(idx + 1, currentCredits + c.Credits);
                current.RemoveAt(current.Count - 1);
            }

            // The subject is left out only when none of its sections fit; if any section fits, the
            // branch without this subject is never explored.
            if (!anyFit)
                Recurse(idx + 1, currentCredits);
        }

        Recurse(0, 0);

        // Plans with more courses rank first, then higher score. Grouping by the sorted key string
        // merges identical section sets, and First keeps the best one because GroupBy preserves
        // the sorted order.
        var top = results
            .OrderByDescending(p => p.Courses.Count)
            .ThenByDescending(p => p.Score)
            .GroupBy(p => string.Join("|", p.Courses.Select(c => c.Key).OrderBy(k => k)))
            .Select(g => g.First())
            .Take(maxPlans)
            .ToList();

        // Ranks are 1-based in final order.
        for (var i = 0; i < top.Count; i++)
            top[i].Rank = i + 1;

        return top;
    }

    /// <summary>
    /// Used only to pre-rank sections within one subject. 540 and 480 minutes are 9:00 and 8:00.
    /// Example: for AvoidEarlyMorning, sessions at 7:00 and 13:00 score -20. FewestDays uses the
    /// default branch.
    /// </summary>
    private static double QuickSectionScore(CourseSection c, OptimizeStrategy strategy) =>
        strategy switch
        {
            OptimizeStrategy.MostPopular => c.EnrolledCount * 2.0 + c.FillRate * 100 + (c.IsClassSpecific ? 15 : 0),
            OptimizeStrategy.AvoidEarlyMorning => c.Sessions.All(s => s.StartMinutes >= 540) ? 100 : -c.Sessions.Count(s => s.StartMinutes < 480) * 20,
            OptimizeStrategy.PreferMorning => c.Sessions.Count(s => s.Period == "sang") * 15 - c.Sessions.Count(s => s.Period != "sang") * 10,
            OptimizeStrategy.PreferELearning => c.Sessions.Count(s => s.IsELearning) * 25 + (c.HasELearning ? 30 : 0),
            _ => (c.IsClassSpecific ? 10 : 0) + c.FillRate * 20
        };

    private static SchedulePlan EvaluatePlan(List<CourseSection> chosen, OptimizeStrategy strategy)
    {
        var allSessions = chosen.SelectMany(c => c.Sessions).ToList();
        var studyDays = allSessions.Select(s => s.DayOfWeek).Distinct().Count();
        var totalCredits = chosen.Sum(c => c.Credits);
        var avgFill = chosen.Count > 0 ? chosen.Average(c => c.FillRate) * 100 : 0;
        var totalEnrolled = chosen.Sum(c => c.EnrolledCount);
        var elearnCount = allSessions.Count(s => s.IsELearning);
        var earlyCount = allSessions.Count(s => s.StartMinutes < 8 * 60);
        var morningCount = allSessions.Count(s => s.Period == "sang");
        var afternoonCount = allSessions.Count(s => s.Period != "sang");
        var classSpecificCount = chosen.Count(c => c.IsClassSpecific);

        // Gaps are summed between consecutive sessions on the same day, counting only gaps longer
        // than 0.5 hours and shorter than 8. Example: 7:00–9:00 followed by 13:00 adds 4 hours.
        double gaps = 0;
        foreach (var dayGroup in allSessions.GroupBy(s => s.DayOfWeek))
        {
            var sorted = dayGroup.OrderBy(s => s.StartMinutes).ToList();
            for (var i = 1; i < sorted.Count; i++)
            {
                var g = (sorted[i].StartMinutes - sorted[i - 1].EndMinutes) / 60.0;
                if (g > 0.5 && g < 8)
                    gaps += g;
            }
        }

        // The term 7 - studyDays rewards plans packed into fewer days; gaps lower the score where
        // they are used.
        double score = strategy switch
        {
            OptimizeStrategy.MostPopular => avgFill * 2.5 + totalEnrolled * 0.4 + classSpecificCount * 12 - studyDays * 3,
            OptimizeStrategy.FewestDays => (7 - studyDays) * 40 - gaps * 4 + classSpecificCount * 8 + avgFill * 0.3,
            OptimizeStrategy.AvoidEarlyMorning => -earlyCount * 25 + afternoonCount * 6 + (7 - studyDays) * 10,
            OptimizeStrategy.PreferMorning => morningCount * 15 - afternoonCount * 12 + (7 - studyDays) * 10,
            OptimizeStrategy.PreferELearning => elearnCount * 20 + (7 - studyDays) * 15 - gaps * 5,
            _ => (7 - studyDays) * 20 + avgFill
        };

        return new SchedulePlan
        {
            Courses = new List<CourseSection>(chosen),
            Score = score,
            StudyDaysCount = studyDays,
            TotalCredits = totalCredits,
            AvgFillPercent = avgFill,
            ELearningCount = elearnCount
        };
    }
}
