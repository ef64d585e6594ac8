/*
 * Adapts one editor text buffer to a pluggable language backend, routing commenting, completion,
 * method tips, brace and reference highlighting, error lists, hidden regions, reformatting and
 * smart indentation through that backend when one is present and falling back to the base Source
 * behaviour otherwise. Typed characters flow through OnCommand, which records the character being
 * handled so that CreateAuthoringSink and MethodTip can react to it. Background parses are started
 * with BeginParse and finish in callbacks that drop any result whose timestamp no longer matches
 * ChangeCount. Parse results reach those callbacks through the nested AuthoringSinkImpl, which
 * collects matched spans, errors and hidden regions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using EnvDTE;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Package;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using Dravidor.LanguageServices.Interfaces;
using static Dravidor.LanguageServices.Interfaces.ParseResult;

namespace Dravidor.LanguageServices
{
    /// <summary>
    /// Editor source object for one buffer; it also acts as the client a smart tag backend can be
    /// attached to.
    /// </summary>
    internal class SourceImpl : Source, ISourceObject, Interfaces.IUniversalSmartTagBackendClient
    {
        protected CommentInfo _Commenter;
        public readonly string FileName;
        public readonly SourceFile SourceFile;
        public IArgumentHint CachedArgumentHint;
        public readonly uint HiddenRegionCookie;
        CompletionSet _CompletionSet;
        char _CurrentlyHandledChar;
        public event EventHandler Disposed;
        private MethodData _MethodData;
        /// <summary>
        /// Position of the last sink created at the start of a word; -1 in both means there is
        /// none, and CreateAuthoringSink updates or clears them on every call.
        /// </summary>
        int _LineOfLastWordStartSink = -1, _ColOfLastWordStartSink = -1;
        /// <summary>
        /// Starts at (-1,-1) so that the first caret position reported in OnCommand always counts
        /// as a move.
        /// </summary>
        SourceCoordinates _LastKnownSourceCoordinates = new SourceCoordinates(-1, -1);
        /// <summary>
        /// Spans from the most recent reference highlight, so MatchBraces can repaint them at once
        /// while a new parse runs.
        /// </summary>
        CachedBraceMatchingResult _LastBraceMatchingResult;
        public VSConstants.VSStd97CmdID LastGotoCmd;
        private Interfaces.IUniversalSmartTagBackend _SmartTagBackend;


        public SourceImpl(LanguageService service, IVsTextLines textLines, Colorizer colorizer,
            CommentInfo commenter, SourceFile sourceObj)
            : base(service, textLines, colorizer)
        {
            _Commenter = commenter;
            SourceFile = sourceObj;
            FileName = GetFilePath();
            AttachToSmartTagBackendIfNeeded();
            try
            {
                // The base class keeps its hidden region cookie in a private static field, which
                // is read by reflection so that regions added by AuthoringSinkImpl carry the same
                // client value.
                var cookieRaw = typeof(Source).GetField("HiddenRegionCookie",
                    System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic).GetValue(null);
                // The field is boxed as an int, so it must be unboxed as int before converting to
                // uint; a direct uint unbox would throw.
                HiddenRegionCookie = (uint)(int)cookieRaw;
            }
            catch
            {
                // Used when the reflected field is missing or has an unexpected type.
                HiddenRegionCookie = 25;
            }
        }

        /// <summary>
        /// Looks up the smart tag backend stored in the buffer's property bag, and attaches it to
        /// this file's backend manager when it is found. Does nothing when a backend is already
        /// attached, when the file has no smart tag manager, or when the buffer lacks that user
        /// data.
        /// </summary>
        private void AttachToSmartTagBackendIfNeeded()
        {
            if (_SmartTagBackend != null)
                return;

            var backend = SourceFile.Backend?.SmartTagManager;

            if (!(GetTextLines() is IVsUserData ud && backend != null))
                return;

            var managerGuid = new Guid("{be120c41-d969-42a4-a4dd-912665a5bf13}");
            ud.GetData(ref managerGuid, out var mgr);
            if (mgr == null) //Fix for VS2017
                return;

            try
            {
                // The property bag is reached by reflection, and its first non-generic GetProperty
                // overload is called with the backend interface type as the key.
                var pProperties = mgr.GetType().GetProperty("Properties").GetValue(mgr, new object[0]);
                foreach (var method in pProperties.GetType().GetMethods())
                {
                    if (method.IsGenericMethod)
                        continue;
                    if (method.Name != "GetProperty")
                        continue;
                    try
                    {
                        _SmartTagBackend = method.Invoke(pProperties,
                            new object[] { typeof(Interfaces.IUniversalSmartTagBackend) }) as
                            Interfaces.IUniversalSmartTagBackend;
                        break;
                    }
                    catch
                    {
                        // A failing lookup, such as a missing key, ends the search rather than
                        // trying other overloads.
                        break;
                    }
                }

                // With no backend found, this object is registered under the client interface key
                // instead; OnBackendAvailable later re-runs this method to retry the attach.
                if (_SmartTagBackend == null)
                {
                    foreach (var method in pProperties.GetType().GetMethods())
                    {
                        if (method.IsGenericMethod)
                            continue;
                        if (method.Name != "AddProperty")
                            continue;
                        method.Invoke(pProperties,
                            new object[] { typeof(Interfaces.IUniversalSmartTagBackendClient), this });
                        break;
                    }
                }
            }
            catch
            {
            }

            if (_SmartTagBackend != null)
                _SmartTagBackend.AttachProvider(backend);
        }
        
        public override CommentInfo GetCommentFormat()
        {
            return _Commenter;
        }

        void AdjustCommentSpan(ref TextSpan span)
        {
            if (span.iEndIndex == 0)
            {
                try
                {
                    span.iEndLine--;
                    span.iEndIndex = GetLineLength(span.iEndLine);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// The backend gets the first chance to comment the span; the base implementation runs only
        /// when there is no backend or it returns false.
        /// </summary>
        public override TextSpan CommentSpan(TextSpan span)
        {
            if (SourceFile?.Backend?.CommentOrUncommentSpan(this, ref span, true) == true)
                return span;
            AdjustCommentSpan(ref span);
            return base.CommentSpan(span);
        }

        
        

        public override TextSpan UncommentSpan(TextSpan span)
        {
            // A copy is kept because the backend may change the span through the ref parameter;
            // when it handles the request, the span from before the call is returned.
            TextSpanWrapper oldSpan = WrapperConverters.Convert(span);
            if (SourceFile?.Backend?.CommentOrUncommentSpan(this, ref span, false) == true)
                return WrapperConverters.Convert(oldSpan);
            AdjustCommentSpan(ref span);
            return base.UncommentSpan(span);
        }

        /// <summary>
        /// ASCII letters, digits and underscore only, so non-ASCII letters count as separators.
        /// </summary>
        internal static bool IsValidIdentifierChar(char ch)
        {
            if ((ch >= '0' && ch <= '9') || (ch >= 'a' && ch <= 'z') || (ch >= 'A' && ch <= 'Z') || ch == '_')
                return true;
            return false;
        }

        /// <summary>
        /// Works out whether a completion-type request begins a new word and passes that flag to
        /// the sink. For example, at column 4 of "foo.bar" the previous character '.' is not an
        /// identifier character, so the request starts a word.
        /// </summary>
        public override AuthoringSink CreateAuthoringSink(ParseReason reason, int line, int col)
        {
            var backend = SourceFile.Backend;
            if (reason == ParseReason.Goto && LanguageService is LanguageServiceImpl)
            {
                (LanguageService as LanguageServiceImpl).InnerService.LogEvent("Preparing for GoTo parsing");
            }

            backend?.OnAuthoringSinkCreating(reason, ChangeCount, line, col, this);
            bool isStartOfWord = false;
            switch (reason)
            {
                case ParseReason.MemberSelect:
                case ParseReason.MemberSelectAndHighlightBraces:
                case ParseReason.CompleteWord:
                case ParseReason.DisplayMemberList:
                    try
                    {
                        var lineContents = GetLine(line);
                        // When the caret is at the end of the line (col equals the length),
                        // character tests are skipped and only the follow-on rule below can apply.
                        if (lineContents != null && col < lineContents.Length)
                        {
                            if (col == 0 && IsValidIdentifierChar(lineContents[col]))
                                isStartOfWord = true;
                            else if (!IsValidIdentifierChar(lineContents[col - 1]))
                                isStartOfWord = true;
                            else if (col >= 1 && col < lineContents.Length && _CurrentlyHandledChar == lineContents[col - 1] &&
                                     (reason == ParseReason.MemberSelectAndHighlightBraces) && IsValidIdentifierChar(lineContents[col]))
                            {
                                // A character typed just before the caret still starts a word if
                                // the character before it is not an identifier character, or if it
                                // is at column 0 or 1.
                                if (col < 2 || !IsValidIdentifierChar(lineContents[col - 2]))
                                    isStartOfWord = true;
                            }
                        }

                        
                        // Keeps the flag while typing goes on: if the previous sink started a word
                        // at col-1 on this line and a character is being typed, this one counts as
                        // a start too. Typing at column 4 and then at column 5 therefore keeps the
                        // flag.
                        if (!isStartOfWord && _LineOfLastWordStartSink == line && _ColOfLastWordStartSink == col - 1 && _ColOfLastWordStartSink != -1 && _CurrentlyHandledChar != 0)



                            isStartOfWord = true;
                    }
                    catch
                    {
                    }

                    break;
                case ParseReason.HighlightBraces:
                    break;
                case ParseReason.MatchBraces:
                    break;
                case ParseReason.Check:
                    break;
            }

            if (isStartOfWord)
            {
                _LineOfLastWordStartSink = line;
                _ColOfLastWordStartSink = col;
            }
            else
                _LineOfLastWordStartSink = _ColOfLastWordStartSink = -1;
            return new AuthoringSinkImpl(this, reason, line, col, LanguageService.Preferences.MaxErrorMessages, isStartOfWord);
        }

        public override void Dispose()
        {
            // The exchange takes the cached hint and clears it in one step, so the hint is
            // disposed only once even if Dispose runs twice.
            var hint = Interlocked.Exchange(ref CachedArgumentHint, null);
            if (hint != null)
                hint.Dispose();

            // The smart tag provider is detached before base disposal; subscribers to Disposed are
            // told last, after the base object is torn down.
            if(_SmartTagBackend!=null)
            {
                _SmartTagBackend.DetachProvider();
                _SmartTagBackend = null;
            }
            base.Dispose();
            Disposed?.Invoke(this, EventArgs.Empty);
        }

        public override void OnChangeLineText(TextLineChange[] lineChange, int last)
        {
            base.OnChangeLineText(lineChange, last);
            LastLineChange = lineChange;
            // Only the first change record is passed to the backend, as start, old end and new end
            // positions; a non-zero last is passed as true.
            if (lineChange != null && lineChange.Length != 0)
                SourceFile.Backend?.OnSourceModified(this,
                    new SourceCoordinates(lineChange[0].iStartLine, lineChange[0].iStartIndex),
                    new SourceCoordinates(lineChange[0].iOldEndLine, lineChange[0].iOldEndIndex),
                    new SourceCoordinates(lineChange[0].iNewEndLine, lineChange[0].iNewEndIndex), last != 0);
        }

        public TextLineChange[] LastLineChange { get; private set; }

        /// <summary>
        /// The set created here is kept so that Completion can check whether it is displayed and
        /// how it was committed.
        /// </summary>
        public override CompletionSet CreateCompletionSet()
        {
            LanguageServiceImpl svc = LanguageService as LanguageServiceImpl;
            if (svc != null && svc.InnerService.SupportsExtendedCompletionInterfaces)
                return _CompletionSet = new CompletionSetImpl(LanguageService.GetImageList(), this);
            return _CompletionSet = base.CreateCompletionSet();
        }

        public override void OnCommand(IVsTextView textView, VSConstants.VSStd2KCmdID command, char ch)
        {
            var backend = SourceFile.Backend;
            // Backspace reaches the backend as the character '\b'.
            if (command == VSConstants.VSStd2KCmdID.TYPECHAR || command == VSConstants.VSStd2KCmdID.BACKSPACE)
            {
                backend?.OnCharacterTyped(textView, command == VSConstants.VSStd2KCmdID.TYPECHAR ? ch : '\b', this);
            }

            SourceCoordinates coords = new SourceCoordinates();
            // The backend is told about caret moves only when the position has changed, and any
            // pending snippet expansion is reset at the same time.
            if (backend != null && ErrorHandler.Succeeded(textView.GetCaretPos(out coords.Line, out coords.CharOffset))
                && coords != _LastKnownSourceCoordinates)
            {
                _LastKnownSourceCoordinates = coords;
                backend.OnCaretMoved(textView, this, coords);
                PendingExpansion = new VsExpansion();
            }

            try
            {
                // The typed character is visible to CreateAuthoringSink and MethodTip only while
                // base.OnCommand runs; the finally block resets it to 0 even if that call throws.
                if (command == VSConstants.VSStd2KCmdID.TYPECHAR)
                    _CurrentlyHandledChar = ch;
                base.OnCommand(textView, command, ch);
            }
            finally
            {
                _CurrentlyHandledChar = (char) 0;
            }
        }

        public override void Completion(IVsTextView textView, TokenInfo info, ParseReason reason)
        {
            // While the custom completion list is shown and has not been committed through its
            // custom path, a member-select request does nothing, so the open list is not replaced.
            // Sets of other types fall through to the base call.
            if (reason == ParseReason.MemberSelectAndHighlightBraces)
            {
                if (_CompletionSet?.IsDisplayed == true)
                {
                    if ((_CompletionSet as CompletionSetImpl)?.IsCommittedUsingCustomCommit == false)
                        return;
                }
            }

            base.Completion(textView, info, reason);
        }

        UniversalTokenInfo ISourceObject.GetTokenInfo(int line, int col)
        {
            return WrapperConverters.Convert(GetTokenInfo(line, col));
        }

        /// <summary>
        /// Returns 0 when the buffer does not support color state or the query fails.
        /// </summary>
        public int GetColorStateAtStartOfLine(int line)
        {
            IVsTextColorState colorState = GetTextLines() as IVsTextColorState;
            if (colorState == null)
                return 0;
            int rslt;
            if (ErrorHandler.Failed(colorState.GetColorStateAtStartOfLine(line, out rslt)))
                return 0;
            return rslt;
        }

        public override MethodData CreateMethodData()
        {
            return _MethodData = base.CreateMethodData();
        }

        /// <summary>
        /// Parse callback for method tips. A current result with at least one overload refreshes
        /// the tip at the opening bracket; a current result with none dismisses the completor; a
        /// stale result closes any tip still shown.
        /// </summary>
        void DisplayMethodTip(ParseRequest req)
        {
            try
            {
                if (req.Timestamp == ChangeCount && _MethodData != null)
                {
                    MethodsImpl methods = req.Scope.GetMethods(req.Line, req.Col, null) as MethodsImpl;
                    if (methods != null && methods.GetCount() > 0)
                    {
                        _MethodData.Refresh(req.View, methods, methods.CurrentArg,
                            methods.CallInfo.OpeningBracketLocation.ToTextSpan());
                    }
                    else
                        DismissCompletor();
                }
                else if (_MethodData != null && _MethodData.IsDisplayed)
                    _MethodData.Close();
            }
            catch
            {
            }
        }

        /// <summary>
        /// No method tip is started while an identifier character is being typed.
        /// </summary>
        public override void MethodTip(IVsTextView textView, int line, int index, TokenInfo info)
        {
            if (IsValidIdentifierChar(_CurrentlyHandledChar))
                return;
            BeginParse(line, index, info, ParseReason.MethodTip, textView, DisplayMethodTip);
        }

        public override void MatchBraces(IVsTextView textView, int line, int index, TokenInfo info)
        {
            // A cached highlight for the same token start and line is shown at once; a fresh
            // HighlightBraces parse is then started, and its callback replaces the cache.
            if (SourceFile.Backend != null && SourceFile.Backend.BraceMatchingYieldsLocalReferences)
            {
                var request = _LastBraceMatchingResult;
                if (request != null && request.Token != null && info != null &&
                    request.Token.StartIndex == info.StartIndex && request.Line == line && request.Spans != null)
                {
                    textView.HighlightMatchingBrace((uint)LanguageService.Preferences.HighlightMatchingBraceFlags,
                        (uint)request.Spans.Length, request.Spans);
                }
                BeginParse(line, index, info, ParseReason.HighlightBraces, textView,
                    DisplayFoundBracesAndReferences);
            }
            else
                base.MatchBraces(textView, line, index, info);
        }

        /// <summary>
        /// Runs when a brace or reference parse ends. Current results with at least one valid span
        /// are cached and highlighted; stale or empty results leave the view unchanged.
        /// </summary>
        void DisplayFoundBracesAndReferences(ParseRequest request)
        {
            try
            {
                if (LanguageService != null && request.Timestamp == ChangeCount
                                            && request.Sink is AuthoringSinkImpl &&
                                            (request.Sink as AuthoringSinkImpl).AllSpans != null)
                {
                    var spans = (request.Sink as AuthoringSinkImpl).AllSpans.ToArray();
                    _LastBraceMatchingResult = new CachedBraceMatchingResult()
                    {
                        Spans = spans,
                        Token = request.TokenInfo,
                        Line = request.Line,
                    };
                    ErrorHandler.ThrowOnFailure(request.View.HighlightMatchingBrace(
                        (uint)LanguageService.Preferences.HighlightMatchingBraceFlags, (uint)spans.Length, spans));
                }
            }
            catch
            {
            }
        }

        class CachedBraceMatchingResult
        {
            public TextSpan[] Spans;
            public TokenInfo Token;
            public int Line;
        }

        private static string MakeUniqueErrorID(string fileName, int line, int col, string text)
        {
            return string.Format("{0}:{1}:{2}:{3}", fileName, line, col, text);
        }

        /// <summary>
        /// Callback for a full Check parse. It records the parse time, publishes current errors to
        /// the error list and to SourceFile, applies hidden regions, and always tells the language
        /// service that the parse is complete unless something throws earlier.
        /// </summary>
        void DisplayErrorsAndHiddenRegions(ParseRequest req)
        {
            try
            {
                if (LanguageService == null)
                    return; //can happpen on shutdown
                LastParseTime = req.Timestamp;
	
	            if (req.Timestamp == ChangeCount && LanguageService is LanguageServiceImpl && (LanguageService as LanguageServiceImpl).ErrorProvider != null)
	            {
		            if (req.Sink is AuthoringSinkImpl)
		            {
			            var errors = (req.Sink as AuthoringSinkImpl).Errors;
			            SourceFile.LastKnownErrors = errors;
			            (LanguageService as LanguageServiceImpl).ErrorProvider.SetErrorList(errors, GetTextLines());
		            }

		            if (req.Sink.ProcessHiddenRegions)
		            {
		                // The regions the sink collected are held in a private field of
		                // AuthoringSink, so they are read by reflection and passed to the base
		                // ProcessHiddenRegions.
		                var field = typeof(AuthoringSink).GetField("hiddenRegions",
		                    System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
		                if (field != null)
		                {
		                    var rawregions = field.GetValue(req.Sink);
		                    if (rawregions is System.Collections.ArrayList)
		                        ProcessHiddenRegions((System.Collections.ArrayList)rawregions);
		                }
		            }
	            }

	            LanguageService.OnParseComplete(req);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Parses the whole file for errors, but only when the last active view shows this buffer.
        /// IsDirty is cleared before the parse starts, so edits made during it mark the file dirty
        /// again.
        /// </summary>
        public override void BeginParse()
        {
            IVsTextView view = LanguageService.LastActiveTextView;
            if (view == null)
                return;
            IVsTextLines buffer;
            if (ErrorHandler.Failed(view.GetBuffer(out buffer)) || buffer != GetTextLines())
                return; //Do not update errors in linked buffers

            IsDirty = false;
            BeginParse(0, 0, new TokenInfo(), ParseReason.Check, view, DisplayErrorsAndHiddenRegions);
        }

        /// <summary>
        /// When a backend exists its edits are queued into the caller's EditArray, and the base
        /// reformatter is never used, even if the backend returns no changes.
        /// </summary>
        public override void ReformatSpan(EditArray mgr, TextSpan span)
        {
            ISourceFileBackend backend = SourceFile.Backend;
            if (backend != null)
            {
                var changes = backend.ReformatSpan(mgr.TextView, this, span, false);
                if (changes != null)
                {
                    foreach (var c in changes)
                        mgr.Add(new EditSpan(c.Key, c.Value));
                }

                return;
            }

            base.ReformatSpan(mgr, span);
        }

        /// <summary>
        /// Without a view each change is written straight to the buffer one at a time; with a view
        /// all changes are applied together in one edit set named "Reformat code".
        /// </summary>
        public void CommitChangeList(IEnumerable<KeyValuePair<TextSpan, string>> changeList, IVsTextView view)
        {
            if (changeList == null)
                return;
            if (view == null)
            {
                foreach (var chg in changeList)
                    SetText(chg.Key, chg.Value);
                return;
            }

            using (EditArray mgr = new EditArray(this, view, false, "Reformat code"))
            {
                foreach (var chg in changeList)
                    mgr.Add(new EditSpan(chg.Key, chg.Value));
                mgr.ApplyEdits();
            }
        }

        internal TextSpan PendingExpansionSpan;
        internal VsExpansion PendingExpansion;

        /// <summary>
        /// Anything other than a VsExpansion resets the pending expansion to a new empty one and
        /// leaves the stored span unchanged.
        /// </summary>
        public void SetPendingExpansion(object vsExpansion, TextSpan span)
        {
            if (vsExpansion is VsExpansion)
            {
                PendingExpansion = (VsExpansion) vsExpansion;
                PendingExpansionSpan = span;
            }
            else
                PendingExpansion = new VsExpansion();
        }

        /// <summary>
        /// Replaces the caret line's leading spaces and tabs with the backend's indentation and
        /// returns true; returns false when there is no backend or no indentation. For example, "
        /// x" with indent "\t" has firstNonWS 2, so columns 0 to 2 become "\t".
        /// </summary>
        public bool DoHandleSmartIndent(IVsTextView view)
        {
            LanguagePreferences pref = LanguageService.Preferences;
            int size = pref.IndentSize;
            bool insertTabs = pref.InsertTabs;

            int line, col;
            ErrorHandler.ThrowOnFailure(view.GetCaretPos(out line, out col));

            String smartIndentAfterNewLine;

            var backend = SourceFile.Backend;
            if (backend == null)
                return false;

            string indent = backend.ComputeIndentationForNewLine(view, this, line, size, insertTabs, out smartIndentAfterNewLine);
            if (indent == null)
                return false;

            String currentLine = GetLine(line);
            int firstNonWS = 0;
            while (firstNonWS < currentLine.Length)
            {
                if (currentLine[firstNonWS] != ' ' && currentLine[firstNonWS] != '\t')
                    break;
                firstNonWS++;
            }

            if (indent != currentLine.Substring(0, firstNonWS))
                view.ReplaceTextOnLine(line, 0, firstNonWS, indent, indent.Length);
            if (col < indent.Length && smartIndentAfterNewLine == null) //Move caret after smart indent to the end of indentation
            {
                view.SetCaretPos(line, indent.Length);
            }

            // When the backend gives text to put before the new line, that text plus the line
            // break of the previous line is inserted at the start of the caret line, moving its
            // content down one line. The caret is then placed after the inserted text.
            if (smartIndentAfterNewLine != null && line > 0)
            {
                IVsTextLines buffer;
                if (ErrorHandler.Succeeded(view.GetBuffer(out buffer)))
                {
                    var newLine = smartIndentAfterNewLine + GetNewLine(line - 1);
                    TextSpan[] ts = new TextSpan[1];
                    // ReplaceLines takes a native BSTR, which is freed in the finally block even
                    // if the call fails.
                    var newLinePtr = Marshal.StringToBSTR(newLine);
                    try
                    {
                        buffer.ReplaceLines(line, 0, line, 0, newLinePtr, newLine.Length, ts);
                    }
                    finally
                    {
                        Marshal.FreeBSTR(newLinePtr);
                    }

                    view.SetCaretPos(line, smartIndentAfterNewLine.Length);
                }
            }

            return true;
        }
        
        public void OnBackendAvailable(Interfaces.IUniversalSmartTagBackend backend)
        {
            AttachToSmartTagBackendIfNeeded();
        }

        /// <summary>
        /// The ISourceObject members below forward to the matching base Source members, so backends
        /// can read the buffer without depending on Source.
        /// </summary>
        string ISourceObject.GetText()
        {
            return base.GetText();
        }

        string ISourceObject.GetLine(int line)
        {
            return GetLine(line);
        }

        string ISourceObject.GetText(int startLine, int startCol, int endLine, int endCol)
        {
            return GetText(startLine, startCol, endLine, endCol);
        }

        IVsTextLines ISourceObject.GetTextLines()
        {
            return GetTextLines();
        }

        int ISourceObject.ChangeCount
        {
            get { return ChangeCount; }
        }

        int ISourceObject.GetLineCount()
        {
            return GetLineCount();
        }

        string ISourceObject.GetNewLine(int lineNumber)
        {
            return GetNewLine(lineNumber);
        }

        /// <summary>
        /// Collects the results of one parse request for the callbacks of SourceImpl: valid matched
        /// spans, the error list, and hidden regions.
        /// </summary>
        public class AuthoringSinkImpl : AuthoringSink
        {
            public readonly SourceImpl Source;
            internal ErrorRecord[] Errors;
            internal List<TextSpan> AllSpans;
            public readonly bool IsStartOfWord;

            public AuthoringSinkImpl(SourceImpl sourceImpl, ParseReason reason, int line, int col, int maxErrors, bool isStartOfWord)
                : base(reason, line, col, maxErrors)
            {
                Source = sourceImpl;
                IsStartOfWord = isStartOfWord;
            }

            
            /// <summary>
            /// Spans that fail validation against the source are dropped; AllSpans stays null until
            /// one span passes, which tells DisplayFoundBracesAndReferences to skip highlighting.
            /// </summary>
            public void HandleMatchedTokens(TextSpan[] braces)
            {
                if (braces != null)
                {
                    foreach (TextSpan match in braces)
                    {
                        if (TextSpanHelper.ValidSpan(Source, match))
                        {
                            if (AllSpans == null)
                                AllSpans = new List<TextSpan>();
                            AllSpans.Add(match);
                        }
                    }
                }
            }

            internal void SetErrors(ErrorRecord[] errors)
            {
                Errors = errors;
            }

            /// <summary>
            /// ProcessHiddenRegions is set only when at least one region is given. Each region
            /// becomes collapsible and starts in the default state if marked collapsed, otherwise
            /// expanded. Each region is tagged with the cookie read in the SourceImpl constructor.
            /// </summary>
            public void HandleHiddenRegions(List<HiddenRegion> regions)
            {
                try
                {
                    foreach (var region in regions)
                    {
                        ProcessHiddenRegions = true;
                        AddHiddenRegion(new NewHiddenRegion()
                        {
                            dwBehavior = 0,
                            dwState = (uint)(region.DefaultCollapsed ? HIDDEN_REGION_STATE.hrsDefault : HIDDEN_REGION_STATE.hrsExpanded),
                            iType = (int)HIDDEN_REGION_TYPE.hrtCollapsible,
                            pszBanner = region.Banner,
                            tsHiddenText = WrapperConverters.Convert(region.Span),
                            dwClient = (IntPtr)Source.HiddenRegionCookie
                        });
                    }
                }
                catch
                {
                }
            }
        }
    }
}
