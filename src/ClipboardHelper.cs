using System;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Windows.ApplicationModel;
using Windows.ApplicationModel.DataTransfer;


namespace Scriptorium {
  // Class for copying data to the clipboard.

  internal sealed class ClipboardHelper {
    public static string BookBazaarReaderAppLink { get { return "http://apps.microsoft.com/webpdp/app/book-bazaar-reader/"
                                                                + "00000000-0000-0000-0000-000000000000"; } }
    // Copy data (in both plain text and HTML format) to the clipboard.

    public static void CopyToClipboard([In] string text, [In] string html) {
      HtmlBridge.InStr(ref text, ref html);

      // The message is shown after the try/catch, so the dialog call runs outside the exception
      // handler and a failure inside it is not counted as a copy error.
      string errorMessage = null;

      try {
        var dataPackage = new DataPackage();
        dataPackage.RequestedOperation = DataPackageOperation.Copy;
        SetDataPackage(dataPackage, text, html, null, null, false);
        Clipboard.SetContent(dataPackage);
        // Flush keeps the content on the clipboard after the app closes. If it fails, the error is
        // reported like any other copy failure.
        Clipboard.Flush();
      }
      catch (Exception ex) {
        errorMessage = ex.Message;
        AnalyticsTracker.CountError(10);
      }

      if (errorMessage != null) {
        HtmlBridge.ShowOkMessage("application_copyError", errorMessage);
      }
    }


    // Set data package with given text, html, title, and description. If addSignature is true, add a signature with
    // the app version number and Book Bazaar Reader store link.

    public static void SetDataPackage([In] DataPackage dataPackage, [In] string text, [In] string html,
                                      [In] string title, [In] string description, [In] bool addSignature) {
      HtmlBridge.InStr(ref text, ref html, ref title, ref description);

      dataPackage.Properties.ApplicationName = "Book Bazaar Reader";

      if (!string.IsNullOrEmpty(title)) {
        dataPackage.Properties.Title = title;
      }

      if (!string.IsNullOrEmpty(description)) {
        dataPackage.Properties.Description = description;
      }

      // Empty or null text adds no text format at all, so a package can carry HTML only.
      if (!string.IsNullOrEmpty(text)) {
        if (addSignature) {
          text += GetAppSignaturePlainText();
        }
        // Turns lone LF into CRLF and leaves existing CRLF as it is, so "a\nb\r\nc" becomes
        // "a\r\nb\r\nc". The signature is appended first so its line breaks get normalized too.
        text = Regex.Replace(text, @"\r?\n", "\r\n"); // Required for Clipboard.SetText().
        dataPackage.SetText(text);
      }

      if (!string.IsNullOrEmpty(html)) {
        if (addSignature) {
          html += GetAppSignatureHtml();
        }
        // The fragment is wrapped in the clipboard HTML format headers, so the signature must
        // already be appended by this point or it falls outside the wrapped fragment.
        html = HtmlFormatHelper.CreateHtmlFormat(html);
        dataPackage.SetHtmlFormat(html);
      }
    }


    // Return the app version number, in either "Major.Minor" or "Major.Minor.Build.Revision" form.

    private static string GetAppVersion(bool shortForm) {
      // Throws when the app runs without package identity, so version lookup is only valid in a
      // packaged app.
      PackageVersion appVersion = Package.Current.Id.Version;

      string version = $"{appVersion.Major}.{appVersion.Minor}";

      if (!shortForm) {
        version += $".{appVersion.Build}.{appVersion.Revision}";
      }

      return version;
    }


    // Return an HTML app signature.

    private static string GetAppSignatureHtml() {
      // The store link is used for both the href and the visible text.
      return $"<br /><div><i>Created in BookBazaarReader {GetAppVersion(true)}</i></div>"
             + $"<div><a href=\"{BookBazaarReaderAppLink}\">{BookBazaarReaderAppLink}</a></div>";
    }


    // Return a plain-text app signature.

    private static string GetAppSignaturePlainText() {
      return "\n\nCreated in BookBazaarReader " + GetAppVersion(true) + "\n" + BookBazaarReaderAppLink + "\n";
    }
  }
}
