// Stand-in for Rhino's RhinoCommon: the one generic handler behind every Eto widget of the headless platform.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using Eto;
using Eto.Drawing;
using Eto.Forms;

namespace Rhino.Runtime
{
    /// <summary>
    /// Serves any Eto handler interface. Properties keep the last value set (or a default by
    /// type); arguments given to Create are read back by matching property names. Setting a
    /// value that has a change event raises it on the widget, as a user's edit would.
    /// Public because DispatchProxy derives its proxy types from it in another assembly.
    /// </summary>
    public class EtoHandler : DispatchProxy
    {
        private const float DefaultFontSize = 9f;
        private static readonly HashSet<string> ChangeEvents = new HashSet<string> { "Text", "Checked", "SelectedIndex", "Value", "Expanded", "Size" };
        private static readonly List<WeakReference<EtoHandler>> Radios = new List<WeakReference<EtoHandler>>();
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();
        private static EtoHandler _focused;
        private readonly Dictionary<string, object> _args = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        private IDisposable _timer;
        private int _tabs;

        private Widget Widget => _values.TryGetValue("Widget", out var w) ? w as Widget : null;

        protected override object Invoke(MethodInfo method, object[] args)
        {
            var name = method.Name;
            int n = args?.Length ?? 0;
            if (name.StartsWith("get_", StringComparison.Ordinal) && n == 0)
                return Get(name.Substring(4), method.ReturnType);
            if (name.StartsWith("set_", StringComparison.Ordinal) && n == 1)
            {
                Set(name.Substring(4), args[0], method.GetParameters()[0].ParameterType);
                return null;
            }
            switch (name)
            {
                case "Create":
                case "CreateControl":
                case "CreateFromImage":
                    return Create(method, args);
                case "Invoke" when this is Application.IHandler:
                    RhinoHost.Invoke((Action)args[0]);
                    return null;
                case "AsyncInvoke":
                    RhinoHost.Post((Action)args[0]);
                    return null;
                case "Start" when this is UITimer.IHandler:
                    StartTimer();
                    return null;
                case "Stop" when this is UITimer.IHandler:
                    StopTimer();
                    return null;
                case "ShowDialog":
                    // A message box needs no user here: its text goes to the console, and the
                    // reply follows the default button. With YesNo buttons and no default set,
                    // that gives Yes. Every other dialog gives Cancel at once, whereas an Eto
                    // platform shows the window and waits for the user.
                    return this is MessageBox.IHandler ? AnswerMessageBox() : DialogResult.Cancel;
                case "Measure":
                    return MeasureText((string)Get("Text", typeof(string)), Get("Font", typeof(Font)) as Font, ((SizeF)Get("MaximumSize", typeof(SizeF))).Width);
                case "MeasureString":
                    return MeasureText((string)args[n - 1], n > 1 ? args[0] as Font : Widget as Font, 0);
                case "Focus":
                    MoveFocus();
                    return null;
                case "GetPreferredSize":
                    return PreferredSize((SizeF)args[0]);
                case "InsertTab":
                    if (++_tabs == 1 && (int)Get("SelectedIndex", typeof(int)) < 0)
                        _values["SelectedIndex"] = 0;
                    return null;
                case "RemoveTab":
                case "ClearTabs":
                    _tabs = name == "ClearTabs" ? 0 : Math.Max(0, _tabs - 1);
                    if ((int)Get("SelectedIndex", typeof(int)) >= _tabs)
                        Set("SelectedIndex", _tabs - 1, typeof(int));
                    return null;
            }
            // Shared handlers (pens, brushes) keep each object's state in the object Create returned.
            if (n > 0 && (name.StartsWith("Get", StringComparison.Ordinal) || name.StartsWith("Set", StringComparison.Ordinal))
                && args[0]?.GetType().GetProperty("ControlObject")?.GetValue(args[0]) is Dictionary<string, object> state)
            {
                var key = state.Keys.FirstOrDefault(k => Matches(name.Substring(3), k)) ?? name.Substring(3);
                if (name[0] == 'S' && n == 2)
                    state[key] = args[1];
                return state.TryGetValue(key, out var v) && IsValue(v, method.ReturnType) ? v : Default(method.ReturnType);
            }
            // Any other member, such as a drawing or invalidate call, does nothing here and
            // answers the default for its return type, unlike a native Eto control.
            return Default(method.ReturnType);
        }

