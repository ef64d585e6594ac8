// Part of the Visual Studio stand-in: the site that Visual Studio gives a language service, with
// the services the language service calls (running document table, UI shell, fonts and colours,
// open documents), and the editor's text buffers and views, held in memory. ComProxy exposes
// them as the Visual Studio interfaces.
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;

namespace VisualStudioStandIn
{
	/// <summary>
	/// A plain service container whose Package is an unsited package.
	/// </summary>
	public class Site : ServiceContainer
	{
		public readonly RunningDocumentTable Documents = new RunningDocumentTable();
		public readonly UIShell Shell = new UIShell();
		public readonly FontsAndColors FontsAndColors = new FontsAndColors();
		public readonly OpenDocuments Editors;

		public Site()
		{
			AddService(typeof(Package), new StandInPackage());
			Add(typeof(SVsRunningDocumentTable), ComProxy.Wrap<IVsRunningDocumentTable>(Documents, typeof(IVsRunningDocumentTable4)));
			Add(typeof(IVsRunningDocumentTable), GetService(typeof(SVsRunningDocumentTable)));
			Add(typeof(SVsUIShell), ComProxy.Wrap<IVsUIShell>(Shell, typeof(IVsUIShell2), typeof(IVsUIShell5)));
			var colors = ComProxy.Wrap<IVsFontAndColorStorage>(FontsAndColors, typeof(IVsFontAndColorUtilities));
			Add(typeof(IVsFontAndColorStorage), colors);
			Add(typeof(SVsFontAndColorStorage), colors);
			Editors = new OpenDocuments(Documents);
			Add(typeof(SVsUIShellOpenDocument), ComProxy.Wrap<IVsUIShellOpenDocument>(Editors, typeof(IVsUIShellOpenDocument3)));
			Add(typeof(IVsUIShellOpenDocument), GetService(typeof(SVsUIShellOpenDocument)));
		}

		readonly Dictionary<Type, object> _VsServices = new Dictionary<Type, object>();

		/// <summary>
		/// Visual Studio's services are asked for by a type that the instance does not implement,
		/// which ServiceContainer refuses.
		/// </summary>
		public void Add(Type serviceType, object instance) => _VsServices[serviceType] = instance;

		public override object GetService(Type serviceType) => _VsServices.TryGetValue(serviceType, out var s) ? s : base.GetService(serviceType);

		class StandInPackage : Package
		{
		}
	}

	public class TextBuffer
	{
		public readonly List<string> Lines;
		public readonly string FilePath;
		public Guid LanguageService;
		public readonly Dictionary<Guid, object> Data = new Dictionary<Guid, object>();
		readonly IVsTextLines _Vs;

		public TextBuffer(string text, string filePath = null)
		{
			Lines = text.Replace("\r\n", "\n").Split('\n').ToList();
			FilePath = filePath;
			_Vs = ComProxy.Wrap<IVsTextLines>(this, typeof(IVsTextBuffer), typeof(IVsUserData), typeof(IPersistFileFormat));
		}

		public IVsTextLines AsVs() => _Vs;

		public int GetLineCount(out int piLineCount)
		{
			piLineCount = Lines.Count;
			return VSConstants.S_OK;
		}

		public int GetLengthOfLine(int iLine, out int piLength)
		{
			piLength = Lines[iLine].Length;
			return VSConstants.S_OK;
		}

		public int GetLastLineIndex(out int piLine, out int piIndex)
		{
			piLine = Lines.Count - 1;
			piIndex = Lines[piLine].Length;
			return VSConstants.S_OK;
		}

		public int GetLineText(int iStartLine, int iStartIndex, int iEndLine, int iEndIndex, out string pbstrBuf)
		{
			// Lines are joined with \n whatever the file used, where Visual Studio's buffer
			// returns each line's own line break.
			var text = string.Join("\n", Lines.Skip(iStartLine).Take(iEndLine - iStartLine + 1));
			int end = text.Length - (Lines[iEndLine].Length - iEndIndex);
			pbstrBuf = text.Substring(iStartIndex, end - iStartIndex);
			return VSConstants.S_OK;
		}

