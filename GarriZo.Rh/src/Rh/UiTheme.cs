/*
 * Tracks whether Rhino is in dark mode and supplies matching Eto colours for panels, sections,
 * text and buttons. EnsureStarted reads the mode once and hooks RhinoApp.Idle. The idle handler
 * re-checks at most every 250 ms, bumps ThemeVersion on a change and raises ThemeChanged, on the
 * Eto UI thread when an Application exists. ApplyThemeRecursive walks a control tree via
 * VisitChildren. It sets container backgrounds by type, tag and ancestors, remaps label text
 * colours between themes and reapplies semantic button styles. All state is static and shared by
 * every caller.
 */
using System;
using System.Threading;
using Eto.Drawing;
using Eto.Forms;
using Rhino;

namespace GarriZo.Rh
{
    internal static class UiTheme
    {
        /// <summary>
        /// Set once by EnsureStarted and never reset, so the Idle hook is added only once.
        /// </summary>
        private static bool _started;
        /// <summary>
        /// MinValue makes the first idle tick after start always perform a check.
        /// </summary>
        private static DateTime _lastThemeCheckUtc = DateTime.MinValue;
        private static bool _isDark;
        /// <summary>
        /// Incremented on each detected mode change, so a caller can compare it with a saved value
        /// to tell whether colours changed since.
        /// </summary>
        private static int _themeVersion;
        /// <summary>
        /// While a raise is pending or running, a further mode change still updates _isDark and
        /// _themeVersion but raises no event.
        /// </summary>
        private static bool _raisingThemeChanged;
        private static int _themeApplySeq;
        private static readonly object _themeLogLock = new object();
        /// <summary>
        /// Source of pass ids, incremented once for each ApplyThemeRecursive run that isn't
        /// skipped.
        /// </summary>
        private static int _themeApplyPassSeq;
        /// <summary>
        /// 0 or 1, used with Interlocked as a flag so only one ApplyThemeRecursive pass runs at a
        /// time across threads.
        /// </summary>
        private static int _themeApplyInProgress;

        /// <summary>
        /// Carries one pass's id down the recursion; every visited control shares the same
        /// instance.
        /// </summary>
        private sealed class ThemeApplyContext
        {
            public int PassId;
            public int LogCount;
        }

        public static event EventHandler ThemeChanged;

        /// <summary>
        /// Reflects the last check, so it can lag Rhino's actual mode by up to 250 ms of idle time.
        /// </summary>
        public static bool IsDark => _isDark;
        public static int ThemeVersion => _themeVersion;

        /// <summary>
        /// Panel and tab backgrounds share one value in each theme. Section backgrounds are lighter
        /// in dark mode (60,63,68 versus 45,47,51) and white in light mode, so sections stand out
        /// from panels.
        /// </summary>
        public static Color PanelBackground => _isDark
            ? Color.FromArgb(45, 47, 51, 255)
            : Color.FromArgb(234, 236, 240, 255);

        public static Color TabBackground => _isDark
            ? Color.FromArgb(45, 47, 51, 255)
            : Color.FromArgb(234, 236, 240, 255);

        public static Color SectionBackground => _isDark
            ? Color.FromArgb(60, 63, 68, 255)
            : Color.FromArgb(255, 255, 255, 255);

        public static Color PrimaryText => _isDark
            ? Color.FromArgb(230, 230, 230, 255)
            : Colors.Black;

        public static Color MutedText => _isDark
            ? Color.FromArgb(185, 185, 185, 255)
            : Colors.DimGray;

        public static Color WarningText => WarningTextFor(_isDark);

        /// <summary>
        /// Warning, error and success colours have a For(bool) form so TryGetOtherThemeStatusColor
        /// can look up the values of the theme not in use.
        /// </summary>
        private static Color WarningTextFor(bool dark) => dark
            ? Color.FromArgb(255, 190, 90, 255)
            : Colors.DarkOrange;

        public static Color ZoneLinkWarningText => _isDark
            ? Color.FromArgb(235, 175, 95, 255)
            : Color.FromArgb(200, 120, 20, 255);

        public static Color ErrorText => ErrorTextFor(_isDark);

        private static Color ErrorTextFor(bool dark) => dark
            ? Color.FromArgb(255, 140, 140, 255)
            : Colors.DarkRed;

        public static Color SuccessText => SuccessTextFor(_isDark);

        private static Color SuccessTextFor(bool dark) => dark
            ? Color.FromArgb(140, 225, 160, 255)
            : Colors.DarkGreen;

