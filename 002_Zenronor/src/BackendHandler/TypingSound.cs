/*
 * Plays one of ten preloaded typing sounds at random, using one player per sound that is created
 * once on first use of the class.
 */
using Microsoft.Maui.Controls;
using Plugin.Maui.Audio;
using Zenronor.Properties;
using System;
using System.Linq;

namespace Zenronor.BackendHandler;

public class TypingSound
{
    private static System.IO.UnmanagedMemoryStream[] sounds =
    [
        Resources.typing1,
        Resources.typing2,
        Resources.typing3,
        Resources.typing4,
        Resources.typing5,
        Resources.typing6,
        Resources.typing7,
        Resources.typing8,
        Resources.typing9,
        Resources.typing10
    ];

    private static IAudioPlayer[] player = sounds.Select(s => AudioManager.Current.CreatePlayer(s)).ToArray();

    public static void PlayRandom()
    {
        player[new Random().Next(0, sounds.Length)].Play();
    }
}
