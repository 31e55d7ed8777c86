/*
 * AutoSchedulerService.GenerateTopPlans, called as BtnAutoOptimize_Click calls it: ranked
 * clash-free plans with at most one section per subject.
 */
using QuabeZo.Models;
using QuabeZo.Services;
using static QuabeZo.Tests.TestSupport;

namespace QuabeZo.Tests;

public class AutoSchedulerServiceTests
{
    /// <summary>
    /// An empty pin set that ignores case, like the set built in the pinned test, so no subject has
    /// a forced section.
    /// </summary>
    private static readonly HashSet<string> NoPins = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Two subjects whose best plan is one afternoon by day count, or two mornings.</summary>
    private static List<CourseSection> MorningOrOneDayPool() =>
    [
        Section("A", "1", "Thứ 2, 07:00-09:00"),
        Section("A", "2", "Thứ 3, 13:00-15:00"),
        Section("B", "1", "Thứ 3, 15:30-17:00"),
        Section("B", "2", "Thứ 4, 07:00-09:00"),
    ];

    /// <summary>
    /// Joins a plan's section keys in sorted order, so two plans with the same sections give the
    /// same string whatever order their courses come in.
    /// </summary>
    private static string Keys(SchedulePlan p) => string.Join(" ", p.Courses.Select(c => c.Key).OrderBy(k => k));

    [Fact]
    public void Plans_HoldOneSectionPerSubjectAndNoClash_RankedAndDistinct()
    {
        var pool = MorningOrOneDayPool();
        // Subject C adds a clash: C group 1 overlaps A group 1 on Thứ 2 from 08:00 to 09:00, so no
        // plan may hold both, while C group 2 on Thứ 5 fits with anything.
        pool.Add(Section("C", "1", "Thứ 2, 08:00-10:00"));
        pool.Add(Section("C", "2", "Thứ 5, 08:00-10:00"));

        var plans = AutoSchedulerService.GenerateTopPlans(pool, NoPins, OptimizeStrategy.MostPopular, maxPlans: 10);

        Assert.NotEmpty(plans);
        // Ranks must run 1, 2, 3 and so on in list order, with no gaps.
        Assert.Equal(Enumerable.Range(1, plans.Count), plans.Select(p => p.Rank));
        Assert.Equal(plans.Count, plans.Select(Keys).Distinct().Count());
        foreach (var p in plans)
        {
            // Every plan must take all three subjects, which this pool allows, for example A2 and
            // B1 back to back on Thứ 3 plus C2.
            Assert.Equal(3, p.Courses.Count);
            Assert.Equal(p.Courses.Count, p.Courses.Select(c => c.Code).Distinct().Count());
            // The pair count in ConflictService confirms that no two chosen sections overlap.
            Assert.Equal(0, ConflictService.CountSelectedConflictPairs(p.Courses));
        }
    }

    [Fact]
    public void CreditCap_LeavesOutWhatDoesNotFit()
    {
        // The three 3-credit subjects meet on different days and never clash, so only the cap
        // limits them: all three make 9 credits, over 7, while two make 6.
        var pool = new List<CourseSection>
        {
            Section("A", "1", "Thứ 2, 07:00-09:00", credits: 3),
            Section("B", "1", "Thứ 3, 07:00-09:00", credits: 3),
            Section("C", "1", "Thứ 4, 07:00-09:00", credits: 3),
        };

        var plans = AutoSchedulerService.GenerateTopPlans(pool, NoPins, OptimizeStrategy.FewestDays, maxCredits: 7);

        Assert.NotEmpty(plans);
        Assert.All(plans, p => Assert.True(p.TotalCredits <= 7));
        // The best plan still takes two subjects rather than falling back to one.
        Assert.Equal(2, plans[0].Courses.Count);
    }

    [Fact]
    public void PinnedSection_IsAlwaysTheOneUsedForItsSubject()
    {
        var pool = MorningOrOneDayPool();
        // Pins are section keys. Pinning A group 2 must keep A group 1 out of every plan, even
        // though PreferMorning would rank A1 first.
        var pins = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "A||2||-" };

        var plans = AutoSchedulerService.GenerateTopPlans(pool, pins, OptimizeStrategy.PreferMorning);

        Assert.NotEmpty(plans);
        Assert.All(plans, p => Assert.Equal("2", p.Courses.Single(c => c.Code == "A").Group));
    }

    [Fact]
    public void AvoidedDay_DropsSectionsMeetingOnIt()
    {
        // Day 2 is Thứ 2, so A group 1 is removed and any plan holding A must use A group 2.
        var plans = AutoSchedulerService.GenerateTopPlans(MorningOrOneDayPool(), NoPins, OptimizeStrategy.PreferMorning, avoidDayOfWeek: 2);

        Assert.NotEmpty(plans);
        Assert.All(plans, p => Assert.DoesNotContain(p.Courses.SelectMany(c => c.Sessions), s => s.DayOfWeek == 2));
    }

    [Fact]
    public void OnlyAvailable_DropsFullSectionsButKeepsAPinnedOne()
    {
        // A1 and B1 have no seats left.
        var pool = new List<CourseSection>
        {
            Section("A", "1", "Thứ 2, 07:00-09:00", remaining: 0),
            Section("A", "2", "Thứ 3, 07:00-09:00", remaining: 5),
            Section("B", "1", "Thứ 4, 07:00-09:00", remaining: 0),
        };

        // With onlyAvailable, only A2 remains, so the single plan is A2 alone and subject B is
        // dropped.
        var open = AutoSchedulerService.GenerateTopPlans(pool, NoPins, OptimizeStrategy.MostPopular, onlyAvailable: true);
        Assert.Equal("A||2||-", Keys(Assert.Single(open)));

        // A pinned section stays in even when it is full, so the first plan is A2 plus B1.
        var pinned = AutoSchedulerService.GenerateTopPlans(pool, new HashSet<string> { "B||1||-" }, OptimizeStrategy.MostPopular, onlyAvailable: true);
        Assert.Equal("A||2||- B||1||-", Keys(pinned[0]));

        var all = AutoSchedulerService.GenerateTopPlans(pool, NoPins, OptimizeStrategy.MostPopular, onlyAvailable: false);
        Assert.Contains(all, p => p.Courses.Any(c => c.Key == "A||1||-"));
    }

    [Fact]
    public void Strategy_ChangesWhichPlanComesFirst()
    {
        // A2 and B1 both meet on Thứ 3 (13:00-15:00, then 15:30-17:00), so FewestDays ranks that
        // pair first with one study day. PreferMorning picks A1 and B2 instead, which both start
        // at 07:00.
        var fewestDays = AutoSchedulerService.GenerateTopPlans(MorningOrOneDayPool(), NoPins, OptimizeStrategy.FewestDays);
        var morning = AutoSchedulerService.GenerateTopPlans(MorningOrOneDayPool(), NoPins, OptimizeStrategy.PreferMorning);

        Assert.Equal("A||2||- B||1||-", Keys(fewestDays[0]));
        Assert.Equal(1, fewestDays[0].StudyDaysCount);
        Assert.Equal("A||1||- B||2||-", Keys(morning[0]));
    }
}
