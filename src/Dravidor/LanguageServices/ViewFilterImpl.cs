/*
 * Routes editor commands for one text view to the source file's backend when one is attached, and
 * falls back to the base ViewFilter behaviour otherwise. HandlePreExec runs before a command and
 * can stop it: it lets an active snippet session take Tab and Return, starts a pending expansion
 * on Tab, cycles the clipboard ring, passes typed characters to the backend, and wraps or unwraps
 * a selection in braces or parentheses. QueryCommandStatus and ExecCommand report and run the
 * hooked commands: help, format, snippets, code map, extension commands and copy/cut
 * notifications. HandlePostExec reports a finished Return and reformats pasted text. The backend
 * is read again from _Source.SourceFile.Backend on every call, and the filter keeps at most one
 * SimpleExpansionClient, disposing the old one before making a new one and on Close.
 */
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Package;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using Dravidor.LanguageServices.Interfaces;
using System;
using System.Runtime.InteropServices;

namespace Dravidor.LanguageServices
{
    /// <summary>
    /// Wraps a text view so that the language's backend can see and take over editor commands
    /// before and after they run.
    /// </summary>
    class ViewFilterImpl : ViewFilter
    {
        readonly SourceImpl _Source;
        bool _SupportBracesAroundSelection;
        /// <summary>
        /// Read once at construction. It stays Guid.Empty if no backend was attached then, and it
        /// is not read again later.
        /// </summary>
        readonly Guid _ExtensionCommandGuid;
        const int ShowCodeMapCommandId = 0x5614;
        static readonly Guid ShowCodeMapCommandGroup = new Guid("{ddc7e0df-a9f6-4a8b-b7f0-7951e11d8386}");
        static readonly Guid DravidorSyntheticCommandSetGuid = new Guid("{F00DE030-FB9B-4109-98B3-532608627B59}");
        /// <summary>
        /// Set the first time the standard code-map command is queried. From then on, the
        /// extension-group copy of that command is hidden unless the language service has
        /// _AlwaysShowCodeMapCommand set.
        /// </summary>
        bool _NormalCodeMapCommandQueried;

        public ViewFilterImpl(CodeWindowManager mgr, IVsTextView newView, bool supportBracesAroundSelection) 
            : base(mgr, newView)
        {
            _SupportBracesAroundSelection = supportBracesAroundSelection;
            _Source = mgr.Source as SourceImpl;
            var backend = _Source.SourceFile.Backend;
            if (backend != null)
                _ExtensionCommandGuid = backend.ExtensionCommandGuid;
        }

        /// <summary>
        /// Exchanges two ints; TryHandleBracketSurroundCommand uses it to put a reversed selection
        /// into buffer order and back.
        /// </summary>
        static void swap(ref int a, ref int b) { int c = a; a = b; b = c; }

        /// <summary>
        /// Callback given to the backend's clipboard-ring cycling. It sends a standard Paste
        /// through this class's ExecCommand override, so the paste goes through the same routing as
        /// a user paste.
        /// </summary>
        private void DoPaste()
        {
            var stdCmdGuid = typeof(VSConstants.VSStd97CmdID).GUID;
            ExecCommand(ref stdCmdGuid, (uint)VSConstants.VSStd97CmdID.Paste, 0, IntPtr.Zero, IntPtr.Zero);
        }

        public override void OnSetFocus(IVsTextView view)
        {
            base.OnSetFocus(view);
            // Runs after base handling so the backend is told of focus only once the base filter
            // has processed it.
            var backend = _Source.SourceFile.Backend;
            if (backend != null)
                backend.OnTextViewFocused(view);
        }

        /// <summary>
        /// Filled lazily by the ExpansionManager property.
        /// </summary>
        private Microsoft.VisualStudio.TextManager.Interop.IVsExpansionManager _CachedExpansionManager;
        /// <summary>
        /// The single snippet client for this view. It is replaced by Insert Snippet, Surround With
        /// or a pending expansion, and cleared in Close.
        /// </summary>
        SimpleExpansionClient _ExpansionClient;

