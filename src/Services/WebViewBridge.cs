/*
 * Holds JavaScript snippets, stored as C# strings, that the app runs inside the embedded
 * registration page to read its tables and work its controls. Each snippet is an immediately
 * invoked function that returns one string: a short status word or JSON text. The readers find
 * tables by normalised header text rather than by position, so extra tables on the page do not
 * matter. The builder methods put caller values into the script through JSON serialisation. The
 * dropdown scripts are used in pairs: one opens a list, and the next clicks an option from the
 * list that has rendered.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace QuabeZo.Services;

/// <summary>
/// Every member is static and stateless, so each script can be run any number of times, in any
/// order, on whatever page is loaded.
/// </summary>
public static class WebViewBridge
{
    /// <summary>
    /// Header text is normalised by removing diacritics, mapping đ to d and lowercasing, so "Đã
    /// học" becomes "da hoc". Each table is classified from its headers: a first header with
    /// "chon", or any header with "con lai", marks the open-sections table, and "xoa", "hp tam
    /// tinh" or "trang thai" marks the registered table. A later match replaces an earlier one, and
    /// if no open-sections table is found the first table is used. Rows with fewer than 9 cells are
    /// skipped. Remaining is read only when it is all digits ("12" gives 12, anything else gives
    /// 0), and "3,5" credits give 3.5.
    /// </summary>
    public const string ScrapeTableScript = """
(() => {
  const norm = s => String(s || '').normalize('NFD').replace(/[\u0300-\u036f]/g, '').replace(/đ/gi, 'd').toLowerCase().trim();
  const tables = Array.from(document.querySelectorAll('table.mantine-Table-table, table'));

  let openTable = null;
  let regTable = null;

  for (const tbl of tables) {
    const hdrs = Array.from(tbl.querySelectorAll('thead th, thead td')).map(h => norm(h.innerText)).filter(Boolean);
    const first = hdrs[0] || '';
    if (first.includes('chon') || hdrs.some(h => h.includes('con lai'))) {
      openTable = tbl;
    } else if (first.includes('xoa') || hdrs.some(h => h.includes('hp tam tinh') || h.includes('trang thai'))) {
      regTable = tbl;
    }
  }
  if (!openTable && tables.length > 0) openTable = tables[0];

  const courses = [];
  if (openTable) {
    const rows = Array.from(openTable.querySelectorAll('tbody tr'));
    rows.forEach((row, rowIndex) => {
      const cells = Array.from(row.querySelectorAll('td'));
      if (cells.length < 9) return;
      const txt = i => (cells[i] ? ((cells[i].innerText || cells[i].textContent || '').trim()) : '');
      const code = txt(1);
      const name = txt(2);
      if (!code || !name) return;

      const cb = row.querySelector('input.mantine-Checkbox-input, input[type="checkbox"]');
      const remRaw = txt(8);
      const remaining = /^\d+$/.test(remRaw) ? parseInt(remRaw, 10) : 0;
      const isDimmedRow = /dimRow/i.test(row.className || '');
      const isDisabledOnPage = cb ? (!!cb.disabled || cb.getAttribute('aria-disabled') === 'true') : true;

      let lockReason = '';
      const readTooltipReason = (el) => {
        let cur = el;
        for (let depth = 0; cur && depth < 6; depth++) {
          if (cur.title) return cur.title.trim();
          const aria = cur.getAttribute && cur.getAttribute('aria-label');
          if (aria && aria.length > 4) return aria.trim();
          const fiberKey = Object.keys(cur).find(k => k.startsWith('__reactFiber'));
          if (fiberKey) {
            let f = cur[fiberKey];
            for (let step = 0; f && step < 8; step++) {
              const p = f.memoizedProps;
              if (p && typeof p.label === 'string' && p.label.trim().length > 2) return p.label.trim();
              f = f.return;
            }
          }
          cur = cur.parentElement;
        }
        return '';
      };
      if (isDisabledOnPage || isDimmedRow) {
        lockReason = readTooltipReason(cb || cells[0]) || 'Đang bị khóa / Ngoài giờ đăng ký';
      } else if (remaining <= 0) {
        lockReason = 'Đã hết chỗ';
      }

      courses.push({
        rowIndex,
        code,
        name,
        group: txt(3) || ('N' + (rowIndex + 1)),
        prac: txt(4) || '-',
        credits: parseFloat(txt(5).replace(',', '.')) || 0,
        classCode: txt(6) || '',
        capacity: parseInt(txt(7), 10) || 0,
        remaining,
        rawSchedule: txt(9) || txt(cells.length - 1),
        isCheckedOnPage: cb ? !!cb.checked : false,
        isDisabledOnPage,
        isDimmedRow,
        lockReason
      });
    });
  }

  const registered = [];
  if (regTable) {
    const rows = Array.from(regTable.querySelectorAll('tbody tr'));
    rows.forEach(row => {
      const cells = Array.from(row.querySelectorAll('td'));
      if (cells.length < 9) return;
      const txt = i => (cells[i] ? ((cells[i].innerText || cells[i].textContent || '').trim()) : '');
      const code = txt(1);
      if (!code) return;
      registered.push({
        code,
        name: txt(2),
        group: txt(3),
        credits: parseFloat(txt(4).replace(',', '.')) || 0,
        tuitionFee: txt(5),
        status: txt(8)
      });
    });
  }

  const filterInput = document.querySelector('input.mantine-Select-input, input[readonly][aria-haspopup="listbox"]');
  const filterLabel = filterInput ? (filterInput.value || '').trim() : '';

  return JSON.stringify({ filterLabel, courses, registered });
})();
""";

    /// <summary>
    /// Matches the button whose trimmed, lowercased text equals "làm mới" exactly and clicks only
    /// the first match; NOT_FOUND means nothing was clicked.
    /// </summary>
    public const string ClickRefreshButtonScript = """
(() => {
  const btn = Array.from(document.querySelectorAll('button.mantine-Button-root, button'))
    .find(b => (b.innerText || '').trim().toLowerCase() === 'làm mới');
  if (btn) { btn.click(); return 'OK'; }
  return 'NOT_FOUND';
})();
""";

    /// <summary>
    /// Sends focus, click and a bubbling mousedown to the first select-like element, so both
    /// click-driven and mousedown-driven lists open. The options render separately and are read or
    /// clicked by a later script.
    /// </summary>
    public const string OpenPortalDropdownScript = """
(() => {
  const trigger = document.querySelector('input.mantine-Select-input, input[aria-haspopup="listbox"], [role="combobox"]');
  if (!trigger) return 'NO_DROPDOWN';
  trigger.focus();
  trigger.click();
  trigger.dispatchEvent(new MouseEvent('mousedown', { bubbles: true }));
  return 'OPENED';
})();
""";

    /// <summary>
    /// Limits the search to the grandparent of the first innermost element containing "số dòng", or
    /// to the whole document when no such element exists. The button counts as already active when
    /// it is marked filled or active, or when its computed background matches the listed rgb
    /// prefixes. In that case it is not clicked again, which keeps a second click from toggling it
    /// off.
    /// </summary>
    public const string ClickShowAllRowsScript = """
(() => {
  const norm = s => String(s || '').trim().toLowerCase();
  // Find the pagination container near "Số dòng:" so we never click unrelated "Tất cả" elements
  const labels = Array.from(document.querySelectorAll('span, div, p')).filter(el => norm(el.innerText || el.textContent).includes('số dòng')).filter((el, _, all) => !all.some(o => o !== el && el.contains(o)));
  const scope = labels.length > 0 ? (labels[0].parentElement?.parentElement || document) : document;
  const btns = Array.from(scope.querySelectorAll('button, [role="button"]'));
  const allBtn = btns.find(b => norm(b.innerText || b.textContent) === 'tất cả');
  if (!allBtn) return 'NO_BTN';
  const bg = window.getComputedStyle(allBtn).backgroundColor || '';
  const isActive = allBtn.getAttribute('data-variant') === 'filled'
    || allBtn.getAttribute('data-active') === 'true'
    || /rgb\(\s*(34|28|37|51|59)/.test(bg); // blue active pill
  if (isActive) return 'ALREADY_ALL';
  allBtn.click();
  return 'CLICKED_ALL';
})();
""";

    /// <summary>
    /// Reads every rendered option in the open list. The first non-empty line of an option is its
    /// name. Text after "mã:" on a later line is its code, and the name is used instead when there
    /// is no code line. Options whose name starts with "--" are dropped.
    /// </summary>
    public const string ScrapeSecondDropdownOptionsScript = """
(() => {
  const opts = Array.from(document.querySelectorAll('[role="option"], .mantine-Select-option, [data-combobox-option="true"]'));
  const list = [];
  for (const o of opts) {
    const lines = (o.innerText || o.textContent || '').split('\n').map(s => s.trim()).filter(Boolean);
    if (lines.length === 0) continue;
    const name = lines[0];
    const codeLine = lines.find(l => /mã:/i.test(l)) || '';
    const code = codeLine.replace(/mã:\s*/i, '').trim();
    if (name && !name.startsWith('--')) {
      list.push({ code: code || name, name });
    }
  }
  return JSON.stringify(list);
})();
""";

    /// <summary>
    /// The session check runs before any modal handling. Logout text in the body, or a URL without
    /// "course-registration", returns SESSION_EXPIRED. Otherwise at most one button labelled "đã
    /// hiểu" or "đóng" is clicked per call, so stacked dialogs need repeated calls.
    /// </summary>
    public const string DismissPopupsAndCheckSessionScript = """
