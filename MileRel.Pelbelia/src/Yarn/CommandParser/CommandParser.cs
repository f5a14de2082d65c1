using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Text;

namespace MileRel.Pelbelia.Yarn.CommandParser
{
	public readonly struct CommandArgument
	{
		public readonly string name;
		public readonly string value;

		public CommandArgument(string name, string value)
		{
			this.name = name;
			this.value = value;
		}

		/// <summary>The value; a positional argument is all value.</summary>
		public string Value => value;
		/// <summary>The name in lower case, or for a positional argument its value in lower case.</summary>
		public string FuzzyName() => (string.IsNullOrEmpty(name) ? value : name).ToLowerInvariant();
		public string AsString() => ParamaterParser.AsString(value);
		public int? AsInt() => ParamaterParser.AsInt(value);
		public bool? AsBool() => ParamaterParser.AsBool(value);
		public float? AsFloat() => ParamaterParser.AsFloat(value);
		public UnityEngine.Color? AsColor() => ParamaterParser.AsColor(value);

		public void Deconstruct(out string name, out string value)
		{
			name = this.name;
			value = this.value;
		}

		public override string ToString()
		{
			return $"{nameof(CommandArgument)} {{ name = {name}, value = {value} }}";
		}
	}

	/// <summary>
	/// Parses <see cref="Yarn.Command"/>s to extract the command name and a list of
	/// arguments as <see cref="CommandArgument"/> structs.
	/// <para>
	/// A command in the form <c>command arg1 arg2=value ...</c> will become a
	/// <see cref="CommandArgument"/> list with the following mappings;
	/// <list type="table">
	/// <item>
	/// <description>Argument 1</description>
	/// <description>
	/// <see cref="CommandArgument.name"/> = <see cref="string.Empty"/>,
	/// <see cref="CommandArgument.value"/> = <c>arg1</c>
	/// </description>
	/// </item>
	/// <item>
	/// <description>Argument 2</description>
	/// <description>
	/// <see cref="CommandArgument.name"/> = <c>arg2</c>,
	/// <see cref="CommandArgument.value"/> = <c>value</c>
	/// </description>
	/// </item>
	/// </list>
	/// </para>
	/// <para>
	/// <b>Note</b>: All strings are to be in the form of Yarn string literals.
	/// </para>
	/// </summary>
	public static class CommandParser
	{
		/// <summary>
		/// Parses one command line. The first token is the command name and every following token
		/// is an argument. Throws CommandParserParseCommandException when there is no leading
		/// string literal, and CommandParserParseArgumentsException, carrying the arguments parsed
		/// so far, when a token is malformed or left unconsumed.
		/// </summary>
		public static (string command, List<CommandArgument> arguments) Parse(string text)
		{
			var tokenizer = new Tokenizer(text.AsSpan());
			if (Command(ref tokenizer, out var command))
			{
				var arguments = new List<CommandArgument>();
				while (!tokenizer.Error && Argument(ref tokenizer, out var argument))
				{
					arguments.Add(argument);
				}
				// An Invalid current token means the end of the text was reached. Any other kind
				// here is a stray token, such as an equals sign with nothing before it.
				if (tokenizer.Error || tokenizer.Current.kind != TokenKind.Invalid)
				{
					// Error when parsing the argument list.
					throw new CommandParserParseArgumentsException(text, command.ToString(), arguments);
				}
				else
				{
					return (command.ToString(), arguments);
				}
			}
			else
			{
				// Error when parsing the command.
				throw new CommandParserParseCommandException(text);
			}
		}

		private static bool Command(ref Tokenizer tokenizer, out ReadOnlySpan<char> command)
		{
			command = default;

			if (tokenizer.Current.kind != TokenKind.StringLiteral)
			{
				return false;
			}

			command = tokenizer.Current.stringValue;
			// The command name is read with equals as a delimiter, so "cmd=x" splits into the name
			// "cmd" followed by an equals token.
			tokenizer.MoveNext(true);

			return true;
		}

