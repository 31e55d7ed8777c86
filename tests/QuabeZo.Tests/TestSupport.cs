/*
 * Shared by the tests: sections built the way MainWindow.Hydrate builds them, the samples of
 * MainWindow.LoadSampleCourses, and a private LocalApplicationData for the services that write
 * there. Tests run one at a time because those services are static and share files.
 */
using System.Runtime.CompilerServices;
using QuabeZo.Models;
using QuabeZo.Services;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace QuabeZo.Tests;

internal static class TestSupport
{
    /// <summary>LING463's schedule from MainWindow.LoadSampleCourses.</summary>
    public const string Ling463 = "Thứ 3, từ 09:45 đến 12:15, Ph I3.203, GV Trần Đức Bình, 23/03/27 đến 06/04/27\nThứ 4, từ 07:00 đến 09:30, Ph I3.204, GV Trần Đức Bình, 06/01/27\nThứ 4, từ 07:00 đến 09:30, Ph E-Learning 020, GV Trần Đức Bình, 27/01/27\nThứ 4, từ 07:00 đến 09:30, Ph I3.204, GV Trần Đức Bình, 07/04/27";
    /// <summary>TMDT011's schedule from MainWindow.LoadSampleCourses.</summary>
    public const string Tmdt011 = "Thứ 4, từ 13:00 đến 17:25, Ph I4.108, GV Lê Thị Hà, 06/01/27\nThứ 4, từ 13:00 đến 17:25, Ph E-Learning 021, GV Lê Thị Hà, 27/01/27\nThứ 4, từ 13:00 đến 17:25, Ph I4.108, GV Lê Thị Hà, 07/04/27";
    /// <summary>TMDT017's schedule from MainWindow.LoadSampleCourses: no day, no time.</summary>
    public const string Tmdt017 = "GV Lê Thị Hà, 12/04/27 đến 09/05/27";
    /// <summary>KTCH009's schedule from MainWindow.LoadSampleCourses: one slot in two date ranges.</summary>
    public const string Ktch009 = "Thứ 2, từ 07:00 đến 11:25, Ph I4.110, GV Đỗ Gia Khánh, 04/01/27 đến 18/01/27\nThứ 2, từ 07:00 đến 11:25, Ph I4.110, GV Đỗ Gia Khánh, 22/02/27 đến 08/03/27";

    /// <summary>A section whose sessions are parsed from its schedule, as MainWindow.Hydrate does.</summary>
    public static CourseSection Section(string code, string group, string schedule, double credits = 3, int remaining = 10)
    {
        var sessions = ScheduleParser.Parse(schedule);
        return new CourseSection
        {
            Code = code, Name = code, Group = group, Credits = credits, Capacity = 60, Remaining = remaining,
            RawSchedule = schedule, Sessions = sessions, CompactLines = ScheduleParser.BuildCompactLines(sessions)
        };
    }

    /// <summary>The temporary folder that stands for LocalApplicationData in every test.</summary>
    public static readonly string DataHome = Path.Combine(Path.GetTempPath(), "QuabeZo.Tests." + Environment.ProcessId);

    /// <summary>
    /// Points LocalApplicationData ($XDG_DATA_HOME on Linux) at DataHome before any test runs; the
    /// folder must exist, or the services would write relative to the working directory.
    /// </summary>
    [ModuleInitializer]
    internal static void UsePrivateDataHome()
    {
        Directory.CreateDirectory(DataHome);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Directory.Delete(DataHome, true);
    }
}