		public int GetLanguageServiceID(out Guid pguidLangService)
		{
			pguidLangService = LanguageService;
			return VSConstants.S_OK;
		}

		public int SetLanguageServiceID(ref Guid guidLangService)
		{
			LanguageService = guidLangService;
			return VSConstants.S_OK;
		}

		public int GetData(ref Guid riidKey, out object pvtData)
		{
			return Data.TryGetValue(riidKey, out pvtData) ? VSConstants.S_OK : VSConstants.E_FAIL;
		}

		public int SetData(ref Guid riidKey, object vtData)
		{
			Data[riidKey] = vtData;
			return VSConstants.S_OK;
		}

		public int GetCurFile(out string ppszFilename, out uint pnFormatIndex)
		{
			ppszFilename = FilePath;
			pnFormatIndex = 0;
			return FilePath == null ? VSConstants.E_FAIL : VSConstants.S_OK;
		}
	}

	public class TextView
	{
		public readonly TextBuffer Buffer;
		public int CaretLine, CaretColumn;
		public TextSpan Selection, Visible;
		public readonly Dictionary<Guid, object> Data = new Dictionary<Guid, object>();
		/// <summary>
		/// The command filters, the last added first in the chain, and the editor behind them.
		/// </summary>
		public readonly List<IOleCommandTarget> Filters = new List<IOleCommandTarget>();
		public readonly EditorCommands Editor = new EditorCommands();
		readonly IVsTextView _Vs;

		public TextView(TextBuffer buffer)
		{
			Buffer = buffer;
			_Vs = ComProxy.Wrap<IVsTextView>(this, typeof(IVsUserData));
		}

		public IVsTextView AsVs() => _Vs;

		public int GetBuffer(out IVsTextLines ppBuffer)
		{
			ppBuffer = Buffer.AsVs();
			return VSConstants.S_OK;
		}

		public int GetCaretPos(out int piLine, out int piColumn)
		{
			piLine = CaretLine;
			piColumn = CaretColumn;
			return VSConstants.S_OK;
		}

		public int SetSelection(int iAnchorLine, int iAnchorCol, int iEndLine, int iEndCol)
		{
			Selection = new TextSpan { iStartLine = iAnchorLine, iStartIndex = iAnchorCol, iEndLine = iEndLine, iEndIndex = iEndCol };
			CaretLine = iEndLine;
			CaretColumn = iEndCol;
			return VSConstants.S_OK;
		}

		public int EnsureSpanVisible(TextSpan span)
		{
			Visible = span;
			return VSConstants.S_OK;
		}

		public int AddCommandFilter(IOleCommandTarget pNewCmdTarg, out IOleCommandTarget ppNextCmdTarg)
		{
			ppNextCmdTarg = Filters.FirstOrDefault() ?? ComProxy.Wrap<IOleCommandTarget>(Editor);
			Filters.Insert(0, pNewCmdTarg);
			return VSConstants.S_OK;
		}

		public int RemoveCommandFilter(IOleCommandTarget pCmdTarg)
		{
			Filters.Remove(pCmdTarg);
			return VSConstants.S_OK;
		}

		public int GetData(ref Guid riidKey, out object pvtData)
		{
			return Data.TryGetValue(riidKey, out pvtData) ? VSConstants.S_OK : VSConstants.E_FAIL;
		}
	}

	/// <summary>
	/// The editor's own command handling at the end of a view's filter chain: it records what
	/// reaches it.
	/// </summary>
	public class EditorCommands
	{
		public readonly List<uint> Executed = new List<uint>();

		/// <summary>
		/// It only records the command ID; Visual Studio's editor carries the command out.
		/// </summary>
		public int Exec(ref Guid pguidCmdGroup, uint nCmdID, uint nCmdexecopt, IntPtr pvaIn, IntPtr pvaOut)
		{
			Executed.Add(nCmdID);
			return VSConstants.S_OK;
		}

