using System;

namespace AlveVik
{
    /// <summary>
    /// A common interface shared by UnityGameLauncher and GenericGameLauncher
    /// </summary>
    public interface IGameLauncher
    {
        /// <summary>
        /// The gamepanel requests resizing
        /// </summary>
        event EventHandler ResizePanel;

        /// <summary>
        /// Fires when the game process has exited, regardless of whether the process is a child of Gameroom or not
        /// </summary>
        event EventHandler<GameExitedEventArgs> GameExited;

        /// <summary>
        /// Fired when the HWND changes for a game that we just started
        /// </summary>
        event EventHandler<HwndChangedEventArgs> HwndChanged;

        /// <summary>
        /// Fired when a new game process has been created
        /// </summary>
        event EventHandler<GameProcessCreatedEventArgs> GameProcessCreated;

        /// <summary>
        /// Initializes the game launcher.
        /// </summary>
        /// <param name="mainForm">The main form.</param>
        /// <param name="gamePanelHandle">The game panel handle.</param>
        /// <param name="fileExecutablePath">The file executable path.</param>
        /// <param name="arguments">The launch arguments.</param>
        bool InitializeGame(MainForm mainForm, IntPtr gamePanelHandle, string fileExecutablePath, string arguments);
    }
}
