/*
 * Exercises the project adapter from the version-15 factory against the VisualStudioStandIn
 * solution model. Each project is written into a directory unique to the class instance. Each fact
 * creates a project through the factory, or attaches the factory to an existing one, and acts
 * through the adapter's interfaces. It then checks the result through the adapter, or reads the
 * model's own lists (ProjectList, ConfigurationList, ToolList, ItemList) to see what reached the
 * underlying objects. xUnit builds a new instance for every fact, so each one starts from an empty
 * Solution. The helpers read ProjectList[0], so they refer to the first project a fact creates.
 */
using System;
using System.IO;
using System.Linq;
using VisualStudioStandIn;
using VSVersionAdapter;
using Xunit;

namespace Tests
{
	/// <summary>
	/// The project adapter, called as the main extension calls it, on the Visual Studio stand-in.
	/// </summary>
	public class ProjectAdapterTests
	{
		/// <summary>
		/// Shared by every helper; the factory and the assertions must use this same Solution for
		/// the adapter's changes to show up in ProjectList.
		/// </summary>
		readonly Solution _Solution = new Solution();
		readonly IVCProjectFactory _Factory = new VSVersionAdapter15.MakeProjectFactory();
		/// <summary>
		/// The "N" format gives 32 hex digits without hyphens, so concurrent or repeated runs never
		/// write into the same folder.
		/// </summary>
		readonly string _Dir = Path.Combine(Path.GetTempPath(), "adapter-tests", Guid.NewGuid().ToString("N"));

		IVCProject NewProject(string name = "demo") => _Factory.CreateNewProject(_Solution.AsDte(), _Dir, name, Solution.InstallationDirectory, false);

		/// <summary>
		/// Adds the template directly through the Solution rather than the factory, so the project
		/// starts without the filters NewProject sets up, and the Attach assertions rely on that.
		/// </summary>
		EnvDTE.Project PlainProject(string name) => _Solution.AddFromTemplate(Solution.InstallationDirectory + "..\\..\\VC\\VCWizards\\default.vcxproj", _Dir, name, false);

		/// <summary>
		/// Reads the model's configuration object so a fact can see what the adapter wrote beneath
		/// its wrappers.
		/// </summary>
		VCConfigurationStandIn StandInConfiguration(int index) => _Solution.ProjectList[0].VCProject.ConfigurationList[index];

		[Fact]
		public void NewProjectHasTheTemplatesConfigurationsAsMakefilesAndThreeFilters()
		{
			var prj = NewProject();
			Assert.Equal("demo", prj.Name);
			Assert.True(File.Exists(prj.FullPath));
			// The names come from the template, in template order, and every one has been turned
			// into a makefile configuration.
			Assert.Equal(new[] { "Debug", "Release" }, prj.Configurations.Select(c => c.Name));
			Assert.All(prj.Configurations, c => Assert.True(c.IsMakefileConfiguration));
			Assert.Equal(new[] { "Source files", "Header files", "Resource files" }, prj.RootPseudofolder.Subfolders.Select(f => f.Name));
			Assert.Equal("cpp;c;cc;cxx;def;odl;idl;hpj;bat;asm;asmx", prj.SourceFilesFolder.Filter);
			Assert.Equal("h;hpp;hxx;hm;inl;inc;xsd", prj.HeaderFilesFolder.Filter);
		}

