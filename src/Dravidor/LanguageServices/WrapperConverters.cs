/*
 * Translates values between the project's wrapper types and the Visual Studio managed package
 * framework types: token triggers, severities, token types, token info, text spans and goto
 * commands. ParseRequestWrapper holds a framework ParseRequest and exposes its fields through the
 * project's interface. It reaches the source, the backend and the word-start flag through the
 * request's sink, but only when that sink is the project's AuthoringSinkImpl. On construction it
 * asks the language service for an immediate-window context for the request's view and, if one is
 * found, records the original file and the first current-statement span. IsImmediateWindow is true
 * exactly when that file was recorded.
 */
using System;
using System.Text;
using Microsoft.VisualStudio.Package;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Dravidor.LanguageServices.Interfaces;
using System.Windows.Forms;
using SvcShell = Microsoft.VisualStudio.Shell.Interop.SVsShell;
using Microsoft.VisualStudio;

namespace Dravidor.LanguageServices
{
    /// <summary>
    /// Stateless static helpers, where the overload that runs is chosen by the argument's type.
    /// </summary>
    public class WrapperConverters
    {
        /// <summary>
        /// Copies each of the seven trigger flags by name rather than casting, so the two enums'
        /// bit values need not match, and any other wrapper bits are dropped. For example,
        /// MatchBraces|Parameter gives TokenTriggers.MatchBraces|TokenTriggers.Parameter.
        /// </summary>
        public static TokenTriggers Convert(TokenTriggersWrapper wrapper)
        {
            TokenTriggers result = 0;
            if ((wrapper & TokenTriggersWrapper.MatchBraces) != 0)
                result |= TokenTriggers.MatchBraces;
            if ((wrapper & TokenTriggersWrapper.MemberSelect) != 0)
                result |= TokenTriggers.MemberSelect;
            if ((wrapper & TokenTriggersWrapper.MethodTip) != 0)
                result |= TokenTriggers.MethodTip;
            if ((wrapper & TokenTriggersWrapper.Parameter) != 0)
                result |= TokenTriggers.Parameter;
            if ((wrapper & TokenTriggersWrapper.ParameterEnd) != 0)
                result |= TokenTriggers.ParameterEnd;
            if ((wrapper & TokenTriggersWrapper.ParameterNext) != 0)
                result |= TokenTriggers.ParameterNext;
            if ((wrapper & TokenTriggersWrapper.ParameterStart) != 0)
                result |= TokenTriggers.ParameterStart;
            return result;
        }

        /// <summary>
        /// Maps the four named levels explicitly, and Suggestion and Hint both end up as Hint.
        /// </summary>
        public static Severity Convert(SeverityWrapper wrapper)
        {
            switch (wrapper)
            {
                case SeverityWrapper.Error:
                    return Severity.Error;
                case SeverityWrapper.Suggestion:
                    // The environment has no suggestion level, so a suggestion reaches it as its
                    // mildest kind.
                    return Severity.Hint;
                case SeverityWrapper.Warning:
                    return Severity.Warning;
                case SeverityWrapper.Hint:
                    return Severity.Hint;
            }
            // A value outside the four named cases is cast by its number, unchanged.
            return (Severity)wrapper;
        }

        /// <summary>
        /// Inverse of the flag copy above, so framework trigger bits outside these seven are
        /// discarded.
        /// </summary>
        public static TokenTriggersWrapper Convert(TokenTriggers triggers)
        {
            TokenTriggersWrapper result = 0;
            if ((triggers & TokenTriggers.MatchBraces) != 0)
                result |= TokenTriggersWrapper.MatchBraces;
            if ((triggers & TokenTriggers.MemberSelect) != 0)
                result |= TokenTriggersWrapper.MemberSelect;
            if ((triggers & TokenTriggers.MethodTip) != 0)
                result |= TokenTriggersWrapper.MethodTip;
            if ((triggers & TokenTriggers.Parameter) != 0)
                result |= TokenTriggersWrapper.Parameter;
            if ((triggers & TokenTriggers.ParameterEnd) != 0)
                result |= TokenTriggersWrapper.ParameterEnd;
            if ((triggers & TokenTriggers.ParameterNext) != 0)
                result |= TokenTriggersWrapper.ParameterNext;
            if ((triggers & TokenTriggers.ParameterStart) != 0)
                result |= TokenTriggersWrapper.ParameterStart;
            return result;
        }
        /// <summary>
        /// Unlisted values become Unknown rather than being cast by number.
        /// </summary>
        public static TokenType Convert(TokenTypeWrapper wrapper)
        {
            switch (wrapper)
            {
                case TokenTypeWrapper.Comment: return TokenType.Comment;
                case TokenTypeWrapper.Delimiter: return TokenType.Delimiter;
                case TokenTypeWrapper.Identifier: return TokenType.Identifier;
                case TokenTypeWrapper.Keyword: return TokenType.Keyword;
                case TokenTypeWrapper.LineComment: return TokenType.LineComment;
                case TokenTypeWrapper.Literal: return TokenType.Literal;
                case TokenTypeWrapper.Operator: return TokenType.Operator;
                case TokenTypeWrapper.String: return TokenType.String;
                case TokenTypeWrapper.Text: return TokenType.Text;
                case TokenTypeWrapper.Unknown: return TokenType.Unknown;
                case TokenTypeWrapper.WhiteSpace: return TokenType.WhiteSpace;
                default: return TokenType.Unknown;
            }
        }

