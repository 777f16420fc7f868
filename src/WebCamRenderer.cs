using UnityEngine;

namespace TortaRix.Selfie.Tools
{
    // Sits beside the selfie camera, on the face tracker's game object, and draws the tracker's
    // camera image into that camera's output.
    public class WebCamRenderer : MonoBehaviour
    {
        private FaceTracker m_FaceTracker = null;

        private void Awake()
        {
            m_FaceTracker = GetComponent<FaceTracker>();
        }

        private void OnRenderImage(RenderTexture source, RenderTexture destination)
        {
            Graphics.Blit(m_FaceTracker.webCamTexture, destination);
        }
    }
}
