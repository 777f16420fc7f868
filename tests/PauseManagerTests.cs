using TortaRix.Selfie.Integration;
using UnityEngine;
using Xunit;

namespace TortaRix.Selfie.Tests
{
    // The pause manager's public calls, as the game itself makes them.
    public class PauseManagerTests : SelfieTest
    {
        private void PlayFrames(int count)
        {
            for (int i = 0; i < count; i++)
            {
                EngineStandIn.PlayFrame();
            }
        }

        [Fact]
        public void Resume_FollowsTheRestoreRules()
        {
            Start();
            var hidden = new GameObject("Hidden");
            hidden.SetActive(false);
            var root = new GameObject("Level");
            var particles = root.AddComponent<ParticleSystem>();
            particles.SetParticles(new ParticleSystem.Particle[2], 2);
            var audio = root.AddComponent<AudioSource>();
            audio.playOnAwake = true;
            var animator = root.AddComponent<Animator>();
            animator.SetBool("running", true);
            SelfiePauseManager.restoreAnimators = false;
            RenderSettings.fog = false;
            Application.targetFrameRate = 60;

            SelfiePauseManager.PauseGame(m_SelfieManager);
            Assert.True(SelfiePauseManager.isPaused);
            Assert.True(m_SelfieManager.activeSelf);
            // A second pause keeps the game's own settings, not the selfie's.
            SelfiePauseManager.PauseGame(m_SelfieManager);
            // Reactivation starts a play-on-awake source; one that wasn't playing is stopped again.
            audio.Play();
            animator.SetBool("running", false);
            RenderSettings.fog = true;
            SelfiePauseManager.ResumeGame();

            Assert.False(SelfiePauseManager.isPaused);
            Assert.False(hidden.activeSelf);
            Assert.False(particles.isPlaying);
            Assert.Equal(2, particles.particleCount);
            Assert.False(audio.isPlaying);
            Assert.False(animator.GetBool("running"));
            Assert.True(RenderSettings.fog);
            Assert.Equal(60, Application.targetFrameRate);
        }

        [Fact]
        public void ListenerFadesIn_AfterResume_AndPausingAgainCompletesTheFade()
        {
            Start();
            AudioListener.volume = 0.8f;
            SelfiePauseManager.PauseGame(m_SelfieManager);
            SelfiePauseManager.ResumeGame();
            Assert.Equal(0f, AudioListener.volume);

            // Half a second of silence, then a rise over a second: at 60 frames a second, half way
            // is 60 frames in.
            PlayFrames(60);
            Assert.InRange(AudioListener.volume, 0.3f, 0.5f);

            SelfiePauseManager.PauseGame(m_SelfieManager);
            Assert.Equal(0.8f, AudioListener.volume);
            SelfiePauseManager.ResumeGame();
            PlayFrames(100);
            Assert.Equal(0.8f, AudioListener.volume);
            Assert.Equal(0, EngineStandIn.coroutineCount);

            // A game that was paused at time scale zero gets its sound back too.
            Time.timeScale = 0f;
            SelfiePauseManager.PauseGame(m_SelfieManager);
            SelfiePauseManager.ResumeGame();
            PlayFrames(100);
            Assert.Equal(0.8f, AudioListener.volume);
        }
    }
}
