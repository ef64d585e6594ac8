/*
 * Base wrapper around a VC project configuration that holds the shared operations. These are
 * renaming, removing, switching between makefile and application type, clearing the platform
 * directory lists, expanding macros and reading rule properties. The conversion methods change the
 * underlying ConfigurationType and return a new wrapper of the matching subclass, and those
 * subclasses override the methods to return themselves. A configuration counts as a makefile
 * configuration when its type is typeUnknown.
 */
using System;

using VSVersionAdapter;
using MVP = Microsoft.VisualStudio.VCProjectEngine;

namespace VSVersionAdapter15
{
	internal class VCConfigurationWrapperBase : VSVersionAdapter.IVCConfiguration
	{
		private MVP.VCConfiguration _Configuration;
		protected VCConfigurationWrapperBase(MVP.VCConfiguration cfg) { this._Configuration = cfg; }
		public void Remove()
		{
			(_Configuration.project as MVP.VCProject).RemoveConfiguration(_Configuration);
			// The reference is cleared after removal, so any later use of this wrapper's members
			// throws a NullReferenceException.
			_Configuration = null;
		}
		public string Name { get { return _Configuration.ConfigurationName; } set { if (value == null) value = ""; _Configuration.ConfigurationName = value; } }
		/// <summary>
		/// Name is the configuration name alone, while NameIncludingPlatform is the full VC name in
		/// the form "Debug|Win32".
		/// </summary>
		public string NameIncludingPlatform { get { return _Configuration.Name; } set { if (value == null) value = ""; _Configuration.Name = value; } }
		public bool IsMakefileConfiguration { get { return _Configuration.ConfigurationType == MVP.ConfigurationTypes.typeUnknown; } }
		public string OutputDirectoryName { get { return _Configuration.OutputDirectory; } set { _Configuration.OutputDirectory = value; } }

		public virtual IMakeConfiguration ConvertToMakefileConfiguration()
		{
			// The type is changed first, and then a new wrapper is built over the same
			// configuration, which this wrapper also still references.
			_Configuration.ConfigurationType = MVP.ConfigurationTypes.typeUnknown;
			return new VSVersionAdapter15.MakeConfiguration(_Configuration);
		}

		public virtual IMSBuildConfiguration ConvertToMSBuildConfiguration()
		{
			_Configuration.ConfigurationType = MVP.ConfigurationTypes.typeApplication;
			return new VSVersionAdapter15.MSBuildConfigurationWrapper(_Configuration);
		}

		public void DisableDefaultIncludeDirs()
		{
			MVP.VCPlatform platform = (MVP.VCPlatform)_Configuration.Platform;
			platform.IncludeDirectories = "";
			platform.ReferenceDirectories = "";
			platform.LibraryDirectories = "";
		}

		public string PlatformAndConfigSuffix
		{
			get
			{
				// A fixed fragment with a leading space, quoting the $(Configuration) and
				// $(Platform) macros so they can be appended to a command line.
				return " \"/config:$(Configuration)\" \"/platform:$(Platform)\"";
			}
		}

		public string ExpandMacros(string expr)
		{
			// Macros are expanded in the context of this configuration, so for example
			// "$(Configuration)" gives this configuration's name.
			return _Configuration.Evaluate(expr);
		}

		public string GetCustomPropertyValue(string rulesetName, string propertyName)
		{
			// A ruleset that is unknown, or that does not provide property storage, ends in an
			// ArgumentException.
			MVP.IVCRulePropertyStorage Ruleset = _Configuration.Rules.Item(rulesetName) as MVP.IVCRulePropertyStorage;
			if (Ruleset == null)
				throw new ArgumentException("Invalid ruleset name: " + rulesetName);

			return Ruleset.GetEvaluatedPropertyValue(propertyName);
		}
	}
}
