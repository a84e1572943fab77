/*
 * Shows an error or message banner: a vertical stack holding a bold title text block, a details
 * text block and an optional row with Dismiss and Copy buttons. ShowError (from a RebuildResult)
 * or ShowMessage sets the text, builds the string the Copy button puts on the clipboard, makes the
 * banner visible and reflows both text blocks to the banner's inner width. Each later change in
 * the banner's size reflows the blocks again, and each block repaints itself with word wrapping
 * whenever it is resized. TearDown detaches every handler the banner and its blocks registered and
 * drops control references; handlers that still fire afterwards return early.
 */
using System;
using Eto.Drawing;
using Eto.Forms;
using GarriZo.Core.Validation;
using GarriZo.Rh;

namespace GarriZo.Shared_Elements
{
    public class ErrorBanner : StackLayout
    {
        /// <summary>
        /// Measures and draws wrapped multi-line text with optional padding.
        /// </summary>
        public class WrappedTextBlock : Drawable
        {
            /// <summary>
            /// Paint and measure subtract the left and right padding from the wrap width, and
            /// ReflowToWidth adds the top and bottom padding to the measured text height.
            /// </summary>
            public int PaddingLeft { get; set; }
            public int PaddingTop { get; set; }
            public int PaddingRight { get; set; }
            public int PaddingBottom { get; set; }

            public string Text { get; set; } = "";
            public Font Font { get; set; } = SystemFonts.Default();
            public Color TextColor { get; set; } = Colors.White;
            public Color BackgroundColor { get; set; } = Colors.Transparent;

            /// <summary>
            /// Set once by TearDown and checked by every handler, so an event arriving after
            /// teardown does nothing.
            /// </summary>
            private bool _isTornDown;
            /// <summary>
            /// Handlers are kept in fields so TearDown can unsubscribe the exact delegate instances
            /// the constructor added.
            /// </summary>
            private EventHandler<PaintEventArgs> _onPaint;
            private EventHandler<EventArgs> _onSizeChanged;

            public WrappedTextBlock()
            {
                _onPaint = OnPaint;
                Paint += _onPaint;

                _onSizeChanged = OnSizeChanged;
                SizeChanged += _onSizeChanged;
            }

            private void OnSizeChanged(object sender, EventArgs e)
            {
                if (_isTornDown) return;
                // Repainting on resize makes the text wrap again at the new width.
                Invalidate();
            }

            /// <summary>
            /// Detaches event handlers so the drawable does not keep closures alive after the banner is torn down.
            /// </summary>
            public void TearDown()
            {
                // Repeated calls return here, so TearDown runs its cleanup at most once.
                if (_isTornDown) return;
                _isTornDown = true;
                // Exceptions while detaching are swallowed so the handler fields below are still
                // cleared.
                try
                {
                    if (_onPaint != null) Paint -= _onPaint;
                    if (_onSizeChanged != null) SizeChanged -= _onSizeChanged;
                }
                catch { }
                _onPaint = null;
                _onSizeChanged = null;
            }

            private void OnPaint(object sender, PaintEventArgs e)
            {
                if (_isTornDown) return;
                // The background is filled before the width check, so a block narrower than its
                // padding still shows its colour but no text.
                if (BackgroundColor != Colors.Transparent)
                    e.Graphics.FillRectangle(BackgroundColor, new RectangleF(0, 0, Width, Height));

                // The wrap width is the block width minus the horizontal padding; a width of 300
                // with zero padding wraps at 300.
                var margin = Math.Max(0, Width - PaddingLeft - PaddingRight);
                if (margin <= 0) return;

                var ft = new FormattedText
                {
                    Font = Font,
                    Text = Text ?? "",
                    ForegroundBrush = new SolidBrush(TextColor),
                    Wrap = FormattedTextWrapMode.Word,
                    MaximumWidth = margin
                };
                e.Graphics.DrawText(ft, new PointF(PaddingLeft, PaddingTop));
            }

            private SizeF MeasureWrapped(int maxWidth)
            {
                // Clamped to at least 1 so measuring always gets a positive wrap width, whereas
                // OnPaint skips drawing in that case.
                var margin = Math.Max(1, maxWidth - PaddingLeft - PaddingRight);
                var ft = new FormattedText
                {
                    Font = Font,
                    Text = Text ?? "",
                    ForegroundBrush = new SolidBrush(TextColor),
                    Wrap = FormattedTextWrapMode.Word,
                    MaximumWidth = margin
                };
                return ft.Measure();
            }

            /// <summary>
            /// Measures wrapped text at <paramref name="maxWidth"/> and resizes horizontal/vertical span so all lines fit.
            /// </summary>
            public void ReflowToWidth(int maxWidth)
            {
                if (maxWidth <= 0) return;
                // The width is set before measuring so the block's layout width matches the wrap
                // width used for the height.
                Width = maxWidth;
                var m = MeasureWrapped(maxWidth);
                // The measured height is rounded up before the padding is added; a measured 27.4
                // with zero padding gives a height of 28.
                var contentH = (int)Math.Ceiling(m.Height);
                var newH = contentH + PaddingTop + PaddingBottom;
                if (Height != newH)
                    Height = newH;
                Invalidate();
            }
        }

