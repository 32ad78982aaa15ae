/*
 * Callbacks a Graph request raises: parsed JSON on success, exception on failure.
 */
using System;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;

namespace AlveVik
{
    public delegate void GraphRequestSucceededEventHandler(GraphRequest sender, JObject response);
    public delegate void GraphRequestFailedEventHandler(GraphRequest sender, Exception ex);
}
