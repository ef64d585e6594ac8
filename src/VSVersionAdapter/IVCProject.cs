/*
 * A version-independent view of a C++ project, its folders and its files. IVCProject holds the
 * configurations, the source and header folders, and RootPseudofolder, whose Subfolders list the
 * project's folders. IProjectFolder adds and removes files and subfolders and carries an extension
 * filter. IProjectFile sets and reads a file's exclusion for each configuration name.
 */
using System.Collections.Generic;

namespace VSVersionAdapter
{
	/// <summary>
	/// Decides whether a file with the given lower-case extension (such as ".cpp") is taken.
	/// </summary>
	public delegate bool ExtensionFilter(string lowerCaseExtension);

	/// <summary>
	/// A C++ project, independent of the Visual Studio version that holds it.
	/// </summary>
	public interface IVCProject
	{
		string Name { get; }
		string FullPath { get; }
		IVCConfiguration[] Configurations { get; }
		IProjectFolder SourceFilesFolder { get; }
		IProjectFolder HeaderFilesFolder { get; }
		string[] AllFiles { get; }
		IProjectFile[] AllFileObjects { get; }
		string[] ReferencedProjectFullPaths { get; }
		object Object { get; }
		List<IVCProject> AllSolutionProjects { get; }
		IProjectFolder RootPseudofolder { get; }

		void ReattachToReloadedProject(EnvDTE.Project prj);
		/// <summary>
		/// baseConfig is the configuration the new one named newName is based on.
		/// </summary>
		IMakeConfiguration AddMakeConfiguration(IMakeConfiguration baseConfig, string newName);
		IMSBuildConfiguration AddMSBuildConfiguration(string newName);
		void AddFile(string fullPath);
		/// <summary>
		/// Configurations are named as NameIncludingPlatform gives them, the same names
		/// ExcludeFromBuild takes. The ProjectAdapter example passes null for filter.
		/// </summary>
		string[] GetExcludedFilesForConfiguration(string cfgName, ExtensionFilter filter);
		IProjectFolder CreateVirtualFolder(string name, string filter);
		IProjectFolder TryCreateFolderWrapper(EnvDTE.ProjectItem folder);
		bool ReplaceFile(string oldRelativePath, string newRelativePath);
		void AddProjectReference(EnvDTE.Project prj);
		IProjectFile TryGetFileByName(string name);
	}

	public interface IProjectFolder
	{
		IProjectFolder[] Subfolders { get; }
		IProjectFolder AddFolder(string name, string filter);
		IProjectFile[] Files { get; }
		IProjectFile AddFile(string relativePath);
		bool RemoveFileByName(string relativePath);
		string Name { get; }
		/// <summary>
		/// The filter is a semicolon-separated list of extensions; the ProjectAdapter example
		/// splits it to decide which folder a file goes to.
		/// </summary>
		string Filter { get; }
		void RemoveAllFiles();
		void RemoveSelf();
		void RemoveSubfolderByName(string subfolder);
	}

	public interface IProjectFile
	{
		string FullPath { get; }
		void ExcludeFromBuild(string configurationName, bool exclude);
		void ReplaceRelativePath(string newRelativePath);
		bool IsExcludedFromBuild(string configurationName);
		string GetCustomPropertyValue(string cfgName, string propertyName);
	}
}
