// Part of the Visual Studio stand-in: the C++ project model behind a project, held in memory.
// ComProxy exposes each object as the project's own declaration in ProjectEngine.cs whose name
// the class carries before "StandIn" (Mono has no type equivalence for those local interop types,
// so a plain class cannot implement them from another assembly).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace VisualStudioStandIn
{
	public abstract class VcObject
	{
		object _Com;

		protected virtual string Interface => GetType().Name.Replace("StandIn", "");

		/// <summary>
		/// This object as its project-model interface.
		/// </summary>
		public object AsCom() => _Com ?? (_Com = ComProxy.Wrap(this, Type.GetType("Microsoft.VisualStudio.VCProjectEngine." + Interface + ", VSVersionAdapter15", true)));

		public static object Com(object o) => o is VcObject v ? v.AsCom() : o;
	}

	/// <summary>
	/// Items are reached by 1-based index or by name (case-insensitive); a missing one is null.
	/// </summary>
	public class VCCollection : VcObject
	{
		readonly Func<IEnumerable> _Items;
		readonly Func<object, string[]> _Names;

		public VCCollection(Func<IEnumerable> items, Func<object, string[]> names)
		{
			_Items = items;
			_Names = names;
		}

		protected override string Interface => "IVCCollection";
		List<object> Snapshot => _Items().Cast<object>().ToList();
		public int Count => Snapshot.Count;
		public IEnumerator GetEnumerator() => Snapshot.Select(Com).GetEnumerator();

		public object Item(object Index)
		{
			var items = Snapshot;
			if (Index is int i)
				return i >= 1 && i <= items.Count ? Com(items[i - 1]) : null;
			return Com(items.FirstOrDefault(x => _Names(x).Any(n => string.Equals(n, (string)Index, StringComparison.OrdinalIgnoreCase))));
		}
	}

	/// <summary>
	/// Rule properties; a value is expanded by the owner's macros when it is read.
	/// </summary>
	public class RuleStorage : VcObject
	{
		public readonly string Name;
		public readonly Dictionary<string, string> Properties = new Dictionary<string, string>();
		readonly Func<string, string> _Evaluate;

		protected override string Interface => "IVCRulePropertyStorage";

		public RuleStorage(string name, Func<string, string> evaluate)
		{
			Name = name;
			_Evaluate = evaluate;
		}

		public string GetEvaluatedPropertyValue(string bstrPropertyName) => Properties.TryGetValue(bstrPropertyName, out var v) ? _Evaluate(v) : "";
	}

	public class VCProjectStandIn : VcObject
	{
		public string Name { get; set; }
		public string ProjectFile { get; }
		public object Object { get; }
		public readonly List<VCConfigurationStandIn> ConfigurationList = new List<VCConfigurationStandIn>();
		public readonly Dictionary<string, VCPlatformStandIn> Platforms = new Dictionary<string, VCPlatformStandIn>();
		public readonly List<object> ItemList = new List<object>();
		public readonly List<VCProjectReferenceStandIn> References = new List<VCProjectReferenceStandIn>();

		public VCProjectStandIn(string name, string projectFile, IEnumerable<string> configurations, object dteProject)
		{
			Name = name;
			ProjectFile = projectFile;
			Object = dteProject;
			foreach (var c in configurations)
				AddConfiguration(c.Split('|')[0], c.Split('|')[1]);
		}

		public string ProjectDirectory => Path.GetDirectoryName(ProjectFile);

		void AddConfiguration(string name, string platform)
		{
			if (!Platforms.TryGetValue(platform, out var p))
				Platforms[platform] = p = new VCPlatformStandIn(platform);
			ConfigurationList.Add(new VCConfigurationStandIn(this, name, p));
		}

		/// <summary>
		/// Adds the configuration for every platform of the project.
		/// </summary>
		public void AddConfiguration(string ConfigurationName)
		{
			foreach (var p in Platforms.Keys.ToList())
				AddConfiguration(ConfigurationName, p);
		}

		public void RemoveConfiguration(object Config) => ConfigurationList.Remove((VCConfigurationStandIn)Config);
		public object Configurations => new VCCollection(() => ConfigurationList, c => new[] { ((VCConfigurationStandIn)c).Name, ((VCConfigurationStandIn)c).ConfigurationName }).AsCom();

		internal IEnumerable<VCFileStandIn> AllFiles(IEnumerable<object> items) => items.SelectMany(i => i is VCFilterStandIn f ? AllFiles(f.ItemList) : new[] { (VCFileStandIn)i });
		public object Files => new VCCollection(() => AllFiles(ItemList), VCFileStandIn.Names).AsCom();
		public object Filters => VCFilterStandIn.FiltersAmong(ItemList);
		public object Items => new VCCollection(() => ItemList, i => i is VCFilterStandIn f ? new[] { f.Name } : VCFileStandIn.Names(i)).AsCom();
		public object AddFile(string bstrPath) => Com(VCFileStandIn.Add(this, ItemList, bstrPath));
		public object AddFilter(string bstrFilterName) => Com(VCFilterStandIn.Add(this, ItemList, bstrFilterName));

		public void RemoveFile(object File)
		{
			var file = (VCFileStandIn)File;
			file.Owner.Remove(file);
		}

		public object VCReferences => new VCReferencesStandIn(this).AsCom();
	}

	public class VCReferencesStandIn : VcObject
	{
		readonly VCProjectStandIn _Project;

		public VCReferencesStandIn(VCProjectStandIn project)
		{
			_Project = project;
		}

		public IEnumerator GetEnumerator() => _Project.References.GetEnumerator();

		public object AddProjectReference(object proj)
		{
			var reference = new VCProjectReferenceStandIn((Project)proj);
			_Project.References.Add(reference);
			return reference.AsCom();
		}
	}

	public class VCProjectReferenceStandIn : VcObject
	{
		public readonly Project Project;

		protected override string Interface => "VCProjectItem";

		public VCProjectReferenceStandIn(Project project)
		{
			Project = project;
		}
	}

	public class VCFilterStandIn : VcObject
	{
		readonly VCProjectStandIn _Project;
		internal List<object> Owner;
		internal readonly List<object> ItemList = new List<object>();

		public string Name { get; set; }
		public string Filter { get; set; }

		internal static VCFilterStandIn Add(VCProjectStandIn project, List<object> owner, string name)
		{
			var f = new VCFilterStandIn(project) { Name = name, Owner = owner };
			owner.Add(f);
			return f;
		}

		VCFilterStandIn(VCProjectStandIn project)
		{
			_Project = project;
		}

		/// <summary>
		/// The filters among a project's or filter's items.
		/// </summary>
		internal static object FiltersAmong(List<object> items) => new VCCollection(() => items.OfType<VCFilterStandIn>(), f => new[] { ((VCFilterStandIn)f).Name }).AsCom();

		public void Remove() => Owner.Remove(this);
		public object Filters => VCFilterStandIn.FiltersAmong(ItemList);
		public object Files => new VCCollection(() => ItemList.OfType<VCFileStandIn>(), VCFileStandIn.Names).AsCom();
		public object AddFilter(string bstrName) => Com(Add(_Project, ItemList, bstrName));
		public object AddFile(string bstrPath) => Com(VCFileStandIn.Add(_Project, ItemList, bstrPath));
		public void RemoveFile(object File) => ItemList.Remove(File);
	}

	public class VCFileStandIn : VcObject
	{
		readonly VCProjectStandIn _Project;
		internal List<object> Owner;
		readonly Dictionary<VCConfigurationStandIn, VCFileConfigurationStandIn> _Configurations = new Dictionary<VCConfigurationStandIn, VCFileConfigurationStandIn>();

		public string RelativePath { get; set; }

		internal static string[] Names(object file) => new[] { Path.GetFileName(((VCFileStandIn)file).RelativePath), ((VCFileStandIn)file).RelativePath };

		internal static VCFileStandIn Add(VCProjectStandIn project, List<object> owner, string path)
		{
			var dir = project.ProjectDirectory + Path.DirectorySeparatorChar;
			if (Path.IsPathRooted(path) && path.StartsWith(dir))
				path = path.Substring(dir.Length);
			var f = new VCFileStandIn(project) { RelativePath = path, Owner = owner };
			owner.Add(f);
			return f;
		}

		VCFileStandIn(VCProjectStandIn project)
		{
			_Project = project;
		}

		public string FullPath => Path.GetFullPath(Path.Combine(_Project.ProjectDirectory, RelativePath));

		/// <summary>
		/// One per configuration of the project; C and C++ sources are compiled by a tool with
		/// rule properties, other files have no tool.
		/// </summary>
		public object FileConfigurations => new VCCollection(() => _Project.ConfigurationList.Select(Configuration), c => new[] { ((VCFileConfigurationStandIn)c).Name }).AsCom();

		VCFileConfigurationStandIn Configuration(VCConfigurationStandIn cfg)
		{
			if (!_Configurations.TryGetValue(cfg, out var fc))
			{
				var compiled = new[] { ".c", ".cpp", ".cc", ".cxx" }.Contains(Path.GetExtension(RelativePath).ToLower());
				_Configurations[cfg] = fc = new VCFileConfigurationStandIn(cfg) { Tool = compiled ? new RuleStorage("CL", cfg.Evaluate) : null };
			}
			return fc;
		}
	}

	public class VCFileConfigurationStandIn : VcObject
	{
		readonly VCConfigurationStandIn _Configuration;

		public VCFileConfigurationStandIn(VCConfigurationStandIn configuration)
		{
			_Configuration = configuration;
		}

		public string Name => _Configuration.Name;
		object _Tool;
		public object Tool { get => Com(_Tool); set => _Tool = value; }
		public bool ExcludedFromBuild { get; set; }
	}

	public class VCConfigurationStandIn : VcObject
	{
		readonly VCProjectStandIn _Project;
		readonly VCPlatformStandIn _Platform;
		public readonly List<object> ToolList;
		readonly List<RuleStorage> _Rules;

		public VCConfigurationStandIn(VCProjectStandIn project, string name, VCPlatformStandIn platform)
		{
			_Project = project;
			_Platform = platform;
			ConfigurationName = name;
			OutputDirectory = "$(ProjectDir)$(Configuration)" + Path.DirectorySeparatorChar;
			// Only three tools are listed here, while a configuration in Visual Studio lists many
			// more, such as the librarian and the resource compiler, so this collection holds none
			// of those.
			ToolList = new List<object> { new VCNMakeToolStandIn(), new VCCLCompilerToolStandIn(), new VCLinkerToolStandIn() };
			var general = new RuleStorage("ConfigurationGeneral", Evaluate);
			general.Properties["OutDir"] = "$(OutDir)";
			general.Properties["ProjectName"] = "$(ProjectName)";
			// Only the ConfigurationGeneral rule is made, with just OutDir and ProjectName, while
			// Visual Studio gives a configuration many rules and ConfigurationGeneral many more
			// properties.
			_Rules = new List<RuleStorage> { general };
		}

		public string ConfigurationName { get; set; }
		/// <summary>
		/// 0 is typeUnknown (makefile), 1 typeApplication.
		/// </summary>
		public int ConfigurationType { get; set; } = 1;

		/// <summary>
		/// Configuration|Platform; setting it renames the configuration.
		/// </summary>
		public string Name { get => ConfigurationName + "|" + _Platform.Name; set => ConfigurationName = value.Split('|')[0]; }
		public object Platform => _Platform.AsCom();
		public string OutputDirectory { get; set; }
		public readonly VCDebugSettingsStandIn Debugging = new VCDebugSettingsStandIn();
		public object DebugSettings => Debugging.AsCom();
		public object project => _Project.AsCom();
		public object Tools => new VCCollection(() => ToolList, t => new[] { t.GetType().Name.Replace("StandIn", "") }).AsCom();
		public object Rules => new VCCollection(() => _Rules, r => new[] { ((RuleStorage)r).Name }).AsCom();

		/// <summary>
		/// Expands $(Name) macros; an unknown macro expands to nothing, as in MSBuild.
		/// </summary>
		public string Evaluate(string In)
		{
			// Only Configuration, Platform, ProjectName, ProjectDir and OutDir are known here, and
			// OutDir comes from OutputDirectory. Visual Studio's VCConfiguration.Evaluate expands
			// every MSBuild property of the project, so a macro such as $(SolutionDir) comes back
			// empty in this stub but filled in Visual Studio.
			var macros = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
			{
				["Configuration"] = ConfigurationName,
				["Platform"] = _Platform.Name,
				["ProjectName"] = _Project.Name,
				["ProjectDir"] = _Project.ProjectDirectory + Path.DirectorySeparatorChar,
			};
			string Expand(string text) => Regex.Replace(text, @"\$\((\w+)\)", m => macros.TryGetValue(m.Groups[1].Value, out var v) ? v : "");
			macros["OutDir"] = Expand(OutputDirectory);
			return Expand(In);
		}
	}

	public class VCPlatformStandIn : VcObject
	{
		public readonly string Name;

		public VCPlatformStandIn(string name)
		{
			Name = name;
		}

		public string IncludeDirectories { get; set; } = "$(VC_IncludePath);$(WindowsSDK_IncludePath)";
		public string ReferenceDirectories { get; set; } = "$(VC_ReferencesPath_x86)";
		public string LibraryDirectories { get; set; } = "$(VC_LibraryPath_x86);$(WindowsSDK_LibraryPath_x86)";
	}

	public class VCDebugSettingsStandIn : VcObject
	{
		public string WorkingDirectory { get; set; } = "$(ProjectDir)";
	}

	public class VCNMakeToolStandIn : VcObject
	{
		public string BuildCommandLine { get; set; } = "";
		public string ReBuildCommandLine { get; set; } = "";
		public string CleanCommandLine { get; set; } = "";
		public string Output { get; set; } = "";
		public string PreprocessorDefinitions { get; set; } = "";
		public string IncludeSearchPath { get; set; } = "";
		public string ForcedIncludes { get; set; } = "";
	}

	public class VCCLCompilerToolStandIn : VcObject
	{
		public string toolName => "VCCLCompilerTool";
		/// <summary>
		/// debugOption: 3 is /Zi, 4 is /ZI.
		/// </summary>
		public int DebugInformationFormat { get; set; } = 3;
		public string AdditionalIncludeDirectories { get; set; } = "";
		/// <summary>
		/// optimizeOption: 0 is none, 3 is full.
		/// </summary>
		public int Optimization { get; set; }
		public string PreprocessorDefinitions { get; set; } = "";
	}

	public class VCLinkerToolStandIn : VcObject
	{
		public string AdditionalLibraryDirectories { get; set; } = "";
		public string AdditionalDependencies { get; set; } = "";
		public bool GenerateDebugInformation { get; set; }
	}
}
