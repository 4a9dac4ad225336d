/*
 * Keeps the Firebase Cloud Messaging token stored in the app settings. Init subscribes to token
 * changes, checks that messaging is usable, and fetches a token only if none is stored yet.
 * Failures during the check or fetch are logged, not rethrown.
 */
using Plugin.Firebase.CloudMessaging.EventArgs;
using Plugin.Firebase.CloudMessaging;
using System;
using Zenronor.BackendHandler;


namespace Zenronor.Notification
{
    public static class Firebase
    {
        public static async void Init()
        {
            CrossFirebaseCloudMessaging.Current.TokenChanged += (_, e) =>
            {
                SaveToken(e.Token);
            };
            try
            {
                await CrossFirebaseCloudMessaging.Current.CheckIfValidAsync();
                if (AppSettings.ActiveSettings.FirebaseToken == "")
                {
                    SaveToken(await CrossFirebaseCloudMessaging.Current.GetTokenAsync());
                }
            }
            catch (Exception ex)
            {
                Utils.Error("Got firebase init exception: " + ex?.ToString());
            }

        }

        /// <summary>
        /// Overwrites the stored token and saves the whole active settings object.
        /// </summary>
        public static void SaveToken(string refreshedToken)
        {

            AppSettings.ActiveSettings.FirebaseToken = refreshedToken;
            AppSettings.Save(AppSettings.ActiveSettings);
        }
    }
}
