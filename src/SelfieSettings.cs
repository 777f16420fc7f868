using UnityEngine;

namespace TortaRix.Selfie.Settings
{
    // A game that wants its own manifest URL puts a SelfieSettings asset in a Resources folder.
    // None ships with the module, as SelfieManager handles its absence.
    public class SelfieSettings : ScriptableObject
    {
        public string customManifestURL;
    }
}
