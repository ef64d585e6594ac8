// Part of the IntelliSense engine stand-in: a C tokenizer. State 1 means the line starts inside
// a block comment.
using System;
using System.Collections.Generic;
using Dravidor.LanguageServices.Interfaces;
using Microsoft.VisualStudio.TextManager.Interop;

namespace EngineStandIn
{
	public class CTokenizer : IUniversalTokenizer
	{
		/// <summary>
		/// Colours: 1-based indexes into CLanguage.ColorableItems; 0 is plain text.
		/// </summary>
		public const uint Text = 0, Keyword = 1, Comment = 2, Identifier = 3, String = 4, Number = 5;

		public static readonly HashSet<string> Keywords = new HashSet<string>
		{
			"auto", "break", "case", "char", "const", "continue", "default", "do", "double", "else", "enum", "extern",
			"float", "for", "goto", "if", "int", "long", "register", "return", "short", "signed", "sizeof", "static",
			"struct", "switch", "typedef", "union", "unsigned", "void", "volatile", "while"
		};

		public IEnumerable<UniversalTokenInfo> TokenizeLine(IVsTextLines buffer, string line, ref int state, ISourceFileBackend backend)
		{
			CheckBackend(backend);
			return Tokenize(line ?? "", ref state);
		}

		/// <summary>
		/// A backend the language service has disposed no longer stands for an open file.
		/// </summary>
		protected static void CheckBackend(ISourceFileBackend backend)
		{
			if ((backend as CBackend)?.Disposed == true)
				throw new ObjectDisposedException(((CBackend)backend).FilePath);
		}

		public static List<UniversalTokenInfo> Tokenize(string line, ref int state)
		{
			var result = new List<UniversalTokenInfo>();
			int i = 0;
			while (i < line.Length)
			{
				int start = i;
				char c = line[i];
				var tok = new UniversalTokenInfo { StartIndex = i, Type = TokenTypeWrapper.Operator, Color = Text };
				if (state == 1 || (c == '/' && At(line, i + 1) == '*'))
				{
					int end = line.IndexOf("*/", state == 1 ? i : i + 2);
					state = end < 0 ? 1 : 0;
					i = end < 0 ? line.Length : end + 2;
					tok.Type = TokenTypeWrapper.Comment;
					tok.Color = Comment;
				}
				else if (c == '/' && At(line, i + 1) == '/')
				{
					i = line.Length;
					tok.Type = TokenTypeWrapper.LineComment;
					tok.Color = Comment;
				}
				else if (char.IsWhiteSpace(c))
				{
					while (i < line.Length && char.IsWhiteSpace(line[i]))
						i++;
					continue;
				}
				else if (char.IsLetter(c) || c == '_')
				{
					while (i < line.Length && (char.IsLetterOrDigit(line[i]) || line[i] == '_'))
						i++;
					bool keyword = Keywords.Contains(line.Substring(start, i - start));
					tok.Type = keyword ? TokenTypeWrapper.Keyword : TokenTypeWrapper.Identifier;
					tok.Color = keyword ? Keyword : Identifier;
				}
				else if (char.IsDigit(c))
				{
					while (i < line.Length && (char.IsLetterOrDigit(line[i]) || line[i] == '.'))
						i++;
					tok.Type = TokenTypeWrapper.Literal;
					tok.Color = Number;
				}
				else if (c == '"' || c == '\'')
				{
					i = StringEnd(line, i);
					tok.Type = TokenTypeWrapper.String;
					tok.Color = String;
				}
				else
				{
					i++;
					if (c == '-' && At(line, i) == '>')
						i++;
					tok.Trigger = Triggers(line.Substring(start, i - start));
					if ("(){}[];,".IndexOf(c) >= 0)
						tok.Type = TokenTypeWrapper.Delimiter;
				}
				tok.EndIndex = i - 1;
				result.Add(tok);
			}
			return result;
		}

		static char At(string s, int i) => i < s.Length ? s[i] : '\0';

		/// <summary>
		/// The index after the closing quote, or the line's length when the literal is not closed.
		/// </summary>
		public static int StringEnd(string line, int i)
		{
			char quote = line[i++];
			while (i < line.Length && line[i] != quote)
				i += line[i] == '\\' ? 2 : 1;
			return i < line.Length ? i + 1 : line.Length;
		}

		static TokenTriggersWrapper Triggers(string op)
		{
			switch (op)
			{
				case ".":
				case "->":
					return TokenTriggersWrapper.MemberSelect;
				case "(":
					return TokenTriggersWrapper.ParameterStart | TokenTriggersWrapper.MatchBraces;
				case ",":
					return TokenTriggersWrapper.ParameterNext;
				case ")":
					return TokenTriggersWrapper.ParameterEnd | TokenTriggersWrapper.MatchBraces;
				case "{":
				case "}":
				case "[":
				case "]":
					return TokenTriggersWrapper.MatchBraces;
			}
			return TokenTriggersWrapper.None;
		}
	}

	/// <summary>
	/// The same tokenizer through the extended interface, which also gets the line number.
	/// </summary>
	public class CTokenizerEx : CTokenizer, IUniversalTokenizerEx
	{
		public IEnumerable<UniversalTokenInfo> TokenizeLineEx(IVsTextLines buffer, int line, string text, ref int state, ISourceFileBackend backend)
		{
			CheckBackend(backend);
			return Tokenize(text ?? "", ref state);
		}
	}
}