        private WrappedTextBlock _errorTitleBlock;
        private WrappedTextBlock _errorDetailsBlock;
        private Button _acceptBtn;
        private Button _copyBtn;
        private StackLayout _buttonRow;
        /// <summary>
        /// Run by the Dismiss button and cleared in TearDown.
        /// </summary>
        private Action _dismissError;
        /// <summary>
        /// The string the Copy button puts on the clipboard; ShowError and ShowMessage rebuild it
        /// every time they show text.
        /// </summary>
        private string _copyText = string.Empty;
        private readonly bool _showDismissButton;
        private readonly bool _showCopyButton;
        private bool _isTornDown;
        private EventHandler<EventArgs> _onAcceptClick;
        private EventHandler<EventArgs> _onCopyClick;
        private EventHandler<EventArgs> _onSizeChanged;

        public ErrorBanner(Action dismissError = null, Color? bannerColor = null, bool isDismissable = true, bool isActionButton = true)
        {
            _dismissError = dismissError;
            // A Dismiss button needs a callback, so isDismissable true with a null dismissError
            // still gives no button.
            _showDismissButton = isDismissable && dismissError != null;
            _showCopyButton = isActionButton;

            var errorColor = bannerColor ?? Color.FromArgb(180, 30, 30, 255);

            _errorTitleBlock = new WrappedTextBlock
            {
                BackgroundColor = errorColor,
                TextColor = Colors.White,
                Font = new Font("Arial", 8, FontStyle.Bold, FontDecoration.None),
                PaddingLeft = 0,
                PaddingTop = 0,
                PaddingRight = 0,
                PaddingBottom = 0
            };

            _errorDetailsBlock = new WrappedTextBlock
            {
                BackgroundColor = errorColor,
                TextColor = Colors.White,
                Font = new Font("Arial", 8, FontStyle.None, FontDecoration.None),
            };

            _acceptBtn = _showDismissButton ? new Button { Text = "Dismiss" } : null;
            _copyBtn = _showCopyButton ? new Button { Text = "Copy" } : null;
            if (_acceptBtn != null)
                ButtonStyleHelpers.ApplyNeutralStyle(_acceptBtn);
            if (_copyBtn != null)
            {
                ButtonStyleHelpers.ApplyIconButtonStyle(_copyBtn, 52, 24, 8f);
                ButtonStyleHelpers.ApplyNeutralStyle(_copyBtn);
            }

            // The row exists only when at least one button does; the Add calls below use the same
            // null checks, so they never touch a null row.
            _buttonRow = (_acceptBtn == null && _copyBtn == null)
                ? null
                : new StackLayout
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 4,
                    HorizontalContentAlignment = HorizontalAlignment.Right
                };
            if (_acceptBtn != null)
                _buttonRow.Items.Add(_acceptBtn);
            if (_copyBtn != null)
                _buttonRow.Items.Add(_copyBtn);

            Orientation = Orientation.Vertical;
            Spacing = 6;
            Padding = 8;
            BackgroundColor = errorColor;
            // The banner starts hidden; only ShowError or ShowMessage makes it visible.
            Visible = false;

            Items.Add(_errorTitleBlock);
            Items.Add(_errorDetailsBlock);
            if (_buttonRow != null)
                Items.Add(_buttonRow);

            // The delegates are stored so TearDown can remove these same instances.
            if (_acceptBtn != null) { _onAcceptClick = OnAcceptClick; _acceptBtn.Click += _onAcceptClick; }
            if (_copyBtn != null) { _onCopyClick = OnCopyClick; _copyBtn.Click += _onCopyClick; }

            _onSizeChanged = OnBannerSizeChanged;
            // Resizing the banner reflows both text blocks to its new inner width.
            SizeChanged += _onSizeChanged;
        }

        private void OnAcceptClick(object sender, EventArgs e)
        {
            if (_isTornDown) return;

            _dismissError?.Invoke();
        }

        private void OnCopyClick(object sender, EventArgs e)
        {
            if (_isTornDown) return;

            try
            {
                // Falls back to the title when no copy text is set; when both are blank, nothing
                // is copied.
                var text = string.IsNullOrWhiteSpace(_copyText) ? _errorTitleBlock?.Text : _copyText;
                if (!string.IsNullOrWhiteSpace(text))
                    System.Windows.Forms.Clipboard.SetText(text);
            }
            catch (Exception ex)
            {
                // A clipboard failure is reported through CrashReporter instead of being thrown
                // out of the click handler.
                GarriZo.Execution.CrashReporter.TryWriteReport(
                    "ErrorBanner.Copy",
                    ex,
                    GarriZo.Rh.ActionRunOptionPresets.EtoUiNoUserError());
            }
        }

        private void OnBannerSizeChanged(object sender, EventArgs e)
        {
            if (_isTornDown) return;
            ResizeErrorTextBlocks();
        }

