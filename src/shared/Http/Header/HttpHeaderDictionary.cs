/*
 * Stores HTTP header names and values, comparing names without regard to case, so "Content-Type"
 * and "content-type" are one entry. Add replaces an existing value instead of throwing. Lookups of
 * a missing name differ: Get throws, GetString returns null and GetInt returns false.
 */
using System;
using System.Collections.Generic;

using Shared.Debug;

namespace Shared.Http.Header
{
    public class HttpHeaderDictionary
    {
        private readonly Dictionary<string, string> _headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public HttpHeaderDictionary()
        {
        }

        /// <summary>
        /// Copies the entries into this instance's own dictionary, so later Adds on either instance
        /// leave the other unchanged.
        /// </summary>
        public HttpHeaderDictionary(HttpHeaderDictionary dictionary)
        {
            foreach (var pair in dictionary.Headers)
                _headers.Add(pair.Key, pair.Value);
        }
        public Dictionary<string, string> Headers
        {
            // Returns the live dictionary, so callers can change it without going through Add.
            get { return _headers; }
        }

        public void Add(string name, string value)
        {
            var keyExists = _headers.TryGetValue(name, out var _);

            if (keyExists)
            {
                Log.Debug("We already have a key for " + name + " overwriting...");
                _headers.Remove(name);
            }

            _headers.Add(name, value);
        }

        public void Add(string name, int value)
        {
            Add(name, value.ToString());
        }

        public bool Exists(string name)
        {
            return _headers.ContainsKey(name);
        }

        public string Get(string name)
        {
            // Throws KeyNotFoundException when the name is absent.
            return _headers[name];
        }

        public bool GetInt(string name, out int intValue)
        {
            var keyExists = _headers.TryGetValue(name, out var strValue);

            if (!keyExists)
            {
                intValue = -1;
                return false;
            }

            // int.Parse means a value that is present but not numeric, such as "abc", throws a
            // FormatException instead of returning false.
            intValue = int.Parse(strValue);

            return true;
        }

        public string GetString(string name)
        {
            var keyExists = _headers.TryGetValue(name, out var strValue);

            if (!keyExists)
            {
                return null;
            }

            return strValue;
        }
    }
}
