/*
 * Adapts the package CompletionSet so that an IUniversalDeclarationCollection can take over how
 * completion is shown and committed. Init records the session mode and, unless the view is an
 * immediate context or the collection has no custom presenter, hands the base class a
 * TextViewHook. The hook forwards its IVsTextView calls to the real view, except
 * UpdateCompletionStatus, which goes to HookUpdateCompletionStatus and opens a custom presenter at
 * the word start. OnCommit gives the collection the first chance to commit and otherwise falls
 * back to the base behaviour.
 */
using System;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.OLE.Interop;
using System.Drawing;
using System.Windows.Forms;
using Dravidor.LanguageServices.Interfaces;
using Microsoft.VisualStudio.Package;
using System.Threading;

namespace Dravidor.LanguageServices
{
	class CompletionSetImpl : Microsoft.VisualStudio.Package.CompletionSet, Interfaces.IAdvancedCompletionSet
	{
		DeclarationsImpl _Decls;
		readonly ImageList _ImageList;
		private ICustomSuggestionListPresenter _CustomPresenter;
		/// <summary>
		/// True only while ShowCustomCompletionPresenter runs, so a commit that happens during
		/// creation still counts as having a presenter.
		/// </summary>
		private bool _CustomPresenterCreationInProgress;
		private bool _CompleteWord;
		private IVsTextView _TextView;
		private bool _IsImmediateCompletion;
		/// <summary>
		/// Set by OnAutoCommittedDuringInit when the list commits itself while base.Init is still
		/// running; Init then dismisses the set.
		/// </summary>
		bool _CommittedDuringInit = false;
		/// <summary>
		/// Nonzero while PerformCustomFinalCommit runs; a nested OnCommit during that time returns
		/// at once instead of calling into the collection again.
		/// </summary>
		private int _CustomCommitActive = 0;
		private readonly LanguageServiceImpl _Service;

		public CompletionSetImpl(ImageList imageList, SourceImpl source)
			: base(imageList, source)
		{
			_ImageList = imageList;
			_Service = source.LanguageService as LanguageServiceImpl;
		}

		public override void Init(IVsTextView textView, Microsoft.VisualStudio.Package.Declarations declarations, bool completeWord)
		{
			_Decls = declarations as DeclarationsImpl;
			// The collection is told a session is starting before the base class queries it.
			if (_Decls != null && _Decls.InnerCollection != null)
				_Decls.InnerCollection.OnCompletionSessionStarting(textView);

			_CompleteWord = completeWord;
			_CustomPresenter = null;
			IsCommittedUsingCustomCommit = false;
			// Immediate view contexts always use the plain view and work out their own initial
			// extent in GetInitialExtent.
			_IsImmediateCompletion = _Service.GetImmediateViewContext(textView) != null;
			// Checking _Decls for null first keeps InnerCollection from being read when the
			// declarations are not a DeclarationsImpl.
			if (_IsImmediateCompletion || _Decls == null || !_Decls.InnerCollection.SupportsCustomCompletionPresenter)
				_TextView = textView;
			else
				_TextView = new TextViewHook(textView, this);

			// Reset before base.Init so that only a commit during this Init call leads to the
			// Dismiss below.
			_CommittedDuringInit = false;
			base.Init(_TextView, declarations, completeWord);
			if (_CommittedDuringInit)
				Dismiss();
		}

		public void OnAutoCommittedDuringInit()
		{
			_CommittedDuringInit = true;
		}

		/// <summary>
		/// Runs in place of the view's own UpdateCompletionStatus. Any previous presenter is
		/// disposed; a null completion set leaves it cleared. Otherwise a new presenter is shown at
		/// the pixel point of the initial extent's start column, with the view's line height.
		/// </summary>
		private int HookUpdateCompletionStatus(IVsTextView actualView, IVsCompletionSet pCompSet, uint dwFlags)
		{
			if (_CustomPresenter != null)
				_CustomPresenter.Dispose();
			_CustomPresenter = null;

			if (pCompSet != null)
			{
				int anchorLine, anchorCol, endCol;
				// endCol is not used; only the anchor line and column fix the presenter's
				// position.
				this.GetInitialExtent(out anchorLine, out anchorCol, out endCol);

				Microsoft.VisualStudio.OLE.Interop.POINT[] pts = { new Microsoft.VisualStudio.OLE.Interop.POINT() };

				ErrorHandler.ThrowOnFailure(actualView.GetPointOfLineColumn(anchorLine, anchorCol, pts));

				int iLineHeight;
				ErrorHandler.ThrowOnFailure(actualView.GetLineHeight(out iLineHeight));
				try
				{
					_CustomPresenterCreationInProgress = true;
					_CustomPresenter = _Decls.InnerCollection.ShowCustomCompletionPresenter(actualView, pCompSet, new Point(pts[0].x, pts[0].y), iLineHeight, _ImageList, _CompleteWord);
				}
				finally
				{
					_CustomPresenterCreationInProgress = false;
				}
			}

			return VSConstants.S_OK;
		}

