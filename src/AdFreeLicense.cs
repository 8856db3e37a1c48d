/*
 * Works out whether the app runs ad-free and handles buying the upgrade, reading store listings,
 * writing diagnostics and accepting tickets. GetLicenseInformation asks GetProductLicense about
 * the lifetime and the subscription products, compares each store license with the expiration
 * saved in AppSettings, and stores the result in the shared static isAdFree flag. A saved user
 * ticket can also turn that flag on. BuyAdFreeExperience and HandleFeedback change the license
 * state, then call GetLicenseInformation again and refresh the ad view through HtmlBridge.
 */
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Storage;
using Windows.ApplicationModel;
using Windows.Foundation;
using Windows.Foundation.Collections;
using Windows.ApplicationModel.Store;
using static Scriptorium.TaskExtensions;

namespace Scriptorium
    {
    // The Scriptorium licensing is handled by the AdFreeLicense class.
    public sealed class AdFreeLicense
        {
        // Ad-free today; this variable is updated once every launch.
        static bool isAdFree = true;

        // There are currently two different product IDs that may get ad-free character.
        // One is a subscription (renewable setting), the other is a permanent upgrade.
        const string adFreeExperience365days = "AdFreeExperience365days";
        const string adFreeExperienceForever = "AdFreeExperience";

        // There is also the possibility that a user may enter a ticket via
        // our web page and have the app accept it.
        const string ticketProperty = "\"dump2\": \"";
        // This is actually not a valid JSON notation. There are quotation marks
        // around dump2 as well; however, since this is just a marker for the simple
        // feedback parser, this is okay. We don't want to include the entire
        // string with the right characters so that the parser does not get confused
        // and skip the string.

        public static bool IsAdFree
            {
            get
                {
                return isAdFree;
                }
            }


        /// PRODUCT IDS ///
        // Two current product ids are product id subscription renewal
        // and product id permanent purchase.
        // This allows us to have sale for the subscription rather than the permanent.
        public static string AdFreeExperience365days
            {
            get
                {
                return adFreeExperience365days;
                }
            }


        public static string AdFreeExperienceForever
            {
            get
                {
                return adFreeExperienceForever;
                }
            }

        /// <summary>
        /// Returns whether one product counts as ad-free. Along the way it reports
        /// store-versus-local mismatches to analytics and keeps the saved expiration in AppSettings
        /// in step with the store.
        /// </summary>
        private static bool GetProductLicense(LicenseInformation licenseInformation, string productId, bool reportInconsistencies)
            {
            ProductLicense productLicense;

            // The product is ad-free only if the store has a license for it and that license's
            // expiration is still in the future. When no license exists, productLicense stays
            // null.
            bool isAdFree = (licenseInformation.ProductLicenses.TryGetValue(productId, out productLicense)
                && (productLicense.ExpirationDate > DateTime.Now));

            DateTime licenseExpirationLocal = AppSettings.Application_getLicenseExpiration(productId);
            // Mismatch reporting is on only when the caller asks for it. A mismatch means the
            // store verdict differs from whether the saved local expiration is still in the
            // future.
            if (reportInconsistencies && isAdFree != (DateTime.Now < licenseExpirationLocal))
                {
                if (isAdFree)
                    AnalyticsTracker.CountPurchaseErrorMsProlongsPurchase();
                else
                    AnalyticsTracker.CountPurchaseErrorMsLostPurchase();
                }

            if (productLicense != null)
                {
                // Counts a separate error whenever the store's IsActive flag disagrees with its
                // own expiration date.
                if (productLicense.IsActive != (DateTime.Now < productLicense.ExpirationDate))
                    AnalyticsTracker.CountPurchaseErrorMsExpirationDifferent();

                // Three cases against the saved expiration. If the store date is later, it is
                // saved. If it is equal and already past, the user is warned once. If it is
                // earlier, the product is treated as ad-free. For example, store 1 May against
                // saved 1 June saves nothing, still returns true and counts a shortened
                // expiration.
                if (productLicense.ExpirationDate.LocalDateTime > licenseExpirationLocal)
                    AppSettings.Application_setLicenseExpiration(productId, productLicense.ExpirationDate.LocalDateTime);
                else if (productLicense.ExpirationDate.LocalDateTime == licenseExpirationLocal)
                    {
                    // The warning flag is per product, so the expiry message is shown only once
                    // until a successful purchase clears the flag.
                    if (DateTime.Now > licenseExpirationLocal
                        && AppSettings.Application_getLicenseWarning(productId) == false
                        )
                        {
                        AppSettings.Application_setLicenseWarning(productId, true);
                        // Shows the message after a 10-second delay without waiting for it, so the
                        // caller returns at once.
                        Task.Delay(10000).ContinueWith (_ =>
                            {
                            HtmlBridge.ShowOkMessage("application_purchaseExpired");
                            }).Forget();
                        }
                    }
                else
                    {
                    isAdFree = true;
                    AnalyticsTracker.CountPurchaseErrorMsShortensExpiration();
                    }
                }

            return isAdFree;
            }

        /// <summary>
        /// Recomputes the static isAdFree flag from both products and the user ticket. When
        /// reportInconsistencies is false, analytics calls for mismatches and ticket use are
        /// skipped.
        /// </summary>
        public static void GetLicenseInformation(bool reportInconsistencies)
        {
            try
                {
                LicenseInformation licenseInformation = CurrentApp.LicenseInformation;
                // Both products are always evaluated, with no short-circuit, so each one's saved
                // expiration and warnings are updated.
                bool lifetimeAdFree = GetProductLicense(licenseInformation, adFreeExperienceForever, reportInconsistencies);
                bool subscriptionAdFree = GetProductLicense(licenseInformation, adFreeExperience365days, reportInconsistencies);
                isAdFree = lifetimeAdFree || subscriptionAdFree;
                // A ticket grants ad-free use only when no store license does, and only if the
                // saved ticket equals the value BookFileHelper.GetString gives for the user and
                // the lifetime product ID.
                if (isAdFree == false && AppSettings.Application_userTicket == BookFileHelper.GetString(AppSettings.Application_user, adFreeExperienceForever))
                    {
                    isAdFree = true;
                    if (reportInconsistencies) AnalyticsTracker.CountTicketApplied(AppSettings.Application_user);
                    }
                }
            catch (Exception)
                {
                // Any failure while reading license data counts error 164 and leaves the app
                // ad-free.
                AnalyticsTracker.CountError(164);
                isAdFree = true;
                }
            }



        /// PURCHASING ROUTINES ///
        // Two current product ids are product id subscription renewal
        // and product id permanent purchase.
        // This allows us to have sale for the subscription rather than the permanent.
        public static IAsyncAction BuyAdFreeExperience(string productId)
            {
            // Wraps the private Task as a Windows Runtime IAsyncAction. The cancellation token is
            // not passed on.
            return AsyncInfo.Run((ct) =>
                {
                return BuyAdFreeExperiencePrivate(productId);
                });
            }


        private static async Task BuyAdFreeExperiencePrivate(string productId)
            {
            // Does nothing if the app is already ad-free, so no store purchase request is made.
            if (IsAdFree)
                return;

            try
                {
                AnalyticsTracker.CountPurchaseStarted();
                var result = await CurrentApp.RequestProductPurchaseAsync(productId);
                if (result.Status == ProductPurchaseStatus.Succeeded)
                    {
                    AnalyticsTracker.CountPurchaseCompleted();
                    // Clears the expiry warning so that this product can warn again when the new
                    // license ends.
                    AppSettings.Application_setLicenseWarning(productId, false);
                    // Reloads licenses before refreshing the ad view, so that SetAdViewer sees the
                    // new isAdFree value.
                    GetLicenseInformation(false);
                    HtmlBridge.SetAdViewer();
                    HtmlBridge.ShowOkMessage("application_purchaseGreeting");
                    }
                else
                    {
                    AnalyticsTracker.CountPurchaseCancelled();
                    HtmlBridge.ShowOkMessage("application_purchaseFailed");
                    }
                }
            catch (Exception)
                {
                AnalyticsTracker.CountPurchaseFailed();
                // After an exception the licenses are still reloaded, in case the purchase went
                // through before the failure.
                GetLicenseInformation(false);
                HtmlBridge.ShowOkMessage("application_purchaseFailed");
                }
            }


        public static IAsyncOperation<ListingInformation> LoadListingInformationAsync()
            {
            // Exposes the private Task as an IAsyncOperation for Windows Runtime callers. The
            // result can be null.
            return AsyncInfo.Run<ListingInformation>((ct) =>
                {
                return LoadListingInformationAsyncPrivate();
                });
            }


        private static async Task<ListingInformation> LoadListingInformationAsyncPrivate()
            {
            try
                {
                // Any exception, such as being offline, becomes a null result instead of an error.
                return await CurrentApp.LoadListingInformationAsync();
                }
            catch (Exception)
                {
                // If internet is not available, we can't sell the upgrade,
                // so no listing information is returned.
                return null;
                }
            }


        //
        // Diagnostics
        //

        private static void PrintProductLicense(StringBuilder diagnostics, LicenseInformation licenseInformation, string productId)
            {
            // Writes nothing when the store has no license for this product.
            ProductLicense productLicense;
            licenseInformation.ProductLicenses.TryGetValue(productId, out productLicense);
            if (productLicense != null)
                {
                diagnostics.AppendLine("\"license\": { ");
                diagnostics.AppendLine("    \"productId\": \"" + productLicense.ProductId + "\",");
                diagnostics.AppendLine("    \"isActive\": \"" + productLicense.IsActive.ToString() + "\",");
                diagnostics.AppendLine("    \"isConsumable\": \"" + productLicense.IsConsumable.ToString() + "\",");
                diagnostics.AppendLine("    \"expirationDate\": \"" + productLicense.ExpirationDate + "\"");
                diagnostics.AppendLine("},");
                }
            }

        private static void PrintSettings(StringBuilder diagnostics, string settingsName, IPropertySet settings)
            {
            diagnostics.AppendLine("\"" + settingsName + "\": {");
            // Writes one name/value line per setting. Values are turned into text with ToString,
            // and there are no commas between groups beyond the trailing ones written.
            foreach (KeyValuePair<string, object> setting in settings)
                {
                diagnostics.AppendLine("    \"name\": \"" + setting.Key + "\", " +
                    "\"value\": \"" + setting.Value.ToString() + "\",");
                }
            diagnostics.AppendLine("},");
            }

        /// <summary>
        /// Builds a JSON-like diagnostics text, copies it to the clipboard, saves it as
        /// Diagnostics.txt in the library folder and tells the user where it is.
        /// </summary>
        public static void GetGeneralSettingsDiagnostics(CardTree2 cardTree, StorageFolder libraryFolder)
            {
            StringBuilder diagnostics = new StringBuilder();
            try
                {
                diagnostics.AppendLine("Debugging Diagnostics: please send this text to contact@scriptorium.example if requested.\n\n{");

                LicenseInformation licenseInformation = CurrentApp.LicenseInformation;

                string generatedUser = AppSettings.Application_user;

                diagnostics.AppendLine("\"user\": \"" + generatedUser + "\",");
                PrintProductLicense(diagnostics, licenseInformation, adFreeExperienceForever);
                PrintProductLicense(diagnostics, licenseInformation, adFreeExperience365days);

                // Each derived user value is wrapped between fixed hex-looking text.
                diagnostics.AppendLine("\"dump1\": \"8524" + BookFileHelper.GetString(generatedUser, adFreeExperience365days) + "739c\",");
                diagnostics.AppendLine("\"dump2\": \"19f4" + BookFileHelper.GetString(generatedUser, adFreeExperienceForever) + "4a30\",");
                diagnostics.AppendLine("\"library\": \"" + libraryFolder.Path + "\",");
                PrintSettings(diagnostics, "dumpL", ApplicationData.Current.LocalSettings.Values);
                PrintSettings(diagnostics, "dumpR", ApplicationData.Current.RoamingSettings.Values);
                diagnostics.AppendLine("\"count\": \"" + cardTree.GetDataItemsCount() + "\",");
                diagnostics.AppendLine("\"deviceId\": \"" + AppSettings.Application_deviceId + "\"");
                diagnostics.AppendLine("}");
                }
            catch (Exception) { /* don't worry if we cannot get this information */ }

            ClipboardHelper.CopyToClipboard(diagnostics.ToString(), null);

            string fileName = "Diagnostics.txt";
            // ReplaceExisting overwrites any earlier Diagnostics.txt. The write runs in a
            // continuation that is not awaited, so the message below may appear before the file is
            // written.
            libraryFolder.CreateFileAsync(fileName, CreationCollisionOption.ReplaceExisting).AsTask().
                ContinueWith(file =>
                    {
                    var forget0 = FileIO.WriteTextAsync(file.Result, diagnostics.ToString()); forget0.Forget();
                    });
            HtmlBridge.ShowOkMessage("application_debug", libraryFolder.Path + "\\" + fileName);
            }


        //
        // Ticket
        //

        public static string TicketProperty
            {
            // Exposes the marker that HandleFeedback looks for in feedback text.
            get { return ticketProperty; }
            }


        /// <summary>
        /// Returns true and unlocks ad-free use when the feedback contains the marker followed by
        /// this user's expected ticket and a closing quote.
        /// </summary>
        public static bool HandleFeedback(string feedback)
            {
            // Lets HtmlBridge.InStr rewrite the feedback in place before the search.
            HtmlBridge.InStr(ref feedback);
            // The expected ticket is the same value that GetLicenseInformation compares against
            // the saved ticket.
            string ticket = BookFileHelper.GetString(AppSettings.Application_user, adFreeExperienceForever);
            int index = feedback.IndexOf(ticketProperty);
            // The marker is 10 characters long. For example, with the marker at index 5 and an
            // 8-character ticket, the ticket must fill positions 15 to 22, a quote must sit at 23,
            // and the feedback must be longer than 23 characters. A marker at index 0 is not
            // accepted, because the check requires index > 0.
            if (index > 0 && index + ticketProperty.Length + ticket.Length < feedback.Length &&
                feedback[index + ticketProperty.Length + ticket.Length] == '\"' &&
                feedback.Substring(index + ticketProperty.Length, ticket.Length) == ticket)
                {
                // Share ticket now!
                AppSettings.Application_userTicket = ticket;
                // Saving the ticket first means this reload picks it up and turns on ad-free use
                // before the ad view is refreshed.
                GetLicenseInformation(false);
                HtmlBridge.SetAdViewer();
                return true;
                }
            return false;
            }
        }
    }