        /// <summary>
        /// Mirrors the mapping above, so a type listed in both switches survives a round trip
        /// unchanged.
        /// </summary>
        public static TokenTypeWrapper Convert(TokenType type)
        {
            switch (type)
            {
                case TokenType.Comment: return TokenTypeWrapper.Comment;
                case TokenType.Delimiter: return TokenTypeWrapper.Delimiter;
                case TokenType.Identifier: return TokenTypeWrapper.Identifier;
                case TokenType.Keyword: return TokenTypeWrapper.Keyword;
                case TokenType.LineComment: return TokenTypeWrapper.LineComment;
                case TokenType.Literal: return TokenTypeWrapper.Literal;
                case TokenType.Operator: return TokenTypeWrapper.Operator;
                case TokenType.String: return TokenTypeWrapper.String;
                case TokenType.Text: return TokenTypeWrapper.Text;
                case TokenType.Unknown: return TokenTypeWrapper.Unknown;
                case TokenType.WhiteSpace: return TokenTypeWrapper.WhiteSpace;
                default: return TokenTypeWrapper.Unknown;
            }
        }

        /// <summary>
        /// Color and Token are copied as numbers, while Trigger and Type go through the name-based
        /// mappings above.
        /// </summary>
        public static TokenInfo Convert(UniversalTokenInfo wrapper)
        {
            return new TokenInfo
            {
                Color = (TokenColor)wrapper.Color,
                EndIndex = wrapper.EndIndex,
                StartIndex = wrapper.StartIndex,
                Token = wrapper.InternalTokenType,
                Trigger = Convert(wrapper.Trigger),
                Type = Convert(wrapper.Type)
            };
        }

        /// <summary>
        /// Reverse of the previous overload, with Color widened to uint.
        /// </summary>
        public static UniversalTokenInfo Convert(TokenInfo info)
        {
            return new UniversalTokenInfo
            {
                Color = (uint)info.Color,
                EndIndex = info.EndIndex,
                StartIndex = info.StartIndex,
                InternalTokenType = info.Token,
                Trigger = Convert(info.Trigger),
                Type = Convert(info.Type)
            };
        }

        /// <summary>
        /// Fills an existing TokenInfo in place instead of allocating one, using the same field
        /// mapping as Convert(UniversalTokenInfo).
        /// </summary>
        public static void Convert(UniversalTokenInfo wrapper, TokenInfo result)
        {
            result.Color = (TokenColor)wrapper.Color;
            result.EndIndex = wrapper.EndIndex;
            result.StartIndex = wrapper.StartIndex;
            result.Token = wrapper.InternalTokenType;
            result.Trigger = Convert(wrapper.Trigger);
            result.Type = Convert(wrapper.Type);
        }

        /// <summary>
        /// A null wrapper yields an all-zero span rather than throwing.
        /// </summary>
        public static TextSpan Convert(TextSpanWrapper wrapper)
        {
            if (wrapper == null)
                return new TextSpan();
            return new TextSpan { iEndIndex = wrapper.iEndIndex, iEndLine = wrapper.iEndLine, iStartIndex = wrapper.iStartIndex, iStartLine = wrapper.iStartLine };
        }

        public static TextSpanWrapper Convert(TextSpan span)
        {
            return new TextSpanWrapper { iEndIndex = span.iEndIndex, iEndLine = span.iEndLine, iStartIndex = span.iStartIndex, iStartLine = span.iStartLine };
        }

        /// <summary>
        /// Each element goes through the null-tolerant overload, so null entries become zero spans,
        /// but a null array itself is not handled.
        /// </summary>
        public static TextSpan[] Convert(TextSpanWrapper[] wrapper)
        {
            var res = new TextSpan[wrapper.Length];
            for (int i = 0; i < res.Length; i++)
                res[i] = Convert(wrapper[i]);
            return res;
        }

