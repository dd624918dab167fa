// Stands in for the CredentialManagement package (Windows Credential Manager).
using System;
using System.Collections.Generic;
using System.Linq;

namespace CredentialManagement
{
    /// <summary>
    /// The credentials whose target matches a filter: a name, or a prefix followed by '*'.
    /// </summary>
    public class CredentialSet : List<Credential>, IDisposable
    {
        private readonly string _filter;

        public CredentialSet(string filter)
        {
            _filter = filter;
        }

        public void Load()
        {
            var prefix = _filter.TrimEnd('*');
            var wildcard = prefix.Length < _filter.Length;
            AddRange(CredentialFile.Read(credentials => credentials.Values
                .Where(credential => wildcard
                    ? credential.Target.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                    : string.Equals(credential.Target, prefix, StringComparison.OrdinalIgnoreCase))
                .ToList()));
        }

        public void Dispose()
        {
        }
    }
}
