using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Dravidor.LanguageServices;
using Dravidor.LanguageServices.Interfaces;
using EngineStandIn;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Package;
using Microsoft.VisualStudio.Progression;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using VisualStudioStandIn;
using Xunit;

namespace Tests
{
	/// <summary>
	/// The language service, created through the factory as the engine creates it, on the Visual
	/// Studio and engine stand-ins.
	/// </summary>
	public class LanguageServiceTests : IDisposable
	{
		/// <summary>
		/// SetMode writes PackageSiteWorkaroundMode under this key in the local-machine hive, and
		/// the factory's result depends on it.
		/// </summary>
		const string SettingsKey = @"SOFTWARE\Dravidor\VisualGDB\Settings";
		const string Code = "int add(int a, int b)\n{\n\treturn a + b; /* sum\n\t of both */\n}\nint main(void) { return add(1, \"x); }\n";

		readonly Site _Site = new Site();
		readonly CLanguage _Engine = new CLanguage();
		readonly ILanguageServiceWrapper _Wrapper;
		readonly string _File = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".c");
		string _Header => Path.ChangeExtension(_File, ".h");

		/// <summary>
		/// A null mode deletes the value; the false argument keeps DeleteValue from throwing when
		/// the value is already absent.
		/// </summary>
		static void SetMode(int? mode)
		{
			using (var key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(SettingsKey))
				if (mode.HasValue)
					key.SetValue("PackageSiteWorkaroundMode", mode.Value);
				else
					key.DeleteValue("PackageSiteWorkaroundMode", false);
		}

		/// <summary>
		/// The mode must be set before the factory runs, since
		/// FactoryCreatesTheWrapperUnlessThePackageWorkaroundFails shows that with no value the
		/// factory returns null.
		/// </summary>
		public LanguageServiceTests()
		{
			File.WriteAllText(_File, Code);
			SetMode(0);
			_Wrapper = new LanguageServiceFactory().CreateVsLanguageService(_Site, _Engine, Guid.NewGuid());
		}

		public void Dispose()
		{
			SetMode(null);
			File.Delete(_File);
			File.Delete(_Header);
		}

		LanguageService Service => (LanguageService)_Wrapper;

		class RecordingSink : AuthoringSink
		{
			/// <summary>
			/// Each MatchMultiple call is kept as one group, where g[0] is the opening span and
			/// g[1] the closing one.
			/// </summary>
			public readonly List<TextSpan[]> Groups = new List<TextSpan[]>();

			public RecordingSink(ParseReason reason, int line, int col) : base(reason, line, col, 100)
			{
			}

			public override void MatchMultiple(TextSpan[] spans, int priority)
			{
				Groups.Add(spans);
				// The spans still go to the base sink, so FoundMatchingBrace can be read after the
				// parse.
				base.MatchMultiple(spans, priority);
			}
		}

		AuthoringScope Parse(ParseReason reason, int line, int col, TextView view, AuthoringSink sink = null)
		{
			// The default sink allows at most 100 errors, the same limit RecordingSink passes.
			return Service.ParseSource(new ParseRequest(line, col, new TokenInfo(), Code, _File, reason, view.AsVs(), sink ?? new AuthoringSink(reason, line, col, 100), true));
		}

		static uint[] Colorize(Colorizer colorizer, string line, int state = 0)
		{
			// One spare entry is left past the line's end; Take trims it before the attributes are
			// compared.
			var attrs = new uint[line.Length + 1];
			var ptr = Marshal.StringToHGlobalUni(line);
			try
			{
				// state is the colorizer state at the start of the line, so passing 1 colours the
				// line as if it began inside a block comment.
				colorizer.ColorizeLine(0, line.Length, ptr, state, attrs);
			}
			finally
			{
				Marshal.FreeHGlobal(ptr);
			}
			return attrs.Take(line.Length).ToArray();
		}