(() => {
  const bodyText = (document.body?.innerText || '').toLowerCase();
  if (bodyText.includes('phiên đăng nhập đã hết hạn') || bodyText.includes('vui lòng đăng nhập lại') || !location.href.toLowerCase().includes('course-registration')) {
    return 'SESSION_EXPIRED';
  }
  // Auto-dismiss PRIVAVEL "Ngoài thời gian đăng ký" modal ("Đã hiểu" button)
  const btns = Array.from(document.querySelectorAll('button'));
  const okBtn = btns.find(b => {
    const t = (b.innerText || b.textContent || '').trim().toLowerCase();
    return t === 'đã hiểu' || t === 'đóng';
  });
  if (okBtn) {
    okBtn.click();
    return 'DISMISSED_MODAL';
  }
  return 'OK';
})();
""";

    /// <summary>
    /// The pattern also matches any button, link or role=button element whose text merely contains
    /// "google", and the first such element in document order is clicked.
    /// </summary>
    public const string ClickGoogleSignInScript = """
(() => {
  const btns = Array.from(document.querySelectorAll('button, a, [role="button"]'));
  const gBtn = btns.find(b => /đăng nhập bằng tài khoản google|google/i.test((b.innerText || b.textContent || '').trim()));
  if (!gBtn) return 'NO_GOOGLE_BTN';
  gBtn.click();
  return 'CLICKED_GOOGLE';
})();
""";

    /// <summary>
    /// Picks the first table whose header text, or the first 300 characters of its text, contains
    /// "da hoc" together with "ma mh" or "ten mon", and falls back to the first table. Column
    /// indexes default to 1, 5 and 6 and are taken from the headers only when there are at least 7.
    /// Only rows whose code is 4 or more letters or digits are counted, which drops header and
    /// group rows. A cell counts as marked when its text is x, ✓, v or contains "da hoc", or when
    /// it holds a checked input, a check icon or an svg.
    /// </summary>
    public const string ScrapeCtdtTableScript = """
