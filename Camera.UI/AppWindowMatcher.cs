using System;
using System.Collections.Generic;
using System.Linq;
using Camera.Common;

namespace Camera.UI
{
    /// <summary>
    /// Pure candidate rules for reopening stored windows: matching stored identities to
    /// enumerated windows and opened windows to stored identities. No live OS state — callers
    /// pass enumerated windows in — so the policy is unit-testable.
    /// </summary>
    internal static class AppWindowMatcher
    {
        private const string StoreAppProcess = "ApplicationFrameHost";
        private const string StoreAppClass = "ApplicationFrameWindow";
        private const string DialogClass = "#32770";

        /// <summary>
        /// This empty array is shared by every call that finds nothing, so callers must not add to
        /// a returned list. A fixed-size array throws if they try.
        /// </summary>
        private static readonly IList<AppWindowInfo> None = new AppWindowInfo[0];

        #region candidate lookup

        /// <summary>
        /// The windows a stored identity stands for: those it identifies, otherwise those of the
        /// same program where a program fallback is allowed.
        /// </summary>
        internal static IList<AppWindowInfo> Candidates(IList<AppWindowInfo> windows, AppWindowInfo stored)
        {
            IList<AppWindowInfo> identified = IdentifiedCandidates(windows, stored);
            // Fallback is consulted only when nothing is identified, so a named window always wins
            // over a merely same-program one.
            return identified.Count > 0 ? identified : FallbackCandidates(windows, stored);
        }

        /// <summary>
        /// Binds each stored identity, in list order, to a distinct window. Enabled windows are
        /// tried first, then disabled ones; identities that found nothing and allow a program
        /// fallback are bound last, so that no fallback takes a window another identity names.
        /// </summary>
        internal static AppWindowInfo[] BindAtLaunch(IReadOnlyList<AppWindowInfo> storedInListOrder, IList<AppWindowInfo> windows)
        {
            // Both lists keep the enumeration order, so within each list ties between candidates
            // are broken by the order the caller enumerated the windows in.
            List<AppWindowInfo> enabled = windows.Where(w => !w.IsDisabled).ToList();
            List<AppWindowInfo> disabled = windows.Where(w => w.IsDisabled).ToList();
            var bound = new AppWindowInfo[storedInListOrder.Count];
            var used = new HashSet<IntPtr>();
            var needFallback = new List<int>();

            for (int index = 0; index < storedInListOrder.Count; index++)
            {
                AppWindowInfo stored = storedInListOrder[index];
                IList<AppWindowInfo> identified = IdentifiedCandidates(enabled, stored);
                if (identified.Count > 0)
                {
                    // If every identified enabled window is already taken, this slot stays null
                    // and the disabled windows are not tried for it, because the loop moves on to
                    // the next identity.
                    bound[index] = TakeFirstFree(identified, used);
                    continue;
                }

                // Disabled windows are searched only when no enabled window is identified at all,
                // so an enabled match always wins over a disabled one for the same identity.
                AppWindowInfo found = disabled.Count > 0 ? TakeFirstFree(IdentifiedCandidates(disabled, stored), used) : null;
                if (found != null)
                    bound[index] = found;
                else if (AllowsProgramFallback(stored))
                    needFallback.Add(index);
            }

            // Fallbacks run only after every identity has had its identified pass, so a program
            // fallback can never claim a window that a later identity names directly. They search
            // all windows, enabled and disabled, ordered by MainWindowRank.
            foreach (int index in needFallback)
                bound[index] = TakeFirstFree(FallbackCandidates(windows, storedInListOrder[index]), used);

            return bound;
        }

        internal static AppWindowInfo FindForDialog(IList<AppWindowInfo> windows, AppWindowInfo stored)
        {
            return Candidates(windows, stored).FirstOrDefault();
        }

        /// <summary>
        /// The windows a would-be identity matches: by title pattern in the title modes, exactly
        /// or by program in title-only mode, none otherwise.
        /// </summary>
        internal static IList<AppWindowInfo> MatchingForStatus(IList<AppWindowInfo> windows, AppWindowInfo wouldBe)
        {
            WindowTitleMatchMode mode = wouldBe.MatchMode;
            if (IsTitleMode(mode))
                return windows.Where(w => PatternMatches(wouldBe, w)).ToList();
            if (mode == WindowTitleMatchMode.ProgramName)
                return windows.Where(w => ExactMatches(wouldBe, w) || ProgramMatches(wouldBe, w)).ToList();
            return None;
        }

