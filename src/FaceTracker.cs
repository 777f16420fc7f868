using System;
using FaceTracking;
using UnityEngine;
using UnityEngine.Events;

namespace TortaRix.Selfie.Tools
{
    // Runs the face-tracking library on the front camera's image and reports when a face comes into
    // or leaves the camera's view.
    public class FaceTracker : MonoBehaviour
    {
        // Unity 2017 serializes only concrete event types.
        [Serializable]
        public class FaceDetectedEvent : UnityEvent<bool>
        {
        }

        private static FaceTracker s_Instance = null;

        public FaceDetectedEvent OnFaceDetected = new FaceDetectedEvent();

        private WebCamTexture m_WebCamTexture = null;
        private bool m_Paused = false;
        private bool m_FaceDetected = false;

        // Selfies need a front-facing camera.
        public static bool isSupported
        {
            get { return GetFrontCameraName() != null; }
        }

        // The tracker lives on its own new game object, made on first use, so a game paused before
        // that never freezes it. After Release the next use makes a new one.
        public static FaceTracker instance
        {
            get
            {
                if (s_Instance == null)
                {
                    s_Instance = new GameObject("FaceTracker").AddComponent<FaceTracker>();
                }
                return s_Instance;
            }
        }

        public WebCamTexture webCamTexture
        {
            get { return m_WebCamTexture; }
        }

        // Pausing stops the camera and the tracking; no face is reported until it resumes.
        public bool paused
        {
            get { return m_Paused; }
            set
            {
                m_Paused = value;
                if (m_WebCamTexture != null)
                {
                    if (m_Paused)
                    {
                        m_WebCamTexture.Pause();
                    }
                    else
                    {
                        m_WebCamTexture.Play();
                    }
                }
            }
        }

        public void Initialize()
        {
            m_WebCamTexture = new WebCamTexture(GetFrontCameraName());
            m_WebCamTexture.Play();
            FaceTrackingLibrary.LoadDataPackage(TrackerDependencies.installedPackagePath);
        }

        // Stops the camera and destroys the tracker's game object, with all that was added to it.
        public static void Release()
        {
            if (s_Instance != null)
            {
                if (s_Instance.m_WebCamTexture != null)
                {
                    s_Instance.m_WebCamTexture.Stop();
                }
                Destroy(s_Instance.gameObject);
            }
            s_Instance = null;
        }

        private static string GetFrontCameraName()
        {
            foreach (var device in WebCamTexture.devices)
            {
                if (device.isFrontFacing)
                {
                    return device.name;
                }
            }
            return null;
        }

        private void Update()
        {
            if (m_Paused || (m_WebCamTexture == null))
            {
                return;
            }

            // Only a change is reported: a face coming into view or leaving it.
            bool faceDetected = FaceTrackingLibrary.FindFace(m_WebCamTexture);
            if (faceDetected != m_FaceDetected)
            {
                m_FaceDetected = faceDetected;
                OnFaceDetected.Invoke(faceDetected);
            }
        }
    }
}