        /// <summary>
        /// GotoRef and FindReferences both map to References, and any other command gives None.
        /// </summary>
        public static ParseResult.GoToKind ConvertGotoCommand(VSConstants.VSStd97CmdID cmd)
        {
            switch (cmd)
            {
                case VSConstants.VSStd97CmdID.GotoDecl:
                    return ParseResult.GoToKind.Declaration;
                case VSConstants.VSStd97CmdID.GotoDefn:
                    return ParseResult.GoToKind.Definition;
                case VSConstants.VSStd97CmdID.GotoRef:
                case VSConstants.VSStd97CmdID.FindReferences:
                    return ParseResult.GoToKind.References;
            }
            return ParseResult.GoToKind.None;
        }
    }
    

    public class ParseRequestWrapper : IParseRequestWrapper
    {
        /// <summary>
        /// The wrapped framework request, which every property below reads from.
        /// </summary>
        private readonly ParseRequest _Request;
        /// <summary>
        /// Set only in the constructor, from the immediate-view context, and null means the request
        /// is not from the immediate window.
        /// </summary>
        private string _ImmediateModeOriginalFile;
        private TextSpanWrapper _ImmediateModeOriginalSpan;

        public string FileName { get { return _Request.FileName; } }
        public string Text { get { return _Request.Text; } }
        public int Line { get { return _Request.Line; } }
        public int Col { get { return _Request.Col; } }

        public TextSpanWrapper ImmediateModeOriginalSpan { get { return _ImmediateModeOriginalSpan; } }
        public string ImmediateModeOriginalFile { get { return _ImmediateModeOriginalFile; } }
        /// <summary>
        /// The context is looked up only when the request has a view, and the span stays null when
        /// the context has no current statement.
        /// </summary>
        internal ParseRequestWrapper(LanguageServiceImpl service, ParseRequest request)
        {
            _Request = request;
            if (request.View != null)
            {
                var context = service.GetImmediateViewContext(request.View);
                if (context != null)
                {
                    _ImmediateModeOriginalFile = context.FilePath;
                    if (context.CurStatement != null && context.CurStatement.Length > 0)
                        _ImmediateModeOriginalSpan = WrapperConverters.Convert(context.CurStatement[0]);
                }
            }

        }

        /// <summary>
        /// False when there is no request or when its sink is not AuthoringSinkImpl.
        /// </summary>
        public bool IsStartOfWord
        {
            get
            {
                return _Request != null && _Request.Sink is SourceImpl.AuthoringSinkImpl &&
                        (_Request.Sink as SourceImpl.AuthoringSinkImpl).IsStartOfWord;
            }
        }

        /// <summary>
        /// Null when the sink is not AuthoringSinkImpl, and unlike IsStartOfWord it does not check
        /// _Request for null.
        /// </summary>
        public ISourceFileBackend Extension
        {
            get
            {
                var sink = _Request.Sink as SourceImpl.AuthoringSinkImpl;
                return sink == null ? null : sink.Source.SourceFile.Backend;
            }
        }

        public IVsTextView TextView { get { return _Request.View; } }

        /// <summary>
        /// A cast by number, so the two reason enums must have matching values.
        /// </summary>
        public ParseReasonWrapper Reason { get { return (ParseReasonWrapper)_Request.Reason; } }

        /// <summary>
        /// Builds a fresh wrapper on every read, so changes made to the returned value are not
        /// written back to the request.
        /// </summary>
        public UniversalTokenInfo TokenInfo { get { return WrapperConverters.Convert(_Request.TokenInfo); } }

        /// <summary>
        /// The column is always set, but the timestamp is moved to the source's current change
        /// count only when the sink is AuthoringSinkImpl.
        /// </summary>
        public void AdjustColumnAndTimestamp(int col)
        {
            _Request.Col = col;
            var sink = _Request.Sink as SourceImpl.AuthoringSinkImpl;
            if (sink != null)
                _Request.Timestamp = sink.Source.ChangeCount;
        }

        public int Timestamp
        {
            get { return _Request.Timestamp; }
        }

        public ISourceObject Source
        {
            get
            {
                // Null when there is no request or its sink is not AuthoringSinkImpl, and
                // otherwise the sink's source.
                return _Request == null ? null : ((_Request.Sink as SourceImpl.AuthoringSinkImpl) == null ? null : (_Request.Sink as SourceImpl.AuthoringSinkImpl).Source);
            }
        }


        public ParseResult.GoToKind GoToCommandKind
        {
            get
            {
                // The last goto command is recorded on SourceImpl, so any other source kind
                // reports None.
                var source = Source as SourceImpl;
                if (source == null)
                    return ParseResult.GoToKind.None;
                return WrapperConverters.ConvertGotoCommand(source.LastGotoCmd);
            }
        }

        public bool IsImmediateWindow
        {
            get { return _ImmediateModeOriginalFile != null; }
        }
    }
}