		[Fact]
		public void FactoryCreatesTheWrapperUnlessThePackageWorkaroundFails()
		{
			Assert.NotNull(_Wrapper);
			Assert.Same(_Wrapper, _Engine.Wrapper);
			Assert.Equal("C", _Wrapper.Name);
			// Mode 2 still yields a service, while removing the value makes the factory return
			// null.
			SetMode(2);
			Assert.NotNull(new LanguageServiceFactory().CreateVsLanguageService(new Site(), new CLanguage(), Guid.Empty));
			SetMode(null);
			Assert.Null(new LanguageServiceFactory().CreateVsLanguageService(new Site(), new CLanguage(), Guid.Empty));
		}

		[Fact]
		public void ColorizerPaintsLinesThroughThePlainAndTheExtendedTokenizer()
		{
			// Colorable item 2 with the human-text flag set, which is how comment characters are
			// marked.
			const uint commentText = 2 | (uint)COLORIZER_ATTRIBUTE.HUMAN_TEXT_ATTR;
			var plain = Service.GetColorizer(new TextBuffer(Code, _File).AsVs());
			// For "int x; // c": "int" gets 1, the space 0, x 3, the semicolon and the space 0,
			// then all four characters of "// c" get the comment value.
			Assert.Equal(new uint[] { 1, 1, 1, 0, 3, 0, 0, commentText, commentText, commentText, commentText }, Colorize(plain, "int x; // c"));
			Assert.Equal(new uint[] { commentText, commentText, commentText, 0, 3 }, Colorize(plain, "c*/ x", 1));

			_Engine.Extended = true;
			var extended = Service.GetColorizer(new TextBuffer(Code, "b.c").AsVs());
			// With Extended set, the string "\"s\"" gets 4 and the number 1 gets 5, so the
			// extended tokenizer adds kinds the plain one lacks.
			Assert.Equal(new uint[] { 4, 4, 4, 0, 5, 0 }, Colorize(extended, "\"s\" 1 "));
			// Each of the two colorizers leaves a backend with the engine: one for _File and one
			// for b.c.
			Assert.Equal(2, _Engine.Backends.Count);
		}

		[Fact]
		public void ColorableItemsAreOneBasedAndTakeThemeColors()
		{
			Assert.Equal(VSConstants.S_OK, Service.GetItemCount(out var count));
			// Items are numbered 1 to 5, so 0 and 6 both fail with E_INVALIDARG.
			Assert.Equal(5, count);
			Assert.Equal(VSConstants.E_INVALIDARG, Service.GetColorableItem(0, out _));
			Assert.Equal(VSConstants.E_INVALIDARG, Service.GetColorableItem(6, out _));

			var signatureHelp = new Guid("75a05685-00a8-4ded-bae5-e7a50bfa929a");
			// The alpha byte of 0xFF112233 is dropped, giving the foreground 0x112233.
			_Site.Shell.ThemeColors[Tuple.Create(signatureHelp, "Keyword", false)] = 0xFF112233;
			_Site.Shell.ThemeColors[Tuple.Create(signatureHelp, "Plain Text", false)] = 0x445566;
			// The signature-help background of 0 is not used; the comment item's background,
			// 0x1E1E1E, comes from the plain-text category instead.
			_Site.Shell.ThemeColors[Tuple.Create(signatureHelp, "Plain Text", true)] = 0;
			_Site.Shell.ThemeColors[Tuple.Create(LanguageServiceImpl.guidPlainTextCategory, "Plain Text", true)] = 0x1E1E1E;
			Service.GetColorableItem(1, out var keyword);
			keyword.GetDisplayName(out var name);
			Assert.Equal("Keyword", name);
			((IVsHiColorItem)keyword).GetColorData(0, out var fore);
			Assert.Equal(0x112233u, fore);
			Service.GetColorableItem(2, out var comment);
			((IVsHiColorItem)comment).GetColorData(0, out var backupFore);
			((IVsHiColorItem)comment).GetColorData(1, out var back);
			Assert.Equal(new[] { 0x445566u, 0x1E1E1Eu }, new[] { backupFore, back });
		}

