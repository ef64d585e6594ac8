/*
 * Keeps the package and command-set GUID strings for this package as constants, and parses the
 * command-set string once into a Guid value.
 */
using System;

namespace Dravidor.VisualGDBLanguageServices4
{
    static class GuidList
    {
        public const string guidVisualGDBLanguageServicesPkgString = "b9744a7d-8eb1-4486-bf91-3521d559912b";
        public const string guidVisualGDBLanguageServicesCmdSetString = "a3f2e659-b2bb-4b7d-8e08-f7f05fa417be";

        public static readonly Guid guidVisualGDBLanguageServicesCmdSet = new Guid(guidVisualGDBLanguageServicesCmdSetString);
    };

}
