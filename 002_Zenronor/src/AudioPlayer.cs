/*
 * Wraps a SoundPlayer around one of five embedded sound resources. The caller picks the resource
 * by passing one of the names in the static sounds array to the constructor, then calls Play.
 */
using System.IO;
using System.Media;

namespace Zenronor
{
    public class AudioPlayer
    {
        SoundPlayer player;
        public static string[]  sounds = new string[] { "Bell", "Bubble", "Marimba", "Piano", "Whistle" };
        public AudioPlayer(string soundName)
        {
            player = new SoundPlayer(getSoundResource(soundName));
        }

        private UnmanagedMemoryStream getSoundResource(string name)
        {
            switch (name)
            {
                case "Bell": return Properties.Resources.bellsound;
                case "Bubble": return Properties.Resources.bubblesound;
                case "Marimba": return Properties.Resources.marimbasound;
                case "Piano": return Properties.Resources.pianosound;
                case "Whistle": return Properties.Resources.whistlesound;
                // Any name outside the five cases, including null, falls back to the bubble sound
                // instead of failing.
                default: return Properties.Resources.bubblesound;
            }
        }

        public void Play() { player.Play(); }
    }
}