		[Fact]
		public void WatchWindowBuffersAreColouredWithoutABackend()
		{
			var buffer = new TextBuffer("x.y");
			Assert.False(LanguageServiceImpl.IsWatchWindowBuffer(buffer.AsVs()));
			// Setting this buffer data marks the buffer as a watch-window buffer. It is then
			// coloured 3, 0, 3 for "x.y" with no backend created.
			buffer.Data[new Guid("{944e3fe0-cd33-44a2-931c-1d7f842c9d05}")] = 1;
			Assert.True(LanguageServiceImpl.IsWatchWindowBuffer(buffer.AsVs()));
			Assert.Equal(new uint[] { 3, 0, 3 }, Colorize(Service.GetColorizer(buffer.AsVs()), "x.y"));
			Assert.Empty(_Engine.Backends);
		}

		[Fact]
		public void BraceMatchingHandsTheSinkOnlyMatchedPairs()
		{
			var sink = new RecordingSink(ParseReason.MatchBraces, 0, 7);
			Parse(ParseReason.MatchBraces, 0, 7, new TextView(new TextBuffer(Code, _File)), sink);
			Assert.Equal(new[] { "0:7-0:20", "1:0-4:0", "5:8-5:13" }, sink.Groups.Select(g => g[0].iStartLine + ":" + g[0].iStartIndex + "-" + g[1].iStartLine + ":" + g[1].iStartIndex));
			Assert.True(sink.FoundMatchingBrace);
		}

		[Fact]
		public void ScopeListsDeclarationsWithTheEditorsMatchingAndCommitRules()
		{
			var decls = Parse(ParseReason.CompleteWord, 5, 0, new TextView(new TextBuffer(Code, _File))).GetDeclarations(null, 5, 0, new TokenInfo(), ParseReason.CompleteWord);
			// Names come sorted; GetBestMatch on "ma" picks index 3, "main", and '(' commits "ad"
			// while 'd' does not.
			Assert.Equal(new[] { "a", "add", "b", "main" }, Enumerable.Range(0, decls.GetCount()).Select(decls.GetName));
			Assert.Equal("int add(int a, int b)", decls.GetDescription(1));
			decls.GetBestMatch("ma", out var index, out var unique);
			Assert.Equal(3, index);
			Assert.True(decls.IsCommitChar("ad", 1, '('));
			Assert.False(decls.IsCommitChar("ad", 1, 'd'));

			var scope = Parse(ParseReason.QuickInfo, 5, 25, new TextView(new TextBuffer(Code, _File)));
			// A QuickInfo scope refuses GetDeclarations but gives add's signature as the data tip,
			// with the span starting at 24. A parse with reason None gives no tip.
			Assert.Throws<ArgumentException>(() => scope.GetDeclarations(null, 5, 25, new TokenInfo(), ParseReason.QuickInfo));
			Assert.Equal("int add(int a, int b)", scope.GetDataTipText(5, 25, out var span));
			Assert.Equal(24, span.iStartIndex);
			Assert.Null(Parse(ParseReason.None, 5, 25, new TextView(new TextBuffer(Code, _File))).GetDataTipText(5, 25, out _));
		}

		[Fact]
		public void GoToOpensTheDeclarationsDocumentAndSelectsIt()
		{
			var scope = Parse(ParseReason.Goto, 5, 25, new TextView(new TextBuffer(Code, _File)));
			Assert.Throws<OperationCanceledException>(() => scope.Goto(VSConstants.VSStd97CmdID.GotoDefn, null, 5, 25, out _));
			var opened = _Site.Editors.Views[_File];
			Assert.Equal(new[] { 0, 4, 0, 7 }, new[] { opened.Selection.iStartLine, opened.Selection.iStartIndex, opened.Selection.iEndLine, opened.Selection.iEndIndex });
			Assert.Equal(typeof(CLanguage).GUID, opened.Buffer.LanguageService);
			Assert.Equal(0u, _Site.Editors.NewDocumentState);
		}

