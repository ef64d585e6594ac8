/*
 * Wraps a configuration's NMake tool so that makefile build settings can be read and written.
 * These are the build, rebuild and clean command lines, the output, include paths, forced includes
 * and macros. The second constructor copies settings from another makefile configuration, so a new
 * configuration can inherit them. Every setter turns null into an empty string before storing it.
 */
using System;

using VSVersionAdapter;
using MVP = Microsoft.VisualStudio.VCProjectEngine;

namespace VSVersionAdapter15
{
	internal class MakeConfiguration : VCConfigurationWrapperBase, VSVersionAdapter.IMakeConfiguration
	{
		private MVP.VCNMakeTool _Tool;

		public MakeConfiguration(MVP.VCConfiguration cfg) : base(cfg)
		{
			_Tool = (MVP.VCNMakeTool)((MVP.IVCCollection)(cfg.Tools)).Item("VCNMakeTool");
		}

		/// <summary>
		/// When baseConfig is null, the tool keeps its current values. Otherwise six settings are
		/// copied through the setters, so null values are stored as empty strings, and
		/// ForcedIncludes is not among them.
		/// </summary>
		public MakeConfiguration(MVP.VCConfiguration cfg, IMakeConfiguration baseConfig) : this(cfg)
		{
			if (baseConfig != null)
			{
				BuildCommand = baseConfig.BuildCommand;
				RebuildCommandLine = baseConfig.RebuildCommandLine;
				CleanCommand = baseConfig.CleanCommand;
				MainExecutable = baseConfig.MainExecutable;
				IncludePaths = baseConfig.IncludePaths;
				PreprocessorDefinitions = baseConfig.PreprocessorDefinitions;
			}
		}

		/// <summary>
		/// This wrapper is already a makefile configuration, so it returns itself without touching
		/// ConfigurationType.
		/// </summary>
		public override IMakeConfiguration ConvertToMakefileConfiguration()
		{
			return this;
		}

		public String BuildCommand { get { return _Tool.BuildCommandLine; } set { if (value == null) value = ""; _Tool.BuildCommandLine = value; } }
		public String CleanCommand { get { return _Tool.CleanCommandLine; } set { if (value == null) value = ""; _Tool.CleanCommandLine = value; } }
		public String MainExecutable { get { return _Tool.Output; } set { if (value == null) value = ""; _Tool.Output = value; } }
		public String RebuildCommandLine { get { return _Tool.ReBuildCommandLine; } set { if (value == null) value = ""; _Tool.ReBuildCommandLine = value; } }
		/// <summary>
		/// IncludePaths is the only getter that checks for a missing NMake tool, and it returns an
		/// empty string when _Tool is null.
		/// </summary>
		public String IncludePaths { get { return _Tool != null ? _Tool.IncludeSearchPath : ""; } set { if (value == null) value = ""; _Tool.IncludeSearchPath = value; } }
		public String ForcedIncludes { get { return _Tool.ForcedIncludes; } set { if (value == null) value = ""; _Tool.ForcedIncludes = value; } }
		public String PreprocessorDefinitions { get { return _Tool.PreprocessorDefinitions; } set { if (value == null) value = ""; _Tool.PreprocessorDefinitions = value; } }
	}
}