        public static Color ButtonNeutralBackground => _isDark
            ? Color.FromArgb(74, 78, 84, 255)
            : Color.FromArgb(225, 229, 235, 255);

        public static Color ButtonDangerBackground => _isDark
            ? Color.FromArgb(150, 85, 85, 255)
            : Color.FromArgb(210, 136, 136, 255);

        public static Color ButtonTextOnFill => _isDark
            ? Color.FromArgb(245, 245, 245, 255)
            : Colors.White;

        public static Color ButtonTextOnNeutral => _isDark
            ? Color.FromArgb(235, 235, 235, 255)
            : Color.FromArgb(30, 30, 30, 255);

        /// <summary>
        /// Until this runs, _isDark stays false, so every colour property returns its light value
        /// and ThemeChanged never fires.
        /// </summary>
        public static void EnsureStarted()
        {
            if (_started) return;
            _started = true;
            _isDark = ComputeIsDarkMode();
            // UiTheme never detaches this handler.
            RhinoApp.Idle += OnIdle;
        }

        private static void OnIdle(object sender, EventArgs e)
        {
            var now = DateTime.UtcNow;

            // Avoid querying Rhino preferences every idle tick
            if ((now - _lastThemeCheckUtc).TotalMilliseconds < 250) return;
            // The timestamp is updated before comparing, so the next check waits another 250 ms
            // even when the mode is unchanged.
            _lastThemeCheckUtc = now;

            var dark = ComputeIsDarkMode();
            if (dark == _isDark)
                return;

            _isDark = dark;
            // The version bumps even with no subscribers, so ThemeVersion counts every detected
            // change.
            _themeVersion++;
            // Copying the delegate means subscribers added or removed during dispatch don't affect
            // this raise.
            var handlers = ThemeChanged;
            if (handlers == null)
                return;

            // A change detected while an earlier raise is still pending sends no event, though
            // IsDark and ThemeVersion are already updated.
            if (_raisingThemeChanged)
                return;

            try
            {
                _raisingThemeChanged = true;
                // Dispatch to UI thread ONLY if Eto is wired up
                var app = Application.Instance;
                if (app != null)
                {
                    // The flag is cleared only after the queued handlers run, so idle ticks in
                    // between cannot queue a second raise.
                    app.AsyncInvoke(() =>
                    {
                        // Subscriber exceptions are swallowed here too, and the flag is reset
                        // either way.
                        try { handlers(null, EventArgs.Empty); } catch { }
                        finally { _raisingThemeChanged = false; }
                    });
                }
                else
                {
                    // No Eto yet: raise synchronously
                    handlers(null, EventArgs.Empty);
                    _raisingThemeChanged = false;
                }
            }
            catch
            {
                _raisingThemeChanged = false;
                // swallow errors so a broken subscriber can't detach RhinoApp.Idle
            }
        }


        /// <summary>
        /// Tries three sources in order, moving on when one throws. First is Rhino's dark-mode
        /// flag, then the luminance of Rhino's panel paint colour, then the platform control
        /// background.
        /// </summary>
        private static bool ComputeIsDarkMode()
        {
            try
            {
                return Rhino.Runtime.HostUtils.RunningInDarkMode;
            }
            catch { }

            try
            {
                var c = Rhino.ApplicationSettings.AppearanceSettings.GetPaintColor(Rhino.ApplicationSettings.PaintColor.PanelBackground);
                // Eto's FromArgb here takes 0–255 components in red, green, blue, alpha order.
                var eto = Color.FromArgb(c.R, c.G, c.B, c.A);
                // Below 0.5 counts as dark. For example, a panel colour of 45,47,51 scores about
                // 0.18.
                return RelativeLuminance(eto) < 0.5;
            }
            catch { }

            // Fallback: use platform control background
            var backgroundLuminance = RelativeLuminance(SystemColors.ControlBackground);
            return backgroundLuminance < 0.5;
        }

        /// <summary>
        /// The weights add up to 1.0, so pure white scores 1.0 and black 0. Green dominates: pure
        /// green scores 0.7152 and pure blue only 0.0722.
        /// </summary>
        private static double RelativeLuminance(Color color)
        {
            // Simple perceptual luminance (values range 0..1)
            return 0.2126 * color.R + 0.7152 * color.G + 0.0722 * color.B;
        }