		[Fact]
		public void ImmediateWindowFilterPassesCommandsOnWhileDisabledAndUntilRemoved()
		{
			var completion = (IVsImmediateStatementCompletion2)Service;
			var view = new TextView(new TextBuffer("x"));
			// Before any install: a null view gives E_POINTER, enabling gives E_INVALIDARG, and
			// GetFilter returns 1 with no filter.
			Assert.Equal(VSConstants.E_POINTER, completion.InstallStatementCompletion(1, null, 1));
			Assert.Equal(VSConstants.E_INVALIDARG, completion.EnableStatementCompletion(1, 0, 1, view.AsVs()));
			Assert.Equal(1, completion.GetFilter(view.AsVs(), out _));

			// Installed with the last argument 0, the filter is disabled: COMPLETEWORD passes
			// through to the editor, which records it.
			Assert.Equal(0, completion.InstallStatementCompletion(1, view.AsVs(), 0));
			Assert.Equal(0, completion.GetFilter(view.AsVs(), out var filter));
			var target = (IOleCommandTarget)filter;
			var group = VSConstants.VSStd2K;
			Assert.Equal(0, completion.SetCompletionContext(_File, new TextBuffer(Code, _File).AsVs(), new[] { new TextSpan() }, null, view.AsVs()));
			Assert.Equal(VSConstants.S_OK, target.Exec(ref group, (uint)VSConstants.VSStd2KCmdID.COMPLETEWORD, 0, IntPtr.Zero, IntPtr.Zero));
			Assert.Equal(new[] { (uint)VSConstants.VSStd2KCmdID.COMPLETEWORD }, view.Editor.Executed);

			// Once enabled, the filter keeps COMPLETEWORD, so the editor's list stays at one
			// entry.
			Assert.Equal(0, completion.EnableStatementCompletion(1, 0, 1, view.AsVs()));
			target.Exec(ref group, (uint)VSConstants.VSStd2KCmdID.COMPLETEWORD, 0, IntPtr.Zero, IntPtr.Zero);
			Assert.Single(view.Editor.Executed);

			// A first call with 0 removes the filter, so Exec on it then fails with E_FAIL, and a
			// second removal gives E_INVALIDARG.
			Assert.Equal(0, completion.InstallStatementCompletion(0, view.AsVs(), 1));
			Assert.Equal(VSConstants.E_FAIL, target.Exec(ref group, (uint)VSConstants.VSStd2KCmdID.COMPLETEWORD, 0, IntPtr.Zero, IntPtr.Zero));
			Assert.Equal(VSConstants.E_INVALIDARG, completion.InstallStatementCompletion(0, view.AsVs(), 1));
		}

		[Fact]
		public void BreakpointsAreAcceptedAtColumnZero()
		{
			var span = new[] { new TextSpan { iStartIndex = 5, iEndIndex = 9 } };
			Assert.Equal(VSConstants.S_OK, Service.ValidateBreakpointLocation(null, 3, 7, span));
			Assert.Equal(new[] { 3, 0, 3, 0 }, new[] { span[0].iStartLine, span[0].iStartIndex, span[0].iEndLine, span[0].iEndIndex });
		}

		[Fact]
		public void OpenDocumentsAreEnumeratedSwitchedReparsedAndSaved()
		{
			var other = new Guid("11111111-2222-3333-4444-555555555555");
			var a = new TextBuffer(Code, "/src/a.c") { LanguageService = other };
			var b = new TextBuffer(Code, "/src/b.h") { LanguageService = other };
			var c = new TextBuffer(Code, "/src/c.c");
			var docA = _Site.Documents.Open("/src/a.c", a);
			_Site.Documents.Open("/src/b.h", b);
			_Site.Documents.Open("/src/c.c", c);
			Assert.Equal(new[] { "/src/a.c", "/src/b.h", "/src/c.c" }, _Wrapper.EnumerateRunningDocuments().Select(d => d.Path));

			var called = new List<string>();
			// Only a.c both ends in .c and holds the other service, so only it is switched and
			// reported. b.h keeps the other service, and c.c stays at Guid.Empty.
			_Wrapper.ReplaceLanguageServiceForOpenFiles(other, typeof(CLanguage).GUID, p => p.EndsWith(".c"), called.Add);
			Assert.Equal(new[] { "/src/a.c" }, called);
			Assert.Equal(new[] { typeof(CLanguage).GUID, other, Guid.Empty }, new[] { a.LanguageService, b.LanguageService, c.LanguageService });

			Service.GetColorizer(a.AsVs());
			Service.GetColorizer(new TextBuffer("x").AsVs());
			called.Clear();
			// Of the two buffers given colorizers, only a.c is reported, even though the predicate
			// accepts every path.
			_Wrapper.ReparseSourceFiles(p => true, called.Add);
			Assert.Equal(new[] { "/src/a.c" }, called);

			_Site.Documents.Save(docA);
			// Saving a.c through the documents counts one save on the first backend the engine
			// holds.
			Assert.Equal(1, _Engine.Backends[0].Saves);
		}