        private object Get(string property, Type type)
        {
            if (property == "Width" || property == "Height")
            {
                var size = _values.TryGetValue("Size", out var s) && s is Size sz ? sz : SizeFromArgs();
                return property == "Width" ? size.Width : size.Height;
            }
            if (_values.TryGetValue(property, out var value))
                return value;
            if (type == typeof(Size) && _args.ContainsKey("width"))
                return SizeFromArgs();
            foreach (var arg in _args)
            {
                if (arg.Value != null && type.IsInstanceOfType(arg.Value) && Matches(property, arg.Key))
                    return arg.Value;
            }
            switch (property)
            {
                case "Visible":
                case "Enabled":
                    return true;
                case "SelectedIndex":
                    return -1;
                case "HasFocus":
                    return _focused == this;
                case "Interval":
                case "Increment":
                    return 1.0;
                case "MinValue":
                    return type == typeof(double) ? double.MinValue : (object)0;
                case "MaxValue":
                    return type == typeof(double) ? double.MaxValue : (object)100;
                case "LineHeight" when this is Font.IHandler:
                    return FontSize() * 1.5f;
                case "FamilyName" when this is Font.IHandler:
                    return ((FontFamily)Get("Family", typeof(FontFamily))).Name;
                case "Family" when this is Font.IHandler:
                    return _values["Family"] = new FontFamily(FontFamilies.SansFamilyName);
            }
            value = type == typeof(Font) ? SystemFonts.Default() : Default(type);
            if (value != null && !type.IsValueType)
                _values[property] = value;
            return value;
        }

        private void Set(string property, object value, Type type)
        {
            if (property == "Width" || property == "Height")
            {
                var size = (Size)Get("Size", typeof(Size));
                Set("Size", property == "Width" ? new Size((int)value, size.Height) : new Size(size.Width, (int)value), typeof(Size));
                return;
            }
            if (property == "Text" && value == null)
                value = string.Empty;
            if (property == "Value" && value is double d)
                value = Math.Max((double)Get("MinValue", typeof(double)), Math.Min((double)Get("MaxValue", typeof(double)), d));
            else if (property == "Value" && value is int i)
                value = Math.Max((int)Get("MinValue", typeof(int)), Math.Min((int)Get("MaxValue", typeof(int)), i));
            var old = Get(property, type);
            _values[property] = value;
            if (property == "Interval" && _timer != null)
                StartTimer();
            if (property == "Checked" && Equals(value, true) && this is RadioButton.IHandler)
                UncheckOtherRadios();
            if (ChangeEvents.Contains(property) && !Equals(old, value))
                Raise("On" + property + "Changed");
        }

        private object Create(MethodInfo method, object[] args)
        {
            var parameters = method.GetParameters();
            for (int i = 0; i < parameters.Length; i++)
                _args[parameters[i].Name] = args[i] ?? (parameters[i].Name == "size" ? (object)DefaultFontSize : null);
            var source = args.FirstOrDefault(a => a is Stream) ?? (_args.TryGetValue("fileName", out var f) ? f : null);
            if (source != null && this is Image.IHandler)
                ReadImageSize(source);
            if (this is RadioButton.IHandler)
            {
                lock (Radios)
                    Radios.Add(new WeakReference<EtoHandler>(this));
            }
            return method.ReturnType == typeof(void) ? null : new Dictionary<string, object>(_args, StringComparer.OrdinalIgnoreCase);
        }

        private void ReadImageSize(object source)
        {
            try
            {
                using (var image = source is Stream stream ? System.Drawing.Image.FromStream(stream) : System.Drawing.Image.FromFile((string)source))
                {
                    _args["width"] = image.Width;
                    _args["height"] = image.Height;
                }
            }
            catch (Exception ex)
            {
                // An unreadable image is only reported on the error stream. Its size then stays
                // empty, whereas Eto's platforms throw when a bitmap cannot be loaded.
                Console.Error.WriteLine("Image size could not be read: " + ex.Message);
            }
        }

        private void StartTimer()
        {
            _timer?.Dispose();
            var interval = TimeSpan.FromSeconds((double)Get("Interval", typeof(double)));
            _timer = RhinoHost.StartTimer(interval, () =>
            {
                // A disposed timer stops, as it does on a windowing platform.
                if (Widget?.IsDisposed == true)
                    StopTimer();
                else
                    Raise("OnElapsed");
            });
        }

        /// <summary>The focused control loses focus to this one, raising LostFocus and GotFocus.</summary>
        private void MoveFocus()
        {
            var previous = _focused;
            if (previous == this)
                return;
            _focused = this;
            previous?.Raise("OnLostFocus");
            Raise("OnGotFocus");
        }

        private void StopTimer()
        {
            _timer?.Dispose();
            _timer = null;
        }

