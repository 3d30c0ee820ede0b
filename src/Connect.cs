/*
 * Keeps a per-solution history of build outputs in a "BuildStreamRepository" folder beside the
 * solution file, driven by the host's build events. The build-begin handler stamps the start time,
 * and the build-done handler later compares output files against it, so that order of events is
 * assumed. After a failed build the build-category task list entries go to BuildLog.txt. After a
 * successful one, each dependency project's target file written since the start is copied into a
 * new numbered revision folder, and LastBuildInfo.txt and the log both record it. Clean actions
 * are ignored.
 */
using System;
using System.Resources;
using System.Runtime.InteropServices;
using System.IO;
using System.Collections;

namespace BuildStream2003
{
	/// <summary>The object for implementing an Add-in.</summary>
	/// <seealso class='IDTExtensibility2' />
  [GuidAttribute("9C7D66DE-C797-420A-91DA-A518FDB9B630"), ProgId("BuildStream2003.Connect")]
	public partial class Connect : Extensibility.IDTExtensibility2
	{
    private EnvDTE.BuildEvents m_buildEvents;
    private EnvDTE.OutputWindowPane m_outputPane;
    private EnvDTE._DTE _applicationObject;
    private EnvDTE.AddIn _addInInstance;

    /// <summary>
    /// Stays MinValue until a build begins, and in that case every existing target file counts as
    /// modified.
    /// </summary>
    private DateTime m_dtBuildStart = DateTime.MinValue;
    /// <summary>
    /// Empty until SetupBuildStreamStore runs, and every other path in the repository is built from
    /// it.
    /// </summary>
    private string m_buildStreamStore = "";

    /// <summary>Implements the constructor for the Add-in object.</summary>
		public Connect()
		{
		}

    private void m_buildEvents_OnBuildBegin(EnvDTE.vsBuildScope Scope, EnvDTE.vsBuildAction Action)
    {
      // Taken before the build writes anything, so outputs produced by this build have later write
      // times.
      m_dtBuildStart = DateTime.Now;
    }

    private void m_buildEvents_OnBuildProjConfigBegin(string Project, string ProjectConfig, string Platform, string SolutionConfig)
    {
    }

    private void m_buildEvents_OnBuildProjConfigDone(string Project, string ProjectConfig, string Platform, string SolutionConfig, bool Success)
    {
    }

    private string FormatError(EnvDTE.TaskItem item)
    {
      return ";;;" + item.FileName +";;;;;;"+ item.Line + ";;;" + item.Category + ";;;" + item.Description;
    }

    private void BuildEvents_OnBuildDone(EnvDTE.vsBuildScope scope, EnvDTE.vsBuildAction action)
    {
      // Clean actions leave BuildLog.txt untouched and create no revision.
      if (action == EnvDTE.vsBuildAction.vsBuildActionClean) return;

      // Has to run first because m_buildStreamStore feeds the log path and every later repository
      // step.
      SetupBuildStreamStore();
      string buildLogPath = Path.Combine(m_buildStreamStore, "BuildLog.txt");
      using StreamWriter fp = new StreamWriter(buildLogPath, true, System.Text.Encoding.UTF8);

      // A value above zero is taken as a failed build and sends control to the error branch.
      int lastBuildInfo = _applicationObject.Solution.SolutionBuild.LastBuildInfo;
      if (lastBuildInfo > 0)
      {
        fp.WriteLine("Build Errors;" + m_dtBuildStart);
        try
        {
          // Any failure while reading the task list is logged as a line, and "End Build Errors" is
          // still written, so the block stays closed.
          EnvDTE.Window window = _applicationObject.Windows.Item(EnvDTE.Constants.vsWindowKindTaskList);
          EnvDTE.TaskList tasklist = (EnvDTE.TaskList)window.Object;
          // The task item collection is indexed from 1 through Count inclusive.
          for (int i = 1; i <= tasklist.TaskItems.Count; i++)
          {
            EnvDTE.TaskItem task = tasklist.TaskItems.Item(i);
            if (task.Category.StartsWith("Build")) fp.WriteLine(FormatError(task));
          }
        }
        catch (Exception ex)
        {
          fp.WriteLine("Exception:" + ex.Message);
        }
        fp.WriteLine("End Build Errors");
      }
      else
      {
        ArrayList paths = new ArrayList();
        // A project whose target path can't be found gives null and is skipped, as is a target not
        // rewritten during this build.
        foreach (EnvDTE.BuildDependency dependency in _applicationObject.Solution.SolutionBuild.BuildDependencies)
        {
          EnvDTE.Project project = dependency.Project;
          string path = GetProjectTargetPath(project);

          if (path != null && Modified(path)) paths.Add(path);
        }

        if (paths.Count > 0)
        {
          // Copies the files and returns the revision used, which is then logged in the same
          // "revision;start;names" form written to LastBuildInfo.txt.
          int nRevision = StoreBuildRevision(paths);
          string[] names = new string[paths.Count];
          for (int i = 0; i < paths.Count; i++) names[i] = Path.GetFileName((string)paths[i]);
          string namesString = String.Join(",", names);
          fp.WriteLine(nRevision + ";" + m_dtBuildStart + ";" + namesString);
        }
        else fp.WriteLine("Unchanged Build;" + m_dtBuildStart);
      }
      fp.Close();
    }

