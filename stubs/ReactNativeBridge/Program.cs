// Stand-in for the host: the React Native app with its bridge and social core, and the game's player
// loop. It does the host's part and no more: it starts SelfieManager as the bridge would, passes each
// line of standard input to it as a bridge message, and prints each answer as one JSON line.
using System;
using System.Collections.Generic;
using System.Text.Json;
using FaceTracking;
using TortaRix.Selfie.Integration;
using TortaRix.Selfie.Settings;
using UnityEngine;
using UnityEngine.Rendering;

namespace TortaRix
{
    // Stand-in for the social core, which SelfieManager asks by reflection whether it may freeze the game.
    public static class SocialCore
    {
        public static bool pauseEngineAutomatically { get; set; } = true;
    }
}

namespace ReactNativeBridge
{
    // The bridge's component beside SelfieManager: it forwards each message to the app.
    public class Bridge : MonoBehaviour
    {
        private void TortaRixSendMessage(Dictionary<string, object> message)
        {
            Console.WriteLine(JsonSerializer.Serialize(message));
        }
    }

    public static class Program
    {
        // Lines: "face on" or "face off" put a face in front of the camera or take it away; any
        // other line is "<MessageName> [data]".
        public static void Main(string[] args)
        {
            GameObject selfieManager = Start(args);
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                Handle(selfieManager, line);
            }
        }

        // Options: --platform, --graphics, --memory, --cores, --front-camera true|false, and
        // --manifest-url, which plays the game's SelfieSettings asset.
        public static GameObject Start(string[] args)
        {
            EngineStandIn.Reset();
            FaceTrackingLibrary.faceInFrontOfCamera = false;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                string value = args[i + 1];
                switch (args[i])
                {
                    case "--platform": EngineStandIn.platform = Enum.Parse<RuntimePlatform>(value); break;
                    case "--graphics": EngineStandIn.graphicsDeviceType = Enum.Parse<GraphicsDeviceType>(value); break;
                    case "--memory": EngineStandIn.systemMemorySize = int.Parse(value); break;
                    case "--cores": EngineStandIn.processorCount = int.Parse(value); break;
                    case "--front-camera": EngineStandIn.hasFrontCamera = bool.Parse(value); break;
                    case "--manifest-url": EngineStandIn.AddResource("SelfieSettings", new SelfieSettings { customManifestURL = value }); break;
                    default: throw new ArgumentException("Unknown option " + args[i]);
                }
            }

            // The bridge comes first, as SelfieManager reports its support as soon as it wakes.
            var selfieManager = new GameObject("SelfieManager");
            selfieManager.AddComponent<Bridge>();
            selfieManager.AddComponent<SelfieManager>();
            Play();
            return selfieManager;
        }

        public static void Handle(GameObject selfieManager, string line)
        {
            if ((line == "face on") || (line == "face off"))
            {
                FaceTrackingLibrary.faceInFrontOfCamera = (line == "face on");
            }
            else
            {
                int space = line.IndexOf(' ');
                selfieManager.SendMessage((space < 0) ? line : line.Substring(0, space), (space < 0) ? null : line.Substring(space + 1));
            }
            Play();
        }

        // At least one frame, then frames until no coroutine is left, so every answer is printed
        // before the next line is read.
        private static void Play()
        {
            do
            {
                EngineStandIn.PlayFrame();
            }
            while (EngineStandIn.coroutineCount > 0);
        }
    }
}
