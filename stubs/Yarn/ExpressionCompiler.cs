// Stand-in replacement of Yarn Spinner's runtime, written for this build: compiles expressions and <<set>>.
namespace Yarn
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Text;

    /// <summary>
    /// Expressions: numbers, "strings" (or 'strings'), true, false, null, $variables (names may
    /// hold dots, as in $holder.name), calls Name(a, b), parentheses, unary - ! not, and the binary
    /// operators from loosest to tightest: or || ; xor ^ ; and && ; == != is eq neq (and a lone =) ;
    /// &lt; &lt;= &gt; &gt;= lt lte gt gte ; + - ; * / %. Operators are emitted as CallFunc of the
    /// operator's symbol ("u-" for negation), which no function name can be.
    /// </summary>
    internal sealed class ExpressionCompiler
    {
        private enum Kind { Number, String, Variable, Identifier, Operator, Open, Close, Comma, True, False, Null, End }

        private struct Token
        {
            public Kind kind;
            public string text;
            public float number;
        }

        private static readonly string[][] Levels =
        {
            new[] { "||" },
            new[] { "^" },
            new[] { "&&" },
            new[] { "==", "!=", "=" },
            new[] { "<", "<=", ">", ">=" },
            new[] { "+", "-" },
            new[] { "*", "/", "%" },
        };

        private static readonly Dictionary<string, string> WordOperators = new Dictionary<string, string>
        {
            { "and", "&&" }, { "or", "||" }, { "xor", "^" }, { "not", "!" }, { "is", "==" }, { "eq", "==" },
            { "neq", "!=" }, { "gt", ">" }, { "lt", "<" }, { "gte", ">=" }, { "lte", "<=" },
        };

        private readonly List<Token> tokens;
        private readonly Action<ByteCode, object, object> emit;
        private int index;

        private ExpressionCompiler(string text, Action<ByteCode, object, object> emit)
        {
            tokens = Tokenize(text ?? "");
            this.emit = emit;
        }

        public static void CompileExpression(string text, Action<ByteCode, object, object> emit)
        {
            var compiler = new ExpressionCompiler(text, emit);
            compiler.ParseLevel(0);
            compiler.Expect(Kind.End, "end of expression");
        }

        /// <summary>"$x to expr", "$x = expr", or "$x += expr" (also -= *= /= %=).</summary>
        public static void CompileSet(string text, Action<ByteCode, object, object> emit)
        {
            var compiler = new ExpressionCompiler(text, emit);
            Token variable = compiler.Expect(Kind.Variable, "a $variable");
            Token op = compiler.Next();
            bool plain = (op.kind == Kind.Identifier && op.text == "to") || (op.kind == Kind.Operator && op.text == "=");
            bool compound = op.kind == Kind.Operator && op.text.Length == 2 && op.text[1] == '=' && "+-*/%".IndexOf(op.text[0]) >= 0;
            if (!plain && !compound)
                throw new YarnException($"Expected 'to' or '=' after {variable.text}, found '{op.text}'.");
            if (compound)
                emit(ByteCode.PushVariable, variable.text, null);
            compiler.ParseLevel(0);
            compiler.Expect(Kind.End, "end of <<set>>");
            if (compound)
                emit(ByteCode.CallFunc, op.text.Substring(0, 1), 2);
            emit(ByteCode.StoreVariable, variable.text, null);
        }

        private Token Peek() => tokens[index];

        private Token Next() => index < tokens.Count - 1 ? tokens[index++] : tokens[index];

        private Token Expect(Kind kind, string what)
        {
            Token t = Next();
            if (t.kind != kind)
                throw new YarnException($"Expected {what}, found '{t.text}'.");
            return t;
        }

        private void ParseLevel(int level)
        {
            if (level == Levels.Length)
            {
                ParseUnary();
                return;
            }

            ParseLevel(level + 1);
            while (Peek().kind == Kind.Operator && Array.IndexOf(Levels[level], Peek().text) >= 0)
            {
                string op = Next().text;
                if (op == "=")
                    op = "==";
                ParseLevel(level + 1);
                emit(ByteCode.CallFunc, op, 2);
            }
        }

        private void ParseUnary()
        {
            Token t = Peek();
            if (t.kind == Kind.Operator && (t.text == "-" || t.text == "!"))
            {
                Next();
                ParseUnary();
                emit(ByteCode.CallFunc, t.text == "-" ? "u-" : "!", 1);
                return;
            }

            ParsePrimary();
        }

        private void ParsePrimary()
        {
            Token t = Next();
            switch (t.kind)
            {
                case Kind.Number: emit(ByteCode.PushNumber, t.number, null); return;
                case Kind.String: emit(ByteCode.PushString, t.text, null); return;
                case Kind.True: emit(ByteCode.PushBool, true, null); return;
                case Kind.False: emit(ByteCode.PushBool, false, null); return;
                case Kind.Null: emit(ByteCode.PushNull, null, null); return;
                case Kind.Variable: emit(ByteCode.PushVariable, t.text, null); return;
                case Kind.Open:
                    ParseLevel(0);
                    Expect(Kind.Close, "')'");
                    return;
                case Kind.Identifier:
                    Expect(Kind.Open, $"'(' after {t.text}");
                    int count = 0;
                    if (Peek().kind != Kind.Close)
                    {
                        do
                        {
                            ParseLevel(0);
                            count++;
                        }
                        while (Peek().kind == Kind.Comma && Next().kind == Kind.Comma);
                    }

                    Expect(Kind.Close, "')' or ','");
                    emit(ByteCode.CallFunc, t.text, count);
                    return;
                default:
                    throw new YarnException(t.kind == Kind.End ? "Expression ends too early." : $"Unexpected '{t.text}'.");
            }
        }

        private static List<Token> Tokenize(string text)
        {
            var list = new List<Token>();
            int i = 0;
            while (i < text.Length)
            {
                char c = text[i];
                if (char.IsWhiteSpace(c))
                {
                    i++;
                    continue;
                }

                int start = i;
                if (char.IsDigit(c) || (c == '.' && i + 1 < text.Length && char.IsDigit(text[i + 1])))
                {
                    while (i < text.Length && (char.IsDigit(text[i]) || text[i] == '.'))
                        i++;
                    string number = text.Substring(start, i - start);
                    if (!float.TryParse(number, NumberStyles.Float, CultureInfo.InvariantCulture, out float value))
                        throw new YarnException($"Bad number '{number}'.");
                    list.Add(new Token { kind = Kind.Number, text = number, number = value });
                }
                else if (c == '"' || c == '\'')
                {
                    list.Add(new Token { kind = Kind.String, text = ReadString(text, ref i) });
                }
                else if (c == '$')
                {
                    i++;
                    while (i < text.Length && (char.IsLetterOrDigit(text[i]) || text[i] == '_' || text[i] == '.'))
                        i++;
                    if (i == start + 1)
                        throw new YarnException("'$' without a variable name.");
                    list.Add(new Token { kind = Kind.Variable, text = text.Substring(start, i - start) });
                }
                else if (char.IsLetter(c) || c == '_')
                {
                    while (i < text.Length && (char.IsLetterOrDigit(text[i]) || text[i] == '_'))
                        i++;
                    string word = text.Substring(start, i - start);
                    string lower = word.ToLowerInvariant();
                    if (lower == "true") list.Add(new Token { kind = Kind.True, text = word });
                    else if (lower == "false") list.Add(new Token { kind = Kind.False, text = word });
                    else if (lower == "null") list.Add(new Token { kind = Kind.Null, text = word });
                    else if (WordOperators.TryGetValue(lower, out string op)) list.Add(new Token { kind = Kind.Operator, text = op });
                    else list.Add(new Token { kind = Kind.Identifier, text = word });
                }
                else if (c == '(' || c == ')' || c == ',')
                {
                    i++;
                    list.Add(new Token { kind = c == '(' ? Kind.Open : c == ')' ? Kind.Close : Kind.Comma, text = c.ToString() });
                }
                else
                {
                    string two = i + 1 < text.Length ? text.Substring(i, 2) : "";
                    switch (two)
                    {
                        case "==": case "!=": case "<=": case ">=": case "&&": case "||":
                        case "+=": case "-=": case "*=": case "/=": case "%=":
                            i += 2;
                            list.Add(new Token { kind = Kind.Operator, text = two });
                            continue;
                    }

                    if ("+-*/%<>!^=".IndexOf(c) < 0)
                        throw new YarnException($"Unexpected character '{c}'.");
                    i++;
                    list.Add(new Token { kind = Kind.Operator, text = c.ToString() });
                }
            }

            list.Add(new Token { kind = Kind.End, text = "end" });
            return list;
        }

        private static string ReadString(string text, ref int i)
        {
            char quote = text[i++];
            var sb = new StringBuilder();
            while (i < text.Length && text[i] != quote)
            {
                char c = text[i++];
                if (c == '\\' && i < text.Length)
                {
                    char e = text[i++];
                    sb.Append(e == 'n' ? '\n' : e == 't' ? '\t' : e);
                }
                else
                {
                    sb.Append(c);
                }
            }

            if (i >= text.Length)
                throw new YarnException("String without its closing quote.");
            i++;
            return sb.ToString();
        }
    }
}
