// Stand-in for AutoCAD's command line (Autodesk.AutoCAD.EditorInput): prompts take their answers
// from a queue that the host or a test fills, one line per prompt; when no answer is left the
// prompt is cancelled. Not the real API: only what the add-in and the host call.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.EditorInput
{
    public enum PromptStatus
    {
        None = 5000,
        OK = 5100,
        Keyword = -5005,
        Cancel = -5002,
        Error = -5001
    }

    public class PromptResult
    {
        internal PromptResult(PromptStatus status, string stringResult = null)
        {
            Status = status;
            StringResult = stringResult;
        }

        public PromptStatus Status { get; }
        public string StringResult { get; }
    }

    public class PromptEntityResult : PromptResult
    {
        internal PromptEntityResult(PromptStatus status, ObjectId id = default, string keyword = null) : base(status, keyword) { ObjectId = id; }
        public ObjectId ObjectId { get; }
    }

    public class PromptPointResult : PromptResult
    {
        internal PromptPointResult(PromptStatus status, Point3d value = default, string keyword = null) : base(status, keyword) { Value = value; }
        public Point3d Value { get; }
    }

    public class PromptDoubleResult : PromptResult
    {
        internal PromptDoubleResult(PromptStatus status, double value = 0, string keyword = null) : base(status, keyword) { Value = value; }
        public double Value { get; }
    }

    public class PromptSelectionResult
    {
        internal PromptSelectionResult(PromptStatus status, SelectionSet value = null) { Status = status; Value = value; }
        public PromptStatus Status { get; }
        public SelectionSet Value { get; }
    }

    public class SelectedObject
    {
        internal SelectedObject(ObjectId id) { ObjectId = id; }
        public ObjectId ObjectId { get; }
    }

    public class SelectionSet : IEnumerable<SelectedObject>
    {
        private readonly List<SelectedObject> _items;

        internal SelectionSet(IEnumerable<ObjectId> ids) { _items = ids.Select(id => new SelectedObject(id)).ToList(); }

        public int Count => _items.Count;
        public SelectedObject this[int index] => _items[index];
        public ObjectId[] GetObjectIds() => _items.Select(i => i.ObjectId).ToArray();

        public IEnumerator<SelectedObject> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class SelectionFilter
    {
        public SelectionFilter(TypedValue[] values) { Values = values; }
        internal TypedValue[] Values { get; }

        /// <summary>Evaluates the filter list (DXF 0 entity names, 8 layers, -4 grouping operators).</summary>
        internal bool Matches(Entity entity)
        {
            int index = 0;
            return Group(entity, "AND", ref index, "");
        }

        private bool Group(Entity entity, string op, ref int index, string closing)
        {
            var results = new List<bool>();
            while (index < Values.Length)
            {
                TypedValue value = Values[index++];
                if (value.TypeCode == -4)
                {
                    string text = value.Value.ToString().ToUpperInvariant();
                    if (text.StartsWith("<")) results.Add(Group(entity, text.Substring(1), ref index, text.Substring(1) + ">"));
                    else if (text == closing) break;
                    else throw new ArgumentException("Unbalanced selection filter operator " + text);
                }
                else results.Add(Test(entity, value));
            }
            switch (op)
            {
                case "OR": return results.Any(r => r);
                case "NOT": return !results.All(r => r);
                case "XOR": return results.Count(r => r) == 1;
                default: return results.All(r => r);
            }
        }

        private static bool Test(Entity entity, TypedValue value)
        {
            switch (value.TypeCode)
            {
                case 0: return WildcardList(value.Value.ToString(), entity.DxfName);
                case 8: return WildcardList(value.Value.ToString(), entity.Layer);
                // Group codes other than 0 and 8 throw here; AutoCAD selection filters accept many
                // more codes.
                default: throw new NotSupportedException("Selection filter code " + value.TypeCode);
            }
        }

        private static bool WildcardList(string patterns, string text)
        {
            // Only * and ? act as wildcards here; AutoCAD's wildcard matching also gives #, @, .,
            // ~, [ ] and the backquote a special meaning.
            return patterns.Split(',').Any(pattern => System.Text.RegularExpressions.Regex.IsMatch(text ?? "",
                "^" + System.Text.RegularExpressions.Regex.Escape(pattern.Trim()).Replace("\\*", ".*").Replace("\\?", ".") + "$",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase));
        }
    }

    public class KeywordCollection : IEnumerable<string>
    {
        /// <summary>The keyword an empty answer takes.</summary>
        public string Default { get; set; }

        internal readonly List<(string Global, string Local)> Items = new List<(string, string)>();

        public void Add(string globalName) => Add(globalName, globalName);

        public void Add(string globalName, string localName) => Items.Add((globalName, localName));

        /// <summary>The global name of the keyword the input names, by name, abbreviation (its capitals) or unique start.</summary>
        internal string Match(string input)
        {
            if (string.IsNullOrWhiteSpace(input)) return null;
            input = input.Trim();
            foreach (var (global, local) in Items)
            {
                string capitals = new string(local.Where(char.IsUpper).ToArray());
                if (input.Equals(global, StringComparison.OrdinalIgnoreCase) || input.Equals(local, StringComparison.OrdinalIgnoreCase)
                    || (capitals.Length > 0 && input.Equals(capitals, StringComparison.OrdinalIgnoreCase)))
                    return global;
            }
            var starts = Items.Where(k => k.Local.StartsWith(input, StringComparison.OrdinalIgnoreCase)).ToList();
            return starts.Count == 1 ? starts[0].Global : null;
        }

        public IEnumerator<string> GetEnumerator() => Items.Select(k => k.Global).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public abstract class PromptOptions
    {
        protected PromptOptions(string message) { Message = message; }

        public string Message { get; set; }
        public bool AppendKeywordsToMessage { get; set; }
        public KeywordCollection Keywords { get; } = new KeywordCollection();

        internal string Text
        {
            get
            {
                if (!AppendKeywordsToMessage || Keywords.Items.Count == 0) return Message;
                return Message.TrimEnd(' ', ':') + " [" + string.Join("/", Keywords.Items.Select(k => k.Local)) + "]: ";
            }
        }
    }

    public class PromptEntityOptions : PromptOptions
    {
        internal readonly List<(Type Type, bool Exact)> Allowed = new List<(Type, bool)>();
        internal string RejectMessage;

        public PromptEntityOptions(string message) : base(message) { }

        public bool AllowNone { get; set; }

        public void SetRejectMessage(string message) => RejectMessage = message;

        /// <summary>
        /// No reject message is needed first here; AutoCAD throws from AddAllowedClass when
        /// SetRejectMessage has not been called before it.
        /// </summary>
        public void AddAllowedClass(Type type, bool exactMatch) => Allowed.Add((type, exactMatch));

        internal bool Accepts(DBObject obj) => Allowed.Count == 0
            || Allowed.Any(a => a.Exact ? obj.GetType() == a.Type : a.Type.IsInstanceOfType(obj));
    }

    public class PromptPointOptions : PromptOptions
    {
        public PromptPointOptions(string message) : base(message) { }
        public bool AllowNone { get; set; }
        public bool UseBasePoint { get; set; }
        public Point3d BasePoint { get; set; }
        public bool UseDashedLine { get; set; }
    }

    public class PromptDoubleOptions : PromptOptions
    {
        public PromptDoubleOptions(string message) : base(message) { }
        public bool AllowNone { get; set; }
        public double DefaultValue { get; set; }
        public bool UseDefaultValue { get; set; }
    }

    public class PromptKeywordOptions : PromptOptions
    {
        public PromptKeywordOptions(string message) : base(message) { }

        /// <summary>The local keywords are read from the message's "[A/B]" list, the global ones from the second string.</summary>
        public PromptKeywordOptions(string messageAndKeywords, string globalKeywords) : base(messageAndKeywords)
        {
            int open = messageAndKeywords.LastIndexOf('['), close = messageAndKeywords.LastIndexOf(']');
            string[] globals = globalKeywords.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            string[] locals = open >= 0 && close > open
                ? messageAndKeywords.Substring(open + 1, close - open - 1).Split('/')
                : globals;
            for (int i = 0; i < globals.Length; i++)
                Keywords.Add(globals[i], i < locals.Length ? locals[i].Trim() : globals[i]);
            Message = open >= 0 ? messageAndKeywords.Substring(0, open) : messageAndKeywords;
        }

        public bool AllowNone { get; set; }
    }

    public class PromptStringOptions : PromptOptions
    {
        public PromptStringOptions(string message) : base(message) { }
        public bool AllowSpaces { get; set; }
    }

    public class PromptSelectionOptions
    {
        public string MessageForAdding { get; set; }
        public bool RejectObjectsOnLockedLayers { get; set; }
    }

    /// <summary>AutoCAD's command line for one document.</summary>
    public class Editor
    {
        private readonly Document _document;

        internal Editor(Document document) { _document = document; }

        /// <summary>Prompt answers waiting to be used, one line each.</summary>
        public Queue<string> Answers { get; } = new Queue<string>();

        /// <summary>Where answers come from once the queue is empty (the host's standard input); null ends input.</summary>
        public Func<string> InputSource { get; set; }

        /// <summary>The last view set with SetCurrentView.</summary>
        public ViewTableRecord CurrentView { get; private set; } = new ViewTableRecord();

        /// <summary>
        /// Writes to standard output rather than to AutoCAD's command line.
        /// </summary>
        public void WriteMessage(string message) => Console.Write(message);

        internal string Next(string prompt)
        {
            WriteMessage(prompt ?? "");
            string answer = Answers.Count > 0 ? Answers.Dequeue() : InputSource?.Invoke();
            if (answer != null) Console.WriteLine(answer);
            else Console.WriteLine("*Cancel*");
            return answer;
        }

        private Database Database => _document.Database;

        /// <summary>An entity of this drawing from the handle typed for it.</summary>
        private ObjectId FromHandle(string text)
        {
            if (!long.TryParse(text.Trim(), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out long value)) return ObjectId.Null;
            return Database.TryGetObjectId(new Handle(value), out ObjectId id) && !id.IsErased && id.GetObject() is Entity ? id : ObjectId.Null;
        }

        internal static bool TryParsePoint(string text, out Point3d point)
        {
            point = default;
            double[] parts = new double[3];
            string[] items = (text ?? "").Split(',');
            if (items.Length < 2 || items.Length > 3) return false;
            for (int i = 0; i < items.Length; i++)
                if (!double.TryParse(items[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out parts[i])) return false;
            point = new Point3d(parts[0], parts[1], parts[2]);
            return true;
        }

        public PromptEntityResult GetEntity(PromptEntityOptions options)
        {
            while (true)
            {
                string answer = Next(options.Text);
                if (answer == null) return new PromptEntityResult(PromptStatus.Cancel);
                if (answer.Trim().Length == 0)
                    return new PromptEntityResult(options.AllowNone ? PromptStatus.None : PromptStatus.Cancel);
                string keyword = options.Keywords.Match(answer);
                if (keyword != null) return new PromptEntityResult(PromptStatus.Keyword, default, keyword);
                ObjectId id = FromHandle(answer);
                if (id.IsNull) { WriteMessage("\n*Invalid selection*"); continue; }
                if (!options.Accepts(id.GetObject())) { WriteMessage(options.RejectMessage ?? "\n*Invalid selection*"); continue; }
                return new PromptEntityResult(PromptStatus.OK, id);
            }
        }

        public PromptPointResult GetPoint(string message) => GetPoint(new PromptPointOptions(message));

        public PromptPointResult GetPoint(PromptPointOptions options)
        {
            while (true)
            {
                string answer = Next(options.Text);
                if (answer == null) return new PromptPointResult(PromptStatus.Cancel);
                if (answer.Trim().Length == 0)
                    return new PromptPointResult(options.AllowNone ? PromptStatus.None : PromptStatus.Cancel);
                string keyword = options.Keywords.Match(answer);
                if (keyword != null) return new PromptPointResult(PromptStatus.Keyword, default, keyword);
                // Only absolute x,y or x,y,z input is read, so relative or polar entries starting
                // with @ are refused, unlike in AutoCAD; UseBasePoint and UseDashedLine have no
                // effect here.
                if (TryParsePoint(answer, out Point3d point)) return new PromptPointResult(PromptStatus.OK, point);
                WriteMessage("\nPoint or option keyword required.");
            }
        }

        public PromptDoubleResult GetDouble(PromptDoubleOptions options)
        {
            string text = options.UseDefaultValue
                ? options.Text.TrimEnd(' ', ':') + " <" + options.DefaultValue.ToString(CultureInfo.InvariantCulture) + ">: "
                : options.Text;
            while (true)
            {
                string answer = Next(text);
                if (answer == null) return new PromptDoubleResult(PromptStatus.Cancel);
                if (answer.Trim().Length == 0)
                {
                    if (options.UseDefaultValue) return new PromptDoubleResult(PromptStatus.OK, options.DefaultValue);
                    return new PromptDoubleResult(options.AllowNone ? PromptStatus.None : PromptStatus.Cancel);
                }
                string keyword = options.Keywords.Match(answer);
                if (keyword != null) return new PromptDoubleResult(PromptStatus.Keyword, 0, keyword);
                if (!double.TryParse(answer.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double value))
                { WriteMessage("\nRequires numeric value."); continue; }
                return new PromptDoubleResult(PromptStatus.OK, value);
            }
        }

        public PromptResult GetKeywords(PromptKeywordOptions options)
        {
            while (true)
            {
                string answer = Next(options.Text);
                if (answer == null) return new PromptResult(PromptStatus.Cancel);
                if (answer.Trim().Length == 0 && options.Keywords.Default != null) return new PromptResult(PromptStatus.OK, options.Keywords.Default);
                if (answer.Trim().Length == 0) return new PromptResult(options.AllowNone ? PromptStatus.None : PromptStatus.Cancel);
                string keyword = options.Keywords.Match(answer);
                if (keyword != null) return new PromptResult(PromptStatus.OK, keyword);
                WriteMessage("\nInvalid option keyword.");
            }
        }

        /// <summary>The line as typed; without AllowSpaces only its first word.</summary>
        public PromptResult GetString(PromptStringOptions options)
        {
            string answer = Next(options.Text);
            if (answer == null) return new PromptResult(PromptStatus.Cancel);
            return new PromptResult(PromptStatus.OK, options.AllowSpaces ? answer : answer.Trim().Split(' ')[0]);
        }
        public PromptSelectionResult GetSelection(PromptSelectionOptions options) => GetSelection(options, null);

        /// <summary>Handles on one line, separated by spaces or commas; objects the filter refuses are left out.</summary>
        public PromptSelectionResult GetSelection(PromptSelectionOptions options, SelectionFilter filter)
        {
            string answer = Next(options.MessageForAdding ?? "\nSelect objects: ");
            if (answer == null) return new PromptSelectionResult(PromptStatus.Cancel);
            var ids = new List<ObjectId>();
            // RejectObjectsOnLockedLayers is not read here, and objects are named by handle rather
            // than picked on screen.
            foreach (string item in answer.Split(new[] { ' ', ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                ObjectId id = FromHandle(item);
                if (id.IsNull || ids.Contains(id)) continue;
                if (filter == null || filter.Matches((Entity)id.GetObject())) ids.Add(id);
            }
            WriteMessage($"\n{ids.Count} found");
            return ids.Count == 0 ? new PromptSelectionResult(PromptStatus.Error) : new PromptSelectionResult(PromptStatus.OK, new SelectionSet(ids));
        }

        /// <summary>Every entity of model space the filter takes, without a prompt.</summary>
        public PromptSelectionResult SelectAll(SelectionFilter filter)
        {
            var modelSpace = (BlockTableRecord)SymbolUtilityServices.GetBlockModelSpaceId(Database).GetObject();
            var ids = modelSpace.Where(id => filter == null || filter.Matches((Entity)id.GetObject())).ToList();
            return ids.Count == 0 ? new PromptSelectionResult(PromptStatus.Error) : new PromptSelectionResult(PromptStatus.OK, new SelectionSet(ids));
        }

        /// <summary>One answered point ends the drag, as the click that ends it in AutoCAD.</summary>
        public PromptResult Drag(Jig jig)
        {
            var prompts = new JigPrompts(this);
            switch (jig.Sample(prompts))
            {
                case SamplerStatus.Cancel: return new PromptResult(PromptStatus.Cancel);
                case SamplerStatus.OK: jig.Refresh(); break;
            }
            return new PromptResult(PromptStatus.OK);
        }

        internal PromptPointResult AcquirePoint(JigPromptPointOptions options)
        {
            string answer = Next(options.Message);
            if (answer == null || answer.Trim().Length == 0) return new PromptPointResult(PromptStatus.Cancel);
            return TryParsePoint(answer, out Point3d point)
                ? new PromptPointResult(PromptStatus.OK, point)
                : new PromptPointResult(PromptStatus.Error);
        }

        /// <summary>
        /// Does nothing here; AutoCAD regenerates the drawing.
        /// </summary>
        public void Regen() { }

        /// <summary>
        /// Does nothing here; AutoCAD redraws the screen.
        /// </summary>
        public void UpdateScreen() { }

        /// <summary>
        /// Only stores the view; AutoCAD also changes what the drawing window shows.
        /// </summary>
        public void SetCurrentView(ViewTableRecord view) => CurrentView = view;

    }

    public enum SamplerStatus
    {
        OK = 0,
        NoChange = 1,
        Cancel = 2
    }

    [Flags]
    public enum UserInputControls
    {
        NoNegativeResponseAccepted = 64,
        Accept3dCoordinates = 128
    }

    public class JigPromptPointOptions
    {
        public JigPromptPointOptions() { }
        public JigPromptPointOptions(string message) { Message = message; }
        public string Message { get; set; }
        public UserInputControls UserInputControls { get; set; }
    }

    public enum CursorType
    {
        RubberBand = 2
    }

    public class JigPromptAngleOptions
    {
        public JigPromptAngleOptions(string message) { Message = message; }
        public string Message { get; set; }
        public Point3d BasePoint { get; set; }
        public bool UseBasePoint { get; set; }
        public CursorType Cursor { get; set; }
    }

    public class JigPrompts
    {
        private readonly Editor _editor;
        internal JigPrompts(Editor editor) { _editor = editor; }
        public PromptPointResult AcquirePoint(JigPromptPointOptions options) => _editor.AcquirePoint(options);

        /// <summary>An angle typed in degrees, or a point whose direction from the base point gives it; in radians.</summary>
        public PromptDoubleResult AcquireAngle(JigPromptAngleOptions options)
        {
            string answer = _editor.Next(options.Message);
            if (answer == null || answer.Trim().Length == 0) return new PromptDoubleResult(PromptStatus.Cancel);
            // A typed number is read as plain degrees, without the drawing's angle units, base
            // angle or direction that AutoCAD applies to typed angles.
            if (double.TryParse(answer, NumberStyles.Float, CultureInfo.InvariantCulture, out double degrees))
                return new PromptDoubleResult(PromptStatus.OK, degrees * Math.PI / 180);
            if (options.UseBasePoint && Editor.TryParsePoint(answer, out Point3d point))
                return new PromptDoubleResult(PromptStatus.OK, Math.Atan2(point.Y - options.BasePoint.Y, point.X - options.BasePoint.X));
            return new PromptDoubleResult(PromptStatus.Error);
        }
    }

    public abstract class DrawJig : Jig
    {
        protected abstract bool WorldDraw(GraphicsInterface.WorldDraw draw);
        internal override void Refresh() => WorldDraw(new GraphicsInterface.WorldDraw());
    }

    public abstract class Jig
    {
        protected abstract SamplerStatus Sampler(JigPrompts prompts);
        internal SamplerStatus Sample(JigPrompts prompts) => Sampler(prompts);
        internal abstract void Refresh();
    }

    public abstract class EntityJig : Jig
    {
        protected EntityJig(Entity entity) { Entity = entity; }
        protected Entity Entity { get; }
        protected abstract bool Update();
        internal override void Refresh() => Update();
    }
}

namespace Autodesk.AutoCAD.DatabaseServices
{
    public class ViewTableRecord : SymbolTableRecord
    {
        public Point2d CenterPoint { get; set; }
        public double Height { get; set; }
        public double Width { get; set; }
    }
}
