/*
 * Contracts for the engine's work on each open file and for what the engine can read of the
 * editor's text. ISourceFileBackend hears one file's events (edits, typing, caret moves, saves,
 * activation). It also answers that file's commands (commenting, reformatting, indentation,
 * clipboard, hooked and extension commands), reading the text through ISourceObject.
 * IParseRequestWrapper is what a parse receives: file, text, position, reason and backend.
 * IUniversalDeclarationCollection is the list a completion session shows, with hooks for matching,
 * commit characters and a custom presenter.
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
	/// These are editor commands the backend may take over. IsHookedCommandEnabled decides whether
	/// it does, and ExecuteHookedCommand runs the command with the code map provider passed along.
	/// </summary>
	public enum HookedVSCommand
	{
		InvokeHelp,
		Reformat,
		DisplayCodeMap
	}

	/// <summary>
	/// The engine's side of one open file: it hears the editor's events and answers its commands.
	/// </summary>
	public interface ISourceFileBackend : IDisposable
	{
		object SmartTagManager { get; }
		bool BraceMatchingYieldsLocalReferences { get; }
		Guid ExtensionCommandGuid { get; }
		Guid LanguageServiceForCodeSnippets { get; }

		/// <summary>
		/// span is passed by reference, so the backend can change it.
		/// </summary>
		bool CommentOrUncommentSpan(ISourceObject src, ref TextSpan span, bool comment);
		/// <summary>
		/// The edits come back as span-to-text pairs and are not applied here;
		/// ISourceObject.CommitChangeList takes pairs of the same shape together with a view.
		/// </summary>
		IEnumerable<KeyValuePair<TextSpan, string>> ReformatSpan(IVsTextView view, ISourceObject src, TextSpan span, bool afterPasteOrSnippet);
		string ComputeIndentationForNewLine(IVsTextView view, ISourceObject src, int line, int indentSize, bool insertTabs, out string smartIndentAfterNewLine);
		/// <summary>
		/// A SourceRange with a negative line marks that no expression was found.
		/// </summary>
		SourceRange GetExpressionSpan(IVsTextView view, ISourceObject src, SourceCoordinates coords);

		void OnAuthoringSinkCreating(ParseReason reason, int changeCount, int line, int col, ISourceObject src);
		/// <summary>
		/// The change is given as its start, its end before the edit and its end after the edit.
		/// </summary>
		void OnSourceModified(ISourceObject src, SourceCoordinates start, SourceCoordinates oldEnd, SourceCoordinates newEnd, bool lastInBatch);
		void OnCharacterTyped(IVsTextView view, char ch, ISourceObject src);
		void OnCaretMoved(IVsTextView view, ISourceObject src, SourceCoordinates coords);
		void OnTextViewFocused(IVsTextView view);
		/// <summary>
		/// handled is passed by reference, so the backend can mark the character as dealt with.
		/// </summary>
		void OnCharacterTyping(IVsTextView view, char ch, ISourceObject src, ref bool handled);
		void OnCaretLineChanged(IVsTextView view, ISourceObject src, int line, int col);
		/// <summary>
		/// Both results are out parameters, so every implementation must assign them.
		/// </summary>
		void OnSourceSaved(out bool reparse);
		void OnSourceFileActivated(out bool needsReload);
		void OnCodeWindowAttached(IVsCodeWindow window, bool attached);

		/// <summary>
		/// doPaste is handed in so the backend can run the editor's paste while it cycles the
		/// clipboard ring.
		/// </summary>
		bool CycleClipboardRing(IVsTextView view, ISourceObject src, Action doPaste);
		bool IsHookedCommandEnabled(HookedVSCommand cmd, IVsTextView view, ISourceObject src);
		int QueryExtensionCommandStatus(IVsTextView view, ISourceObject src, uint cmdId);
		void ExecuteHookedCommand(HookedVSCommand cmd, IVsTextView view, ISourceObject src, ICodeMapProvider codeMapProvider);
		int ExecExtensionCommand(IVsTextView view, ISourceObject src, uint cmdId, uint execOpt, IntPtr pvaIn, IntPtr pvaOut);
		/// <summary>
		/// The cookie set here is passed back to OnAfterCopyToClipboard, so a backend can carry its
		/// own state across one copy.
		/// </summary>
		void OnBeforeCopyToClipboard(IVsTextView view, ISourceObject src, out object cookie);
		void OnAfterCopyToClipboard(IVsTextView view, ISourceObject src, object cookie);

		UniversalTokenInfo GetLastImmediateWindowToken(IVsTextLines buffer, string lineText);
		string[] GetProximityExpressions(IVsTextLines buffer, ISourceObject src, int line, int col, int cLines);
	}

	/// <summary>
	/// The editor's text of one file, as the engine reads it.
	/// </summary>
	public interface ISourceObject
	{
		UniversalTokenInfo GetTokenInfo(int line, int col);
		string GetText();
		string GetLine(int line);
		string GetText(int startLine, int startCol, int endLine, int endCol);
		IVsTextLines GetTextLines();
		int ChangeCount { get; }
		int GetLineCount();
		string GetNewLine(int lineNumber);
		/// <summary>
		/// This is the colour state at the start of a line, the value a tokenizer's ref state
		/// begins that line with.
		/// </summary>
		int GetColorStateAtStartOfLine(int line);
		void SetPendingExpansion(object vsExpansion, TextSpan span);
		void CommitChangeList(IEnumerable<KeyValuePair<TextSpan, string>> changes, IVsTextView view);
		bool DoHandleSmartIndent(IVsTextView view);
		TextLineChange[] LastLineChange { get; }
		/// <summary>
		/// Lets a backend let go of what it holds for this text once the editor disposes of it.
		/// </summary>
		event EventHandler Disposed;
	}

	public interface IUniversalSmartTagBackend
	{
		void AttachProvider(object smartTagManager);
		void DetachProvider();
	}

	public interface IUniversalSmartTagBackendClient
	{
		void OnBackendAvailable(IUniversalSmartTagBackend backend);
	}

	public interface IParseRequestWrapper
	{
		string FileName { get; }
		string Text { get; }
		int Line { get; }
		int Col { get; }
		TextSpanWrapper ImmediateModeOriginalSpan { get; }
		string ImmediateModeOriginalFile { get; }
		bool IsStartOfWord { get; }
		ISourceFileBackend Extension { get; }
		IVsTextView TextView { get; }
		ParseReasonWrapper Reason { get; }
		UniversalTokenInfo TokenInfo { get; }
		/// <summary>
		/// Changes the request's column and timestamp; the new timestamp is read back through
		/// Timestamp.
		/// </summary>
		void AdjustColumnAndTimestamp(int col);
		int Timestamp { get; }
		ISourceObject Source { get; }
		ParseResult.GoToKind GoToCommandKind { get; }
		bool IsImmediateWindow { get; }
	}

	public interface IAdvancedCompletionSet
	{
		void OnAutoCommittedDuringInit();
		bool IsCommittedUsingCustomCommit { get; }
	}

	public interface ICustomSuggestionListPresenter : IDisposable
	{
	}

	public interface IUniversalDeclarationCollection : IDisposable
	{
		int Count { get; }
		string GetName(int index);
		int GetGlyph(int index);
		string GetDisplayText(int index);
		string GetDescription(int index);
		/// <summary>
		/// Returning false leaves the choice of item to the editor, as
		/// UniversalDeclarationCollection does.
		/// </summary>
		bool TryGetBestMatch(string textSoFar, out int index, out bool uniqueMatch);
		/// <summary>
		/// There are three answers: true commits on ch, false does not, and null leaves the
		/// decision to the editor's rules.
		/// </summary>
		bool? IsCommitChar(string textSoFar, int selected, char ch);
		void OnCompletionSessionStarting(IVsTextView view);
		bool SupportsCustomCompletionPresenter { get; }
		/// <summary>
		/// The presenter returned is disposable, so its lifetime ends with Dispose.
		/// </summary>
		ICustomSuggestionListPresenter ShowCustomCompletionPresenter(IVsTextView view, IVsCompletionSet completionSet, Point location, int lineHeight, ImageList imageList, bool completeWord);
		/// <summary>
		/// completeWord carries the final text. A false result means no custom commit was made, as
		/// in UniversalDeclarationCollection.
		/// </summary>
		bool PerformCustomFinalCommit(IVsTextView view, string textSoFar, int index, int selected, char commitChar, out string completeWord);
	}
}
