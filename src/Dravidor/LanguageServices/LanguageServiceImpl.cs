/*
 * Hosts an inner ILanguageService engine as a Visual Studio package language service, and passes
 * most editor requests on to that engine. Each editor buffer maps to a cached SourceFile that
 * supplies its source, scanner and colorizer. Parse requests go to the engine's parser, and the
 * braces, errors and hidden regions it returns are pushed into the authoring sink. Error records
 * handed to the nested error provider become task list items, filtered by severity. The running
 * document table is watched for saves and used to list open documents, and shell theme and
 * font-and-colour storage supply colours for editor UI. PerformPostSetSiteInitialization must run
 * after the site is set, because save monitoring, the shell and the error provider only exist once
 * it has run.
 */
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using Dravidor.LanguageServices.Interfaces;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using EnvDTE;
using Task = Microsoft.VisualStudio.Shell.TaskListItem;
using TextSpan = Microsoft.VisualStudio.TextManager.Interop.TextSpan;
using Microsoft.VisualStudio.Text.Editor;
using DravidorVsWpfGUI;
using System.Windows.Controls;
using System.Diagnostics.CodeAnalysis;

namespace Dravidor.LanguageServices
{
	/// <summary>
	/// Statement completion for immediate-style windows is handled by one ImmediateCompletionFilter
	/// per view, kept in _ImmediateFilters and looked up by the IVsImmediateStatementCompletion2
	/// methods near the end of the class.
	/// </summary>
	internal class LanguageServiceImpl : Microsoft.VisualStudio.Package.LanguageService, ILanguageServiceWrapper, IVsImmediateStatementCompletion2
	{
		/// <summary>
		/// The engine that does the real work; the constructor tells it about this wrapper so it
		/// can call back.
		/// </summary>
		private readonly ILanguageService _InnerService;
		/// <summary>
		/// Stays null until PerformPostSetSiteInitialization runs; FileSaveMonitor and
		/// EnumerateRunningDocuments both read it.
		/// </summary>
		private IVsRunningDocumentTable _RunningDocumentTable;
		private FileSaveMonitor _FileSaveMonitor;
		
		/// <summary>
		/// Created in PerformPostSetSiteInitialization and set back to null by Dispose, so every
		/// caller checks it for null first.
		/// </summary>
		internal ErrorProviderImpl ErrorProvider;

		/// <summary>
		/// UndoInProgress reports true whenever this count is non-zero.
		/// </summary>
		public int ActiveUndoCount;

		/// <summary>
		/// Null until EnableCodeMap runs; CodeMapProvider exposes it.
		/// </summary>
		internal ICodeMapProvider _CodeMapProvider;

		private static int _RegisteredForThemeChangedEvent;
		/// <summary>
		/// Created on the first call to GetLanguagePreferences and reused after that.
		/// </summary>
		private Microsoft.VisualStudio.Package.LanguagePreferences _Preferences;
		public readonly Guid SmartTagCommandSet;
		/// <summary>
		/// Both this field and the next are recorded by EnableCodeMap alongside the provider it
		/// builds.
		/// </summary>
		internal int _ShowCodeMapCommandId;
		internal bool _AlwaysShowCodeMapCommand;
		/// <summary>
		/// Read from the site during post-site initialization; ColorableItemImpl and GetThemedColor
		/// use it, and the latter casts it to IVsUIShell5.
		/// </summary>
		private IVsUIShell _Shell;

		/// <summary>
		/// Subscribes to running document table events when it is constructed, as long as the
		/// owner's table is already set. Only OnAfterSave does any work; every other callback just
		/// returns S_OK.
		/// </summary>
		private class FileSaveMonitor : IDisposable, IVsRunningDocTableEvents
		{
			private LanguageServiceImpl _Owner;
			/// <summary>
			/// Cookie from AdviseRunningDocTableEvents; zero means not subscribed, and Dispose
			/// resets it so a second Dispose does nothing.
			/// </summary>
			private UInt32 _Cookie;
			public FileSaveMonitor(LanguageServiceImpl owner)
			{
				_Owner = owner;
				if (_Owner._RunningDocumentTable != null)
					_Owner._RunningDocumentTable.AdviseRunningDocTableEvents(this, out _Cookie);
			}

			public void Dispose()
			{
				if (_Owner._RunningDocumentTable != null && _Cookie != 0)
				{
					_Owner._RunningDocumentTable.UnadviseRunningDocTableEvents(_Cookie);
					_Cookie = 0;
				}
			}

			public int OnAfterAttributeChange(uint docCookie, uint grfAttribs)
			{
				return VSConstants.S_OK;
			}

			public int OnAfterDocumentWindowHide(uint docCookie, IVsWindowFrame pFrame)
			{
				return VSConstants.S_OK;
			}

			public int OnAfterFirstDocumentLock(uint docCookie, uint dwRDTLockType, uint dwReadLocksRemaining, uint dwEditLocksRemaining)
			{
				return VSConstants.S_OK;
			}

			/// <summary>
			/// Fetches the saved document's data pointer and passes it to the owner only when that
			/// data is an IVsTextLines; other kinds of document data are ignored.
			/// </summary>
			public int OnAfterSave(uint docCookie)
			{
				IntPtr pData = IntPtr.Zero;
				
				try
				{
					_Owner._RunningDocumentTable.GetDocumentInfo(docCookie, out uint flags, out uint readLocks, out uint editLocks, out string name, out IVsHierarchy h, out uint id, out pData);
					if(pData!= IntPtr.Zero)
					{
						IVsTextLines lines = Marshal.GetObjectForIUnknown(pData) as IVsTextLines;
						if(lines!=null)
						{
							_Owner.OnDocumentSaved(lines);
						}
					}
				}
				finally
				{
					// GetDocumentInfo hands back a counted IUnknown pointer, so it is released
					// here whether or not the cast or the callback throws.
					if (pData != IntPtr.Zero)
						Marshal.Release(pData);
				}
				return VSConstants.S_OK;
			}

			public int OnBeforeDocumentWindowShow(uint docCookie, int fFirstShow, IVsWindowFrame pFrame)
			{
				return VSConstants.S_OK;
			}

			public int OnBeforeLastDocumentUnlock(uint docCookie, uint dwRDTLockType, uint dwReadLocksRemaining, uint dwEditLocksRemaining)
			{
				return VSConstants.S_OK;
			}
		}

		public LanguageServiceImpl(ILanguageService service, Guid smartTagCommandSet)
		{
			_InnerService = service;
			SmartTagCommandSet = smartTagCommandSet;
			// Tells the engine about its wrapper so it can call back into this service.
			service.OnWrapperAttached(this);
		}

		/// <summary>
		/// Reads the major version from a version string: "11.0" becomes "11", which gives 11. A
		/// null, empty or non-numeric string gives 0, because TryParse leaves result at 0 when it
		/// fails.
		/// </summary>
		static int ParseVSVersionToInt(string version)
		{
			int result = 0;
			if (string.IsNullOrEmpty(version)) return result;
			int pos = version.IndexOf('.');
			if (pos >= 0)
				version = version.Substring(0, pos);
			int.TryParse(version, out result);
			return result;
		}

		/// <summary>
		/// Chooses the font-and-colour category that GetCodeVisualSettings reads keyword, string
		/// and comment colours from. When the DTE major version is 11 or higher, a fixed category
		/// GUID is used; otherwise, or when no DTE is available, guidTextEditorCategory is used.
		/// </summary>
		private Guid GetTextManagerID()
		{
			if (GetService(typeof(DTE)) is DTE dte && ParseVSVersionToInt(dte.Version) >= 11)
				return new Guid("{E0187991-B458-4F7E-8CA9-42C9A573B56C}");
			return guidTextEditorCategory;
		}


		public override void OnIdle(bool periodic)
		{
			// The hard cast means the source for the last active view must be a SourceImpl or
			// null. Once LastParseTime reaches 0x7FFFF it is reset to 0, and only then does the
			// base idle handling run.
			var src = (SourceImpl)GetSource(LastActiveTextView);
			if (src != null && src.LastParseTime >= 0x7FFFF)
				src.LastParseTime = 0;
			base.OnIdle(periodic);
		}

		public override Microsoft.VisualStudio.Package.Source CreateSource(IVsTextLines buffer)
		{
			try
			{
				// Gets the cached SourceFile for the buffer, creating it if needed, so repeated
				// calls for the same buffer share one SourceFile.
				return ProvideSourceFile(buffer).CreateSource();
			}
			catch
			{
				throw;
			}
		}

