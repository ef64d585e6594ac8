// Part of the IntelliSense engine stand-in: the engine's language service for C, which the
// engine hands to the language-service factory, and its per-file backend.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Dravidor.LanguageServices.Interfaces;
using Microsoft.VisualStudio.Package;
using Microsoft.VisualStudio.TextManager.Interop;

namespace EngineStandIn
{
	[Guid("5B7A3C1E-2F1D-4C47-9D0E-3A6B8F4E2C10")]
	public class CLanguage : ILanguageService, IUniversalParser
	{
		public ILanguageServiceWrapper Wrapper;
		public readonly List<string> Log = new List<string>();
		public readonly List<CBackend> Backends = new List<CBackend>();
		/// <summary>
		/// Whether GetTokenizer hands out the extended tokenizer.
		/// </summary>
		public bool Extended;
		public bool Disposed;

		public string Name => "C";
		public IUniversalParser Parser => this;
		public UniversalColorableItem[] ColorableItems { get; set; } =
		{
			new UniversalColorableItem { Name = "C Keyword", DisplayName = "Keyword", ForeColor = COLORINDEX.CI_BLUE, BackColor = COLORINDEX.CI_USERTEXT_BK, ThemeColor = "Keyword" },
			new UniversalColorableItem { Name = "C Comment", DisplayName = "Comment", ForeColor = COLORINDEX.CI_DARKGREEN, BackColor = COLORINDEX.CI_USERTEXT_BK, ThemeColor = "Comment", BackupThemeColor = "Plain Text" },
			new UniversalColorableItem { Name = "C Identifier", DisplayName = "Identifier", ForeColor = COLORINDEX.CI_SYSPLAINTEXT_FG, BackColor = COLORINDEX.CI_USERTEXT_BK },
			new UniversalColorableItem { Name = "C String", DisplayName = "String", ForeColor = COLORINDEX.CI_MAROON, BackColor = COLORINDEX.CI_USERTEXT_BK },
			new UniversalColorableItem { Name = "C Number", DisplayName = "Number", ForeColor = COLORINDEX.CI_DARKBLUE, BackColor = COLORINDEX.CI_USERTEXT_BK },
		};
		public IErrorImageListProvider ImageListProvider => null;
		public string FormatFilterList => "C files (*.c;*.h)|*.c;*.h";
		public bool SupportAutoBracesAroundSelection => true;
		public bool SupportsExtendedCompletionInterfaces => false;
		public UniversalCommenter Commenter => new UniversalCommenter { BlockStart = "/*", BlockEnd = "*/", LineStart = "//", UseLineComments = true };

		public void OnWrapperAttached(ILanguageServiceWrapper wrapper) => Wrapper = wrapper;
		public void LogEvent(string text) => Log.Add(text);
		public IUniversalTokenizer GetTokenizer() => Extended ? new CTokenizerEx() : new CTokenizer();
		public void InsertCustomIconsToServiceImageList(ImageList list) { }
		public void Dispose() => Disposed = true;

		public ISourceFileBackend CreateSourceFileExtension(string filePath)
		{
			var backend = new CBackend(filePath);
			Backends.Add(backend);
			return backend;
		}

		public ParseResult ParseSource(IParseRequestWrapper request, bool braceMatching, bool hiddenRegions)
		{
			var parser = new CParser(request.FileName, request.Text);
			return new ParseResult
			{
				Braces = braceMatching ? parser.Braces : null,
				Errors = parser.Errors.ToArray(),
				HiddenRegions = hiddenRegions ? parser.HiddenRegions : null,
				GoTo = parser,
				CodeSuggestion = parser,
				DataTipText = parser,
				ArgumentHint = request.Reason == ParseReasonWrapper.MethodTip ? parser.ArgumentHint(request.Line, request.Col) : null,
			};
		}
	}

	/// <summary>
	/// One open file as the engine sees it; it counts saves and takes no editing commands.
	/// </summary>
	public class CBackend : ISourceFileBackend
	{
		public readonly string FilePath;
		public int Saves;
		public bool Disposed;

