/*
 * Exposes a static, fire-and-forget Update entry point for the app.
 */
using System.Resources;
using System.Runtime.CompilerServices;

namespace Zenronor;



public static class Updater
{
    public static async void Update()
    {
    }
}