		private static bool Argument(ref Tokenizer tokenizer, out CommandArgument argument)
		{
			argument = default;

			if (!StringLiteral(ref tokenizer, out var name))
			{
				return false;
			}

			// The tokenizer is copied so the lookahead for "=value" can be dropped if it fails. In
			// that case the original stays positioned just after the name.
			var subTokenizer = tokenizer;
			if (EqualsSign(ref subTokenizer) && StringLiteral(ref subTokenizer, out var value))
			{
				// This argument takes the form <c>name=value</c>.
				tokenizer = subTokenizer;
				argument = new CommandArgument(name.ToString(), value.ToString());
			}
			else
			{
				// This argument takes the form <c>value</c>.
				argument = new CommandArgument(string.Empty, name.ToString());
			}

			return true;
		}

		private static bool StringLiteral(ref Tokenizer tokenizer, out ReadOnlySpan<char> value)
		{
			value = default;

			if (tokenizer.Current.kind != TokenKind.StringLiteral)
			{
				return false;
			}

			value = tokenizer.Current.stringValue;
			tokenizer.MoveNext(true);

			return true;
		}

		private static bool EqualsSign(ref Tokenizer tokenizer)
		{
			if (tokenizer.Current.kind != TokenKind.EqualsSign)
			{
				return false;
			}

			// After the equals sign, '=' is not a delimiter, so in "a=b=c" the value is "b=c".
			tokenizer.MoveNext(false);

			return true;
		}