        /// <summary>
        /// A call made while another pass is running, whether from inside that pass or from another
        /// thread, returns at once without theming anything.
        /// </summary>
        public static void ApplyThemeRecursive(Control root)
        {
            if (root == null) return;

            // Atomically swaps 0 for 1; a non-zero previous value means a pass is already active.
            if (Interlocked.CompareExchange(ref _themeApplyInProgress, 1, 0) != 0)
            {
                LogThemePass($"skip-reentrant type={root.GetType().Name} hash={root.GetHashCode()}");
                return;
            }

            var context = new ThemeApplyContext
            {
                PassId = Interlocked.Increment(ref _themeApplyPassSeq),
                LogCount = 0
            };

            // Any exception ends the pass early and does not propagate. Controls not yet visited
            // keep their old colours.
            try
            {
                LogThemePass($"start pass={context.PassId} type={root.GetType().Name} hash={root.GetHashCode()}");
                ApplyThemeRecursiveCore(root, context);
                LogThemePass($"end pass={context.PassId} visited={context.LogCount}");
            }
            catch (InvalidOperationException ioex)
            {
                LogThemePass($"abort pass={context.PassId} ex=InvalidOperationException msg={ioex.Message}");
            }
            catch (Exception ex)
            {
                LogThemePass($"abort pass={context.PassId} ex={ex.GetType().Name} msg={ex.Message}");
            }
            finally
            {
                // Cleared in every outcome so the next call can run.
                Volatile.Write(ref _themeApplyInProgress, 0);
            }
        }

        /// <summary>
        /// Pre-order walk: each control is themed before its children, and the recursion depth
        /// equals the tree depth.
        /// </summary>
        private static void ApplyThemeRecursiveCore(Control root, ThemeApplyContext context)
        {
            if (root == null) return;

            ApplyControlTheme(root, context);

            VisitChildren(root, child => ApplyThemeRecursiveCore(child, context));
        }

