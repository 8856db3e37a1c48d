using ICSharpCode.SharpZipLib.Core;

namespace Scriptorium.Zip.Core
{
    /// <summary>
    /// Completed file delegate.
    /// </summary>
    /// <param name="sender">The source of the event</param>
    /// <param name="e">The event arguments.</param>
    /// <remarks>Set the <see cref="ScanEventArgs.ContinueRunning">ContinueRunning</see> property to stop processing.</remarks>
    delegate void CompletedFileHandler(object sender, ScanEventArgs e);
}
