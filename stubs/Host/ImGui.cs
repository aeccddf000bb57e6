// Stand-in for the engine's immediate-mode GUI (Brutal.ImGuiApi): each frame is drawn as text lines.
// A user's slider drag or button click is scripted by label, and that widget takes it the next time
// it is drawn.
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Brutal.ImGuiApi
{
    [Flags]
    public enum ImGuiWindowFlags
    {
        None = 0,
        AlwaysAutoResize = 64,
    }

    public static class ImGui
    {
        private static readonly StringBuilder Frame = new();
        private static readonly Dictionary<string, float> Drags = [];
        private static readonly HashSet<string> Clicks = [];
        private static bool _sameLine;

        /// <summary>What the frame drew so far.</summary>
        public static string FrameText => Frame.ToString();

        public static void NewFrame() => Frame.Clear();

        /// <summary>The user drags the slider <paramref name="label"/> to <paramref name="value"/>.</summary>
        public static void Drag(string label, float value) => Drags[label] = value;

        /// <summary>The user clicks the button <paramref name="label"/>.</summary>
        public static void Click(string label) => Clicks.Add(label);

        /// <summary>The window is never collapsed here.</summary>
        public static bool Begin(string name, ImGuiWindowFlags flags)
        {
            Line($"=== {name} ===");
            return true;
        }

        public static void End() => Line("===");

        public static void Separator() => Line("---");

        public static void SameLine() => _sameLine = true;

        // Labels identify the widgets here, so the ID stack has nothing to scope.
        public static void PushID(int id) { }

        public static void PopID() { }

        public static void Text(string text) => Line(text);

        public static void TextDisabled(string text) => Line($"({text})");

        public static bool Button(string label)
        {
            Line($"[{label}]");
            return Clicks.Remove(label);
        }

        /// <summary>A drag lands inside the slider's range, as the user's mouse would leave it.</summary>
        public static bool SliderFloat(string label, ref float v, float min, float max, string format)
        {
            bool changed = Drags.Remove(label, out float dragged);
            if (changed) v = Math.Clamp(dragged, min, max);
            float value = v;
            string shown = Regex.Replace(format, @"%\.(\d)f",
                m => value.ToString("F" + m.Groups[1].Value, CultureInfo.InvariantCulture));
            Line($"{label}: {shown}");
            return changed;
        }

        private static void Line(string text)
        {
            if (_sameLine) Frame.Append("  ").Append(text);
            else Frame.Append(Frame.Length == 0 ? "" : "\n").Append(text);
            _sameLine = false;
        }
    }
}