		/// <summary>
		/// Reset in Init and set to true when the collection's custom final commit handled a
		/// commit.
		/// </summary>
		public bool IsCommittedUsingCustomCommit { get; private set; }

		public override int OnCommit(string textSoFar, int index, int selected, ushort commitChar, out string completeWord)
		{
			// Re-entrant call while a custom commit is in progress: it returns 0 with no
			// completion word.
			if (_CustomCommitActive != 0)
			{
				completeWord = null;
				return 0;
			}

			try
			{
				// A commit char of 0 is also treated as a commit, along with any character the
				// declarations accept.
				if (_Decls.IsCommitChar(textSoFar, selected, (char)commitChar) || commitChar == 0)
				{
					Interlocked.Increment(ref _CustomCommitActive);
					try
					{
						if (_Decls.InnerCollection.PerformCustomFinalCommit(_TextView, textSoFar, index, selected, (char)commitChar, out completeWord))
						{
							IsCommittedUsingCustomCommit = true;
							// When a custom presenter exists or is being created, completeWord is
							// nulled so the caller gets no word to insert.
							if (_CustomPresenter != null || _CustomPresenterCreationInProgress)
								completeWord = null;
							return 0;
						}
					}
					finally
					{
						Interlocked.Decrement(ref _CustomCommitActive);
					}
				}
			}
			catch
			{
			}

			// Reached when the character is not a commit character, when the custom commit
			// declined, or when anything above threw.
			return base.OnCommit(textSoFar, index, selected, commitChar, out completeWord);
		}

		/// <summary>
		/// For immediate view contexts, the extent is the word before the caret. When GetWordExtent
		/// returns S_FALSE, both ends collapse to the caret column; for example, caret column 7
		/// gives 7..7. The HRESULT is returned unchanged.
		/// </summary>
		public override int GetInitialExtent(out int line, out int startIdx, out int endIdx)
		{
			if (_IsImmediateCompletion)
			{
				int actualLine;
				int caretPos;
				ErrorHandler.ThrowOnFailure(_TextView.GetCaretPos(out actualLine, out caretPos));
				TextSpan[] tss = new TextSpan[1];
				int hr = _TextView.GetWordExtent(actualLine, caretPos, (uint)WORDEXTFLAGS.WORDEXT_PREVIOUS, tss);

				if (hr == VSConstants.S_FALSE)
				{
					startIdx = caretPos;
					endIdx = caretPos;
				}
				else
				{
					startIdx = tss[0].iStartIndex;
					endIdx = tss[0].iEndIndex;
				}
				line = actualLine;
				return hr;
			}

			return base.GetInitialExtent(out line, out startIdx, out endIdx);
		}

		/// <summary>
		/// Delegating wrapper around the real view that exists to intercept UpdateCompletionStatus;
		/// every other call goes to _HookedView.
		/// </summary>
		class TextViewHook : IVsTextView
		{
			public readonly IVsTextView _HookedView;
			private readonly CompletionSetImpl _Owner;

			public TextViewHook(IVsTextView hookedView, CompletionSetImpl owner)
			{
				_Owner = owner;
				_HookedView = hookedView;
			}

			public int AddCommandFilter(IOleCommandTarget pNewCmdTarg, out IOleCommandTarget ppNextCmdTarg)
			{
				return _HookedView.AddCommandFilter(pNewCmdTarg, out ppNextCmdTarg);
			}

			public int CenterColumns(int iLine, int iLeftCol, int iColCount)
			{
				return _HookedView.CenterColumns(iLine, iLeftCol, iColCount);
			}

			public int CenterLines(int iTopLine, int iCount)
			{
				return _HookedView.CenterLines(iTopLine, iCount);
			}

			public int ClearSelection(int fMoveToAnchor)
			{
				return _HookedView.ClearSelection(fMoveToAnchor);
			}

			public int CloseView()
			{
				return _HookedView.CloseView();
			}

			public int EnsureSpanVisible(TextSpan span)
			{
				return _HookedView.EnsureSpanVisible(span);
			}

			public int GetBuffer(out IVsTextLines ppBuffer)
			{
				return _HookedView.GetBuffer(out ppBuffer);
			}

			public int GetCaretPos(out int piLine, out int piColumn)
			{
				return _HookedView.GetCaretPos(out piLine, out piColumn);
			}

			public int GetLineAndColumn(int iPos, out int piLine, out int piIndex)
			{
				return _HookedView.GetLineAndColumn(iPos, out piLine, out piIndex);
			}

			public int GetLineHeight(out int piLineHeight)
			{
				return _HookedView.GetLineHeight(out piLineHeight);
			}

			public int GetNearestPosition(int iLine, int iCol, out int piPos, out int piVirtualSpaces)
			{
				return _HookedView.GetNearestPosition(iLine, iCol, out piPos, out piVirtualSpaces);
			}

