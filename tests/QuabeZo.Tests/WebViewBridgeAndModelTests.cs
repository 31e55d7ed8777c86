/*
 * WebViewBridge's script builders and its show-all script, and the rules of Models/CourseModels.cs
 * that the cards, the filters and the plan combo read.
 */
using System.Globalization;
using System.Text.Json;
using QuabeZo.Models;
using QuabeZo.Services;

namespace QuabeZo.Tests;

public class WebViewBridgeTests
{
    /// <summary>
    /// Holds a double quote, a quote that closes a call, a comment and a backslash, so a value
    /// pasted in raw would not parse back as the same literal.
    /// </summary>
    private const string Tricky = "AB\"C'); alert(1); //\\n";

    /// <summary>The JSON literal standing between the two markers of a built script.</summary>
    private static T Between<T>(string script, string before, string after)
    {
        // Slices from just past the first before marker to the next after marker and deserializes
        // that slice as JSON.
        var start = script.IndexOf(before, StringComparison.Ordinal) + before.Length;
        return JsonSerializer.Deserialize<T>(script[start..script.IndexOf(after, start, StringComparison.Ordinal)])!;
    }

    [Fact]
    public void Builders_PutCallerValuesInAsJson()
    {
        string[] keys = [Tricky + "||01||-", "TMDT011||KTTC.CQ.T102||-"];

        // Each builder must write the caller's value as a JSON literal right after a known piece
        // of script, so parsing it back gives the exact input.
        Assert.Equal(keys, Between<string[]>(WebViewBridge.BuildApplyCheckboxesScript(keys), "new Set(", ");\n"));
        Assert.Equal(Tricky, Between<string>(WebViewBridge.BuildClickPortalOptionScript(Tricky), "const target = norm(", ");\n"));
        Assert.Equal(Tricky, Between<string>(WebViewBridge.BuildClickSecondOptionScript(Tricky), "const target = norm(", ");\n"));
        Assert.Equal(Tricky, Between<string>(WebViewBridge.BuildOpenSecondDropdownScript(Tricky), "setter.call(second, ", ");\n"));
    }

    [Fact]
    public void ApplyScriptRowKey_HasTheFormOfCourseSectionKey()
    {
        var script = WebViewBridge.BuildApplyCheckboxesScript([]);

        // The page-side key joins column texts 1, 3 and 4 with ||. It uses N plus the 1-based row
        // number when column 3 is empty, and - when column 4 is, and it must match
        // CourseSection.Key.
        Assert.Contains("const key = txt(1) + '||' + (txt(3) || ('N' + (rowIndex + 1))) + '||' + (txt(4) || '-');", script);
        Assert.Equal("ABC123||02||-", new CourseSection { Code = "ABC123", Group = "02" }.Key);
    }

    /// <summary>
    /// A page of plain objects with just the DOM members the script reads: a filter bar with its
    /// own "Tất cả" button, then the pager, whose "Số dòng:" label sits inside wrapper divs.
    /// </summary>
    private const string PagerPage = """
var descendants = e => e.kids.filter(k => typeof k !== 'string').flatMap(k => [k, ...descendants(k)]);
var el = (tag, ...kids) => {
  const e = { tag, kids, parentElement: null, clicked: false, getAttribute: () => null };
  e.click = () => { e.clicked = true; };
  e.contains = o => { for (let p = o; p; p = p.parentElement) if (p === e) return true; return false; };
  e.querySelectorAll = sel => descendants(e).filter(d => sel.split(',').some(s => s.trim() === d.tag));
  Object.defineProperty(e, 'innerText', { get: () => kids.map(k => typeof k === 'string' ? k : k.innerText).join(' ') });
  kids.forEach(k => { if (typeof k !== 'string') k.parentElement = e; });
  return e;
};
var filterAll = el('button', 'Tất cả');
var pagerAll = el('button', 'Tất cả');
var document = el('html', el('body', el('div',
  el('div', el('span', 'Học kỳ'), filterAll),
  el('div', el('div', el('span', 'Số dòng:'), el('div', el('button', '50'), pagerAll))))));
var window = { getComputedStyle: () => ({ backgroundColor: '' }) };
""";

