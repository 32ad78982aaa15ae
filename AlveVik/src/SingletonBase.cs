namespace AlveVik
{
    /// <summary>
    /// Lazily creates one T for each closed type on the first read of Instance and returns that
    /// same object afterwards.
    /// </summary>
    public abstract class SingletonBase<T> where T : SingletonBase<T>, new()
    {
        private static T instance;
        public static T Instance => SingletonBase<T>.instance ?? (instance = new T());
    }
}
