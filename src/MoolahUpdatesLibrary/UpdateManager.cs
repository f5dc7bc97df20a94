/*
 * Checks an update host for the latest plugin version, compares it with the running version, and
 * downloads or deletes the versioned plugin DLL in the working directory. getUpdateHost picks the
 * develop, staging or default host from ProgramSettings, and the address methods append fixed
 * names to it. IsCurrentVersion fetches the version text through GetLatestVersion and compares it
 * part by part in versionIsNewer. downloadVersion and deleteFile set outputFile with the same
 * naming pattern, so the file saved for a system version is the one deleted for it.
 */
using System;
using System.Net;
using System.ComponentModel;
using System.Threading.Tasks;
using System.IO;
using System.Reflection;
using OpenDentalPoyntPlugin;

namespace MoolahUpdatesLibrary
{
    public class UpdateManager
    {
        /// <summary>
        /// Last file name set by downloadVersion or deleteFile, relative to the current working
        /// directory.
        /// </summary>
        public string outputFile;
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public UpdateManager()
        {
            
        }

        public string getUpdateHost() {
            // "serverDevelop" is checked first, so it wins when both flags are set.
            if (ProgramSettings.GetBool("serverDevelop")) {
                return "http://updates.example/develop/";
            }
            else if (ProgramSettings.GetBool("serverStaging")){
                return "http://updates.example/staging/";
            }
            return "http://updates.example/";
        }

        public string getLatestVersionAddress() {
            return getUpdateHost() + "opendentallatestversion";
        }

        public string getDownloadAddress() {
            // downloadVersion replaces "<version>", so dllVersion "1.2.3" gives
            // "OpenDentalPoyntPlugin.1.2.3.dll".
            return getUpdateHost() + "OpenDentalPoyntPlugin.<version>.dll";
        }

        /// <summary>
        /// False when the host reports a newer version or the two can't be compared, true
        /// otherwise.
        /// </summary>
        public async Task<bool> IsCurrentVersion(string currentVersion)
        {
            var latestVersion = await GetLatestVersion();

            try
            {
                // With no latest version known (no answer or an empty one), no newer version is offered.
                if (latestVersion != null && versionIsNewer(latestVersion, currentVersion))
                {
                    return false;
                }

                return true;
            }
            catch (InvalidVersionException ex)
            {
                Console.WriteLine("Version exception: " + ex.Message);
                Console.WriteLine(ex.StackTrace);
                log.Error(ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Opens the stream synchronously and only reads it asynchronously. Trim('\n') strips
        /// newlines at both ends, so "2.1.0\n" becomes "2.1.0". An empty body makes
        /// result[result.Length - 1] throw, which, like a network error, returns null.
        /// </summary>
        public async Task<string> GetLatestVersion()
        {
            log.Debug("Getting latest version from: " + getLatestVersionAddress());

            try
            {
                using WebClient client = new WebClient();
                using StreamReader reader = new StreamReader(client.OpenRead(getLatestVersionAddress()));
                var result = await reader.ReadToEndAsync();

                if(result[result.Length - 1] == '\n')
                {
                    result = result.Trim('\n');
                }
                
                return result;
            }
            catch (Exception ex)
            {
                log.Debug("Version check exception: ", ex);
                return null;
            }
        }

        public void deleteFile(string systemVersion) {
            outputFile = "OpenDentalPoyntPlugin" + systemVersion + ".dll";
            log.Debug("Deleting file: " + outputFile);
            log.Debug("Exists: " + File.Exists(outputFile).ToString());
            if (File.Exists(outputFile))
            {
                try
                {
                    File.Delete(outputFile);
                }
                catch (Exception e)
                {
                    log.Debug("Error deleting update version: " + (e.InnerException ?? e).Message);
                }
            }
        }

        /// <summary>
        /// Returns at once while the download runs in the background; completion or failure reaches
        /// downloadCompletedHandler, and only errors raised while starting are logged here. The
        /// saved name has no dot before systemVersion, unlike the downloaded one.
        /// </summary>
        public void downloadVersion(String dllVersion, string systemVersion, AsyncCompletedEventHandler downloadCompletedHandler)
        {
            Uri fileUri = new Uri(getDownloadAddress().Replace("<version>", dllVersion));
            log.Debug("Downloading version: " + fileUri);
            try
            {
                WebClient client = new WebClient();
                client.DownloadFileCompleted += downloadCompletedHandler;
                client.Headers.Add("Accept-Language", " en-US");
                client.Headers.Add("Accept", " text/html, application/xhtml+xml, */*");
                client.Headers.Add("User-Agent", "Mozilla/5.0 (compatible; MSIE 9.0; Windows NT 6.1; Trident/5.0)");

                outputFile = "OpenDentalPoyntPlugin" + systemVersion + ".dll";
                log.Debug("Output file: " + outputFile);
                client.DownloadFileAsync(fileUri, outputFile);
            }
            catch (Exception ex)
            {
                log.Debug("Version update download exception for " + fileUri.ToString(), ex);
            }
        }

        /// <summary>
        /// Compares dot-separated numeric parts from the left and stops at the first difference:
        /// "2.10.0" against "2.9.5" gives true at the second part since 10 &gt; 9. Equal versions
        /// give false; a differing part count ("1.2" and "1.2.0") or a non-numeric part throws
        /// InvalidVersionException.
        /// </summary>
        private bool versionIsNewer(string latestVersion, string currentVersion)
        {
            log.Debug("Checking if remote version: " + latestVersion + " is newer than: " + currentVersion);

            string[] latestVersionSplit = latestVersion.Split('.'),currentVersionSplit = currentVersion.Split('.');
            if (latestVersionSplit.Length != currentVersionSplit.Length)
            {
                log.Error("Versions are incomparable: " + latestVersion + " " + currentVersion);
                throw new InvalidVersionException("Versions were of unequal lengths and can't be compared");
            }

            for (int i = 0; i < latestVersionSplit.Length; i++)
            {
                int rVersion,cVersion;

                if (!Int32.TryParse(latestVersionSplit[i], out rVersion))
                {
                    log.Error("invalid version:" + latestVersion);
                    throw new InvalidVersionException("Version number of " + latestVersionSplit[i] + " is not valid"); 
                }

                if (!Int32.TryParse(currentVersionSplit[i], out cVersion))
                {
                    log.Error("invalid version:" + currentVersion);
                    throw new InvalidVersionException("Version number of " + currentVersionSplit[i] + " is not valid");
                }

                if (rVersion > cVersion)
                {
                    log.Info("new version available:" + latestVersion);
                    return true;
                }else if(rVersion < cVersion)
                {
                    log.Info("current version is later");
                    return false;
                }
            }

            log.Error("On latest version");

            return false;
        }

        private class InvalidVersionException : Exception
        {
            public InvalidVersionException(string message) : base(message)
            {

            }
        }
    }
}
