/*
 * HTTP verbs a Graph request may use; Get is value 0.
 */
namespace AlveVik
{
    public enum GraphRequestMethod
    {
        Get,
        Post
    }
}
