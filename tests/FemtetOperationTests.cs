/*
 * Tests the FemtetOperation members that need no running Femtet: path building in both project
 * modes, message text, the version check against the FemtetMacro file version, load-failure
 * reporting and registry reads. Some tests change static members or the HKEY_LOCAL_MACHINE hive.
 * The version test restores its statics in finally, and the registry test deletes its key the same
 * way.
 */
using Microsoft.Win32;
using Xunit;

namespace SwFemtetAddIn.Tests
{
    /// <summary>
    /// Femtet を必要としない FemtetOperation のテスト
    /// </summary>
    public class FemtetOperationTests
    {
        /// <summary>
        /// Both rows give one result: a trailing separator is not doubled, a name without an
        /// extension gets .femprj, and the XT path swaps that extension for .x_t, as in "/p" + "a"
        /// giving "/p/a.femprj" and "/p/a.x_t".
        /// </summary>
        [Theory]
        [InlineData("/p/", "a.femprj")]
        [InlineData("/p", "a")]
        public void NewProjectModeJoinsFolderAndName(string folder, string name)
        {
            using (var femtet = FemtetOperation.CreateInstance())
            {
                femtet.FemtetProjPathWithoutFileName = folder;
                femtet.FemtetProjFileName = name;
                femtet.GetFemtetProjectAndXTPath(out string projectPath, out string xtPath);
                Assert.Equal("/p/a.femprj", projectPath);
                Assert.Equal("/p/a.x_t", xtPath);
            }
        }

        [Fact]
        public void OverwriteModeTakesTheFullProjectPath()
        {
            using (var femtet = FemtetOperation.CreateInstance())
            {
                femtet.IsCreateNewFemtetProj = false;
                // In overwrite mode FemtetProjFileName carries the whole path, and the folder
                // property plays no part.
                femtet.FemtetProjFileName = "/p/a";
                femtet.GetFemtetProjectAndXTPath(out string projectPath, out string xtPath);
                Assert.Equal("/p/a.femprj", projectPath);
                Assert.Equal("/p/a.x_t", xtPath);
            }
        }

        [Fact]
        public void MessagesCarryTheProjectPath()
        {
            Assert.Contains("[/p/a.femprj]", FemtetOperation.GetMessageStringOfDeleteFemtetHistory("/p/a.femprj"));
            Assert.Contains("[/p/a.femprj]", FemtetOperation.GetMessageStringOfUpdateFemtetModelData("/p/a.femprj"));
        }

        [Fact]
        public void InstalledFemtetIsRecentEnough()
        {
            string errMsg = string.Empty;
            // The FemtetMacro assembly carries file version 2014.0.0.0, which meets the default
            // requirement of 2014.0.
            Assert.True(FemtetOperation.IsEnableFemtetMacro(ref errMsg), errMsg);
            Assert.True(FemtetOperation.CheckFemtetVersion(ref errMsg), errMsg);
        }

        /// <summary>
        /// Against 2014.0: 2013.9 passes because the major is lower, 2014.1 fails on the minor, and
        /// 2015.0 fails on the major, whatever its minor.
        /// </summary>
        [Theory]
        [InlineData(2013, 9, true)]
        [InlineData(2014, 1, false)]
        [InlineData(2015, 0, false)]
        public void CheckFemtetVersionComparesMajorThenMinor(int major, int minor, bool expected)
        {
            string errMsg = string.Empty;
            FemtetOperation.REQUIRED_FEMTET_VERSION = major;
            FemtetOperation.REQUIRED_FEMTET_MINOR_VERSION = minor;
            try
            {
                Assert.Equal(expected, FemtetOperation.CheckFemtetVersion(ref errMsg));
                Assert.Equal(expected ? string.Empty : "このアドインは、Femtet Ver." + major + "." + minor + "以上が必要です。", errMsg);
            }
            finally
            {
                // Puts back 2014.0 so the other version test still sees the requirement it passes.
                FemtetOperation.REQUIRED_FEMTET_VERSION = 2014;
                FemtetOperation.REQUIRED_FEMTET_MINOR_VERSION = 0;
            }
        }

        [Fact]
        public void FailedLoadIsReportedOnEveryCall()
        {
            using (var femtet = FemtetOperation.CreateInstance())
            {
                // Set after construction, so this instance tries the bad path; both calls fail
                // with the same message, so a failed load is tried again rather than remembered.
                FemtetOperation.PARAM_IF_DLL_PATH = "/nonexistent/ParametricIF.dll";
                Assert.False(femtet.IsActiveFemtet());
                Assert.False(femtet.IsActiveFemtet());
                Assert.Equal("ParametricIF.dllのロードに失敗しました", femtet.ErrMsg);
            }
        }

        [Fact]
        public void HistoryLookupBeforeAnyLoadGivesFalse()
        {
            using (var femtet = FemtetOperation.CreateInstance())
            {
                string projectPath = string.Empty, xtPath = string.Empty;
                // With nothing loaded there is no history to read, so the lookup gives false.
                Assert.False(femtet.GetLastXTPathOfFemtetHistory(ref projectPath, ref xtPath));
            }
        }

        [Fact]
        public void GetLocalMachineValNamesReadsTheKeysValues()
        {
            const string key = "Software\\SwFemtetAddIn.Tests";
            using (RegistryKey written = Registry.LocalMachine.CreateSubKey(key))
            {
                written.SetValue("LastProject", "/p/a.femprj");
            }
            try
            {
                string errMsg = string.Empty;
                // Value names and values come back in matching order, one entry per value under
                // the key.
                Assert.Equal(new[] { "LastProject" }, FemtetOperation.GetLocalMachineValNames(key, ref errMsg, out object[] values));
                Assert.Equal(new object[] { "/p/a.femprj" }, values);
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(key);
            }
        }

        [Fact]
        public void MissingRegistryKeyGivesNull()
        {
            string errMsg = string.Empty;
            // For a key absent from HKEY_CLASSES_ROOT the lookup returns null and sets errMsg
            // instead of throwing.
            Assert.Null(FemtetOperation.GetClassesRootRegistry("TypeLib\\{00000000-0000-0000-0000-000000000000}", string.Empty, ref errMsg));
            Assert.Equal("Registry key not found.", errMsg);
        }
    }
}
