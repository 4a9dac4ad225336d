// Stand-in for the WpfAnimatedGif library: shows an image in an Image control (the first frame of
// an animated GIF; frames are not animated).
using System.Windows.Controls;
using System.Windows.Media;

namespace WpfAnimatedGif
{
    public static class ImageBehavior
    {
        public static void SetAnimatedSource(Image image, ImageSource source)
        {
            image.Source = source;
        }
    }
}
