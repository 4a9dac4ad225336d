using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Zenronor
{
    /// <summary>
    /// One friend or group in the ChatList: the name, bold while unread, on a highlight while active.
    /// </summary>
    public partial class ChatObjectListEntryControl : UserControl
    {
        public ChatObject chatObject;

        public ChatObjectListEntryControl(ChatObject chatObject, bool active)
        {
            InitializeComponent();
            this.chatObject = chatObject;
            NameBlock.Text = chatObject.Name;
            if (chatObject is User user)
                NameBlock.Foreground = GetBrush(user);
            SetActive(active);
            UpdateRead();
        }

        /// <summary>
        /// Online users are shown in green, offline users in gray.
        /// </summary>
        public static Brush GetBrush(User user)
        {
            return user.Status == User.UserStatus.ONLINE ? Brushes.Green : Brushes.Gray;
        }

        public void SetActive(bool active)
        {
            // Transparent rather than none, so a click anywhere on the row hits the entry.
            Background = active ? Brushes.LightBlue : Brushes.Transparent;
        }

        /// <summary>
        /// A chat is unread while it holds a message above its read marker.
        /// </summary>
        public void UpdateRead()
        {
            NameBlock.FontWeight = chatObject.MaxMsgId > chatObject.MaxReadMsgId ? FontWeights.Bold : FontWeights.Normal;
        }
    }
}
