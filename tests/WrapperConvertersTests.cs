using Dravidor.LanguageServices;
using Dravidor.LanguageServices.Interfaces;
using Microsoft.VisualStudio.Package;
using Xunit;

namespace Tests
{
	public class WrapperConvertersTests
	{
		[Fact]
		public void TriggersAreCopiedByName()
		{
			var wrapper = TokenTriggersWrapper.MemberSelect | TokenTriggersWrapper.MatchBraces | TokenTriggersWrapper.ParameterStart;
			Assert.Equal(TokenTriggers.MemberSelect | TokenTriggers.MatchBraces | TokenTriggers.ParameterStart, WrapperConverters.Convert(wrapper));
			// The editor's MethodTip is the union of the parameter flags, so any of them reads back as a method tip too.
			Assert.Equal(TokenTriggersWrapper.ParameterStart | TokenTriggersWrapper.MethodTip, WrapperConverters.Convert(TokenTriggers.ParameterStart));
		}

		[Fact]
		public void SeveritiesMapByNameAndSuggestionIsAHint()
		{
			Assert.Equal(Severity.Hint, WrapperConverters.Convert(SeverityWrapper.Suggestion));
			Assert.Equal(Severity.Error, WrapperConverters.Convert(SeverityWrapper.Error));
			Assert.Equal(Severity.Fatal, WrapperConverters.Convert(SeverityWrapper.Fatal));
		}
	}
}
