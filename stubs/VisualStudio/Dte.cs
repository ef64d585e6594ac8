// Part of the Visual Studio stand-in: the EnvDTE solution and projects that the project adapter
// calls, held in memory. ComProxy exposes them as the EnvDTE interfaces.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace VisualStudioStandIn
{
	public class Solution
	{
		public readonly List<Project> ProjectList = new List<Project>();

		/// <summary>
		/// The Visual Studio folder (Common7\IDE\) under which the default C++ template lies.
		/// </summary>
		public static string InstallationDirectory => Path.Combine(Path.GetDirectoryName(new System.Uri(typeof(Solution).Assembly.CodeBase).LocalPath), "VS", "Common7", "IDE") + Path.DirectorySeparatorChar;

		public EnvDTE.Solution AsDte() => ComProxy.Wrap<EnvDTE.Solution>(this);

		/// <summary>
		/// Copies the template to Destination\ProjectName.vcxproj and opens it with the
		/// configurations the template names; Exclusive closes the other projects first.
		/// </summary>
		public EnvDTE.Project AddFromTemplate(string FileName, string Destination, string ProjectName, bool Exclusive)
		{
			var template = FileName.Replace('\\', Path.DirectorySeparatorChar);
			var path = Path.Combine(Destination, ProjectName + ".vcxproj");
			Directory.CreateDirectory(Destination);
			File.Copy(template, path, true);
			XNamespace ns = "http://schemas.microsoft.com/developer/msbuild/2003";
			var configs = XDocument.Load(path).Descendants(ns + "ProjectConfiguration").Select(c => (string)c.Attribute("Include"));
			if (Exclusive)
				ProjectList.Clear();
			var prj = new Project(path);
			prj.VCProject = new VCProjectStandIn(ProjectName, path, configs, prj.AsDte());
			ProjectList.Add(prj);
			return prj.AsDte();
		}

		public IEnumerable<EnvDTE.Project> Projects => ProjectList.Select(p => p.AsDte()).ToList();

		public Solution SolutionBuild => this;

		/// <summary>
		/// Each project depends on the projects it references.
		/// </summary>
		public IEnumerable<EnvDTE.BuildDependency> BuildDependencies => ProjectList.Select(p => ComProxy.Wrap<EnvDTE.BuildDependency>(new BuildDependency(p))).ToList();
	}

	public class Project
	{
		readonly EnvDTE.Project _Dte;
		public VCProjectStandIn VCProject;

		public Project(string path)
		{
			FullName = path;
			_Dte = ComProxy.Wrap<EnvDTE.Project>(this);
		}

		public EnvDTE.Project AsDte() => _Dte;
		public string FullName { get; }
		public string FileName => FullName;
		public string Name => VCProject.Name;
		public object Object => VCProject?.AsCom();
	}

	public class ProjectItem
	{
		public object Object { get; set; }

		public EnvDTE.ProjectItem AsDte() => ComProxy.Wrap<EnvDTE.ProjectItem>(this);
	}

	public class BuildDependency
	{
		readonly Project _Project;

		public BuildDependency(Project project)
		{
			_Project = project;
		}

		public EnvDTE.Project Project => _Project.AsDte();
		public object RequiredProjects => _Project.VCProject.References.Select(r => (object)r.Project.AsDte()).ToArray();
	}
}
