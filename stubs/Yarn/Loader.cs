// Stand-in replacement of Yarn Spinner's runtime, written for this build: turns script text into a Program.
namespace Yarn
{
    using System;
    using System.Collections.Generic;
    using System.Text.Json;
    using Yarn.Unity;

    /// <summary>
    /// Compiles script text. It keeps no state between calls, so several threads may load at once
    /// with one Loader and one Library (as long as nobody registers functions meanwhile).
    /// </summary>
    public class Loader
    {
        /// <summary>
        /// Compiles <paramref name="text"/> in the given <paramref name="format"/>. The library
        /// decides which <c>&lt;&lt;Name(...)&gt;&gt;</c> blocks are function calls rather than
        /// commands. With <paramref name="onlyConsiderNode"/> set only that node is kept; a
        /// SingleNodeText node is named <paramref name="fileName"/>. The included program's nodes
        /// are merged in. Throws YarnException on a script error.
        /// showTokens, showParseTree and experimentalMode change nothing here.
        /// </summary>
        public Program Load(string text, Library library, string fileName, Program includeProgram,
            bool showTokens, bool showParseTree, string onlyConsiderNode, NodeFormat format,
            bool experimentalMode = false)
        {
            fileName = fileName ?? "<input>";
            var program = new Program();
            foreach (var (title, body, firstLine) in SplitNodes(text ?? "", fileName, format))
            {
                if (onlyConsiderNode != null && title != onlyConsiderNode)
                    continue;
                if (program.nodes.ContainsKey(title))
                    throw new YarnException($"{fileName}: node {title} is declared twice.");
                string[] lines = body.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
                program.nodes.Add(title, ScriptCompiler.CompileNode(title, lines, firstLine, library, fileName, program.strings));
            }

            if (includeProgram != null)
                program.Include(includeProgram);
            return program;
        }

        private static IEnumerable<(string title, string body, int firstLine)> SplitNodes(string text, string fileName, NodeFormat format)
        {
            switch (format)
            {
                case NodeFormat.SingleNodeText:
                    return new[] { (fileName, text, 1) };
                case NodeFormat.JSON:
                    return SplitJson(text, fileName);
                default:
                    return SplitText(text, fileName);
            }
        }

        /// <summary>[{"title": "...", "body": "..."}, ...]; other fields are ignored.</summary>
        private static List<(string, string, int)> SplitJson(string text, string fileName)
        {
            var nodes = new List<(string, string, int)>();
            try
            {
                using (JsonDocument document = JsonDocument.Parse(text))
                {
                    foreach (JsonElement element in document.RootElement.EnumerateArray())
                    {
                        string title = element.TryGetProperty("title", out JsonElement t) ? t.GetString() : null;
                        string body = element.TryGetProperty("body", out JsonElement b) ? b.GetString() : "";
                        if (string.IsNullOrWhiteSpace(title))
                            throw new YarnException($"{fileName}: a node has no title.");
                        nodes.Add((title.Trim(), body ?? "", 1));
                    }
                }
            }
            catch (Exception e) when (e is JsonException || e is InvalidOperationException && !(e is YarnException))
            {
                throw new YarnException($"{fileName}: not a JSON list of nodes: {e.Message}");
            }

            return nodes;
        }

        /// <summary>Headers ("title: Name", others ignored), a "---" line, the body, a "===" line.</summary>
        private static List<(string, string, int)> SplitText(string text, string fileName)
        {
            var nodes = new List<(string, string, int)>();
            string[] lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            string title = null;
            List<string> body = null;
            int bodyStart = 0;
            for (int i = 0; i < lines.Length; i++)
            {
                string trimmed = lines[i].Trim().TrimStart('\uFEFF');
                if (body == null)
                {
                    if (trimmed == "---")
                    {
                        if (string.IsNullOrEmpty(title))
                            throw new YarnException($"{fileName}, line {i + 1}: a node has no title.");
                        body = new List<string>();
                        bodyStart = i + 2;
                    }
                    else if (trimmed.StartsWith("title:", StringComparison.OrdinalIgnoreCase))
                    {
                        title = trimmed.Substring(6).Trim();
                    }
                }
                else if (trimmed == "===")
                {
                    nodes.Add((title, string.Join("\n", body), bodyStart));
                    title = null;
                    body = null;
                }
                else
                {
                    body.Add(lines[i]);
                }
            }

            if (body != null)
                nodes.Add((title, string.Join("\n", body), bodyStart));
            return nodes;
        }
    }
}
