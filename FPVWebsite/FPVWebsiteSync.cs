/*
 * Fetches JSON from the configured website with HTTP GET and deserializes it into the requested
 * type. GetReleases and GetPatreons are fixed-path wrappers around Get.
 */
using System.Net;

namespace FPVWebsite
{
    public record Release(Version Version, Version[] FileVersions, Installers Installers, bool Disabled);
    public record Installers(string[] Windows);

    public class PatreonWeb : Patreon
    {
        /// <summary>
        /// Copies only ID, Name and ThumbURL. ThumbFilename stays null, and db is not read.
        /// </summary>
        public Patreon Convert(Database db) => new() { ID = ID, Name = Name, ThumbURL = ThumbURL };
    }

    public static class FPVWebsiteSync
    {
        public static IEnumerable<Release> GetReleases(int pilots) => Get<Release[]>("releases?pilots=" + pilots);
        public static IEnumerable<PatreonWeb> GetPatreons() => Get<PatreonWeb[]>("patreons");

        public static T Get<T>(string path, string authorization = null)
        {
            using var web = new WebClient();
            if (authorization != null)
                web.Headers["Authorization"] = authorization;
            // GeneralSettings.Instance is read on every call, so it must be initialised first, and
            // a changed WebsiteURL takes effect on the next request. HTTP and JSON errors throw to
            // the caller.
            return JsonSerializer.Deserialize<T>(web.DownloadString(GeneralSettings.Instance.WebsiteURL + "/" + path));
        }
    }
}