		[Fact]
		public void AttachFindsFiltersByExtensionThenByNameThenTakesTheFirst()
		{
			NewProject();
			var byExtension = _Factory.Attach(_Solution.AsDte(), _Solution.ProjectList[0].AsDte());
			Assert.Equal("Source files", byExtension.SourceFilesFolder.Name);
			Assert.Equal("Header files", byExtension.HeaderFilesFolder.Name);

			var plain = PlainProject("plain");
			var root = _Factory.Attach(_Solution.AsDte(), plain).RootPseudofolder;
			// The filter "txt" matches neither source nor header extensions, and the name matches
			// neither role, so both roles fall back to the first subfolder.
			root.AddFolder("Misc", "txt");
			var firstOnly = _Factory.Attach(_Solution.AsDte(), plain);
			Assert.Equal("Misc", firstOnly.SourceFilesFolder.Name);
			Assert.Equal("Misc", firstOnly.HeaderFilesFolder.Name);

			// Both new folders have null filters, so extension matching fails and names decide;
			// "Misc" comes first yet loses, and "My Header Files" still counts as a header folder.
			root.AddFolder("My Header Files", null);
			root.AddFolder("Source Files", null);
			var byName = _Factory.Attach(_Solution.AsDte(), plain);
			Assert.Equal("Source Files", byName.SourceFilesFolder.Name);
			Assert.Equal("My Header Files", byName.HeaderFilesFolder.Name);

			// A project that is not a VC project gives null rather than an adapter.
			Assert.Null(_Factory.Attach(_Solution.AsDte(), new Project("other.csproj").AsDte()));
		}

		[Fact]
		public void ConfigurationsAreAddedConvertedRenamedAndRemoved()
		{
			var prj = NewProject();
			// The cast holds because NewProject only yields makefile configurations.
			var debug = (IMakeConfiguration)prj.Configurations[0];
			debug.BuildCommand = "make";
			debug.CleanCommand = "make clean";
			// The copy keeps the source's commands and gets the project's only platform appended,
			// so "Test" becomes "Test|Win32".
			var test = prj.AddMakeConfiguration(debug, "Test");
			Assert.Equal("Test|Win32", test.NameIncludingPlatform);
			Assert.Equal("make clean", test.CleanCommand);
			// With no source configuration, the commands start as empty strings, not null.
			Assert.Equal("", prj.AddMakeConfiguration(null, "Empty").CleanCommand);

			var native = prj.AddMSBuildConfiguration("Native");
			Assert.False(native.IsMakefileConfiguration);
			Assert.IsAssignableFrom<IMSBuildConfiguration>(prj.Configurations.Single(c => c.Name == "Native"));

			// Conversion returns a new wrapper of the other kind; afterwards the Configurations
			// list still hands out IMakeConfiguration for each makefile entry.
			Assert.False(test.ConvertToMSBuildConfiguration().IsMakefileConfiguration);
			Assert.True(native.ConvertToMakefileConfiguration().IsMakefileConfiguration);
			Assert.All(prj.Configurations.Where(c => c.IsMakefileConfiguration), c => Assert.IsAssignableFrom<IMakeConfiguration>(c));

			native.Name = "Renamed";
			Assert.Equal("Renamed|Win32", native.NameIncludingPlatform);
			// A null name is stored as empty, which leaves only the separator and the platform.
			native.Name = null;
			Assert.Equal("|Win32", native.NameIncludingPlatform);
			test.Remove();
			// Order follows creation: "Test" is gone, and the last entry is the former "Native",
			// whose name was set to null.
			Assert.Equal(new[] { "Debug", "Release", "Empty", "" }, prj.Configurations.Select(c => c.Name));
		}

		[Fact]
		public void ConfigurationExpandsMacrosReadsRulesAndClearsPlatformDirectories()
		{
			// Index 1 is "Release", which is why the expansions below read "Release".
			var cfg = NewProject().Configurations[1];
			cfg.OutputDirectoryName = "out/$(Configuration)";
			// The property keeps the raw text; macros are only expanded when the value is read
			// through a rule, as OutDir shows.
			Assert.Equal("out/$(Configuration)", cfg.OutputDirectoryName);
			Assert.Equal("demo-Release-Win32", cfg.ExpandMacros("$(ProjectName)-$(Configuration)-$(Platform)"));
			Assert.Equal("out/Release", cfg.GetCustomPropertyValue("ConfigurationGeneral", "OutDir"));
			// The suffix keeps its macros unexpanded, with a leading space and each switch quoted.
			Assert.Equal(" \"/config:$(Configuration)\" \"/platform:$(Platform)\"", cfg.PlatformAndConfigSuffix);
			// An unknown rule name throws, and the message names the rule so it can be found.
			var ex = Assert.Throws<ArgumentException>(() => cfg.GetCustomPropertyValue("NoSuchRule", "OutDir"));
			Assert.Contains("NoSuchRule", ex.Message);

			cfg.DisableDefaultIncludeDirs();
			var platform = _Solution.ProjectList[0].VCProject.Platforms["Win32"];
			// The concatenation is "" only when each of the platform's three directory lists is
			// null or empty.
			Assert.Equal("", platform.IncludeDirectories + platform.ReferenceDirectories + platform.LibraryDirectories);
		}