        /// <summary>
        /// Type checks run in the order GroupBox, StackLayout, Panel, scroll/tab/layout containers,
        /// Expander, Button, and the first match decides. A control matching none keeps its
        /// background. Labels then get their text colour adjusted separately.
        /// </summary>
        private static void ApplyControlTheme(Control control, ThemeApplyContext context)
        {
            if (control == null) return;

            var originalColor = control.BackgroundColor;
            var route = "none";

            if (control is GroupBox groupBox)
            {
                // Only the exact tag dynamic-section-panel-bg gives a GroupBox the panel colour;
                // any other tag or no tag gives the section colour.
                if (groupBox.Tag is string panelBgTag &&
                    string.Equals(panelBgTag, "dynamic-section-panel-bg", StringComparison.Ordinal))
                {
                    control.BackgroundColor = PanelBackground;
                    route = "groupbox(tag=dynamic-section-panel-bg)->panel";
                }
                else
                {
                    control.BackgroundColor = SectionBackground;
                    route = "groupbox(default)->section";
                }
            }
            else if (control is StackLayout stack)
            {
                // Matched by runtime type name: exactly SavedDesignSection, or any name ending in
                // OperationView.
                var stackType = control.GetType().Name;
                if (string.Equals(stackType, "SavedDesignSection", StringComparison.Ordinal) ||
                    stackType.EndsWith("OperationView", StringComparison.Ordinal))
                {
                    control.BackgroundColor = SectionBackground;
                    route = "stack(type=saved-design|operation-view)->section";
                }
                else
                {
                    // Tries the direct parent first: a building-section-surface panel, a GroupBox
                    // or an Expander each give the section colour. Only if the parent matches none
                    // of these is the wider ancestor search used.
                    var parent = stack.Parent;

                    if (parent is Panel panelParent &&
                        panelParent.Tag is string surfaceTag &&
                        string.Equals(surfaceTag, "building-section-surface", StringComparison.Ordinal))
                    {
                        control.BackgroundColor = SectionBackground;
                        route = "stack(parent=building-section-surface)->section";
                    }
                    else if (parent is GroupBox || parent is Expander)
                    {
                        control.BackgroundColor = SectionBackground;
                        route = "stack(parent=groupbox|expander)->section";
                    }
                    else if (IsInsideSectionSurface(stack))
                    {
                        control.BackgroundColor = SectionBackground;
                        route = "stack(ancestor=section-surface)->section";
                    }
                    else
                    {
                        control.BackgroundColor = PanelBackground;
                        route = "stack(default)->panel";
                    }
                }
            }
            else if (control is Panel panel)
            {
                // A panel carrying either surface tag is itself a section surface. An untagged
                // panel takes the section colour only when an ancestor is one.
                if (panel.Tag is string tagValue &&
                    string.Equals(tagValue, "building-section-surface", StringComparison.Ordinal))
                {
                    control.BackgroundColor = SectionBackground;
                    route = "panel(tag=building-section-surface)->section";
                }
                else if (panel.Tag is string dynamicSurfaceTag &&
                    string.Equals(dynamicSurfaceTag, "dynamic-section-content-surface", StringComparison.Ordinal))
                {
                    control.BackgroundColor = SectionBackground;
                    route = "panel(tag=dynamic-section-content-surface)->section";
                }
                else if (IsInsideSectionSurface(panel))
                {
                    control.BackgroundColor = SectionBackground;
                    route = "panel(ancestor=section-surface)->section";
                }
                else
                {
                    control.BackgroundColor = PanelBackground;
                    route = "panel(default)->panel";
                }
            }
            else if (control is Scrollable || control is TabPage || control is DynamicLayout || control is TabControl || control is TableLayout)
            {
                // Scrollables, tab pages and layouts take the section colour inside a section
                // surface and the panel colour elsewhere.
                if (IsInsideSectionSurface(control))
                {
                    control.BackgroundColor = SectionBackground;
                    route = "container(scroll/tab/layout,ancestor=section-surface)->section";
                }
                else
                {
                    control.BackgroundColor = PanelBackground;
                    route = "container(scroll/tab/layout)->panel";
                }
            }
            else if (control is Expander)
            {
                control.BackgroundColor = SectionBackground;
                route = "expander->section";
            }
            else if (control is Button button)
            {
                // Ensure semantic buttons hold their color after dark/light toggle.
                ButtonStyleHelpers.ReapplySemanticStyle(button);
                route = "button(reapply-semantic-style)";
            }

            LogThemeApply(control, originalColor, control.BackgroundColor, route, context);

            // Status labels keep their color; all other labels follow the theme text colors
            if (control is Label label)
            {
                // For example, after switching to dark, a label still in light DarkRed matches
                // ErrorTextFor(false) and becomes 255,140,140, while a black label becomes
                // PrimaryText 230,230,230. Transparent or black text becomes PrimaryText, grey
                // tones become MutedText, and any other colour is forced to PrimaryText.
                var fg = label.TextColor;
                
                // Preserve our intentionally colored status labels (warnings/errors/success)
                if (IsNear(fg, WarningText) || IsNear(fg, ErrorText) || IsNear(fg, SuccessText))
                {
                    // Keep theme-specific status colors
                }
                else if (TryGetOtherThemeStatusColor(fg, out var statusColor))
                {
                    // Status colour from the other theme: use the current theme's value
                    label.TextColor = statusColor;
                }
                else
                {
                    // Update default/standard text colors
                    if (IsUnset(fg) || IsNear(fg, Colors.Black) || IsNear(fg, PrimaryText))
                        label.TextColor = PrimaryText;
                    else if (IsNear(fg, Colors.Gray) || IsNear(fg, Colors.DimGray) || IsNear(fg, MutedText))
                        label.TextColor = MutedText;
                    else
                        label.TextColor = PrimaryText; // Default fallback for non-status labels
                }
            }
        }

        private static void LogThemeApply(Control control, Color before, Color after, string route, ThemeApplyContext context)
        {
            // Diagnostics disabled for normal UI teardown/theme application.
        }

        private static void LogThemePass(string message)
        {
            // Diagnostics disabled for normal UI teardown/theme application.
        }

        /// <summary>
        /// Walks up from the parent and stops at the first ancestor that decides. A GroupBox counts
        /// as a section unless tagged dynamic-section-panel-bg, and an Expander, a
        /// SavedDesignSection or a panel with a section-surface tag all count. Returns false at the
        /// root. The control itself is never checked.
        /// </summary>
        private static bool IsInsideSectionSurface(Control control)
        {
            for (var parent = control?.Parent; parent != null; parent = parent.Parent)
            {
                // A tagged GroupBox returns false at once, so section ancestors above it are never
                // consulted.
                if (parent is GroupBox group)
                {
                    if (group.Tag is string panelBgTag &&
                        string.Equals(panelBgTag, "dynamic-section-panel-bg", StringComparison.Ordinal))
                        return false;

                    return true;
                }
                if (parent is Expander)
                {
                    return true;
                }
                if (string.Equals(parent.GetType().Name, "SavedDesignSection", StringComparison.Ordinal))
                {
                    return true;
                }
                if (parent is Panel parentPanel && parentPanel.Tag is string surfaceTag &&
                    (string.Equals(surfaceTag, "building-section-surface", StringComparison.Ordinal) ||
                     string.Equals(surfaceTag, "dynamic-section-content-surface", StringComparison.Ordinal)))
                {
                    return true;
                }
            }

            return false;
        }