		[Fact]
		public void BackendsAreLookedUpAndRecreatedForOpenFiles()
		{
			// No backend exists before a colorizer is made for the open file, so a rename then
			// returns false.
			Assert.Null(_Wrapper.LookupSourceBackend(_File));
			Assert.False(_Wrapper.ReplaceBackendForRenamedFile(_File, "/src/new.c"));
			var view = _Site.Editors.Open(_File);
			var plain = Service.GetColorizer(view.Buffer.AsVs());
			var backend = (CBackend)_Wrapper.LookupSourceBackend(_File);
			Assert.Equal(_File, backend.FilePath);

			// The rename disposes the old backend. The new one is still found under the old path
			// but reports the new FilePath.
			Assert.True(_Wrapper.ReplaceBackendForRenamedFile(_File, "/src/new.c"));
			Assert.True(backend.Disposed);
			Assert.Equal("/src/new.c", ((CBackend)_Wrapper.LookupSourceBackend(_File)).FilePath);

			// Colorizers built before the rename, plain and extended, tokenize with the new backend.
			Assert.Equal(new uint[] { 1, 1, 1 }, Colorize(plain, "int"));
			_Engine.Extended = true;
			File.WriteAllText(_Header, Code);
			var extended = Service.GetColorizer(_Site.Editors.Open(_Header).Buffer.AsVs());
			// The header's colorizer is extended, so the rename is checked for both kinds of
			// colorizer.
			Assert.True(_Wrapper.ReplaceBackendForRenamedFile(_Header, "/src/new.h"));
			Assert.Equal(new uint[] { 1, 1, 1 }, Colorize(extended, "int"));
		}

		[Fact]
		public void VisualSettingsComeFromTheStoredAndThemedColours()
		{
			var textEditor = LanguageServiceImpl.guidTextEditorCategory;
			// Colours are COLORREF values, ordered 0x00BBGGRR, so 0x00332211 reads as red 0x11,
			// green 0x22, blue 0x33, and 0x00102030 as 0x30, 0x20, 0x10.
			_Site.FontsAndColors.SetItem(textEditor, "Keyword", 0x00332211, null);
			_Site.FontsAndColors.SetItem(textEditor, "Comment", 0x05000000, null);
			_Site.FontsAndColors.SetItem(textEditor, "String", 0x02000007, null);
			_Site.FontsAndColors.SetItem(LanguageServiceImpl.guidPlainTextCategory, "Plain Text", null, 0x00FFFFFF);
			var shellColors = new Guid("{624ed9c3-bdfd-41fa-96c3-7c824ea32e3d}");
			_Site.Shell.ThemeColors[Tuple.Create(shellColors, "ComboBoxBackground", true)] = 0x00102030;

			var settings = _Wrapper.GetCodeVisualSettings();
			Assert.Equal(Color.FromArgb(0x11, 0x22, 0x33), settings.Keyword);
			// With the high byte set, 0x05000000 gives black and 0x02000007 gives red 7, as
			// asserted.
			Assert.Equal(Color.FromArgb(0, 0, 0), settings.Comment);
			Assert.Equal(Color.FromArgb(7, 0, 0), settings.String);
			Assert.Equal(Color.FromArgb(0xFF, 0xFF, 0xFF), settings.TextEditorBackground);
			// Settings with no stored or themed source come back as Color.Empty, except
			// ToolWindowText, which falls back to SystemColors.ControlText.
			Assert.Equal(Color.Empty, settings.NormalText);
			Assert.Equal(Color.FromArgb(0x30, 0x20, 0x10), settings.ComboBoxBackground);
			Assert.Equal(Color.Empty, settings.Grid);
			Assert.Equal(SystemColors.ControlText, settings.ToolWindowText);

			_Site.Shell.SystemColors[-127] = 0x0000FF;
			_Site.Shell.ThemeColors[Tuple.Create(shellColors, "ToolTip", false)] = 0x00FF00;
			var completion = _Wrapper.GetCompletionVisualSettings();
			// Even with the system colour set, ToolTipColor stays empty, while ToolTipText takes
			// the themed ToolTip foreground.
			Assert.Equal(Color.Empty, completion.ToolTipColor);
			Assert.Equal(Color.FromArgb(0, 0xFF, 0), completion.ToolTipText);
			Assert.Null(completion.Font);
			Assert.True(_Wrapper.ThemeWindow(new IntPtr(42)));
		}