		/// <summary>
		/// Method tips are served first from the source's cached argument hint and only fall back
		/// to a parse when that fails. A listed set of reasons runs a full parse whose results are
		/// fed into the sink. Any other reason gets an empty scope.
		/// </summary>
		public override Microsoft.VisualStudio.Package.AuthoringScope ParseSource(Microsoft.VisualStudio.Package.ParseRequest req)
		{
			var wrapper = new ParseRequestWrapper(this, req);
			if (req.Reason == Microsoft.VisualStudio.Package.ParseReason.Goto)
				_InnerService.LogEvent("Starting GoTo parsing");

			var src = wrapper.Source as SourceImpl;
			if (req.Reason == Microsoft.VisualStudio.Package.ParseReason.MethodTip)
			{
				// When the caret sits exactly one column to the right of the request on the same
				// line, the request moves to the caret: a request at column 10 with the caret at
				// column 11 becomes column 11.
				if (ErrorHandler.Succeeded(req.View.GetCaretPos(out int newLine, out int newCol)) && newLine == req.Line && newCol == req.Col + 1)
					req.Col = newCol;

				ParseResult.IArgumentHint arg = null;
				if (src != null && src.CachedArgumentHint != null)
				{
					// A cached hint that can update itself for the new position is reused. If it
					// can't, it is disposed and cleared so a fresh parse builds a new one.
					if (src.CachedArgumentHint.TryFastUpdate(req.Line, req.Col, req.Text))
						arg = src.CachedArgumentHint;
					else
					{
						src.CachedArgumentHint.Dispose();
						src.CachedArgumentHint = null;
					}
				}

				if(arg == null)
				{
					// This parse asks for neither brace matching nor hidden regions. Its hint is
					// cached even when it is null, so the next method tip parses again.
					ParseResult result = _InnerService.Parser.ParseSource(wrapper, false, false);
					src.CachedArgumentHint = arg = result.ArgumentHint;
				}


				// With no hint, control falls through to the switch. MethodTip is not one of its
				// cases, so the result is an empty scope.
				if (arg != null)
				{
					return new CustomAuthoringScope(new ParseResult(), req.View, this, src)
					{
						Methods = arg.AvailableMethods,
						CurrentArgument = arg.CurrentArgument,
						CallInfo = arg.CallInfo
					};
				}
			}


			switch (req.Reason)
			{
				case Microsoft.VisualStudio.Package.ParseReason.MemberSelect:
				case Microsoft.VisualStudio.Package.ParseReason.HighlightBraces:
				case Microsoft.VisualStudio.Package.ParseReason.MemberSelectAndHighlightBraces:
				case Microsoft.VisualStudio.Package.ParseReason.MatchBraces:
				case Microsoft.VisualStudio.Package.ParseReason.Check:
				case Microsoft.VisualStudio.Package.ParseReason.CompleteWord:
				case Microsoft.VisualStudio.Package.ParseReason.DisplayMemberList:
				case Microsoft.VisualStudio.Package.ParseReason.QuickInfo:
				case Microsoft.VisualStudio.Package.ParseReason.Goto:
					// Brace matching and hidden regions are only computed when the sink asks for
					// them.
					var result = _InnerService.Parser.ParseSource(wrapper, req.Sink.BraceMatching, req.Sink.HiddenRegions);
					if(result.Braces != null && req.Sink.BraceMatching)
					{
						foreach (var match in result.Braces)
						{
							// Each brace group is converted to spans. Only groups of two or more
							// spans are reported through MatchMultiple, while an AuthoringSinkImpl
							// sink is also handed every group, including shorter ones.
							var matches = WrapperConverters.Convert(match);
							if (matches.Length >= 2)
								req.Sink.MatchMultiple(matches, 1);

							if (req.Sink is SourceImpl.AuthoringSinkImpl)
								(req.Sink as SourceImpl.AuthoringSinkImpl).HandleMatchedTokens(matches);
						}
					}
					// Errors and hidden regions reach the sink only when it is an
					// AuthoringSinkImpl; other sink types never see them.
					if(result.Errors != null && req.Sink is SourceImpl.AuthoringSinkImpl)
					{
						(req.Sink as SourceImpl.AuthoringSinkImpl).SetErrors(result.Errors);
					}
					if (result.HiddenRegions != null && req.Sink.HiddenRegions)
					{
						(req.Sink as SourceImpl.AuthoringSinkImpl)?.HandleHiddenRegions(result.HiddenRegions);
					}

					return new CustomAuthoringScope(result, req.View, this, src);
			}

			// Reasons not listed above get a scope built from an empty ParseResult.
			return new CustomAuthoringScope(new ParseResult(), req.View, this, src);
		}

		/// <summary>
		/// Two null lists are equal, but a null list never equals a non-null one. Lists of
		/// different lengths differ, and otherwise elements are compared in order with Equals,
		/// where a null element only matches null. For example, [1, null] equals [1, null], but [1,
		/// null] does not equal [1, 2].
		/// </summary>
		internal static bool CompareLists<T>(IList<T> list1, IList<T> list2)
		{
			if (list1 == null && list2 == null)
				return true;

			if (list1 == null && list2 != null)
				return false;

			if (list2 == null && list1 != null)
				return false;

			if (list1.Count != list2.Count)
				return false;

			for (int i = 0; i<list1.Count; i++)
			{
				if ((list1[i] == null) != (list2[i] == null))
					return false;
				if(list1[i]!=null)
				{
					if (!list1[i].Equals(list2[i]))
						return false;
				}
			}
			return true;
		}

		public override Microsoft.VisualStudio.Package.LanguagePreferences GetLanguagePreferences()
		{
			if (_Preferences == null)
			{
				// Preferences are keyed by the engine type's GUID and this service's Name, and
				// Init loads the stored settings once.
				_Preferences = new Microsoft.VisualStudio.Package.LanguagePreferences(Site, _InnerService.GetType().GUID, Name);
				_Preferences.Init();
			}
			return _Preferences;
		}
		/// <summary>
		/// Holds one SourceFile per buffer. Entries are removed when sourcefile_Closed runs, and
		/// any that remain are disposed in Dispose.
		/// </summary>
		private readonly Dictionary<IVsTextLines, SourceFile> _SourceFileCache = new Dictionary<IVsTextLines, SourceFile>();

		public override Microsoft.VisualStudio.Package.IScanner GetScanner(IVsTextLines buffer)
		{
			SourceFile src = ProvideSourceFile(buffer);
			if (src == null)
				return null;
			// Each call builds a new scanner over the engine's tokenizer, tied to the cached
			// SourceFile's backend.
			return new ScannerImpl(buffer, _InnerService.GetTokenizer(), src.Backend);
		}

		/// <summary>
		/// Takes the site's services that the class keeps; the factory calls it once SetSite has run.
		/// </summary>
		internal void PerformPostSetSiteInitialization()
		{
			// The table has to be set before FileSaveMonitor is built, because the monitor
			// subscribes only when the table is non-null.
			_RunningDocumentTable = GetService(typeof(SVsRunningDocumentTable)) as IVsRunningDocumentTable;
			_FileSaveMonitor = new FileSaveMonitor(this);
			_Shell = GetService(typeof(SVsUIShell)) as IVsUIShell;
			ErrorProvider = new ErrorProviderImpl(this);
		}

		/// <summary>
		/// Stops save notifications and disposes the error provider first, then the base service
		/// and the engine, and finally every cached SourceFile before emptying the cache.
		/// </summary>
		public override void Dispose()
		{
			if (_FileSaveMonitor != null)
				_FileSaveMonitor.Dispose();

			if (ErrorProvider != null)
			{
				ErrorProvider.Dispose();
				ErrorProvider = null;
			}

			base.Dispose();
			_InnerService.Dispose();

			foreach (var src in _SourceFileCache.Values)
				src.Dispose();
			_SourceFileCache.Clear();
		}

