using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Callaro
{

    /// <summary>
    /// Base class for link codes.
    /// </summary>
    public abstract class LinkCode<T> where T : LinkCode<T>
    {
        public LinkCode() { }
        /// <summary>
        /// Seeds the primary key so PrimaryValue can be read; the parameterless form leaves it
        /// unset, so PrimaryValue throws until a value is added or parsed.
        /// </summary>
        public LinkCode(string value) { keyValuePairs[PrimaryKey] = value; }

        private Dictionary<string, string> keyValuePairs = new Dictionary<string, string>();
        public string PrimaryValue => keyValuePairs[PrimaryKey];

        public abstract string PrimaryKey { get; }
        /// <summary>
        /// Defaults to no optional keys, so AddValue then accepts only the primary key.
        /// </summary>
        public virtual IEnumerable<String> OptionalKeys { get { yield break; } }

        public void AddValue(string key, string value)
        {
            if (key != PrimaryKey && !OptionalKeys.Contains(key))
            {
                throw new InvalidOperationException("Unsupported key \"" + key + "\" for " + this.GetType().Name);
            }
            keyValuePairs[key] = value;
        }

        public bool TryGetValue(string key, out string value) => keyValuePairs.TryGetValue(key, out value);

        public string ToQueryString()
        {
            string qs = "";
            var parameters = keyValuePairs.ToArray();
            for (int i = 0; i < parameters.Length; i++)
            {
                if (i > 0)
                {
                    // Add further parameters using a &
                    qs += "&";
                }
                // Values are percent-escaped but keys are not; for example r="a b" plus h="x"
                // gives "r=a%20b&h=x", in the dictionary's enumeration order.
                qs += parameters[i].Key + "=" + Uri.EscapeDataString(parameters[i].Value);
            }
            return qs;
        }

        public override string ToString()
        {
            return "callaro://?" + this.ToQueryString();
        }

        public T FromUri(string url)
        {
            var uri = new Uri(url);
            return FromQueryString(uri.Query);
        }

        public T FromQueryString(string query)
        {
            // Uri.Query keeps its leading "?", so it is stripped before splitting on "&" and then
            // on "=".
            query = query.Replace("?", "");
            var pairs = query.Split('&');
            foreach (var pair in pairs)
            {
                var parts = pair.Split('=');
                string value = Uri.UnescapeDataString(parts[1]);
                // Keys stored here skip the check that AddValue makes, and a repeated key keeps
                // its last value.
                keyValuePairs[parts[0]] = value;
            }
            // An absent or empty primary value rejects the whole code.
            if (!keyValuePairs.TryGetValue(this.PrimaryKey, out var primaryValue) || string.IsNullOrEmpty(primaryValue))
            {
                throw new ArgumentException("Unable to parse link code, missing key " + this.PrimaryKey + ".");
            }
            else
            {
                return this as T;
            }
        }
    }

    public class ModelData : LinkCode<ModelData>
    {
        public ModelData() { }
        public ModelData(string modelId) : base(modelId) { }

        public override string PrimaryKey => "m";
    }

    public class ConnectionData : LinkCode<ConnectionData>
    {
        public ConnectionData() { }
        public ConnectionData(string roomId) : base(roomId) { }

        public override string PrimaryKey => "r";
        public override IEnumerable<string> OptionalKeys { get { yield return "h"; } }
    }

    public class AccountData : LinkCode<AccountData>
    {
        public AccountData() { }
        public AccountData(string apiKey) : base(apiKey) { }
        public override string PrimaryKey => "k";

    }

}
