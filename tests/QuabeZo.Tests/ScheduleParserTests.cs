/*
 * ScheduleParser: the schedule text of a scraped row turned into sessions, compact card lines,
 * a category and search text.
 */
using QuabeZo.Models;
using QuabeZo.Services;
using static QuabeZo.Tests.TestSupport;

namespace QuabeZo.Tests;

public class ScheduleParserTests
{
    [Fact]
    public void Parse_ReadsEveryPartOfTheSampleLines()
    {
        // LING463 has four lines, each with a day, a time, a room after Ph, a lecturer after GV,
        // and a date or date range.
        var sessions = ScheduleParser.Parse(Ling463);

        Assert.Equal(4, sessions.Count);
        var first = sessions[0];
        // Minutes count from midnight: 09:45 is 9*60+45 = 585, and 12:15 is 735.
        Assert.Equal((3, "09:45", "12:15", 585, 735), (first.DayOfWeek, first.StartStr, first.EndStr, first.StartMinutes, first.EndMinutes));
        Assert.Equal(("I3.203", "Trần Đức Bình", "sang"), (first.Room, first.Lecturer, first.Period));
        Assert.Equal((new DateTime(2027, 3, 23), new DateTime(2027, 4, 6)), (first.StartDate, first.EndDate));
        Assert.Equal("23/03/27–06/04/27", first.DateLabel);
        // A single date is both the start and the end.
        Assert.Equal((new DateTime(2027, 1, 6), new DateTime(2027, 1, 6), "06/01/27"), (sessions[1].StartDate, sessions[1].EndDate, sessions[1].DateLabel));
        // The third line's room is E-Learning 020, which marks that session as e-learning.
        Assert.True(sessions[2].IsELearning);
    }

    /// <summary>
    /// The cases set the period limits by start time: before 12:00 is sang, 12:00 to 17:29 is
    /// chieu, and 17:30 onward is toi. Chủ nhật and CN both give day 8, and the dash form parses
    /// like the từ/đến form.
    /// </summary>
    [Theory]
    [InlineData("Thứ 4, từ 11:59 đến 13:00", 4, "sang")]
    [InlineData("Thứ 4, từ 12:00 đến 13:00", 4, "chieu")]
    [InlineData("Thứ 4, từ 17:29 đến 19:00", 4, "chieu")]
    [InlineData("Thứ 4, từ 17:30 đến 20:00", 4, "toi")]
    [InlineData("Chủ nhật, từ 07:00 đến 09:00", 8, "sang")]
    [InlineData("CN, 13:00-15:00, Ph A1", 8, "chieu")]
    public void Parse_GivesDayAndPeriod(string line, int day, string period)
    {
        var s = Assert.Single(ScheduleParser.Parse(line));
        Assert.Equal((day, period), (s.DayOfWeek, s.Period));
    }

    /// <summary>
    /// A session needs both a day and a time. Tmdt017 has neither, the second line has a day but no
    /// time, and empty text gives an empty list.
    /// </summary>
    [Theory]
    [InlineData(Tmdt017)]
    [InlineData("Thứ 2, Ph I4.110, GV Đỗ Gia Khánh")]
    [InlineData("")]
    public void Parse_LineWithoutDayOrTime_GivesNoSession(string raw) => Assert.Empty(ScheduleParser.Parse(raw));

    [Fact]
    public void BuildCompactLines_MergesSessionsOfOneSlotAndLecturer()
    {
        // Two lines result: the Thứ 3 slot alone, and the three Thứ 4 07:00-09:30 sessions with
        // one lecturer merged.
        var lines = ScheduleParser.BuildCompactLines(ScheduleParser.Parse(Ling463));

        Assert.Equal(2, lines.Count);
        Assert.Equal(("09:45–12:15", "I3.203", "23/03/27–06/04/27", 1), (lines[0].TimeRange, lines[0].RoomSummary, lines[0].DateSummary, lines[0].SessionCount));
        var merged = lines[1];
        // Two distinct rooms are joined with " / " in listed order. HasELearning is set because
        // one of the merged sessions is e-learning.
        Assert.Equal((4, "I3.204 / E-Learning 020", 3, true), (merged.DayOfWeek, merged.RoomSummary, merged.SessionCount, merged.HasELearning));
        // The summary counts the sessions and spans the earliest to the latest date.
        Assert.Equal("3 buổi (06/01/27 → 07/04/27)", merged.DateSummary);

        var threeRooms = ScheduleParser.BuildCompactLines(ScheduleParser.Parse(
            "Thứ 5, 07:00-09:00, Ph A1, GV X, 01/02/27\nThứ 5, 07:00-09:00, Ph A2, GV X, 08/02/27\nThứ 5, 07:00-09:00, Ph A3, GV X, 15/02/27"));
        // With three rooms, the first is kept and the rest are counted.
        Assert.Equal("A1 (+2 phòng)", Assert.Single(threeRooms).RoomSummary);

        // Another lecturer in the same slot is a line of its own.
        Assert.Equal(2, ScheduleParser.BuildCompactLines(ScheduleParser.Parse("Thứ 5, 07:00-09:00, GV X\nThứ 5, 07:00-09:00, GV Y")).Count);
    }

    /// <summary>
    /// Names with Thực tập or Đồ án give InternshipProject. The other rows give GeneralKnowledge
    /// or, as with LING463, fall through to MajorCore.
    /// </summary>
    [Theory]
    [InlineData("TMDT017", "Thực tập doanh nghiệp 2 (0+3)", CourseCategory.InternshipProject)]
    [InlineData("FIT123", "Đồ án chuyên ngành", CourseCategory.InternshipProject)]
    [InlineData("KTCH009", "Những vấn đề kinh tế - xã hội Đông Nam bộ (2+0)", CourseCategory.GeneralKnowledge)]
    [InlineData("gdtc01", "Bơi lội", CourseCategory.GeneralKnowledge)]
    [InlineData("PHIL101", "Triết học Mác - Lênin", CourseCategory.GeneralKnowledge)]
    [InlineData("LING463", "Quản trị chuỗi cung ứng (3+0)", CourseCategory.MajorCore)]
    public void ClassifyCategory_ByNameThenCodeOrName(string code, string name, CourseCategory expected) =>
        Assert.Equal(expected, ScheduleParser.ClassifyCategory(code, name));

    [Fact]
    public void NormalizeSearch_StripsMarksAndMapsDToD()
    {
        // Marks are stripped and Đ, which has no decomposed form, is mapped to d separately. Null
        // gives an empty string.
        Assert.Equal("do gia khanh", ScheduleParser.NormalizeSearch("Đỗ Gia Khánh"));
        Assert.Equal("", ScheduleParser.NormalizeSearch(null));
    }
}