		public override int GetColorableItem(int index, out IVsColorableItem item)
		{
			try
			{
				// Engines that supply no colourable items fall back to the base service's items.
				if (_InnerService.ColorableItems == null || _InnerService.ColorableItems.Length == 0)
					return base.GetColorableItem(index, out item);

				// Indexes are 1-based: with three engine items, indexes 1 to 3 map to entries 0 to
				// 2, while 0 or 4 return E_INVALIDARG with a null item.
				if (index > 0 && index <= _InnerService.ColorableItems.Length)
				{
					var ci = _InnerService.ColorableItems[index - 1];
					item = new ColorableItemImpl(ci.Name, ci.DisplayName, ci.ForeColor, ci.BackColor, ci.HiForeColor, ci.HiBackColor, ci.FontFlags, ci.ThemeColor, ci.BackupThemeColor, _Shell);
					return VSConstants.S_OK;
				}

				item = null;
				return VSConstants.E_INVALIDARG;
			}
			catch (Exception)
			{
				throw;
			}
		}

		public override int GetItemCount(out int count)
		{
			// The count follows the same rule as GetColorableItem: the base count is used when the
			// engine list is null or empty.
			if (_InnerService.ColorableItems == null || _InnerService.ColorableItems.Length == 0)
				return base.GetItemCount(out count);

			count = _InnerService.ColorableItems.Length;
			return VSConstants.S_OK;
		}

		/// <summary>
		/// Keeps the last error set and the current severity filter, and rebuilds the whole task
		/// list from them whenever either one changes.
		/// </summary>
		public class ErrorProviderImpl : ErrorListProvider
		{
			readonly LanguageServiceImpl _Service;
			readonly IErrorImageListProvider _IconProvider;
			/// <summary>
			/// The default filter shows errors, warnings and notes.
			/// </summary>
			IntelliSenseErrorFilter _Filter = new IntelliSenseErrorFilter { ShowErrors = true, ShowNotes = true, ShowWarnings = true };

			/// <summary>
			/// A task with no file name has no place to go, so navigating to it does nothing.
			/// </summary>
			private class DocumentTaskImpl : Microsoft.VisualStudio.Package.DocumentTask
			{
				private readonly bool _HasNoLocation;

				public DocumentTaskImpl(IServiceProvider serviceProvider, IVsTextLines vsTextLines, Microsoft.VisualStudio.TextManager.Interop.MARKERTYPE markerType, TextSpan span, string filename)
					: base(serviceProvider, vsTextLines, markerType, span, filename)
				{
					_HasNoLocation = string.IsNullOrEmpty(filename);
				}

				protected override void OnNavigate(EventArgs e)
				{
					if (_HasNoLocation)
						return;
					base.OnNavigate(e);
				}
			}

			private class ErrorTaskWithCustomIcon : DocumentTaskImpl, IVsErrorItem2
			{
				public ErrorTaskWithCustomIcon(System.IServiceProvider serviceProvider, IVsTextLines vsTextLines, Microsoft.VisualStudio.TextManager.Interop.MARKERTYPE markerType, TextSpan span, string filename)
					: base(serviceProvider, vsTextLines, markerType, span, filename)
				{
				}

				/// <summary>
				/// Hands back the task's ImageIndex. The value -1 produces E_NOTIMPL instead of an
				/// index.
				/// </summary>
				public int GetCustomIconIndex(out int index)
				{
					index = ImageIndex;
					if(index == -1)
						return VSConstants.E_NOTIMPL;
					else
						return 0;
				}
			}
			/// <summary>
			/// The provider is identified by the language service GUID and name, and it keeps tasks
			/// in the order they were added. It uses the engine's image list when the engine
			/// supplies an image provider.
			/// </summary>
			public ErrorProviderImpl(LanguageServiceImpl service)
				: base(service.Site)
			{
				_Service = service;
				_IconProvider = service.InnerService.ImageListProvider;
				ProviderGuid = service.GetLanguageServiceGuid();
				ProviderName = service.Name;
				MaintainInitialTaskOrder = true;
				var imgProv = service.InnerService.ImageListProvider;
				if (imgProv != null)
					ImageList = imgProv.CreateImageList();
			}

			/// <summary>
			/// Maps severity to a task category and marker; Fatal and any unknown severity take the
			/// default error branch. Records from another file always get MARKER_OTHER_ERROR,
			/// whatever their severity. With an icon provider, the task carries a per-severity
			/// image index.
			/// </summary>
			private Microsoft.VisualStudio.Package.DocumentTask CreateErrorTaskItem(Dravidor.LanguageServices.Interfaces.ErrorRecord rec, IVsTextLines buffer, bool sameFile)
			{
				Microsoft.VisualStudio.Package.DocumentTask result;

				TaskErrorCategory category;
				Microsoft.VisualStudio.TextManager.Interop.MARKERTYPE marker;
				switch (rec.Severity)
				{
					case SeverityWrapper.Note:
						category = TaskErrorCategory.Message;
						marker = Microsoft.VisualStudio.TextManager.Interop.MARKERTYPE.MARKER_INVISIBLE;
						break;
					case SeverityWrapper.Warning:
						category = TaskErrorCategory.Warning;
						marker = (Microsoft.VisualStudio.TextManager.Interop.MARKERTYPE)Microsoft.VisualStudio.TextManager.Interop.MARKERTYPE2.MARKER_WARNING;
						break;
					case SeverityWrapper.Error:
					default:
						category = TaskErrorCategory.Error;
						marker = Microsoft.VisualStudio.TextManager.Interop.MARKERTYPE.MARKER_CODESENSE_ERROR;
						break;
				}

				if (!sameFile)
					marker = Microsoft.VisualStudio.TextManager.Interop.MARKERTYPE.MARKER_OTHER_ERROR;

				if (_IconProvider != null)
				{
					result = new ErrorTaskWithCustomIcon(_Service.Site, buffer, marker, WrapperConverters.Convert(rec.Span), rec.FileName);
					switch (rec.Severity)
					{
						case SeverityWrapper.Note:
							result.ImageIndex = _IconProvider.NoteImageIndex;
							break;
						case SeverityWrapper.Warning:
							result.ImageIndex = _IconProvider.WarningImageIndex;
							break;
						case SeverityWrapper.Error:
						default:
							result.ImageIndex = _IconProvider.ErrorImageIndex;
							break;
					}
				}
				else
					result = new Microsoft.VisualStudio.Package.DocumentTask(_Service.Site, buffer, marker, WrapperConverters.Convert(rec.Span), rec.FileName);

				// Every task gets normal priority and the CodeSense category, and neither its text
				// nor its checkbox can be edited.
				result.Priority = TaskPriority.Normal;
				result.ErrorCategory = category;
				result.Category = TaskCategory.CodeSense;
				result.Text = rec.Message;
				result.IsTextEditable = false;
				result.IsCheckedEditable = false;
				return result;
			}

			/// <summary>
			/// The latest records and buffer are stored so UpdateFilter can rebuild the list
			/// without a new parse.
			/// </summary>
			ErrorCollection _Errors;

			class ErrorCollection
			{
				public IVsTextLines Buffer;
				public ErrorRecord[] Errors;
			}

			public void SetErrorList(ErrorRecord[] errorRecords, IVsTextLines buffer)
			{
				// A null buffer or null records makes CommitErrorList leave the list empty.
				_Errors = new ErrorCollection { Buffer = buffer, Errors = errorRecords };
				CommitErrorList();
			}

			private void CommitErrorList()
			{
				// Refresh is suspended while the list is rebuilt, and the finally block resumes it
				// even if building a task throws.
				SuspendRefresh();
				var maxProblems = _Service.Preferences.MaxErrorMessages;
				try
				{
					Tasks.Clear();

					var errs = _Errors;
					if (errs!=null && errs.Buffer != null && errs.Errors != null)
					{
						// Paths are compared with forward slashes turned into backslashes and in
						// lower case, so "C:/Src/A.c" and "c:\src\a.c" both become "c:\src\a.c". A
						// buffer with no path becomes "".
						var currentPath = Microsoft.VisualStudio.Package.FilePathUtilities.GetFilePath(errs.Buffer) ?? "";
						currentPath = currentPath.Replace('/', '\\').ToLower();
						var table = new Microsoft.VisualStudio.Shell.RunningDocumentTable(_Service.Site);

						foreach (var err in errs.Errors)
						{
							switch (err.Severity)
							{
								// Fatal records share the errors switch. Severities not listed
								// here are never filtered out.
								case SeverityWrapper.Fatal:
								case SeverityWrapper.Error:
									if (!_Filter.ShowErrors)
										continue;
									break;
								case SeverityWrapper.Warning:
									if (!_Filter.ShowWarnings)
										continue;
									break;
								case SeverityWrapper.Note:
									if (!_Filter.ShowNotes)
										continue;
									break;
							}

							bool sameFile = false;
							// If the comparison throws, sameFile stays false and the record is
							// shown as coming from another file.
							try
							{
								if (err.FileName != null && currentPath == err.FileName.Replace('/', '\\').ToLower())
									sameFile = true;
							}
							catch
							{
							}

							var t = CreateErrorTaskItem(err, errs.Buffer, sameFile);

							if (!string.IsNullOrEmpty(err.FileName))
							{
								try
								{
									// Links the task to its project item through the running
									// document table. A failed lookup is ignored and the task is
									// still added.
									t.HierarchyItem = table.GetHierarchyItem(err.FileName);
								}
								catch
								{
								}
							}

							Tasks.Add(t);
						}
					}

				}
				finally
				{
					ResumeRefresh();
				}
			}

