/*
 * Tests the plug-in's update check and download against a local UpdateServer on port 18080, set as
 * this process's default web proxy. Each test gets a fresh temporary folder with develop and
 * staging subfolders, and Serve writes the version file the server returns. Dispose restores the
 * previous proxy, stops the server and deletes the folder and any downloaded plug-in. The window
 * tests read the result from the version label's look and from recorded message boxes; the others
 * call UpdateManager directly.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using MoolahUpdatesLibrary;
using Xunit;

namespace OpenDentalPoyntPlugin.Tests
{
    /// <summary>Job 10 with the update-server stand-in as this process's web proxy.</summary>
    public class UpdateTests : IDisposable
    {
        private const int Port = 18080;
        private readonly string folder = Path.Combine(Path.GetTempPath(), "update-server-" + Guid.NewGuid().ToString("N"));
        private readonly UpdateServer.UpdateServer server;
        private readonly IWebProxy proxy = WebRequest.DefaultWebProxy;
        /// <summary>
        /// The path where a download lands, in the current directory; Dispose deletes it.
        /// </summary>
        private readonly string downloaded = Path.Combine(Environment.CurrentDirectory, "OpenDentalPoyntPlugin21.1.dll");

        public UpdateTests()
        {
            Directory.CreateDirectory(Path.Combine(folder, "develop"));
            Directory.CreateDirectory(Path.Combine(folder, "staging"));
            server = new UpdateServer.UpdateServer(folder, Port);
            server.Start();
            // bypassOnLocal true sends local addresses straight, so only requests for other hosts
            // pass through this server.
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + Port, true);
        }

        public void Dispose()
        {
            WebRequest.DefaultWebProxy = proxy;
            server.Stop();
            Directory.Delete(folder, true);
            File.Delete(downloaded);
        }

        private void Serve(string version, string channel = "")
        {
            // An empty channel puts the file at the folder's root, which is read when neither
            // develop nor staging is selected.
            File.WriteAllText(Path.Combine(folder, channel, "opendentallatestversion"), version + "\n");
        }

        private static void ClickVersion(Plugin plugin)
        {
            typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(Ui.Field<Label>(plugin, "labelVersion"), new object[] { EventArgs.Empty });
        }

        private static bool IsLink(Plugin plugin)
        {
            Label version = Ui.Field<Label>(plugin, "labelVersion");
            // The label counts as a link only when it is both blue and bold.
            return version.ForeColor == Color.Blue && version.Font.Bold;
        }

        [Fact]
        public void NewerVersionMakesTheLabelALinkAndYesDownloadsIt()
        {
            Serve("1.0.0.1");
            File.WriteAllText(Path.Combine(folder, "OpenDentalPoyntPlugin.1.0.0.1.dll"), "the newer plug-in");
            // A stale file at the download path must be gone once the window has loaded the
            // plug-in.
            File.WriteAllText(downloaded, "left over");
            Ui.Run(() =>
            {
                Ui.OpenPayment(out Plugin plugin);
                Ui.WaitFor(() => IsLink(plugin), "the version link");
                Assert.False(File.Exists(downloaded));

                // Yes accepts the download prompt, whose text is the first recorded message.
                Ui.Answer = DialogResult.Yes;
                ClickVersion(plugin);
                Ui.WaitFor(() => Ui.Messages.Count == 2, "the download's report");
                Assert.Equal("A new version (1.0.0.1) is ready to download.  Would you like to proceed?", Ui.Messages[0]);
                Assert.StartsWith("The Open Dental Poynt Plugin has been updated.", Ui.Messages[1]);
                Assert.Equal("the newer plug-in", File.ReadAllText(downloaded));
            });
        }

        [Fact]
        public void FailedDownloadIsDeletedAndAFallenBackVersionIsTheLatest()
        {
            Serve("1.0.0.2");
            Ui.Run(() =>
            {
                Ui.OpenPayment(out Plugin plugin);
                Ui.WaitFor(() => IsLink(plugin), "the version link");

                Ui.Answer = DialogResult.Yes;
                ClickVersion(plugin);
                Ui.WaitFor(() => Ui.Messages.Count == 2, "the download's report");
                Assert.StartsWith("Downloading the Open Dental Poynt Plugin generated an error.", Ui.Messages[1]);
                Assert.False(File.Exists(downloaded));

                Serve("1.0.0.0");
                ClickVersion(plugin);
                Ui.WaitFor(() => Ui.Messages.Count == 3, "the answer");
                Assert.Equal("You have the latest version of the Open Dental Poynt Plugin", Ui.Messages[2]);
            });
        }

        [Fact]
        public void SameVersionMakesNoLink()
        {
            Serve("1.0.0.0");
            Ui.Run(() =>
            {
                Plugin plugin;
                Ui.OpenPayment(out plugin);
                // A missing link cannot be waited for, so this pumps the full 3 seconds and then
                // checks that no link appeared.
                Ui.Pump(() => IsLink(plugin), 3000);
                Assert.False(IsLink(plugin));
            });
        }

        [Theory]
        [InlineData("1.0.0.1", false)]
        [InlineData("1.0.0.0", true)]
        [InlineData("0.9.9.9", true)]
        [InlineData("1.0.1", false)]
        [InlineData("1.0.x.1", false)]
        [InlineData(null, true)]
        public async Task IsCurrentVersionComparesWithTheServedVersion(string served, bool current)
        {
            // null: the server has no version file, so no latest version is known.
            if (served != null)
            {
                Serve(served);
            }
            Assert.Equal(current, await new UpdateManager().IsCurrentVersion("1.0.0.0"));
        }

        [Theory]
        [InlineData("serverDevelop", "develop")]
        [InlineData("serverStaging", "staging")]
        public async Task ChannelSettingPicksItsFolder(string setting, string channel)
        {
            Serve("1.0.0.0");
            Serve("2.0.0.0", channel);
            // This test runs outside Ui.Run, so it clears the settings itself before and after,
            // leaving the channel flag off for later tests.
            Ui.ResetSettings();
            ProgramSettings.Save(setting, true);
            try
            {
                Assert.Equal("2.0.0.0", await new UpdateManager().GetLatestVersion());
            }
            finally
            {
                Ui.ResetSettings();
            }
        }
    }
}
