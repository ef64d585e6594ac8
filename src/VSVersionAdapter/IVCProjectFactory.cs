namespace VSVersionAdapter
{
	/// <summary>
	/// Creates or attaches to the C++ projects of one Visual Studio version.
	/// </summary>
	public interface IVCProjectFactory
	{
		string ProjectExtension { get; }
		IVCProject CreateNewProject(EnvDTE.Solution solution, string destination, string fileName, string VSBase, bool exclusive);
		IVCProject Attach(EnvDTE.Solution solution, EnvDTE.Project prj);
	}
}