		[Fact]
		public void MakefileSettingsStoreNullAsEmpty()
		{
			var cfg = (IMakeConfiguration)NewProject().Configurations[0];
			cfg.BuildCommand = "make all";
			cfg.RebuildCommandLine = "make -B";
			cfg.CleanCommand = "make clean";
			cfg.MainExecutable = "demo.elf";
			cfg.IncludePaths = "inc";
			cfg.ForcedIncludes = "config.h";
			cfg.PreprocessorDefinitions = "DEBUG=1";
			Assert.Equal("make all|make -B|make clean|demo.elf|inc|config.h|DEBUG=1", string.Join("|", cfg.BuildCommand, cfg.RebuildCommandLine, cfg.CleanCommand, cfg.MainExecutable, cfg.IncludePaths, cfg.ForcedIncludes, cfg.PreprocessorDefinitions));

			// The chained assignment sets all seven properties to null; each getter then returns
			// "", so the join leaves just six separators.
			cfg.BuildCommand = cfg.RebuildCommandLine = cfg.CleanCommand = cfg.MainExecutable = cfg.IncludePaths = cfg.ForcedIncludes = cfg.PreprocessorDefinitions = null;
			Assert.Equal("||||||", string.Join("|", cfg.BuildCommand, cfg.RebuildCommandLine, cfg.CleanCommand, cfg.MainExecutable, cfg.IncludePaths, cfg.ForcedIncludes, cfg.PreprocessorDefinitions));
		}

		[Fact]
		public void MSBuildSettingsReachTheCompilerLinkerAndDebugger()
		{
			var cfg = NewProject().Configurations[0].ConvertToMSBuildConfiguration();
			cfg.IncludeDirectories = "inc";
			cfg.PreprocessorMacros = "A=1";
			cfg.AdditionalDependencies = "m.lib";
			cfg.AdditionalLibraryDirectories = "lib";
			cfg.DebugDirectory = "run";
			Assert.Equal("inc|A=1|m.lib|lib|run", string.Join("|", cfg.IncludeDirectories, cfg.PreprocessorMacros, cfg.AdditionalDependencies, cfg.AdditionalLibraryDirectories, cfg.DebugDirectory));

			// The model holds the compiler at ToolList index 1 and the linker at index 2; the
			// casts fail if that order changes.
			var compiler = (VCCLCompilerToolStandIn)StandInConfiguration(0).ToolList[1];
			var linker = (VCLinkerToolStandIn)StandInConfiguration(0).ToolList[2];
			// True writes 4 and 0 into the two compiler fields and turns on linker debug
			// information; false rewrites the two fields to 3 and 3.
			cfg.SetBasicSettings(true);
			Assert.True(linker.GenerateDebugInformation);
			Assert.Equal(new[] { 4, 0 }, new[] { compiler.DebugInformationFormat, compiler.Optimization });
			cfg.SetBasicSettings(false);
			Assert.Equal(new[] { 3, 3 }, new[] { compiler.DebugInformationFormat, compiler.Optimization });
		}