        private DialogResult AnswerMessageBox()
        {
            var caption = (string)Get("Caption", typeof(string));
            Console.WriteLine(string.IsNullOrEmpty(caption) ? Get("Text", typeof(string)) : caption + ": " + Get("Text", typeof(string)));
            var buttons = (MessageBoxButtons)Get("Buttons", typeof(MessageBoxButtons));
            switch ((MessageBoxDefaultButton)Get("DefaultButton", typeof(MessageBoxDefaultButton)))
            {
                case MessageBoxDefaultButton.No:
                    return DialogResult.No;
                case MessageBoxDefaultButton.Cancel:
                    return DialogResult.Cancel;
                default:
                    return buttons == MessageBoxButtons.YesNo || buttons == MessageBoxButtons.YesNoCancel ? DialogResult.Yes : DialogResult.Ok;
            }
        }

        private SizeF PreferredSize(SizeF available)
        {
            var size = (Size)Get("Size", typeof(Size));
            if (size.Width > 0 && size.Height > 0)
                return size;
            var text = _values.TryGetValue("Text", out var t) ? t as string : null;
            if (!string.IsNullOrEmpty(text))
                return MeasureText(text, Get("Font", typeof(Font)) as Font, available.Width);
            return new SizeF(Math.Max(0, size.Width), Math.Max(0, size.Height));
        }

        /// <summary>Text laid out in a fixed-pitch estimate of the font: lines wrap at the given width.</summary>
        private static SizeF MeasureText(string text, Font font, float maxWidth)
        {
            // Sizes come from a fixed-pitch estimate, not the font's glyph metrics as on an Eto
            // platform. With no font (9 points), each character counts 6.75 wide, so "hello"
            // measures 33.75 by 13.5. A 20-character line (135) at a 100 width limit wraps to
            // ceil(1.35) = 2 lines, 100 wide.
            float size = font?.Size ?? DefaultFontSize, charWidth = size * 0.75f, width = 0;
            int lines = 0;
            foreach (var line in (text ?? string.Empty).Split('\n'))
            {
                float w = line.TrimEnd('\r').Length * charWidth;
                int wrapped = maxWidth > 0 && w > maxWidth ? (int)Math.Ceiling(w / maxWidth) : 1;
                lines += wrapped;
                width = Math.Max(width, wrapped > 1 ? maxWidth : w);
            }
            return new SizeF(width, lines * (font?.LineHeight ?? size * 1.5f));
        }

        private void UncheckOtherRadios()
        {
            var group = _args.TryGetValue("controller", out var c) && c != null ? c : Widget;
            List<EtoHandler> others;
            lock (Radios)
            {
                Radios.RemoveAll(r => !r.TryGetTarget(out _));
                others = Radios.Select(r => r.TryGetTarget(out var h) ? h : null)
                    .Where(h => h != null && h != this && (h._args.TryGetValue("controller", out var hc) && hc != null ? hc : h.Widget) == group).ToList();
            }
            foreach (var other in others.Where(h => Equals(h.Get("Checked", typeof(bool)), true)))
                other.Set("Checked", false, typeof(bool));
        }

        private void Raise(string method)
        {
            var widget = Widget;
            var handler = widget?.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(EventArgs) }, null);
            try
            {
                handler?.Invoke(widget, new object[] { EventArgs.Empty });
            }
            catch (TargetInvocationException ex) when (ex.InnerException != null)
            {
                ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
            }
        }

        private Size SizeFromArgs() => _args.TryGetValue("width", out var w) && _args.TryGetValue("height", out var h) ? new Size((int)w, (int)h) : Size.Empty;

        private float FontSize() => _args.TryGetValue("size", out var s) && s != null ? Convert.ToSingle(s) : DefaultFontSize;

        private static bool Matches(string property, string key) =>
            property.EndsWith(key, StringComparison.OrdinalIgnoreCase) || key.EndsWith(property, StringComparison.OrdinalIgnoreCase);

        private static bool IsValue(object value, Type type) => value == null ? !type.IsValueType : type.IsInstanceOfType(value);

        private static object Default(Type type)
        {
            if (type == typeof(void))
                return null;
            if (type == typeof(string))
                return string.Empty;
            if (type == typeof(bool?))
                return false;
            if (type.IsValueType)
                return Activator.CreateInstance(type);
            var list = typeof(List<>).MakeGenericType(type.IsGenericType ? type.GetGenericArguments()[0] : typeof(object));
            if (type.IsInterface && type.IsAssignableFrom(list))
                return Activator.CreateInstance(list);
            if (!type.IsAbstract && typeof(IEnumerable).IsAssignableFrom(type) && type.GetConstructor(Type.EmptyTypes) != null)
                return Activator.CreateInstance(type);
            return null;
        }
    }
}
