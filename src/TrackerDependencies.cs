using System;
using System.Collections;
using System.IO;
using UnityEngine;

namespace TortaRix.Selfie.Tools
{
    // The face tracker's dependencies are its data package and the package's manifest, a JSON file
    // {"version": "..."}. They are installed together in one folder under persistentDataPath, from
    // a download or from StreamingAssets, where they sit under the same names.
    public static class TrackerDependencies
    {
        private const string kVersion = "1.0.0";
        private const string kFolderName = "SelfieDependencies";
        private const string kManifestFileName = "manifest.json";
        private const string kPackageFileName = "tracker.bytes";

        [Serializable]
        struct Manifest
        {
            public string version;
        }

        private static string installedFolder
        {
            get { return Path.Combine(Application.persistentDataPath, kFolderName); }
        }

        public static string installedPackagePath
        {
            get { return Path.Combine(installedFolder, kPackageFileName); }
        }

        private static string installedManifestPath
        {
            get { return Path.Combine(installedFolder, kManifestFileName); }
        }

        public static string GetVersion()
        {
            return kVersion;
        }

        // The installed dependencies are valid when both files are there and the manifest is of
        // this module's version.
        public static bool ValidateDependencies()
        {
            return File.Exists(installedPackagePath) && File.Exists(installedManifestPath) && IsThisVersion(File.ReadAllText(installedManifestPath));
        }

        public static bool GetDependenciesFromPath(string manifestPath, string packagePath)
        {
            if (!File.Exists(manifestPath) || !File.Exists(packagePath))
            {
                return false;
            }
            return InstallDependencies(File.ReadAllText(manifestPath), File.ReadAllBytes(packagePath));
        }

        public static bool GetDependenciesFromStreamingAssets()
        {
            return GetDependenciesFromPath(Path.Combine(Application.streamingAssetsPath, kManifestFileName), Path.Combine(Application.streamingAssetsPath, kPackageFileName));
        }

        // Where the streaming assets path is a URL, as on Android, the files can only be read
        // through WWW, so this runs as a coroutine and hands the result to onComplete.
        public static IEnumerator GetDependenciesFromStreamingAssets(Action<bool> onComplete)
        {
            var manifest = new WWW(Path.Combine(Application.streamingAssetsPath, kManifestFileName));
            yield return manifest;
            var package = new WWW(Path.Combine(Application.streamingAssetsPath, kPackageFileName));
            yield return package;

            bool read = string.IsNullOrEmpty(manifest.error) && string.IsNullOrEmpty(package.error);
            onComplete(read && InstallDependencies(manifest.text, package.bytes));
        }

        // A manifest of another version is refused before anything is written, so it never
        // replaces a valid installation.
        private static bool InstallDependencies(string manifestText, byte[] package)
        {
            if (!IsThisVersion(manifestText))
            {
                return false;
            }
            Directory.CreateDirectory(installedFolder);
            File.WriteAllBytes(installedPackagePath, package);
            File.WriteAllText(installedManifestPath, manifestText);
            return true;
        }

        private static bool IsThisVersion(string manifestText)
        {
            return JsonUtility.FromJson<Manifest>(manifestText).version == kVersion;
        }
    }
}