        /// <summary>
        /// Returns true to stop the command before it runs. The backend can also claim the command
        /// through handled, which is checked only after every special case has been tried.
        /// </summary>
        public override bool HandlePreExec(ref Guid guidCmdGroup, uint nCmdId, uint nCmdexecopt, IntPtr pvaIn, IntPtr pvaOut)
        {
            bool handled = false;
            var backend = _Source.SourceFile.Backend;
            if (guidCmdGroup == VSConstants.VSStd2K)
            {
                // Return goes first to an active snippet session, which ends the session, and only
                // if nothing consumed it is the newline passed to the backend's typing hook.
                if (nCmdId == (uint)VSConstants.VSStd2KCmdID.RETURN)
                {
                    if (_ExpansionClient != null && _ExpansionClient.TryConsumeReturn())
                        return true;
                    if (backend != null)
                        backend.OnCharacterTyping(TextView, '\n', _Source, ref handled);
                }

                if (_ExpansionClient != null)
                {
                     // Tab and Backtab move between the fields of an active snippet; with no
                     // active session they fall through.
                     if (nCmdId == (uint)VSConstants.VSStd2KCmdID.TAB || nCmdId == (uint)VSConstants.VSStd2KCmdID.BACKTAB)
                     {
                         if (_ExpansionClient.TryConsumeTab(nCmdId == (uint)VSConstants.VSStd2KCmdID.BACKTAB))
                             return true;
                     }
                }

                // A pending expansion on the source is inserted when Tab is pressed. Any earlier
                // client is disposed first, ending its session, and the new client inserts the
                // named snippet over PendingExpansionSpan. The pending value is then reset to a
                // default VsExpansion, so the next Tab does not insert it again.
                if(_Source.PendingExpansion.path != null && nCmdId == (uint)VSConstants.VSStd2KCmdID.TAB && backend != null)
                {
                    if (_ExpansionClient != null)
                        _ExpansionClient.Dispose();

                    IVsTextLines buf;
                    TextView.GetBuffer(out buf);
                    if (buf is IVsExpansion)
                    {
                        var exp = _Source.PendingExpansion;
                        var client = _ExpansionClient = new SimpleExpansionClient(_Source, TextView, buf as IVsExpansion, backend.LanguageServiceForCodeSnippets, _Source.PendingExpansionSpan, false);
                        client.OnItemChosen(exp.title, exp.path);
                        _Source.PendingExpansion = new VsExpansion();
                        return true;
                    }
                }
            }
            else if ((guidCmdGroup == typeof(VSConstants.VSStd97CmdID).GUID
                && nCmdId == (uint)VSConstants.VSStd97CmdID.PasteNextTBXCBItem) || (guidCmdGroup == DravidorSyntheticCommandSetGuid && nCmdId == 1))
            {
                // Both the toolbox clipboard-cycle command and id 1 of the synthetic command set
                // cycle the backend's clipboard ring. If the backend returns false, the command
                // continues to the later checks and the base handler.
                if (backend != null && backend.CycleClipboardRing(TextView, _Source, DoPaste))
                    return true;
            }

            try
            {
                // Any exception thrown while the typed character is read or handled is discarded
                // here, and the command then goes on to the handled check and the base handler.
                if (guidCmdGroup == VSConstants.VSStd2K && nCmdId == (uint)VSConstants.VSStd2KCmdID.TYPECHAR)
                {
                    // The native variant arrives boxed as a ushort, so it is unboxed to ushort
                    // before the cast to char. A variant of any other type throws, and that
                    // exception is swallowed by the catch below.
                    char ch = (char)(ushort)Marshal.GetObjectForNativeVariant(pvaIn);
                    if (backend != null)
                        backend.OnCharacterTyping(TextView, ch, _Source, ref handled);

                    // The backend sees the character before the bracket check. A successful wrap
                    // or unwrap stops the command even if the backend did not set handled.
                    if(_SupportBracesAroundSelection)
                    {
                        if (TryHandleBracketSurroundCommand(ch))
                            return true;
                    }
                }
            }
            catch
            {
            }

            // handled can come from the Return branch or the typed-character branch above.
            if (handled)
                return true;

            return base.HandlePreExec(ref guidCmdGroup, nCmdId, nCmdexecopt, pvaIn, pvaOut);
        }