        /// <summary>
        /// Whether an opened window is one of the watched identities: the same hwnd that still
        /// matches, or an identity that matches it exactly, by pattern or by program.
        /// </summary>
        internal static bool IsWatched(IList<AppWindowInfo> watched, AppWindowInfo opened)
        {
            // Only the first watched entry with this hwnd is checked. If it no longer matches, the
            // decision falls to the rule checks below.
            AppWindowInfo same = watched.FirstOrDefault(item => item.HWnd == opened.HWnd);
            if (same != null && HwndStillMatches(same, opened.WindowTitle, opened.ProcessName))
                return true;
            // Program matching counts here only for identities that allow a program fallback, the
            // same rule that binding at launch uses.
            return watched.Any(stored => ExactMatches(stored, opened) ||
                                         PatternMatches(stored, opened) ||
                                         (AllowsProgramFallback(stored) && ProgramMatches(stored, opened)));
        }

        /// <summary>
        /// The index of the stopped camera an opened window belongs to, or -1: first by title,
        /// program and class, then by title pattern, then by program alone.
        /// </summary>
        internal static int PickStoppedCamera(IReadOnlyList<AppWindowInfo> stoppedInControllerOrder, ICollection<IntPtr> hwndsInUse, AppWindowInfo opened)
        {
            // A null window, a zero hwnd or a window that a camera already uses never picks a
            // stopped camera.
            if (opened == null || opened.HWnd == IntPtr.Zero || hwndsInUse.Contains(opened.HWnd))
                return -1;

            bool blankTitle = string.IsNullOrWhiteSpace(opened.WindowTitle);
            // A blank-titled window can only go to an identity that may fall back to its program
            // or that itself has a blank title. Otherwise, with the title filter left out, any
            // exact-title identity of the same program or class would take an untitled helper
            // window.
            Func<AppWindowInfo, bool> eligible = stored => stored != null && UsesExactTitle(stored.MatchMode) &&
                                                           (!blankTitle || AllowsProgramFallback(stored) || string.IsNullOrWhiteSpace(stored.WindowTitle));
            // The passes go from strictest to loosest: title, program and class; then title and
            // class, for a program name that has changed; then title and program, for a class that
            // has changed. The first stopped camera in controller order that passes the earliest
            // pass wins.
            string[][] filters =
            {
                new[] { opened.WindowTitle, opened.ProcessName, opened.ClassName },
                new[] { opened.WindowTitle, null, opened.ClassName },
                new[] { opened.WindowTitle, opened.ProcessName, null }
            };

            foreach (string[] filter in filters)
            {
                for (int index = 0; index < stoppedInControllerOrder.Count; index++)
                {
                    AppWindowInfo stored = stoppedInControllerOrder[index];
                    if (eligible(stored) && FilterMatches(stored, filter[0], filter[1], filter[2]))
                        return index;
                }
            }

            // OrderBy is stable, so the pattern matches with the same program come first and keep
            // controller order among themselves. For example, matches at indexes 3 (other program)
            // and 5 (same program) give 5.
            List<int> patterned = Enumerable.Range(0, stoppedInControllerOrder.Count)
                                            .Where(i => stoppedInControllerOrder[i] != null && PatternMatches(stoppedInControllerOrder[i], opened))
                                            .OrderBy(i => Camera.Common.Extensions.IsEqual(stoppedInControllerOrder[i].ProcessName, opened.ProcessName) ? 0 : 1)
                                            .ToList();
            if (patterned.Count > 0)
                return patterned[0];

            // This last pass checks only the program. FilterMatches rejects the Store host process
            // here, so Store apps are never claimed by program alone.
            for (int index = 0; index < stoppedInControllerOrder.Count; index++)
            {
                AppWindowInfo stored = stoppedInControllerOrder[index];
                if (stored != null && AllowsProgramFallback(stored) && FilterMatches(stored, null, opened.ProcessName, null))
                    return index;
            }

            return -1;
        }

        #endregion

        #region title matching

        internal static bool IsTitleMode(WindowTitleMatchMode mode)
        {
            return mode == WindowTitleMatchMode.TitleStartsWith ||
                   mode == WindowTitleMatchMode.TitleContains;
        }

        internal static bool IsBrowserLike(string process)
        {
            return WindowEnumerationHelper.IsBrowserLike(process);
        }

        internal static bool IsStoreApp(AppWindowInfo info)
        {
            return info != null && (Camera.Common.Extensions.IsEqual(info.ProcessName, StoreAppProcess) ||
                                    Camera.Common.Extensions.IsEqual(info.ClassName, StoreAppClass));
        }