		/// <summary>
		/// prgCmds is left untouched, so no command is marked supported, where Visual Studio's
		/// editor sets each command's flags.
		/// </summary>
		public int QueryStatus(ref Guid pguidCmdGroup, uint cCmds, OLECMD[] prgCmds, IntPtr pCmdText)
		{
			return VSConstants.S_OK;
		}
	}

	public class RunningDocumentTable
	{
		public class Document
		{
			public uint Cookie;
			public string Path;
			public TextBuffer Buffer;
		}

		public readonly List<Document> Documents = new List<Document>();
		readonly Dictionary<uint, IVsRunningDocTableEvents> _Sinks = new Dictionary<uint, IVsRunningDocTableEvents>();
		uint _NextCookie = 1;

		public Document Open(string path, TextBuffer buffer)
		{
			var doc = new Document { Cookie = _NextCookie++, Path = path, Buffer = buffer };
			Documents.Add(doc);
			return doc;
		}

		/// <summary>
		/// Saving tells every advised sink.
		/// </summary>
		public void Save(Document doc)
		{
			foreach (var sink in _Sinks.Values.ToList())
				sink.OnAfterSave(doc.Cookie);
		}

		public int AdviseRunningDocTableEvents(IVsRunningDocTableEvents pSink, out uint pdwCookie)
		{
			pdwCookie = _NextCookie++;
			_Sinks[pdwCookie] = pSink;
			return VSConstants.S_OK;
		}

		public int UnadviseRunningDocTableEvents(uint dwCookie)
		{
			return _Sinks.Remove(dwCookie) ? VSConstants.S_OK : VSConstants.E_INVALIDARG;
		}

		public bool IsMonikerValid(string moniker) => Documents.Any(d => d.Path == moniker);
		public uint GetDocumentCookie(string moniker) => Documents.FirstOrDefault(d => d.Path == moniker)?.Cookie ?? 0;

		/// <summary>
		/// A null hierarchy and the cookie as item ID, where Visual Studio gives the hierarchy and
		/// item that own the document.
		/// </summary>
		public void GetDocumentHierarchyItem(uint cookie, out IVsHierarchy hierarchy, out uint itemId)
		{
			hierarchy = null;
			itemId = cookie;
		}

		public int GetRunningDocumentsEnum(out IEnumRunningDocuments ppenum)
		{
			ppenum = ComProxy.Wrap<IEnumRunningDocuments>(new CookieEnumerator(Documents.Select(d => d.Cookie).ToArray()));
			return VSConstants.S_OK;
		}

		/// <summary>
		/// The document's data comes back as a counted IUnknown pointer, which the caller releases.
		/// </summary>
		public int GetDocumentInfo(uint docCookie, out uint pgrfRDTFlags, out uint pdwReadLocks, out uint pdwEditLocks, out string pbstrMkDocument, out IVsHierarchy ppHier, out uint pitemid, out IntPtr ppunkDocData)
		{
			// Flags and lock counts are always 0 and the hierarchy null, unlike Visual Studio's
			// table.
			var doc = Documents.FirstOrDefault(d => d.Cookie == docCookie);
			pgrfRDTFlags = pdwReadLocks = pdwEditLocks = 0;
			ppHier = null;
			pitemid = docCookie;
			pbstrMkDocument = doc?.Path;
			ppunkDocData = doc == null ? IntPtr.Zero : Marshal.GetIUnknownForObject(doc.Buffer.AsVs());
			return doc == null ? VSConstants.E_INVALIDARG : VSConstants.S_OK;
		}

		/// <summary>
		/// Only Next is given; Reset, Skip and Clone reach no method through ComProxy and throw,
		/// where Visual Studio's enumerator has all four.
		/// </summary>
		class CookieEnumerator
		{
			readonly uint[] _Cookies;
			int _Position;

			public CookieEnumerator(uint[] cookies)
			{
				_Cookies = cookies;
			}

