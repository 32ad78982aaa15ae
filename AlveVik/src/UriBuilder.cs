/*
 * Builds a URI string by appending query parameters to a base, using "?" before the first
 * parameter and "&" afterwards. A base that already has a query starts in the "&" state. Each
 * value, but not each field name, is escaped through UriHelper.
 */
namespace AlveVik
{
    using System;
    using System.Collections.Generic;

    public class UriBuilder
    {
        private string uri;
        private bool addedQueryParameter;

        public UriBuilder(Uri baseUri) : this(baseUri.ToString())
        {
        }

        /// <summary>
        /// The base must be absolute, or the Uri constructor throws. Whether it already has a query
        /// decides the first separator.
        /// </summary>
        public UriBuilder(string baseUri)
        {
            this.uri = baseUri;
            Uri uri = new Uri(this.uri, UriKind.Absolute);
            this.addedQueryParameter = uri.Query.Length > 0;
        }

        /// <summary>
        /// Reading this property changes state: the first read returns "?" and flips the flag. It
        /// must therefore be read exactly once per appended parameter.
        /// </summary>
        private string Separator
        {
            get
            {
                string separator;
                if (!this.addedQueryParameter)
                {
                    separator = "?";
                    this.addedQueryParameter = true;
                }
                else
                {
                    separator = "&";
                }

                return separator;
            }
        }

        /// <summary>
        /// Appends one parameter. On a base without a query, ("a", "1") followed by ("b", null)
        /// appends "?a=1&amp;b", since a null value writes only the bare field name.
        /// </summary>
        public UriBuilder SetQueryParameter(string field, string value)
        {
            this.uri += this.Separator;
            if (value == null)
            {
                this.uri += field;
            }
            else
            {
                this.uri += field + "=" + UriHelper.EscapeDataString(value);
            }

            return this;
        }

        public UriBuilder SetQueryParameters(IDictionary<string, string> fieldsAndValues)
        {
            if (fieldsAndValues == null)
            {
                return this;
            }

            foreach (var kvp in fieldsAndValues)
            {
                this.SetQueryParameter(kvp.Key, kvp.Value);
            }

            return this;
        }

        /// <summary>
        /// Each value is turned into text with ToString before escaping.
        /// </summary>
        public UriBuilder SetQueryParameters(IDictionary<string, object> fieldsAndValues)
        {
            if (fieldsAndValues == null)
            {
                return this;
            }

            foreach (var kvp in fieldsAndValues)
            {
                this.SetQueryParameter(kvp.Key, kvp.Value.ToString());
            }

            return this;
        }

        public override string ToString()
        {
            return this.uri;
        }

        public Uri ToUri()
        {
            return new Uri(this.uri);
        }
    }
}
