/*
 * Contracts through which the IntelliSense engine and Visual Studio meet. The package offers
 * ILanguageServiceWrapperFactory as a service. The engine passes its raw ILanguageService to the
 * factory and gets back an ILanguageServiceWrapper, and OnWrapperAttached hands that wrapper back
 * to the engine. Through the wrapper the engine reaches editor services, theme colours, open
 * documents and per-file backends. Through ILanguageService the wrapper reaches the engine's
 * parser, tokenizer, colours, commenter and per-file backends, and the small classes at the end
 * carry settings and document entries between the two sides.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.VisualStudio.TextManager.Interop;

namespace Dravidor.LanguageServices.Interfaces
{
	/// <summary>
	/// Offered by the package as a service; the IntelliSense engine calls it to put its language
	/// service into Visual Studio.
	/// </summary>
	public interface ILanguageServiceWrapperFactory
	{
		/// <summary>
		/// The LanguageService example casts the returned wrapper to the editor's LanguageService
		/// and passes Guid.Empty as smartTagCommandSet.
		/// </summary>
		ILanguageServiceWrapper CreateVsLanguageService(IServiceContainer site, ILanguageService rawService, Guid smartTagCommandSet);
	}

	/// <summary>
	/// These delegates serve the two bulk operations at the end of the wrapper. The predicate picks
	/// the files, and the callback runs for a file before it is updated.
	/// </summary>
	public delegate bool FilePredicate(string path);
	public delegate void FileCallback(string path);

	/// <summary>
	/// What the engine sees of the Visual Studio language service that wraps it.
	/// </summary>
	public interface ILanguageServiceWrapper : IDisposable
	{
		string Name { get; }
		ILanguageService InnerService { get; }
		bool IsDebugging { get; }
		bool UndoInProgress { get; }
		ICodeMapProvider CodeMapProvider { get; }
		/// <summary>
		/// Creates the code map's provider with the engine's menu commands and handlers;
		/// showCodeMapCommandId is the engine's own "show code map" command (0 for none).
		/// </summary>
		void EnableCodeMap(Guid menuGroupId, int firstCommandId, CodeMapGoToHandler goToHandler, ICodeMapCommand[] commands, BasicExceptionHandler exceptionHandler, int showCodeMapCommandId, bool alwaysShowCodeMapCommand);
		object GetService(Type type);
		bool ThemeWindow(IntPtr hwnd);
		CodeCompletionVisualSettings GetCompletionVisualSettings();
		CodeVisualSettings GetCodeVisualSettings();
		Color GetThemedColor(Guid guid, string name, bool background);
		string GetFilePath(IVsTextLines buffer);
		void SetIntelliSenseErrorFilter(IntelliSenseErrorFilter filter);
		IVsTextView GoTo(string fileName, TextSpanWrapper span, bool alwaysAssignToSameEngine = true);
		ISourceFileBackend GetLastActiveSource();
		ISourceFileBackend LookupSourceBackend(string fileName);
		bool ReplaceBackendForRenamedFile(string oldPath, string newPath);
		ISourceObject GetSourceObjectForView(IVsTextView view);
		ISmartNavigationBar TryCreateSmartNavigationBar(IVsTextView view);
		IEnumerable<RunningDocument> EnumerateRunningDocuments();
		void ReplaceLanguageServiceForOpenFiles(Guid oldService, Guid newService, FilePredicate predicate, FileCallback preUpdateCallback);
		void ReparseSourceFiles(FilePredicate predicate, FileCallback preUpdateCallback);
	}

	/// <summary>
	/// The engine's language: its tokenizer, parser, colours and per-file backends. The language
	/// service's GUID is the GUID of the implementing type.
	/// </summary>
	public interface ILanguageService : IDisposable
	{
		string Name { get; }
		IUniversalParser Parser { get; }
		/// <summary>
		/// The colorizer's attributes index this list from one. The LanguageService example puts a
		/// plain "text" entry at 0 and looks up the low byte of each attribute, so with the C
		/// engine a value of 1 reads as "keyword".
		/// </summary>
		UniversalColorableItem[] ColorableItems { get; }
		IErrorImageListProvider ImageListProvider { get; }
		/// <summary>
		/// This is a file-dialog filter of the form description|patterns, for example "C files
		/// (*.c;*.h)|*.c;*.h".
		/// </summary>
		string FormatFilterList { get; }
		bool SupportAutoBracesAroundSelection { get; }
		bool SupportsExtendedCompletionInterfaces { get; }
		UniversalCommenter Commenter { get; }
		void OnWrapperAttached(ILanguageServiceWrapper wrapper);
		void LogEvent(string text);
		/// <summary>
		/// The result may also be an IUniversalTokenizerEx, whose TokenizeLineEx receives the line
		/// number as well.
		/// </summary>
		IUniversalTokenizer GetTokenizer();
		void InsertCustomIconsToServiceImageList(ImageList list);
		/// <summary>
		/// Creates the engine's side of one open file, the backend that then hears that file's
		/// editor events.
		/// </summary>
		ISourceFileBackend CreateSourceFileExtension(string filePath);
	}

	public interface IUniversalParser
	{
		ParseResult ParseSource(IParseRequestWrapper request, bool braceMatching, bool hiddenRegions);
	}

	public interface IUniversalTokenizer
	{
		/// <summary>
		/// state carries the lexer state from the end of one line into the start of the next. The
		/// LanguageService example starts at 0 and threads the returned value from line to line.
		/// </summary>
		IEnumerable<UniversalTokenInfo> TokenizeLine(IVsTextLines buffer, string line, ref int state, ISourceFileBackend backend);
	}

	public interface IUniversalTokenizerEx : IUniversalTokenizer
	{
		IEnumerable<UniversalTokenInfo> TokenizeLineEx(IVsTextLines buffer, int line, string text, ref int state, ISourceFileBackend backend);
	}

	/// <summary>
	/// COLORINDEX values give palette colours, while the Hi colours give full RGB values.
	/// ThemeColor and BackupThemeColor name theme entries; for example, a comment item can give
	/// "Comment" with "Plain Text" as the backup.
	/// </summary>
	public class UniversalColorableItem
	{
		public string Name, DisplayName;
		public COLORINDEX ForeColor, BackColor;
		public Color HiForeColor, HiBackColor;
		public FONTFLAGS FontFlags;
		public string ThemeColor, BackupThemeColor;
	}

	/// <summary>
	/// UseLineComments tells whether LineStart is used rather than the BlockStart and BlockEnd
	/// pair.
	/// </summary>
	public class UniversalCommenter
	{
		public string BlockStart, BlockEnd, LineStart;
		public bool UseLineComments;
	}

	/// <summary>
	/// The three indexes point into the list that CreateImageList builds, one image each for notes,
	/// warnings and errors.
	/// </summary>
	public interface IErrorImageListProvider
	{
		ImageList CreateImageList();
		int NoteImageIndex { get; }
		int WarningImageIndex { get; }
		int ErrorImageIndex { get; }
	}

	public interface ISmartNavigationBar
	{
	}

	public class RunningDocument
	{
		public IVsTextLines Lines;
		public uint Id;
		public string Path;
	}

	public class IntelliSenseErrorFilter
	{
		public bool ShowErrors { get; set; }
		public bool ShowWarnings { get; set; }
		public bool ShowNotes { get; set; }
	}

	public class CodeCompletionVisualSettings
	{
		public Color ToolTipColor, ToolTipText, ToolTipFrame, HyperlinkColor, ListColor, ListTextColor, SelectedTextBackground, SelectedTextColor;
		public Font Font;
	}

	public class CodeVisualSettings
	{
		public Color Keyword, String, Comment, NormalText, TextEditorBackground, SelectionForeground, SelectionBackground, Link;
		public Color Grid, ControlBackground, ToolWindowBackground, ToolWindowText;
		public Color ComboBoxText, ComboBoxBackground, ComboBoxBorder, ComboBoxGlyph, ComboBoxMouseDownBackground, ComboBoxMouseDownBorder, ComboBoxMouseOverBackground, ComboBoxMouseOverBorder, ComboBoxMouseOverGlyph;
	}
}
