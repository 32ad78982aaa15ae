/*
 * What a segmented game's manifest.json holds: the files of the version, each with its path inside
 * the version folder, its address (relative to the manifest's address, or absolute) and its size.
 * For example: { "files": [ { "path": "Game.exe", "url": "files/Game.exe", "size": 1024 } ] }
 */
namespace AlveVik.SegmentedDownload
{
    using System.Collections.Generic;
    using Newtonsoft.Json;

    public class GameManifestModel
    {
        [JsonProperty("files")]
        public List<ManifestFile> Files { get; set; }

        public class ManifestFile
        {
            /// <summary>
            /// Relative to the version folder; '/' or '\' separates folders.
            /// </summary>
            [JsonProperty("path")]
            public string Path { get; set; }

            /// <summary>
            /// Resolved against the manifest's address. When missing, the path is used.
            /// </summary>
            [JsonProperty("url")]
            public string Url { get; set; }

            /// <summary>
            /// Size in bytes; a downloaded file of another size is not the listed file.
            /// </summary>
            [JsonProperty("size")]
            public long Size { get; set; }
        }
    }
}