			/// <summary>
			/// Swaps the filter and rebuilds the list from the stored records.
			/// </summary>
			internal void UpdateFilter(IntelliSenseErrorFilter filter)
			{
				_Filter = filter;
				CommitErrorList();
			}
		}

		/// <summary>
		/// A colourable item that takes its colours from the current theme by name, and falls back
		/// to its fixed colours.
		/// </summary>
		private class ColorableItemImpl : Microsoft.VisualStudio.Package.ColorableItem
		{
			private IVsUIShell _Shell;

			string _ThemeColor;
			string _BackupThemeColor;
			/// <summary>
			/// The category GUID under which both theme names are looked up.
			/// </summary>
			static readonly Guid guidColorizedSignatureHelp = new Guid("75a05685-00a8-4ded-bae5-e7a50bfa929a");

			public ColorableItemImpl(string name, string DisplayName, COLORINDEX foreColor, COLORINDEX backColor, Color hiForeColor, Color hiBackColor, FONTFLAGS font, string themeColor, string backupThemeColor, IVsUIShell shell)
				: base(name, DisplayName, foreColor, backColor, hiForeColor, hiBackColor, font)
			{
				_Shell = shell;
				this._ThemeColor = themeColor;
				this._BackupThemeColor = backupThemeColor;
			}

			public override int GetMergingPriority(out int priority)
			{
				priority = 0x2001;
				return VSConstants.S_OK;
			}

			public override int GetColorData(int cdElement, out uint crColor)
			{
				// Theme colours are only used when the shell supports IVsUIShell5 and a primary
				// theme name was given.
				if (_Shell is IVsUIShell5 && _ThemeColor != null)
				{
					// The background element takes the theme's background colour. If the primary theme
					// name yields nothing, the backup name is tried.
					var color = GetThemeColorRaw((IVsUIShell5)_Shell, guidColorizedSignatureHelp, _ThemeColor, cdElement == (int)__tagVSCOLORDATA.CD_BACKGROUND);
					if (color == null && _BackupThemeColor != null)
						color = GetThemeColorRaw((IVsUIShell5)_Shell, guidColorizedSignatureHelp, _BackupThemeColor, cdElement == (int)__tagVSCOLORDATA.CD_BACKGROUND);
					// A background that resolves to exactly 0 is replaced by the Plain Text
					// background from the plain text category, when that lookup gives a value.
					if (cdElement == (int)__tagVSCOLORDATA.CD_BACKGROUND && color != null && color == 0)
					{
						var text = GetThemeColorRaw((IVsUIShell5)_Shell, LanguageServiceImpl.guidPlainTextCategory, "Plain Text", true);
						if (text != null)
							color = text;
					}

					if (color != null)
					{
						// Drops the top byte and keeps the low 24 bits: 0xFF1E1E1E becomes
						// 0x1E1E1E.
						crColor = (color.Value & 0xFFFFFF);
						return VSConstants.S_OK;
					}
				}
				// Falls back to the base colours when there is no IVsUIShell5, no theme name, or
				// no colour from either name.
				return base.GetColorData(cdElement, out crColor);
			}
		}

		public override string Name => _InnerService.Name;

		public ILanguageService InnerService => _InnerService;

		/// <summary>
		/// Returns the cached SourceFile for the buffer. With createIfMissing false, an unknown
		/// buffer gives null; otherwise a new file is created, cached and told to report its
		/// closing through sourcefile_Closed.
		/// </summary>
		private SourceFile ProvideSourceFile(IVsTextLines buffer, bool createIfMissing = true)
		{
			if (_SourceFileCache.TryGetValue(buffer, out var f))
				return f;

			if (!createIfMissing)
				return null;

			var file = new SourceFile(buffer, this, _InnerService, sourcefile_Closed);
			_SourceFileCache[buffer] = file;

			return file;
		}

		/// <summary>
		/// Disposes and removes whatever is cached under the closing file's buffer; a buffer that
		/// is not in the cache is ignored.
		/// </summary>
		private void sourcefile_Closed(SourceFile file)
		{
			if (_SourceFileCache.TryGetValue(file.TextBuffer, out SourceFile f))
			{
				if (f != null)
					f.Dispose();
				_SourceFileCache.Remove(file.TextBuffer);
			}
		}

		/// <summary>
		/// The buffer counts as a watch-window buffer only when this user-data key holds the boxed
		/// int 1.
		/// </summary>
		const string watchWindowBufferSignature = "{944e3fe0-cd33-44a2-931c-1d7f842c9d05}";
		public static bool IsWatchWindowBuffer(IVsTextLines buffer)
		{
			if (buffer is IVsUserData user)
			{
				Guid watchWindowSignature = new Guid(watchWindowBufferSignature);
				// The HRESULT is not checked; any result other than a boxed int 1, including none
				// at all, gives false.
				user.GetData(ref watchWindowSignature, out var result);
				if (result is int && (int)result == 1)
				{
					return true;
				}
			}
			return false;
		}

		public override Microsoft.VisualStudio.Package.Colorizer GetColorizer(IVsTextLines buffer)
		{
			// Watch-window buffers get a colorizer over a scanner with no backend, and they do not
			// go into the SourceFile cache.
			if(IsWatchWindowBuffer(buffer))
			{
				ScannerImpl scanner = new ScannerImpl(buffer, _InnerService.GetTokenizer(), null);


				return new ColorizerImpl(this, buffer, scanner, null, null);
			}

			if(_InnerService.ColorableItems == null || _InnerService.ColorableItems.Length == 0)
				return base.GetColorizer(buffer);

			return ProvideSourceFile(buffer).ProvideColorizer();
		}

		public override string GetFormatFilterList()
		{
			return _InnerService.FormatFilterList;
		}

		public override Microsoft.VisualStudio.Package.ViewFilter CreateViewFilter(Microsoft.VisualStudio.Package.CodeWindowManager mgr, IVsTextView newView)
		{
			// Focus is applied at once, so the new view is treated as focused from the moment it
			// is created.
			var result = new ViewFilterImpl(mgr, newView, InnerService.SupportAutoBracesAroundSelection);
			result.OnSetFocus(newView);
			return result;
		}

		/// <summary>
		/// Only buffers already in the cache are handled. The backend decides through its out flag
		/// whether the save calls for a reparse.
		/// </summary>
		private void OnDocumentSaved(IVsTextLines lines)
		{
			
			if(_SourceFileCache.TryGetValue(lines, out var file))
			{
				if (file != null)
				{
					var be = file.Backend;
					bool ok = false;
					if (be != null)
						be.OnSourceSaved(out ok);

					if (ok)
						file.Reparse();
				}
			}
		}

		private static Color GetShellColor(IVsUIShell2 shell, __VSSYSCOLOREX color)
		{
			// Throws if the shell cannot supply the colour.
			ErrorHandler.ThrowOnFailure(shell.GetVSSysColorEx((int)color, out uint dword));
			return FromColorref(dword);
		}

