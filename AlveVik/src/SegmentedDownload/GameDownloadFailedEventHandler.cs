/*
 * Handler signature for a failed game download, given the game's id.
 */
namespace AlveVik.SegmentedDownload
{
    public delegate void GameDownloadFailedEventHandler(object sender, string gameId);
}
