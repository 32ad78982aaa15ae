// Stand-in for the CefSharp browser library (embedded Chromium): CefSharp.Structs.
namespace CefSharp.Structs
{
    public struct Size
    {
        public Size(int width, int height)
        {
            Width = width;
            Height = height;
        }

        public int Width { get; }
        public int Height { get; }
    }
}