			public int Next(uint celt, uint[] rgelt, out uint pceltFetched)
			{
				pceltFetched = 0;
				while (pceltFetched < celt && _Position < _Cookies.Length)
					rgelt[pceltFetched++] = _Cookies[_Position++];
				return pceltFetched == celt ? VSConstants.S_OK : VSConstants.S_FALSE;
			}
		}
	}

	public class UIShell
	{
		/// <summary>
		/// System colours by __VSSYSCOLOREX index, as COLORREFs.
		/// </summary>
		public readonly Dictionary<int, uint> SystemColors = new Dictionary<int, uint>();
		/// <summary>
		/// Theme colours by category, name and whether background, as COLORREFs.
		/// </summary>
		public readonly Dictionary<Tuple<Guid, string, bool>, uint> ThemeColors = new Dictionary<Tuple<Guid, string, bool>, uint>();
		public readonly List<IntPtr> ThemedWindows = new List<IntPtr>();

		/// <summary>
		/// A colour that was not set is black.
		/// </summary>
		public int GetVSSysColorEx(int dwSysColIndex, out uint pdwRGBval)
		{
			SystemColors.TryGetValue(dwSysColIndex, out pdwRGBval);
			return VSConstants.S_OK;
		}

		/// <summary>
		/// colorType 0 is the background; an unknown colour is 0xFF000000.
		/// </summary>
		public uint GetThemedColor(ref Guid colorCategory, string colorName, uint colorType)
		{
			return ThemeColors.TryGetValue(Tuple.Create(colorCategory, colorName, colorType == 0), out var c) ? c : 0xFF000000;
		}

		public bool ThemeWindow(IntPtr hwnd)
		{
			ThemedWindows.Add(hwnd);
			return true;
		}
	}

	/// <summary>
	/// Font and colour items by category and name, and the decoding of encoded colours: a top
	/// byte of 0 or 1 (raw) is a COLORREF, 5 is the automatic colour, anything else fails.
	/// </summary>
	public class FontsAndColors
	{
		public readonly Dictionary<Guid, Dictionary<string, ColorableItemInfo>> Categories = new Dictionary<Guid, Dictionary<string, ColorableItemInfo>>();
		public LOGFONTW? Font;
		Dictionary<string, ColorableItemInfo> _Open;

		public void SetItem(Guid category, string name, uint? foreground, uint? background)
		{
			if (!Categories.TryGetValue(category, out var items))
				Categories[category] = items = new Dictionary<string, ColorableItemInfo>();
			items[name] = new ColorableItemInfo { crForeground = foreground ?? 0, bForegroundValid = foreground.HasValue ? 1 : 0, crBackground = background ?? 0, bBackgroundValid = background.HasValue ? 1 : 0 };
		}

		/// <summary>
		/// fFlags is ignored, where Visual Studio uses it to choose, among other things, whether
		/// defaults are loaded and whether automatic colours stay encoded.
		/// </summary>
		public int OpenCategory(ref Guid rguidCategory, uint fFlags)
		{
			Categories.TryGetValue(rguidCategory, out _Open);
			_Open = _Open ?? new Dictionary<string, ColorableItemInfo>();
			return VSConstants.S_OK;
		}

		public int CloseCategory()
		{
			_Open = null;
			return VSConstants.S_OK;
		}

		public int GetItem(string szName, ColorableItemInfo[] pInfo)
		{
			if (_Open == null || !_Open.TryGetValue(szName, out var item))
				return VSConstants.E_FAIL;
			pInfo[0] = item;
			return VSConstants.S_OK;
		}

		/// <summary>
		/// Only the LOGFONTW is filled; pInfo is left as passed, where Visual Studio fills it too.
		/// </summary>
		public int GetFont(LOGFONTW[] pLOGFONT, FontInfo[] pInfo)
		{
			if (_Open == null || Font == null)
				return VSConstants.E_FAIL;
			pLOGFONT[0] = Font.Value;
			return VSConstants.S_OK;
		}

