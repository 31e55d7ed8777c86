/*
 * DraftStorageService (drafts.json) and DebugLogService (scan_debug.log), both under the private
 * LocalApplicationData folder that TestSupport sets up.
 */
using System.Text.RegularExpressions;
using QuabeZo.Services;

namespace QuabeZo.Tests;

public class DraftStorageServiceTests
{
    /// <summary>
    /// LocalApplicationData resolves to DataHome during tests, so the file lands in a QuabeZo
    /// folder there.
    /// </summary>
    private static readonly string DraftsPath = Path.Combine(TestSupport.DataHome, "QuabeZo", "drafts.json");

    public DraftStorageServiceTests()
    {
        // Runs before every test, because xUnit builds a new instance each time, so each test
        // starts without the file.
        if (File.Exists(DraftsPath)) File.Delete(DraftsPath);
    }

    [Fact]
    public void SavedSlot_LoadsBack_AndOtherSlotsStay()
    {
        // All slots share one file, so saving PA_B must leave PA_A as it was.
        DraftStorageService.SaveSlot("PA_A", ["LING463||KTTC.CQ.T101||-", "TMDT011||KTTC.CQ.T102||-"]);
        DraftStorageService.SaveSlot("PA_B", ["KTCH009||KTCH.CQ.T102||-"]);

        Assert.Equal(["LING463||KTTC.CQ.T101||-", "TMDT011||KTTC.CQ.T102||-"], DraftStorageService.LoadSlot("PA_A"));
        Assert.Equal(["KTCH009||KTCH.CQ.T102||-"], DraftStorageService.LoadSlot("PA_B"));
        Assert.True(File.Exists(DraftsPath));
    }

    [Fact]
    public void Keys_AreDeduplicatedCaseInsensitively_KeepingTheFirstSpelling()
    {
        // Keys differing only in case are dropped; the first spelling and the original order are
        // kept.
        DraftStorageService.SaveSlot("WANTED_SUBJECTS", ["TMDT", "tmdt", "LING463"]);

        Assert.Equal(["TMDT", "LING463"], DraftStorageService.LoadSlot("WANTED_SUBJECTS"));
    }

    [Fact]
    public void UnknownSlotOrDamagedFile_GivesAnEmptyResult()
    {
        DraftStorageService.SaveSlot("PA_A", ["X||1||-"]);
        // An unknown slot gives an empty list; Assert.Empty would throw on null.
        Assert.Empty(DraftStorageService.LoadSlot("PA_B"));

        // Unparseable JSON is treated as no data by both LoadAll and LoadSlot.
        File.WriteAllText(DraftsPath, "{ not json");
        Assert.Empty(DraftStorageService.LoadAll());
        Assert.Empty(DraftStorageService.LoadSlot("PA_A"));
    }
}

public class DebugLogServiceTests
{
    [Fact]
    public void Log_WritesTimedLineToMemoryAndFile()
    {
        // The log is static and shared, so Clear keeps lines from earlier tests from shifting the
        // indexes.
        DebugLogService.Clear();

        DebugLogService.Log("SESSION", "Check=OK", 12);
        DebugLogService.Log("NAV", "Manual F5 reload");

        var lines = DebugLogService.GetFullLog().Split(Environment.NewLine);
        // A line is a millisecond timestamp in brackets, the tag in brackets, the message, and the
        // duration as "(n ms)" when one is given.
        Assert.Matches(@"^\[\d{2}:\d{2}:\d{2}\.\d{3}\] \[SESSION\] Check=OK \(12 ms\)$", lines[0]);
        Assert.Matches(@"^\[\d{2}:\d{2}:\d{2}\.\d{3}\] \[NAV\] Manual F5 reload$", lines[1]);
        // The file must hold exactly the lines kept in memory.
        Assert.Equal(lines, File.ReadAllLines(DebugLogService.LogFilePath));
        Assert.StartsWith(TestSupport.DataHome, DebugLogService.LogFilePath);
    }

    [Fact]
    public void Memory_KeepsTheLast500Lines_FileKeepsAll()
    {
        DebugLogService.Clear();

        // After 510 writes, memory keeps m10 through m509, the last 500, while the file keeps all
        // 510.
        for (var i = 0; i < 510; i++) DebugLogService.Log("SCAN", "m" + i);

        var lines = DebugLogService.GetFullLog().Split(Environment.NewLine);
        Assert.Equal(500, lines.Length);
        Assert.EndsWith("] m10", lines[0]);
        Assert.Equal(510, File.ReadAllLines(DebugLogService.LogFilePath).Length);
    }

    [Fact]
    public void Clear_EmptiesMemoryAndFile_AndGivesThePlaceholder()
    {
        DebugLogService.Log("INIT", "App started");

        DebugLogService.Clear();

        // After Clear the log shows placeholder text rather than an empty string, and the file
        // still exists but is empty.
        Assert.Equal("(Chưa có log nào)", DebugLogService.GetFullLog());
        Assert.Equal("", File.ReadAllText(DebugLogService.LogFilePath));
    }
}