        /// <summary>
        /// Returns OLECMDF flags for commands this filter claims. It returns 0 to leave a command
        /// disabled and hidden, and a failure code for GotoRef; anything else is decided by the
        /// base class.
        /// </summary>
        protected override int QueryCommandStatus(ref Guid guidCmdGroup, uint nCmdId)
        {
            var backend = _Source.SourceFile.Backend;
            // This group and id pair is treated as the InvokeHelp command. If the backend does not
            // enable it, the query falls through to the checks below and then to the base class.
            if (guidCmdGroup == new Guid("6cd672f5-9c1a-11d1-ade3-00c04fb6be4c") && nCmdId == 35113)
            {
                if (backend != null && backend.IsHookedCommandEnabled(HookedVSCommand.InvokeHelp, TextView, _Source))
                    return (int)(OLECMDF.OLECMDF_ENABLED | OLECMDF.OLECMDF_SUPPORTED);
            }
            if (guidCmdGroup == VSConstants.VSStd2K)
            {
                if(nCmdId == (uint)VSConstants.VSStd2KCmdID.FORMATDOCUMENT && backend != null)
                {
                    if (backend.IsHookedCommandEnabled(HookedVSCommand.Reformat, TextView, _Source))
                        return (int)(OLECMDF.OLECMDF_ENABLED | OLECMDF.OLECMDF_SUPPORTED);
                }

                // A left click is reported as enabled whether or not a backend exists.
                if(nCmdId == (uint)VSConstants.VSStd2KCmdID.ECMD_LEFTCLICK)
                {
                    return (int)(OLECMDF.OLECMDF_ENABLED | OLECMDF.OLECMDF_SUPPORTED);
                }

                // Snippet commands are enabled only when the backend names a code-snippet language
                // service; the same condition gates their execution in ExecCommand.
                if((nCmdId == (uint)VSConstants.VSStd2KCmdID.INSERTSNIPPET || nCmdId == (uint)VSConstants.VSStd2KCmdID.SURROUNDWITH) && backend != null && backend.LanguageServiceForCodeSnippets != Guid.Empty)
                    return (int)(OLECMDF.OLECMDF_ENABLED | OLECMDF.OLECMDF_SUPPORTED);
            }
            else if (guidCmdGroup == _ExtensionCommandGuid)
            {
                // A code-map id of 0 means none is configured, so every id in this group then goes
                // to the backend's own status query.
                var langService = Source.LanguageService as LanguageServiceImpl;
                int codeMapId = langService._ShowCodeMapCommandId;
                if (codeMapId != 0 && nCmdId == codeMapId)
                {
                    // Which copy of the code-map command is shown depends on the query order: once
                    // the standard group has been asked, this copy returns 0.
                    if (_NormalCodeMapCommandQueried && !langService._AlwaysShowCodeMapCommand)
                        return 0;
                    if (backend != null && backend.IsHookedCommandEnabled(HookedVSCommand.DisplayCodeMap, TextView, _Source))
                        return (int)(OLECMDF.OLECMDF_ENABLED | OLECMDF.OLECMDF_SUPPORTED);
                    else
                        return 0;
                }
                else if (backend != null)
                    return backend.QueryExtensionCommandStatus(TextView, _Source, nCmdId);
            }

            if (guidCmdGroup == ShowCodeMapCommandGroup && nCmdId == ShowCodeMapCommandId)
            {
                // Set before the enabled check, so even a disabled standard command hides the
                // extension copy afterwards.
                _NormalCodeMapCommandQueried = true;
                if (backend != null && backend.IsHookedCommandEnabled(HookedVSCommand.DisplayCodeMap, TextView, _Source))
                    return (int)(OLECMDF.OLECMDF_ENABLED | OLECMDF.OLECMDF_SUPPORTED);
            }
            else if (guidCmdGroup == typeof(VSConstants.VSStd97CmdID).GUID)
            {
                if(nCmdId == (uint)VSConstants.VSStd97CmdID.FindReferences)
                {
                    // Find References is always enabled here; ExecCommand sends it through
                    // HandleGoto.
                    return (int)(OLECMDF.OLECMDF_ENABLED | OLECMDF.OLECMDF_SUPPORTED);
                }
                else if(nCmdId == (uint)VSConstants.VSStd97CmdID.GotoRef)
                {
                    return VSConstants.E_FAIL;
                }
            }
            // Matches HandlePreExec, which hands this command to the backend's clipboard ring
            // whenever a backend exists.
            if(guidCmdGroup == typeof(VSConstants.VSStd97CmdID).GUID && nCmdId == (uint)VSConstants.VSStd97CmdID.PasteNextTBXCBItem && backend != null)
            {
                return (int)(OLECMDF.OLECMDF_ENABLED | OLECMDF.OLECMDF_SUPPORTED);
            }
            return base.QueryCommandStatus(ref guidCmdGroup, nCmdId);
        }

