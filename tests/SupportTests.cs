/*
 * Checks how selfie support is reported, depending on the dependency files and on the device the
 * program is started as. Without installed dependencies the program asks for them. A download
 * message with a matching manifest and package installs them, and later starts find them.
 * Unsupported devices and rejected downloads get no answer at all.
 */
using System.IO;
using Xunit;

namespace TortaRix.Selfie.Tests
{
    public class SupportTests : SelfieTest
    {
        private string Downloaded(string manifestPath, string packagePath)
        {
            return "TortaRixSelfieDependencyDownloaded {\"packagePath\":\"" + packagePath + "\",\"manifestPath\":\"" + manifestPath + "\"}";
        }

        [Fact]
        public void DownloadedDependencies_AreInstalled_AndKeptForTheNextStart()
        {
            Assert.Equal(new[] { DependenciesNeeded }, Start());

            string download = WriteDependencies("Download");
            Assert.Equal(new[] { Supported }, Send(Downloaded(Path.Combine(download, "manifest.json"), Path.Combine(download, "tracker.bytes"))));

            Assert.Equal(new[] { Supported }, Start());
        }

        [Fact]
        public void DownloadedDependencies_OfAnotherVersionOrWithoutPackage_GetNoAnswer_AndInstallNothing()
        {
            Start();
            string download = WriteDependencies("Download", "0.9.0");
            // A manifest of version 0.9.0 is turned down, and so is a download without a package
            // path; neither installs anything, as the later support query shows.
            Assert.Empty(Send(Downloaded(Path.Combine(download, "manifest.json"), Path.Combine(download, "tracker.bytes"))));
            download = WriteDependencies("Download");
            Assert.Empty(Send(Downloaded(Path.Combine(download, "manifest.json"), "")));

            Assert.Equal(new[] { DependenciesNeeded }, Send("TortaRixGetSelfieModeSupport"));
        }

        // On Android the streaming assets path is a URL and they are read by a coroutine; on iOS
        // they are read at once.
        [Theory]
        [InlineData("Android")]
        [InlineData("IPhonePlayer")]
        public void StreamingAssetsDependencies_AreInstalledAtStart(string platform)
        {
            WriteDependencies("StreamingAssets");
            // A custom manifest url given at start is echoed in the support answer, right after
            // the version.
            string supported = Supported.Replace("\"1.0.0\"", "\"1.0.0\",\"customManifestURL\":\"https://manifests.test/selfie.json\"");

            Assert.Equal(new[] { supported }, Start("--platform", platform, "--manifest-url", "https://manifests.test/selfie.json"));
            // The dependencies are copied into the persistent data folder.
            Assert.True(File.Exists(Path.Combine(m_Folder, "PersistentData", "SelfieDependencies", "tracker.bytes")));
        }

        [Theory]
        [InlineData("--graphics", "Vulkan")]
        [InlineData("--memory", "1024")]
        [InlineData("--cores", "2")]
        [InlineData("--platform", "WindowsPlayer")]
        [InlineData("--front-camera", "false")]
        public void UnsupportedDevice_GetsNoAnswer(string option, string value)
        {
            WriteDependencies("StreamingAssets");
            // Each option alone makes the device unsupported, with no answer at start, to a
            // support query or to an open.
            Assert.Empty(Start(option, value));
            Assert.Empty(Send("TortaRixGetSelfieModeSupport"));
            Assert.Empty(Send("TortaRixOpenSelfieMode"));
        }
    }
}