    [Fact]
    public void ShowAllRowsScript_ClicksThePagerButton()
    {
        // Jint runs the fake page, so document and window exist as globals when the script runs.
        var engine = new Jint.Engine().Execute(PagerPage);

        Assert.Equal("CLICKED_ALL", engine.Evaluate(WebViewBridge.ClickShowAllRowsScript).ToString());
        // Both buttons read Tất cả, and only the one near the Số dòng: label may be clicked, not
        // the filter bar's.
        Assert.Equal("true,false", engine.Evaluate("[pagerAll.clicked, filterAll.clicked].join()").ToString());
    }
}

public class CourseModelTests
{
    [Fact]
    public void ModelRules()
    {
        var half = new CourseSection { Capacity = 60, Remaining = 15 };
        // Enrolled is capacity minus remaining, 60 - 15 = 45, and the fill rate is 45 / 60 = 0.75.
        Assert.Equal((45, 0.75), (half.EnrolledCount, half.FillRate));
        var over = new CourseSection { Capacity = 60, Remaining = 70 };
        // Remaining above capacity clamps enrolled to 0 instead of -10.
        Assert.Equal((0, 0.0), (over.EnrolledCount, over.FillRate));
        // Zero capacity gives a fill rate of 0 rather than a division by zero.
        Assert.Equal(0.0, new CourseSection { Capacity = 0, Remaining = 0 }.FillRate);

        // Registration needs seats left and a row that is neither disabled nor dimmed on the page.
        Assert.True(half.CanRegister);
        Assert.False(new CourseSection { Remaining = 5, IsDisabledOnPage = true }.CanRegister);
        Assert.False(new CourseSection { Remaining = 5, IsDimmedRow = true }.CanRegister);
        Assert.False(new CourseSection { Remaining = 0 }.CanRegister);

        Assert.True(new CourseSection { ClassCode = "D24TMDT01" }.IsClassSpecific);
        // Class codes of *, - or blank count as not class-specific.
        Assert.All(new[] { "*", "-", " " }, code => Assert.False(new CourseSection { ClassCode = code }.IsClassSpecific));

        // ShortName keeps the text before " / " and leaves a name without it unchanged.
        Assert.Equal("Toán A", new CourseSection { Name = "Toán A / Math A" }.ShortName);
        Assert.Equal("Digital Marketing (0+2)", new CourseSection { Name = "Digital Marketing (0+2)" }.ShortName);

        // Day 8 shows as CN, and an empty room or date leaves that part out.
        Assert.Equal("CN  07:00–09:00", new CompactScheduleLine { DayOfWeek = 8, TimeRange = "07:00–09:00" }.DisplayText);
        Assert.Equal("Thứ 2  07:00–09:00   |   Phòng A1   |   06/01/27",
            new CompactScheduleLine { DayOfWeek = 2, TimeRange = "07:00–09:00", RoomSummary = "A1", DateSummary = "06/01/27" }.DisplayText);

        var culture = CultureInfo.CurrentCulture;
        // The label formats 15.5 with the current culture, so the culture is fixed to invariant
        // for a dot and restored in finally.
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        try
        {
            // 74.6 rounds to 75%. ToString gives the same label, and with no fill set the average
            // shows 0%.
            Assert.Equal("PA #2 · 3 ngày/tuần · 15.5 TC · ĐK TB 75%",
                new SchedulePlan { Rank = 2, StudyDaysCount = 3, TotalCredits = 15.5, AvgFillPercent = 74.6 }.SummaryLabel);
            Assert.Equal("PA #1 · 1 ngày/tuần · 15 TC · ĐK TB 0%", new SchedulePlan { Rank = 1, StudyDaysCount = 1, TotalCredits = 15 }.ToString());
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }
    }
}