		[Fact]
		public void FoldersAreReusedRemovedAndWrapped()
		{
			var prj = NewProject();
			var src = prj.SourceFilesFolder;
			var lib = src.AddFolder("lib", "c");
			// A name already present returns the existing folder unchanged, so its filter stays
			// "c" and no second "lib" appears.
			Assert.Equal("c", src.AddFolder("lib", "h").Filter);
			src.AddFolder("lib", null);
			Assert.Single(src.Subfolders);

			var fresh = prj.CreateVirtualFolder("Generated", "y");
			Assert.Equal("y", prj.CreateVirtualFolder("Generated", "z").Filter);
			// The counts pin what happens today: through this first wrapper a repeated "x" is
			// added again, while through the wrapper returned on reuse no third one appears.
			fresh.AddFolder("x", null);
			fresh.AddFolder("x", null);
			Assert.Equal(2, fresh.Subfolders.Length);
			prj.CreateVirtualFolder("Generated", null).AddFolder("x", null);
			Assert.Equal(2, fresh.Subfolders.Length);
			// Subfolder removal compares names case-sensitively, so "X" removes nothing and "x"
			// removes one of the two entries.
			fresh.RemoveSubfolderByName("X");
			Assert.Equal(2, fresh.Subfolders.Length);
			fresh.RemoveSubfolderByName("x");
			Assert.Single(fresh.Subfolders);

			var root = prj.RootPseudofolder;
			Assert.Equal("demo", root.Name);
			Assert.Null(root.Filter);
			// The count of four is the three default filters plus "Generated".
			Assert.Equal("Header files", root.AddFolder("Header files", null).Name);
			Assert.Equal(4, root.Subfolders.Length);
			root.RemoveSubfolderByName("Generated");
			lib.RemoveSelf();
			Assert.Equal(new[] { "Source files", "Header files", "Resource files" }, root.Subfolders.Select(f => f.Name));
			// RemoveSelf on the root folder leaves the project's filters in place.
			root.RemoveSelf();
			Assert.Equal(3, root.Subfolders.Length);

			// ItemList[0] is the "Source files" filter; wrapping it as a COM object lets
			// TryCreateFolderWrapper recognise it the way it recognises the IDE's own items.
			var filter = ((VcObject)_Solution.ProjectList[0].VCProject.ItemList[0]).AsCom();
			Assert.Equal("Source files", prj.TryCreateFolderWrapper(new ProjectItem { Object = filter }.AsDte()).Name);
			// Anything other than a filter, or no item at all, yields null instead of an
			// exception.
			Assert.Null(prj.TryCreateFolderWrapper(new ProjectItem { Object = "not a filter" }.AsDte()));
			Assert.Null(prj.TryCreateFolderWrapper(null));
		}

