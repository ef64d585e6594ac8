/*
 * Adds completion behavior to an immediate window's text view by inserting itself into the view's
 * command chain. The constructor registers the filter and keeps the next handler. Exec intercepts
 * complete-word, member-list and parameter-info commands, and reports each typed character to the
 * source file after the next handler has processed it. QueryStatus advertises those three
 * commands. The source is called only while the filter is enabled and a context with a source file
 * has been supplied. Dispose removes the filter from the chain.
 */
using Dravidor.LanguageServices.Interfaces;
using System;
using System.Diagnostics.CodeAnalysis;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.TextManager.Interop;
using MSOLE = Microsoft.VisualStudio.OLE.Interop;


namespace Dravidor.LanguageServices
{
	[SuppressMessage("Microsoft.Naming", "CA1001:TypesThatOwnDisposableFieldsShouldBeDisposable", Justification = "_NextTarget is disposed of in Dispose()."),
	SuppressMessage("Microsoft.Qualitative.Correctness", "OPR01295:Variable should be marked as invariant.", Justification = "_NextTarget is reset in Dispose().")]
	class ImmediateCompletionFilter : IOleCommandTarget, IVsTextViewFilter, IDisposable
	{
		/// <summary>
		/// Next handler in the view's chain, returned by AddCommandFilter; null after Dispose,
		/// which makes Exec and QueryStatus return E_FAIL.
		/// </summary>
		IOleCommandTarget _NextTarget;
		readonly IVsTextView _View;
		readonly LanguageServiceImpl _Service;
		/// <summary>
		/// Only replaced as a whole by SetCompletionContext, never modified in place.
		/// </summary>
		CompletionContext _CompletionContext;
		bool _Enabled;

		/// <summary>
		/// Bundles what the source file needs to compute completions for one statement; View is
		/// always the view this filter is attached to.
		/// </summary>
		public class CompletionContext
		{
			public string FilePath;
			public SourceFile Source;
			public IVsTextLines NormalSourceBuffer;
			public TextSpan[] CurStatement;
			public object RawContext;
			public IVsTextView View;
		}

		public ImmediateCompletionFilter(LanguageServiceImpl service, IVsTextView view)
		{
			_View = view;
			_Service = service;
			// A failing HRESULT throws here, so a constructed filter is always registered in the
			// chain.
			ErrorHandler.ThrowOnFailure(view.AddCommandFilter(this, out _NextTarget));
		}

		public int Exec(ref Guid pguidCmdGroup, uint nCmdID, uint nCmdexecopt, IntPtr pvaIn, IntPtr pvaOut)
		{
			if (_NextTarget == null)
				return VSConstants.E_FAIL;

			// A local copy keeps every check and call in this call on the same context, even if
			// SetCompletionContext replaces it meanwhile. A disabled filter uses no context.
			var completionContext = _Enabled ? _CompletionContext : null;

			// Completion commands are handled here only while enabled with a context that has a
			// source file set; otherwise everything passes through to the next handler.
			if(completionContext?.Source != null && pguidCmdGroup == VsMenus.guidStandardCommandSet2K)
			{
				switch((VSConstants.VSStd2KCmdID)nCmdID)
				{
					case VSConstants.VSStd2KCmdID.COMPLETEWORD:
					case VSConstants.VSStd2KCmdID.SHOWMEMBERLIST:
						// Returning S_OK without forwarding keeps the next handler from also
						// acting on these commands.
						completionContext.Source.OnCharacterTypedInImmediateWindow(completionContext, TokenTriggersWrapper.MemberSelect);
						return VSConstants.S_OK;
					case VSConstants.VSStd2KCmdID.PARAMINFO:
					{
						completionContext.Source.OnCharacterTypedInImmediateWindow(completionContext, TokenTriggersWrapper.MethodTip);
						return VSConstants.S_OK;
					}
				}
			}

			// Typed characters are forwarded first, so the buffer already holds the character when
			// the source is notified below with no trigger.
			int hr = _NextTarget.Exec(ref pguidCmdGroup, nCmdID, nCmdexecopt, pvaIn, pvaOut);

			if(completionContext?.Source!= null && pguidCmdGroup == VsMenus.guidStandardCommandSet2K && nCmdID == (uint)VSConstants.VSStd2KCmdID.TYPECHAR)
				completionContext.Source.OnCharacterTypedInImmediateWindow(completionContext, TokenTriggersWrapper.None);
			return hr;
		}

		public int QueryStatus(ref Guid pguidCmdGroup, UInt32 cCmds, OLECMD[] prgCmds, IntPtr pCmdText)
		{
			if (_NextTarget == null)
				return VSConstants.E_FAIL;

			// The next handler's result is returned unchanged, but the flags for the three
			// completion commands are overwritten, even when no context is set.
			int hr = _NextTarget.QueryStatus(ref pguidCmdGroup, cCmds, prgCmds, pCmdText);

			if (pguidCmdGroup == VsMenus.guidStandardCommandSet2K)
			{
				for (int i = 0; i < prgCmds.Length; i++)
				{
					switch ((VSConstants.VSStd2KCmdID)prgCmds[i].cmdID)
					{
						case VSConstants.VSStd2KCmdID.PARAMINFO:
						case VSConstants.VSStd2KCmdID.COMPLETEWORD:
						case VSConstants.VSStd2KCmdID.SHOWMEMBERLIST:
							prgCmds[i].cmdf = (uint)OLECMDF.OLECMDF_ENABLED | (uint)OLECMDF.OLECMDF_SUPPORTED;
							break;
					}
				}
			}

			return hr;
		}

		/// <summary>
		/// Data tips, brace pairs and word extents report not implemented.
		/// </summary>
		public int GetDataTipText(TextSpan[] pSpan, out string pbstrText)
		{
			pbstrText = null;
			return VSConstants.E_NOTIMPL;
		}

		public int GetPairExtents(int iLine, int iIndex, TextSpan[] pSpan)
		{
			return VSConstants.E_NOTIMPL;
		}


		public int GetWordExtent(int iLine, int iIndex, uint dwFlags, TextSpan[] pSpan)
		{
			return VSConstants.E_NOTIMPL;
		}


		public void Dispose()
		{
			// Makes a second Dispose a no-op.
			if (_NextTarget != null)
			{
				_View.RemoveCommandFilter(this);
				_NextTarget = null;
			}
		}

		public void EnableStatementCompletion(bool enable, int startIndex, int endIndex)
		{
			// Takes effect on the next Exec; the stored context is kept, so enabling again reuses
			// it.
			_Enabled = enable;
		}

		public void SetCompletionContext(string filePath, SourceFile src, IVsTextLines buffer, TextSpan[] curStatement, object context)
		{
			_CompletionContext = new CompletionContext()
			{
				FilePath = filePath,
				Source = src,
				NormalSourceBuffer = buffer,
				CurStatement = curStatement,
				RawContext = context,
				View = _View,
			};
		}
	}
}
