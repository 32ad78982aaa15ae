// Stand-in for the CefSharp browser library (embedded Chromium): the repository of objects bound
// to the page's JavaScript. It keeps them by name; GetBoundObject asks for one as a page would.
using System;
using System.Collections.Generic;

namespace CefSharp
{
    public class JavascriptObjectRepository : IJavascriptObjectRepository
    {
        private readonly Dictionary<string, object> objects = new Dictionary<string, object>();

        public event EventHandler<JavascriptBindingEventArgs> ResolveObject;

        public void Register(string name, object objectToBind, bool isAsync, BindingOptions options = null)
        {
            lock (objects)
            {
                objects[name] = objectToBind;
            }
        }

        public bool IsBound(string name)
        {
            lock (objects)
            {
                return objects.ContainsKey(name);
            }
        }

        /// <summary>
        /// What the page gets when it binds <paramref name="name"/>: the registered object, or, for an
        /// unknown name, whatever the ResolveObject handlers register (null if none do).
        /// </summary>
        public object GetBoundObject(string name)
        {
            if (!IsBound(name))
            {
                ResolveObject?.Invoke(this, new JavascriptBindingEventArgs(this, name));
            }
            lock (objects)
            {
                object bound;
                return objects.TryGetValue(name, out bound) ? bound : null;
            }
        }
    }
}
