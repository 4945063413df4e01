// Stand-in for Rhino's RhinoCommon (Rhino.Input, Rhino.Input.Custom): command prompts that read typed
// answer lines from the host's input queue. An answer is an option name (a unique prefix will do,
// "Name=Value" sets an option's value; a number outside its limits is refused and asked again), a point
// "x,y,z", a string, an object id, an empty line (Enter) or "Esc" (cancel).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using Rhino.Commands;
using Rhino.Geometry;

namespace Rhino.Input
{
    /// <summary>
    /// Answers command prompts from typed text lines rather than live mouse and keyboard input.
    /// Prompts queues the host's lines, lets words after a command name answer prompts first, and
    /// pumps queued UI work while it waits. GetBaseClass.Ask shows the prompt with its options and
    /// matches an option by full name or unique prefix. SetOption then sets toggle, number and enum
    /// values, and any other text goes to each Get class's parser for points, strings or object
    /// ids. GetResult here has only some of the members of Rhino's enum.
    /// </summary>
    public enum GetResult { NoResult = 0, Cancel = 1, Nothing = 2, Option = 3, Number = 4, Point = 8, String = 12, Object = 14 }

    /// <summary>The source of typed answers: host lines plus the words that followed a command name.</summary>
    internal static class Prompts
    {
        static readonly Queue<string> lines = new Queue<string>();
        static bool ended;
        static readonly Stack<Queue<string>> script = new Stack<Queue<string>>();

        internal static void Add(string line) { lock (lines) { lines.Enqueue(line ?? ""); Monitor.PulseAll(lines); } }
        internal static void End() { lock (lines) { ended = true; Monitor.PulseAll(lines); } }

        static bool IsEsc(string line) => line != null && line.Trim().Equals("Esc", StringComparison.OrdinalIgnoreCase);

        /// <summary>Takes the next typed line if it is "Esc" (a key press while a command waits).</summary>
        internal static bool TakeEscape()
        {
            lock (lines)
            {
                if (lines.Count == 0 || !IsEsc(lines.Peek())) return false;
                lines.Dequeue();
                return true;
            }
        }

        /// <summary>Next typed line, running queued UI work while waiting; null once input has ended.</summary>
        internal static string Take()
        {
            while (true)
            {
                RhinoApp.Pump();
                lock (lines)
                {
                    if (lines.Count > 0) return lines.Dequeue();
                    if (ended) return null;
                    Monitor.Wait(lines, 20);
                }
            }
        }

        internal static List<string> Split(string line)
        {
            var words = new List<string>();
            var sb = new StringBuilder();
            bool quoted = false, any = false;
            foreach (var ch in line ?? "")
            {
                if (ch == '"') { quoted = !quoted; any = true; continue; }
                if (char.IsWhiteSpace(ch) && !quoted) { if (any) words.Add(sb.ToString()); sb.Clear(); any = false; continue; }
                sb.Append(ch); any = true;
            }
            if (any) words.Add(sb.ToString());
            return words;
        }

        internal static void PushScript(IEnumerable<string> words) => script.Push(new Queue<string>(words));
        internal static void PopScript() => script.Pop();

        /// <summary>Next answer, or null when cancelled ("Esc") or when input has ended.</summary>
        internal static string Read(string prompt)
        {
            string answer;
            if (script.Count > 0 && script.Peek().Count > 0) answer = script.Peek().Dequeue();
            else
            {
                Console.WriteLine(prompt);
                answer = Take();
            }
            if (answer != null) Console.WriteLine($"  > {answer}");
            if (answer == null || IsEsc(answer)) return null;
            return answer.Trim();
        }

        internal static bool TryNumber(string s, out double v) => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v);
    }

    public static class RhinoGet
    {
        /// <summary>Asks for one of two words; Enter keeps the value when acceptNothing is set.</summary>
        public static Result GetBool(string prompt, bool acceptNothing, string offPrompt, string onPrompt, ref bool boolValue)
        {
            while (true)
            {
                var a = Prompts.Read($"{prompt} <{(boolValue ? onPrompt : offPrompt)}> ( {offPrompt}  {onPrompt} ):");
                if (a == null) return Result.Cancel;
                if (a.Length == 0) { if (acceptNothing) return Result.Nothing; continue; }
                bool on = onPrompt.StartsWith(a, StringComparison.OrdinalIgnoreCase), off = offPrompt.StartsWith(a, StringComparison.OrdinalIgnoreCase);
                if (on != off) { boolValue = on; return Result.Success; }
                RhinoApp.WriteLine($"Unknown answer \"{a}\": type {offPrompt} or {onPrompt}.");
            }
        }
    }
}