		/// <summary>
		/// A result of 0xFF000000, or any exception from the shell, yields Color.Empty; any other
		/// value is read as a COLORREF.
		/// </summary>
		private static Color GetThemeColor(IVsUIShell5 shell, Guid guid, string name, bool isBackground)
		{
			try
			{
				uint dword = shell.GetThemedColor(ref guid, name, (uint)(isBackground ? __THEMEDCOLORTYPE.TCT_Background : __THEMEDCOLORTYPE.TCT_Foreground));
				if (dword == 0xFF000000)
				{
					return Color.Empty;
				}
				return FromColorref(dword);
			}
			catch
			{
				return Color.Empty;
			}
		}
		/// <summary>
		/// Follows the same rules as GetThemeColor, but gives null where that gives Color.Empty,
		/// and returns the value with its top byte still set.
		/// </summary>
		private static uint? GetThemeColorRaw(IVsUIShell5 shell, Guid guid, string name, bool isBackground)
		{
			try
			{
				uint dword = shell.GetThemedColor(ref guid, name, (uint)(isBackground ? __THEMEDCOLORTYPE.TCT_Background : __THEMEDCOLORTYPE.TCT_Foreground));
				if (dword == 0xFF000000)
				{
					return null;
				}
				return dword;
			}
			catch
			{
				return null;
			}
		}

		public bool ThemeWindow(IntPtr hwnd)
		{
			// Returns false when the shell service does not support IVsUIShell5.
			return GetService(typeof(SVsUIShell)) is IVsUIShell5 shell && shell.ThemeWindow(hwnd);
		}

		/// <summary>
		/// Tooltip colours start from shell system colours, and list colours start empty. On an
		/// IVsUIShell5 shell, theme colours then overwrite all eight, which can leave some of them
		/// as Color.Empty. The font comes from a fixed font-and-colour category.
		/// </summary>
		public CodeCompletionVisualSettings GetCompletionVisualSettings()
		{
			var storage = GetService(typeof(IVsFontAndColorStorage)) as IVsFontAndColorStorage;
			var ccs = new CodeCompletionVisualSettings();
			var shell = (IVsUIShell2)GetService(typeof(SVsUIShell));
			ccs.ToolTipColor = GetShellColor(shell, __VSSYSCOLOREX.VSCOLOR_SCREENTIP_BACKGROUND);
			ccs.ToolTipText = GetShellColor(shell, __VSSYSCOLOREX.VSCOLOR_SCREENTIP_TEXT);
			ccs.ToolTipFrame = GetShellColor(shell, __VSSYSCOLOREX.VSCOLOR_SCREENTIP_BORDER);
			ccs.HyperlinkColor = GetShellColor(shell, __VSSYSCOLOREX.VSCOLOR_PANEL_HYPERLINK);

			ccs.ListColor = Color.Empty;
			ccs.ListTextColor = Color.Empty;
			ccs.SelectedTextBackground = Color.Empty;
			ccs.SelectedTextColor = Color.Empty;


			if (shell is IVsUIShell5 shell5)
			{
				var guid = new Guid("624ed9c3-bdfd-41fa-96c3-7c824ea32e3d");
				ccs.ToolTipColor = GetThemeColor(shell5, guid, "ToolTip", true);
				ccs.ToolTipText = GetThemeColor(shell5, guid, "ToolTip", false);
				ccs.ToolTipFrame = GetThemeColor(shell5, guid, "ToolTipBorder", true);
				ccs.HyperlinkColor = GetThemeColor(shell5, guid, "PanelHyperlink", true);


				var guidCompletion = new Guid("92d153ee-57d7-431f-a739-0931ca3f7f70");
				ccs.ListColor = GetThemeColor(shell5, guidCompletion, "ListItem", true);
				ccs.ListTextColor = GetThemeColor(shell5, guidCompletion, "ListItem", false);
				ccs.SelectedTextBackground = GetThemeColor(shell5, guidCompletion, "ListItemSelected", true);
				ccs.SelectedTextColor = GetThemeColor(shell5, guidCompletion, "ListItemSelected", false);
			}

			try
			{
				Guid rguidCategory = new Guid("{C1614BB1-734F-4a31-BD42-5AE6275E16D2}");
				// The category is opened read-only with defaults loaded, and CloseCategory runs in
				// the finally block once it has opened. Any failure in this block is swallowed,
				// which leaves Font unset.
				ErrorHandler.ThrowOnFailure(storage.OpenCategory(ref rguidCategory, (uint)(__FCSTORAGEFLAGS.FCSF_READONLY | __FCSTORAGEFLAGS.FCSF_LOADDEFAULTS)));
				try
				{
					LOGFONTW[] pLOGFONT = new LOGFONTW[1];
					FontInfo[] pInfo = new FontInfo[1];
					ErrorHandler.ThrowOnFailure(storage.GetFont(pLOGFONT, pInfo));
					ccs.Font = Font.FromLogFont(pLOGFONT[0]);
				}
				finally
				{
					storage.CloseCategory();
				}
			}
			catch
			{
			}
			return ccs;
		}

		/// <summary>
		/// A COLORREF keeps red in its low byte: 0x00332211 gives R 0x11, G 0x22, B 0x33. The top
		/// byte is ignored and alpha is always 255.
		/// </summary>
		private static Color FromColorref(uint colorref)
		{
			return Color.FromArgb(((int)colorref) & 0xff, (((int)colorref) >> 8) & 0xff, (((int)colorref) >> 16) & 0xff);
		}

		Color DecodeVSColor(uint vsColor, Guid categoryID)
		{
			try
			{
				// The same encoded value fills both colour arguments. If the call fails, the
				// original value is read as a plain COLORREF.
				ErrorHandler.ThrowOnFailure(((IVsFontAndColorUtilities)GetService(typeof(SVsFontAndColorStorage))).GetRGBOfEncodedColor(vsColor, vsColor, ref categoryID, out uint colorref));
				vsColor = colorref;
			}
			catch
			{ }
			return FromColorref(vsColor);
		}

		/// <summary>
		/// User-data key under which a buffer stores its immediate completion context.
		/// </summary>
		readonly static Guid ImmediateWindowExtensionGuid = new Guid("{117EA35A-A5F7-459A-ADE3-AF94B500AD83}");

		/// <summary>
		/// Buffers that support IVsUserData store the context on the buffer itself. Other buffers
		/// keep it in _CompletionContextDict, keyed by view and guarded by a lock.
		/// </summary>
		internal void SetImmediateViewContext(IVsTextView view, ImmediateCompletionFilter.CompletionContext context)
		{
			ErrorHandler.ThrowOnFailure(view.GetBuffer(out IVsTextLines lines));
			if(lines is IVsUserData ud)
			{
				var guid = ImmediateWindowExtensionGuid;
				ErrorHandler.ThrowOnFailure(ud.SetData(ref guid, context));
			}
			else
			{
				lock (_CompletionContextDict)
					_CompletionContextDict[view] = context;
			}
		}

		/// <summary>
		/// Mirrors SetImmediateViewContext. A failed GetData, a value of another type, or a missing
		/// dictionary entry all give null.
		/// </summary>
		internal ImmediateCompletionFilter.CompletionContext GetImmediateViewContext(IVsTextView view)
		{
			ErrorHandler.ThrowOnFailure(view.GetBuffer(out IVsTextLines lines));
			if (lines is IVsUserData ud)
			{
				var guid = ImmediateWindowExtensionGuid;
				if (ErrorHandler.Failed(ud.GetData(ref guid, out object context)))
					return null;
				return context as ImmediateCompletionFilter.CompletionContext;
			}
			else
			{
				ImmediateCompletionFilter.CompletionContext result;
				lock (_CompletionContextDict)
					if (!_CompletionContextDict.TryGetValue(view, out result))
						result = null;
				return result;
			}
		}

