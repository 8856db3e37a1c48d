using System;
using ICSharpCode.SharpZipLib.Core;

namespace Scriptorium.Zip.Core
{
    /// <summary>
    /// Delegate invoked when a directory failure is encountered.
    /// </summary>
    /// <param name="sender">The source of the event</param>
    /// <param name="e">The event arguments.</param>
    delegate void DirectoryFailureHandler(object sender, ScanFailureEventArgs e);
}