namespace Rhino.Input.Custom
{
    public class OptionToggle
    {
        public OptionToggle(bool initialValue, string offValue, string onValue) { CurrentValue = initialValue; OffValue = offValue; OnValue = onValue; }
        public bool CurrentValue { get; set; }
        internal string OffValue { get; }
        internal string OnValue { get; }
    }

    public class OptionDouble
    {
        internal readonly double min, max;
        double value;
        public OptionDouble(double initialValue, double lowerLimit, double upperLimit) { min = lowerLimit; max = upperLimit; CurrentValue = initialValue; }
        public double CurrentValue { get => value; set => this.value = Math.Max(min, Math.Min(max, value)); }
    }

    public class OptionInteger
    {
        internal readonly int min, max;
        int value;
        public OptionInteger(int initialValue, int lowerLimit, int upperLimit) { min = lowerLimit; max = upperLimit; CurrentValue = initialValue; }
        public int CurrentValue { get => value; set => this.value = Math.Max(min, Math.Min(max, value)); }
    }

    public class CommandLineOption
    {
        internal CommandLineOption(int index, string name) { Index = index; EnglishName = name; }
        public int Index { get; }
        public string EnglishName { get; }
        internal string Display;
        internal OptionToggle Toggle;
        internal OptionDouble Double;
        internal OptionInteger Integer;
        internal string[] EnumNames;
        internal int EnumIndex = -1;
        internal string Shown => Toggle != null ? $"{EnglishName}={(Toggle.CurrentValue ? Toggle.OnValue : Toggle.OffValue)}"
            : Double != null ? FormattableString.Invariant($"{EnglishName}={Double.CurrentValue}")
            : Integer != null ? $"{EnglishName}={Integer.CurrentValue}"
            : EnumNames != null ? $"{EnglishName}={EnumNames[EnumIndex]}"
            : Display != null ? $"{EnglishName}={Display}" : EnglishName;
    }

    /// <summary>Shared prompt and option handling of the Get* classes.</summary>
    public abstract class GetBaseClass
    {
        readonly List<CommandLineOption> options = new List<CommandLineOption>();
        string prompt = "";
        bool acceptNothing;
        CommandLineOption picked;

        public void SetCommandPrompt(string prompt) => this.prompt = prompt;
        public void AcceptNothing(bool enable) => acceptNothing = enable;

        CommandLineOption NewOption(string name) { var o = new CommandLineOption(options.Count + 1, name); options.Add(o); return o; }
        public int AddOption(string englishOption) => NewOption(englishOption).Index;
        public int AddOption(string englishName, string englishValue) { var o = NewOption(englishName); o.Display = englishValue; return o.Index; }
        public int AddOptionToggle(string englishName, ref OptionToggle toggleValue) { var o = NewOption(englishName); o.Toggle = toggleValue; return o.Index; }
        /// <summary>
        /// The prompt argument is ignored in this stub, unlike Rhino, which shows it when the
        /// option is picked. Here the number is asked with the option's name and current value
        /// instead.
        /// </summary>
        public int AddOptionDouble(string englishName, ref OptionDouble numberValue, string prompt) { var o = NewOption(englishName); o.Double = numberValue; return o.Index; }
        /// <summary>
        /// The prompt argument is ignored here too; the integer is asked with the option's name and
        /// current value, not the given text as in Rhino.
        /// </summary>
        public int AddOptionInteger(string englishName, ref OptionInteger intValue, string prompt) { var o = NewOption(englishName); o.Integer = intValue; return o.Index; }

        public int AddOptionEnumList<T>(string englishOptionName, T defaultValue) where T : struct, IComparable
        {
            var o = NewOption(englishOptionName);
            o.EnumNames = Enum.GetNames(typeof(T));
            o.EnumIndex = Array.IndexOf(o.EnumNames, defaultValue.ToString());
            return o.Index;
        }

        public CommandLineOption Option() => picked;
        public int OptionIndex() => picked?.Index ?? -1;
        public T GetSelectedEnumValue<T>() where T : struct, IComparable
            => (T)Enum.Parse(typeof(T), picked?.EnumNames != null ? picked.EnumNames[picked.EnumIndex] : throw new InvalidOperationException("No enum option picked"));