        /// <summary>
        /// Looks up the text manager service on first use and caches its expansion manager. If the
        /// service is not an IVsTextManager2, it returns null without caching, so the next access
        /// tries again.
        /// </summary>
        Microsoft.VisualStudio.TextManager.Interop.IVsExpansionManager ExpansionManager
        {
            get
            {
                if(_CachedExpansionManager == null)
                {
                    var textMgr = _Source.LanguageService.GetService(typeof(SVsTextManager)) as IVsTextManager2;
                    if (textMgr == null)
                        return null;
                    textMgr.GetExpansionManager(out _CachedExpansionManager);
                }
                return _CachedExpansionManager;
            }
        }

        /// <summary>
        /// Runs a command that QueryCommandStatus may have enabled. Each hooked command returns
        /// S_OK once the backend has run it; if a condition is not met, it continues to the generic
        /// handling below.
        /// </summary>
        protected override int ExecCommand(ref Guid guidCmdGroup, uint nCmdId, uint nCmdexecopt, IntPtr pvaIn, IntPtr pvaOut)
        {
            bool bUndoReference = false;
            if (guidCmdGroup == typeof(VSConstants.VSStd97CmdID).GUID)
            {
                if (nCmdId == (uint)VSConstants.VSStd97CmdID.Undo || nCmdId == (uint)VSConstants.VSStd97CmdID.Redo)
                {
                    // Undo and Redo raise the language service's ActiveUndoCount for the duration
                    // of the command; the finally block at the end brings it back down.
                    bUndoReference = true;
                    ((Source.LanguageService as LanguageServiceImpl).ActiveUndoCount)++;
                }
            }

            var backend = _Source.SourceFile.Backend;
            if (backend != null && guidCmdGroup == new Guid("6cd672f5-9c1a-11d1-ade3-00c04fb6be4c") && nCmdId == 35113)
            {
                backend.ExecuteHookedCommand(HookedVSCommand.InvokeHelp, TextView, _Source, null);
                return VSConstants.S_OK;
            }
            else if (backend != null && guidCmdGroup == VSConstants.VSStd2K && (VSConstants.VSStd2KCmdID)nCmdId == VSConstants.VSStd2KCmdID.FORMATDOCUMENT)
            {
                backend.ExecuteHookedCommand(HookedVSCommand.Reformat, TextView, _Source, null);
                return VSConstants.S_OK;
            }
            else if (guidCmdGroup == VSConstants.VSStd2K && ((VSConstants.VSStd2KCmdID)nCmdId == VSConstants.VSStd2KCmdID.INSERTSNIPPET || (VSConstants.VSStd2KCmdID)nCmdId == VSConstants.VSStd2KCmdID.SURROUNDWITH))
            {
                if (backend != null)
                {
                    var langService = backend.LanguageServiceForCodeSnippets;
                    if (langService != Guid.Empty)
                    {
                        IVsTextLines buf;
                        TextView.GetBuffer(out buf);
                        TextSpan[] span = new TextSpan[1];
                        if (ErrorHandler.Succeeded(TextView.GetSelectionSpan(span)) && buf is IVsExpansion && ExpansionManager != null)
                        {
                            if (_ExpansionClient != null)
                                _ExpansionClient.Dispose();
                            _ExpansionClient = new SimpleExpansionClient(_Source, TextView, buf as IVsExpansion, langService, span[0], nCmdId == (uint)VSConstants.VSStd2KCmdID.SURROUNDWITH);
                            ExpansionManager.InvokeInsertionUI(TextView, _ExpansionClient, langService, null, 0, 0, null, 0, 0, (nCmdId == (uint)VSConstants.VSStd2KCmdID.SURROUNDWITH) ? "Surround With" : "Insert Snippet", null);
                            return VSConstants.S_OK;
                        }
                    }
                }
            }

            uint codeMapCommand = (uint)(Source.LanguageService as LanguageServiceImpl)._ShowCodeMapCommandId;

            // Either the standard code-map command or the configured extension-group id opens the
            // code map, but only when the language service has a _CodeMapProvider. Without one, an
            // extension-group id continues to ExecExtensionCommand below.
            if ((guidCmdGroup == ShowCodeMapCommandGroup && nCmdId == ShowCodeMapCommandId) ||
                (guidCmdGroup == _ExtensionCommandGuid && codeMapCommand != 0 && nCmdId == codeMapCommand))
            {
                if (backend != null)
                {
                    var provider = (Source.LanguageService as LanguageServiceImpl)._CodeMapProvider;
                    if (provider != null)
                    {
                        backend.ExecuteHookedCommand(HookedVSCommand.DisplayCodeMap, TextView, _Source, provider);
                        return VSConstants.S_OK;
                    }
                }
            }

            try
            {
                if (guidCmdGroup == _ExtensionCommandGuid)
                {
                    // Without a backend, an extension-group command falls through to the base
                    // handler.
                    if (backend != null)
                        return backend.ExecExtensionCommand(TextView, _Source, nCmdId, nCmdexecopt, pvaIn, pvaOut);
                }
                else if (guidCmdGroup == typeof(VSConstants.VSStd97CmdID).GUID && nCmdId == (uint)VSConstants.VSStd97CmdID.FindReferences)
                {
                    // Find References is recorded and logged through HandleGoto, and is then still
                    // executed by the base handler at the end of this block.
                    this.HandleGoto((VSConstants.VSStd97CmdID) nCmdId);
                }

                if (guidCmdGroup == typeof(VSConstants.VSStd97CmdID).GUID)
                {
                    if(nCmdId == (uint) VSConstants.VSStd97CmdID.Copy || nCmdId == (uint)VSConstants.VSStd97CmdID.Cut)
                    {
                        // The backend brackets the copy or cut. The cookie it produces before the
                        // base command runs is handed back to it afterwards.
                        object handlerCookie = null;
                        if (backend != null)
                            backend.OnBeforeCopyToClipboard(TextView, Source as ISourceObject, out handlerCookie);
                        int res = base.ExecCommand(ref guidCmdGroup, nCmdId, nCmdexecopt, pvaIn, pvaOut);
                        if (backend != null)
                            backend.OnAfterCopyToClipboard(TextView, Source as ISourceObject, handlerCookie);
                        return res;
                    }
                }

                return base.ExecCommand(ref guidCmdGroup, nCmdId, nCmdexecopt, pvaIn, pvaOut);
            }
            finally
            {
                // Runs on every exit from the try block, so the count stays balanced even if a
                // handler throws.
                if (bUndoReference)
                    (Source.LanguageService as LanguageServiceImpl).ActiveUndoCount--;
            }
        }