        /// <summary>
        /// Removes host event wiring and control references for GC.
        /// </summary>
        public void TearDown()
        {
            if (_isTornDown) return;
            // The flag is set first so click or size events arriving during cleanup return early.
            _isTornDown = true;

            try
            {
                if (_acceptBtn != null && _onAcceptClick != null) _acceptBtn.Click -= _onAcceptClick;
                if (_copyBtn != null && _onCopyClick != null) _copyBtn.Click -= _onCopyClick;
                if (_onSizeChanged != null) SizeChanged -= _onSizeChanged;
            }
            catch { }

            _onAcceptClick = null;
            _onCopyClick = null;
            _onSizeChanged = null;

            // Each child block detaches its own Paint and SizeChanged handlers.
            if (_errorTitleBlock != null) _errorTitleBlock.TearDown();
            if (_errorDetailsBlock != null) _errorDetailsBlock.TearDown();

            UiTeardownHelpers.TryClearItems(this);

            // References are dropped after the items are cleared, so the banner no longer holds
            // its child controls.
            _dismissError = null;
            _acceptBtn = null;
            _copyBtn = null;
            _buttonRow = null;
            _errorTitleBlock = null;
            _errorDetailsBlock = null;
            _copyText = null;
        }

        /// <summary>
        /// Hides the banner without clearing the text.
        /// </summary>
        public void HideErrorBanner()
        {
            // Only visibility changes; the title, the details and the copy text are kept.
            FormUiHelpers.InvokeOnUiThreadSafe(
                "ErrorBanner.HideErrorBanner",
                () =>
                {
            Visible = false;
            Invalidate();
            });
        }

        /// <summary>
        /// Displays the error state using a <see cref="RebuildResult"/>.
        /// </summary>
        public void ShowError(RebuildResult result, string titlePrefix = null)
        {
            FormUiHelpers.InvokeOnUiThreadSafe("ErrorBanner.ShowError", () =>
            {
                // A null result or a null message gives "Unknown error."; a prefix of "Rebuild"
                // turns "Build failed" into "Rebuild: Build failed".
                var title = result?.Message ?? "Unknown error.";
                if (!string.IsNullOrWhiteSpace(titlePrefix))
                    title = titlePrefix + ": " + title;

                // The details always begin with "Code: " followed by result.Error, so they are
                // never blank and the copy text is title, newline and details. A null result gives
                // "Code: ", since interpolating null yields an empty string.
                var details = string.IsNullOrWhiteSpace(result?.Details)
                    ? $"Code: {result?.Error}"
                    : $"Code: {result?.Error}\n{FormatDetailsForDisplay(result.Details)}";

                _errorTitleBlock.Text = title;
                // The details block is shown unconditionally here, even if an earlier ShowMessage
                // call hid it.
                _errorDetailsBlock.Visible = true;
                _errorDetailsBlock.Text = details;
                _copyText = string.IsNullOrWhiteSpace(_errorDetailsBlock.Text)
                    ? _errorTitleBlock.Text
                    : _errorTitleBlock.Text + "\n" + _errorDetailsBlock.Text;

                Visible = true;
                // Reflowing after the text is set makes the block heights match the new content;
                // it does nothing while the banner is no wider than its padding.
                ResizeErrorTextBlocks();
            });
        }

        private static string FormatDetailsForDisplay(string details)
        {
            if (string.IsNullOrWhiteSpace(details))
                return string.Empty;

            // Adds a space after every comma, so "a=1,b=2" becomes "a=1, b=2" and word wrapping
            // can break between the items.
            return details.Replace(",", ", ");
        }

        /// <summary>
        /// Blank message text becomes "Unknown error."; null or blank details hide the details
        /// block, which leaves the copy text equal to the title.
        /// </summary>
        public void ShowMessage(string message, string details = null)
        {
            FormUiHelpers.InvokeOnUiThreadSafe(
                "ErrorBanner.ShowMessage",
                () =>
                {
            _errorTitleBlock.Text = string.IsNullOrWhiteSpace(message) ? "Unknown error." : message;
            _errorDetailsBlock.Text = details ?? string.Empty;
            _errorDetailsBlock.Visible = !string.IsNullOrWhiteSpace(details);
            _copyText = string.IsNullOrWhiteSpace(_errorDetailsBlock.Text)
                ? _errorTitleBlock.Text
                : _errorTitleBlock.Text + "\n" + _errorDetailsBlock.Text;
            Visible = true;
            ResizeErrorTextBlocks();
                });
        }

        // Help define text area
        private void ResizeErrorTextBlocks()
        {
            // The inner width is the banner width minus its left and right padding, so a width of
            // 400 with padding 8 gives 384; a zero or negative result leaves the blocks unchanged.
            int innerW = Width - Padding.Horizontal;
            if (innerW <= 0) return;

            // The block width is set here and again inside ReflowToWidth, which then fits the
            // block's height to the wrapped text.
            _errorTitleBlock.Width = innerW;
            _errorTitleBlock.ReflowToWidth(innerW);

            _errorDetailsBlock.Width = innerW;
            _errorDetailsBlock.ReflowToWidth(innerW);
        }
    }
}
