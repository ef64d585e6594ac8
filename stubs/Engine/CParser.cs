// Part of the IntelliSense engine stand-in: parses C text into what the language service asks
// for: matched brackets, errors, collapsible blocks, declarations, argument hints, quick info
// and go-to.
using System.Collections.Generic;
using System.Linq;
using Dravidor.LanguageServices.Interfaces;
using Microsoft.VisualStudio.TextManager.Interop;

namespace EngineStandIn
{
	public class CToken
	{
		public int Line, Start, End;
		public string Text;
		public UniversalTokenInfo Info;
	}

	public class CDeclaration
	{
		public string Name, DeclaringLine;
		public int Line, Column;
		/// <summary>
		/// Null for a variable.
		/// </summary>
		public List<string> Parameters;
	}

	public class CParser : ParseResult.IGoToHandler, ParseResult.ICodeSuggestionHandler, ParseResult.IDataTipTextHandler
	{
		static readonly HashSet<string> TypeKeywords = new HashSet<string> { "char", "double", "float", "int", "long", "short", "signed", "unsigned", "void", "struct", "union", "enum" };
		const string Opening = "([{", Closing = ")]}";

		public readonly string FileName;
		public readonly string[] Lines;
		public readonly List<CToken> Tokens = new List<CToken>();
		public readonly List<CDeclaration> Declarations = new List<CDeclaration>();
		public readonly List<TextSpanWrapper[]> Braces = new List<TextSpanWrapper[]>();
		public readonly List<ErrorRecord> Errors = new List<ErrorRecord>();
		public readonly List<ParseResult.HiddenRegion> HiddenRegions = new List<ParseResult.HiddenRegion>();

		public CParser(string fileName, string text)
		{
			FileName = fileName;
			Lines = (text ?? "").Replace("\r\n", "\n").Split('\n');
			int state = 0, commentLine = 0, commentCol = 0;
			for (int l = 0; l < Lines.Length; l++)
			{
				int before = state;
				foreach (var t in CTokenizer.Tokenize(Lines[l], ref state))
				{
					var tok = new CToken { Line = l, Start = t.StartIndex, End = t.EndIndex + 1, Text = Lines[l].Substring(t.StartIndex, t.EndIndex + 1 - t.StartIndex), Info = t };
					if (t.Type == TokenTypeWrapper.Comment && before == 0 && state == 1)
					{
						commentLine = l;
						commentCol = t.StartIndex;
					}
					if (t.Type == TokenTypeWrapper.String && (tok.Text.Length < 2 || tok.Text[tok.Text.Length - 1] != tok.Text[0]))
						Error(Span(l, t.StartIndex, l, tok.End), "Unterminated string or character literal");
					if (t.Type != TokenTypeWrapper.Comment && t.Type != TokenTypeWrapper.LineComment)
						Tokens.Add(tok);
					before = state;
				}
			}
			if (state == 1)
				Error(Span(commentLine, commentCol, commentLine, commentCol + 2), "Unterminated comment");
			MatchBrackets();
			FindDeclarations();
		}

		static TextSpanWrapper Span(int l1, int c1, int l2, int c2) => new TextSpanWrapper { iStartLine = l1, iStartIndex = c1, iEndLine = l2, iEndIndex = c2 };
		static TextSpanWrapper Span(CToken t) => Span(t.Line, t.Start, t.Line, t.End);

		void Error(TextSpanWrapper span, string message) => Errors.Add(new ErrorRecord { Severity = SeverityWrapper.Error, Span = span, FileName = FileName, Message = message });

		/// <summary>
		/// Each matched pair is one group of two spans; an unmatched bracket is a group of one and
		/// an error.
		/// </summary>
		void MatchBrackets()
		{
			var open = new Stack<CToken>();
			foreach (var t in Tokens.Where(x => x.Text.Length == 1 && (Opening + Closing).Contains(x.Text)))
			{
				if (Opening.Contains(t.Text))
				{
					open.Push(t);
					continue;
				}
				if (open.Count == 0 || Opening.IndexOf(open.Peek().Text[0]) != Closing.IndexOf(t.Text[0]))
				{
					Braces.Add(new[] { Span(t) });
					Error(Span(t), "Unmatched '" + t.Text + "'");
					continue;
				}
				var o = open.Pop();
				Braces.Add(new[] { Span(o), Span(t) });
				if (o.Text == "{" && o.Line != t.Line)
					HiddenRegions.Add(new ParseResult.HiddenRegion { Span = Span(o.Line, o.Start, t.Line, t.End), Banner = "{...}" });
			}
			foreach (var o in open)
			{
				Braces.Add(new[] { Span(o) });
				Error(Span(o), "'" + o.Text + "' is not closed");
			}
		}