		public CBackend(string filePath)
		{
			FilePath = filePath;
		}

		public object SmartTagManager => null;
		public bool BraceMatchingYieldsLocalReferences => false;
		public Guid ExtensionCommandGuid => Guid.Empty;
		public Guid LanguageServiceForCodeSnippets => typeof(CLanguage).GUID;

		public void OnSourceSaved(out bool reparse)
		{
			Saves++;
			reparse = true;
		}

		public void OnSourceFileActivated(out bool needsReload) => needsReload = false;

		public UniversalTokenInfo GetLastImmediateWindowToken(IVsTextLines buffer, string lineText)
		{
			int state = 0;
			return CTokenizer.Tokenize(lineText ?? "", ref state).LastOrDefault() ?? new UniversalTokenInfo();
		}

		/// <summary>
		/// The names used on the lines from line on, first seen first.
		/// </summary>
		public string[] GetProximityExpressions(IVsTextLines buffer, ISourceObject src, int line, int col, int cLines)
		{
			var names = new List<string>();
			for (int l = line; l < Math.Min(line + Math.Max(cLines, 1), src.GetLineCount()); l++)
			{
				int state = 0;
				var text = src.GetLine(l);
				names.AddRange(CTokenizer.Tokenize(text, ref state).Where(t => t.Type == TokenTypeWrapper.Identifier).Select(t => text.Substring(t.StartIndex, t.EndIndex + 1 - t.StartIndex)));
			}
			return names.Distinct().ToArray();
		}

		public void Dispose() => Disposed = true;

		public bool CommentOrUncommentSpan(ISourceObject src, ref TextSpan span, bool comment) => false;
		public IEnumerable<KeyValuePair<TextSpan, string>> ReformatSpan(IVsTextView view, ISourceObject src, TextSpan span, bool afterPasteOrSnippet) => null;

		public string ComputeIndentationForNewLine(IVsTextView view, ISourceObject src, int line, int indentSize, bool insertTabs, out string smartIndentAfterNewLine)
		{
			smartIndentAfterNewLine = null;
			return null;
		}

		public SourceRange GetExpressionSpan(IVsTextView view, ISourceObject src, SourceCoordinates coords) => new SourceRange(new SourceCoordinates(-1, -1), new SourceCoordinates(-1, -1));
		public void OnAuthoringSinkCreating(ParseReason reason, int changeCount, int line, int col, ISourceObject src) { }
		public void OnSourceModified(ISourceObject src, SourceCoordinates start, SourceCoordinates oldEnd, SourceCoordinates newEnd, bool lastInBatch) { }
		public void OnCharacterTyped(IVsTextView view, char ch, ISourceObject src) { }
		public void OnCaretMoved(IVsTextView view, ISourceObject src, SourceCoordinates coords) { }
		public void OnTextViewFocused(IVsTextView view) { }
		public void OnCharacterTyping(IVsTextView view, char ch, ISourceObject src, ref bool handled) { }
		public void OnCaretLineChanged(IVsTextView view, ISourceObject src, int line, int col) { }
		public void OnCodeWindowAttached(IVsCodeWindow window, bool attached) { }
		public bool CycleClipboardRing(IVsTextView view, ISourceObject src, Action doPaste) => false;
		public bool IsHookedCommandEnabled(HookedVSCommand cmd, IVsTextView view, ISourceObject src) => false;
		public int QueryExtensionCommandStatus(IVsTextView view, ISourceObject src, uint cmdId) => 0;
		public void ExecuteHookedCommand(HookedVSCommand cmd, IVsTextView view, ISourceObject src, ICodeMapProvider codeMapProvider) { }
		public int ExecExtensionCommand(IVsTextView view, ISourceObject src, uint cmdId, uint execOpt, IntPtr pvaIn, IntPtr pvaOut) => 0;
		public void OnBeforeCopyToClipboard(IVsTextView view, ISourceObject src, out object cookie) => cookie = null;
		public void OnAfterCopyToClipboard(IVsTextView view, ISourceObject src, object cookie) { }
	}
}