    private bool Modified(string path)
    {
      DateTime lastWriteTime = File.GetLastWriteTime(path);
      // Strictly later, so a file whose time equals the start time is treated as unchanged.
      return (lastWriteTime > m_dtBuildStart);
    }
  
    private int StoreBuildRevision(ArrayList paths)
    {
      // -1 means LastBuildInfo.txt doesn't exist yet, so the first revision is 0. A file starting
      // "4;..." gives revision 5.
      int lastBuildRevision = LastBuildInfo();
      if (lastBuildRevision == -1)
      {
        string revisionPath = PrepareRevision(paths, 0);
        CopyFiles(paths, revisionPath);
        return 0;
      }
      else
      {
        string revisionPath = PrepareRevision(paths, lastBuildRevision + 1);
        CopyFiles(paths, revisionPath);
        return lastBuildRevision + 1;
      }
    }

    private void SetupBuildStreamStore()
    {
      string fileName = _applicationObject.Solution.FileName;
      string solutionPath = Path.GetDirectoryName(fileName);
      string streamPath = Path.Combine(solutionPath, "BuildStreamRepository");

      // The folder is created on the first build and reused after that.
      if (!Directory.Exists(streamPath)) Directory.CreateDirectory(streamPath);
      m_buildStreamStore = streamPath;
    }

    private int LastBuildInfo()
    {
      string lastInfoPath = Path.Combine(m_buildStreamStore, "LastBuildInfo.txt");

      int lastBuildRevision = -1;
      if (File.Exists(lastInfoPath))
      {
        StreamReader fp = new StreamReader(lastInfoPath);
        string line = fp.ReadLine();
        // Only the text before the first ';' on the first line is parsed, and non-numeric text
        // makes Int32.Parse throw.
        lastBuildRevision = Int32.Parse(line.Split(';')[0]);
        fp.Close();
      }
      return lastBuildRevision;
    }

    private string PrepareRevision(ArrayList paths, int revisionNumber)
    {
      string lastInfoPath = Path.Combine(m_buildStreamStore, "LastBuildInfo.txt");
      // Overwrites the file, so it only ever holds the newest revision line, written before any
      // files are copied.
      StreamWriter fp = new StreamWriter(lastInfoPath);
      string[] names = new string[paths.Count];
      for (int i = 0; i < paths.Count; i++) names[i] = Path.GetFileName((string)paths[i]);
      string namesString = String.Join(",", names);
      fp.WriteLine(revisionNumber + ";" + m_dtBuildStart + ";" + namesString);
      fp.Close();

      // Pads to eight digits, for example 42 becomes "00000042", so folder names sort in revision
      // order.
      string revision = revisionNumber.ToString().PadLeft(8, '0');
      string revisionDirectory = Path.Combine(m_buildStreamStore, revision);
      Directory.CreateDirectory(revisionDirectory);
      return revisionDirectory;
    }
 
    private void CopyFiles(ArrayList paths, string revisionPath)
    {
      foreach (string fileFullPath in paths)
      {
        string fileName = Path.GetFileName(fileFullPath);
        string destPath = Path.Combine(revisionPath, fileName);
        // Files are stored by file name only. File.Copy here doesn't overwrite, so two paths with
        // the same file name make the second copy throw.
        File.Copy(fileFullPath, destPath);
      }

    }

    private string GetProjectTargetPath(EnvDTE.Project project)
    {
      try
      {
        EnvDTE.Configuration configuration = project.ConfigurationManager.ActiveConfiguration;
        if (configuration != null)
        {
          // The project path, the configuration's OutputPath and the OutputFileName are joined,
          // for example "C:\Sln\App\" + "bin\Debug\" + "App.exe".
          string projectDirectory = (string)project.Properties.Item("FullPath").Value;
          string outputDirectory = (string)configuration.Properties.Item("OutputPath").Value;
          string outputFilename = (string)project.Properties.Item("OutputFileName").Value;
          return Path.Combine(Path.Combine(projectDirectory, outputDirectory), outputFilename);
        }
      }
      catch(Exception )
      {
        // Projects without these properties yield no target path
      }

      // Also reached when there is no active configuration.
      return null;
    }

    /// <summary>Implements the OnAddInsUpdate method of the IDTExtensibility2 interface. Receives notification when the collection of Add-ins has changed.</summary>
    /// <param term='custom'>Array of parameters that are host application specific.</param>
    /// <seealso class='IDTExtensibility2' />
    public void OnAddInsUpdate(ref Array custom)
    {
    }
		
		/// <summary>Implements the OnStartupComplete method of the IDTExtensibility2 interface. Receives notification that the host application has completed loading.</summary>
		/// <param term='custom'>Array of parameters that are host application specific.</param>
		/// <seealso class='IDTExtensibility2' />
		public void OnStartupComplete(ref Array custom)
		{
		}
		
		/// <summary>Implements the OnBeginShutdown method of the IDTExtensibility2 interface. Receives notification that the host application is being unloaded.</summary>
		/// <param term='custom'>Array of parameters that are host application specific.</param>
		/// <seealso class='IDTExtensibility2' />
		public void OnBeginShutdown(ref Array custom)
		{
		}
	}
}
