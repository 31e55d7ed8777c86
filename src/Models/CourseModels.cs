/*
 * Data types for the scraped registration page and for the schedule views built from it.
 * RawScrapedCourse mirrors one course entry from the page's JSON, and CourseSection adds derived
 * values such as fill rate, whether the section can be registered, and a row key. Schedule
 * sessions and compact lines hold timetable details, while ConflictInfo, PeriodOption and
 * SchedulePlan carry conflict checks, period filters and ranked plans for display.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace QuabeZo.Models;

public enum CourseCategory
{
    GeneralKnowledge, MajorCore, InternshipProject
}

public enum OptimizeStrategy
{
    MostPopular, FewestDays, AvoidEarlyMorning, PreferMorning, PreferELearning
}

/// <summary>
/// DayOfWeek uses 2 to 7 for weekdays and 8 for Sunday, which DayLabel shows as "CN". The minute
/// fields hold the same times as the string fields, counted as minutes.
/// </summary>
public sealed class ScheduleSession
{
    public int DayOfWeek { get; init; }
    public string StartStr { get; init; } = "";
    public string EndStr { get; init; } = "";
    public int StartMinutes { get; init; }
    public int EndMinutes { get; init; }
    public string Period { get; init; } = "sang";
    public string Room { get; init; } = "";
    /// <summary>
    /// Rooms whose name contains "E-Learning" or "Online", in any letter case, count as remote
    /// sessions.
    /// </summary>
    public bool IsELearning => Room.Contains("E-Learning", StringComparison.OrdinalIgnoreCase)
                                || Room.Contains("Online", StringComparison.OrdinalIgnoreCase);
    public string Lecturer { get; init; } = "";
    public string DateLabel { get; init; } = "";
    public DateTime? StartDate { get; init; }
    public DateTime? EndDate { get; init; }
    public string DayLabel => DayOfWeek == 8 ? "CN" : $"Thứ {DayOfWeek}";
}

public sealed class CompactScheduleLine
{
    public int DayOfWeek { get; init; }
    public string TimeRange { get; init; } = "";
    public string RoomSummary { get; init; } = "";
    public string Lecturer { get; init; } = "";
    public string DateSummary { get; init; } = "";
    public string DayLabel => DayOfWeek == 8 ? "CN" : $"Thứ {DayOfWeek}";
    public bool HasELearning { get; init; }
    public int SessionCount { get; init; }

    /// <summary>
    /// Empty room or date parts are left out, so a line with only a day and time reads "Thứ 2
    /// 07:00-09:00" with no separators.
    /// </summary>
    public string DisplayText
    {
        get
        {
            var parts = new List<string> { DayLabel + "  " + TimeRange };
            if (!string.IsNullOrWhiteSpace(RoomSummary))  parts.Add("Phòng " + RoomSummary);
            if (!string.IsNullOrWhiteSpace(DateSummary))  parts.Add(DateSummary);
            return string.Join("   |   ", parts);
        }
    }
}

public sealed class CourseSection
{
    public int RowIndex { get; init; }
    public string Code { get; init; } = "";
    public string Name { get; init; } = "";
    /// <summary>
    /// Keeps only the text before the first slash, so "Toán A/Math A" gives "Toán A". A name with
    /// no slash is kept whole.
    /// </summary>
    public string ShortName => Name.Split('/')[0].Trim();
    public string Group { get; init; } = "";
    public string PracGroup { get; init; } = "-";
    public double Credits { get; init; }
    public string ClassCode { get; init; } = "";
    public int Capacity { get; init; }
    public int Remaining { get; init; }
    /// <summary>
    /// Capacity 60 with 15 remaining gives 45 enrolled and a FillRate of 0.75. If Remaining exceeds
    /// Capacity the count is held at 0, and when Capacity is 0 the FillRate is 0.
    /// </summary>
    public int EnrolledCount => Math.Max(0, Capacity - Remaining);
    public double FillRate => Capacity > 0 ? (double)EnrolledCount / Capacity : 0;
    public string RawSchedule { get; init; } = "";
    public bool IsCheckedOnPage { get; set; }
    public bool IsDisabledOnPage { get; set; }
    public bool IsDimmedRow { get; set; }
    /// <summary>
    /// These are the same conditions under which ScrapeTableScript sets a lock reason: disabled,
    /// dimmed, or no seats left.
    /// </summary>
    public bool CanRegister => !IsDisabledOnPage && !IsDimmedRow && Remaining > 0; 
    public string LockReason { get; set; } = "";
    public CourseCategory Category { get; init; }
    /// <summary>
    /// "*" and "-" are treated as placeholders meaning no specific class.
    /// </summary>
    public bool IsClassSpecific => !string.IsNullOrWhiteSpace(ClassCode) && ClassCode != "*" && ClassCode != "-";
    public List<ScheduleSession> Sessions { get; set; } = new();
    public List<CompactScheduleLine> CompactLines { get; set; } = new();
    public bool HasELearning => Sessions.Any(s => s.IsELearning);
    /// <summary>
    /// Must match the key format in WebViewBridge.BuildApplyCheckboxesScript, including the "-"
    /// default for PracGroup; otherwise the page would untick selected sections.
    /// </summary>
    public string Key => $"{Code}||{Group}||{PracGroup}";
    public string CategoryLabel => Category switch
    {
        CourseCategory.GeneralKnowledge => "Kiến thức chung",
        CourseCategory.InternshipProject => "Thực tập / Đồ án",
        _ => "Chuyên ngành"
    };
}

public sealed class RegisteredCourse
{
    public string Code { get; init; } = "";
    public string Name { get; init; } = "";
    public string Group { get; init; } = "";
    public double Credits { get; init; }
    public string TuitionFee { get; init; } = "";
    public string Status { get; init; } = "";
}

public sealed class ConflictInfo
{
    public List<string> RealConflicts { get; init; } = new();
    public List<string> SameSlotDifferentPeriod { get; init; } = new();
    public CourseSection? SameSubjectSelected { get; init; }
    /// <summary>
    /// Only RealConflicts count, so same-slot entries for a different period and a selected
    /// same-subject section do not make HasConflict true.
    /// </summary>
    public bool HasConflict => RealConflicts.Count > 0;
}

public sealed class PeriodOption
{
    public string Key { get; init; } = "all";
    public string Label { get; init; } = "📅 Tất cả các tuần / đợt";
    public DateTime? StartDate { get; init; }
    public DateTime? EndDate { get; init; }

    /// <summary>
    /// Returns the label so a list control bound to these objects shows readable text.
    /// </summary>
    public override string ToString() => Label;
}

public sealed class SchedulePlan
{
    public int Rank { get; set; }
    public List<CourseSection> Courses { get; init; } = new();
    public double Score { get; init; }
    public int StudyDaysCount { get; init; }
    public double TotalCredits { get; init; }
    public double AvgFillPercent { get; init; }
    public int ELearningCount { get; init; }
    /// <summary>
    /// A TotalCredits of 15.5 shows as "15.5 TC" and 15.0 as "15 TC". The fill percent is rounded
    /// to a whole number.
    /// </summary>
    public string SummaryLabel =>
        $"PA #{Rank} · {StudyDaysCount} ngày/tuần · {TotalCredits:0.#} TC · ĐK TB {AvgFillPercent:0}%";

    public override string ToString() => SummaryLabel;
}
/// <summary>
/// Property names match the fields of each courses entry in ScrapeTableScript's JSON, apart from
/// letter case. The field "prac" maps to Prac, and defaults apply where a field is absent.
/// </summary>
public sealed class RawScrapedCourse
{
    public int RowIndex { get; set; }
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public string Group { get; set; } = "";
    public string Prac { get; set; } = "-";
    public double Credits { get; set; }
    public string ClassCode { get; set; } = "";
    public int Capacity { get; set; }
    public int Remaining { get; set; }
    public string RawSchedule { get; set; } = "";
    public bool IsCheckedOnPage { get; set; }
    public bool IsDisabledOnPage { get; set; }
    public bool IsDimmedRow { get; set; }
    public string LockReason { get; set; } = "";
}
