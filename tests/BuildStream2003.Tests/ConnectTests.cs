using System;
using System.IO;
using System.Linq;
using VisualStudio;
using Xunit;

namespace BuildStream2003.Tests
{
  public class ConnectTests : IDisposable
  {
    private readonly string m_solutionFolder = Directory.CreateTempSubdirectory().FullName;

    public ConnectTests()
    {
      Edit("A", "class A {}");
      Edit("B", "class B {}");
    }

    public void Dispose()
    {
      Directory.Delete(m_solutionFolder, true);
    }

    private string Repository(string name = "")
    {
      return Path.Combine(m_solutionFolder, "BuildStreamRepository", name);
    }

    private void Edit(string project, string line)
    {
      Directory.CreateDirectory(Path.Combine(m_solutionFolder, project));
      // Appending keeps earlier lines, so after a second edit A.dll holds "class A {}\nclass A2
      // {}\n", and the source becomes newer than any existing output.
      File.AppendAllText(Path.Combine(m_solutionFolder, project, project + ".cs"), line + "\n");
    }

    // One build, as the stand-in's command line runs it.
    private void Run(string action)
    {
      Host.Main(new[] { Path.Combine(m_solutionFolder, "App.sln"), action, Path.Combine(m_solutionFolder, "A"), Path.Combine(m_solutionFolder, "B") });
    }

    private string[] Log()
    {
      return File.ReadAllLines(Repository("BuildLog.txt"));
    }

    [Fact]
    public void SuccessfulBuildStoresChangedOutputsAsNextRevision()
    {
      Run("build");
      Edit("A", "class A2 {}");
      Run("build");

      // The first build stores both outputs in revision 00000000; the second stores only A.dll,
      // the one output rebuilt after A changed, in 00000001.
      Assert.Equal(new[] { "A.dll", "B.dll" }, Directory.GetFiles(Repository("00000000")).Select(Path.GetFileName).Order());
      Assert.Equal(new[] { Repository("00000001/A.dll") }, Directory.GetFiles(Repository("00000001")));
      Assert.Equal("class A {}\nclass A2 {}\n", File.ReadAllText(Repository("00000001/A.dll")));
      string[] log = Log();
      Assert.Equal(2, log.Length);
      Assert.Matches("^0;.*;A.dll,B.dll$", log[0]);
      Assert.Matches("^1;.*;A.dll$", log[1]);
      Assert.Equal(log[1], File.ReadAllText(Repository("LastBuildInfo.txt")).TrimEnd());
    }

    [Fact]
    public void FailedRevisionStoreReleasesLog()
    {
      // Two outputs named A.dll cannot share one revision folder.
      Directory.CreateDirectory(Path.Combine(m_solutionFolder, "C/A"));
      Assert.ThrowsAny<Exception>(() => Host.Main(new[] { Path.Combine(m_solutionFolder, "App.sln"), "build", Path.Combine(m_solutionFolder, "A"), Path.Combine(m_solutionFolder, "C/A") }));

      // Opening with FileShare.None fails if the add-in still holds the log after the exception,
      // so this line is the test's real check.
      File.Open(Repository("BuildLog.txt"), FileMode.Open, FileAccess.ReadWrite, FileShare.None).Close();
    }

    [Fact]
    public void UnchangedBuildIsLoggedWithoutRevision()
    {
      Run("build");
      Run("build");

      // Nothing is rebuilt because no source is newer than its output, so no second revision
      // folder appears.
      Assert.StartsWith("Unchanged Build;", Log()[1]);
      Assert.Single(Directory.GetDirectories(Repository()));
    }

    [Fact]
    public void FailedBuildLogsOnlyBuildTaskItems()
    {
      Edit("A", "// TODO tidy");
      Edit("B", "#error missing semicolon");
      Run("build");

      string[] log = Log();
      Assert.Equal(3, log.Length);
      Assert.StartsWith("Build Errors;", log[0]);
      Assert.Equal(";;;" + Path.Combine(m_solutionFolder, "B", "B.cs") + ";;;;;;2;;;BuildCompile;;;missing semicolon", log[1]);
      Assert.Equal("End Build Errors", log[2]);
      Assert.Empty(Directory.GetDirectories(Repository()));
    }

    [Fact]
    public void CleanRecordsNothing()
    {
      Run("clean");

      Assert.False(Directory.Exists(Repository()));
    }

    [Fact]
    public void DisconnectedAddInRecordsNothing()
    {
      Host host = new Host(Path.Combine(m_solutionFolder, "App.sln"));
      host.Load(new Connect());
      host.Unload();
      // This build records nothing only if OnDisconnection removed the build-event handlers.
      host.Build("build", Path.Combine(m_solutionFolder, "A"), Path.Combine(m_solutionFolder, "B"));

      Assert.False(Directory.Exists(Repository()));
    }
  }
}