        /// <summary>
        /// Asks until an answer is usable: returns Option, Nothing (Enter, when accepted) or Cancel,
        /// or hands any other text to tryOther (which returns its result, or null to ask again).
        /// </summary>
        internal GetResult Ask(Func<string, GetResult?> tryOther)
        {
            picked = null;
            while (true)
            {
                var shown = options.Count == 0 ? "" : " ( " + string.Join("  ", options.Select(o => o.Shown)) + " )";
                var a = Prompts.Read(prompt + shown + ":");
                if (a == null) return GetResult.Cancel;
                if (a.Length == 0) return acceptNothing ? GetResult.Nothing : GetResult.Cancel;
                var eq = a.IndexOf('=');
                string name = eq >= 0 ? a.Substring(0, eq).Trim() : a, value = eq >= 0 ? a.Substring(eq + 1).Trim() : null;
                var option = options.FirstOrDefault(o => o.EnglishName.Equals(name, StringComparison.OrdinalIgnoreCase));
                var prefixed = options.Where(o => o.EnglishName.StartsWith(name, StringComparison.OrdinalIgnoreCase)).ToList();
                if (option == null && prefixed.Count == 1) option = prefixed[0];
                if (option != null)
                {
                    if (SetOption(option, value)) { picked = option; return GetResult.Option; }
                    continue;
                }
                var other = tryOther?.Invoke(a);
                if (other.HasValue) return other.Value;
                RhinoApp.WriteLine($"Unknown command option \"{a}\".");
            }
        }

        bool SetOption(CommandLineOption o, string value)
        {
            if (o.Toggle != null)
            {
                if (value == null) { o.Toggle.CurrentValue = !o.Toggle.CurrentValue; return true; }
                if (o.Toggle.OnValue.StartsWith(value, StringComparison.OrdinalIgnoreCase) || value.Equals("true", StringComparison.OrdinalIgnoreCase)) { o.Toggle.CurrentValue = true; return true; }
                if (o.Toggle.OffValue.StartsWith(value, StringComparison.OrdinalIgnoreCase) || value.Equals("false", StringComparison.OrdinalIgnoreCase)) { o.Toggle.CurrentValue = false; return true; }
                RhinoApp.WriteLine($"{o.EnglishName} is {o.Toggle.OffValue} or {o.Toggle.OnValue}.");
                return false;
            }
            if (o.Double != null || o.Integer != null)
            {
                value = value ?? Prompts.Read($"{o.Shown.Replace("=", " <")}>:");
                if (value == null) return false;
                if (!Prompts.TryNumber(value, out var d)) { RhinoApp.WriteLine($"\"{value}\" is not a number."); return false; }
                double min = o.Double?.min ?? o.Integer.min, max = o.Double?.max ?? o.Integer.max;
                if (d < min || d > max) { RhinoApp.WriteLine(FormattableString.Invariant($"{o.EnglishName} must be from {min} to {max}.")); return false; }
                if (o.Double != null) o.Double.CurrentValue = d; else o.Integer.CurrentValue = (int)Math.Round(d);
                return true;
            }
            if (o.EnumNames != null)
            {
                value = value ?? Prompts.Read($"{o.EnglishName} <{o.EnumNames[o.EnumIndex]}> ( {string.Join("  ", o.EnumNames)} ):");
                if (value == null) return false;
                var i = Array.FindIndex(o.EnumNames, n => n.Equals(value, StringComparison.OrdinalIgnoreCase));
                if (i < 0) { RhinoApp.WriteLine($"\"{value}\" is not one of {string.Join(", ", o.EnumNames)}."); return false; }
                o.EnumIndex = i;
                return true;
            }
            return true;
        }
    }

    public class GetOption : GetBaseClass
    {
        public GetResult Get() => Ask(null);
    }

    /// <summary>Object picking: an answer naming an object id of the active document picks it.</summary>
    public class GetObject : GetBaseClass
    {
        public GetResult Get() => Ask(a => Guid.TryParse(a, out var id) && RhinoDoc.ActiveDoc?.Objects.Find(id) != null ? GetResult.Object : (GetResult?)null);
    }

    public class GetPoint : GetBaseClass
    {
        Point3d point = Point3d.Unset;
        public Point3d Point() => point;

        /// <summary>A point is typed as "x,y,z" (or "x,y" on the XY plane).</summary>
        public GetResult Get() => Ask(a =>
        {
            var parts = a.Split(',');
            var nums = new double[3];
            if ((parts.Length == 2 || parts.Length == 3) && parts.Select((p, i) => Prompts.TryNumber(p.Trim(), out nums[i])).All(ok => ok))
            {
                point = new Point3d(nums[0], nums[1], nums[2]);
                return GetResult.Point;
            }
            return null;
        });
    }

    public class GetString : GetBaseClass
    {
        string text;
        public string StringResult() => text;
        public GetResult Get() => Ask(a => { text = a; return GetResult.String; });
    }
}
