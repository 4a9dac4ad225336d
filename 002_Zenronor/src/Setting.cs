/*
 * Holds one user's chat preferences as an XML-serializable struct, with per-group settings keyed
 * by group id. reset fills in the defaults and returns the filled copy, which is how a fresh value
 * is built from default(Setting). Because the struct is copied on assignment, copies share the
 * same GroupSettings dictionary reference until SetGroupSetting replaces it.
 */
using System;
using System.Drawing;
using System.Security.Policy;
using System.Xml.Serialization;

namespace Zenronor
{
    [Serializable]
    public struct Setting
    {
        public int NumberOfMessagesFromHistory { get; set; }
        public string OwnColor { get; set; }
        public string OtherColor { get; set; }
        public bool PlaySound { get; set; }
        public bool FlashWindow { get; set; }
        public bool UseMessageCenter { get; set; }
        public bool ShowMessageContent { get; set; }
        public string SoundToPlay { get; set; }
        public bool ShowSecondsInTimestamp { get; set; }
        public bool ShowIncomingOutgoingSymbols { get; set; }
        public bool NotifyOnFriendOnline { get; set; }
        public string PushToTalkKey { get; set; }
        public VoiceChatRecordingType VoiceChatRecording { get; set; }
        public bool VoiceChatPushToTalkKeyHandled { get; set; }
        public bool VoiceChatOverlay { get; set; }
        public Point VoiceChatOverlayPosition { get; set; }
        public double VoiceChatActivationThreshold { get; set; }
        public Boolean AutoSendScreenshots { get; set; }
        public SerializableDictionary<int, GroupSetting> GroupSettings{ get; set; }

        public GroupSetting GetGroupSetting(Group group)
        {
            // A null dictionary is handled like a missing key, so a group with no entry gets a
            // reset GroupSetting that is stored first and then returned.
            if (GroupSettings?.ContainsKey(group.Id) != true)
            {
                if (GroupSettings == null)
                {
                    GroupSettings = new SerializableDictionary<int, GroupSetting>();
                }
                // This writes into the existing dictionary when there is one, so other copies of
                // this struct that share the reference also see the new entry.
                GroupSettings[group.Id] = default(GroupSetting).Reset();
            }

            return GroupSettings[group.Id];
        }

        public void SetGroupSetting(Group group, GroupSetting setting)
        {
            // An equal setting leaves the dictionary untouched. A group without an entry, or a
            // missing dictionary, gets one.
            if (GroupSettings?.TryGetValue(group.Id, out GroupSetting current) != true || !current.Equals(setting))
            {
                // Copies the entries into a new dictionary before the write, so other Setting
                // copies that still hold the old reference keep their previous values.
                GroupSettings = new SerializableDictionary<int, GroupSetting>(GroupSettings ?? new SerializableDictionary<int, GroupSetting>());
                GroupSettings[group.Id] = setting;
            }
        }

        [Serializable]
        public enum VoiceChatRecordingType
        {
            PushToTalk,
            VoiceActivation,
            AlwaysActive
        }

        public static string GetVoiceChatRecordingTypeName(VoiceChatRecordingType type)
        {
            switch (type)
            {
                case VoiceChatRecordingType.PushToTalk: return "Push-To-Talk";
                case VoiceChatRecordingType.VoiceActivation: return "Voice Activated";
                case VoiceChatRecordingType.AlwaysActive: return "Always Active";
                // Reached only for values cast from integers that match none of the three members.
                default: throw new System.Exception("Invalid VoiceChatRecordingType");
            }
        }

        /// <summary>
        /// Sets every property on this struct copy, including a new empty GroupSettings, and
        /// returns it. Callers must use the return value, as in default(Setting).reset().
        /// </summary>
        public Setting reset()
        {
            NumberOfMessagesFromHistory = 20;
            OwnColor = "#FFFF0000";
            OtherColor = "#FF0000FF";
            PlaySound = false;
            FlashWindow = true;
            UseMessageCenter = false;
            ShowMessageContent = false;
            SoundToPlay = "Marimba";
            ShowSecondsInTimestamp = true;
            ShowIncomingOutgoingSymbols = false;
            NotifyOnFriendOnline = false;
            PushToTalkKey = "F1";
            VoiceChatRecording = VoiceChatRecordingType.PushToTalk;
            VoiceChatPushToTalkKeyHandled = false;
            VoiceChatOverlay = false;
            VoiceChatActivationThreshold = 50;
            VoiceChatOverlayPosition = new System.Drawing.Point(0, 0);
            AutoSendScreenshots = false;
            GroupSettings = new SerializableDictionary<int, GroupSetting>();
            return this;
        }
    }

}
