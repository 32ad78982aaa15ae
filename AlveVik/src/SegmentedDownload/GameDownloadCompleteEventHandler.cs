/*
 * Handler signature for a finished game download, given the game's id.
 */
namespace AlveVik.SegmentedDownload
{
    public delegate void GameDownloadCompleteEventHandler(object sender, string gameId);
}