		/// <summary>
		/// rguidCategory is unused, and system colours, Visual Studio colours and the other encoded
		/// kinds fail here, though Visual Studio decodes them.
		/// </summary>
		public int GetRGBOfEncodedColor(uint crSource, uint crAutoColor, ref Guid rguidCategory, out uint pcrResult)
		{
			switch (crSource >> 24)
			{
				case 0:
				case 1:
					pcrResult = crSource & 0xFFFFFF;
					return VSConstants.S_OK;
				case 5:
					pcrResult = crAutoColor & 0xFFFFFF;
					return VSConstants.S_OK;
			}
			pcrResult = 0;
			return VSConstants.E_FAIL;
		}
	}

	/// <summary>
	/// Opens files from disk into a text view in a window frame, and registers them in the running
	/// document table.
	/// </summary>
	public class OpenDocuments
	{
		readonly RunningDocumentTable _Documents;
		public readonly Dictionary<string, TextView> Views = new Dictionary<string, TextView>(StringComparer.OrdinalIgnoreCase);
		public uint NewDocumentState;

		public OpenDocuments(RunningDocumentTable documents)
		{
			_Documents = documents;
		}

		public TextView Open(string path)
		{
			if (!Views.TryGetValue(path, out var view))
			{
				Views[path] = view = new TextView(new TextBuffer(System.IO.File.ReadAllText(path), path));
				_Documents.Open(path, view.Buffer);
			}
			return view;
		}

		/// <summary>
		/// rguidLogicalView is ignored and no hierarchy, item or service provider comes back, where
		/// Visual Studio returns the project and item that opened the file.
		/// </summary>
		public int OpenDocumentViaProject(string pszMkDocument, ref Guid rguidLogicalView, out Microsoft.VisualStudio.OLE.Interop.IServiceProvider ppSP, out IVsUIHierarchy ppHier, out uint pitemid, out IVsWindowFrame ppWindowFrame)
		{
			ppSP = null;
			ppHier = null;
			pitemid = 0;
			ppWindowFrame = ComProxy.Wrap<IVsWindowFrame>(new WindowFrame(Open(pszMkDocument)));
			return VSConstants.S_OK;
		}

		/// <summary>
		/// Only the path counts: the caller's hierarchy, item, logical view and grfIDO flags are
		/// ignored and pitemidOpen is never filled, unlike Visual Studio.
		/// </summary>
		public int IsDocumentOpen(IVsUIHierarchy pHierCaller, uint itemidCaller, string pszMkDocument, ref Guid rguidLogicalView, uint grfIDO, out IVsUIHierarchy ppHierOpen, uint[] pitemidOpen, out IVsWindowFrame ppWindowFrame, out int pfOpen)
		{
			ppHierOpen = null;
			pfOpen = Views.TryGetValue(pszMkDocument, out var view) ? 1 : 0;
			ppWindowFrame = view == null ? null : ComProxy.Wrap<IVsWindowFrame>(new WindowFrame(view));
			return VSConstants.S_OK;
		}

		/// <summary>
		/// The state holds until the returned context is restored.
		/// </summary>
		public IVsNewDocumentStateContext SetNewDocumentState(uint state, ref Guid reason)
		{
			var old = NewDocumentState;
			NewDocumentState = state;
			return ComProxy.Wrap<IVsNewDocumentStateContext>(new StateContext(() => NewDocumentState = old));
		}

		class StateContext
		{
			readonly Action _Restore;

			public StateContext(Action restore)
			{
				_Restore = restore;
			}

			public void Restore() => _Restore();
		}
	}

	public class WindowFrame
	{
		public readonly TextView View;
		public bool Shown;

		public WindowFrame(TextView view)
		{
			View = view;
		}

		public int Show()
		{
			Shown = true;
			return VSConstants.S_OK;
		}

		/// <summary>
		/// Only VSFPROPID_DocView is answered; Visual Studio's frame answers many more properties.
		/// </summary>
		public int GetProperty(int propid, out object pvar)
		{
			pvar = propid == (int)__VSFPROPID.VSFPROPID_DocView ? View.AsVs() : null;
			return pvar == null ? VSConstants.E_NOTIMPL : VSConstants.S_OK;
		}
	}
}
