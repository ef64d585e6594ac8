using System;
using System.IO;
using System.Linq;
using VSVersionAdapter;

namespace ProjectAdapterExample
{
	/// <summary>
	/// Does the main extension's part: creates a makefile project for the given directory, name and
	/// files in the Visual Studio stand-in, and prints what the adapter built.
	/// </summary>
	static class Program
	{
		static int Main(string[] args)
		{
			if (args.Length < 2)
			{
				Console.WriteLine("usage: ProjectAdapterExample <directory> <project name> [source and header files...]");
				return 1;
			}

			var solution = new VisualStudioStandIn.Solution().AsDte();
			IVCProjectFactory factory = new VSVersionAdapter15.MakeProjectFactory();
			var project = factory.CreateNewProject(solution, Path.GetFullPath(args[0]), args[1], VisualStudioStandIn.Solution.InstallationDirectory, false);

			foreach (var file in args.Skip(2))
			{
				var ext = Path.GetExtension(file).TrimStart('.').ToLower();
				// The filter is split on semicolons and compared with the extension stripped of
				// its dot and lowercased. "main.H" is tested as "h", so it lands in the header
				// folder only if the filter lists the bare "h". Every other file, including one
				// with no extension, goes to source files.
				var folder = project.HeaderFilesFolder.Filter.Split(';').Contains(ext) ? project.HeaderFilesFolder : project.SourceFilesFolder;
				folder.AddFile(file);
			}

			// The cast throws if the adapter's first configuration is not a makefile
			// configuration.
			var first = (IMakeConfiguration)project.Configurations[0];
			first.BuildCommand = "make -C \"" + Path.GetFullPath(args[0]) + "\"";
			// For a directory D the clean line becomes make -C "D" clean.
			first.CleanCommand = first.BuildCommand + " clean";
			// The new configuration is based on the first one. The exclusion below applies only to
			// it, addressed by its name with platform, which is also the key used when the
			// excluded files are listed later.
			var added = project.AddMakeConfiguration(first, "Test");
			var sources = project.SourceFilesFolder.Files;
			if (sources.Length > 0)
				sources[0].ExcludeFromBuild(added.NameIncludingPlatform, true);

			Console.WriteLine("Project {0}: {1}", project.Name, project.FullPath);
			foreach (var folder in project.RootPseudofolder.Subfolders)
			{
				Console.WriteLine("  Folder {0} ({1})", folder.Name, folder.Filter);
				foreach (var file in folder.Files)
					Console.WriteLine("    {0}", file.FullPath);
			}
			foreach (var cfg in project.Configurations)
			{
				Console.WriteLine("  Configuration {0}, {1}, output {2}", cfg.NameIncludingPlatform, cfg.IsMakefileConfiguration ? "makefile" : "MSBuild", cfg.ExpandMacros(cfg.OutputDirectoryName));
				if (cfg is IMakeConfiguration make)
					Console.WriteLine("    build: {0}\n    clean: {1}", make.BuildCommand, make.CleanCommand);
				foreach (var excluded in project.GetExcludedFilesForConfiguration(cfg.NameIncludingPlatform, null))
					Console.WriteLine("    excluded: {0}", excluded);
			}
			return 0;
		}
	}
}
