/*
 * Serializable setting structs: app-wide sign-in and startup values, and per-group message colors.
 * Because they are structs, reset and Reset change the variable they are called on and return a
 * copy, which callers must store. SetMessageColor builds a new dictionary instead of changing the
 * existing one, so copies made earlier keep their old colors.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Xml.Serialization;

namespace Zenronor
{
    [Serializable]
    public struct AppSetting
    {
        public bool AutoSignInLastUser { get; set; }
        public string LastSignedInUser { get; set; }
        public bool AutoStart { get; set; }
        public string FireBaseToken { get; set; }

        public AppSetting reset()
        {
            AutoSignInLastUser = true;
            LastSignedInUser = "";
            AutoStart = false;
            FireBaseToken = "";

            return this;
        }
    }

    [Serializable]
    public struct GroupSetting
    {
        const string DefaultUserColor = "#FF0000FF";

        public SerializableDictionary<int, string> MessageColors;
        public string GetMessageColor(User user)
        {
            // MessageColors is null in a default struct until Reset runs, and users without an
            // entry get DefaultUserColor.
            if (MessageColors.ContainsKey(user.Id)) return MessageColors[user.Id];
            return DefaultUserColor;
        }
        public void SetMessageColor(User user, string color)
        {
            MessageColors = new SerializableDictionary<int, string>(MessageColors)
            {
                [user.Id] = color
            };
        }

        public GroupSetting Reset()
        {
            MessageColors = new SerializableDictionary<int, string>();
            return this;
        }

        public override bool Equals(object other)
        {
            return other is GroupSetting && this.MessageColors == ((GroupSetting)other).MessageColors;
        }

        public override int GetHashCode()
        {
            return -1828238168 + EqualityComparer<SerializableDictionary<int, string>>.Default.GetHashCode(MessageColors);
        }
    }
}