		/// <summary>
		/// A single-pass lexer over the span. Once Error is set it stops advancing, and Current
		/// stays default, which has kind Invalid.
		/// </summary>
		private ref struct Tokenizer
		{
			public bool Error { get; private set; }
			public Token Current { get; private set; }

			private ReadOnlySpan<char> _text;

			private const int SHORT_UNICODE_ESCAPE_SEQUENCE_LENGTH = 4;
			private const int LONG_UNICODE_ESCAPE_SEQUENCE_LENGTH = 8;
			private const int UNICODE_PLANE_STRIDE = 0x400;
			private const int UNICODE_PLANE01_START = 0x10000;
			private const int UNICODE_PLANE16_END = 0x10FFFF;
			private const int HIGH_SURROGATE_START = 0xD800;
			private const int LOW_SURROGATE_END = 0xDFFF;
			private const int LOW_SURROGATE_START = 0xDC00;

			public Tokenizer(ReadOnlySpan<char> text)
			{
				_text = text;

				Error = false;
				Current = default;

				MoveNext(true);
			}

			public void MoveNext(bool delimitEquals)
			{
				if (Error)
				{
					// We're in an error state. Stop parsing text.
					return;
				}

				// Skip whitespace characters.
				while (_text.Length > 0 && char.IsWhiteSpace(_text[0]))
				{
					Character();
				}

				if (_text.Length > 0)
				{
					if (delimitEquals && _text[0] == '=')
					{
						Current = Token.EqualsSign();
						Character();
					}
					else
					{
						// We expect to be a string literal.
						// A string literal takes 2 general forms:
						// 	- Enclosed in double quotes (")
						// 	- Unenclosed, delimited by whitespace
						var stringValue = new StringBuilder();
						ParseStringLiteral(stringValue, delimitEquals);
						// On error the token is reset to Invalid rather than keeping a partial
						// literal.
						Current = Error ? default : Token.StringLiteral(stringValue.ToString());
					}
				}
				else
				{
					// We're at the end of the text.
					Current = default;
				}
			}

			private void ParseStringLiteral(StringBuilder sb, bool delimitEquals)
			{
				if (_text[0] == '"')
				{
					QuotedString(sb);
				}
				else
				{
					NonWhitespaceString(sb, delimitEquals);
				}
			}

			/// <summary>
			/// An unterminated quote is accepted: the literal simply runs to the end of the text
			/// without setting Error.
			/// </summary>
			private void QuotedString(StringBuilder sb)
			{
				// Consume opening quote.
				Character();
				while (_text.Length > 0)
				{
					var ch = Character();
					if (ch == '\\')
					{
						// Escape sequence.
						ParseEscapeSequence(sb);
					}
					else if (ch == '"')
					{
						// Closing quote.
						break;
					}
					else
					{
						// Emit character.
						sb.Append(ch);
					}
				}
			}

			private void NonWhitespaceString(StringBuilder sb, bool delimitEquals)
			{
				while (_text.Length > 0 && !(delimitEquals && _text[0] == '=') && !char.IsWhiteSpace(_text[0]))
				{
					sb.Append(Character());
				}
			}

			private void ParseEscapeSequence(StringBuilder sb)
			{
				if (_text.Length < 1)
				{
					// We ran out of text while parsing the escape sequence.
					Error = true;
					return;
				}

				switch (_text[0])
				{
					// Unicode escape sequences will be handled in their own function.
					case 'x':
					case 'u':
					case 'U':
					{
						ParseUnicodeEscapeSequence(sb);
						break;
					}

					default:
					{
						// A backslash followed by any character not listed here is an error and is
						// not passed through literally.
						var escapeChar = _text[0] switch
						{
							'"' => '"',
							'\'' => '\'',
							'\\' => '\\',
							'0' => '\0',
							'a' => '\a',
							'b' => '\b',
							'f' => '\f',
							'n' => '\n',
							'r' => '\r',
							't' => '\t',
							'v' => '\v',
							_ => (char?)null,
						};
						if (escapeChar != null)
						{
							Character();
							sb.Append(escapeChar);
						}
						else
						{
							Error = true;
						}
						break;
					}
				}
			}

			private void ParseUnicodeEscapeSequence(StringBuilder sb)
			{
				var type = Character();
				if (type == 'U')
				{
					// The length is checked up front, so the loop below can index _text[0] without
					// running out.
					if (_text.Length < LONG_UNICODE_ESCAPE_SEQUENCE_LENGTH)
					{
						// We ran out of text while parsing the escape sequence.
						Error = true;
						return;
					}
					// "Long" Unicode code point.
					uint codepoint = 0;
					for (int i = 0; i < LONG_UNICODE_ESCAPE_SEQUENCE_LENGTH; ++i)
					{
						if (TryGetHexValue(_text[0], out var hexValue))
						{
							codepoint = (codepoint << 4) + (uint)hexValue;
						}
						else
						{
							Error = true;
							return;
						}
						Character();
					}
					// We can't use .NET's regular Unicode code point APIs here since
					// they interpret code points as <c>char</c>, which are UTF-16.
					// Instead we must segment code points.
					if (IsCodePointSupported(codepoint))
					{
						// Code points above the BMP are split into a UTF-16 surrogate pair. For
						// example, 0x1F600 minus 0x10000 is 0xF600, giving a high surrogate of
						// 0xD800 + 0x3D = 0xD83D and a low surrogate of 0xDC00 + 0x200 = 0xDE00.
						if (codepoint < UNICODE_PLANE01_START)
						{
							sb.Append((char)codepoint);
						}
						else
						{
							uint adjustedCodepoint = codepoint - UNICODE_PLANE01_START;
							sb.Append((char)(adjustedCodepoint / UNICODE_PLANE_STRIDE + HIGH_SURROGATE_START));
							sb.Append((char)(adjustedCodepoint % UNICODE_PLANE_STRIDE + LOW_SURROGATE_START));
						}
					}
					else
					{
						// Code point not supported.
						Error = true;
					}
				}
				else if (type == 'u' && _text.Length < SHORT_UNICODE_ESCAPE_SEQUENCE_LENGTH)
				{
					// We ran out of text while parsing the escape sequence.
					Error = true;
					return;
				}
				else
				{
					// "Short" Unicode code point.
					int result = 0;
					int i = 0;
					for (; i < SHORT_UNICODE_ESCAPE_SEQUENCE_LENGTH; ++i)
					{
						// A \x escape may end the text after fewer than four digits.
						if (_text.Length > 0 && TryGetHexValue(_text[0], out var hexValue))
						{
							result = (result << 4) + hexValue;
						}
						else if (type == 'u')
						{
							Error = true;
							return;
						}
						else
						{
							break;
						}
						Character();
					}
					// When \x is followed by no hex digits at all, the loop runs zero times and a
					// '\0' character is appended.
					sb.Append((char)result);
				}
			}

			private char Character()
			{
				char buff = _text[0];
				_text = _text[1..];
				return buff;
			}

			/// <summary>
			/// Valid scalar values run up to 0x10FFFF and exclude the surrogate range 0xD800 to
			/// 0xDFFF.
			/// </summary>
			private static bool IsCodePointSupported(uint codepoint)
			{
				return (codepoint <= UNICODE_PLANE16_END
					&& !(codepoint >= HIGH_SURROGATE_START && codepoint <= LOW_SURROGATE_END));
			}

			private static bool TryGetHexValue(char ch, out int value)
			{
				if ((ch >= '0' && ch <= '9') || (ch >= 'a' && ch <= 'f') || (ch >= 'A' && ch <= 'F'))
				{
					value = Uri.FromHex(ch);
					return true;
				}

				value = 0;
				return false;
			}
		}

