/*
 * Runs FemtetOperation against live Femtet processes, giving each test a private HOME folder. Any
 * Femtet that is free at the start is bound by a separate ParametricIFClient, so AutoExecuteFemtet
 * either starts a new process or binds one the test itself released. Tests run one at a time
 * because they share HOME, the process list and the pool of free Femtets. StartFemtet records
 * every Femtet a test starts. Dispose kills them, frees the held ones, unloads the client,
 * restores HOME and deletes the folder. LoadNewProject follows the usual order:
 * SpecifyFemtetProject, GetFemtetProjectAndXTPath, writing the XT, then Load.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SwFemtetAddIn.Tests
{
    /// <summary>
    /// stubs/ の Femtet を相手に FemtetOperation の各処理を行うテスト
    /// </summary>
    public class FemtetJobTests : IDisposable
    {
        /// <summary>
        /// A random name under the temp folder keeps runs apart; Dispose deletes it recursively.
        /// </summary>
        private readonly string home = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        /// <summary>
        /// Read at field initialisation, before the constructor changes HOME, so Dispose can put
        /// back the old value.
        /// </summary>
        private readonly string originalHome = Environment.GetEnvironmentVariable("HOME");
        private readonly ParametricIFClient holder = new ParametricIFClient();
        /// <summary>
        /// Process ids of the Femtets that were free before the test and are now bound by holder.
        /// </summary>
        private readonly List<uint> held = new List<uint>();
        private readonly List<int> started = new List<int>();

        public FemtetJobTests()
        {
            // New projects go to a folder Femtet under HOME: here, a folder of this test's own.
            Directory.CreateDirectory(home);
            Environment.SetEnvironmentVariable("HOME", home);
            // Free Femtets that were running before are held, so that a test finds only its own.
            // A FemtetOperation works out PARAM_IF_DLL_PATH when it is constructed.
            FemtetOperation.CreateInstance().Dispose();
            holder.Load(FemtetOperation.PARAM_IF_DLL_PATH);
            // Stops at the first 0 from FindFreeFemtet or the first failed bind; each bound id is
            // kept so Dispose can set it free again.
            for (uint pid; (pid = holder.FindFreeFemtet()) != 0 && holder.SetCurrentFemtet(pid);)
            {
                held.Add(pid);
            }
        }

        public void Dispose()
        {
            // The same id can appear twice when a test rebinds a Femtet it released; the second
            // EndFemtet finds no process and its catch absorbs that.
            started.ForEach(EndFemtet);
            held.ForEach(pid => holder.SetFemtetFree(pid));
            holder.Dispose();
            Environment.SetEnvironmentVariable("HOME", originalHome);
            Directory.Delete(home, true);
        }

        /// <summary>
        /// Counts every process named Femtet, including ones this test did not start.
        /// </summary>
        private static int[] RunningFemtets() => Process.GetProcessesByName("Femtet").Select(p => p.Id).ToArray();

        private static void EndFemtet(int pid)
        {
            try
            {
                // GetProcessById throws when the process is gone, and Kill throws when it has
                // exited; the catch covers both, such as after WindowCallsFollowTheFemtetProcess
                // ends the process itself.
                Process femtet = Process.GetProcessById(pid);
                femtet.Kill();
                femtet.WaitForExit();
            }
            catch { }
        }

        private FemtetOperation StartFemtet()
        {
            FemtetOperation femtet = FemtetOperation.CreateInstance();
            Assert.True(femtet.AutoExecuteFemtet(), femtet.ErrMsg);
            // The id is recorded only after a successful start, so Dispose kills just what came
            // up.
            started.Add(femtet.FemtetProcID);
            return femtet;
        }

        private static void LoadNewProject(FemtetOperation femtet, out string projectPath, out string xtPath)
        {
            Assert.True(femtet.SpecifyFemtetProject(), femtet.ErrMsg);
            femtet.GetFemtetProjectAndXTPath(out projectPath, out xtPath);
            // Gives the XT path an actual file, because Load fails when the file is missing.
            File.WriteAllText(xtPath, "body");
            Assert.True(femtet.Load(projectPath, xtPath, false), femtet.ErrMsg);
        }

        [Fact]
        public void AutoExecuteFemtetStartsOneOrBindsAFreeOne()
        {
            // Taken before starting, so the new id can be shown not to belong to an earlier
            // Femtet.
            int[] before = RunningFemtets();
            using (FemtetOperation first = StartFemtet())
            {
                int pid = first.FemtetProcID;
                Assert.DoesNotContain(pid, before);

                // After the release the id reads 0, and the next StartFemtet binds the now free
                // process instead of launching another, so the count grows by one only.
                first.ReleaseFemtet();
                Assert.Equal(0, first.FemtetProcID);
                using (FemtetOperation next = StartFemtet())
                {
                    Assert.Equal(pid, next.FemtetProcID);
                    Assert.Equal(before.Length + 1, RunningFemtets().Length);
                }
            }
        }

        [Fact]
        public void SpecifyFemtetProjectOpensANewProject()
        {
            using (FemtetOperation femtet = StartFemtet())
            {
                // A file in the way of the folder Femtet makes opening a new project fail.
                File.WriteAllText(Path.Combine(home, "Femtet"), string.Empty);
                Assert.False(femtet.SpecifyFemtetProject());
                Assert.StartsWith("Cannot create", femtet.ErrMsg);
                File.Delete(Path.Combine(home, "Femtet"));

                Assert.True(femtet.SpecifyFemtetProject(), femtet.ErrMsg);
                // New projects are created as Project1.femprj in the Femtet folder under HOME.
                Assert.Equal(Path.Combine(home, "Femtet"), femtet.FemtetProjPathWithoutFileName);
                Assert.Equal("Project1.femprj", femtet.FemtetProjFileName);
                Assert.True(File.Exists(Path.Combine(home, "Femtet", "Project1.femprj")));
            }
        }

        [Fact]
        public void LoadImportsTheXTIntoTheNewProject()
        {
            using (FemtetOperation femtet = StartFemtet())
            {
                LoadNewProject(femtet, out string projectPath, out string xtPath);
                // After a new-project Load, FemtetProjFileName holds the full project path and the
                // mode switches to overwrite.
                Assert.Equal(projectPath, femtet.FemtetProjFileName);
                Assert.False(femtet.IsCreateNewFemtetProj);

                string lastProjectPath = string.Empty, lastXTPath = string.Empty;
                Assert.True(femtet.GetLastXTPathOfFemtetHistory(ref lastProjectPath, ref lastXTPath));
                Assert.Equal(projectPath, lastProjectPath);
                Assert.Equal(xtPath, lastXTPath);
            }
        }

        [Fact]
        public void LoadFailsOnAMissingXTFile()
        {
            using (FemtetOperation femtet = StartFemtet())
            {
                Assert.True(femtet.SpecifyFemtetProject(), femtet.ErrMsg);
                femtet.GetFemtetProjectAndXTPath(out string projectPath, out string xtPath);
                // A failed Load names the missing path and leaves the operation in new-project
                // mode.
                Assert.False(femtet.Load(projectPath, xtPath, false));
                Assert.Equal("インポート対象のXTファイルが存在しません: " + xtPath, femtet.ErrMsg);
                Assert.True(femtet.IsCreateNewFemtetProj);
            }
        }

        [Fact]
        public void RefreshReExecutesTheHistoryUntilTheXTIsDeleted()
        {
            using (FemtetOperation femtet = StartFemtet())
            {
                LoadNewProject(femtet, out string projectPath, out string xtPath);
                Assert.True(femtet.Load(projectPath, xtPath, true), femtet.ErrMsg);
                // The refresh reports its step as "Reflesh Model", spelled as the code spells it.
                Assert.Equal("Reflesh Model", femtet.ProcessMsg);

                File.Delete(xtPath);
                // Once the XT is gone the refresh fails and the message names that path.
                Assert.False(femtet.Load(projectPath, xtPath, true));
                Assert.Contains(xtPath, femtet.ErrMsg);
            }
        }

        [Fact]
        public void OverwriteLoadOpensTheGivenProjectAndAddsAModel()
        {
            string projectPath = Path.Combine(home, "given.femprj");
            string xtPath = Path.Combine(home, "given.x_t");
            File.WriteAllText(projectPath, string.Empty);
            File.WriteAllText(xtPath, "body");
            using (FemtetOperation femtet = StartFemtet())
            {
                // Overwrite mode: Load opens the existing project named in FemtetProjFileName and
                // adds a model, which shows up as CreateNewModel in the project file.
                femtet.IsCreateNewFemtetProj = false;
                femtet.FemtetProjFileName = projectPath;
                Assert.True(femtet.Load(projectPath, xtPath, false), femtet.ErrMsg);

                string lastProjectPath = string.Empty, lastXTPath = string.Empty;
                Assert.True(femtet.GetLastXTPathOfFemtetHistory(ref lastProjectPath, ref lastXTPath));
                Assert.Equal(projectPath, lastProjectPath);
                Assert.Equal(xtPath, lastXTPath);
                Assert.Contains("CreateNewModel", File.ReadAllText(projectPath));
            }
        }

        [Fact]
        public void WindowCallsFollowTheFemtetProcess()
        {
            using (FemtetOperation femtet = StartFemtet())
            {
                int pid = femtet.FemtetProcID;
                femtet.SetForegroundFemtetWindow();
                Assert.True(femtet.IsActiveFemtet());
                Assert.Equal(pid, femtet.FemtetProcID);

                EndFemtet(pid);
                // After the process has ended, this call drops the binding: the id becomes 0 and
                // IsActiveFemtet turns false.
                femtet.SetForegroundFemtetWindow();
                Assert.Equal(0, femtet.FemtetProcID);
                Assert.False(femtet.IsActiveFemtet());
            }
        }
    }
}
