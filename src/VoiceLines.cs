using MwSkinAdditions;
using UnityEngine;

namespace MioHuntress
{
    public static class VoiceLines
    {
        /// <summary>
        /// Each event plays the Wwise event "Play_MioHuntress_" followed by the event's name, on
        /// the body it happened to.
        /// </summary>
        public static void Init(EventSub eventSub)
        {
            eventSub.TakeDamage += (body, damageReport) => Play(body, "TakeDamage");
            eventSub.Death += body => Play(body, "Death");
            eventSub.ShrineFailure += body => Play(body, "ShrineFailure");
            eventSub.LevelUp += body => Play(body, "LevelUp");
            eventSub.MithrixDefeat += body => Play(body, "MithrixDefeat");
            eventSub.HoldoutZoneCharged += body => Play(body, "HoldoutZoneCharged");
            eventSub.GetItem += (body, itemIndex) => Play(body, "GetItem");
        }

        private static void Play(GameObject body, string eventName)
        {
            AkSoundEngine.PostEvent("Play_MioHuntress_" + eventName, body);
        }
    }
}
