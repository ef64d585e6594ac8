/*
 * Version-independent views of a C++ project's configurations. Each configuration shares
 * IVCConfiguration. A makefile one adds make commands, include paths and defines through
 * IMakeConfiguration, while an MSBuild one adds compiler and linker settings through
 * IMSBuildConfiguration. The Convert methods return the configuration as the other kind. The
 * ProjectAdapter example tells the two kinds apart with a type test.
 */
namespace VSVersionAdapter
{
	/// <summary>
	/// One configuration of a C++ project, either makefile-based or built by MSBuild.
	/// </summary>
	public interface IVCConfiguration
	{
		void Remove();
		string Name { get; set; }
		string NameIncludingPlatform { get; set; }
		bool IsMakefileConfiguration { get; }
		string OutputDirectoryName { get; set; }
		IMakeConfiguration ConvertToMakefileConfiguration();
		IMSBuildConfiguration ConvertToMSBuildConfiguration();
		void DisableDefaultIncludeDirs();
		string PlatformAndConfigSuffix { get; }
		string ExpandMacros(string expr);
		string GetCustomPropertyValue(string rulesetName, string propertyName);
	}

	public interface IMakeConfiguration : IVCConfiguration
	{
		string BuildCommand { get; set; }
		string RebuildCommandLine { get; set; }
		string CleanCommand { get; set; }
		string MainExecutable { get; set; }
		string IncludePaths { get; set; }
		string ForcedIncludes { get; set; }
		string PreprocessorDefinitions { get; set; }
	}

	public interface IMSBuildConfiguration : IVCConfiguration
	{
		string IncludeDirectories { get; set; }
		string PreprocessorMacros { get; set; }
		string AdditionalDependencies { get; set; }
		string AdditionalLibraryDirectories { get; set; }
		void SetBasicSettings(bool isDebug);
		string DebugDirectory { get; set; }
	}
}
