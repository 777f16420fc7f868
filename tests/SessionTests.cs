/*
 * Runs whole selfie sessions through the program's entry point and its text commands. The sessions
 * cover reading commands from standard input, face reports across pause and resume, and how
 * opening freezes the running game while closing brings it back. The freezing test builds a small
 * level and changes its state while the selfie is open, as the engine or the selfie could. It then
 * expects every value from before the open on close. The last test turns off the automatic
 * pausing, and the settings must still change and return.
 */
using System;
using System.IO;
using ReactNativeBridge;
using TortaRix.Selfie.Integration;
using TortaRix.Selfie.Tools;
using UnityEngine;
using Xunit;

namespace TortaRix.Selfie.Tests
{
    public class SessionTests : SelfieTest
    {
        [Fact]
        public void StandardInput_IsReadToTheEnd_AndControlsBeforeOpenChangeNothing()
        {
            WriteDependencies("StreamingAssets");
            WriteDependencies("Effect");
            File.WriteAllText(Path.Combine(m_Folder, "Effect", "hat.bundle"), "Assets/Effects/Hat.unity");
            // Each line is one command. The pause, resume and load lines come before the open and
            // must produce no output, and the unknown first line must not stop the reading.
            Console.SetIn(new StringReader("NoSuchMessage\nTortaRixPauseSelfieMode\nTortaRixResumeSelfieMode\nTortaRixLoadSelfieEffect {\"url\":\"Effect/hat.bundle\"}\nTortaRixOpenSelfieMode\n"));

            Program.Main(new string[0]);

            // Only the support answer and the open confirmation are printed, so the early load was
            // dropped rather than kept for after the open.
            Assert.Equal(new[] { Supported, Opened }, Printed());
        }

        [Fact]
        public void Session_ReportsFaces_PausesResumesAndCloses_AndOpensAgain()
        {
            StartOpen();
            Assert.Equal(new[] { FaceDetected(true) }, Send("face on"));
            Assert.Empty(Send("TortaRixPauseSelfieMode"));
            // While paused, the lost face is not reported; resuming reports the current state,
            // which by then is off.
            Assert.Empty(Send("face off"));
            Assert.Equal(new[] { FaceDetected(false) }, Send("TortaRixResumeSelfieMode"));
            Assert.Equal(new[] { FaceDetected(true) }, Send("face on"));
            FaceTracker firstTracker = FaceTracker.instance;

            Assert.Equal(new[] { NoEffect, Closed }, Send("TortaRixCloseSelfieMode"));
            // The tracker of the first session is destroyed on close, so it compares equal to
            // null.
            Assert.True(firstTracker == null);
            Assert.Empty(UnityEngine.Object.FindObjectsOfType<Camera>());
            Assert.False(SelfiePauseManager.isPaused);

            // Reopening announces the open and then the face, which was last reported as on.
            Assert.Equal(new[] { Opened, FaceDetected(true) }, Send("TortaRixOpenSelfieMode"));
            Assert.Single(UnityEngine.Object.FindObjectsOfType<Camera>());
            Assert.Equal(new[] { NoEffect, Closed }, Send("TortaRixCloseSelfieMode"));
        }

        [Fact]
        public void OpenAndClose_FreezeTheGame_AndRestoreItAsItWas()
        {
            WriteDependencies("StreamingAssets");
            Start();
            var root = new GameObject("Level");
            var child = new GameObject("Fire");
            child.transform.parent = root.transform;
            var particles = child.AddComponent<ParticleSystem>();
            particles.SetParticles(new ParticleSystem.Particle[3], 3);
            particles.time = 1.5f;
            particles.Play();
            var animator = child.AddComponent<Animator>();
            animator.SetBool("running", true);
            animator.SetInteger("lives", 3);
            animator.SetFloat("speed", 2.5f);
            // State 42 at a quarter of its length on layer 0, which the close must bring back.
            animator.CrossFade(42, 0f, 0, 0.25f);
            var audio = root.AddComponent<AudioSource>();
            audio.time = 2f;
            audio.Play();
            RenderSettings.fog = true;
            RenderSettings.fogDensity = 0.2f;
            Application.targetFrameRate = 60;
            Time.timeScale = 0.5f;
            AudioListener.volume = 0.8f;

            Assert.Equal(new[] { Opened }, Send("TortaRixOpenSelfieMode"));
            // Opening deactivates the level root, lowers the frame rate and bone weights, turns
            // fog off and sets the time scale to 1.
            Assert.False(root.activeSelf);
            Assert.False(RenderSettings.fog);
            Assert.Equal(30, Application.targetFrameRate);
            Assert.Equal(BlendWeights.TwoBones, QualitySettings.blendWeights);
            Assert.Equal(1f, Time.timeScale);

            // What the engine loses while the objects are inactive, or what the selfie changes.
            particles.SetParticles(new ParticleSystem.Particle[0], 0);
            particles.time = 0f;
            animator.SetBool("running", false);
            animator.SetInteger("lives", 0);
            animator.SetFloat("speed", 0f);
            animator.CrossFade(7, 0f, 0, 0f);
            audio.time = 0f;
            RenderSettings.fogDensity = 0.5f;

            Assert.Equal(new[] { NoEffect, Closed }, Send("TortaRixCloseSelfieMode"));
            Assert.True(root.activeSelf);
            Assert.Equal(3, particles.particleCount);
            Assert.Equal(1.5f, particles.time);
            Assert.True(particles.isPlaying);
            Assert.True(animator.GetBool("running"));
            Assert.Equal(3, animator.GetInteger("lives"));
            Assert.Equal(2.5f, animator.GetFloat("speed"));
            // The animator state and parameters come back although they were overwritten, so they
            // were saved at open and written back at close.
            Assert.Equal(42, animator.GetCurrentAnimatorStateInfo(0).shortNameHash);
            Assert.Equal(0.25f, animator.GetCurrentAnimatorStateInfo(0).normalizedTime);
            Assert.Equal(2f, audio.time);
            Assert.True(audio.isPlaying);
            Assert.True(RenderSettings.fog);
            Assert.Equal(0.2f, RenderSettings.fogDensity);
            Assert.Equal(60, Application.targetFrameRate);
            // FourBones comes back though it was never set here, so it is the value from before
            // the open.
            Assert.Equal(BlendWeights.FourBones, QualitySettings.blendWeights);
            Assert.Equal(0.5f, Time.timeScale);
            Assert.Equal(0.8f, AudioListener.volume);
        }

        [Fact]
        public void WithoutSocialPausing_NothingIsFrozen_YetTheSettingsChangeAndComeBack()
        {
            SocialCore.pauseEngineAutomatically = false;
            WriteDependencies("StreamingAssets");
            Start();
            var root = new GameObject("Level");
            RenderSettings.fog = true;

            Send("TortaRixOpenSelfieMode");
            Assert.True(root.activeSelf);
            Assert.False(RenderSettings.fog);
            Assert.Equal(30, Application.targetFrameRate);

            Send("TortaRixCloseSelfieMode");
            Assert.True(RenderSettings.fog);
            // The frame rate was never set in this test, so the -1 it had before the open is
            // expected back.
            Assert.Equal(-1, Application.targetFrameRate);
        }
    }
}