(() => {
  const norm = s => String(s || '').normalize('NFD').replace(/[\u0300-\u036f]/g, '').replace(/đ/gi, 'd').toLowerCase().trim();
  const tables = Array.from(document.querySelectorAll('table'));
  let target = tables.find(t => {
    const hdr = norm(t.querySelector('thead')?.innerText || t.innerText.slice(0, 300));
    return hdr.includes('da hoc') && (hdr.includes('ma mh') || hdr.includes('ten mon'));
  }) || tables[0];

  if (!target) return JSON.stringify({ completed: [], required: [], totalRows: 0 });

  const hdrs = Array.from(target.querySelectorAll('thead th, thead td')).map(h => norm(h.innerText || h.textContent));
  let idxCode = 1, idxReq = 5, idxDone = 6;
  if (hdrs.length >= 7) {
    hdrs.forEach((h, i) => {
      if (h.includes('ma mh') || h.includes('ma mon')) idxCode = i;
      else if (h.includes('bat buoc')) idxReq = i;
      else if (h.includes('da hoc')) idxDone = i;
    });
  }

  const completed = [];
  const required = [];
  let totalRows = 0;

  const isMarked = cell => {
    if (!cell) return false;
    const t = norm(cell.innerText || cell.textContent);
    if (t === 'x' || t === '✓' || t === 'v' || t.includes('da hoc')) return true;
    if (cell.querySelector('input:checked, i.fa-check, svg')) return true;
    return false;
  };

  const rows = Array.from(target.querySelectorAll('tbody tr, tr'));
  for (const r of rows) {
    const cells = Array.from(r.querySelectorAll('td'));
    if (cells.length < 7) continue;
    const code = (cells[idxCode]?.innerText || cells[idxCode]?.textContent || '').trim();
    if (!code || !/^[A-Z0-9]{4,}$/i.test(code)) continue;
    totalRows++;
    if (isMarked(cells[idxDone])) completed.push(code);
    if (isMarked(cells[idxReq])) required.push(code);
  }

  return JSON.stringify({ completed, required, totalRows });
})();
""";

    /// <summary>
    /// The keys are the full wanted selection, not additions to it: any enabled checkbox that is
    /// ticked on the page but not listed gets unticked.
    /// </summary>
    public static string BuildApplyCheckboxesScript(IEnumerable<string> selectedKeys)
    {
        // Serialising to a JSON array produces a valid JavaScript array literal, with quotes and
        // backslashes in the codes escaped.
        var keysJson = JsonSerializer.Serialize(selectedKeys.ToArray());

        // Each row's key repeats ScrapeTableScript's fallbacks, "N" plus the one-based row index
        // for an empty group and "-" for an empty practice group. This keeps it equal to
        // CourseSection.Key, for example "ABC123||02||-". A checkbox is clicked only when its
        // state differs from the wanted one. Disabled boxes are counted, not clicked, and rows
        // with no checkbox are ignored.
        return $$"""
