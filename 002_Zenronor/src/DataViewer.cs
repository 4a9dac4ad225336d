/*
 * Hands a local file to an installed app that can view it. The path becomes a content URI through
 * the app's file provider and gets a MIME type guessed from its extension. A view intent is then
 * sent from the main thread, and a short toast shows if no app accepts it.
 */
using Android.Content;
using Android.Provider;
using Android.Webkit;
using Android.Widget;
using AndroidX.Core.Content;
using Java.IO;

namespace Zenronor;

public class DataViewer
{
    public static void ShowPhoto(string FileName)
    {
        var file = new Java.IO.File(FileName);
        
        MauiUtils.RunOnMainThread(() =>
        {
            var uri = FileProvider.GetUriForFile(Platform.AppContext.ApplicationContext,
                Platform.AppContext.ApplicationContext.PackageName + ".fileprovider", file);
            
            Intent intent = new Intent();
            intent.SetAction(Android.Content.Intent.ActionView);
            MimeTypeMap? myMime = MimeTypeMap.Singleton;
            // The extension is lowercased before lookup, so "PHOTO.JPG" resolves like "photo.jpg".
            string? mimeType = myMime?.GetMimeTypeFromExtension(MimeTypeMap.GetFileExtensionFromUrl(uri.ToString())?.ToLower());
            
            intent.SetDataAndType(uri, mimeType);
            // GrantReadUriPermission lets the receiving app read this content URI.
            intent.SetFlags(ActivityFlags.GrantReadUriPermission | ActivityFlags.NewDocument | ActivityFlags.NewTask);
            try
            {
                (Platform.CurrentActivity).StartActivity(intent);
            }
            catch (System.Exception)
            {
                Toast.MakeText(Platform.AppContext, "No Application Available to View this file", ToastLength.Short)
                    ?.Show();
            }
        });
    }
}
