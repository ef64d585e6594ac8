/*
 * Answers the package's authoring queries (go to, method tips, member lists, data tips) from a
 * ParseResult whose providers may each be null, in which case an empty result is returned.
 * Methods, CurrentArgument and CallInfo are public fields set from outside and read when
 * GetMethods builds a MethodsImpl.
 */
using System;
using System.Collections.Generic;
using System.Text;

using Microsoft.VisualStudio;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.Package;

namespace Dravidor.LanguageServices
{
	class CustomAuthoringScope : AuthoringScope
	{
		protected Interfaces.ParseResult _ParseResult;
		private readonly IVsTextView _TextView;
		public Interfaces.UniversalMethod[] Methods;
		public int CurrentArgument;
		public Interfaces.ParseResult.BasicCallInfo CallInfo;
		LanguageServiceImpl _Service;
		SourceImpl _Source;

		public CustomAuthoringScope(Interfaces.ParseResult parseResult, IVsTextView textView, LanguageServiceImpl service, SourceImpl source)
		{
			_ParseResult = parseResult;
			_TextView = textView;
			_Service = service;
			_Source = source;
		}

		public override string Goto(VSConstants.VSStd97CmdID cmd, IVsTextView textView, int line, int col, out TextSpan span)
		{
			if (_ParseResult.GoTo == null)
			{
				span = new TextSpan();
				return null;
			}

			var gotoResult = _ParseResult.GoTo.GoTo(WrapperConverters.ConvertGotoCommand(cmd), textView, line, col);

			// With a language service present, navigation happens directly and the request is
			// ended by throwing OperationCanceledException, so the out span is never returned on
			// this path.
			if (_Service != null)
			{
				_Service.GoTo(gotoResult.Key, gotoResult.Value, true);
				throw new OperationCanceledException();
			}
			else
			{
				span = WrapperConverters.Convert(gotoResult.Value);
				return gotoResult.Key;
			}
		}

		public override Methods GetMethods(int line, int col, string name)
		{
			return new MethodsImpl(Methods, CurrentArgument, CallInfo);
		}

		public override Declarations GetDeclarations(IVsTextView view, int line, int col, TokenInfo info, ParseReason reason)
		{
			Interfaces.IUniversalDeclarationCollection coll;

			// A missing suggestion provider yields an empty declaration list rather than null.
			if (_ParseResult.CodeSuggestion == null)
				coll = new Interfaces.UniversalDeclarationCollection(new List<Interfaces.Declaration>());
			else
				switch (reason)
				{
					case ParseReason.MemberSelect:
					case ParseReason.MemberSelectAndHighlightBraces:
					case ParseReason.CompleteWord:
					case ParseReason.DisplayMemberList:
						coll = _ParseResult.CodeSuggestion.FindMembers(view, line, col, _Source);
						break;
					// Any parse reason other than the four member-list cases is rejected with
					// ArgumentException.
					default:
						throw new ArgumentException("reason");
				}
			return new DeclarationsImpl(coll);
		}

		public override string GetDataTipText(int line, int col, out TextSpan span)
		{
			if (_ParseResult.DataTipText == null)
			{
				span = new TextSpan();
				return null;
			}

			// The provider returns the tip text as Key and its span as Value; the span is
			// converted to a TextSpan.
			var result = _ParseResult.DataTipText.GetDataTipText(_TextView, line, col);
			span = WrapperConverters.Convert(result.Value);
			return result.Key;
		}
	}
}
