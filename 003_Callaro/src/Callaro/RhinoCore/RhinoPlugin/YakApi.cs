/*
 * Queries a package feed whose base address comes from XRSettings.PackageFeedAddress, through one
 * static HttpClient shared by every call. GetVersions reads "/versions/{name}" into an array of
 * per-version records, and GetPackage reads "/packages/{name}" into a single record. Both throw
 * HttpRequestException for a non-success status or for a body that deserializes to null, and
 * otherwise return the result. The nested classes map the feed's snake_case JSON keys onto
 * properties through JsonProperty, and ExtendedPackageInformation adds release details to the base
 * record.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Net.Http;

namespace Callaro.RhinoCore.RhinoPlugin
{
    public static class YakApi
    {
        static HttpClient httpClient = new HttpClient();

         public static async System.Threading.Tasks.Task<ExtendedPackageInformation[]> GetVersions(string name)
        {
            // For name "Foo" this requests "<feed address>/versions/Foo", with the name placed in
            // the path as given.
            var response = await httpClient.GetAsync($"{XRSettings.PackageFeedAddress}/versions/{name}");

            if (!response.IsSuccessStatusCode)
            {
                throw new HttpRequestException($"Non-success status code {response.StatusCode}");
            }

            // Newtonsoft returns null for an empty body or a literal JSON null, and the check
            // below turns that into an exception instead of returning null to the caller.
            var result = JsonConvert.DeserializeObject<ExtendedPackageInformation[]>(await response.Content.ReadAsStringAsync());
            if (result is null)
            {
                throw new HttpRequestException("Unable to deserialize request to ExtendedPackageInformation");
            }
            return result;
        }

        public static async System.Threading.Tasks.Task<PackageInformation> GetPackage(string name)
        {
            var response = await httpClient.GetAsync($"{XRSettings.PackageFeedAddress}/packages/{name}");

            if (!response.IsSuccessStatusCode)
            {
                throw new HttpRequestException($"Non-success status code {response.StatusCode}");
            }

            // Null is handled as in GetVersions, but an object with missing keys still
            // deserializes and leaves those properties at their defaults.
            var result = JsonConvert.DeserializeObject<PackageInformation>(await response.Content.ReadAsStringAsync());
            if (result is null)
            {
                throw new HttpRequestException("Unable to deserialize request to PackageInformation");
            }
            return result;
        }

        public class PackageInformation
        {
            [JsonProperty("authors")]
            public string Authors { get; set; }

            [JsonProperty("download_count")]
            public int DownloadCount { get; set; }

            [JsonProperty("name")]
            public string Name { get; set; }

            [JsonProperty("url")]
            public string Url { get; set; }

            [JsonProperty("version")]
            public string Version { get; set; }
        }

        public class ExtendedPackageInformation : PackageInformation
        {
            [JsonProperty("created_at")]
            public string CreatedAt { get; set; }

            /// <summary>
            /// Typed as object, so each entry keeps whatever JSON value the feed sends, with no
            /// fixed shape.
            /// </summary>
            [JsonProperty("dependencies")]
            public List<object> Dependencies { get; set; }

            [JsonProperty("description")]
            public string Description { get; set; }

            /// <summary>
            /// Holds one entry per downloadable file, each with its own platform and Rhino version.
            /// </summary>
            [JsonProperty("distributions")]
            public List<Distribution> Distributions { get; set; }

            [JsonProperty("download_url")]
            public object DownloadUrl { get; set; }

            /// <summary>
            /// Nested object holding download counts over the last day, week and month.
            /// </summary>
            [JsonProperty("downloads")]
            public DownloadStatistics Downloads { get; set; }

            [JsonProperty("homepage_url")]
            public string HomepageUrl { get; set; }

            [JsonProperty("icon_url")]
            public string IconUrl { get; set; }

            [JsonProperty("keywords")]
            public List<string> Keywords { get; set; }

            [JsonProperty("prerelease")]
            public bool Prerelease { get; set; }
        }

        public class Distribution
        {
            [JsonProperty("created_at")]
            public string CreatedAt { get; set; }

            [JsonProperty("filename")]
            public string Filename { get; set; }

            [JsonProperty("platform")]
            public string Platform { get; set; }

            [JsonProperty("rhino_version")]
            public string RhinoVersion { get; set; }

            [JsonProperty("size")]
            public object Size { get; set; }

            [JsonProperty("url")]
            public string Url { get; set; }
        }

        public class DownloadStatistics
        {
            [JsonProperty("last_day")]
            public int LastDay { get; set; }

            [JsonProperty("last_month")]
            public int LastMonth { get; set; }

            [JsonProperty("last_week")]
            public int LastWeek { get; set; }
        }
    }
}
