// Stand-in for the native face-tracking library, which can't be had on these machines. It has just
// the calls that FaceTracker makes, and it finds a face exactly while its data package is loaded,
// the camera is playing, and the host example or a test has put a face in front of the camera.
using System.IO;
using UnityEngine;

namespace FaceTracking
{
    public static class FaceTrackingLibrary
    {
        private static bool s_PackageLoaded = false;

        // What stands in front of the device's camera: set by the host example or a test.
        public static bool faceInFrontOfCamera = false;

        public static bool LoadDataPackage(string packagePath)
        {
            s_PackageLoaded = File.Exists(packagePath);
            return s_PackageLoaded;
        }

        public static bool FindFace(WebCamTexture cameraImage)
        {
            return s_PackageLoaded && cameraImage.isPlaying && faceInFrontOfCamera;
        }
    }
}
