// Stand-in replacement of Yarn Spinner's runtime, written for this build: compiles one node's body.
namespace Yarn
{
    using System;
    using System.Collections.Generic;
    using System.Text.RegularExpressions;

    /// <summary>
    /// Compiles the body of one node into instructions. A body line is one of:
    /// a dialogue line (text, optionally ending in hashtags such as <c>#line:abc</c>);
    /// <c>&lt;&lt;...&gt;&gt;</c> blocks (<c>set</c>, <c>if</c>/<c>elseif</c>/<c>else</c>/<c>endif</c>,
    /// <c>stop</c>, a call of a library function, or else a command for the game);
    /// <c>[[text|Node]]</c> options (offered when the node's body ends) and <c>[[Node]]</c> jumps;
    /// <c>-&gt; text [&lt;&lt;if cond&gt;&gt;]</c> shortcut options, each followed by its more
    /// indented block. Lines starting with <c>//</c> are comments. Blocks and text may share a line.
    /// </summary>
    internal sealed class ScriptCompiler
    {
        private enum SegKind { Text, Block, Link, Shortcut }

        private sealed class Seg
        {
            public SegKind kind;
            public string text;
            public string lineId;
            public int indent;
            public int line;
        }

        private static readonly Regex FunctionCallStart = new Regex(@"^([A-Za-z_][A-Za-z0-9_]*)\s*\(");
        private static readonly Regex ShortcutCondition = new Regex(@"<<\s*if\b(.*?)>>\s*");
        private static readonly Regex LeadingKeyword = new Regex(@"^(else\s*if|if|set)(?![A-Za-z0-9_])");

        private readonly Library library;
        private readonly string fileName;
        private readonly Dictionary<string, string> strings;
        private readonly Node node;
        private readonly List<Seg> segs = new List<Seg>();
        private readonly List<KeyValuePair<string, string>> links = new List<KeyValuePair<string, string>>();
        private int pos;
        private int labelCount;
        private int currentLine;

        private ScriptCompiler(string nodeName, Library library, string fileName, Dictionary<string, string> strings)
        {
            node = new Node { name = nodeName };
            this.library = library;
            this.fileName = fileName;
            this.strings = strings;
        }

        /// <summary>Compiles <paramref name="lines"/> (the first being line <paramref name="firstLine"/>
        /// of the file); the texts of tagged lines go into <paramref name="strings"/>.</summary>
        public static Node CompileNode(string nodeName, IList<string> lines, int firstLine, Library library,
            string fileName, Dictionary<string, string> strings)
        {
            var compiler = new ScriptCompiler(nodeName, library, fileName, strings);
            for (int i = 0; i < lines.Count; i++)
            {
                compiler.currentLine = firstLine + i;
                compiler.Split(lines[i]);
            }

            compiler.CompileStatements(-1, false);
            compiler.EmitEnd();
            return compiler.node;
        }

        /// <summary>A node that evaluates one expression and leaves its value as the last popped one.</summary>
        public static Node CompileExpressionNode(string expression)
        {
            var node = new Node { name = "<statement>" };
            ExpressionCompiler.CompileExpression(expression,
                (op, a, b) => node.instructions.Add(new Instruction(op, a, b)));
            node.instructions.Add(new Instruction(ByteCode.Pop));
            node.instructions.Add(new Instruction(ByteCode.Stop));
            return node;
        }

        private YarnException Error(string message)
        {
            return new YarnException($"{fileName}, node {node.name}, line {currentLine}: {message}");
        }

        // ---- splitting lines into segments ----

        private void Split(string raw)
        {
            int indent = 0;
            foreach (char c in raw)
            {
                if (c == ' ') indent++;
                else if (c == '\t') indent += 4;
                else break;
            }

            string t = raw.Trim();
            if (t.Length == 0 || t.StartsWith("//", StringComparison.Ordinal))
                return;

            if (t.StartsWith("->", StringComparison.Ordinal))
            {
                Add(SegKind.Shortcut, t.Substring(2).Trim(), null, indent);
                return;
            }

            int i = 0;
            while (i < t.Length)
            {
                int block = t.IndexOf("<<", i, StringComparison.Ordinal);
                int link = t.IndexOf("[[", i, StringComparison.Ordinal);
                int open = block < 0 ? link : link < 0 ? block : Math.Min(block, link);
                if (open < 0)
                {
                    AddText(t.Substring(i), indent);
                    break;
                }

                AddText(t.Substring(i, open - i), indent);
                if (open == block)
                {
                    int close = FindBlockEnd(t, open + 2);
                    if (close < 0)
                        throw Error("'<<' without '>>'.");
                    Add(SegKind.Block, t.Substring(open + 2, close - open - 2).Trim(), null, indent);
                    i = close + 2;
                }
                else
                {
                    int close = t.IndexOf("]]", open + 2, StringComparison.Ordinal);
                    if (close < 0)
                        throw Error("'[[' without ']]'.");
                    Add(SegKind.Link, t.Substring(open + 2, close - open - 2).Trim(), null, indent);
                    i = close + 2;
                }
            }
        }

