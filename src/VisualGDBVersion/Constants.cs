/*
 * Holds product identity and version strings as compile-time constants. BetaInformation is null,
 * so no beta tag is set.
 */
using System;

namespace VisualGDBVersion
{
	class Constants
	{
		public const string Copyright = "Copyright (c) 2012-2016 Dravidor OU";
		public const string CompanyName = "Dravidor OU";
		public const string ProductName = "VisualGDB";
		public const string UserFriendlyVisualGDBVersion = "5.1";
		public const string UserFriendlyVersion = "5.1";
		public const string BetaInformation = null;
		public const string VisualGDBFileVersion = "5.1.7.702";
		public const string FileVersion = "5.1.7.702";
		public const string AssemblyVersion = "5.1.7";

		/// <summary>
		/// The code sense identification macro.
		/// </summary>
		public const String CodeSenseIdentificationMacro = "__DRAVIDOR_CODESENSE__";
	}
}
