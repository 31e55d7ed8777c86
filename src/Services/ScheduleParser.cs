/*
 * Turns free-text Vietnamese timetable strings into structured sessions, groups them for compact
 * display, and sorts courses into categories. Parse splits the text at each weekday marker or line
 * break. In each piece it needs a day and a time range, then optionally picks up a room, a
 * lecturer and dates. BuildCompactLines merges sessions that share day, times and lecturer into
 * one summary line. NormalizeSearch strips diacritics and lowercases text, so ClassifyCategory can
 * match keywords written without accents.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using QuabeZo.Models;

namespace QuabeZo.Services;

public static class ScheduleParser
{
    /// <summary>
    /// The zero-width lookahead keeps each delimiter at the start of its own chunk: "Thứ 2, từ 7:00
    /// đến 9:00 Thứ 4 ..." splits into two chunks, each starting with "Thứ". Sunday written as "Chủ
    /// nhật" or "CN," and any line break also start a chunk.
    /// </summary>
    private static readonly Regex SplitChunkRegex = new(@"(?=Thứ\s+[2-7]|Chủ\s*nhật|\bCN\s*,|\n)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex DayRegex = new(@"Thứ\s*([2-7])", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex SundayRegex = new(@"Chủ\s*nhật|\bCN\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex FromToTimeRegex = new(@"từ\s*(\d{1,2}:\d{2})\s*đến\s*(\d{1,2}:\d{2})", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex DashTimeRegex = new(@"(\d{1,2}:\d{2})\s*[-–]\s*(\d{1,2}:\d{2})", RegexOptions.Compiled);
    /// <summary>
    /// Captures everything after "Ph" up to the next comma or newline.
    /// </summary>
    private static readonly Regex RoomRegex = new(@"Ph\.?\s*([^,\n]+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Captures lazily after "GV" and stops before a comma, the start of a d/m/ date, or the end of
    /// the chunk; for example, "GV abc 1/9/24" gives "abc" after trimming.
    /// </summary>
    private static readonly Regex LecturerRegex = new(@"GV\.?\s*([^,\n]+?)(?=,|\d{1,2}/\d{1,2}/|$)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex DateRangeRegex = new(@"(\d{1,2}/\d{1,2}/\d{2,4})\s*(?:đến|-|–)\s*(\d{1,2}/\d{1,2}/\d{2,4})", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// The lookarounds stop it from matching inside a longer run of digits.
    /// </summary>
    private static readonly Regex SingleDateRegex = new(@"(?<!\d)(\d{1,2}/\d{1,2}/\d{2,4})(?!\d)", RegexOptions.Compiled);

    public static CourseCategory ClassifyCategory(string? code, string? name)
    {
        // A null code is treated as empty; the code is trimmed and upper-cased before the prefix
        // checks.
        var c = (code ?? "").Trim().ToUpperInvariant();
        var n = NormalizeSearch(name);

        // Đồ án FIT / thực tập / khóa luận → loại riêng, KHÔNG tính chuyên ngành
        if (n.Contains("thuc tap") || n.Contains("do an") || n.Contains("khoa luan") || n.Contains("chuyen de tot nghiep"))
            return CourseCategory.InternshipProject;

        // Kiến thức chung: giáo dục quốc phòng/thể chất, LLCT, ngoại ngữ, AVCB,
        // Triết học, KT Chính trị, Chủ Nghĩa Xã Hội, Lịch sử Đảng, Tư Tưởng Hồ Chí Minh,
        // Pháp luật đại cương, THDC, Giáo dục thể chất, Giáo dục quốc phòng - bảo đảm an ninh Việt Nam
        if (c.StartsWith("KTCH") || c.StartsWith("GDTC") || c.StartsWith("GDQP") || c.StartsWith("LLCT")
            || c.StartsWith("ANQP") || c.StartsWith("AVCB") || c.StartsWith("NN") || c.StartsWith("THDC")
            || n.Contains("triet hoc") || n.Contains("kinh te chinh tri") || n.Contains("chu nghia xa hoi")
            || n.Contains("lich su dang") || n.Contains("tu tuong ho chi minh") || n.Contains("phap luat dai cuong")
            || n.Contains("giao duc the chat") || n.Contains("giao duc quoc phong") || n.Contains("dong nam bo")
            || n.Contains("tieng anh khong chuyen") || n.Contains("ky nang mem"))
            return CourseCategory.GeneralKnowledge;

        // Anything unmatched, including a null code and name, is counted as major core.
        return CourseCategory.MajorCore;
    }

    public static List<ScheduleSession> Parse(string? rawSchedule)
    {
        var list = new List<ScheduleSession>();
        if (string.IsNullOrWhiteSpace(rawSchedule))
            return list;

        // CR becomes LF so Windows line endings also split. CRLF leaves empty chunks, and the
        // Where drops them.
        var text = rawSchedule.Replace("\r", "\n").Trim();
        var chunks = SplitChunkRegex.Split(text).Select(c => c.Trim()).Where(c => !string.IsNullOrWhiteSpace(c));

        foreach (var chunk in chunks)
        {
            int? dayOfWeek = null;
            var dayMatch = DayRegex.Match(chunk);
            if (dayMatch.Success)
                dayOfWeek = int.Parse(dayMatch.Groups[1].Value, CultureInfo.InvariantCulture);
            else if (SundayRegex.IsMatch(chunk))
                dayOfWeek = 8;

            // The "từ … đến …" form is tried first, and the dash form is the fallback.
            var timeMatch = FromToTimeRegex.Match(chunk);
            if (!timeMatch.Success)
                timeMatch = DashTimeRegex.Match(chunk);

            // A chunk that lacks either a day or a time range adds no session.
            if (dayOfWeek.HasValue && timeMatch.Success)
            {
                var startStr = timeMatch.Groups[1].Value;
                var endStr = timeMatch.Groups[2].Value;
                // Times become minutes since midnight; for example, "13:30" gives 810.
                var startMin = ParseMinutes(startStr);
                var endMin = ParseMinutes(endStr);

                if (startMin.HasValue && endMin.HasValue)
                {
                    var roomMatch = RoomRegex.Match(chunk);
                    var room = roomMatch.Success ? roomMatch.Groups[1].Value.Trim() : "";

                    var lecMatch = LecturerRegex.Match(chunk);
                    var lecturer = lecMatch.Success ? lecMatch.Groups[1].Value.Trim() : "";

                    DateTime? start = null, end = null;
                    var dateLabel = "";
                    var dateRange = DateRangeRegex.Match(chunk);
                    // A date range takes priority; otherwise a single date sets both start and
                    // end. A date that fails to parse leaves that bound null but keeps its label
                    // text.
                    if (dateRange.Success)
                    {
                        start = ParseVnDate(dateRange.Groups[1].Value);
                        end = ParseVnDate(dateRange.Groups[2].Value);
                        dateLabel = dateRange.Groups[1].Value + "–" + dateRange.Groups[2].Value;
                    }
                    else
                    {
                        var single = SingleDateRegex.Match(chunk);
                        if (single.Success)
                        {
                            start = end = ParseVnDate(single.Groups[1].Value);
                            dateLabel = single.Groups[1].Value;
                        }
                    }

                    // Before 720 (12:00) is "sang", before 1050 (17:30) is "chieu", and later is
                    // "toi"; for example, 810 falls in "chieu".
                    var period = startMin.Value < 720 ? "sang" : startMin.Value < 1050 ? "chieu" : "toi";

                    list.Add(new ScheduleSession
                    {
                        DayOfWeek = dayOfWeek.Value,
                        StartStr = startStr,
                        EndStr = endStr,
                        StartMinutes = startMin.Value,
                        EndMinutes = endMin.Value,
                        Period = period,
                        Room = room,
                        Lecturer = lecturer,
                        StartDate = start,
                        EndDate = end,
                        DateLabel = dateLabel
                    });
                }
            }
        }

        return list;
    }

    public static List<CompactScheduleLine> BuildCompactLines(List<ScheduleSession> sessions)
    {
        var lines = new List<CompactScheduleLine>();
        // Times are grouped as text, so "7:00" and "07:00" land in separate lines. Rooms and dates
        // may differ within a group.
        foreach (var g in sessions.GroupBy(s => (s.DayOfWeek, s.StartStr, s.EndStr, s.Lecturer)))
        {
            // Sessions are sorted by start date, with undated sessions last.
            var group = g.OrderBy(s => s.StartDate ?? DateTime.MaxValue).ToList();
            var rooms = group.Select(s => s.Room).Where(r => !string.IsNullOrWhiteSpace(r)).Distinct().ToList();
            string roomText;
            // Up to two distinct rooms are joined with " / "; with more, only the first is shown
            // plus a count, so four rooms give "A (+3 phòng)".
            if (rooms.Count <= 2)
                roomText = string.Join(" / ", rooms);
            else
                roomText = $"{rooms[0]} (+{rooms.Count - 1} phòng)";

            string dateSummary;
            var withDates = group.Where(s => s.StartDate.HasValue).ToList();
            if (withDates.Count == 0)
                dateSummary = "";
            else if (group.Count == 1)
                dateSummary = group[0].DateLabel;
            else
            {
                var earliest = withDates.Min(s => s.StartDate!.Value);
                var latest = withDates.Max(s => s.EndDate ?? s.StartDate!.Value);
                dateSummary = $"{group.Count} buổi ({earliest:dd/MM/yy} → {latest:dd/MM/yy})";
            }

            lines.Add(new CompactScheduleLine
            {
                DayOfWeek = g.Key.DayOfWeek,
                TimeRange = g.Key.StartStr + "–" + g.Key.EndStr,
                RoomSummary = roomText,
                Lecturer = g.Key.Lecturer,
                DateSummary = dateSummary,
                HasELearning = group.Any(s => s.IsELearning),
                SessionCount = group.Count
            });
        }
        return lines;
    }

    public static string NormalizeSearch(string? input)
    {
        if (string.IsNullOrWhiteSpace(input))
            return "";
        // FormD splits accented letters into a base letter plus combining marks, and the loop
        // drops the marks. đ and Đ do not decompose, so they are mapped to d explicitly; for
        // example, "Đồ án" becomes "do an".
        var formD = input.Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(formD.Length);
        foreach (var ch in formD)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark)
                sb.Append(ch is 'đ' or 'Đ' ? 'd' : char.ToLowerInvariant(ch));
        }
        return sb.ToString();
    }

    private static int? ParseMinutes(string hhmm)
    {
        var parts = hhmm.Split(':');
        if (parts.Length != 2) return null;
        if (!int.TryParse(parts[0], out var h) || !int.TryParse(parts[1], out var m))
            return null;
        // For example, "7:05" gives 425.
        return h * 60 + m;
    }

    private static DateTime? ParseVnDate(string dmy)
    {
        var parts = dmy.Split('/');
        if (parts.Length != 3)
            return null;
        if (!int.TryParse(parts[0], out var d) || !int.TryParse(parts[1], out var m) || !int.TryParse(parts[2], out var y))
            return null;
        // Two-digit years are placed in the 2000s, so "1/9/24" becomes 1 September 2024.
        if (y < 100) y += 2000;
        try
        {
            // An impossible date such as 31/02 throws in the constructor and comes back as null.
            return new DateTime(y, m, d);
        }
        catch
        {
            return null;
        }
    }
}