		/// <summary>
		/// Reads keyword, string and comment colours from the GetTextManagerID category, plain and
		/// selected text from the plain text category, and the link colour from the text editor
		/// category. All of them are decoded with the first category. Shell theme colours fill the
		/// rest.
		/// </summary>
		public CodeVisualSettings GetCodeVisualSettings()
		{
			CodeVisualSettings ret = new CodeVisualSettings();
			Guid category = GetTextManagerID();
			var colorStorage = GetService(typeof(IVsFontAndColorStorage)) as IVsFontAndColorStorage;
			if (colorStorage is IVsFontAndColorStorage storage)
			{
				// This open has to return exactly S_OK, while the later two accept any success
				// code. Each category is closed only if it was opened.
				if (storage.OpenCategory(ref category, (uint)(__FCSTORAGEFLAGS.FCSF_READONLY | __FCSTORAGEFLAGS.FCSF_LOADDEFAULTS)) == VSConstants.S_OK)
					try
					{
						ColorableItemInfo[] cii = new ColorableItemInfo[1];
						// The single-element array is reused for each item. A colour is only taken
						// when the item lookup succeeds and its foreground is marked valid.
						if (ErrorHandler.Succeeded(storage.GetItem("Keyword", cii)) && cii[0].bForegroundValid != 0)
							ret.Keyword = DecodeVSColor(cii[0].crForeground, category);
						if (ErrorHandler.Succeeded(storage.GetItem("String", cii)) && cii[0].bForegroundValid != 0)
							ret.String = DecodeVSColor(cii[0].crForeground, category);
						if (ErrorHandler.Succeeded(storage.GetItem("Comment", cii)) && cii[0].bForegroundValid != 0)
							ret.Comment = DecodeVSColor(cii[0].crForeground, category);
					}
					finally
					{
						storage.CloseCategory();
					}
			}
			Guid plainTextCategory = guidPlainTextCategory;
			if (colorStorage is IVsFontAndColorStorage storage2 && ErrorHandler.Succeeded(storage2.OpenCategory(ref plainTextCategory, (uint)(__FCSTORAGEFLAGS.FCSF_READONLY | __FCSTORAGEFLAGS.FCSF_LOADDEFAULTS))))
			{
				try
				{
					ColorableItemInfo[] cii = new ColorableItemInfo[1];
					if (ErrorHandler.Succeeded(storage2.GetItem("Plain Text", cii)))
					{
						if (cii[0].bForegroundValid != 0)
							ret.NormalText = DecodeVSColor(cii[0].crForeground, category);
						if (cii[0].bBackgroundValid != 0)
							ret.TextEditorBackground = DecodeVSColor(cii[0].crBackground, category);
					}
					if (ErrorHandler.Succeeded(storage2.GetItem("Selected Text", cii)))
					{
						if (cii[0].bForegroundValid != 0)
							ret.SelectionForeground = DecodeVSColor(cii[0].crForeground, category);
						if (cii[0].bBackgroundValid != 0)
							ret.SelectionBackground = DecodeVSColor(cii[0].crBackground, category);
					}
				}
				finally
				{
					storage2.CloseCategory();
				}
			}
			Guid textEditorCategory = guidTextEditorCategory;
			if (colorStorage is IVsFontAndColorStorage storage3 && ErrorHandler.Succeeded(storage3.OpenCategory(ref textEditorCategory, (uint)(__FCSTORAGEFLAGS.FCSF_READONLY | __FCSTORAGEFLAGS.FCSF_LOADDEFAULTS))))
			{
				try
				{
					ColorableItemInfo[] cii = new ColorableItemInfo[1];
					if (ErrorHandler.Succeeded(storage3.GetItem("urlformat", cii)) && cii[0].bForegroundValid != 0)
						ret.Link = DecodeVSColor(cii[0].crForeground, category);
				}
				finally
				{
					storage3.CloseCategory();
				}
			}
			var shellGuid = new Guid("{624ed9c3-bdfd-41fa-96c3-7c824ea32e3d}");
			ret.Grid = GetThemedColor(shellGuid, "ToolWindowContentGrid", true);
			ret.ControlBackground = GetThemedColor(shellGuid, "CommandShelfBackgroundGradientMiddle", true);
			ret.ComboBoxText = GetThemedColor(shellGuid, "ComboBoxText", true);
			ret.ComboBoxBackground = GetThemedColor(shellGuid, "ComboBoxBackground", true);
			ret.ComboBoxBorder = GetThemedColor(shellGuid, "ComboBoxBorder", true);
			ret.ComboBoxGlyph = GetThemedColor(shellGuid, "ComboBoxGlyph", true);
			ret.ComboBoxMouseDownBackground = GetThemedColor(shellGuid, "ComboBoxMouseDownBackground", true);
			ret.ComboBoxMouseDownBorder = GetThemedColor(shellGuid, "ComboBoxMouseDownBorder", true);
			ret.ComboBoxMouseOverBackground = GetThemedColor(shellGuid, "ComboBoxMouseOverBackgroundMiddle1", true);
			ret.ComboBoxMouseOverBorder = GetThemedColor(shellGuid, "ComboBoxMouseOverBorder", true);
			ret.ComboBoxMouseOverGlyph = GetThemedColor(shellGuid, "ComboBoxMouseOverGlyph", true);

			ret.ToolWindowBackground = GetThemedColor(shellGuid, "ToolWindowBackground", true);
			ret.ToolWindowText = GetThemedColor(shellGuid, "ToolWindowText", true);
			// An empty theme text colour falls back to the system control text colour.
			if (ret.ToolWindowText == Color.Empty)
				ret.ToolWindowText = SystemColors.ControlText;

			return ret;
		}

		public override ImageList GetImageList()
		{
			// Each call inserts the engine's custom icons into the base image list before
			// returning it.
			var lst = base.GetImageList();
			_InnerService.InsertCustomIconsToServiceImageList(lst);
			return lst;
		}

		/// <summary>
		/// Used to skip repeated notices for the same view, and read by GetLastActiveSource.
		/// </summary>
		IVsTextView _LastKnownActiveView;
		public override void OnActiveViewChanged(IVsTextView textView)
		{
			// The base service is told about a null view or a change of view; a repeated non-null
			// view is not passed on.
			if (_LastKnownActiveView != textView || textView == null)
				base.OnActiveViewChanged(textView);

			if (_LastKnownActiveView != textView)
			{
				_LastKnownActiveView = textView;

				// Switches the error list to the new file's last known errors, then lets its
				// backend ask for a reparse. A view whose buffer is not cached leaves the previous
				// list in place.
				if (textView != null && ErrorHandler.Succeeded(textView.GetBuffer(out var buffer)) && buffer != null)
				{
					var file = ProvideSourceFile(buffer, false);
					if (file != null)
					{
						if(ErrorProvider!=null)
							ErrorProvider.SetErrorList(file.LastKnownErrors, buffer);

						if (file.Backend != null)
						{
							file.Backend.OnSourceFileActivated(out bool needsReload);
							if (needsReload)
								file.Reparse();
						}
					}
				}
				else
				{
					// A null view, or one whose buffer can't be read, clears the error list.
					if (ErrorProvider != null)
						ErrorProvider.SetErrorList(null, null);
				}
			}
		}

		public string GetFilePath(IVsTextLines buffer)
		{
			return Microsoft.VisualStudio.Package.FilePathUtilities.GetFilePath(buffer);
		}

		public override Microsoft.VisualStudio.Package.ParseRequest CreateParseRequest(Microsoft.VisualStudio.Package.Source s, int line, int idx, Microsoft.VisualStudio.Package.TokenInfo info, string sourceText, string fname, Microsoft.VisualStudio.Package.ParseReason reason, IVsTextView view)
		{
			var ret = base.CreateParseRequest(s, line, idx, info, sourceText, fname, reason, view);
			// For Goto on a SourceImpl, the token info is replaced with the one at the requested
			// line and column; if that lookup throws, the base token info is kept.
			if (reason == Microsoft.VisualStudio.Package.ParseReason.Goto)
			{
				if (s is SourceImpl)
				{
					try
					{
						ret.TokenInfo = (s as SourceImpl).GetTokenInfo(line, idx);
					}
					catch
					{
					}
				}
			}
			return ret;
		}

		public void SetIntelliSenseErrorFilter(IntelliSenseErrorFilter filter)
		{
			// Before initialization or after Dispose there is no provider, and the filter is
			// dropped.
			var prov = ErrorProvider;
			if (prov != null)
				prov.UpdateFilter(filter);
		}

