/*
 * Resolves per-user app data folders as `AppDataDirectory/<kind name>/<user token>` and creates
 * them on demand. The kind name comes from a fixed mapping of AppDirectory values, and every
 * lookup awaits the user token first.
 */
using Microsoft.Maui.Storage;

namespace Eureka.Services
{
    public static class FilesystemPlatformService
    {
        /// <summary>
        /// Directory.CreateDirectory also creates missing parent folders and does nothing if the
        /// path exists. A null path is ignored.
        /// </summary>
        public static void CreateAppDirectory(AppDirectory directory, string path)
        {
            if (path != null)
            {
                Directory.CreateDirectory(path);
            }
        }

        public static async Task<string> GetAppDirectoryPath(AppDirectory appDirectory, bool ensureFolder = true)
        {
            // Without a token, this throws before any path is built, so every caller's path lookup
            // can fail this way.
            var token = await HttpAuthService.GetUserTokenAsync();
            if (token == null)
            {
                throw new Exception("Unable to obtain user token");
            }
            string path = Path.Combine(FileSystem.AppDataDirectory, GetAppDirectoryName(appDirectory), token.ToString());
            if (ensureFolder && !Directory.Exists(path))
                CreateAppDirectory(appDirectory, path);
            return path;
        }

        /// <summary>
        /// Any AppDirectory value without a case here throws at lookup time.
        /// </summary>
        private static string GetAppDirectoryName(AppDirectory appDirectory)
        {
            return appDirectory switch
            {
                AppDirectory.Annotations => "annotations",
                AppDirectory.LocalDocuments => "docs",
                AppDirectory.VideoCache => "videos",
                _ => throw new Exception($"Unknown AppDirectory {appDirectory}"),
            };
        }
    }
}