			public int GetPointOfLineColumn(int iLine, int iCol, POINT[] ppt)
			{
				return _HookedView.GetPointOfLineColumn(iLine, iCol, ppt);
			}

			public int GetScrollInfo(int iBar, out int piMinUnit, out int piMaxUnit, out int piVisibleUnits, out int piFirstVisibleUnit)
			{
				return _HookedView.GetScrollInfo(iBar, out piMinUnit, out piMaxUnit, out piVisibleUnits, out piFirstVisibleUnit);
			}

			public int GetSelectedText(out string pbstrText)
			{
				return _HookedView.GetSelectedText(out pbstrText);
			}

			public int GetSelection(out int piAnchorLine, out int piAnchorCol, out int piEndLine, out int piEndCol)
			{
				return _HookedView.GetSelection(out piAnchorLine, out piAnchorCol, out piEndLine, out piEndCol);
			}

			public int GetSelectionDataObject(out Microsoft.VisualStudio.OLE.Interop.IDataObject ppIDataObject)
			{
				return _HookedView.GetSelectionDataObject(out ppIDataObject);
			}

			public int GetSelectionSpan(TextSpan[] pSpan)
			{
				return _HookedView.GetSelectionSpan(pSpan);
			}

			public int GetTextStream(int iTopLine, int iTopCol, int iBottomLine, int iBottomCol, out string pbstrText)
			{
				return _HookedView.GetTextStream(iTopLine, iTopCol, iBottomLine, iBottomCol, out pbstrText);
			}

			public IntPtr GetWindowHandle()
			{
				return _HookedView.GetWindowHandle();
			}

			public int GetWordExtent(int iLine, int iCol, uint dwFlags, TextSpan[] pSpan)
			{
				return _HookedView.GetWordExtent(iLine, iCol, dwFlags, pSpan);
			}

			public int HighlightMatchingBrace(uint dwFlags, uint cSpans, TextSpan[] rgBaseSpans)
			{
				return _HookedView.HighlightMatchingBrace(dwFlags, cSpans, rgBaseSpans);
			}

			public int Initialize(IVsTextLines pBuffer, IntPtr hwndParent, uint InitFlags, INITVIEW[] pInitView)
			{
				return _HookedView.Initialize(pBuffer, hwndParent, InitFlags, pInitView);
			}

			public int PositionCaretForEditing(int iLine, int cIndentLevels)
			{
				return _HookedView.PositionCaretForEditing(iLine, cIndentLevels);
			}

			public int RemoveCommandFilter(IOleCommandTarget pCmdTarg)
			{
				return _HookedView.RemoveCommandFilter(pCmdTarg);
			}

			public int ReplaceTextOnLine(int iLine, int iStartCol, int iCharsToReplace, string pszNewText, int iNewLen)
			{
				return _HookedView.ReplaceTextOnLine(iLine, iStartCol, iCharsToReplace, pszNewText, iNewLen);
			}

			public int RestrictViewRange(int iMinLine, int iMaxLine, IVsViewRangeClient pClient)
			{
				return _HookedView.RestrictViewRange(iMinLine, iMaxLine, pClient);
			}

			public int SendExplicitFocus()
			{
				return _HookedView.SendExplicitFocus();
			}

			public int SetBuffer(IVsTextLines pBuffer)
			{
				return _HookedView.SetBuffer(pBuffer);
			}

			public int SetCaretPos(int iLine, int iColumn)
			{
				return _HookedView.SetCaretPos(iLine, iColumn);
			}

			public int SetScrollPosition(int iBar, int iFirstVisibleUnit)
			{
				return _HookedView.SetScrollPosition(iBar, iFirstVisibleUnit);
			}

			public int SetSelection(int iAnchorLine, int iAnchorCol, int iEndLine, int iEndCol)
			{
				return _HookedView.SetSelection(iAnchorLine, iAnchorCol, iEndLine, iEndCol);
			}

			public int SetSelectionMode(TextSelMode iSelMode)
			{
				return _HookedView.SetSelectionMode(iSelMode);
			}

			public int SetTopLine(int iBaseLine)
			{
				return _HookedView.SetTopLine(iBaseLine);
			}

			/// <summary>
			/// The one member not passed straight through. The owner receives the real view, so
			/// positions are measured on it.
			/// </summary>
			public int UpdateCompletionStatus(IVsCompletionSet pCompSet, uint dwFlags)
			{
				return _Owner.HookUpdateCompletionStatus(_HookedView, pCompSet, dwFlags);
			}

			public int UpdateTipWindow(IVsTipWindow pTipWindow, uint dwFlags)
			{
				return _HookedView.UpdateTipWindow(pTipWindow, dwFlags);
			}

			public int UpdateViewFrameCaption()
			{
				return _HookedView.UpdateViewFrameCaption();
			}

			public TextSelMode GetSelectionMode()
			{
				return this._HookedView.GetSelectionMode();
			}
		}
	}
}
