/*
 * ConflictService: clashes between a candidate section and the draft, and the clash count the
 * timetable view shows.
 */
using QuabeZo.Services;
using static QuabeZo.Tests.TestSupport;

namespace QuabeZo.Tests;

public class ConflictServiceTests
{
    [Fact]
    public void SameDayOverlappingTimesAndDates_IsARealConflict()
    {
        var a = Section("LING463", "T101", Ling463);
        // The 09:00-10:00 session on Thứ 4 falls on a date that one of LING463's Thứ 4 07:00-09:30
        // sessions also has, so both the times and the dates overlap. The expected text gives the
        // clashing code with the candidate's own day and time.
        var b = Section("TMDT099", "T1", "Thứ 4, từ 09:00 đến 10:00, Ph A1, 27/01/27");

        var info = ConflictService.Analyze(b, [a]);

        Assert.True(info.HasConflict);
        Assert.Equal("LING463 (Thứ 4 09:00–10:00)", Assert.Single(info.RealConflicts));
    }

    [Fact]
    public void SameSlotWithDisjointDates_IsOnlyADifferentPeriod()
    {
        var a = Section("KTCH009", "T102", Ktch009);
        // KTCH009 meets Thứ 2 07:00-11:25 in two date ranges, and this date range falls between
        // them. The times overlap but no date does, so the clash is listed by code and group and
        // does not count as a conflict.
        var b = Section("TMDT099", "T1", "Thứ 2, từ 08:00 đến 10:00, Ph A1, 01/02/27 đến 15/02/27");

        var info = ConflictService.Analyze(b, [a]);

        Assert.False(info.HasConflict);
        Assert.Equal("KTCH009 (T102)", Assert.Single(info.SameSlotDifferentPeriod));
    }

    [Fact]
    public void SessionEndingWhenAnotherStarts_IsNoClash()
    {
        var a = Section("A1", "1", "Thứ 2, 07:00-09:30");
        var b = Section("B1", "1", "Thứ 2, 09:30-11:00");

        // One section ends at 09:30 and the other starts at 09:30, and touching at that instant is
        // not an overlap.
        Assert.False(ConflictService.Analyze(b, [a]).HasConflict);
    }

    [Fact]
    public void SelectedSectionOfTheSameCode_IsTheSameSubjectNotAClash()
    {
        var chosen = Section("LING463", "T101", Ling463);
        // The code differs only in case, so codes are expected to match ignoring case.
        var other = Section("ling463", "T102", Ling463);

        var info = ConflictService.Analyze(other, [chosen]);

        // Assert.Same requires the very object held in the draft.
        Assert.Same(chosen, info.SameSubjectSelected);
        Assert.False(info.HasConflict);
        // The section itself is skipped.
        Assert.Null(ConflictService.Analyze(chosen, [chosen]).SameSubjectSelected);
    }

    [Fact]
    public void CountSelectedConflictPairs_CountsEachClashingPairOnce()
    {
        var a = Section("A1", "1", "Thứ 2, 07:00-09:00\nThứ 3, 07:00-09:00");
        var b = Section("B1", "1", "Thứ 2, 08:00-10:00\nThứ 3, 08:00-10:00");
        var c = Section("C1", "1", "Thứ 3, 08:30-09:30");
        var d = Section("D1", "1", "Thứ 6, 07:00-09:00");

        // Traced pairs: a with b clashes on two days but counts once, a with c and b with c clash
        // on Thứ 3, and d meets only on Thứ 6. That gives 3, and a with d gives 0.
        Assert.Equal(3, ConflictService.CountSelectedConflictPairs([a, b, c, d]));
        Assert.Equal(0, ConflictService.CountSelectedConflictPairs([a, d]));
    }
}
