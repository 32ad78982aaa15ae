/*
 * Signature for handlers that receive game download progress reports.
 */
namespace AlveVik
{
    public delegate void GameDownloadProgressEventHandler(object sender, GameDownloadProgressEventArgs e);
}