        private static string ToHex(Color c)
        {
            var a = (int)Math.Round(c.A * 255);
            var r = (int)Math.Round(c.R * 255);
            var g = (int)Math.Round(c.G * 255);
            var b = (int)Math.Round(c.B * 255);
            return $"#{a:X2}{r:X2}{g:X2}{b:X2}";
        }

        private static string BuildParentChain(Control control)
        {
            if (control == null) return string.Empty;
            var parts = new System.Collections.Generic.List<string>();
            Control c = control;
            var guard = 0;
            while (c != null && guard++ < 32)
            {
                var typeName = c.GetType().Name;
                var tag = c.Tag?.ToString();
                parts.Add(string.IsNullOrWhiteSpace(tag) ? typeName : $"{typeName}[{tag}]");
                c = c.Parent;
            }
            return string.Join(">", parts);
        }


        /// <summary>
        /// Passes each direct child to the visitor: the Content of single-child containers, each
        /// TabControl page, each StackLayout item control and each TableLayout cell control. Null
        /// containers, items, rows and cells are skipped. Other container types contribute no
        /// children, so their subtrees are not themed.
        /// </summary>
        private static void VisitChildren(Control control, Action<Control> visitor)
        {
            if (control == null || visitor == null) return;

            if (control is Panel panel && panel.Content != null)
                visitor(panel.Content);

            if (control is GroupBox groupBox && groupBox.Content != null)
                visitor(groupBox.Content);

            if (control is Scrollable scroll && scroll.Content != null)
                visitor(scroll.Content);

            if (control is Expander expander && expander.Content != null)
                visitor(expander.Content);

            if (control is TabControl tabs && tabs.Pages != null)
            {
                for (int i = 0; i < tabs.Pages.Count; i++)
                {
                    if (tabs.Pages[i] != null)
                        visitor(tabs.Pages[i]);
                }
            }

            if (control is TabPage page && page.Content != null)
                visitor(page.Content);

            if (control is StackLayout stack && stack.Items != null)
            {
                for (int i = 0; i < stack.Items.Count; i++)
                {
                    var item = stack.Items[i];
                    if (item != null && item.Control != null)
                        visitor(item.Control);
                }
            }

            if (control is TableLayout table && table.Rows != null)
            {
                for (int r = 0; r < table.Rows.Count; r++)
                {
                    var row = table.Rows[r];
                    if (row == null || row.Cells == null) continue;

                    for (int c = 0; c < row.Cells.Count; c++)
                    {
                        var cell = row.Cells[c];
                        if (cell != null && cell.Control != null)
                            visitor(cell.Control);
                    }
                }
            }
        }

        /// <summary>
        /// A fully transparent colour counts as unset and is later given PrimaryText.
        /// </summary>
        private static bool IsUnset(Color c) => c.A <= 0.0;

        /// <summary>
        /// Matches a warning, error or success colour of the other theme and returns the current one.
        /// </summary>
        private static bool TryGetOtherThemeStatusColor(Color fg, out Color statusColor)
        {
            // Defaults to fg so the out value is defined even when nothing matches.
            statusColor = fg;
            // Compares against the opposite theme. In dark mode that means DarkOrange, DarkRed and
            // DarkGreen; in light mode it means the pastel dark-theme tones.
            if (IsNear(fg, WarningTextFor(!_isDark)))
                statusColor = WarningText;
            else if (IsNear(fg, ErrorTextFor(!_isDark)))
                statusColor = ErrorText;
            else if (IsNear(fg, SuccessTextFor(!_isDark)))
                statusColor = SuccessText;
            else
                return false;
            return true;
        }

        /// <summary>
        /// Alpha is ignored. tol is in 0–255 units and converted to Eto's 0..1 scale, so the
        /// default 6 allows about 0.0235 per channel. For example, 230 and 234 match, but 230 and
        /// 240 don't.
        /// </summary>
        private static bool IsNear(Color a, Color b, int tol = 6)
        {
            double d = tol / 255.0;
            return Math.Abs(a.R - b.R) <= d && Math.Abs(a.G - b.G) <= d && Math.Abs(a.B - b.B) <= d;
        }
    }
}