(() => {
  const wantSet = new Set({{keysJson}});
  const norm = s => String(s || '').normalize('NFD').replace(/[\u0300-\u036f]/g, '').replace(/đ/gi, 'd').toLowerCase().trim();
  const tables = Array.from(document.querySelectorAll('table.mantine-Table-table, table'));
  let openTable = tables.find(tbl => {
    const hdrs = Array.from(tbl.querySelectorAll('thead th, thead td')).map(h => norm(h.innerText)).filter(Boolean);
    return (hdrs[0] || '').includes('chon') || hdrs.some(h => h.includes('con lai'));
  }) || tables[0];

  if (!openTable) return JSON.stringify({ ticked: 0, unticked: 0, disabled: 0, found: false });

  let ticked = 0, unticked = 0, disabled = 0;
  const rows = Array.from(openTable.querySelectorAll('tbody tr'));
  rows.forEach((row, rowIndex) => {
    const cells = Array.from(row.querySelectorAll('td'));
    if (cells.length < 9) return;
    const txt = i => (cells[i] ? ((cells[i].innerText || cells[i].textContent || '').trim()) : '');
    const key = txt(1) + '||' + (txt(3) || ('N' + (rowIndex + 1))) + '||' + (txt(4) || '-');
    const cb = row.querySelector('input.mantine-Checkbox-input, input[type="checkbox"]');
    if (!cb) return;

    const want = wantSet.has(key);
    if (want !== !!cb.checked) {
      if (cb.disabled) {
        disabled++;
        return;
      }
      cb.click();
      if (want) ticked++; else unticked++;
    }
  });
  return JSON.stringify({ ticked, unticked, disabled, found: true });
})();
""";
    }

    /// <summary>
    /// Both the keyword and each option's text are normalised the same way, and the first option
    /// containing the keyword is clicked. Dropdown must already be open, for example through
    /// OpenPortalDropdownScript.
    /// </summary>
    public static string BuildClickPortalOptionScript(string targetKeyword)
    {
        var kwJson = JsonSerializer.Serialize(targetKeyword);
        return $$"""
