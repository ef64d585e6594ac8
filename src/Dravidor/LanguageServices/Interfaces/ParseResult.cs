/*
 * Data returned by an engine parse, and wrapper types that keep the engine's interfaces apart from
 * the editor's own types. ParseResult bundles braces, errors, hidden regions and an argument hint.
 * It also carries the handlers that later answer go-to, completion and data-tip requests.
 * SourceCoordinates and SourceRange give positions and half-open ranges that convert to the
 * editor's TextSpan. The enums mirror or extend the editor's trigger, token, severity and
 * parse-reason values, and UniversalDeclarationCollection is a ready-made completion list.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.VisualStudio.Package;
using Microsoft.VisualStudio.TextManager.Interop;

namespace Dravidor.LanguageServices.Interfaces
{
	/// <summary>
	/// What one parse of the engine found; each part is null when the parse did not look for it.
	/// </summary>
	public class ParseResult
	{
		public enum GoToKind
		{
			None,
			Declaration,
			Definition,
			References
		}

		public interface IArgumentHint : IDisposable
		{
			bool TryFastUpdate(int line, int col, string text);
			UniversalMethod[] AvailableMethods { get; }
			int CurrentArgument { get; }
			BasicCallInfo CallInfo { get; }
		}

		public class BasicCallInfo
		{
			/// <summary>
			/// 0 when the call has no bracket of its own.
			/// </summary>
			public char OpeningBracketType, ClosingBracketType;
			public SourceRange OpeningBracketLocation;
		}

		public class HiddenRegion
		{
			public bool DefaultCollapsed;
			public string Banner;
			/// <summary>
			/// The span uses TextSpanWrapper, the same four positions the editor's TextSpan
			/// carries, held in properties.
			/// </summary>
			public TextSpanWrapper Span;
		}

		public interface IGoToHandler
		{
			/// <summary>
			/// The answer pairs a file name with the span to go to in that file.
			/// </summary>
			KeyValuePair<string, TextSpanWrapper> GoTo(GoToKind kind, IVsTextView view, int line, int col);
		}

		public interface ICodeSuggestionHandler
		{
			IUniversalDeclarationCollection FindMembers(IVsTextView view, int line, int col, ISourceObject src);
		}

		public interface IDataTipTextHandler
		{
			KeyValuePair<string, TextSpanWrapper> GetDataTipText(IVsTextView view, int line, int col);
		}

		public IArgumentHint ArgumentHint;
		/// <summary>
		/// Each array holds the spans of one matching group, such as an opening brace and its
		/// closing brace.
		/// </summary>
		public IEnumerable<TextSpanWrapper[]> Braces;
		public ErrorRecord[] Errors;
		public List<HiddenRegion> HiddenRegions;
		public IGoToHandler GoTo;
		public ICodeSuggestionHandler CodeSuggestion;
		public IDataTipTextHandler DataTipText;
	}

	public class ErrorRecord
	{
		public SeverityWrapper Severity;
		public TextSpanWrapper Span;
		public string FileName;
		public string Message;
	}

	/// <summary>
	/// The names follow the editor's TextSpan fields, so values can be copied between the two by
	/// field name.
	/// </summary>
	public class TextSpanWrapper
	{
		public int iStartLine { get; set; }
		public int iStartIndex { get; set; }
		public int iEndLine { get; set; }
		public int iEndIndex { get; set; }
	}

	public struct SourceCoordinates
	{
		public int Line;
		public int CharOffset;

		public SourceCoordinates(int line, int charOffset)
		{
			Line = line;
			CharOffset = charOffset;
		}

		/// <summary>
		/// Equality compares both parts. The hash is Line * 65599 + CharOffset, so (1,0) hashes to
		/// 65599, the same as (0,65599), which is allowed for a hash.
		/// </summary>
		public static bool operator ==(SourceCoordinates a, SourceCoordinates b) => a.Line == b.Line && a.CharOffset == b.CharOffset;
		public static bool operator !=(SourceCoordinates a, SourceCoordinates b) => !(a == b);
		/// <summary>
		/// The type test fails for null or any other type, so Equals returns false there instead of
		/// throwing.
		/// </summary>
		public override bool Equals(object obj) => obj is SourceCoordinates c && c == this;
		public override int GetHashCode() => Line * 65599 + CharOffset;
	}

	/// <summary>
	/// A range of text from Start up to End, End excluded; a negative line marks an invalid range.
	/// </summary>
	public class SourceRange
	{
		public SourceCoordinates Start, End;

		public SourceRange(SourceCoordinates start, SourceCoordinates end)
		{
			Start = start;
			End = end;
		}

		/// <summary>
		/// Only the lines decide validity; a negative line at either end makes the range invalid.
		/// </summary>
		public bool IsValid => Start.Line >= 0 && End.Line >= 0;

		/// <summary>
		/// Start is inside and End is outside. For Start (2,4) and End (3,0), the points (2,4) and
		/// (2,99) are contained, while (3,0) and (1,10) are not.
		/// </summary>
		public bool Contains(SourceCoordinates c)
		{
			if (c.Line < Start.Line || (c.Line == Start.Line && c.CharOffset < Start.CharOffset))
				return false;
			return c.Line < End.Line || (c.Line == End.Line && c.CharOffset < End.CharOffset);
		}

		/// <summary>
		/// The four values are copied across as they are, so an invalid range gives a TextSpan with
		/// negative lines.
		/// </summary>
		public TextSpan ToTextSpan() => new TextSpan { iStartLine = Start.Line, iStartIndex = Start.CharOffset, iEndLine = End.Line, iEndIndex = End.CharOffset };
	}

	/// <summary>
	/// Each trigger is its own bit, so triggers combine; MatchBraces | MethodTip is 6.
	/// </summary>
	[Flags]
	public enum TokenTriggersWrapper
	{
		None = 0,
		MemberSelect = 1,
		MatchBraces = 2,
		MethodTip = 4,
		ParameterStart = 8,
		ParameterNext = 16,
		ParameterEnd = 32,
		Parameter = 64
	}

	public enum TokenTypeWrapper
	{
		Unknown,
		Text,
		Keyword,
		Identifier,
		String,
		Literal,
		Operator,
		Delimiter,
		WhiteSpace,
		LineComment,
		Comment
	}

	/// <summary>
	/// Shares its values with the editor's Severity where the names are the same.
	/// </summary>
	public enum SeverityWrapper
	{
		Hint = (int)Severity.Hint,
		Warning = (int)Severity.Warning,
		Error = (int)Severity.Error,
		Fatal = (int)Severity.Fatal,
		/// <summary>
		/// Note and Suggestion take the two values after Fatal, past the names shared with the
		/// editor.
		/// </summary>
		Note,
		Suggestion
	}

	/// <summary>
	/// Mirrors the editor's ParseReason value for value.
	/// </summary>
	public enum ParseReasonWrapper
	{
		None = ParseReason.None,
		MemberSelect = ParseReason.MemberSelect,
		HighlightBraces = ParseReason.HighlightBraces,
		MemberSelectAndHighlightBraces = ParseReason.MemberSelectAndHighlightBraces,
		MatchBraces = ParseReason.MatchBraces,
		Check = ParseReason.Check,
		CompleteWord = ParseReason.CompleteWord,
		DisplayMemberList = ParseReason.DisplayMemberList,
		QuickInfo = ParseReason.QuickInfo,
		MethodTip = ParseReason.MethodTip,
		Autos = ParseReason.Autos,
		CodeSpan = ParseReason.CodeSpan,
		Goto = ParseReason.Goto
	}

	public class UniversalTokenInfo
	{
		public uint Color { get; set; }
		/// <summary>
		/// StartIndex and the inclusive EndIndex give a length of EndIndex + 1 - StartIndex. "int"
		/// at the start of a line has 0 and 2, which is length 3.
		/// </summary>
		public int StartIndex { get; set; }
		/// <summary>
		/// Inclusive.
		/// </summary>
		public int EndIndex { get; set; }
		public int InternalTokenType { get; set; }
		public TokenTriggersWrapper Trigger { get; set; }
		public TokenTypeWrapper Type { get; set; }
	}

	/// <summary>
	/// One overload an argument hint can show, with its parameters in order.
	/// </summary>
	public class UniversalMethod
	{
		public string Name, Description, Type;
		public UniversalParameter[] Parameters;
	}

	public class UniversalParameter
	{
		public string Name, Display, Description;
	}

	public class Declaration
	{
		public string Name, DisplayText, Description;
		public int Glyph;
	}

	/// <summary>
	/// A fixed list of declarations; matching and commit characters are left to the editor's rules.
	/// </summary>
	public class UniversalDeclarationCollection : IUniversalDeclarationCollection
	{
		/// <summary>
		/// The list is kept by reference and not copied, so later changes to it show through Count
		/// and the getters.
		/// </summary>
		readonly List<Declaration> _Declarations;

		public UniversalDeclarationCollection(List<Declaration> declarations)
		{
			_Declarations = declarations;
		}

		public int Count => _Declarations.Count;
		public string GetName(int index) => _Declarations[index].Name;
		public int GetGlyph(int index) => _Declarations[index].Glyph;
		/// <summary>
		/// A null DisplayText falls back to Name; an empty one is shown as empty.
		/// </summary>
		public string GetDisplayText(int index) => _Declarations[index].DisplayText ?? _Declarations[index].Name;
		public string GetDescription(int index) => _Declarations[index].Description;

		/// <summary>
		/// It always reports no match at index 0, which leaves the selected item to the editor.
		/// </summary>
		public bool TryGetBestMatch(string textSoFar, out int index, out bool uniqueMatch)
		{
			index = 0;
			uniqueMatch = false;
			return false;
		}

		/// <summary>
		/// It returns null for every character, so each commit is decided by the editor's rules.
		/// </summary>
		public bool? IsCommitChar(string textSoFar, int selected, char ch) => null;
		public void OnCompletionSessionStarting(IVsTextView view) { }
		public bool SupportsCustomCompletionPresenter => false;
		public ICustomSuggestionListPresenter ShowCustomCompletionPresenter(IVsTextView view, IVsCompletionSet completionSet, Point location, int lineHeight, ImageList imageList, bool completeWord) => null;

		/// <summary>
		/// It always declines, leaving completeWord null, so the editor completes the word itself.
		/// </summary>
		public bool PerformCustomFinalCommit(IVsTextView view, string textSoFar, int index, int selected, char commitChar, out string completeWord)
		{
			completeWord = null;
			return false;
		}

		/// <summary>
		/// Nothing is released here; the declarations list stays with whoever passed it in.
		/// </summary>
		public void Dispose() { }
	}
}