        internal static bool TitleMatches(WindowTitleMatchMode mode, string text, string title)
        {
            if (string.IsNullOrWhiteSpace(text) || title == null)
                return false;
            // TitleStartsWith is a case-insensitive prefix test, not full equality. The text "Notepad" fits
            // the title "notepad - a.txt", while TitleContains accepts the text anywhere in the title.
            // A blank text or a null title never matches.
            return mode == WindowTitleMatchMode.TitleStartsWith
                ? title.StartsWith(text, StringComparison.OrdinalIgnoreCase)
                : mode == WindowTitleMatchMode.TitleContains && title.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static bool UsesExactTitle(WindowTitleMatchMode mode)
        {
            return mode == WindowTitleMatchMode.Automatic || mode == WindowTitleMatchMode.ProgramName;
        }

        private static bool AllowsProgramFallback(AppWindowInfo stored)
        {
            if (stored == null)
                return false;
            // Store apps share one host process, so the program alone is never enough identity
            // for them. Otherwise title-only identities and browser-like programs may fall back
            // to the program.
            WindowTitleMatchMode mode = stored.MatchMode;
            // Title-pattern identities of browser-like programs may also fall back, because a
            // browser's title follows its current page.
            return !IsStoreApp(stored) &&
                   (mode == WindowTitleMatchMode.ProgramName || IsBrowserLike(stored.ProcessName));
        }

        #endregion

        #region per-window matching

        /// <summary>
        /// Whether a window found by its stored hwnd still stands for it: with neither a process
        /// name nor a title to check it always does, otherwise the process name or the title must
        /// still be the same.
        /// </summary>
        private static bool HwndStillMatches(AppWindowInfo window, string title, string processName)
        {
            // Either the process name or the title agreeing is enough, so a window whose title
            // changed is still accepted at its stored hwnd while its program is the same.
            return (string.IsNullOrEmpty(processName) && string.IsNullOrEmpty(title)) ||
                   (!string.IsNullOrEmpty(processName) && Camera.Common.Extensions.IsEqual(window.ProcessName, processName)) ||
                   (!string.IsNullOrEmpty(title) && Camera.Common.Extensions.IsEqual(window.WindowTitle, title));
        }

        /// <summary>
        /// An exact-title identity matches a window of the very same title and of the same class
        /// or program.
        /// </summary>
        private static bool ExactMatches(AppWindowInfo stored, AppWindowInfo window)
        {
            return UsesExactTitle(stored.MatchMode) &&
                   Camera.Common.Extensions.IsEqual(stored.WindowTitle, window.WindowTitle) &&
                   (Camera.Common.Extensions.IsEqual(stored.ClassName, window.ClassName) ||
                    Camera.Common.Extensions.IsEqual(stored.ProcessName, window.ProcessName));
        }

        /// <summary>
        /// A title-mode identity matches a window whose title fits its match text and that is of
        /// the same class or program.
        /// </summary>
        private static bool PatternMatches(AppWindowInfo stored, AppWindowInfo window)
        {
            return IsTitleMode(stored.MatchMode) &&
                   TitleMatches(stored.MatchMode, stored.WindowTitleMatchText, window.WindowTitle) &&
                   (Camera.Common.Extensions.IsEqual(stored.ClassName, window.ClassName) ||
                    Camera.Common.Extensions.IsEqual(stored.ProcessName, window.ProcessName));
        }

        private static bool ProgramMatches(AppWindowInfo stored, AppWindowInfo window)
        {
            return !IsStoreApp(stored) && Camera.Common.Extensions.IsEqual(stored.ProcessName, window.ProcessName);
        }

        /// <summary>
        /// Whether a stored identity fits the given title, process and class, each left out when
        /// blank. Without a title, the Store host process or frame class names no window.
        /// </summary>
        private static bool FilterMatches(AppWindowInfo stored, string title, string processName, string className)
        {
            // Blank filter values are skipped, so a filter that has only blank values matches
            // every identity unless the Store check below rejects it.
            if (!string.IsNullOrWhiteSpace(title) && !Camera.Common.Extensions.IsEqual(stored.WindowTitle, title))
                return false;
            if (!string.IsNullOrWhiteSpace(processName) && !Camera.Common.Extensions.IsEqual(stored.ProcessName, processName))
                return false;
            if (!string.IsNullOrWhiteSpace(className) && !Camera.Common.Extensions.IsEqual(stored.ClassName, className))
                return false;
            if (!string.IsNullOrWhiteSpace(title))
                return true;
            // Reached only without a title. Here a bare Store host process or frame class is too
            // shared to pick one identity.
            return !Camera.Common.Extensions.IsEqual(processName, StoreAppProcess) && !Camera.Common.Extensions.IsEqual(className, StoreAppClass);
        }

        #endregion

        #region candidate rules

        /// <summary>
        /// The windows a stored identity names by itself: its own hwnd while that still matches;
        /// for exact titles, windows of that title and class, then of that title and program; for
        /// title modes, windows matching the pattern, same program and main windows first.
        /// </summary>
        private static IList<AppWindowInfo> IdentifiedCandidates(IList<AppWindowInfo> windows, AppWindowInfo stored)
        {
            if (stored == null)
                return None;

            // An hwnd can be reused by an unrelated window, so the hwnd counts only if the window
            // still matches the stored process or title.
            AppWindowInfo exact = windows.FirstOrDefault(item => item.HWnd == stored.HWnd);
            if (exact != null && HwndStillMatches(exact, stored.WindowTitle, stored.ProcessName))
                return new[] { exact };

            WindowTitleMatchMode mode = stored.MatchMode;
            if (UsesExactTitle(mode))
            {
                // Class is tried before program, so a same-titled window of the stored class is
                // preferred even when other programs also have windows with that title.
                List<AppWindowInfo> sameClass = windows.Where(item => Camera.Common.Extensions.IsEqual(item.ClassName, stored.ClassName) &&
                                                                      Camera.Common.Extensions.IsEqual(item.WindowTitle, stored.WindowTitle)).ToList();
                if (sameClass.Count > 0)
                    return sameClass;

                List<AppWindowInfo> sameProgram = windows.Where(item => Camera.Common.Extensions.IsEqual(item.WindowTitle, stored.WindowTitle) &&
                                                                        Camera.Common.Extensions.IsEqual(item.ProcessName, stored.ProcessName)).ToList();
                if (sameProgram.Count > 0)
                    return sameProgram;
            }

            if (IsTitleMode(mode))
                return windows.Where(item => PatternMatches(stored, item))
                              .OrderBy(item => !Camera.Common.Extensions.IsEqual(item.ProcessName, stored.ProcessName) ? 1 : 0)
                              .ThenBy(item => MainWindowRank(stored, item))
                              .ToList();

            return None;
        }

        /// <summary>
        /// The windows of the same program, main windows first, where the identity allows a
        /// program fallback.
        /// </summary>
        private static IList<AppWindowInfo> FallbackCandidates(IList<AppWindowInfo> windows, AppWindowInfo stored)
        {
            if (!AllowsProgramFallback(stored))
                return None;
            return windows.Where(item => ProgramMatches(stored, item))
                          .OrderBy(item => MainWindowRank(stored, item))
                          .ToList();
        }

        /// <summary>
        /// Main-window preference among candidates, lower first: unowned before owned by a
        /// visible window, then the stored class before another, then enabled before disabled.
        /// </summary>
        private static int MainWindowRank(AppWindowInfo stored, AppWindowInfo window)
        {
            // A stored dialog class does not count against windows of another class.
            bool classIsACondition = !Camera.Common.Extensions.IsEqual(stored.ClassName, DialogClass);
            // The weights make the ranks lexicographic: being owned (4) outweighs a class mismatch
            // (2), which outweighs being disabled (1). For example, an unowned, disabled window of
            // another class ranks 3, still ahead of an owned, enabled window of the stored class
            // at 4.
            return (window.IsOwnedByVisibleWindow ? 4 : 0) +
                   (classIsACondition && !Camera.Common.Extensions.IsEqual(window.ClassName, stored.ClassName) ? 2 : 0) +
                   (window.IsDisabled ? 1 : 0);
        }

        /// <summary>
        /// The first candidate whose hwnd is not taken yet; its hwnd is then marked as taken.
        /// </summary>
        private static AppWindowInfo TakeFirstFree(IList<AppWindowInfo> candidates, HashSet<IntPtr> used)
        {
            // The hwnd is marked as used at once, so later identities skip it. A null result
            // leaves the used set unchanged.
            AppWindowInfo free = candidates.FirstOrDefault(w => !used.Contains(w.HWnd));
            if (free != null)
                used.Add(free.HWnd);
            return free;
        }

        #endregion
    }
}
