using System;
using System.IO;
using ReactNativeBridge;
using TortaRix;
using TortaRix.Selfie.Integration;
using UnityEngine;
using Xunit;

// The module and the engine stand-in keep static state, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TortaRix.Selfie.Tests
{
    // Each test runs the host example in a folder of its own and reads what the bridge prints.
    public abstract class SelfieTest : IDisposable
    {
        protected readonly string m_Folder = Directory.CreateTempSubdirectory("selfie-").FullName;
        private readonly string m_PreviousFolder = Directory.GetCurrentDirectory();
        private readonly TextWriter m_PreviousOut = Console.Out;
        private readonly StringWriter m_Out = new StringWriter();
        protected GameObject m_SelfieManager;

        protected SelfieTest()
        {
            Directory.SetCurrentDirectory(m_Folder);
            Console.SetOut(m_Out);
        }

        // The pause manager keeps its fade between tests, so it is played to its end.
        public void Dispose()
        {
            SelfiePauseManager.ResumeGame();
            while (EngineStandIn.coroutineCount > 0)
            {
                EngineStandIn.PlayFrame();
            }
            SelfiePauseManager.enabled = true;
            SelfiePauseManager.restoreAnimators = true;
            SocialCore.pauseEngineAutomatically = true;
            Console.SetOut(m_PreviousOut);
            Directory.SetCurrentDirectory(m_PreviousFolder);
            Directory.Delete(m_Folder, true);
        }

        // Starts the host example and returns what it printed.
        protected string[] Start(params string[] args)
        {
            m_SelfieManager = Program.Start(args);
            return Printed();
        }

        protected string[] Send(string line)
        {
            Program.Handle(m_SelfieManager, line);
            return Printed();
        }

        protected string[] Printed()
        {
            string[] lines = m_Out.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries);
            m_Out.GetStringBuilder().Clear();
            return lines;
        }

        // Writes a manifest of that version and a package into the folder, and returns the folder.
        protected string WriteDependencies(string folder, string version = "1.0.0")
        {
            folder = Path.Combine(m_Folder, folder);
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "manifest.json"), "{\"version\": \"" + version + "\"}");
            File.WriteAllText(Path.Combine(folder, "tracker.bytes"), "tracker data");
            return folder;
        }

        protected static string Message(string msg, string data = "null")
        {
            return "{\"msg\":\"" + msg + "\",\"data\":" + data + "}";
        }

        protected static readonly string Opened = Message("selfieModeOpened");
        protected static readonly string Closed = Message("selfieModeClosed");
        protected static readonly string NoEffect = Message("selfieEffectLoaded", "{\"url\":\"\"}");
        protected static readonly string Supported = Message("selfieModeSupported", "{\"unityVersion\":\"2017.4.40f1\",\"selfieVersion\":\"1.0.0\"}");
        protected static readonly string DependenciesNeeded = Message("selfieModeDependenciesNeeded", "{\"unityVersion\":\"2017.4.40f1\",\"selfieVersion\":\"1.0.0\"}");

        protected static string FaceDetected(bool detected)
        {
            return Message("faceDetected", "{\"detected\":\"" + detected.ToString().ToLower() + "\"}");
        }

        // Starts with the dependencies installed from StreamingAssets, and opens selfie mode.
        protected void StartOpen()
        {
            WriteDependencies("StreamingAssets");
            Assert.Equal(new[] { Supported }, Start());
            Assert.Equal(new[] { Opened }, Send("TortaRixOpenSelfieMode"));
        }
    }
}
