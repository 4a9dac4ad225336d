/*
 * A XAML-compiled page whose constructor builds the markup's elements, then hides the splash
 * screen element.
 */
using Plugin.Maui.Audio;

using System.Net.Sockets;

using Zenronor.BackendHandler;
using ZenronorBase.Controller;

namespace Zenronor;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class WebViewScreen : ContentPage
{
    public WebViewScreen()
    {
        this.InitializeComponent();
        splashscreen.IsVisible = false;

    }
}