		/// <summary>
		/// Opens the file with the new document state set to provisional, and restores that state
		/// in finally so later opens are not affected. It then shows and selects the span, and by
		/// default switches the buffer to this engine's language service ID.
		/// </summary>
		public IVsTextView GoTo(string fileName, TextSpanWrapper span, bool alwaysAssignToSameEngine = true)
		{
			var openDoc = (IVsUIShellOpenDocument3)GetService(typeof(SVsUIShellOpenDocument));
			IVsNewDocumentStateContext stateContext = null;
			if (openDoc != null)
			{
				Guid reason = _InnerService.GetType().GUID;
				stateContext = openDoc.SetNewDocumentState((uint)__VSNEWDOCUMENTSTATE.NDS_Provisional, ref reason);
			}

			IVsTextView view;
			try
			{
				VsShellUtilities.OpenDocument(Site, fileName, VSConstants.LOGVIEWID_Code, out IVsUIHierarchy hier, out uint itemId, out IVsWindowFrame frame, out view);
			}
			finally
			{
				if (stateContext != null)
					stateContext.Restore();
			}

			if (view != null && span != null)
			{
				ErrorHandler.ThrowOnFailure(view.EnsureSpanVisible(WrapperConverters.Convert(span)));
				ErrorHandler.ThrowOnFailure(view.SetSelection(span.iStartLine, span.iStartIndex, span.iEndLine, span.iEndIndex));
			}

			if (view != null && alwaysAssignToSameEngine)
			{
				view.GetBuffer(out IVsTextLines lines);
				if (lines != null && ErrorHandler.Succeeded(lines.GetLanguageServiceID(out Guid currentService)) && currentService != _InnerService.GetType().GUID)
				{
					Guid ownService = _InnerService.GetType().GUID;
					lines.SetLanguageServiceID(ref ownService);
				}
			}

			return view;
		}

		/// <summary>
		/// Filters installed per view through InstallStatementCompletion. Unlike the context
		/// dictionary below, it is used without a lock.
		/// </summary>
		readonly Dictionary<IVsTextView, ImmediateCompletionFilter> _ImmediateFilters = new Dictionary<IVsTextView, ImmediateCompletionFilter>();
		readonly Dictionary<IVsTextView, ImmediateCompletionFilter.CompletionContext> _CompletionContextDict = new Dictionary<IVsTextView, ImmediateCompletionFilter.CompletionContext>();

		public int EnableStatementCompletion(int fEnable, int iStartIndex, int iEndIndex, IVsTextView pTextView)
		{
			// A view with no installed filter gives E_INVALIDARG.
			_ImmediateFilters.TryGetValue(pTextView, out var filter);
			if (filter == null)
				return VSConstants.E_INVALIDARG;
			filter.EnableStatementCompletion(fEnable != 0, iStartIndex, iEndIndex);
			return 0;
		}

		public int EnableStatementCompletion_Deprecated(int fEnable, int iStartIndex, int iEndIndex)
		{
			return VSConstants.E_NOTIMPL;
		}

		public int GetFilter(IVsTextView pTextView, out IVsTextViewFilter ppFilter)
		{
			// S_FALSE with a null filter means no filter is installed for the view; otherwise the
			// installed filter is returned with 0.
			_ImmediateFilters.TryGetValue(pTextView, out var filter);
			if (filter == null)
			{
				ppFilter = null;
				// There is no filter for this view.
				return VSConstants.S_FALSE;
			}
			ppFilter = filter;
			return 0;
		}

		public int InstallStatementCompletion(int fInstall, IVsTextView pCmdWinView, int fInitialEnable)
		{
			if (pCmdWinView == null)
				return VSConstants.E_POINTER;
			// A non-zero install flag registers a new filter for the view, enabled as the
			// initial-enable flag says. A zero flag removes the view's filter and disposes it, and
			// fails when there is none.
			if (fInstall != 0)
			{
				var filter = new ImmediateCompletionFilter(this, pCmdWinView);
				filter.EnableStatementCompletion(fInitialEnable != 0, 0, 0);
				_ImmediateFilters[pCmdWinView] = filter;
			}
			else
			{
				_ImmediateFilters.TryGetValue(pCmdWinView, out var filter);
				if (filter == null)
					return VSConstants.E_INVALIDARG;
				_ImmediateFilters.Remove(pCmdWinView);
				filter.Dispose();
			}
			return 0;
		}

		/// <summary>
		/// Needs a filter for the view, creates the buffer's SourceFile if needed, and passes the
		/// statement span and context on to the filter.
		/// </summary>
		public int SetCompletionContext(string pszFilePath, IVsTextLines pBuffer, TextSpan[] ptsCurStatement, object punkContext, IVsTextView pTextView)
		{
			_ImmediateFilters.TryGetValue(pTextView, out var filter);
			if (filter == null)
				return VSConstants.E_INVALIDARG;
			var src = ProvideSourceFile(pBuffer, true);
			if (src == null)
				return VSConstants.S_FALSE;
			filter.SetCompletionContext(pszFilePath, src, pBuffer, ptsCurStatement, punkContext);
			return 0;
		}

		public int SetCompletionContext_Deprecated(string pszFilePath, IVsTextLines pBuffer, TextSpan[] ptsCurStatement, object punkContext)
		{
			return VSConstants.E_NOTIMPL;
		}

		public override int ValidateBreakpointLocation(IVsTextBuffer buffer, int line, int col, TextSpan[] pCodeSpan)
		{
			pCodeSpan[0].iStartLine = pCodeSpan[0].iEndLine = line;
			pCodeSpan[0].iStartIndex = pCodeSpan[0].iEndIndex = 0;
			return VSConstants.S_OK;
		}

		/// <summary>
		/// Enumerates a string array from a moving position; Clone copies the position but shares
		/// the array.
		/// </summary>
		class EnumBSTR : IVsEnumBSTR
		{
			string[] _Data;
			int _Index;
			public EnumBSTR(string[] data, int index = 0)
			{
				_Data = data;
				_Index = index;
			}

			public int Clone(out IVsEnumBSTR ppEnum)
			{
				ppEnum = new EnumBSTR(_Data, _Index);
				return VSConstants.S_OK;
			}

			public int GetCount(out uint pceltCount)
			{
				// Gives the total length whatever the current position is.
				pceltCount = (uint)_Data.Length;
				return VSConstants.S_OK;
			}

			public int Next(uint celt, string[] rgelt, out uint pceltFetched)
			{
				// With 5 items, index 3 and celt 4, two items are fetched and the index becomes 5,
				// returning S_OK. The next call fetches 0 and returns S_FALSE. A negative
				// remainder is clamped to 0.
				int fetched = Math.Min((int)celt, _Data.Length - _Index);
				if (fetched < 0)
					fetched = 0;

				for (int i = 0; i < fetched; i++)
					rgelt[i] = _Data[_Index++];

				pceltFetched = (uint)fetched;

				if (pceltFetched != 0)
					return VSConstants.S_OK;
				else
					return VSConstants.S_FALSE;
			}

			public int Reset()
			{
				_Index = 0;
				return VSConstants.S_OK;
			}

			public int Skip(uint celt)
			{
				// Skipping past the end stops at the end and still returns S_OK.
				_Index = Math.Min(_Index + (int)celt, _Data.Length);
				return VSConstants.S_OK;
			}
		}

		/// <summary>
		/// Uses the engine's expressions for the given range when it produces any; otherwise the
		/// base service answers.
		/// </summary>
		public override int GetProximityExpressions(IVsTextBuffer buffer, int line, int col, int cLines, out IVsEnumBSTR ppEnum)
		{
			if (buffer is IVsTextLines lines)
			{
				var src = ProvideSourceFile(lines, true);
				if (src != null)
				{
					var exprs = src.GetProximityExpressions(lines, line, col, cLines);
					if (exprs != null && exprs.Length > 0)
					{
						ppEnum = new EnumBSTR(exprs);
						return VSConstants.S_OK;
					}
				}
			}

			return base.GetProximityExpressions(buffer, line, col, cLines, out ppEnum);
		}

		/// <summary>
		/// Finds a SourceFile only for a document that is open in a window with a text view and
		/// whose buffer is already cached; it never creates one.
		/// </summary>
		private SourceFile LookupSourceFileObject(string fileName)
		{
			if (!VsShellUtilities.IsDocumentOpen(Site, fileName, Guid.Empty, out IVsUIHierarchy hier, out var id, out var wf))
				return null;

			if (wf == null)
				return null;

			var view = VsShellUtilities.GetTextView(wf);
			if (view == null)
				return null;

			if (ErrorHandler.Failed(view.GetBuffer(out IVsTextLines lines)) || lines == null)
				return null;

			return ProvideSourceFile(lines, false);
		}

		/// <summary>
		/// Gives the backend of the last active view's cached SourceFile, or null when there is no
		/// view, no buffer or no cached file.
		/// </summary>
		public ISourceFileBackend GetLastActiveSource()
		{
			if(_LastKnownActiveView != null && ErrorHandler.Succeeded(_LastKnownActiveView.GetBuffer(out var lines)) && lines != null)
			{
				var file = ProvideSourceFile(lines, false);
				if (file != null)
					return file.Backend;
			}
			return null;
		}

