/*
 * Exposes a Visual C++ project configuration through the MSBuild-style configuration interface.
 * Include directories, preprocessor macros, linker inputs and the debugger working directory are
 * forwarded to the compiler, linker and debug-settings objects of the VC project engine. Those
 * three objects are looked up once in the constructor and held for the wrapper's lifetime. Every
 * property read or write therefore goes straight to the live project model, and no value is cached
 * here.
 */
using VSVersionAdapter;
using MVP = Microsoft.VisualStudio.VCProjectEngine;

namespace VSVersionAdapter15
{
	internal class MSBuildConfigurationWrapper : VCConfigurationWrapperBase, VSVersionAdapter.IMSBuildConfiguration
	{
		private MVP.VCCLCompilerTool _Compiler;
		private MVP.VCLinkerTool _Linker;
		private MVP.VCDebugSettings _DebugSettings;

		public MSBuildConfigurationWrapper(MVP.VCConfiguration cfg) : base(cfg)
		{
			// Tools is indexed by tool name, and the lookup is done once so that later property
			// accesses reuse these references.
			_Compiler = (MVP.VCCLCompilerTool)((MVP.IVCCollection)cfg.Tools).Item("VCCLCompilerTool");
			_Linker = (MVP.VCLinkerTool)((MVP.IVCCollection)cfg.Tools).Item("VCLinkerTool");
			_DebugSettings = (MVP.VCDebugSettings)cfg.DebugSettings;
		}

		public override IMSBuildConfiguration ConvertToMSBuildConfiguration()
		{
			// The configuration is already MSBuild-style, so the same wrapper is returned and
			// ConfigurationType is left as it is, unlike the base class version.
			return this;
		}

		public string IncludeDirectories
		{
			get
			{
				return _Compiler.AdditionalIncludeDirectories;
			}
			set
			{
				_Compiler.AdditionalIncludeDirectories = value;
			}
		}

		public string PreprocessorMacros
		{
			get
			{
				return _Compiler.PreprocessorDefinitions;
			}
			set
			{
				_Compiler.PreprocessorDefinitions = value;
			}
		}

		public string AdditionalDependencies
		{
			get
			{
				return _Linker.AdditionalDependencies;
			}
			set
			{
				_Linker.AdditionalDependencies = value;
			}
		}

		public string AdditionalLibraryDirectories
		{
			get
			{
				return _Linker.AdditionalLibraryDirectories;
			}
			set
			{
				_Linker.AdditionalLibraryDirectories = value;
			}
		}

		public void SetBasicSettings(bool isDebug)
		{
			// Debug information is produced in both modes, and only the format and the
			// optimization level depend on isDebug.
			_Linker.GenerateDebugInformation = true;
			_Compiler.DebugInformationFormat = isDebug ? MVP.debugOption.debugEditAndContinue : MVP.debugOption.debugEnabled; //Program Database For Edit & Continue (/ZI) in debug mode, Program Database (/Zi) in release mode
			_Compiler.Optimization = isDebug ? MVP.optimizeOption.optimizeDisabled : MVP.optimizeOption.optimizeFull; //No optimizations in debug mode, maximum optimizations in release mode
		}

		/// <summary>
		/// Maps to the debugger's working directory, not to a build output directory.
		/// </summary>
		public string DebugDirectory
		{
			get
			{
				return _DebugSettings.WorkingDirectory;
			}
			set
			{
				_DebugSettings.WorkingDirectory = value;
			}
		}
	}
}