		[Fact]
		public void FilesAreAddedListedReplacedExcludedAndRemoved()
		{
			var prj = NewProject();
			var a = prj.SourceFilesFolder.AddFile("a.c");
			// A second file with the same file name returns the existing entry, even from another
			// subdirectory, so only one a.c is listed.
			Assert.Equal(a.FullPath, prj.SourceFilesFolder.AddFile("sub/a.c").FullPath);
			prj.HeaderFilesFolder.AddFile("a.h");
			// A file added on the project lands in the root folder, which is why the root ends up
			// holding two files.
			prj.AddFile(Path.Combine(_Dir, "top.cpp"));
			prj.RootPseudofolder.AddFile("root.c");
			Assert.Equal(new[] { "a.c", "a.h", "top.cpp", "root.c" }, prj.AllFiles.Select(Path.GetFileName));
			Assert.Equal(2, prj.RootPseudofolder.Files.Length);
			Assert.Equal(4, prj.AllFileObjects.Length);
			Assert.Null(prj.TryGetFileByName("missing.c"));

			// Lookup by name ignores case, and the relative replacement path is resolved against
			// the project directory.
			Assert.True(prj.ReplaceFile("A.C", "src/a.c"));
			Assert.False(prj.ReplaceFile("missing.c", "x.c"));
			Assert.Equal(Path.Combine(_Dir, "src", "a.c"), prj.TryGetFileByName("a.c").FullPath);
			prj.TryGetFileByName("top.cpp").ReplaceRelativePath("src/top.cpp");
			Assert.EndsWith("src/top.cpp", prj.AllFiles[2]);

			// Configuration names match case-sensitively here: the lowercase call changes nothing,
			// so Debug stays excluded, and an unknown name reports false.
			a.ExcludeFromBuild("Debug|Win32", true);
			a.ExcludeFromBuild("debug|win32", false);
			Assert.True(a.IsExcludedFromBuild("Debug|Win32"));
			Assert.False(a.IsExcludedFromBuild("Release|Win32"));
			Assert.False(a.IsExcludedFromBuild("Nope"));
			prj.TryGetFileByName("a.h").ExcludeFromBuild("Debug|Win32", true);
			// A null filter counts every excluded file; the predicate receives the extension with
			// its leading dot.
			Assert.Equal(2, prj.GetExcludedFilesForConfiguration("Debug|Win32", null).Length);
			Assert.Equal(new[] { a.FullPath }, prj.GetExcludedFilesForConfiguration("Debug|Win32", ext => ext == ".c"));

			// Unwraps the COM proxies to reach a.c's Debug tool and set the property directly, so
			// the read below has a known value.
			var files = (VCCollection)ComProxy.Unwrap(_Solution.ProjectList[0].VCProject.Files);
			var fileConfigurations = (VCCollection)ComProxy.Unwrap(((VCFileStandIn)ComProxy.Unwrap(files.Item("a.c"))).FileConfigurations);
			var rule = (RuleStorage)ComProxy.Unwrap(((VCFileConfigurationStandIn)ComProxy.Unwrap(fileConfigurations.Item("Debug|Win32"))).Tool);
			rule.Properties["ObjectFileName"] = "obj\\a.obj";
			Assert.Equal("obj\\a.obj", a.GetCustomPropertyValue("Debug|Win32", "ObjectFileName"));
			// An unknown configuration gives null, while a.h, whose tool holds no such property,
			// throws.
			Assert.Null(a.GetCustomPropertyValue("Nope", "ObjectFileName"));
			Assert.Throws<InvalidOperationException>(() => prj.TryGetFileByName("a.h").GetCustomPropertyValue("Debug|Win32", "ObjectFileName"));

			// Removal matches the relative path regardless of case; once removed, the second call
			// finds nothing.
			Assert.True(prj.SourceFilesFolder.RemoveFileByName("SRC/A.C"));
			Assert.False(prj.SourceFilesFolder.RemoveFileByName("src/a.c"));
			Assert.True(prj.RootPseudofolder.RemoveFileByName("root.c"));
			prj.HeaderFilesFolder.RemoveAllFiles();
			Assert.Equal(new[] { "top.cpp" }, prj.AllFiles.Select(Path.GetFileName));
			prj.RootPseudofolder.RemoveAllFiles();
			Assert.Empty(prj.AllFiles);
		}

		[Fact]
		public void SolutionReferencesProjectsAndReattaches()
		{
			var app = NewProject("app");
			var lib = NewProject("lib");
			Assert.Empty(app.ReferencedProjectFullPaths);
			// The reference is one-way: only app lists lib.
			app.AddProjectReference(_Solution.ProjectList[1].AsDte());
			Assert.Equal(new[] { lib.FullPath }, app.ReferencedProjectFullPaths);
			Assert.Empty(lib.ReferencedProjectFullPaths);
			Assert.Equal(new[] { "app", "lib" }, app.AllSolutionProjects.Select(p => p.Name));
			// Object returns the same DTE project the adapter was created over.
			Assert.Same(_Solution.ProjectList[0].AsDte(), app.Object);

			// Reattaching points the same wrapper at another project, so name and path follow the
			// new one.
			app.ReattachToReloadedProject(_Solution.ProjectList[1].AsDte());
			Assert.Equal("lib", app.Name);
			Assert.Equal(lib.FullPath, app.FullPath);
		}
	}
}