        /// <summary>
        /// Base handling runs first, so the backend sees the buffer after the command has changed
        /// it.
        /// </summary>
        public override void HandlePostExec(ref Guid guidCmdGroup, uint nCmdId, uint nCmdexecopt, IntPtr pvaIn, IntPtr pvaOut, bool bufferWasChanged)
        {
            base.HandlePostExec(ref guidCmdGroup, nCmdId, nCmdexecopt, pvaIn, pvaOut, bufferWasChanged);

            if (guidCmdGroup == VSConstants.VSStd2K && nCmdId == (uint)VSConstants.VSStd2KCmdID.RETURN)
            {
                // Pairs with the OnCharacterTyping call for Return in HandlePreExec: the backend
                // is told again once the newline is in the buffer.
                var backend = _Source.SourceFile.Backend;
                if (backend != null)
                    backend.OnCharacterTyped(TextView, '\n', _Source);
            }
            else if ((guidCmdGroup == VSConstants.VSStd2K && nCmdId == (uint)VSConstants.VSStd2KCmdID.PASTE) ||
                (guidCmdGroup == VSConstants.GUID_VSStandardCommandSet97 && nCmdId == (uint)VSConstants.VSStd97CmdID.Paste))
            {
                TextLineChange[] lineChanges = _Source.LastLineChange;
                if (lineChanges != null && lineChanges.Length > 0)
                {
                    var backend = _Source.SourceFile.Backend;
                    if(backend != null)
                    {
                        var edits = backend.ReformatSpan(TextView, _Source, new TextSpan
                        {
                            iStartLine = lineChanges[0].iStartLine,
                            iStartIndex = lineChanges[0].iStartIndex,
                            iEndLine = lineChanges[0].iNewEndLine,
                            iEndIndex = lineChanges[0].iNewEndIndex
                        }, true);

                        // A null result means the backend has no edits to apply.
                        if (edits != null)
                            _Source.CommitChangeList(edits, TextView);
                    }
                }
            }
        }