		/// <summary>
		/// A name after a type keyword (and any '*') is declared; followed by '(' it is a
		/// function whose parameters are declared too.
		/// </summary>
		void FindDeclarations()
		{
			for (int i = 0; i < Tokens.Count; i++)
			{
				if (!TypeKeywords.Contains(Tokens[i].Text))
					continue;
				int j = i + 1;
				while (j < Tokens.Count && (Tokens[j].Text == "*" || Tokens[j].Info.Type == TokenTypeWrapper.Keyword))
					j++;
				if (j >= Tokens.Count || Tokens[j].Info.Type != TokenTypeWrapper.Identifier)
					continue;
				var name = Tokens[j];
				var decl = new CDeclaration { Name = name.Text, Line = name.Line, Column = name.Start, DeclaringLine = Lines[name.Line].Trim() };
				if (j + 1 < Tokens.Count && Tokens[j + 1].Text == "(")
				{
					decl.Parameters = new List<string>();
					var current = new List<string>();
					int k = j + 2;
					for (; k < Tokens.Count && Tokens[k].Text != ")"; k++)
						if (Tokens[k].Text == ",")
						{
							decl.Parameters.Add(string.Join(" ", current));
							current.Clear();
						}
						else
							current.Add(Tokens[k].Text);
					if (current.Count > 0 && !(current.Count == 1 && current[0] == "void"))
						decl.Parameters.Add(string.Join(" ", current));
				}
				if (!Declarations.Any(d => d.Name == decl.Name))
					Declarations.Add(decl);
			}
		}

		public CToken TokenAt(int line, int col) => Tokens.FirstOrDefault(t => t.Line == line && t.Start <= col && col < t.End) ?? Tokens.FirstOrDefault(t => t.Line == line && t.End == col);

		CDeclaration DeclarationAt(int line, int col)
		{
			var t = TokenAt(line, col);
			return t == null ? null : Declarations.FirstOrDefault(d => d.Name == t.Text);
		}

		public KeyValuePair<string, TextSpanWrapper> GoTo(ParseResult.GoToKind kind, IVsTextView view, int line, int col)
		{
			var d = DeclarationAt(line, col);
			return d == null ? new KeyValuePair<string, TextSpanWrapper>(null, null) : new KeyValuePair<string, TextSpanWrapper>(FileName, Span(d.Line, d.Column, d.Line, d.Column + d.Name.Length));
		}

		public KeyValuePair<string, TextSpanWrapper> GetDataTipText(IVsTextView view, int line, int col)
		{
			var d = DeclarationAt(line, col);
			var t = TokenAt(line, col);
			return d == null ? new KeyValuePair<string, TextSpanWrapper>(null, null) : new KeyValuePair<string, TextSpanWrapper>(d.DeclaringLine, Span(t));
		}

		public IUniversalDeclarationCollection FindMembers(IVsTextView view, int line, int col, ISourceObject src)
		{
			return new UniversalDeclarationCollection(Declarations.OrderBy(d => d.Name).Select(d => new Declaration { Name = d.Name, Description = d.DeclaringLine, Glyph = d.Parameters == null ? 138 : 72 }).ToList());
		}

		/// <summary>
		/// The call whose '(' is the innermost one open before the position, if it calls a function
		/// declared in the file.
		/// </summary>
		public ParseResult.IArgumentHint ArgumentHint(int line, int col)
		{
			int depth = 0, commas = 0;
			var before = Tokens.Where(t => t.Line < line || (t.Line == line && t.Start < col)).ToList();
			for (int i = before.Count - 1; i > 0; i--)
			{
				var t = before[i].Text;
				if (t == ")")
					depth++;
				else if (t == "(" && depth > 0)
					depth--;
				else if (t == "," && depth == 0)
					commas++;
				else if (t == "(")
				{
					var fn = Declarations.FirstOrDefault(d => d.Name == before[i - 1].Text && d.Parameters != null);
					if (fn == null)
						return null;
					var open = before[i];
					return new Hint
					{
						AvailableMethods = new[] { new UniversalMethod { Name = fn.Name, Description = fn.DeclaringLine, Type = Lines[fn.Line].Trim().Split(' ')[0], Parameters = fn.Parameters.Select(p => new UniversalParameter { Name = p.Split(' ').Last().TrimStart('*'), Display = p }).ToArray() } },
						CurrentArgument = commas,
						CallInfo = new ParseResult.BasicCallInfo { OpeningBracketType = '(', ClosingBracketType = ')', OpeningBracketLocation = new SourceRange(new SourceCoordinates(open.Line, open.Start), new SourceCoordinates(open.Line, open.End)) }
					};
				}
			}
			return null;
		}

		class Hint : ParseResult.IArgumentHint
		{
			public UniversalMethod[] AvailableMethods { get; set; }
			public int CurrentArgument { get; set; }
			public ParseResult.BasicCallInfo CallInfo { get; set; }
			public bool TryFastUpdate(int line, int col, string text) => false;
			public void Dispose() { }
		}
	}
}
