/*
 * Drives effect loading, animator events and screenshots through the selfie's text commands and
 * compares the messages each Send returns with the expected ones. An effect bundle here is a text
 * file of scene paths, and the active scene is expected to take the first path's file name. An
 * unload is expected to make the scene named Game active again. Every load first reports that no
 * effect is on, before the new effect is announced.
 */
using System.IO;
using TortaRix.Selfie.Tools;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace TortaRix.Selfie.Tests
{
    public class EffectTests : SelfieTest
    {
        private string Load(string url)
        {
            return "TortaRixLoadSelfieEffect {\"url\":\"" + url + "\"}";
        }

        private static string Loaded(string url)
        {
            return Message("selfieEffectLoaded", "{\"url\":\"" + url + "\"}");
        }

        private string WriteBundle(string name, string scenePaths)
        {
            string path = Path.Combine(m_Folder, name);
            File.WriteAllText(path, scenePaths);
            return path;
        }

        [Fact]
        public void Effect_IsLoadedActive_ReplacedAndUnloaded_AndClosingUnloadsIt()
        {
            StartOpen();
            // Two scenes are listed, and the active scene afterwards must be Hat, the first one.
            string hat = WriteBundle("hat.bundle", "Assets/Effects/Hat.unity\nAssets/Effects/Other.unity\n");
            string glasses = WriteBundle("glasses.bundle", "Assets/Effects/Glasses.unity");

            Assert.Equal(new[] { NoEffect, Loaded("file://" + hat) }, Send(Load("file://" + hat)));
            Assert.Equal("Hat", SceneManager.GetActiveScene().name);

            Assert.Equal(new[] { NoEffect, Loaded(glasses) }, Send(Load(glasses)));
            Assert.Equal("Glasses", SceneManager.GetActiveScene().name);
            // A scene that is not loaded gives a null name, so this shows that replacing the
            // effect unloaded Hat.
            Assert.Null(SceneManager.GetSceneByName("Hat").name);

            // An empty url only unloads: the answer is NoEffect alone, and the game scene is
            // active again.
            Assert.Equal(new[] { NoEffect }, Send(Load("")));
            Assert.Equal("Game", SceneManager.GetActiveScene().name);

            Send(Load(hat));
            // Closing with an effect on unloads it before the close is reported.
            Assert.Equal(new[] { NoEffect, Closed }, Send("TortaRixCloseSelfieMode"));
            Assert.Equal("Game", SceneManager.GetActiveScene().name);
            Assert.Null(SceneManager.GetSceneByName("Hat").name);

            // Of two requests in one frame only the first loads, and a close in that frame waits
            // for it and unloads it.
            Send("TortaRixOpenSelfieMode");
            m_SelfieManager.SendMessage("TortaRixLoadSelfieEffect", "{\"url\":\"" + hat + "\"}");
            m_SelfieManager.SendMessage("TortaRixLoadSelfieEffect", "{\"url\":\"" + glasses + "\"}");
            Assert.Equal(new[] { NoEffect, Loaded(hat), NoEffect, Closed }, Send("TortaRixCloseSelfieMode"));
            Assert.Equal("Game", SceneManager.GetActiveScene().name);
            Assert.Null(SceneManager.GetSceneByName("Hat").name);
        }

        [Fact]
        public void Effect_ThatWontLoadOrHasNoScene_Fails()
        {
            StartOpen();
            Assert.Equal(new[] { NoEffect, Message("selfieEffectLoadFailed", "{\"error\":\"AssetBundle Load Failed\"}") }, Send(Load(Path.Combine(m_Folder, "missing.bundle"))));
            Assert.Equal(new[] { NoEffect, NoEffect, Message("selfieEffectLoadFailed", "{\"error\":\"No Scene Found\"}") }, Send(Load(WriteBundle("empty.bundle", ""))));
            Assert.Equal("Game", SceneManager.GetActiveScene().name);
        }

        [Fact]
        public void AnimatorEvent_InTheEffect_SendsItsName_UntilTheEffectIsUnloaded()
        {
            StartOpen();
            Send(Load(WriteBundle("hat.bundle", "Assets/Effects/Hat.unity")));
            // The object is created while Hat is the active scene, and a new GameObject joins the
            // active scene, so it belongs to the effect.
            var content = new GameObject("Wink").AddComponent<AnimatorEvent>();

            content.TriggerAnimatorEvent("wink");
            Assert.Equal(new[] { Message("wink") }, Printed());

            Send(Load(""));
            // The overloaded == makes a destroyed object equal to null, so this checks that the
            // unload destroyed the object.
            Assert.True(content == null);
            // Raising the static event by hand after the unload prints nothing, so the handler
            // went away with the effect.
            AnimatorEvent.OnAnimatorEventTriggered.Invoke("wink");
            Assert.Empty(Printed());
        }

        [Fact]
        public void ScreenShot_IsWrittenWhereAsked_OrToItsTemporaryFile()
        {
            StartOpen();
            string path = Path.Combine(m_Folder, "shot.png");

            Assert.Equal(new[] { Message("screenShotTaken", "{\"fileName\":\"" + path + "\"}") }, Send("TortaRixTakeScreenShot {\"fileName\":\"" + path + "\"}"));
            // 0x89 is the first byte of the PNG file signature.
            Assert.Equal(0x89, File.ReadAllBytes(path)[0]);

            // Without a file name, the shot goes to the persistent data folder under a name built
            // from the current frame count.
            string temporary = Path.Combine(m_Folder, "PersistentData", "selfie-screenshot-" + Time.frameCount + ".png");
            Assert.Equal(new[] { Message("screenShotTaken", "{\"fileName\":\"" + temporary + "\"}") }, Send("TortaRixTakeScreenShot {}"));
            Assert.True(File.Exists(temporary));
        }
    }
}