        /// <summary>The index of the closing ">>", skipping ">>" inside double quotes when the
        /// quotes are balanced.</summary>
        private static int FindBlockEnd(string t, int start)
        {
            bool quoted = false;
            for (int k = start; k < t.Length - 1; k++)
            {
                char c = t[k];
                if (quoted)
                {
                    if (c == '\\') k++;
                    else if (c == '"') quoted = false;
                }
                else if (c == '"') quoted = true;
                else if (c == '>' && t[k + 1] == '>') return k;
            }

            return t.IndexOf(">>", start, StringComparison.Ordinal);
        }

        private void AddText(string text, int indent)
        {
            text = StripTags(text, out string lineId);
            if (text.Length > 0)
            {
                Add(SegKind.Text, text, lineId, indent);
            }
            else if (lineId != null && segs.Count > 0 && segs[segs.Count - 1].line == currentLine
                && segs[segs.Count - 1].kind == SegKind.Link)
            {
                // "[[text|Node]] #line:abc" tags the option.
                segs[segs.Count - 1].lineId = lineId;
            }
        }

        private void Add(SegKind kind, string text, string lineId, int indent)
        {
            segs.Add(new Seg { kind = kind, text = text, lineId = lineId, indent = indent, line = currentLine });
        }

        /// <summary>Removes trailing hashtags (#word, #line:id); gives the "line:..." id if one is there.</summary>
        private static string StripTags(string text, out string lineId)
        {
            lineId = null;
            string s = text.Trim();
            while (s.Length > 0)
            {
                int space = s.LastIndexOfAny(new[] { ' ', '\t' });
                string token = s.Substring(space + 1);
                if (!IsTag(token))
                    break;
                if (token.StartsWith("#line:", StringComparison.Ordinal))
                    lineId = token.Substring(1);
                s = space < 0 ? "" : s.Substring(0, space).TrimEnd();
            }

            return s;
        }

        private static bool IsTag(string token)
        {
            if (token.Length < 2 || token[0] != '#' || !(char.IsLetter(token[1]) || token[1] == '_'))
                return false;
            for (int i = 2; i < token.Length; i++)
            {
                char c = token[i];
                if (!(char.IsLetterOrDigit(c) || c == '_' || c == ':' || c == '.' || c == '-'))
                    return false;
            }

            return true;
        }

        // ---- statements ----

        private void Emit(ByteCode op, object a = null, object b = null)
        {
            node.instructions.Add(new Instruction(op, a, b));
        }

        private void EmitExpression(string expression)
        {
            try
            {
                ExpressionCompiler.CompileExpression(expression, Emit);
            }
            catch (YarnException e)
            {
                throw Error(e.Message);
            }
        }

        private string NewLabel(string kind) => "L" + labelCount++ + "_" + kind;

        private void Mark(string label)
        {
            node.labels[label] = node.instructions.Count;
            Emit(ByteCode.Label, label);
        }

        /// <summary>The statement keyword a block starts with ("else if" gives "elseif"), or null
        /// for a command or a call.</summary>
        private static string Keyword(string content)
        {
            switch (content)
            {
                case "else":
                case "endif":
                case "stop":
                    return content;
            }

            Match m = LeadingKeyword.Match(content);
            if (!m.Success)
                return null;
            return m.Value.StartsWith("else", StringComparison.Ordinal) ? "elseif" : m.Value;
        }

        /// <summary>The text of a block after its keyword: the condition or the assignment.</summary>
        private static string AfterKeyword(string content)
        {
            return content.Substring(LeadingKeyword.Match(content).Length).Trim();
        }

        /// <summary>Compiles statements until the end, a line indented no deeper than
        /// <paramref name="indentFloor"/>, or (inside an if) an elseif/else/endif.</summary>
        private void CompileStatements(int indentFloor, bool inIf)
        {
            while (pos < segs.Count)
            {
                Seg s = segs[pos];
                currentLine = s.line;
                if (s.indent <= indentFloor)
                    return;

                switch (s.kind)
                {
                    case SegKind.Text:
                        pos++;
                        Emit(ByteCode.RunLine, Key(s.text, s.lineId));
                        break;
                    case SegKind.Link:
                        pos++;
                        CompileLink(s);
                        break;
                    case SegKind.Shortcut:
                        CompileShortcutGroup(inIf);
                        break;
                    default:
                        string keyword = Keyword(s.text);
                        if (keyword == "elseif" || keyword == "else" || keyword == "endif")
                        {
                            if (inIf)
                                return;
                            throw Error($"<<{keyword}>> without <<if>>.");
                        }

                        pos++;
                        CompileBlock(s, keyword, indentFloor);
                        break;
                }
            }
        }

        private string Key(string text, string lineId)
        {
            if (lineId == null)
                return text;
            strings[lineId] = text;
            return lineId;
        }

