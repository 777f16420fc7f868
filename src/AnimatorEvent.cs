using System;
using UnityEngine;
using UnityEngine.Events;

namespace TortaRix.Selfie.Tools
{
    // Effect content puts this beside its animators; their animation events call
    // TriggerAnimatorEvent with an event name, which SelfieManager passes on to the app.
    public class AnimatorEvent : MonoBehaviour
    {
        // Unity 2017 serializes only concrete event types.
        [Serializable]
        public class AnimatorEventTriggeredEvent : UnityEvent<string>
        {
        }

        public static AnimatorEventTriggeredEvent OnAnimatorEventTriggered = new AnimatorEventTriggeredEvent();

        public void TriggerAnimatorEvent(string eventName)
        {
            OnAnimatorEventTriggered.Invoke(eventName);
        }
    }
}