		class Indicator : IEmbeddedProgressIndicator
		{
			public bool Initialized { get; private set; }
			public readonly List<string> Statuses = new List<string>();
			public int CurrentStep { set { } }
			public bool IsIndeterminate { set { } }
			public void Initialize(ProgressControlFormFactor formFactor, bool knownProgress, ProgressTask task) => Initialized = true;
			public void Uninitialize() => Initialized = false;
			public void CompleteTask(string text) { }
			public void SetStepResult(int step, StepResult result) { }
			public void SetPercentageBlocks(double[] blocks) { }
			public void SetPercentage(int step, double fraction) { }
			public void SetSubStatus(string text) => Statuses.Add(text);
		}

		class QueuedContext : SynchronizationContext
		{
			/// <summary>
			/// Posted callbacks wait in this queue until the test runs them, so the order of
			/// reports, completion and UI work stays fixed.
			/// </summary>
			public readonly Queue<Action> Posted = new Queue<Action>();
			public override void Post(SendOrPostCallback d, object state) => Posted.Enqueue(() => d(state));
		}

		[Fact]
		public void CodeMapProgressIsShownUntilCompleteAndNotAfter()
		{
			var indicator = new Indicator();
			var context = new QueuedContext();
			var progress = new ProgressReporter(ComProxy.Wrap<IGraphDocumentWindowPane>(new { EmbeddedProgressIndicator = indicator }), context, ComProxy.Wrap<ICodeMapCommand>(new { ProgressOpName = "Search" }));
			progress.ReportProgress("first", 0.5);
			// Both reports come before any posted work runs, and only "first" ever reaches the
			// indicator.
			progress.ReportProgress("late", -1);
			context.Posted.Dequeue()();
			Assert.True(indicator.Initialized);
			// Complete posts work that uninitializes the indicator; running it leaves Initialized
			// false.
			progress.Complete();
			context.Posted.Dequeue()();
			Assert.False(indicator.Initialized);
			Assert.Equal(new[] { "first" }, indicator.Statuses);
		}

		[Fact]
		public void ListsCompareByItemsAndNullsAndIdsRoundTrip()
		{
			Assert.True(LanguageServiceImpl.CompareLists(new[] { "a", null }, new[] { "a", null }));
			Assert.False(LanguageServiceImpl.CompareLists(new[] { "a", null }, new[] { "a", "b" }));
			Assert.False(LanguageServiceImpl.CompareLists(new[] { "a" }, new[] { "a", "b" }));
			// A null list equals only another null; against an empty list it is unequal either way
			// round.
			Assert.False(LanguageServiceImpl.CompareLists(null, new string[0]));
			Assert.False(LanguageServiceImpl.CompareLists(new string[0], null));
			Assert.True(LanguageServiceImpl.CompareLists<string>(null, null));

			// EscapeID wraps the result in parentheses and replaces <, &, @, ( and ) with named
			// entities; UnescapeID turns that back into the input.
			Assert.Equal("(a&lt;b&amp;&at;&leftb;x&rightb;)", CodeMapProvider.EscapeID("a<b&@(x)"));
			Assert.Equal("a<b&@(x)", CodeMapProvider.UnescapeID(CodeMapProvider.EscapeID("a<b&@(x)")));
		}
	}
}
