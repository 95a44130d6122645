using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.ApplicationServices;
using AutoCadAgentPlugin;
using Xunit;

namespace AutoCadAgent.Tests
{
    public class StartTests
    {
        [Fact]
        public void LoadingTwiceLeavesOneMenuWithTenItems()
        {
            var output = HostRun.Run($"NETLOAD {HostRun.PluginDll}\nNETLOAD {HostRun.PluginDll}\n");

            Assert.Contains("[AI批量打印] 插件已加载", output);
            Assert.Contains("已移除旧版「Auto批量打印」", output);
            var bar = AcadApplication.Instance.MenuBar;
            var menu = Assert.Single(Enumerable.Range(0, bar.Count).Select(i => bar.Item(i)), m => m.Name == "Auto批量打印");
            Assert.Equal(10, menu.Count);
            Assert.Equal("AIBT_SMART_RECOGNIZE ", menu.Item(0).Macro);
        }

        [Fact]
        public void LicenceCommandShowsMachineCodeAndUnlicensedState()
        {
            var output = HostRun.RunWithPlugin("QCAI_LICENSE\n");

            Assert.Matches(new Regex(@"机器码: [0-9A-F]{16}\r?\n"), output);
            Assert.Contains("状态: 未授权 ✗", output);
        }

        [Fact]
        public void LicenceRefusesBadAndForeignTexts()
        {
            var code = LicenseManager.GetMachineCode();

            Assert.False(LicenseManager.ValidateAndSave(code, "not a licence").success);
            // Well-formed, for this machine, but signed by no key the plug-in knows.
            var foreign = "{\"payload\":{\"machineCode\":\"" + code + "\",\"expireAt\":\"2099-01-01\"},\"signature\":\"" + System.Convert.ToBase64String(new byte[256]) + "\"}";
            var (ok, error) = LicenseManager.ValidateAndSave(code, foreign);
            Assert.False(ok, error);
            Assert.False(File.Exists(LicenseManager.GetLicenseFilePath()));
            Assert.False(LicenseManager.IsLicensed());
        }

        [Fact]
        public void IntegrityCheckFailsWithoutManifest()
        {
            Assert.False(IntegrityManager.VerifyCurrentInstall(out var error));
            Assert.Contains("integrity.manifest.json", error);
        }
    }
}
