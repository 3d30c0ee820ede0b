// A stand-in for Visual Studio: loads the add-in, builds project folders of .cs files and raises the build events.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace VisualStudio
{
  public class Host
  {
    private static readonly Dictionary<string, string> Markers = new Dictionary<string, string> { { "#error", "BuildCompile" }, { "// TODO", "Comment" } };

    private EnvDTE._DTE m_dte;
    private DteObject m_buildEvents, m_solutionBuild, m_dependencies, m_taskItems;
    private Extensibility.IDTExtensibility2 m_addIn;

    public Host(string solutionFile)
    {
      m_buildEvents = (DteObject)(object)DteObject.Create<EnvDTE.BuildEvents>();
      m_dependencies = (DteObject)(object)DteObject.Create<EnvDTE.BuildDependencies>();
      m_solutionBuild = (DteObject)(object)DteObject.Create<EnvDTE.SolutionBuild>("BuildDependencies", m_dependencies);
      m_taskItems = (DteObject)(object)DteObject.Create<EnvDTE.TaskItems>();
      EnvDTE.Window taskList = DteObject.Create<EnvDTE.Window>("Object", DteObject.Create<EnvDTE.TaskList>("TaskItems", m_taskItems));
      m_dte = DteObject.Create<EnvDTE._DTE>(
        "Solution", DteObject.Create<EnvDTE.Solution>("FileName", Path.GetFullPath(solutionFile), "SolutionBuild", m_solutionBuild),
        "Events", DteObject.Create<EnvDTE.Events>("BuildEvents", m_buildEvents),
        "Windows", DteObject.Create<EnvDTE.Windows>(EnvDTE.Constants.vsWindowKindTaskList, taskList));
    }

    public void Load(Extensibility.IDTExtensibility2 addIn)
    {
      Array custom = new object[0];
      m_addIn = addIn;
      // Passes null as the add-in instance, where Visual Studio passes the add-in's AddIn object.
      m_addIn.OnConnection(m_dte, Extensibility.ext_ConnectMode.ext_cm_CommandLine, null, ref custom);
    }

    public void Unload()
    {
      Array custom = new object[0];
      m_addIn.OnDisconnection(Extensibility.ext_DisconnectMode.ext_dm_HostShutdown, ref custom);
    }

    /// <summary>Builds or cleans the solution made of the given project folders.</summary>
    public void Build(string action, params string[] projectFolders)
    {
      EnvDTE.vsBuildAction buildAction = action == "clean" ? EnvDTE.vsBuildAction.vsBuildActionClean : EnvDTE.vsBuildAction.vsBuildActionBuild;
      // Only the solution-wide begin and done events are raised here; unlike Visual Studio,
      // OnBuildProjConfigBegin and OnBuildProjConfigDone never fire for the projects.
      m_buildEvents.Raise("OnBuildBegin", EnvDTE.vsBuildScope.vsBuildScopeSolution, buildAction);
      m_dependencies.Items.Clear();
      m_taskItems.Items.Clear();
      int failed = 0;
      foreach (string folder in projectFolders)
      {
        string projectPath = Path.GetFullPath(folder);
        string outputName = Path.GetFileName(projectPath) + ".dll";
        EnvDTE.Configuration configuration = DteObject.Create<EnvDTE.Configuration>("Properties", Properties("OutputPath", "bin/Debug/"));
        m_dependencies.Items.Add(DteObject.Create<EnvDTE.BuildDependency>("Project", DteObject.Create<EnvDTE.Project>(
          "Properties", Properties("FullPath", projectPath, "OutputFileName", outputName),
          "ConfigurationManager", DteObject.Create<EnvDTE.ConfigurationManager>("ActiveConfiguration", configuration))));
        // A clean deletes no outputs here, unlike Visual Studio's clean, and a build writes the
        // sources' joined text instead of compiling them.
        if (buildAction == EnvDTE.vsBuildAction.vsBuildActionBuild && !Compile(projectPath, Path.Combine(projectPath, "bin/Debug", outputName))) failed++;
      }
      m_solutionBuild.Members["LastBuildInfo"] = failed;
      m_buildEvents.Raise("OnBuildDone", EnvDTE.vsBuildScope.vsBuildScopeSolution, buildAction);
    }

    private static EnvDTE.Properties Properties(params string[] pairs)
    {
      object[] members = new object[pairs.Length];
      for (int i = 0; i < pairs.Length; i += 2)
      {
        members[i] = pairs[i];
        members[i + 1] = DteObject.Create<EnvDTE.Property>("Value", pairs[i + 1]);
      }
      return DteObject.Create<EnvDTE.Properties>(members);
    }

    /// <summary>Lists the marked lines of the project's sources as task items, and writes its output
    /// when no line is an error and a source is newer than the output.</summary>
    private bool Compile(string projectPath, string outputPath)
    {
      string[] sources = Directory.GetFiles(projectPath, "*.cs").OrderBy(source => source).ToArray();
      bool success = true;
      foreach (string source in sources)
      {
        string[] lines = File.ReadAllLines(source);
        for (int i = 0; i < lines.Length; i++)
          foreach (KeyValuePair<string, string> marker in Markers.Where(marker => lines[i].StartsWith(marker.Key)))
          {
            m_taskItems.Items.Add(DteObject.Create<EnvDTE.TaskItem>("FileName", source, "Line", i + 1,
              "Category", marker.Value, "Description", lines[i].Substring(marker.Key.Length).Trim()));
            success &= marker.Value != "BuildCompile";
          }
      }
      if (success && (!File.Exists(outputPath) || sources.Any(source => File.GetLastWriteTime(source) > File.GetLastWriteTime(outputPath))))
      {
        Directory.CreateDirectory(Path.GetDirectoryName(outputPath));
        File.WriteAllText(outputPath, string.Concat(sources.Select(File.ReadAllText)));
        // The file clock is coarser than DateTime.Now: stamp the output after the build began.
        File.SetLastWriteTime(outputPath, DateTime.Now);
      }
      return success;
    }

    /// <summary>VisualStudio &lt;solution file&gt; build|clean &lt;project folder&gt;...</summary>
    public static void Main(string[] args)
    {
      Host host = new Host(args[0]);
      host.Load(new BuildStream2003.Connect());
      host.Build(args[1], args.Skip(2).ToArray());
      host.Unload();
    }
  }
}