        /// <summary>
        /// Wraps the selection in a typed opening brace or parenthesis, or removes a matching pair
        /// when the closing one is typed. It returns false, so the character is typed normally, for
        /// other characters, for an empty selection, or when the closing case finds no enclosing
        /// pair.
        /// </summary>
        private bool TryHandleBracketSurroundCommand(char ch)
        {
            char prefix = '\0', suffix = '\0';
            bool isOpen;
            switch (ch)
            {
                case '{':
                    (prefix, suffix, isOpen) = ('{', '}', true);
                    break;
                case '}':
                    (prefix, suffix, isOpen) = ('{', '}', false);
                    break;
                case '(':
                    (prefix, suffix, isOpen) = ('(', ')', true);
                    break;
                case ')':
                    (prefix, suffix, isOpen) = ('(', ')', false);
                    break;
                default:
                    return false;
            }

            int startLine, startCol, endLine, endCol;
            bool swapped = false;

            ErrorHandler.ThrowOnFailure(TextView.GetSelection(out startLine, out startCol, out endLine, out endCol));
            if(startLine == endLine && startCol == endCol)
                return false;

            // The view reports the selection in anchor-then-caret order, which may be reversed. It
            // is put into buffer order for the edit, and swapped records this so the original
            // direction can be restored.
            if(startLine > endLine || (startLine == endLine && startCol > endCol))
            {
                swap(ref startLine, ref endLine);
                swap(ref startCol, ref endCol);
                swapped = true;
            }

            string text;
            ErrorHandler.ThrowOnFailure(TextView.GetSelectedText(out text));

            if (isOpen)
            {
                text = prefix + text + suffix;
            }
            else
            {
                // For example, selecting "(abc)" and typing ')' leaves "abc"; selecting "abc" and
                // typing ')' is left to normal typing.
                if (text.Length < 2 || text[0] != prefix || text[text.Length - 1] != suffix)
                    return false;
                text = text.Substring(1, text.Length - 2);
            }

            IVsTextLines buf;
            ErrorHandler.ThrowOnFailure(TextView.GetBuffer(out buf));
            TextSpan[] newSpans = new TextSpan[1];
            // ReplaceLines takes a BSTR, which is freed in the finally block even when the replace
            // fails.
            var pText = Marshal.StringToBSTR(text);
            try
            {
                ErrorHandler.ThrowOnFailure(buf.ReplaceLines(startLine, startCol, endLine, endCol, pText, text.Length, newSpans));
            }
            finally
            {
                Marshal.FreeBSTR(pText);
            }

            // On one line, both added or removed characters come before the end column, so it
            // moves by 2. For example, "abc" at columns 4 to 7 becomes "{abc}" at 4 to 9. Across
            // lines, only the suffix sits on the end line, so it moves by 1.
            if (isOpen)
                endCol += (startLine == endLine) ? 2 : 1;
            else
                endCol -= (startLine == endLine) ? 2 : 1;
            
            // Swapping back restores the anchor and caret to the ends they had before the edit.
            if (swapped)
            {
                swap(ref startLine, ref endLine);
                swap(ref startCol, ref endCol);
            }

            ErrorHandler.ThrowOnFailure(TextView.SetSelection(startLine, startCol, endLine, endCol));

            return true;
        }

        /// <summary>
        /// Records the last go-to command on the source and writes it to the inner service's log
        /// before the base handling runs.
        /// </summary>
        public override void HandleGoto(VSConstants.VSStd97CmdID cmd)
        {
            if (Source is SourceImpl source)
                source.LastGotoCmd = cmd;
            if (Source.LanguageService is LanguageServiceImpl langService)
                langService.InnerService.LogEvent("GoTo request: " + cmd.ToString());
            base.HandleGoto(cmd);
        }

        public override void OnChangeCaretLine(IVsTextView view, int line, int col)
        {
            // The backend is told after the base filter has processed the caret move.
            base.OnChangeCaretLine(view, line, col);
            var backend = _Source.SourceFile.Backend;
            if (backend != null)
                backend.OnCaretLineChanged(view, _Source, line, col);
        }

