using Xunit;

namespace SwFemtetAddIn.Tests
{
    /// <summary>
    /// Femtet を必要としない FemtetOperation のテスト
    /// </summary>
    public class FemtetOperationTests
    {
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
        public void MissingRegistryKeyGivesNull()
        {
            string errMsg = string.Empty;
            Assert.Null(FemtetOperation.GetClassesRootRegistry("TypeLib\\{00000000-0000-0000-0000-000000000000}", string.Empty, ref errMsg));
            Assert.Equal("Registry key not found.", errMsg);
        }
    }
}