(() => {
  const norm = s => String(s || '').normalize('NFD').replace(/[\u0300-\u036f]/g, '').replace(/đ/gi, 'd').toLowerCase().trim();
  const target = norm({{kwJson}});
  const opts = Array.from(document.querySelectorAll('[role="option"], .mantine-Select-option, [data-combobox-option="true"]'));
  const match = opts.find(o => norm(o.innerText || o.textContent).includes(target));
  if (!match) return 'OPTION_NOT_FOUND';
  match.click();
  return 'OK';
})();
""";
    }

    // ─── Cascading Filters ───────────────────────────────────────────────

    /// Mở dropdown thứ 2 và gõ tìm trước để load options filtered
    public static string BuildOpenSecondDropdownScript(string searchKeyword)
    {
        // The second select-like element on the page is the target. When it is editable, the value
        // is written through the native HTMLInputElement value setter and then a bubbling input
        // event is fired. This lets a framework-controlled input register the typed text and
        // filter its options.
        var kwJson = JsonSerializer.Serialize(searchKeyword);
        return $$"""
(() => {
  const inputs = Array.from(document.querySelectorAll('input.mantine-Select-input, input[aria-haspopup="listbox"], [role="combobox"]'));
  if (inputs.length < 2) return 'NO_SECOND_DROPDOWN';
  const second = inputs[1];
  second.focus();
  second.click();
  second.dispatchEvent(new MouseEvent('mousedown', { bubbles: true }));
  if (!second.readOnly && second.tagName === 'INPUT') {
    const setter = Object.getOwnPropertyDescriptor(window.HTMLInputElement.prototype, 'value')?.set;
    if (setter) setter.call(second, {{kwJson}});
    else second.value = {{kwJson}};
    second.dispatchEvent(new Event('input', { bubbles: true }));
  }
  return 'OPENED_SECOND';
})();
""";
    }

    /// Click option trong dropdown thứ 2 (đã filter sau khi gõ tìm)
    public static string BuildClickSecondOptionScript(string targetKeyword)
    {
        // Scrolls the match into view before clicking, so an option further down the filtered list
        // can be clicked.
        var kwJson = JsonSerializer.Serialize(targetKeyword);
        return $$"""
(() => {
  const norm = s => String(s || '').normalize('NFD').replace(/[\u0300-\u036f]/g, '').replace(/đ/gi, 'd').toLowerCase().trim();
  const target = norm({{kwJson}});
  const opts = Array.from(document.querySelectorAll('[role="option"], .mantine-Select-option, [data-combobox-option="true"]'));
  const match = opts.find(o => norm(o.innerText || o.textContent).includes(target));
  if (!match) return 'OPTION_NOT_FOUND';
  match.scrollIntoView({ block: 'nearest' });
  match.click();
  return 'OK';
})();
""";
    }
}