        public override int GetWordExtent(int line, int index, uint flags, TextSpan[] span)
        {
            // Only when an expression is asked for does the backend supply its span in place of
            // the word extent.
            if ((flags & (uint)WORDEXTFLAGS.WORDEXT_FINDEXPRESSION) != 0)
            {
                var backend = _Source.SourceFile.Backend;
                if (backend != null)
                {
                    var exprSpan = backend.GetExpressionSpan(TextView, _Source, new SourceCoordinates(line, index));
                    if(exprSpan.IsValid && exprSpan.Contains(new SourceCoordinates(line, index)))
                    {
                        span[0] = exprSpan.ToTextSpan();
                        return VSConstants.S_OK;
                    }
                }
            }
            return base.GetWordExtent(line, index, flags, span);
        }

        /// <summary>
        /// With a backend, indentation is done by the source's own smart-indent routine rather than
        /// the base implementation.
        /// </summary>
        public override bool HandleSmartIndent()
        {
            if (_Source.SourceFile.Backend == null)
                return base.HandleSmartIndent();
            else
                return _Source.DoHandleSmartIndent(TextView);
        }

        /// <summary>
        /// Reformat is always reported as possible; whether formatting happens is decided by the
        /// FORMATDOCUMENT handling above.
        /// </summary>
        public override bool CanReformat()
        {
            return true;
        }

        public override void Close()
        {
            base.Close();
            // Disposing the client ends any snippet session still active in this view.
            if(_ExpansionClient != null)
            {
                _ExpansionClient.Dispose();
                _ExpansionClient = null;
            }
        }

        /// <summary>
        /// Drives one snippet insertion for the view and owns at most one expansion session at a
        /// time. In surround mode it fills the snippet's end position with the text that was
        /// selected.
        /// </summary>
        class SimpleExpansionClient : IVsExpansionClient, IDisposable
        {
            readonly IVsExpansion _Expansion;
            readonly Guid _LanguageGuid;
            readonly TextSpan _InitialSpan;
            readonly bool _SurroundMode;
            /// <summary>
            /// Set by InsertNamedExpansion. It is cleared by EndExpansion, TryConsumeReturn,
            /// Dispose or the next OnItemChosen, and while it is set, Tab and Return belong to the
            /// snippet.
            /// </summary>
            IVsExpansionSession _ActiveSession;
            /// <summary>
            /// Captured in OnItemChosen before insertion, because the insertion replaces the
            /// initial span.
            /// </summary>
            string _TextToSurround;
            SourceImpl _Source;
            IVsTextView _View;

            public SimpleExpansionClient(SourceImpl source, IVsTextView view, IVsExpansion exp, Guid guid, TextSpan initialSpan, bool surroundMode)
            {
                _Expansion = exp;
                _LanguageGuid = guid;
                _Source = source;
                _View = view;
                _InitialSpan = initialSpan;
                _SurroundMode = surroundMode;
            }

            /// <summary>
            /// Called when the session ends, so Tab and Return stop being taken by the snippet.
            /// </summary>
            public int EndExpansion()
            {
                _ActiveSession = null;
                return VSConstants.S_OK;
            }

            /// <summary>
            /// Reformats only the first span through the backend. It always reports success, even
            /// with no backend.
            /// </summary>
            public int FormatSpan(IVsTextLines pBuffer, TextSpan[] ts)
            {
                var backend = _Source.SourceFile.Backend;
                if(backend != null)
                {
                    var edits = backend.ReformatSpan(_View, _Source, ts[0], true);
                    if(edits != null)
                        _Source.CommitChangeList(edits, _View);
                }

                return VSConstants.S_OK;
            }

            /// <summary>
            /// Snippet fields get no custom functions.
            /// </summary>
            public int GetExpansionFunction(MSXML.IXMLDOMNode xmlFunctionNode, string bstrFieldName, out IVsExpansionFunction pFunc)
            {
                pFunc = null;
                return VSConstants.S_OK;
            }

            /// <summary>
            /// Every snippet kind is accepted at any location.
            /// </summary>
            public int IsValidKind(IVsTextLines pBuffer, TextSpan[] ts, string bstrKind, out int pfIsValidKind)
            {
                pfIsValidKind = 1;
                return VSConstants.S_OK;
            }