		public ISourceFileBackend LookupSourceBackend(string fileName)
		{
			var file = LookupSourceFileObject(fileName);
			if (file == null)
				return null;

			return file.Backend;
		}

		/// <summary>
		/// Returns false when the old path is not open or not cached; otherwise the SourceFile
		/// rebuilds its backend for the new path.
		/// </summary>
		public bool ReplaceBackendForRenamedFile(string oldPath, string newPath)
		{
			var file = LookupSourceFileObject(oldPath);
			if (file == null)
				return false;

			file.RecreateBackend(newPath);
			return true;
		}

		public override Microsoft.VisualStudio.Package.CodeWindowManager CreateCodeWindowManager(IVsCodeWindow codeWindow, Microsoft.VisualStudio.Package.Source source)
		{
			return new CodeWindowManagerImpl(codeWindow, source);
		}

		private class CodeWindowManagerImpl : Microsoft.VisualStudio.Package.CodeWindowManager
		{
			public CodeWindowManagerImpl(IVsCodeWindow codeWindow, Microsoft.VisualStudio.Package.Source source) : base(source.LanguageService, codeWindow, source)
			{
			}

			/// <summary>
			/// The backend is told the code window is attached before the base adds adornments.
			/// RemoveAdornments likewise tells it the window is detached before the base removes
			/// them.
			/// </summary>
			public override int AddAdornments()
			{
				if (Source is SourceImpl src)
				{
					var be = src.SourceFile.Backend;
					if (be != null)
						be.OnCodeWindowAttached(CodeWindow, true);
				}


				return base.AddAdornments();
			}

			public override int RemoveAdornments()
			{
				if (Source is SourceImpl src)
				{
					var be = src.SourceFile.Backend;
					if (be != null)
						be.OnCodeWindowAttached(CodeWindow, false);
				}
				return base.RemoveAdornments();
			}
		}

		public ISourceObject GetSourceObjectForView(IVsTextView view)
		{
			return GetSource(view) as SourceImpl;
		}

		public bool UndoInProgress => ActiveUndoCount != 0;

		public ICodeMapProvider CodeMapProvider => _CodeMapProvider;

		/// <summary>
		/// Turns the code map on: its provider lives on this service's site and tags the nodes it
		/// makes with the engine's language id.
		/// </summary>
		public void EnableCodeMap(Guid menuGroupId, int firstCommandId, CodeMapGoToHandler goToHandler, ICodeMapCommand[] commands, BasicExceptionHandler exceptionHandler, int showCodeMapCommandId, bool alwaysShowCodeMapCommand)
		{
			// Each call replaces the previous provider. The provider is built on this service's
			// site and uses the engine type's GUID.
			_CodeMapProvider = new CodeMapProvider(Site, _InnerService.GetType().GUID, menuGroupId, firstCommandId, goToHandler, commands, exceptionHandler);
			_ShowCodeMapCommandId = showCodeMapCommandId;
			_AlwaysShowCodeMapCommand = alwaysShowCodeMapCommand;
		}

		public Color GetThemedColor(Guid guid, string name, bool background)
		{
			return GetThemeColor((IVsUIShell5)_Shell, guid, name, background);
		}

		/// <summary>
		/// Walks up the WPF visual tree from the view host to the first DockPanel whose type is
		/// named WpfMultiViewHost, then inserts the bar as that panel's first child. Returns null
		/// when the view has no user data, no WPF host, or no such panel.
		/// </summary>
		public ISmartNavigationBar TryCreateSmartNavigationBar(IVsTextView view)
		{
			object wrap;
			if (!(view is IVsUserData ud))
				return null;
			var hostGuid = new Guid("{8c40265e-9fdb-4f54-a0fd-ebb72b7d0476}");
			ud.GetData(ref hostGuid, out wrap);

			if (!(wrap is IWpfTextViewHost host))
				return null;

			for (System.Windows.DependencyObject w = host.HostControl; w != null; w = System.Windows.Media.VisualTreeHelper.GetParent(w))
			{
				if(w is DockPanel d && w.GetType().Name == "WpfMultiViewHost")
				{
					var background = GetThemedColor(new Guid("{624ed9c3-bdfd-41fa-96c3-7c824ea32e3d}"), "ComboBoxBackground", true);
					// Packs the colour as a COLORREF with red in the low byte: R 0x11, G 0x22, B
					// 0x33 gives 0x00332211.
					var colorref = (uint)background.B << 16 | (uint)background.G << 8 | (uint)background.R;

					var handle = ((IVsUIShell5)_Shell).CreateThemedImageList(GetImageList().Handle, colorref);
					var bar = new DravidorVsWpfGUI.SmartNavigationBar(this, handle, host.HostControl);
					d.Children.Insert(0, bar);
					return bar;
				}
			}

			return null;
		}
		/// <summary>
		/// Shared categories read by GetCodeVisualSettings, GetTextManagerID and ColorableItemImpl.
		/// </summary>
		public static readonly Guid guidPlainTextCategory = new Guid("{58E96763-1D3B-4E05-B6BA-FF7115FD0B7B}");
		public static readonly Guid guidTextEditorCategory = new Guid("{A27B4E24-A735-4D1D-B8E7-9716E1E3D8E0}");

		/// <summary>
		/// The explicit interface members forward to the base service.
		/// </summary>
		bool ILanguageServiceWrapper.IsDebugging => base.IsDebugging;

		object ILanguageServiceWrapper.GetService(Type type)
		{
			return base.GetService(type);
		}

		/// <summary>
		/// A lazy iterator that fetches one cookie at a time and stops at the first failure or
		/// empty fetch. Only documents whose data is IVsTextLines are yielded, and each data
		/// pointer is released before the yield. It needs _RunningDocumentTable to be set.
		/// </summary>
		public IEnumerable<RunningDocument> EnumerateRunningDocuments()
		{
			ErrorHandler.ThrowOnFailure(_RunningDocumentTable.GetRunningDocumentsEnum(out IEnumRunningDocuments enumDocs));
			uint[] docCookie = new uint[1];
			while(ErrorHandler.Succeeded(enumDocs.Next(1, docCookie, out uint fetched)) && fetched == 1)
			{
				uint flags, editLocks, readLocks;
				string name;
				IVsHierarchy hierarchy;
				uint itemid;
				IVsTextLines lines = null;
				IntPtr unknown = IntPtr.Zero;
				try
				{
					_RunningDocumentTable.GetDocumentInfo(docCookie[0], out flags, out readLocks, out editLocks, out name, out hierarchy, out itemid, out unknown);
					if (unknown != IntPtr.Zero)
						lines = Marshal.GetObjectForIUnknown(unknown) as IVsTextLines;
				}
				finally
				{
					if (unknown != IntPtr.Zero)
						Marshal.Release(unknown);
				}
				if (lines != null)
					yield return new RunningDocument { Lines = lines, Id = itemid, Path = name };
			}
		}

		/// <summary>
		/// A null predicate does nothing. Only open buffers that currently use oldService and whose
		/// path passes the predicate are switched, and the callback runs before each switch.
		/// </summary>
		public void ReplaceLanguageServiceForOpenFiles(Guid oldService, Guid newService, FilePredicate predicate, FileCallback preUpdateCallback)
		{
			if (predicate == null)
				return;
			foreach(var file in EnumerateRunningDocuments())
			{
				if(ErrorHandler.Failed(file.Lines.GetLanguageServiceID(out var guid)))
					continue;
				if (guid != oldService)
					continue;
				if(predicate(file.Path))
				{
					if (preUpdateCallback != null)
						preUpdateCallback(file.Path);
					file.Lines.SetLanguageServiceID(ref newService);
				}
			}
		}

		public void ReparseSourceFiles(FilePredicate predicate, FileCallback preUpdateCallback)
		{
			if (predicate == null)
				return;
			// Iterates over a snapshot, so a reparse or callback that changes the cache cannot
			// break the loop. Buffers with no file path are skipped.
			foreach (var p in _SourceFileCache.ToList())
			{
				if (p.Key == null || p.Value == null)
					continue;
				var path = Microsoft.VisualStudio.Package.FilePathUtilities.GetFilePath(p.Key);
				if(path != null)
				{
					if (predicate(path))
					{
						if (preUpdateCallback != null)
							preUpdateCallback(path);
						p.Value.Reparse();
					}
				}
			}
		}
	}
}