        private void CompileBlock(Seg s, string keyword, int indentFloor)
        {
            switch (keyword)
            {
                case "if":
                    CompileIf(s, indentFloor);
                    return;
                case "set":
                    try
                    {
                        ExpressionCompiler.CompileSet(AfterKeyword(s.text), Emit);
                    }
                    catch (YarnException e)
                    {
                        throw Error(e.Message);
                    }
                    return;
                case "stop":
                    Emit(ByteCode.Stop);
                    return;
            }

            Match call = FunctionCallStart.Match(s.text);
            if (call.Success && library != null && library.FunctionExists(call.Groups[1].Value))
            {
                EmitExpression(s.text);
                Emit(ByteCode.Pop);
                return;
            }

            if (s.text.Length == 0)
                throw Error("Empty <<>>.");
            Emit(ByteCode.RunCommand, s.text);
        }

        private void CompileIf(Seg first, int indentFloor)
        {
            string endLabel = NewLabel("endif");
            string condition = AfterKeyword(first.text);
            while (true)
            {
                string next = NewLabel("else");
                EmitExpression(condition);
                Emit(ByteCode.JumpIfFalse, next);
                CompileStatements(indentFloor, true);
                Emit(ByteCode.JumpTo, endLabel);
                Mark(next);

                string keyword = pos < segs.Count && segs[pos].indent > indentFloor ? Keyword(segs[pos].text) : null;
                if (keyword == null || segs[pos].kind != SegKind.Block)
                {
                    currentLine = first.line;
                    throw Error("<<if>> without <<endif>>.");
                }
                Seg s = segs[pos++];
                currentLine = s.line;
                if (keyword == "elseif")
                {
                    condition = AfterKeyword(s.text);
                    continue;
                }

                if (keyword == "else")
                {
                    CompileStatements(indentFloor, true);
                    if (pos >= segs.Count || segs[pos].kind != SegKind.Block || Keyword(segs[pos].text) != "endif")
                        throw Error("<<else>> without <<endif>>.");
                    pos++;
                }

                break;
            }

            Mark(endLabel);
        }

        private void CompileLink(Seg s)
        {
            int bar = s.text.LastIndexOf('|');
            string target = (bar < 0 ? s.text : s.text.Substring(bar + 1)).Trim();
            if (target.Length == 0)
                throw Error("[[...]] names no node.");
            if (bar < 0)
            {
                Emit(ByteCode.RunNode, target);
                return;
            }

            string label = NewLabel("option");
            Emit(ByteCode.AddOption, Key(s.text.Substring(0, bar).Trim(), s.lineId), label);
            links.Add(new KeyValuePair<string, string>(label, target));
        }

        /// <summary>Consecutive "->" lines at one indentation, each with the deeper lines after it.</summary>
        private void CompileShortcutGroup(bool inIf)
        {
            int indent = segs[pos].indent;
            var heads = new List<(Seg head, int bodyStart, int bodyEnd, string label)>();
            int p = pos;
            while (p < segs.Count && segs[p].kind == SegKind.Shortcut && segs[p].indent == indent)
            {
                Seg head = segs[p++];
                int bodyStart = p;
                while (p < segs.Count && segs[p].indent > indent)
                    p++;
                heads.Add((head, bodyStart, p, NewLabel("shortcut")));
            }

            string endLabel = NewLabel("shortcuts_end");
            foreach (var option in heads)
            {
                currentLine = option.head.line;
                string text = option.head.text;
                string condition = null;
                Match m = ShortcutCondition.Match(text);
                if (m.Success)
                {
                    condition = m.Groups[1].Value.Trim();
                    text = text.Remove(m.Index, m.Length);
                }

                text = StripTags(text, out string lineId);
                string skip = NewLabel("skip");
                if (condition != null)
                {
                    EmitExpression(condition);
                    Emit(ByteCode.JumpIfFalse, skip);
                }

                Emit(ByteCode.AddOption, Key(text, lineId), option.label);
                if (condition != null)
                    Mark(skip);
            }

            Emit(ByteCode.ShowOptions, endLabel);
            Emit(ByteCode.Jump);
            foreach (var option in heads)
            {
                Mark(option.label);
                pos = option.bodyStart;
                CompileStatements(indent, inIf);
                if (pos != option.bodyEnd)
                {
                    currentLine = segs[pos].line;
                    throw Error($"Unexpected <<{segs[pos].text}>> in an option's block.");
                }

                Emit(ByteCode.JumpTo, endLabel);
            }

            pos = p;
            Mark(endLabel);
        }

        /// <summary>Offers the [[text|Node]] options when the body ends, then stops; each
        /// option's label leads to its node.</summary>
        private void EmitEnd()
        {
            if (links.Count > 0)
            {
                Emit(ByteCode.ShowOptions);
                Emit(ByteCode.Jump);
            }

            Emit(ByteCode.Stop);
            foreach (KeyValuePair<string, string> link in links)
            {
                Mark(link.Key);
                Emit(ByteCode.RunNode, link.Value);
            }
        }
    }
}