            /// <summary>
            /// Every snippet type is accepted.
            /// </summary>
            public int IsValidType(IVsTextLines pBuffer, TextSpan[] ts, string[] rgTypes, int iCountTypes, out int pfIsValidType)
            {
                pfIsValidType = 1;
                return VSConstants.S_OK;
            }

            public int OnAfterInsertion(IVsExpansionSession pSession)
            {
                // In surround mode, the snippet's end span is replaced with the captured
                // selection, and the replaced range is then reformatted.
                if(_SurroundMode && _TextToSurround != null)
                {
                    TextSpan[] endSpan = new TextSpan[1];
                    IVsTextLines buffer;
                    if(ErrorHandler.Succeeded(pSession.GetEndSpan(endSpan)) && ErrorHandler.Succeeded(_View.GetBuffer(out buffer)))
                    {
                        var pText = Marshal.StringToBSTR(_TextToSurround);
                        TextSpan[] newSpans = new TextSpan[1];
                        int hr = buffer.ReplaceLines(endSpan[0].iStartLine, endSpan[0].iStartIndex, endSpan[0].iEndLine, endSpan[0].iEndIndex, pText, _TextToSurround.Length, newSpans);
                        Marshal.FreeBSTR(pText);
                        if (ErrorHandler.Succeeded(hr))
                            FormatSpan(buffer, newSpans);
                    }
                }

                return VSConstants.S_OK;
            }

            public int OnBeforeInsertion(IVsExpansionSession pSession)
            {
                return VSConstants.S_OK;
            }

            public int OnItemChosen(string pszTitle, string pszPath)
            {
                // A second choice ends the earlier session before starting a new one.
                if (_ActiveSession != null)
                {
                    _ActiveSession.EndCurrentExpansion(1);
                    _ActiveSession = null;
                }

                // The text has to be read now, while the initial span still holds the user's
                // selection.
                if(_SurroundMode)
                    _View.GetTextStream(_InitialSpan.iStartLine, _InitialSpan.iStartIndex, _InitialSpan.iEndLine, _InitialSpan.iEndIndex, out _TextToSurround);

                return _Expansion.InsertNamedExpansion(pszTitle, pszPath, _InitialSpan, this, _LanguageGuid, 0, out _ActiveSession);
            }

            /// <summary>
            /// If only spaces or tabs come before the caret on its line, the caret moves to column
            /// 0 and the source's smart indent places it. For example, "    |" is re-indented,
            /// while "x = |" is left alone.
            /// </summary>
            public int PositionCaretForEditing(IVsTextLines pBuffer, TextSpan[] ts)
            {
                int line, caret;
                if(ErrorHandler.Failed(_View.GetCaretPos(out line, out caret)))
                    return VSConstants.S_OK;

                string text;
                _View.GetTextStream(line, 0, line, caret, out text);
                // A null result means the caret's line has no text before it, so nothing is moved.
                if(text == null)
                    return VSConstants.S_OK;  //No preceding text

                foreach(char ch in text)
                {
                    if (ch != ' ' && ch != '\t')
                        return VSConstants.S_OK;
                }

                _View.SetCaretPos(line, 0);
                _Source.DoHandleSmartIndent(_View);
                return VSConstants.S_OK;
            }

            /// <summary>
            /// Ends any session still open; the filter calls this before replacing the client and
            /// on Close.
            /// </summary>
            public void Dispose()
            {
                if(_ActiveSession != null)
                {
                    _ActiveSession.EndCurrentExpansion(1);
                    _ActiveSession = null;
                }
            }

            /// <summary>
            /// Returns false with no session, so the Tab reaches the other handlers; otherwise it
            /// moves to the previous or next snippet field.
            /// </summary>
            public bool TryConsumeTab(bool isBackTab)
            {
                if (_ActiveSession == null)
                    return false;

                if (isBackTab)
                    _ActiveSession.GoToPreviousExpansionField();
                else
                    _ActiveSession.GoToNextExpansionField(0);
                return true;
            }

            /// <summary>
            /// Ends the session and returns true, so this Return is used only to finish the snippet
            /// and inserts no newline.
            /// </summary>
            public bool TryConsumeReturn()
            {
                if (_ActiveSession == null)
                    return false;

                _ActiveSession.EndCurrentExpansion(0);
                _ActiveSession = null;
                return true;
            }
        }
    }
}
