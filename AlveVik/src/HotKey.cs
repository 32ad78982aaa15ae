/// <summary>
/// Represents an immutable pair of integers used to call RegisterHotKey in
/// NativeHelpers. Modifier and Key correspond to the parameters that go in 
/// respectively. See http://msdn.microsoft.com/en-us/library/windows/desktop/ms646309.aspx 
/// for more information about the parameters.
/// </summary>
/// <remarks>
/// This is defined here because it gets passed between the Client and Launcher processes.
/// </remarks>
namespace AlveVik
{
    public class HotKey
    {
        public uint Modifier { get; }
        public uint Key { get; }

        public HotKey(uint modifier, uint key)
        {
            Modifier = modifier;
            Key = key;
        }

        public bool IsHotKey(uint modifier, uint key)
        {
            return Modifier == modifier && Key == key;
        }
    }
}
