/*
 * Drives the registration portal inside an embedded WebView2 by injecting JavaScript that logs in,
 * picks portal filters, reads the open-section and registered tables, and ticks checkboxes. The
 * parsed sections are then shown as filterable cards, a weekly timetable and saved drafts. Scraped
 * rows flow from ScrapeFromPortalAsync through Hydrate into _courses, and the student's choices
 * live in _selectedKeys and _pinnedKeys, which the renderers, the auto-scheduler and the apply
 * step all read. Navigation events, button handlers and polling loops share one WebView2 instance;
 * _isScanningCtdt and the startup flags decide which of them may act after each page load.
 * Programmatic combo rebuilds are wrapped in _isInitializing so they do not re-render halfway
 * through.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Shapes;
using Microsoft.Web.WebView2.Core;
using QuabeZo.Models;
using QuabeZo.Services;

namespace QuabeZo;

public partial class MainWindow : Window
{
    /// <summary>
    /// Loaded at startup and whenever the hub returns to the registration page. NavigationCompleted
    /// and the session script test the current URL for the "course-registration" path to tell this
    /// page apart from login redirects.
    /// </summary>
    private const string PortalUrl = "https://dangkyhocphan.privavel.edu.vn/course-registration/";
    /// <summary>
    /// Opened by NavBtnCtdt_Click. Its polling loop skips every second in which the WebView source
    /// is not yet on this page's host.
    /// </summary>
    private const string CtdtUrl = "https://dkmh.privavel.edu.vn/#/ctdt";
    /// <summary>
    /// Timetable scale of 60 px per hour and 1 px per minute, so a full hour row equals 60 minutes
    /// × 1 px. The 07:00 line sits at y = 0.
    /// </summary>
    private const double HourHeight = 60;
    private const double MinuteHeight = 1;
    /// <summary>
    /// Palette indexed by StripeFor, so every card of one subject code gets the same left border
    /// colour.
    /// </summary>
    private static readonly string[] SubtleStripes = ["#FFFFFF", "#D4D4D4", "#A3A3A3", "#E5E5E5", "#737373", "#BDBDBD"];

    /// <summary>
    /// Master list behind every view. ScrapeFromPortalAsync replaces or merges it by
    /// CourseSection.Key, and LoadSampleCourses seeds it before any scrape.
    /// </summary>
    private readonly List<CourseSection> _courses = [];
    /// <summary>
    /// Filled from the portal's registered table. It is cleared and refilled on every scrape call
    /// that gets past the session check.
    /// </summary>
    private readonly List<RegisteredCourse> _registeredCourses = [];
    /// <summary>
    /// Draft selection as case-insensitive section keys. ToggleCourse and TogglePin keep at most
    /// one key per subject code, but ApplyPlan, LoadSlot and page ticks adopted during a scrape add
    /// keys without that check.
    /// </summary>
    private readonly HashSet<string> _selectedKeys = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Passed to the auto-scheduler as fixed choices. TogglePin adds a key here and to
    /// _selectedKeys together, and deselecting in ToggleCourse removes it from both.
    /// </summary>
    private readonly HashSet<string> _pinnedKeys = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Plans from the last auto-schedule run, bound as the items of CboGeneratedPlans.
    /// </summary>
    private List<SchedulePlan> _generatedPlans = [];
    /// <summary>
    /// Starts true so SelectionChanged, TextChanged and Checked handlers return early while
    /// InitializeComponent applies XAML defaults. It is set again around every programmatic
    /// ItemsSource or selection swap so those do not re-render midway.
    /// </summary>
    private bool _isInitializing = true;
    /// <summary>
    /// Never reset, so only the very first registration-page load of a run triggers the automatic
    /// reload.
    /// </summary>
    private bool _didStartupReload;  // autoF5 đúng 1 lần sau khi mở trang cổng
    /// <summary>
    /// Set back to false whenever a non-registration page loads, so returning from a login triggers
    /// another automatic scrape.
    /// </summary>
    private bool _didStartupAutoScrape; // autoScrape đúng 1 lần sau khi trang đã đồng bộ
    /// <summary>
    /// Compared with DateTime.Now against a 15-second window before each automatic Google-button
    /// click.
    /// </summary>
    private DateTime _lastAutoLoginAttempt = DateTime.MinValue; // Để tránh lặp vòng lặp auto-login Google
    /// <summary>
    /// Tags restored by the dropdown rebuilders and the week filter. "all" means no filter for each
    /// of them.
    /// </summary>
    private string _selectedWeekKey = "all";
    private string _selectedLecturer = "all";
    private string _selectedDay = "all";
    private string _selectedSubject = "all";
    /// <summary>
    /// Subject codes the student wants this term. They are saved to the WANTED_SUBJECTS slot after
    /// every change, and the "only wanted" filter matches them as substrings of code or short name.
    /// </summary>
    private readonly HashSet<string> _wantedSubjects = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Filled only by the NavBtnCtdt_Click scan and restored from COMPLETED_CTDT at startup. It
    /// drives the hide-completed filter and the green badge on cards.
    /// </summary>
    private readonly HashSet<string> _completedCodes = new(StringComparer.OrdinalIgnoreCase); // Các môn đã học CTĐT
    private readonly HashSet<string> _requiredCodes = new(StringComparer.OrdinalIgnoreCase);  // Các môn bắt buộc CTĐT
    /// <summary>
    /// Code-to-name pairs added by BtnLoadAllPortalSubjects_Click and never cleared.
    /// UpdatePickWantDropdown lays local section names over it.
    /// </summary>
    private readonly Dictionary<string, string> _portalSubjectCatalog = new(StringComparer.OrdinalIgnoreCase); // Catalog lấy từ cổng gốc
    /// <summary>
    /// True while NavBtnCtdt_Click is polling. NavigationCompleted ignores every load during that
    /// time, and NavBtnPortal_Click clears it to end the loop.
    /// </summary>
    private bool _isScanningCtdt;
    /// <summary>
    /// Update found by either check and consumed by BtnRemoteUpdate_Click. It stays null when no
    /// update exists.
    /// </summary>
    private RemoteUpdateInfo? _pendingUpdate;

    /// <summary>
    /// Restores the persisted wanted, completed and required sets, seeds sample sections and
    /// renders the courses view before WebView2 exists. The portal starts loading only from the
    /// Loaded handler hooked at the end.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();
        // The debug log is wiped on every launch, so it only holds entries from the current run.
        DebugLogService.Clear();
        DebugLogService.Log("INIT", "App started v6.3");

        // Tải các môn muốn học đã lưu trước đó
        foreach (var w in DraftStorageService.LoadSlot("WANTED_SUBJECTS")) _wantedSubjects.Add(w);
        foreach (var c in DraftStorageService.LoadSlot("COMPLETED_CTDT")) _completedCodes.Add(c);
        foreach (var r in DraftStorageService.LoadSlot("REQUIRED_CTDT")) _requiredCodes.Add(r);

        // Sample sections keep the hub usable offline. The first non-merge scrape that finds rows
        // clears them.
        LoadSampleCourses();
        _isInitializing = false;
        SwitchView("courses");
        RenderHub();
        // WebView2 setup is deferred to Loaded; until it completes, CoreWebView2 is null and every
        // portal handler returns early.
        Loaded += MainWindow_Loaded;
    }

    /// <summary>
    /// Creates a WebView2 environment whose user data folder sits under LocalApplicationData, so
    /// cookies and the portal login persist across restarts. It subscribes NavigationCompleted
    /// before the first Navigate so the startup reload and scrape sequence sees that very first
    /// load.
    /// </summary>
    private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        try
        {
            var userDataDir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QuabeZo", "WebView2Data");
            System.IO.Directory.CreateDirectory(userDataDir);

            // A null browser folder tells WebView2 to use the installed runtime.
            var env = await CoreWebView2Environment.CreateAsync(null, userDataDir);
            await PortalWebView.EnsureCoreWebView2Async(env);
            PortalWebView.CoreWebView2.NavigationCompleted += CoreWebView2_NavigationCompleted;
            PortalWebView.CoreWebView2.Navigate(PortalUrl);
            TxtSidebarStatus.Text = "● Đang tải cổng PRIVAVEL...";
            TxtStatus.Text =
                "Đang mở dangkyhocphan.privavel.edu.vn và tự F5 đồng bộ phiên...";
            // Fire-and-forget, so a slow update check never delays the portal. It only touches the
            // UI when an update is returned.
            _ = CheckRemoteUpdateSilentlyAsync();
        }
        catch (Exception ex)
        {
            // On any failure CoreWebView2 stays null, and every later handler checks for that
            // before scripting.
            TxtSidebarStatus.Text = "● Lỗi WebView2";
            TxtStatus.Text = "Không khởi tạo được WebView2: " + ex.Message;
        }
    }

    // Trang đầu mở thường trắng → tự reload 1 lần khi đã load xong,
    // rồi tự quét bảng nếu PRIVAVEL đã có môn mở đăng ký từ trước.
    private async void CoreWebView2_NavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        // Failed loads are ignored entirely; only successful navigations advance the login, reload
        // or scrape steps below.
        if (!e.IsSuccess || PortalWebView.CoreWebView2 == null) return;
        var url = PortalWebView.CoreWebView2.Source ?? "";
        // While the Ctdt scan runs it owns navigation, so neither the login helper nor the
        // auto-scrape reacts to its page loads.
        if (_isScanningCtdt) return;

        // Any page outside the registration path is treated as a login step. Resetting the scrape
        // flag makes the next registration load scrape again.
        if (!url.Contains("course-registration", StringComparison.OrdinalIgnoreCase))
        {
            _didStartupAutoScrape = false;
            TxtSidebarStatus.Text = "● Cần đăng nhập";
            TxtSidebarStatus.Foreground = BrushFromHex("#FBBF24");

            // The 15-second window stops a redirect chain from clicking repeatedly, and the domain
            // test keeps the script from running on the external account chooser.
            if (ChkAutoGoogleLogin.IsChecked == true)
            {
                // Mỗi trang login (SSO redirect) chỉ tự bấm "Đăng nhập bằng tài khoản Google" 1 lần
                if ((DateTime.Now - _lastAutoLoginAttempt).TotalSeconds > 15 && url.Contains("privavel.edu.vn", StringComparison.OrdinalIgnoreCase))
                {
                    _lastAutoLoginAttempt = DateTime.Now;
                    SwitchView("portal");
                    TxtStatus.Text = "Đang tự bấm 'Đăng nhập bằng tài khoản Google' — bạn chỉ cần chọn tài khoản @student.privavel.edu.vn!";

                    // A 600 ms pause lets the login page render its buttons. The script clicks the
                    // first button or link whose text matches Google; its return value is not
                    // used.
                    await Task.Delay(600);
                    await PortalWebView.CoreWebView2.ExecuteScriptAsync(WebViewBridge.ClickGoogleSignInScript);
                }
            }
            return;
        }

        // On the first registration load, the page reloads once after 700 ms. That reload raises
        // NavigationCompleted again and falls through to the auto-scrape branch.
        if (!_didStartupReload)
        {
            _didStartupReload = true;
            TxtStatus.Text = "Đang tự F5 lại trang PRIVAVEL để nạp danh sách môn...";
            await Task.Delay(700);
            PortalWebView.CoreWebView2.Reload();
            return;
        }

        // The flag is set before any await so an overlapping NavigationCompleted cannot start a
        // second polling loop.
        if (!_didStartupAutoScrape)
        {
            _didStartupAutoScrape = true;
            TxtSidebarStatus.Text = "● Đã tải cổng PRIVAVEL";
            TxtSidebarStatus.Foreground = BrushFromHex("#4ADE80");

            // Dismisses an out-of-period modal first. The boolean result is ignored because every
            // scrape repeats the same check.
            await EnsureSessionAndDismissModalAsync();

            // Thử quét 10 lần (tối đa 7 giây) chờ bảng được nạp
            for (int i = 0; i < 10; i++)
            {
                await Task.Delay(700);
                // Polls up to 10 times, 700 ms apart (about 7 s). The first non-empty table
                // replaces the sample list and ends the loop.
                if (await ScrapeFromPortalAsync(switchToCourses: false, silentEmpty: true, tryExpandAll: true, renderUi: true) > 0)
                {
                    return; // Đã quét xong thành công!
                }
            }
            // Reached only when all ten attempts found no rows, typically because the student is
            // not logged in yet.
            TxtStatus.Text = "Đã tự F5 trang PRIVAVEL. Nếu bạn chưa đăng nhập, hãy vào mục 01 · Cổng PRIVAVEL để đăng nhập rồi bấm QUÉT BẢNG.";
        }
    }

    /// <summary>
    /// Shows one of four panels, with "ctdt" reusing the portal panel, swaps the nav pill styles,
    /// and sets the step header text. Only the timetable view re-renders on entry.
    /// </summary>
    private void SwitchView(string view)
    {
        ViewPortal.Visibility = view == "portal" || view == "ctdt" ? Visibility.Visible : Visibility.Collapsed;
        ViewCourses.Visibility = view == "courses" ? Visibility.Visible : Visibility.Collapsed;
        ViewTimetable.Visibility = view == "timetable" ? Visibility.Visible : Visibility.Collapsed;
        ViewPlans.Visibility = view == "plans" ? Visibility.Visible : Visibility.Collapsed;

        // Both styles are looked up from application resources on every switch. Exactly one nav
        // button gets the active style, or none for an unknown view.
        var activeStyle = (Style)Application.Current.Resources["NavPillActiveBtn"];
        var inactiveStyle = (Style)Application.Current.Resources["NavPillBtn"];
        NavBtnPortal.Style = view == "portal" ? activeStyle : inactiveStyle;
        NavBtnCtdt.Style = view == "ctdt" ? activeStyle : inactiveStyle;
        NavBtnCourses.Style = view == "courses" ? activeStyle : inactiveStyle;
        NavBtnTimetable.Style = view == "timetable" ? activeStyle : inactiveStyle;
        NavBtnPlans.Style = view == "plans" ? activeStyle : inactiveStyle;

        switch (view)
        {
            case "portal":
                TxtStepNum.Text = "01";
                TxtStepEyebrow.Text = "BƯỚC 1 · ĐĂNG NHẬP & CHỌN NGUỒN";
                TxtStepTitle.Text = "Cổng đăng ký học phần PRIVAVEL";
                TxtStepDesc.Text = "Đăng nhập tài khoản sinh viên, chọn bộ lọc CTĐT rồi bấm QUÉT BẢNG ở góc phải.";
                break;
            case "courses":
                TxtStepNum.Text = "02";
                TxtStepEyebrow.Text = "BƯỚC 2 · CHỌN HỌC PHẦN";
                TxtStepTitle.Text = "Lọc môn & chọn lớp học phần";
                TxtStepDesc.Text = "Tên môn hiển thị nổi bật trên từng thẻ, hỗ trợ gom theo môn học hoặc theo giảng viên.";
                break;
            case "timetable":
                TxtStepNum.Text = "03";
                TxtStepEyebrow.Text = "BƯỚC 3 · XEM LỊCH HỌC";
                TxtStepTitle.Text = "Thời khóa biểu dự kiến";
                TxtStepDesc.Text = "Kiểm tra trùng lịch theo từng ngày học và lọc xem theo từng tuần trong học kỳ.";
                RenderTimetable();
                break;
            case "plans":
                TxtStepNum.Text = "04";
                TxtStepEyebrow.Text = "BƯỚC 4 · DỰ PHÒNG";
                TxtStepTitle.Text = "Phương án dự phòng A / B";
                TxtStepDesc.Text = "Lưu sẵn nhiều phương án TKB để chuyển nhanh nếu lớp bị hết chỗ khi mở đăng ký.";
                break;
        }
    }

    /// <summary>
    /// Cancels a running Ctdt scan and shows the portal. It navigates only when the WebView is on
    /// another host, so an already loaded registration page keeps its filter and scroll state.
    /// </summary>
    private void NavBtnPortal_Click(object sender, RoutedEventArgs e)
    {
        _isScanningCtdt = false;
        SwitchView("portal");
        if (PortalWebView.CoreWebView2 != null)
        {
            var currentUrl = PortalWebView.CoreWebView2.Source ?? "";
            if (!currentUrl.Contains("dangkyhocphan.privavel.edu.vn", StringComparison.OrdinalIgnoreCase))
            {
                PortalWebView.CoreWebView2.Navigate(PortalUrl);
            }
        }
    }

    /// <summary>
    /// Opens CtdtUrl and polls once per second for up to 45 seconds, giving the student time to log
    /// in there. The first read with at least one valid row replaces both code sets, saves them,
    /// and returns to the registration page and course list.
    /// </summary>
    private async void NavBtnCtdt_Click(object sender, RoutedEventArgs e)
    {
        _isScanningCtdt = true;
        SwitchView("ctdt");
        // Overrides the header text that SwitchView just set for the shared portal panel.
        TxtStepNum.Text = "01";
        TxtStepEyebrow.Text = "ĐỒNG BỘ CHƯƠNG TRÌNH ĐÀO TẠO";
        TxtStepTitle.Text = "Quét môn đã học (dkmh.privavel.edu.vn)";
        TxtStepDesc.Text = "Đăng nhập (nếu cần) — Hub sẽ tự động đọc cột 'Đã học' & 'Môn bắt buộc' rồi lưu lại.";

        if (PortalWebView.CoreWebView2 == null)
        {
            _isScanningCtdt = false;
            return;
        }

        PortalWebView.CoreWebView2.Navigate(CtdtUrl);
        TxtStatus.Text = "Đang mở dkmh.privavel.edu.vn/#/ctdt để tự động quét các môn đã học...";

        for (var i = 0; i < 45; i++) // Tối đa chờ 45 giây đăng nhập/tải trang
        {
            // Checked before each wait, so NavBtnPortal_Click stops the loop within one second.
            if (!_isScanningCtdt) return; // Bị ngắt bởi nút khác

            await Task.Delay(1000);
            try
            {
                var current = PortalWebView.CoreWebView2.Source ?? "";
                // Seconds spent on login redirects are skipped without running the script.
                if (!current.Contains("dkmh.privavel.edu.vn", StringComparison.OrdinalIgnoreCase)) continue;

                // The script strips diacritics and maps đ to d so headers match unaccented
                // keywords. It picks the table whose header mentions a done column and a code or
                // name column, else the first table. Default columns 1, 5 and 6 are replaced by
                // header positions only when there are at least seven headers. Rows need seven
                // cells and a code of four or more letters or digits. A cell counts as marked when
                // its text is x, ✓ or v, mentions the done label, or holds a checked input, check
                // icon or svg.
                var resultRaw = SafeReadJsString(await PortalWebView.CoreWebView2.ExecuteScriptAsync(WebViewBridge.ScrapeCtdtTableScript));

                // Empty or non-object results mean the page or script is not ready yet, so polling
                // continues.
                if (string.IsNullOrWhiteSpace(resultRaw) || !resultRaw.StartsWith("{")) continue;

                using var doc = System.Text.Json.JsonDocument.Parse(resultRaw);
                var totalRows = doc.RootElement.TryGetProperty("totalRows", out var tr) ? tr.GetInt32() : 0;

                // Zero valid rows means the table has not rendered, so both sets keep their
                // previous contents.
                if (totalRows == 0) continue; // Chưa tải xong bảng

                // Both sets are replaced wholesale rather than merged, so codes no longer marked
                // on the page drop out.
                _completedCodes.Clear();
                _requiredCodes.Clear();

                if (doc.RootElement.TryGetProperty("completed", out var c))
                    foreach (var item in c.EnumerateArray()) if (!string.IsNullOrWhiteSpace(item.GetString())) _completedCodes.Add(item.GetString()!);

                if (doc.RootElement.TryGetProperty("required", out var r))
                    foreach (var item in r.EnumerateArray()) if (!string.IsNullOrWhiteSpace(item.GetString())) _requiredCodes.Add(item.GetString()!);

                // Saved immediately so the constructor restores them on the next launch.
                DraftStorageService.SaveSlot("COMPLETED_CTDT", _completedCodes);
                DraftStorageService.SaveSlot("REQUIRED_CTDT", _requiredCodes);

                // The flag is cleared before navigating back so the resulting NavigationCompleted
                // is handled normally again.
                _isScanningCtdt = false;
                PortalWebView.CoreWebView2.Navigate(PortalUrl); // Quay lại cổng
                SwitchView("courses");
                ChkHideCompleted.IsChecked = true; // Tự ẩn các môn đã học
                RenderHub();
                TxtStatus.Text = $"🎓 Đã quét xong CTĐT ({totalRows} môn): lưu {_completedCodes.Count} môn đã học & {_requiredCodes.Count} môn bắt buộc! Đang tự ẩn các môn đã học.";
                break;
            }
            catch { }
        }
        // After a timeout, page loads are handled normally again.
        _isScanningCtdt = false;
    }

    private void NavBtnCourses_Click(object sender, RoutedEventArgs e) => SwitchView("courses");
    private void NavBtnTimetable_Click(object sender, RoutedEventArgs e) => SwitchView("timetable");
    private void NavBtnPlans_Click(object sender, RoutedEventArgs e) => SwitchView("plans");

    /// <summary>
    /// Seeds four fixed sections through the same Hydrate path as scraped rows, so schedule
    /// parsing, categories and cards behave exactly as with portal data. GetSelectedCourses only
    /// returns sections whose Key is in _selectedKeys, so the two added keys mark a section as
    /// selected only where they equal its Key.
    /// </summary>
    private void LoadSampleCourses()
    {
        _courses.Clear();
        var rawSamples = new[]
        {
            new RawScrapedCourse { RowIndex = 0, Code = "LING463", Name = "Quản trị chuỗi cung ứng (3+0)", Group = "KTTC.CQ.T101", Prac = "-", ClassCode = "D24TMDT01", Credits = 3, Capacity = 60, Remaining = 12, RawSchedule = "Thứ 3, từ 09:45 đến 12:15, Ph I3.203, GV Trần Đức Bình, 23/03/27 đến 06/04/27\nThứ 4, từ 07:00 đến 09:30, Ph I3.204, GV Trần Đức Bình, 06/01/27\nThứ 4, từ 07:00 đến 09:30, Ph E-Learning 020, GV Trần Đức Bình, 27/01/27\nThứ 4, từ 07:00 đến 09:30, Ph I3.204, GV Trần Đức Bình, 07/04/27" },
            new RawScrapedCourse { RowIndex = 1, Code = "TMDT011", Name = "Digital Marketing (0+2)", Group = "KTTC.CQ.T102", Prac = "-", ClassCode = "D24TMDT01", Credits = 2, Capacity = 60, Remaining = 8, RawSchedule = "Thứ 4, từ 13:00 đến 17:25, Ph I4.108, GV Lê Thị Hà, 06/01/27\nThứ 4, từ 13:00 đến 17:25, Ph E-Learning 021, GV Lê Thị Hà, 27/01/27\nThứ 4, từ 13:00 đến 17:25, Ph I4.108, GV Lê Thị Hà, 07/04/27" },
            new RawScrapedCourse { RowIndex = 2, Code = "TMDT017", Name = "Thực tập doanh nghiệp 2 (0+3)", Group = "KTTC.CQ.N101", Prac = "-", ClassCode = "D24TMDT01", Credits = 3, Capacity = 30, Remaining = 5, RawSchedule = "GV Lê Thị Hà, 12/04/27 đến 09/05/27" },
            new RawScrapedCourse { RowIndex = 3, Code = "KTCH009", Name = "Những vấn đề kinh tế - xã hội Đông Nam bộ (2+0)", Group = "KTCH.CQ.T102", Prac = "-", ClassCode = "*", Credits = 2, Capacity = 90, Remaining = 15, RawSchedule = "Thứ 2, từ 07:00 đến 11:25, Ph I4.110, GV Đỗ Gia Khánh, 04/01/27 đến 18/01/27\nThứ 2, từ 07:00 đến 11:25, Ph I4.110, GV Đỗ Gia Khánh, 22/02/27 đến 08/03/27" }
        };
        foreach (var raw in rawSamples) _courses.Add(Hydrate(raw));
        _selectedKeys.Add("LING463||KTTC.CQ.T101||-");
        _selectedKeys.Add("TMDT011||KTTC.CQ.T102||-");
        // Starts the dropdown cascade: lecturer, then day, then subject, then the wanted-subject
        // picker.
        UpdateLecturerDropdown();
    }

    /// <summary>
    /// Parses the raw schedule text once and stores the sessions, category and compact display
    /// lines on the section. Filters, conflict checks and the timetable then read these without
    /// parsing again.
    /// </summary>
    private static CourseSection Hydrate(RawScrapedCourse r)
    {
        var sessions = ScheduleParser.Parse(r.RawSchedule);
        return new CourseSection
        {
            RowIndex = r.RowIndex, Code = r.Code, Name = r.Name,
            Group = r.Group, PracGroup = r.Prac, ClassCode = r.ClassCode,
            Credits = r.Credits, Capacity = r.Capacity, Remaining = r.Remaining,
            RawSchedule = r.RawSchedule,
            IsCheckedOnPage = r.IsCheckedOnPage,
            IsDisabledOnPage = r.IsDisabledOnPage,
            IsDimmedRow = r.IsDimmedRow,
            LockReason = r.LockReason,
            Category = ScheduleParser.ClassifyCategory(r.Code, r.Name),
            Sessions = sessions,
            CompactLines = ScheduleParser.BuildCompactLines(sessions)
        };
    }

    /// <summary>
    /// Takes the first non-blank lecturer among parsed sessions. Otherwise it takes the text after
    /// "GV" up to the next comma or newline in the raw schedule, else a fixed placeholder. Example:
    /// no parsed lecturer and raw "…, Ph A1, GV ABC, …" yields "ABC". Grouping, the lecturer combo
    /// and the lecturer filter all use this one value.
    /// </summary>
    private static string GetPrimaryLecturer(CourseSection c)
    {
        var lecturer = c.Sessions.Select(x => x.Lecturer).FirstOrDefault(l => !string.IsNullOrWhiteSpace(l));
        if (!string.IsNullOrWhiteSpace(lecturer)) return lecturer.Trim();

        var match = Regex.Match(c.RawSchedule ?? "", @"GV\.?\s*([^,\n]+)", RegexOptions.IgnoreCase);
        return match.Success ? match.Groups[1].Value.Trim() : "Chưa rõ giảng viên";
    }

    /// <summary>
    /// Groups sections by primary lecturer case-insensitively, sorts by current culture and labels
    /// each item with its count, such as three sections giving "Name (3)". The previous choice is
    /// restored by Tag, falling back to "all" when that lecturer is gone.
    /// </summary>
    private void UpdateLecturerDropdown()
    {
        var names = _courses.GroupBy(GetPrimaryLecturer, StringComparer.OrdinalIgnoreCase)
                            .OrderBy(g => g.Key, StringComparer.CurrentCultureIgnoreCase)
                            .ToList();
        var items = new List<ComboBoxItem> { new() { Content = "Tất cả giảng viên", Tag = "all" } };
        items.AddRange(names.Select(g => new ComboBoxItem { Content = $"{g.Key} ({g.Count()})", Tag = g.Key }));

        // Keeps FilterChanged from re-rendering while ItemsSource and SelectedItem are swapped.
        _isInitializing = true;
        CboLecturer.ItemsSource = items;
        var saved = items.FirstOrDefault(i => string.Equals(i.Tag?.ToString(), _selectedLecturer, StringComparison.OrdinalIgnoreCase)) ?? items[0];
        _selectedLecturer = saved.Tag?.ToString() ?? "all";
        CboLecturer.SelectedItem = saved;
        _isInitializing = false;

        UpdateDayDropdown();
    }

    /// <summary>
    /// Offers fixed tags: 2–7 for weekdays, 8 for the Sunday label, and "tbd" for sections with no
    /// parsed session. Each label counts sections with at least one session that day, so a section
    /// meeting on two days counts under both.
    /// </summary>
    private void UpdateDayDropdown()
    {
        var staticDays = new[]
        {
            ("all", "Mọi thứ"),
            ("2", "Thứ 2"),
            ("3", "Thứ 3"),
            ("4", "Thứ 4"),
            ("5", "Thứ 5"),
            ("6", "Thứ 6"),
            ("7", "Thứ 7"),
            ("8", "CN"),
            ("tbd", "Chưa xếp thứ")
        };

        var items = new List<ComboBoxItem>();

        foreach (var (tag, label) in staticDays)
        {
            int count = tag switch
            {
                "all" => _courses.Count,
                "tbd" => _courses.Count(x => x.Sessions.Count == 0),
                _ when int.TryParse(tag, out var dayVal) => _courses.Count(x => x.Sessions.Any(s => s.DayOfWeek == dayVal)),
                _ => 0
            };

            items.Add(new ComboBoxItem { Content = $"{label} ({count})", Tag = tag });
        }

        _isInitializing = true;
        CboDay.ItemsSource = items;
        // Day tags are fixed ASCII values, so an exact comparison is enough here, unlike the
        // case-insensitive lecturer and subject lookups.
        var saved = items.FirstOrDefault(i => i.Tag?.ToString() == _selectedDay) ?? items[0];
        _selectedDay = saved.Tag?.ToString() ?? "all";
        CboDay.SelectedItem = saved;
        _isInitializing = false;

        UpdateSubjectDropdown();
    }

    /// <summary>
    /// Builds one item per subject code (case-insensitive), sorted by the first section's ShortName
    /// and labelled with its section count. The "all" item shows the number of distinct subjects.
    /// </summary>
    private void UpdateSubjectDropdown()
    {
        var uniques = _courses.GroupBy(x => x.Code, StringComparer.OrdinalIgnoreCase)
                              .OrderBy(g => g.First().ShortName, StringComparer.CurrentCultureIgnoreCase)
                              .ToList();

        var items = new List<ComboBoxItem>
        {
            new ComboBoxItem { Content = $"Tất cả môn ({uniques.Count})", Tag = "all" }
        };
        items.AddRange(uniques.Select(g =>
        {
            var first = g.First();
            return new ComboBoxItem { Content = $"{first.ShortName} ({g.Count()})", Tag = first.Code };
        }));

        _isInitializing = true;
        CboSubject.ItemsSource = items;
        var saved = items.FirstOrDefault(i => string.Equals(i.Tag?.ToString(), _selectedSubject, StringComparison.OrdinalIgnoreCase)) ?? items[0];
        _selectedSubject = saved.Tag?.ToString() ?? "all";
        CboSubject.SelectedItem = saved;
        _isInitializing = false;

        UpdatePickWantDropdown();
    }

    /// <summary>
    /// Starts from the portal catalog and overwrites names with local ShortName values for codes
    /// that have sections, then sorts by name as "name (code)". The placeholder's empty Tag is what
    /// BtnAddWantSubject_Click treats as nothing chosen. The combo has no selection handler, so no
    /// _isInitializing guard is needed.
    /// </summary>
    private void UpdatePickWantDropdown()
    {
        var catalog = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var kv in _portalSubjectCatalog) catalog[kv.Key] = kv.Value;
        foreach (var g in _courses.GroupBy(x => x.Code, StringComparer.OrdinalIgnoreCase))
            catalog[g.Key] = g.First().ShortName;

        var items = new List<ComboBoxItem> { new() { Content = "-- Chọn môn muốn học --", Tag = "" } };
        foreach (var pair in catalog.OrderBy(k => k.Value, StringComparer.CurrentCultureIgnoreCase))
            items.Add(new ComboBoxItem { Content = $"{pair.Value} ({pair.Key})", Tag = pair.Key });

        CboPickWantSubject.ItemsSource = items;
        CboPickWantSubject.SelectedIndex = 0;
    }

    /// <summary>
    /// Stays silent when CheckForUpdateAsync returns null. Otherwise it stores the update and
    /// reveals the update button with its notes.
    /// </summary>
    private async Task CheckRemoteUpdateSilentlyAsync()
    {
        var info = await RemoteUpdateService.CheckForUpdateAsync();
        if (info == null) return;
        _pendingUpdate = info;
        BtnRemoteUpdate.Content = $"⬇ Cập nhật v{info.Version}";
        BtnRemoteUpdate.Visibility = Visibility.Visible;
        TxtRemoteUpdateStatus.Text = $"Có bản mới v{info.Version}: {info.Notes}";
    }

    private async void BtnCheckRemoteUpdate_Click(object sender, RoutedEventArgs e)
    {
        // An unconfigured manifest URL is reported directly instead of running the check.
        if (string.IsNullOrWhiteSpace(RemoteUpdateService.GetManifestUrl()))
        {
            TxtRemoteUpdateStatus.Text = "Chưa cấu hình link Cloudflare Pages (tạo file update_url.txt cạnh file .exe).";
            return;
        }
        TxtRemoteUpdateStatus.Text = "Đang kiểm tra bản mới...";
        var info = await RemoteUpdateService.CheckForUpdateAsync();
        if (info == null)
        {
            TxtRemoteUpdateStatus.Text = $"Bạn đang dùng bản mới nhất (v{RemoteUpdateService.CurrentVersion}).";
            return;
        }

        _pendingUpdate = info;
        BtnRemoteUpdate.Content = $"⬇ Cập nhật v{info.Version}";
        BtnRemoteUpdate.Visibility = Visibility.Visible;
        TxtRemoteUpdateStatus.Text = $"Có bản mới v{info.Version}! Bấm nút '⬇ Cập nhật' ở góc trên để tải ngay.";
    }

    /// <summary>
    /// The button is disabled during the download so a second click cannot start another run.
    /// Success shuts the app down; failure re-enables the button and shows the returned message.
    /// </summary>
    private async void BtnRemoteUpdate_Click(object sender, RoutedEventArgs e)
    {
        if (_pendingUpdate == null) return;
        BtnRemoteUpdate.IsEnabled = false;
        TxtStatus.Text = $"Đang tải bản cập nhật v{_pendingUpdate.Version}...";

        var (ok, message) = await RemoteUpdateService.DownloadAndApplyAsync(_pendingUpdate);
        TxtStatus.Text = message;
        if (ok)
        {
            Application.Current.Shutdown();
        }
        else
        {
            BtnRemoteUpdate.IsEnabled = true;
        }
    }

    /// <summary>
    /// Shows the portal view before reloading so the student sees the refresh happen.
    /// </summary>
    private void BtnReloadPortal_Click(object sender, RoutedEventArgs e)
    {
        SwitchView("portal");
        if (PortalWebView.CoreWebView2 != null)
        {
            DebugLogService.Log("NAV", "Manual F5 reload");
            PortalWebView.CoreWebView2.Reload();
            TxtStatus.Text = "Đang F5 tải lại cổng PRIVAVEL...";
        }
    }

    // CoreWebView2.ExecuteScriptAsync returns a JSON-encoded string literal; non-string returns come
    // back as raw JSON.
    private static string SafeReadJsString(string raw)
    {
        // Empty text, JSON null and an empty object all count as "no result".
        if (string.IsNullOrWhiteSpace(raw) || raw == "null" || raw == "{}") return "";
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(raw);
            // ExecuteScriptAsync wraps string results as JSON literals. For example, raw "\"OK\""
            // yields OK, while a non-string result such as 3 comes back as "3".
            return doc.RootElement.ValueKind == System.Text.Json.JsonValueKind.String
                ? doc.RootElement.GetString() ?? ""
                : raw.Trim('"');
        }
        catch
        {
            // Input that is not valid JSON falls back to stripping the surrounding quotes.
            return raw.Trim('"');
        }
    }

    // Returns false when the PRIVAVEL session has expired (portal redirected to login or shows an
    // "expired" message). Otherwise, dismisses any "Ngoài thời gian đăng ký" modal automatically.
    private async Task<bool> EnsureSessionAndDismissModalAsync()
    {
        // Without a WebView the session counts as unusable, so callers stop.
        if (PortalWebView.CoreWebView2 == null) return false;
        // The stopwatch only times the check for the debug log.
        var stopwatch = new System.Diagnostics.Stopwatch();
        stopwatch.Start();

        // Returns SESSION_EXPIRED when the page shows an expired or re-login message or the URL
        // leaves the registration path. Otherwise it clicks the first button whose trimmed
        // lowercase text is one of two dismiss labels and reports DISMISSED_MODAL. Only one modal
        // is closed per call.
        var raw = await PortalWebView.CoreWebView2.ExecuteScriptAsync(WebViewBridge.DismissPopupsAndCheckSessionScript);

        var status = SafeReadJsString(raw);
        DebugLogService.Log("SESSION", $"Check={status}", stopwatch.ElapsedMilliseconds);
        // On an expired session the status bar warns and the portal view opens for re-login.
        // Drafts and wanted subjects are left untouched.
        if (status == "SESSION_EXPIRED")
        {
            TxtSidebarStatus.Text = "● Hết phiên (2h)";
            TxtSidebarStatus.Foreground = BrushFromHex("#FBBF24");
            TxtStatus.Text = "Phiên đăng nhập PRIVAVEL đã hết hạn (tối đa 2 giờ). Hãy đăng nhập lại ở Cổng PRIVAVEL — nháp & môn muốn học vẫn giữ nguyên!";
            SwitchView("portal");
            return false;
        }
        // A 250 ms pause lets the dismissed modal close before the caller's next script runs.
        if (status == "DISMISSED_MODAL") await Task.Delay(250);
        return true;
    }

    /// <summary>
    /// Checks the session, then opens the portal's first filter combobox with focus, click and a
    /// synthetic mousedown. It then tries the option-click script up to six times, 120 ms apart
    /// (about 0.7 s), while the list renders. It returns "OK" or a status that callers compare:
    /// NO_WEBVIEW, SESSION_EXPIRED, NO_DROPDOWN or OPTION_NOT_FOUND.
    /// </summary>
    private async Task<string> TrySelectPortalFilterOnceAsync(string keyword)
    {
        if (PortalWebView.CoreWebView2 == null) return "NO_WEBVIEW";
        if (!await EnsureSessionAndDismissModalAsync()) return "SESSION_EXPIRED";

        var open = SafeReadJsString(await PortalWebView.CoreWebView2.ExecuteScriptAsync(WebViewBridge.OpenPortalDropdownScript));
        DebugLogService.Log("FILTER", $"OpenDropdown({keyword}) -> {open}");
        // Any opening status other than OPENED is passed straight back to the caller.
        if (open != "OPENED") return open;

        for (var attempt = 0; attempt < 6; attempt++)
        {
            await Task.Delay(120);
            var clickRaw = await PortalWebView.CoreWebView2.ExecuteScriptAsync(
                WebViewBridge.BuildClickPortalOptionScript(keyword));
            if (SafeReadJsString(clickRaw) == "OK")
            {
                DebugLogService.Log("FILTER", $"ClickOption({keyword}) -> OK at attempt {attempt + 1}");
                return "OK";
            }
        }
        return "OPTION_NOT_FOUND";
    }

    /// <summary>
    /// Applies the chosen source on the portal, with one reload-and-retry, then polls the scrape
    /// until rows appear. The "loc theo" source only opens a second dropdown, so it is handed to
    /// the student instead of polled.
    /// </summary>
    private async void CboPortalSource_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Also swallows the SelectedIndex="0" change raised while the XAML loads.
        if (_isInitializing) return;
        if (PortalWebView.CoreWebView2 == null)
        {
            TxtStatus.Text = "WebView2 chưa sẵn sàng. Hãy mở mục Cổng PRIVAVEL trước.";
            return;
        }

        string keyword = (CboPortalSource.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "";
        string displayLabel = (CboPortalSource.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "";

        // The placeholder item has an empty Tag and does nothing.
        if (string.IsNullOrWhiteSpace(keyword)) return;

        TxtStatus.Text = $"Đang chuyển sang '{displayLabel}' trên cổng PRIVAVEL...";

        try
        {
            var selected = await TrySelectPortalFilterOnceAsync(keyword);
            // The session check has already shown its message and opened the portal.
            if (selected == "SESSION_EXPIRED") return;

            if (selected != "OK")
            {
                TxtStatus.Text = $"Trang PRIVAVEL chưa phản hồi ({selected}), đang tự F5 tải lại và thử lại...";
                // One reload, a 2.5 s wait, then a single retry.
                PortalWebView.CoreWebView2.Reload();
                await Task.Delay(2500);
                selected = await TrySelectPortalFilterOnceAsync(keyword);
            }

            if (selected != "OK")
            {
                TxtStatus.Text = "Đã tự F5 nhưng chưa thấy menu Điều kiện lọc. Hãy kiểm tra xem bạn đã đăng nhập ở mục 01 · Cổng PRIVAVEL chưa.";
                return;
            }

            // This option needs a sub-choice on the portal, so the hub stops and asks the student
            // to finish there.
            if (keyword.StartsWith("loc theo "))
            {
                SwitchView("portal");
                TxtStatus.Text = $"Đã chuyển sang '{displayLabel}' trên cổng PRIVAVEL. Hãy chọn mục con rồi bấm QUÉT BẢNG.";
                return;
            }

            var handled = false;
            // Polls 16 times, 600 ms apart (about 9.6 s). The status shows elapsed time; for
            // example, the third wait reads 1.8s.
            for (var wait = 0; wait < 16; wait++)
            {
                await Task.Delay(600);
                TxtStatus.Text = $"Đang đợi cổng PRIVAVEL tải bảng '{displayLabel}'... ({((wait + 1) * 0.6):0.0}s)";
                var foundRows = await ScrapeFromPortalAsync(switchToCourses: false, silentEmpty: true, tryExpandAll: true, renderUi: true);
                if (foundRows > 0) { handled = true; break; }
            }

            if (!handled)
            {
                TxtStatus.Text = $"Bảng '{displayLabel}' chưa tải xong (hoặc không có môn nào). Đang tự F5 tải lại cổng PRIVAVEL...";
                // The reload leaves a fresh page for the next attempt. No further retry happens
                // here.
                PortalWebView.CoreWebView2.Reload();
            }
        }
        catch
        {
            TxtStatus.Text = "Gặp lỗi kết nối trang PRIVAVEL, đang tự F5 tải lại...";
            // A reload failure inside the catch is ignored so the handler always ends quietly.
            try { PortalWebView.CoreWebView2?.Reload(); } catch { }
        }
    }

    /// <summary>
    /// Selects the filter-by-subject source, opens its second dropdown, and reads every option into
    /// _portalSubjectCatalog, so the wanted-subject picker can list subjects that have no local
    /// sections.
    /// </summary>
    private async void BtnLoadAllPortalSubjects_Click(object sender, RoutedEventArgs e)
    {
        if (PortalWebView.CoreWebView2 == null)
        {
            TxtStatus.Text = "WebView2 chưa sẵn sàng.";
            return;
        }

        TxtStatus.Text = "Đang tải danh sách toàn bộ môn học từ cổng PRIVAVEL...";
        try
        {
            var selected = await TrySelectPortalFilterOnceAsync("loc theo mon hoc");
            if (selected != "OK")
            {
                TxtStatus.Text = "Chưa mở được 'Lọc theo môn học'. Hãy kiểm tra đăng nhập ở mục 01 · Cổng PRIVAVEL.";
                return;
            }
            await Task.Delay(500);

            var secondOpen = await PortalWebView.CoreWebView2.ExecuteScriptAsync(
                WebViewBridge.BuildOpenSecondDropdownScript(""));
            if (SafeReadJsString(secondOpen) != "OPENED_SECOND")
            {
                TxtStatus.Text = "Chưa thấy ô '-- Chọn môn học --' trên cổng PRIVAVEL.";
                return;
            }
            await Task.Delay(350);

            // Đọc mã môn + tên môn từ các option, bỏ qua mục bắt đầu bằng '--'
            var listRaw = await PortalWebView.CoreWebView2.ExecuteScriptAsync(WebViewBridge.ScrapeSecondDropdownOptionsScript);
            // Each option's first line is the name. The line after the code label gives the code,
            // which falls back to the name. Placeholder items starting with "--" are skipped, and
            // an empty script result parses as an empty array.
            using var doc = System.Text.Json.JsonDocument.Parse(string.IsNullOrWhiteSpace(SafeReadJsString(listRaw)) ? "[]" : SafeReadJsString(listRaw));
            var count = 0;
            foreach (var el in doc.RootElement.EnumerateArray())
            {
                var code = el.TryGetProperty("code", out var c) ? c.GetString() ?? "" : "";
                var name = el.TryGetProperty("name", out var n) ? n.GetString() ?? "" : "";
                if (!string.IsNullOrWhiteSpace(code) && !string.IsNullOrWhiteSpace(name))
                {
                    // Entries are added or overwritten by code and never removed, so repeated
                    // loads accumulate.
                    _portalSubjectCatalog[code] = name;
                    count++;
                }
            }

            UpdatePickWantDropdown();
            TxtStatus.Text = count > 0
                ? $"Đã nạp {count} môn học từ cổng PRIVAVEL vào ô chọn! Bạn chỉ cần chọn môn rồi bấm '+ Thêm môn đang chọn'."
                : "Không đọc được danh sách môn từ dropdown PRIVAVEL.";
        }
        catch (Exception ex)
        {
            TxtStatus.Text = "Lỗi khi tải danh sách môn PRIVAVEL: " + ex.Message;
        }
    }

    /// <summary>
    /// Saves the wanted subject and re-renders first, so it persists whatever the portal does next.
    /// A portal lookup runs only when no local section has that code.
    /// </summary>
    private async void BtnAddWantSubject_Click(object sender, RoutedEventArgs e)
    {
        var code = (CboPickWantSubject.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "";
        var content = (CboPickWantSubject.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "";
        if (string.IsNullOrWhiteSpace(code))
        {
            TxtStatus.Text = "Hãy chọn 1 môn trong danh sách trước khi bấm Thêm (hoặc bấm '+ Muốn học' ngay trên thẻ môn).";
            return;
        }

        _wantedSubjects.Add(code);
        DraftStorageService.SaveSlot("WANTED_SUBJECTS", _wantedSubjects);
        RenderHub();

        bool hasLocal = _courses.Any(x => x.Code.Equals(code, StringComparison.OrdinalIgnoreCase));
        // Subjects already in the list, or no WebView, end here with the plain confirmation.
        if (hasLocal || PortalWebView.CoreWebView2 == null)
        {
            TxtStatus.Text = $"Đã thêm '{content}' vào danh sách Môn muốn học kì này!";
            return;
        }

        TxtStatus.Text = $"Đang quét các lớp của môn '{content}' từ cổng PRIVAVEL...";

        try
        {
            var selected = await TrySelectPortalFilterOnceAsync("loc theo mon hoc");
            if (selected != "OK")
            {
                TxtStatus.Text = $"Đã thêm '{content}' vào Môn muốn học.";
                return;
            }
            await Task.Delay(500);

            var secondOpen = await PortalWebView.CoreWebView2.ExecuteScriptAsync(
                WebViewBridge.BuildOpenSecondDropdownScript(code));
            if (SafeReadJsString(secondOpen) != "OPENED_SECOND")
            {
                TxtStatus.Text = $"Đã thêm '{content}' vào Môn muốn học.";
                return;
            }
            await Task.Delay(350);

            string clicked = "";
            // The option click is tried up to six times, 200 ms apart, while the second list
            // renders.
            for (int retry = 0; retry < 6; retry++)
            {
                await Task.Delay(200);
                var clickRaw = await PortalWebView.CoreWebView2.ExecuteScriptAsync(
                    WebViewBridge.BuildClickSecondOptionScript(code));
                clicked = SafeReadJsString(clickRaw);
                if (clicked == "OK") break;
            }

            if (clicked != "OK")
            {
                TxtStatus.Text = $"Đã thêm '{content}' vào Môn muốn học.";
                return;
            }

            int foundRows = 0;
            // Polls 10 times, 600 ms apart, in merge mode so sections already in the hub stay
            // alongside the new subject's sections.
            for (int wait = 0; wait < 10; wait++)
            {
                await Task.Delay(600);
                foundRows = await ScrapeFromPortalAsync(switchToCourses: false, silentEmpty: true, mergeIntoExisting: true, tryExpandAll: true, renderUi: true);
                if (foundRows > 0) break;
            }

            if (foundRows > 0)
                TxtStatus.Text = $"Đã thêm '{content}' và gộp thêm lớp vào Hub ({_courses.Count} lớp)!";
            else
                TxtStatus.Text = $"Đã thêm '{content}' vào Môn muốn học.";
        }
        catch
        {
            // Every failure path still reports the subject as saved, because the wanted entry was
            // persisted before any portal work.
            TxtStatus.Text = $"Đã lưu '{content}' vào Môn muốn học.";
        }
    }

    // Quét sâu: lần lượt đọc bảng các mục ("Mở theo lớp SV", "Môn trong CTĐT", "Chưa học trong CTĐT", "Môn cần học lại")
    // và gộp tất cả lớp vào 1 danh sách.
    // Pagination: nếu bảng đầy đúng 50 dòng thì tự bấm "Tất cả" để bung đủ.
    private async void BtnDeepScan_Click(object sender, RoutedEventArgs e)
    {
        if (PortalWebView.CoreWebView2 == null)
        {
            TxtStatus.Text = "WebView2 chưa sẵn sàng.";
            return;
        }

        // Each pair is a display name for status text and the unaccented keyword that
        // TrySelectPortalFilterOnceAsync matches against the portal's filter options.
        var sources = new[]
        {
            ("Mở theo lớp SV", "mon hoc mo theo lop sinh vien"),
            ("Môn trong CTĐT", "mon trong chuong trinh dao tao thuc hien"),
            ("Chưa học trong CTĐT", "mon chua hoc trong ctdt thuc hien"),
            ("Môn cần học lại", "mon sinh vien can hoc lai")
        };

        // Disabled for the whole run. The finally block re-enables it on every exit, including the
        // early return on an expired session.
        BtnDeepScan.IsEnabled = false;
        var swDeep = System.Diagnostics.Stopwatch.StartNew();
        // Stays false until a source yields rows, so the first productive source replaces _courses
        // and every later source merges into it.
        bool mergedFirst = false;

        try
        {
            for (int i = 0; i < sources.Length; i++)
            {
                var (displayName, keyword) = sources[i];
                TxtStatus.Text = $"⚡ Quét sâu [{i+1}/{sources.Length}]: {displayName}...";

                var selected = await TrySelectPortalFilterOnceAsync(keyword);
                // An expired session aborts the whole scan.
                if (selected == "SESSION_EXPIRED") return;
                
                // Thử lại 1 lần sau khi F5 nếu mục đầu tiên chưa chọn được
                if (selected != "OK" && i == 0)
                {
                    // Only the first source gets a reload-and-retry, after a 2 s wait. Later
                    // failures just skip that source.
                    PortalWebView.CoreWebView2.Reload();
                    await Task.Delay(2000);
                    selected = await TrySelectPortalFilterOnceAsync(keyword);
                }
                
                if (selected != "OK") continue;

                int foundRows = 0;
                // Polls 14 times, 250 ms apart (3.5 s). renderUi is false so dropdowns and cards
                // rebuild once at the end, and tryExpandAll is false because expansion is handled
                // just below.
                for (int wait = 0; wait < 14; wait++)
                {
                    await Task.Delay(250);
                    foundRows = await ScrapeFromPortalAsync(switchToCourses: false, silentEmpty: true, mergeIntoExisting: mergedFirst, tryExpandAll: false, renderUi: false);
                    if (foundRows > 0) break;
                }

                // Nếu bị kẹt đúng 50 dòng → bung "Tất cả"
                if (foundRows == 50)
                {
                    // The script limits its search to the container around the row-count label. It
                    // treats the button as already active when data-variant or data-active says
                    // so, or when its computed background matches a fixed colour pattern.
                    var expandRaw = await PortalWebView.CoreWebView2.ExecuteScriptAsync(WebViewBridge.ClickShowAllRowsScript);
                    if (SafeReadJsString(expandRaw) == "CLICKED_ALL")
                    {
                        for (int wait = 0; wait < 10; wait++)
                        {
                            await Task.Delay(250);
                            var expandedRows = await ScrapeFromPortalAsync(switchToCourses: false, silentEmpty: true, mergeIntoExisting: mergedFirst, tryExpandAll: false, renderUi: false);
                            // Only a count above 50 proves the expansion took effect. That scrape
                            // has already written the full list into _courses.
                            if (expandedRows > 50)
                            {
                                foundRows = expandedRows;
                                break;
                            }
                        }
                    }
                }

                // Any rows from this source switch later sources to merge mode.
                if (foundRows > 0) mergedFirst = true;
            }

            // Dropdowns, status and cards are rebuilt only here, once for all sources.
            if (_courses.Count > 0 && mergedFirst)
            {
                UpdateLecturerDropdown();
                int openCount = _courses.Count(x => x.CanRegister);
                TxtSidebarStatus.Text = $"● {_courses.Count} lớp ({openCount} mở)";
                TxtStatus.Text = $"⚡ Quét sâu xong trong {swDeep.Elapsed.TotalSeconds:0.0}s — đã gộp {_courses.Count} lớp ({openCount} lớp ĐK được).";
                SwitchView("courses");
                RenderHub();
            }
            else
            {
                TxtStatus.Text = "Quét sâu chưa thấy bảng môn. Hãy kiểm tra đăng nhập ở mục 01 · Cổng PRIVAVEL rồi thử lại.";
            }
        }
        finally
        {
            BtnDeepScan.IsEnabled = true;
        }
    }

    /// <summary>
    /// A manual scrape replaces the list, allows page expansion and jumps to the course view.
    /// </summary>
    private async void BtnScrape_Click(object sender, RoutedEventArgs e) => await ScrapeFromPortalAsync(switchToCourses: true);

    // silentEmpty=true: khi bảng chưa render xong, KHÔNG ghi đè dòng TxtStatus của logic chờ tải.
    // mergeIntoExisting=true (dùng cho quét sâu): gộp vào _courses thay vì xóa.
    // tryExpandAll: khi bảng bị kẹt đúng 50 dòng (phân trang mặc định), bấm nút "Tất cả" để bung đủ mọi môn.
    // renderUi=false: quét nền, không cập nhật dropdown/TxtStatus/RenderHub/SwitchView.
    private async Task<int> ScrapeFromPortalAsync(bool switchToCourses, bool silentEmpty = false, bool mergeIntoExisting = false, bool tryExpandAll = true, bool renderUi = true)
    {
        // Returns the number of rows read from the open-section table, not the size of _courses.
        // Pollers test for > 0, and the deep scan compares the count with 50.
        if (PortalWebView.CoreWebView2 == null)
        {
            if (!silentEmpty) TxtStatus.Text = "WebView2 chưa sẵn sàng.";
            return 0;
        }

        try
        {
            // An expired session returns 0 just like an empty table, so pollers keep waiting.
            if (!await EnsureSessionAndDismissModalAsync()) return 0;

            // The script marks a table as open sections when its first header mentions a choose
            // column or any header mentions remaining seats, and as registered when it mentions
            // delete, fee or status. The last match of each wins, and the first table is the
            // fallback. Open rows need nine cells: code, name, group (default N plus row number),
            // practice group (default "-"), credits (comma read as dot), class, capacity, remaining
            // (digits only, else 0) and schedule (falling back to the last cell).
            // A missing checkbox counts as disabled. For disabled or dimmed rows, lockReason comes
            // from the nearest title or aria-label within six ancestors, then from label props in
            // up to eight React fiber parents, else a generic lock text. Open rows with no seats
            // left get a full-class reason.
            var result = await PortalWebView.CoreWebView2.ExecuteScriptAsync(WebViewBridge.ScrapeTableScript);
            // Deserializing to string unwraps the JSON literal that ExecuteScriptAsync returns. A
            // JSON null becomes "{}".
            var json = System.Text.Json.JsonSerializer.Deserialize<string>(result) ?? "{}";

            using var doc = System.Text.Json.JsonDocument.Parse(json);
            
            // Case-insensitive matching maps the script's camelCase keys onto RawScrapedCourse and
            // RegisteredCourse properties.
            var opts = new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            var scrapedList = new List<RawScrapedCourse>();

            if (doc.RootElement.TryGetProperty("courses", out var coursesElement) && coursesElement.ValueKind == System.Text.Json.JsonValueKind.Array)
            {
                scrapedList = System.Text.Json.JsonSerializer.Deserialize<List<RawScrapedCourse>>(coursesElement.GetRawText(), opts) ?? new List<RawScrapedCourse>();
            }

            // Bảng kẹt đúng 50 dòng → bấm "Tất cả" ở phân trang cổng gốc
            if (tryExpandAll && scrapedList.Count == 50)
            {
                // Clicks the "show all" pager button, then rescans up to 10 times, 250 ms apart.
                // If no rescan exceeds 50 rows, the first 50 are kept.
                var expandRaw = await PortalWebView.CoreWebView2.ExecuteScriptAsync(WebViewBridge.ClickShowAllRowsScript);
                if (SafeReadJsString(expandRaw) == "CLICKED_ALL")
                {
                    for (var wait = 0; wait < 10; wait++)
                    {
                        await Task.Delay(250);
                        var allJson = System.Text.Json.JsonSerializer.Deserialize<string>(await PortalWebView.CoreWebView2.ExecuteScriptAsync(WebViewBridge.ScrapeTableScript)) ?? "{}";
                        using var docAll = System.Text.Json.JsonDocument.Parse(allJson);
                        if (docAll.RootElement.TryGetProperty("courses", out var cAll) && cAll.ValueKind == System.Text.Json.JsonValueKind.Array)
                        {
                            var listAll = System.Text.Json.JsonSerializer.Deserialize<List<RawScrapedCourse>>(cAll.GetRawText(), opts) ?? new List<RawScrapedCourse>();
                            if (listAll.Count > 50)
                            {
                                scrapedList = listAll;
                                break;
                            }
                        }
                    }
                }
            }

            // Registered rows come from the first scrape result and are replaced even when the
            // open table turns out empty.
            _registeredCourses.Clear();
            if (doc.RootElement.TryGetProperty("registered", out var regElement) && regElement.ValueKind == System.Text.Json.JsonValueKind.Array)
            {
                var regScrapedList = System.Text.Json.JsonSerializer.Deserialize<List<RegisteredCourse>>(regElement.GetRawText(), opts);
                if (regScrapedList != null) _registeredCourses.AddRange(regScrapedList);
            }

            // Returning before any clearing means a page that is still loading never wipes the
            // current list.
            if (scrapedList.Count == 0)
            {
                if (!silentEmpty) TxtStatus.Text = "Chưa thấy bảng môn học. Hãy đăng nhập ở mục 'Cổng PRIVAVEL' rồi bấm QUÉT BẢNG.";
                return 0;
            }
            // Replace mode empties the list only after rows are confirmed.
            if (!mergeIntoExisting) _courses.Clear();

            // Existing keys are replaced in place and new keys appended. Example: list A, B merged
            // with scraped B′, C gives A, B′, C.
            var byKey = _courses.ToDictionary(x => x.Key, StringComparer.OrdinalIgnoreCase);
            foreach (var raw in scrapedList)
            {
                var hydrated = Hydrate(raw);
                if (byKey.TryGetValue(hydrated.Key, out var existing))
                {
                    var idx = _courses.IndexOf(existing);
                    if (idx >= 0) _courses[idx] = hydrated;
                }
                else
                {
                    _courses.Add(hydrated);
                    byKey[hydrated.Key] = hydrated;
                }
                // Sections ticked on the page join the draft but are never removed from it, so
                // local selections survive a scrape.
                if (hydrated.IsCheckedOnPage) _selectedKeys.Add(hydrated.Key);
            }

            // With renderUi false (deep scan), the dropdowns, status text, lecturer filter and
            // view stay untouched.
            if (renderUi)
            {
                // The lecturer filter resets because the new list may not contain the previous
                // lecturer.
                _selectedLecturer = "all";
                UpdateLecturerDropdown();
                var openCount = _courses.Count(c => c.CanRegister);
                var lockedCount = _courses.Count - openCount;
                TxtSidebarStatus.Text = $"● {_courses.Count} lớp ({openCount} mở)";
                TxtStatus.Text = $"Đã quét {_courses.Count} lớp ({openCount} lớp ĐK được · {lockedCount} lớp bị khóa/hết chỗ).";
                if (switchToCourses) SwitchView("courses");
                RenderHub();
            }
            return scrapedList.Count;
        }
        catch (Exception ex)
        {
            // Errors are shown unless silent. Returning 0 lets pollers keep trying.
            if (!silentEmpty) TxtStatus.Text = "Lỗi khi quét bảng từ trang PRIVAVEL: " + ex.Message;
            return 0;
        }
    }

    /// <summary>
    /// Sends _selectedKeys to the checkbox script and reports the found, ticked, unticked and
    /// disabled values it returns. Missing fields count as false or 0.
    /// </summary>
    private async void BtnApply_Click(object sender, RoutedEventArgs e)
    {
        if (PortalWebView.CoreWebView2 == null)
        {
            TxtStatus.Text = "WebView2 chưa sẵn sàng.";
            return;
        }

        try
        {
            var script = WebViewBridge.BuildApplyCheckboxesScript(_selectedKeys);
            var raw = await PortalWebView.CoreWebView2.ExecuteScriptAsync(script);
            var json = System.Text.Json.JsonSerializer.Deserialize<string>(raw) ?? "{}";
            using var doc = System.Text.Json.JsonDocument.Parse(json);
            var found = doc.RootElement.TryGetProperty("found", out var fe) && fe.GetBoolean();
            var ticked = doc.RootElement.TryGetProperty("ticked", out var te) ? te.GetInt32() : 0;
            var unticked = doc.RootElement.TryGetProperty("unticked", out var ue) ? ue.GetInt32() : 0;
            var disabled = doc.RootElement.TryGetProperty("disabled", out var de) ? de.GetInt32() : 0;

            if (!found)
            {
                TxtStatus.Text = "Không tìm thấy bảng học phần trên Cổng PRIVAVEL để áp dụng tick.";
            }
            else
            {
                SwitchView("portal");
                // Example: disabled 3 with nothing ticked or unticked gives the locked message and
                // keeps the draft. Ticked 2, unticked 1, disabled 3 gives "+2, -1, 3" in the
                // summary.
                TxtStatus.Text = disabled > 0 && ticked == 0 && unticked == 0
                    ? $"Cổng PRIVAVEL đang khóa ô chọn ({disabled} lớp ngoài thời gian đăng ký). Bản nháp vẫn được giữ nguyên."
                    : $"Đã áp dụng sang PRIVAVEL (tick +{ticked}, bỏ -{unticked}{(disabled > 0 ? $", {disabled} khóa" : "")}).";
            }
        }
        catch (Exception ex)
        {
            TxtStatus.Text = "Lỗi khi áp dụng tick sang PRIVAVEL: " + ex.Message;
        }
    }

    /// <summary>
    /// Builds clash-free plans from the currently filtered sections and immediately applies the
    /// first plan to the draft.
    /// </summary>
    private void BtnAutoOptimize_Click(object sender, RoutedEventArgs e)
    {
        // Any other tag, including "popular", maps to MostPopular.
        var strategy = (CboStrategy.SelectedItem as ComboBoxItem)?.Tag?.ToString() switch
        {
            "fewest_days" => OptimizeStrategy.FewestDays,
            "no_early" => OptimizeStrategy.AvoidEarlyMorning,
            "morning" => OptimizeStrategy.PreferMorning,
            "elearning" => OptimizeStrategy.PreferELearning,
            _ => OptimizeStrategy.MostPopular
        };
        var avoidDayStr = (CboAvoidDay.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "none";
        // "none" fails parsing and becomes null, meaning no day is avoided.
        int? avoidDayTag = int.TryParse(avoidDayStr, out var ad) ? ad : null;

        // The hide-conflict and hide-same-subject toggles are ignored because they depend on the
        // selection the plan will replace. Otherwise alternative sections of already chosen
        // subjects could never be candidates.
        var target = GetFilteredCourses(ignoreConflictToggle: true);
        if (target.Count == 0)
        {
            TxtStatus.Text = "Không có môn nào trong bộ lọc hiện tại để tự xếp TKB.";
            return;
        }

        // The "only available" checkbox also limits the scheduler; pinned keys are passed through.
        _generatedPlans = AutoSchedulerService.GenerateTopPlans(target, _pinnedKeys, strategy, avoidDayTag, ChkOnlyAvail.IsChecked == true);
        if (_generatedPlans.Count == 0)
        {
            CboGeneratedPlans.Visibility = Visibility.Collapsed;
            TxtStatus.Text = "Không tìm được tổ hợp TKB thỏa điều kiện.";
            return;
        }

        // The guard keeps the SelectedIndex change from applying the plan through the handler; it
        // is applied once, explicitly, below.
        _isInitializing = true;
        CboGeneratedPlans.ItemsSource = _generatedPlans;
        CboGeneratedPlans.SelectedIndex = 0;
        CboGeneratedPlans.Visibility = Visibility.Visible;
        _isInitializing = false;

        ApplyPlan(_generatedPlans[0]);
        TxtStatus.Text = $"Đã tạo {_generatedPlans.Count} phương án tối ưu không trùng lịch! Chọn PA #1..#{_generatedPlans.Count} hoặc mở tab Thời khóa biểu.";
    }

    private void CboGeneratedPlans_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isInitializing) return;
        if (CboGeneratedPlans.SelectedItem is SchedulePlan plan)
        {
            ApplyPlan(plan);
        }
    }

    /// <summary>
    /// Replaces the whole draft with the plan's sections. Pins are not touched.
    /// </summary>
    private void ApplyPlan(SchedulePlan plan)
    {
        _selectedKeys.Clear();
        foreach (var course in plan.Courses) _selectedKeys.Add(course.Key);
        RenderHub();
    }

    private void BtnSaveDraftA_Click(object sender, RoutedEventArgs e) => SaveSlot("PA_A");
    private void BtnLoadDraftA_Click(object sender, RoutedEventArgs e) => LoadSlot("PA_A");
    private void BtnSaveDraftB_Click(object sender, RoutedEventArgs e) => SaveSlot("PA_B");
    private void BtnLoadDraftB_Click(object sender, RoutedEventArgs e) => LoadSlot("PA_B");

    /// <summary>
    /// Saves the current draft keys under the slot name, overwriting what that slot held.
    /// </summary>
    private void SaveSlot(string slot)
    {
        TxtStatus.Text = DraftStorageService.SaveSlot(slot, _selectedKeys)
            ? $"Đã lưu {_selectedKeys.Count} lớp vào {slot}."
            : $"Không lưu được {slot}.";
    }

    private void LoadSlot(string slot)
    {
        var keys = DraftStorageService.LoadSlot(slot);
        // An empty or unsaved slot leaves the current draft unchanged.
        if (keys.Count == 0)
        {
            TxtStatus.Text = slot + " hiện đang trống.";
            return;
        }
        _selectedKeys.Clear();
        foreach (var k in keys) _selectedKeys.Add(k);
        RenderHub();
        TxtStatus.Text = $"Đã nạp {slot} ({_selectedKeys.Count} lớp).";
    }

    /// <summary>
    /// Shared by every filter control in the side panel. The guard skips events raised by
    /// programmatic updates.
    /// </summary>
    private void FilterChanged(object sender, RoutedEventArgs e) { if (_isInitializing) return; RenderHub(); }

    /// <summary>
    /// The week filter affects only the timetable, not the course list.
    /// </summary>
    private void CboWeekFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isInitializing) return;
        if (CboWeekFilter.SelectedItem is PeriodOption option)
        {
            _selectedWeekKey = option.Key;
            RenderTimetable();
        }
    }

    // Đưa toàn bộ bộ lọc về mặc định để hiển thị tất cả môn.
    private void ResetAllFilters()
    {
        // The guard batches all resets into the single RenderHub call at the end.
        _isInitializing = true;

        TxtSearch.Text = "";
        CboCategory.SelectedIndex = 0;
        CboSort.SelectedIndex = 0;
        CboDay.SelectedIndex = 0;
        CboPeriod.SelectedIndex = 0;
        if (CboLecturer.Items.Count > 0) CboLecturer.SelectedIndex = 0;
        _selectedLecturer = "all";
        _selectedDay = "all";
        _selectedSubject = "all";
        if (CboSubject.Items.Count > 0) CboSubject.SelectedIndex = 0;

        // Bỏ tick các checkbox giấu môn.
        ChkOnlyWanted.IsChecked = false;
        ChkOnlyRegisterable.IsChecked = false;
        ChkOnlyAvail.IsChecked = false;
        ChkHideConflict.IsChecked = false;
        ChkHideSameSubject.IsChecked = false;
        ChkHideCompleted.IsChecked = false;

        _isInitializing = false;
        RenderHub();
        TxtStatus.Text = $"Đã đặt lại bộ lọc — đang hiện tất cả {_courses.Count} lớp.";
    }

    /// <summary>
    /// The "Đặt lại bộ lọc" button above the course list.
    /// </summary>
    private void BtnResetFilters_Click(object sender, RoutedEventArgs e) => ResetAllFilters();

    /// <summary>
    /// Pins are cleared with the selection, and the stale plan list is hidden.
    /// </summary>
    private void BtnClearDraft_Click(object sender, RoutedEventArgs e)
    {
        _selectedKeys.Clear();
        _pinnedKeys.Clear();
        CboGeneratedPlans.Visibility = Visibility.Collapsed;
        RenderHub();
        TxtStatus.Text = "Đã xóa danh sách TKB nháp.";
    }

    /// <summary>
    /// Clicking a selected section deselects and unpins it. Selecting a section first drops and
    /// unpins any other section with the same code, so choosing section 2 of a subject replaces
    /// section 1.
    /// </summary>
    private void ToggleCourse(CourseSection course)
    {
        if (_selectedKeys.Contains(course.Key))
        {
            _selectedKeys.Remove(course.Key);
            _pinnedKeys.Remove(course.Key);
        }
        else
        {
            foreach (var other in _courses.Where(x => x.Code.Equals(course.Code, StringComparison.OrdinalIgnoreCase)))
            {
                _selectedKeys.Remove(other.Key);
                _pinnedKeys.Remove(other.Key);
            }
            _selectedKeys.Add(course.Key);
        }
        RenderHub();
    }

    /// <summary>
    /// Pinning makes the section both the only pinned and the only selected section of its code.
    /// Unpinning keeps it selected.
    /// </summary>
    private void TogglePin(CourseSection course)
    {
        if (_pinnedKeys.Contains(course.Key))
        {
            _pinnedKeys.Remove(course.Key);
        }
        else
        {
            foreach (var other in _courses.Where(x => x.Code.Equals(course.Code, StringComparison.OrdinalIgnoreCase)))
            {
                _pinnedKeys.Remove(other.Key);
                _selectedKeys.Remove(other.Key);
            }
            _pinnedKeys.Add(course.Key);
            _selectedKeys.Add(course.Key);
        }
        RenderHub();
    }

    /// <summary>
    /// Order follows _courses, not the order in which sections were chosen.
    /// </summary>
    private List<CourseSection> GetSelectedCourses() => _courses.Where(c => _selectedKeys.Contains(c.Key)).ToList();

    /// <summary>
    /// Applies every side-panel filter to _courses and then sorts. Picked sections bypass only the
    /// selection-based hides.
    /// </summary>
    private List<CourseSection> GetFilteredCourses(bool ignoreConflictToggle = false)
    {
        var selected = GetSelectedCourses();
        var q = ScheduleParser.NormalizeSearch(TxtSearch.Text);
        var catTag = (CboCategory.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "all";
        var sortTag = (CboSort.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "default";
        var dayTag = (CboDay.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "all";
        var periodTag = (CboPeriod.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "all";
        // Writes the current combo tags back into the fields so the dropdown rebuilders can
        // restore them next time.
        _selectedDay = dayTag;
        _selectedLecturer = (CboLecturer.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "all";
        _selectedSubject = (CboSubject.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "all";
        var onlyWanted = ChkOnlyWanted.IsChecked == true;

        bool onlyReg = ChkOnlyRegisterable.IsChecked == true;
        bool onlyAvail = ChkOnlyAvail.IsChecked == true;
        bool hideSameSubject = !ignoreConflictToggle && ChkHideSameSubject.IsChecked == true;
        // Hide-completed does nothing until a Ctdt scan has filled the completed codes.
        bool hideCompleted = ChkHideCompleted.IsChecked == true && _completedCodes.Count > 0;
        bool hideConflict = !ignoreConflictToggle && ChkHideConflict.IsChecked == true;
        // Selected codes and normalised names are computed once, outside the per-section
        // predicate.
        var selectedCodes = new HashSet<string>(selected.Select(x => x.Code), StringComparer.OrdinalIgnoreCase);
        var selectedNames = new HashSet<string>(selected.Select(x => ScheduleParser.NormalizeSearch(x.ShortName)), StringComparer.OrdinalIgnoreCase);

        IEnumerable<CourseSection> filtered = _courses.Where(c =>
        {
            // A selected section would otherwise hide itself as "same subject" or "conflicting",
            // so picked sections skip those three checks.
            var picked = _selectedKeys.Contains(c.Key);
            if (!picked && hideCompleted && _completedCodes.Contains(c.Code)) return false; // Ẩn môn đã học
            if (!picked)
            {
                if (hideSameSubject && (selectedCodes.Contains(c.Code) || selectedNames.Contains(ScheduleParser.NormalizeSearch(c.ShortName)))) return false;
                // Conflicts are checked only against the current selection.
                if (hideConflict && ConflictService.Analyze(c, selected).HasConflict) return false;
            }
            if (onlyReg && !c.CanRegister) return false;
            if (onlyAvail && c.Remaining <= 0) return false;
            if (catTag == "general" && c.Category != CourseCategory.GeneralKnowledge) return false;
            if (catTag == "major" && c.Category != CourseCategory.MajorCore) return false;
            if (catTag == "internship" && c.Category != CourseCategory.InternshipProject) return false;
            if (catTag == "class_only" && !c.IsClassSpecific) return false;
            if (catTag == "elearning" && !c.HasELearning) return false;
            if (dayTag == "tbd" && c.Sessions.Count > 0) return false;
            // Numeric day tags match any session on that day; the "tbd" tag instead requires no
            // sessions at all.
            if (dayTag != "all" && dayTag != "tbd" && int.TryParse(dayTag, out var d) && !c.Sessions.Any(s => s.DayOfWeek == d)) return false;
            if (periodTag != "all")
            {
                // A course matches the selected period if any of its sessions is tagged with that same key.
                if (!c.Sessions.Any(s => s.Period == periodTag)) return false;
            }
            if (_selectedSubject != "all" && !string.Equals(c.Code, _selectedSubject, StringComparison.OrdinalIgnoreCase)) return false;
            // Substring match on normalised text. Example: wanted "TMDT" keeps both TMDT011 and
            // TMDT017. An empty wanted set disables this filter even when it is ticked.
            if (onlyWanted && _wantedSubjects.Count > 0 && !_wantedSubjects.Any(w => ScheduleParser.NormalizeSearch(c.Code).Contains(ScheduleParser.NormalizeSearch(w)) || ScheduleParser.NormalizeSearch(c.ShortName).Contains(ScheduleParser.NormalizeSearch(w)))) return false;
            if (_selectedLecturer != "all" && !string.Equals(GetPrimaryLecturer(c), _selectedLecturer, StringComparison.OrdinalIgnoreCase)) return false;
            // The search needle is matched against code, name, group, class, category label and
            // raw schedule together.
            if (!string.IsNullOrEmpty(q))
            {
                var haystack = ScheduleParser.NormalizeSearch($"{c.Code} {c.Name} {c.Group} {c.ClassCode} {c.CategoryLabel} {c.RawSchedule}");
                if (!haystack.Contains(q)) return false;
            }
            return true;
        });
        // "fewest_sessions" gives sections without sessions the value 999 so they sort last. The
        // default keeps the _courses order.
        filtered = sortTag switch
        {
            "popular" => filtered.OrderByDescending(c => c.EnrolledCount).ThenByDescending(c => c.FillRate),
            "remaining" => filtered.OrderByDescending(c => c.Remaining),
            "fewest_sessions" => filtered.OrderBy(c => c.Sessions.Count == 0 ? 999 : c.Sessions.Count),
            _ => filtered
        };
        return filtered.ToList();
    }

    /// <summary>
    /// Renders a group header with title and subtitle. When a subject code is given, it adds a
    /// wanted toggle labelled by its current state.
    /// </summary>
    private Border BuildSectionHeader(string title, string subtitle, string? subjectCodeForWant = null)
    {
        var border = new Border
        {
            Background = BrushFromHex("#242424"),
            BorderBrush = BrushFromHex("#363636"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(14, 9, 14, 9),
            Margin = new Thickness(0, 12, 0, 8)
        };

        var dockPanel = new DockPanel { LastChildFill = false };

        var left = new TextBlock
        {
            Text = title,
            FontSize = 15.5,
            FontWeight = FontWeights.Bold,
            Foreground = BrushFromHex("#FFFFFF"),
            VerticalAlignment = VerticalAlignment.Center
        };

        var rightPanel = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };

        rightPanel.Children.Add(new TextBlock
        {
            Text = subtitle,
            FontSize = 12.5,
            Foreground = BrushFromHex("#BDBDBD"),
            VerticalAlignment = VerticalAlignment.Center
        });

        // Nút "+ Muốn học" ngay trên tiêu đề nhóm môn
        if (!string.IsNullOrWhiteSpace(subjectCodeForWant))
        {
            var alreadyWanted = _wantedSubjects.Contains(subjectCodeForWant);
            var btnWant = new Button
            {
                Content = alreadyWanted ? "★ Muốn học" : "+ Muốn học",
                Style = (Style)Application.Current.Resources[alreadyWanted ? "WhitePillBtn" : "DarkPillBtn"],
                Padding = new Thickness(10, 4, 10, 4),
                FontSize = 11.5,
                Margin = new Thickness(12, 0, 0, 0)
            };
            // Toggles the code, persists the set and re-renders, which rebuilds this header with
            // the new label and style.
            btnWant.Click += (_, _) =>
            {
                if (_wantedSubjects.Contains(subjectCodeForWant)) _wantedSubjects.Remove(subjectCodeForWant);
                else _wantedSubjects.Add(subjectCodeForWant);
                DraftStorageService.SaveSlot("WANTED_SUBJECTS", _wantedSubjects);
                RenderHub();
            };
            rightPanel.Children.Add(btnWant);
        }

        DockPanel.SetDock(left, Dock.Left);
        DockPanel.SetDock(rightPanel, Dock.Right);

        dockPanel.Children.Add(left);
        dockPanel.Children.Add(rightPanel);
        border.Child = dockPanel;
        return border;
    }

    /// <summary>
    /// Builds one clickable card for a section. Its look depends on whether it is selected, pinned
    /// or clashing with the selection, and on the grouping mode.
    /// </summary>
    private Border BuildCourseCard(CourseSection c, List<CourseSection> selected, string groupMode)
    {
        var isSelected = _selectedKeys.Contains(c.Key);
        var isPinned = _pinnedKeys.Contains(c.Key);
        var conflict = ConflictService.Analyze(c, selected);
        // The clash warning and red border appear only on unselected cards.
        var hasConflict = !isSelected && conflict.HasConflict;

        var border = new Border
        {
            Background = BrushFromHex(isSelected ? "#262626" : "#1F1F1F"),
            BorderBrush = BrushFromHex(isSelected ? "#FFFFFF" : hasConflict ? "#F87171" : "#303030"),
            BorderThickness = new Thickness(isSelected ? 1.5 : 1),
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(16, 13, 16, 13),
            Margin = new Thickness(0, 0, 0, 9),
            Cursor = System.Windows.Input.Cursors.Hand
        };
        // Clicking anywhere on the card toggles selection, the same as the select button.
        border.MouseLeftButtonUp += (_, _) => ToggleCourse(c);

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var left = new StackPanel { Margin = new Thickness(0, 0, 16, 0) };

        var lecturerName = GetPrimaryLecturer(c);

        // Tên môn nổi bật, mã môn gọn trên cùng 1 dòng
        if (groupMode != "subject")
        {
            // Omitted in subject grouping, where the section header already names the subject.
            var nameRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 5) };
            nameRow.Children.Add(new TextBlock
            {
                Text = c.ShortName,
                FontSize = 15,
                FontWeight = FontWeights.SemiBold,
                Foreground = BrushFromHex("#FFFFFF"),
                TextTrimming = TextTrimming.CharacterEllipsis
            });
            nameRow.Children.Add(new TextBlock
            {
                Text = $"   {c.Code}",
                FontSize = 13,
                Foreground = BrushFromHex("#8E8E93"),
                VerticalAlignment = VerticalAlignment.Center
            });
            left.Children.Add(nameRow);
        }

        var metaRow = new WrapPanel { Margin = new Thickness(0, 0, 0, 6) };
        // Khi gom theo giảng viên, không lặp lại tên GV trên từng thẻ.
        if (groupMode != "lecturer")
        {
            // In subject grouping the lecturer becomes the card's most prominent line.
            metaRow.Children.Add(new TextBlock
            {
                Text = $"GV {lecturerName}",
                FontSize = groupMode == "subject" ? 14.5 : 13.0,
                FontWeight = groupMode == "subject" ? FontWeights.SemiBold : FontWeights.Medium,
                Foreground = BrushFromHex("#FFFFFF"),
                Margin = new Thickness(0, 0, 16, 0)
            });
        }
        metaRow.Children.Add(new TextBlock { Text = $"Nhóm {c.Group}", FontSize = 13, Foreground = BrushFromHex("#A3A3A3"), Margin = new Thickness(0, 0, 16, 0) });
        if (c.IsClassSpecific)
            metaRow.Children.Add(new TextBlock { Text = c.ClassCode, FontSize = 13, Foreground = BrushFromHex("#A3A3A3"), Margin = new Thickness(0, 0, 14, 0) });
        if (c.EnrolledCount > 0)
            metaRow.Children.Add(new TextBlock { Text = $"Đã ĐK {c.EnrolledCount}/{c.Capacity}", FontSize = 13, Foreground = BrushFromHex("#A3A3A3"), Margin = new Thickness(0, 0, 14, 0) });
        if (c.HasELearning)
            metaRow.Children.Add(new TextBlock { Text = "E-Learning", FontSize = 12.5, Foreground = BrushFromHex("#E5E5E5") });

        // Hiển thị huy hiệu trạng thái CTĐT
        if (_completedCodes.Contains(c.Code))
            metaRow.Children.Add(new TextBlock { Text = "✓ Đã học", FontSize = 12.5, Foreground = BrushFromHex("#4ADE80"), Margin = new Thickness(14, 0, 0, 0) });
        else if (_requiredCodes.Contains(c.Code))
            metaRow.Children.Add(new TextBlock { Text = "Bắt buộc CTĐT", FontSize = 12.5, Foreground = BrushFromHex("#FBBF24"), Margin = new Thickness(14, 0, 0, 0) });

        left.Children.Add(metaRow);

        // Compact lines from the parsed sessions are preferred. The raw schedule text is shown
        // only when parsing produced none.
        if (c.CompactLines.Count > 0)
        {
            foreach (var line in c.CompactLines)
            {
                var row = new WrapPanel { Margin = new Thickness(0, 3, 0, 0) };
                row.Children.Add(new TextBlock { Text = $"{line.DayLabel}  {line.TimeRange}", FontSize = 13.5, FontWeight = FontWeights.SemiBold, Foreground = BrushFromHex("#FFFFFF"), Margin = new Thickness(0, 0, 14, 0) });
                if (!string.IsNullOrWhiteSpace(line.RoomSummary))
                    row.Children.Add(new TextBlock { Text = $"Phòng {line.RoomSummary}", FontSize = 13, Foreground = BrushFromHex("#D4D4D4"), Margin = new Thickness(0, 0, 14, 0) });
                if (!string.IsNullOrWhiteSpace(line.DateSummary))
                    row.Children.Add(new TextBlock { Text = line.DateSummary, FontSize = 12.5, Foreground = BrushFromHex("#8E8E93") });
                left.Children.Add(row);
            }
        }
        else if (!string.IsNullOrWhiteSpace(c.RawSchedule))
        {
            left.Children.Add(new TextBlock { Text = c.RawSchedule, FontSize = 13.5, Foreground = BrushFromHex("#BDBDBD"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 3, 0, 0) });
        }

        // Trạng thái trùng lịch / khóa
        if (hasConflict)
        {
            // Names only the first real clash. The lock line below appears only when there is no
            // clash.
            left.Children.Add(new TextBlock
            {
                Text = "⚠ Trùng lịch với " + conflict.RealConflicts[0],
                FontSize = 12.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = BrushFromHex("#F87171"),
                Margin = new Thickness(0, 4, 0, 0)
            });
        }
        else if (!c.CanRegister)
        {
            // Falls back to a generic out-of-period text when the scrape found no reason.
            var reason = string.IsNullOrWhiteSpace(c.LockReason) ? "Ngoài thời gian cho phép đăng ký" : c.LockReason;
            left.Children.Add(new TextBlock
            {
                Text = "🔒 " + reason,
                FontSize = 12.5,
                Foreground = BrushFromHex("#FBBF24"),
                Margin = new Thickness(0, 4, 0, 0)
            });
        }

        Grid.SetColumn(left, 0);
        grid.Children.Add(left);

        var right = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };

        var pinBtn = new Button
        {
            Content = isPinned ? "Đã ghim" : "Ghim",
            Style = (Style)Application.Current.Resources[isPinned ? "WhitePillBtn" : "DarkPillBtn"],
            Padding = new Thickness(11, 5, 11, 5),
            FontSize = 12,
            Margin = new Thickness(0, 0, 8, 0)
        };
        pinBtn.Click += (_, ev) => { ev.Handled = true; TogglePin(c); };
        right.Children.Add(pinBtn);

        // Example: an unselected section with 12 of 60 seats left shows "Còn 12/60".
        var selectBtn = new Button
        {
            Content = isSelected ? "✓ Đã chọn" : c.Remaining > 0 ? $"Còn {c.Remaining}/{c.Capacity}" : "Hết chỗ",
            Style = (Style)Application.Current.Resources[isSelected ? "WhitePillBtn" : "DarkPillBtn"],
            Padding = new Thickness(13, 5, 13, 5),
            FontSize = 12.5
        };
        selectBtn.Click += (_, ev) => { ev.Handled = true; ToggleCourse(c); };
        right.Children.Add(selectBtn);

        Grid.SetColumn(right, 1);
        grid.Children.Add(right);

        border.Child = grid;
        return border;
    }

    /// <summary>
    /// Collects the Monday-start weeks covered by the selected sessions' date ranges into the week
    /// combo, capped at 30 weeks. Keys are yyyyMMdd and labels show Monday to Sunday.
    /// </summary>
    private void UpdatePeriodDropdown(List<CourseSection> selected)
    {
        var periods = new List<PeriodOption> { new() { Key = "all", Label = "Tất cả các tuần / đợt" } };
        var weeks = new SortedSet<DateTime>();
        foreach (var c in selected)
            foreach (var s in c.Sessions)
                if (s.StartDate.HasValue)
                {
                    var start = s.StartDate.Value;
                    var endDate = s.EndDate ?? start;
                    // Steps back to Monday. A Wednesday (DayOfWeek 3) goes back (3+6)%7 = 2 days;
                    // a Sunday (0) goes back 6.
                    var weekStart = start.AddDays(-(((int)start.DayOfWeek + 6) % 7));
                    // A session without an end date covers only its start week. The SortedSet
                    // removes overlaps between sessions.
                    for (var d = weekStart; d <= endDate && weeks.Count < 30; d = d.AddDays(7)) weeks.Add(d);
                }
        foreach (var wk in weeks)
        {
            var weekEnd = wk.AddDays(6);
            periods.Add(new PeriodOption { Key = $"{wk:yyyyMMdd}", Label = $"Tuần {wk:dd/MM/yy} – {weekEnd:dd/MM/yy}", StartDate = wk, EndDate = weekEnd });
        }
        _isInitializing = true;
        CboWeekFilter.ItemsSource = periods;
        var saved = periods.FirstOrDefault(o => o.Key == _selectedWeekKey) ?? periods[0];
        _selectedWeekKey = saved.Key;
        CboWeekFilter.SelectedItem = saved;
        _isInitializing = false;
    }

    /// <summary>
    /// Redraws everything that depends on the sections, the filters and the draft: the course list
    /// grouped by subject or by lecturer, the counters, both chip panels, the week combo and, while
    /// it is showing, the timetable. Every change of data, filter or selection ends here.
    /// </summary>
    private void RenderHub()
    {
        var selected = GetSelectedCourses();
        var filtered = GetFilteredCourses();
        var groupMode = (CboGroupBy.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "subject";

        // Groups keep the filtered (sorted) order of their first section and of the cards inside.
        CourseListPanel.Children.Clear();
        var groups = groupMode == "lecturer"
            ? filtered.GroupBy(GetPrimaryLecturer, StringComparer.OrdinalIgnoreCase)
            : filtered.GroupBy(c => c.Code, StringComparer.OrdinalIgnoreCase);
        foreach (var g in groups)
        {
            var first = g.First();
            CourseListPanel.Children.Add(groupMode == "lecturer"
                ? BuildSectionHeader(g.Key, $"{g.Count()} lớp")
                : BuildSectionHeader(first.ShortName, $"{first.Code} · {g.Count()} lớp", first.Code));
            foreach (var c in g) CourseListPanel.Children.Add(BuildCourseCard(c, selected, groupMode));
        }
        TxtCourseCount.Text = $"Đang hiện {filtered.Count}/{_courses.Count} lớp";

        TxtSelectedCount.Text = selected.Count.ToString();
        TxtDockTitle.Text = $"lớp trong TKB nháp · {selected.Sum(c => c.Credits):0.#} tín chỉ";

        var conflictPairs = ConflictService.CountSelectedConflictPairs(selected);
        TxtConflictStatus.Text = conflictPairs == 0 ? "✓ Không trùng lịch" : $"⚠ {conflictPairs} cặp lớp trùng lịch";
        TxtConflictStatus.Foreground = BrushFromHex(conflictPairs == 0 ? "#4ADE80" : "#F87171");

        RenderSelectedChips(selected);
        RenderWantedChips();
        // The week combo is rebuilt before the timetable reads its selected week.
        UpdatePeriodDropdown(selected);
        if (ViewTimetable.Visibility == Visibility.Visible) RenderTimetable();
    }

    /// <summary>
    /// Rebuilds the timetable grid from the selected sections. Header row 0 and the hour column 0
    /// come first, then one canvas per day in columns 1–7.
    /// </summary>
    private void RenderTimetable()
    {
        TimetableHostGrid.Children.Clear();
        var selected = GetSelectedCourses();
        var period = CboWeekFilter.SelectedItem as PeriodOption;

        // Vẽ Header cột Ngày
        string[] days = { "Giờ", "Thứ 2", "Thứ 3", "Thứ 4", "Thứ 5", "Thứ 6", "Thứ 7", "CN" };
        // Border thickness leaves off the right edge of the last column.
        for (int i = 0; i < days.Length; i++)
        {
            var headerBorder = new Border
            {
                Background = BrushFromHex("#1F1F1F"),
                BorderBrush = BrushFromHex("#2E2E2E"),
                BorderThickness = new Thickness(0, 0, i < 7 ? 1 : 0, 1),
                Child = new TextBlock
                {
                    Text = days[i],
                    FontWeight = FontWeights.SemiBold,
                    FontSize = 13.5,
                    Foreground = BrushFromHex("#FFFFFF"),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                }
            };
            Grid.SetRow(headerBorder, 0);
            Grid.SetColumn(headerBorder, i);
            TimetableHostGrid.Children.Add(headerBorder);
        }

        // Vẽ cột Giờ
        var timeCanvas = new Canvas { Background = BrushFromHex("#141414") };
        // Hour labels run from 07:00 to 21:00 at HourHeight spacing.
        for (int h = 7; h <= 21; h++)
        {
            double y = (h - 7) * HourHeight;
            var hourLabel = new TextBlock { Text = $"{h:00}:00", FontSize = 12, Foreground = BrushFromHex("#A3A3A3") };
            Canvas.SetLeft(hourLabel, 10);
            Canvas.SetTop(hourLabel, y + 4);
            timeCanvas.Children.Add(hourLabel);
        }

        var timeColBorder = new Border
        {
            BorderBrush = BrushFromHex("#2E2E2E"),
            BorderThickness = new Thickness(0, 0, 1, 0),
            Child = timeCanvas
        };
        Grid.SetRow(timeColBorder, 1);
        Grid.SetColumn(timeColBorder, 0);
        TimetableHostGrid.Children.Add(timeColBorder);

        // Vẽ 7 ngày
        for (int dayTag = 2; dayTag <= 8; dayTag++)
        {
            // ClipToBounds hides the fixed-width hour lines and any card drawn past the column
            // edge.
            var dayCanvas = new Canvas { ClipToBounds = true };
            for (int h = 7; h <= 21; h++)
            {
                var hourLine = new Border { Height = 1, Width = 600, Background = BrushFromHex("#222222") };
                Canvas.SetTop(hourLine, (h - 7) * HourHeight);
                dayCanvas.Children.Add(hourLine);
            }

            // Keyed by course, start and end minutes, so repeated sessions of one section in the
            // same slot merge into one card. Their rooms and date labels accumulate.
            var dayEvents = new Dictionary<string, (CourseSection Course, ScheduleSession Session, List<string> Rooms, List<DateTime> Dates, List<string> Labels)>();
            foreach (var c in selected)
            {
                foreach (var s in c.Sessions.Where(x => x.DayOfWeek == dayTag))
                {
                    // The week filter applies only when both the week and the session carry dates.
                    // It skips sessions whose range does not overlap that week.
                    if (period != null && period.StartDate.HasValue && period.EndDate.HasValue && s.StartDate.HasValue && s.EndDate.HasValue)
                    {
                        if (s.EndDate.Value < period.StartDate.Value) continue;
                        if (s.StartDate.Value > period.EndDate.Value) continue;
                    }
                    var timeKey = $"{c.Key}|{s.StartMinutes}|{s.EndMinutes}";
                    if (dayEvents.TryGetValue(timeKey, out var existing))
                    {
                        if (!string.IsNullOrWhiteSpace(s.Room) && !existing.Rooms.Contains(s.Room)) existing.Rooms.Add(s.Room);
                        if (s.StartDate.HasValue) existing.Dates.Add(s.StartDate.Value);
                        if (s.EndDate.HasValue) existing.Dates.Add(s.EndDate.Value);
                        if (!string.IsNullOrWhiteSpace(s.DateLabel) && !existing.Labels.Contains(s.DateLabel)) existing.Labels.Add(s.DateLabel);
                    }
                    else
                    {
                        var rooms = !string.IsNullOrWhiteSpace(s.Room) ? new List<string> { s.Room } : new List<string>();
                        var dates = new List<DateTime>();
                        if (s.StartDate.HasValue) dates.Add(s.StartDate.Value);
                        if (s.EndDate.HasValue) dates.Add(s.EndDate.Value);
                        var labels = !string.IsNullOrWhiteSpace(s.DateLabel) ? new List<string> { s.DateLabel } : new List<string>();
                        dayEvents[timeKey] = (c, s, rooms, dates, labels);
                    }
                }
            }

            // Sắp xếp để tính Lane Layout tránh đè nhau
            var sortedEvents = dayEvents.Values.OrderBy(x => x.Session.StartMinutes).ToList();

            // Each card counts itself plus every overlapping card as lanes, and takes as its slot
            // the number of overlapping cards sorted before it. Example: A and B at 07:00–09:30
            // and C at 09:45–12:15 give A lane 0 of 2, B lane 1 of 2, and C the full width.
            for (int i = 0; i < sortedEvents.Count; i++)
            {
                var ev = sortedEvents[i];
                
                // Tính số lane đè lên nhau
                int localOverlap = 1;
                int localSlot = 0;
                for (int j = 0; j < sortedEvents.Count; j++)
                {
                    if (i == j) continue;
                    var other = sortedEvents[j];
                    if (ev.Session.StartMinutes < other.Session.EndMinutes && other.Session.StartMinutes < ev.Session.EndMinutes)
                    {
                        localOverlap++;
                        if (j < i) localSlot++;
                    }
                }

                var stripeColor = StripeFor(ev.Course.Code);
                // Minutes after 07:00 times MinuteHeight: 09:45 is 585 − 420 = 165 px. Earlier
                // sessions are clamped to the top.
                double topOffset = Math.Max(0, (ev.Session.StartMinutes - (7 * 60)) * MinuteHeight);
                // Duration in pixels with a 66 px minimum so short sessions still fit three text
                // lines.
                double cardHeight = Math.Max(66, (ev.Session.EndMinutes - ev.Session.StartMinutes) * MinuteHeight);
                var roomsString = ev.Rooms.Count == 0 ? "" : string.Join(" / ", ev.Rooms);
                // Up to two date labels are listed; more become a count with the earliest and
                // latest date.
                var datesString = ev.Labels.Count <= 2
                    ? string.Join(", ", ev.Labels)
                    : $"{ev.Labels.Count} buổi ({ev.Dates.Min():dd/MM}→{ev.Dates.Max():dd/MM})";

                var eventCard = new Border
                {
                    Background = BrushFromHex("#1F1F1F"),
                    BorderBrush = BrushFromHex(stripeColor),
                    BorderThickness = new Thickness(3, 1, 1, 1),
                    CornerRadius = new CornerRadius(10),
                    Padding = new Thickness(10, 8, 10, 8),
                    Height = cardHeight,
                    Cursor = System.Windows.Input.Cursors.Hand,
                    ToolTip = $"{ev.Course.ShortName} ({ev.Course.Code} · {ev.Course.Group})\n{ev.Session.StartStr}–{ev.Session.EndStr} | Ph {roomsString}\nGV: {ev.Session.Lecturer}\n(Click để bỏ chọn)"
                };

                var stack = new StackPanel();
                stack.Children.Add(new TextBlock
                {
                    Text = ev.Course.ShortName,
                    FontWeight = FontWeights.Bold,
                    FontSize = 13.5,
                    Foreground = BrushFromHex("#FFFFFF"),
                    TextWrapping = TextWrapping.Wrap,
                    MaxHeight = 38,
                    TextTrimming = TextTrimming.CharacterEllipsis
                });
                stack.Children.Add(new TextBlock
                {
                    Text = ev.Session.StartStr + "–" + ev.Session.EndStr + (string.IsNullOrWhiteSpace(roomsString) ? "" : " · Ph " + roomsString),
                    FontSize = 12,
                    Foreground = BrushFromHex("#E5E5E5"),
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    Margin = new Thickness(0, 3, 0, 0)
                });
                if (!string.IsNullOrWhiteSpace(datesString))
                {
                    stack.Children.Add(new TextBlock
                    {
                        Text = datesString,
                        FontSize = 11.5,
                        Foreground = BrushFromHex("#A3A3A3"),
                        TextTrimming = TextTrimming.CharacterEllipsis,
                        Margin = new Thickness(0, 2, 0, 0)
                    });
                }

                eventCard.Child = stack;
                // Clicking the card deselects its section through ToggleCourse, which re-renders.
                eventCard.MouseLeftButtonUp += (_, _) => ToggleCourse(ev.Course);

                // Width is set on SizeChanged because ActualWidth is not known while building.
                // Example: a 208 px column with two lanes gives (208 − 8) / 2 = 100 px, so lane 1
                // starts at 4 + 100 = 104.
                dayCanvas.SizeChanged += (_, _) =>
                {
                    if (dayCanvas.ActualWidth <= 0) return;
                    double laneWidth = Math.Max(44, (dayCanvas.ActualWidth - 8) / localOverlap);
                    eventCard.Width = laneWidth - 2;
                    Canvas.SetLeft(eventCard, 4 + (localSlot * laneWidth));
                };

                // Left is 4 until the first SizeChanged places the card in its lane.
                Canvas.SetLeft(eventCard, 4);
                Canvas.SetTop(eventCard, topOffset);
                dayCanvas.Children.Add(eventCard);
            }

            var dayBorder = new Border
            {
                BorderBrush = BrushFromHex("#222222"),
                BorderThickness = new Thickness(0, 0, dayTag < 8 ? 1 : 0, 0),
                Child = dayCanvas
            };
            Grid.SetRow(dayBorder, 1);
            // Tags 2–8 land in grid columns 1–7, after the hour column.
            Grid.SetColumn(dayBorder, dayTag - 1);
            TimetableHostGrid.Children.Add(dayBorder);
        }
    }

    /// <summary>
    /// Shows one removable chip per selected section, or a hint text when the draft is empty.
    /// </summary>
    private void RenderSelectedChips(List<CourseSection> selected)
    {
        SelectedChipsPanel.Children.Clear();
        if (selected.Count == 0)
        {
            SelectedChipsPanel.Children.Add(new TextBlock { Text = "Chưa chọn lớp nào trong bản nháp.", FontSize = 13.5, Foreground = BrushFromHex("#A3A3A3") });
            return;
        }
        foreach (var c in selected)
        {
            var chip = new Border
            {
                Background = BrushFromHex("#1F1F1F"),
                BorderBrush = BrushFromHex("#383838"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(18),
                Padding = new Thickness(14, 7, 12, 7),
                Margin = new Thickness(0, 4, 8, 4),
                Cursor = System.Windows.Input.Cursors.Hand,
                ToolTip = "Click để bỏ chọn"
            };
            chip.Child = new TextBlock { Text = $"{c.ShortName} ({c.Group}) · {c.Credits} TC   ×", FontSize = 13, Foreground = BrushFromHex("#FFFFFF") };
            chip.MouseLeftButtonUp += (_, _) => ToggleCourse(c);
            SelectedChipsPanel.Children.Add(chip);
        }
    }

    /// <summary>
    /// Shows one chip per wanted code; clicking a chip removes the code, saves the set and
    /// re-renders.
    /// </summary>
    private void RenderWantedChips()
    {
        WantedChipsPanel.Children.Clear();
        foreach (var w in _wantedSubjects.ToList())
        {
            var chip = new Border
            {
                Background = BrushFromHex("#242424"),
                BorderBrush = BrushFromHex("#383838"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(9, 4, 8, 4),
                Margin = new Thickness(0, 3, 5, 3),
                Cursor = System.Windows.Input.Cursors.Hand,
                ToolTip = "Click để xóa khỏi Môn muốn học"
            };
            chip.Child = new TextBlock { Text = w + "  ×", FontSize = 11.5, Foreground = BrushFromHex("#E5E5E5") };
            chip.MouseLeftButtonUp += (_, _) =>
            {
                _wantedSubjects.Remove(w);
                DraftStorageService.SaveSlot("WANTED_SUBJECTS", _wantedSubjects);
                RenderHub();
            };
            WantedChipsPanel.Children.Add(chip);
        }
    }

    /// <summary>
    /// Polynomial hash of the code, so a given code always maps to the same stripe. Example: "A" is
    /// 65, and 65 % 6 = 5 selects the last palette entry.
    /// </summary>
    private static string StripeFor(string code)
    {
        int hash = 0; foreach (var ch in code) hash = hash * 31 + ch;
        return SubtleStripes[Math.Abs(hash) % SubtleStripes.Length];
    }

    /// <summary>
    /// Parses a hex colour into a new brush on every call.
    /// </summary>
    private static SolidColorBrush BrushFromHex(string hex) =>
        (SolidColorBrush)new BrushConverter().ConvertFromString(hex)!;
}
