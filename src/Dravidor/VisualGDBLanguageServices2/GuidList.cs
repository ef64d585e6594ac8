/*
 * Holds this package's GUID and command-set GUID as string constants, with the command-set string
 * also parsed once into a Guid.
 */
using System;

namespace Dravidor.VisualGDBLanguageServices2
{
	static class GuidList
	{
		public const string guidVisualGDBLanguageServicesPkgString = "673f7f38-a41e-4e43-920c-e1bedc0fe47a";
		public const string guidVisualGDBLanguageServicesCmdSetString = "4e2eefe7-d70f-47ec-b4a1-e7c530905dde";

		public static readonly Guid guidVisualGDBLanguageServicesCmdSet = new Guid(guidVisualGDBLanguageServicesCmdSetString);
	};

}