		private readonly struct Token
		{
			public readonly TokenKind kind;
			public readonly string stringValue;

			public static Token EqualsSign() => new Token(TokenKind.EqualsSign, null);

			public static Token StringLiteral(string value) => new Token(TokenKind.StringLiteral, value);

			private Token(TokenKind kind, string stringValue)
			{
				this.kind = kind;
				this.stringValue = stringValue;
			}
		}

		private enum TokenKind
		{
			Invalid = 0,
			EqualsSign,
			StringLiteral,
		}
	}

	public class CommandParserException : Exception
	{
		public string Text { get; }

		private const string DEFAULT_MESSAGE = "Exception occurred when parsing a command.";

		public CommandParserException(string text) : this(text, DEFAULT_MESSAGE)
		{
		}

		public CommandParserException(string text, string message) : base(message)
		{
			Text = text;
		}

		public CommandParserException(string text, string message, Exception innerException) : base(message, innerException)
		{
			Text = text;
		}

		protected CommandParserException(string text, SerializationInfo info, StreamingContext context) : base(info, context)
		{
			Text = text;
		}
	}

	public class CommandParserParseArgumentsException : CommandParserException
	{
		public string Command { get; }
		public IReadOnlyList<CommandArgument> ParsedArguments { get; }

		private const string DEFAULT_MESSAGE = "Cannot parse command arguments.";

		public CommandParserParseArgumentsException(string text, string command, IReadOnlyList<CommandArgument> parsedArguments)
			: this(text, command, parsedArguments, DEFAULT_MESSAGE)
		{
		}

		public CommandParserParseArgumentsException(string text, string command, IReadOnlyList<CommandArgument> parsedArguments, string message)
			: base(text, message)
		{
			Command = command;
			ParsedArguments = parsedArguments;
		}

		public CommandParserParseArgumentsException(string text, string command, IReadOnlyList<CommandArgument> parsedArguments, string message, Exception innerException)
			: base(text, message, innerException)
		{
			Command = command;
			ParsedArguments = parsedArguments;
		}

		protected CommandParserParseArgumentsException(string text, string command, IReadOnlyList<CommandArgument> parsedArguments, SerializationInfo info, StreamingContext context)
			: base(text, info, context)
		{
			Command = command;
			ParsedArguments = parsedArguments;
		}
	}
}
