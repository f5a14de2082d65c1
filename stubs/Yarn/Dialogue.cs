// Stand-in replacement of Yarn Spinner's runtime, written for this build: the dialogue and what running it gives.
namespace Yarn
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text.Json;
    using Yarn.Unity;

    /// <summary>
    /// Holds the compiled program and runs its nodes. <see cref="Run"/> gives the steps one at a
    /// time as they are pulled; <see cref="Save"/> and <see cref="Load"/> keep and resume the place
    /// of the last run; the Execute* methods run a snippet or node at once, handing its commands
    /// to a handler.
    /// </summary>
    public partial class Dialogue
    {
        public Logger LogDebugMessage;
        public Logger LogErrorMessage;
        public Library library;
        public Loader loader;
        public bool experimentalMode;

        private readonly IVariableStorage variableStorage;
        private Program currentProgram;
        private Dictionary<string, int> visited = new Dictionary<string, int>();
        private readonly Dictionary<string, string> addedStrings = new Dictionary<string, string>();
        private Dictionary<string, string> stringTable;
        private Program stringTableProgram;
        private int stringTableProgramCount;

        /// <summary>The run that Save, Load and currentNode are about (the last Run or Load).</summary>
        private RunState mainState;

        public Dialogue(IVariableStorage continuity)
        {
            variableStorage = continuity;
            loader = new Loader();
            library = new Library();
            library.RegisterFunction("visited", 1, parameters => new Value(VisitCount(parameters[0].AsString) > 0));
            library.RegisterFunction("visitedCount", 1, parameters => new Value(VisitCount(parameters[0].AsString)));
        }

        public Program program
        {
            get => currentProgram;
            set
            {
                currentProgram = value;
                stringTable = null;
            }
        }

        /// <summary>The node of the last Run or Load, or null before any.</summary>
        public string currentNode => mainState?.nodeName;

        public IEnumerable<string> allNodes => program?.nodes.Keys ?? Enumerable.Empty<string>();

        /// <summary>How often each node has been completed by a run that marks visits.</summary>
        public Dictionary<string, int> visitedNodeCount
        {
            get => visited;
            set => visited = value ?? new Dictionary<string, int>();
        }

        /// <summary>While false, &lt;&lt;set&gt;&gt; writes nothing to the variable storage.</summary>
        public bool storeVariables { get; set; } = true;

        private int VisitCount(string node) => visited.TryGetValue(node, out int count) ? count : 0;

        public bool NodeExists(string nodeName) => nodeName != null && program != null && program.nodes.ContainsKey(nodeName);

        /// <summary>Compiles <paramref name="text"/> (its form guessed: '[' starts JSON, "---" means
        /// node text, else one node named "&lt;input&gt;") and adds its nodes to the program.</summary>
        public void LoadString(string text)
        {
            Program loaded = Compile(text, "<input>");
            if (program == null)
                program = loaded;
            else
                program.Include(loaded);
            stringTable = null;
        }

        private Program Compile(string text, string name)
        {
            NodeFormat format = text.StartsWith("[", StringComparison.Ordinal) ? NodeFormat.JSON
                : text.Contains("---") ? NodeFormat.Text : NodeFormat.SingleNodeText;
            return loader.Load(text, library, name, null, false, false, null, format, experimentalMode);
        }

        /// <summary>Adds line texts by "line:" id; they take the place of the script's own texts.</summary>
        public void AddStringTable(Dictionary<string, string> stringTable)
        {
            foreach (KeyValuePair<string, string> pair in stringTable)
                addedStrings[pair.Key] = pair.Value;
            this.stringTable = null;
        }

        /// <summary>The text of every tagged line by its "line:" id: the program's own texts, then
        /// those added with AddStringTable.</summary>
        public Dictionary<string, string> GetStringTable()
        {
            if (stringTable == null || stringTableProgram != program
                || (program != null && stringTableProgramCount != program.strings.Count))
            {
                var table = program == null
                    ? new Dictionary<string, string>()
                    : new Dictionary<string, string>(program.strings);
                foreach (KeyValuePair<string, string> pair in addedStrings)
                    table[pair.Key] = pair.Value;
                stringTable = table;
                stringTableProgram = program;
                stringTableProgramCount = program?.strings.Count ?? 0;
            }

            return stringTable;
        }

        /// <summary>Runs <paramref name="startNode"/>. Nothing runs until the sequence is pulled;
        /// each pull runs up to the next line, option set, command or the node's end. After an
        /// option set, call its SetResult before pulling again. The node's end is the last step.</summary>
        public IEnumerable<RunnerResult> Run(string startNode = "Start")
        {
            if (!NodeExists(startNode))
                throw new YarnException($"No node named {startNode}.");
            mainState = new RunState { program = program, nodeName = startNode };
            return Execute(mainState, true);
        }

        /// <summary>
        /// JSON of the last run's place: <c>{"state":{"currentNodeName":..,"programCounter":..,
        /// "currentOptions":[{"text":..,"destination":..}]}}</c>. programCounter is the instruction
        /// that gave the last step; currentOptions the options offered or collected so far.
        /// </summary>
        public string Save()
        {
            RunState s = mainState;
            var options = s == null ? new List<KeyValuePair<string, string>>() : s.stepOptions ?? s.options;
            return JsonSerializer.Serialize(new
            {
                state = new
                {
                    currentNodeName = s?.nodeName,
                    programCounter = s?.stepPc ?? 0,
                    currentOptions = options.Select(o => new { text = o.Key, destination = o.Value }).ToList(),
                },
            });
        }

        /// <summary>Resumes a run saved with <see cref="Save"/>: the first step pulled is the step
        /// that was the last one when it was saved, then the run goes on from there.</summary>
        public IEnumerable<RunnerResult> Load(string json)
        {
            string nodeName;
            int counter;
            var options = new List<KeyValuePair<string, string>>();
            try
            {
                using (JsonDocument document = JsonDocument.Parse(json))
                {
                    JsonElement state = document.RootElement.GetProperty("state");
                    nodeName = state.GetProperty("currentNodeName").GetString();
                    counter = state.GetProperty("programCounter").GetInt32();
                    if (state.TryGetProperty("currentOptions", out JsonElement saved) && saved.ValueKind == JsonValueKind.Array)
                    {
                        foreach (JsonElement o in saved.EnumerateArray())
                            options.Add(new KeyValuePair<string, string>(o.GetProperty("text").GetString(), o.GetProperty("destination").GetString()));
                    }
                }
            }
            catch (Exception e) when (e is JsonException || e is KeyNotFoundException || e is InvalidOperationException)
            {
                throw new YarnException("Not a saved dialogue: " + e.Message);
            }

            if (string.IsNullOrEmpty(nodeName))
            {
                mainState = null;
                return Enumerable.Empty<RunnerResult>();
            }

            if (!NodeExists(nodeName))
                throw new YarnException($"No node named {nodeName}.");
            mainState = new RunState
            {
                program = program, nodeName = nodeName, pc = counter, stepPc = counter, options = options, resumed = true,
            };
            return Execute(mainState, true);
        }

        /// <summary>Runs a piece of node body text at once. Its commands go to the handler, its
        /// lines are skipped, options end it, jumps to program nodes are followed. Gives the value
        /// of its last &lt;&lt;set&gt;&gt; or function call, or Null.</summary>
        public Value ExecuteRaw(string text, bool trackStringId, bool markAsVisited, Action<CommandResult> CommandCompletedHandler)
        {
            Program snippet = loader.Load(text ?? "", library, "<raw>", null, false, false, null, NodeFormat.SingleNodeText, experimentalMode);
            return ExecuteProgram(snippet, "<raw>", trackStringId, markAsVisited, CommandCompletedHandler);
        }

        /// <summary>Like <see cref="ExecuteRaw"/> for one line; a line that does not start with
        /// "&lt;&lt;", "[[" or "->" is taken as the inside of a &lt;&lt;...&gt;&gt; block.</summary>
        public Value ExecuteLine(string line, bool trackStringId, bool markAsVisited, Action<CommandResult> CommandCompletedHandler)
        {
            string text = (line ?? "").Trim();
            if (!text.StartsWith("<<", StringComparison.Ordinal) && !text.StartsWith("[[", StringComparison.Ordinal)
                && !text.StartsWith("->", StringComparison.Ordinal))
                text = "<<" + text + ">>";
            return ExecuteRaw(text, trackStringId, markAsVisited, CommandCompletedHandler);
        }

        /// <summary>Evaluates an expression such as <c>$x &gt; 3</c> or <c>HasItem("Key")</c>.
        /// Throws InvalidOperationException (a YarnException) when the text is no expression or
        /// calls an unknown function.</summary>
        public Value ExecuteStatement(string statement, bool trackStringId, bool markAsVisited)
        {
            var snippet = new Program();
            snippet.nodes.Add("<statement>", ScriptCompiler.CompileExpressionNode(statement));
            return ExecuteProgram(snippet, "<statement>", false, false, null);
        }

        /// <summary>Runs the program's node of that name, or else compiles the text as a node
        /// (node text or one body) and runs its first node; see <see cref="ExecuteRaw"/>.</summary>
        public Value ExecuteNode(string node, bool trackStringId, bool markAsVisited, Action<CommandResult> CommandCompletedHandler)
        {
            if (NodeExists(node))
                return ExecuteExistingNode(node, trackStringId, markAsVisited, CommandCompletedHandler);
            Program snippet = Compile(node ?? "", "<node>");
            string first = snippet.nodes.Keys.FirstOrDefault();
            if (first == null)
                return Value.NULL;
            return ExecuteProgram(snippet, first, trackStringId, markAsVisited, CommandCompletedHandler);
        }

        /// <summary>Runs the program's node <paramref name="nodeName"/> at once; see <see cref="ExecuteRaw"/>.</summary>
        public Value ExecuteExistingNode(string nodeName, bool trackStringId, bool markAsVisited, Action<CommandResult> CommandCompletedHandler)
        {
            if (!NodeExists(nodeName))
                throw new YarnException($"No node named {nodeName}.");
            return ExecuteProgram(program, nodeName, false, markAsVisited, CommandCompletedHandler);
        }

        private Value ExecuteProgram(Program snippet, string nodeName, bool trackStringId, bool markAsVisited, Action<CommandResult> handler)
        {
            if (trackStringId && snippet.strings.Count > 0)
            {
                foreach (KeyValuePair<string, string> pair in snippet.strings)
                {
                    if (!addedStrings.ContainsKey(pair.Key))
                        addedStrings[pair.Key] = pair.Value;
                }

                stringTable = null;
            }

            var state = new RunState { program = snippet, nodeName = nodeName };
            while (true)
            {
                string next = null;
                foreach (RunnerResult step in Execute(state, markAsVisited))
                {
                    switch (step)
                    {
                        case CommandResult command:
                            handler?.Invoke(command);
                            break;
                        case LineResult line:
                            LogDebugMessage?.Invoke($"Line not shown, nothing to show it in: {line.line.text}");
                            break;
                        case OptionSetResult options:
                            LogErrorMessage?.Invoke($"Options cannot be offered in node {state.nodeName} here: "
                                + string.Join(", ", options.options.options));
                            return state.lastValue ?? Value.NULL;
                        case NodeCompleteResult complete:
                            next = complete.nextNode;
                            break;
                    }
                }

                if (next == null)
                    return state.lastValue ?? Value.NULL;
                if (!NodeExists(next))
                    throw new YarnException($"No node named {next}.");
                state = new RunState { program = program, nodeName = next, lastValue = state.lastValue };
            }
        }

        public abstract class RunnerResult
        {
        }

        public class LineResult : RunnerResult
        {
            public Line line;

            public LineResult(Line line) { this.line = line; }
        }

        public class OptionSetResult : RunnerResult
        {
            public Options options;

            /// <summary>Chooses the option to go on with, by its index in options.options.</summary>
            public OptionChooser SetResult;

            public OptionSetResult(Options options, OptionChooser setResult)
            {
                this.options = options;
                SetResult = setResult;
            }
        }

        public class CommandResult : RunnerResult
        {
            public Command command;

            public CommandResult(Command command) { this.command = command; }
        }

        public class NodeCompleteResult : RunnerResult
        {
            /// <summary>The node to go on with, or null when the node just ended.</summary>
            public string nextNode;

            public NodeCompleteResult() { }

            public NodeCompleteResult(string nextNode) { this.nextNode = nextNode; }
        }

        public class Line
        {
            /// <summary>The text from the string table for a tagged line, else the script's text.</summary>
            public string text;

            /// <summary>The "line:..." id, or null for an untagged line.</summary>
            public string lineID;

            public Line(string text, string lineID)
            {
                this.text = text;
                this.lineID = lineID;
            }
        }

        public class Options
        {
            public IList<string> options;

            public Options(IList<string> options) { this.options = options; }
        }

        public class Command
        {
            /// <summary>The text inside &lt;&lt;...&gt;&gt;, trimmed.</summary>
            public string text;

            public Command(string text) { this.text = text; }
        }
    }
}
