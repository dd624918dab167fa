/*
 * Data contracts for the configurator's wire format. DataMember names set the JSON or XML keys,
 * which can differ from the property names. ConfigurationContract carries the settings a client
 * sends, and ParseResultContract reports the outcome of each applied setting.
 * StoredConfigurationContract wraps one ConfigurationInformationContract per stored setting. The
 * ToString overrides produce log text and use the ToArrayString extension for lists.
 */
using Shared.Extensions;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Shared.Service.Configurator.Contracts
{
    /// <summary>
    /// Every field is optional; ConfigureParser skips any setting whose value is null or empty.
    /// </summary>
    [DataContract]
    public class ConfigurationContract
    {
        [DataMember(Name = "username")]
        public string Username { get; set; }

        [DataMember(Name = "password")]
        public string Password { get; set; }

        [DataMember(Name = "controllerurl")]
        public string ControllerUrl { get; set; }

        [DataMember(Name = "identityProvider")]
        public string IdentityProvider { get; set; }

        [DataMember(Name = "trustedCertificatePath")]
        public string TrustedCertificatePath { get; set; }

        /// <summary>
        /// Holds a file path, yet it is serialized under the key "authenticationCertificateName".
        /// </summary>
        [DataMember(Name = "authenticationCertificateName")]
        public string AuthenticationCertificatePath { get; set; }

        [DataMember(Name = "authenticationCertificatePassword")]
        public string AuthenticationCertificatePassword { get; set; }
    }

    [DataContract]
    public class ConfigurationResponseContract
    {
        [DataMember(Name = "success")]
        public bool Success { get; set; }

        /// <summary>
        /// With EmitDefaultValue false, a null Results list is left out of the output rather than
        /// written as null.
        /// </summary>
        [DataMember(Name = "results", EmitDefaultValue = false)]
        public List<ParseResultContract> Results { get; set; }

        public override string ToString()
        {
            // Results is passed to ToArrayString even when null, so how null is shown depends on
            // that extension.
            return $"{nameof(Success)}: {Success}, {nameof(Results)}: {Results.ToArrayString()}";
        }
    }

    [DataContract]
    public class ParseResultContract
    {
        /// <summary>
        /// False when the setting was rejected or could not be stored; Response then carries the
        /// reason.
        /// </summary>
        [DataMember(Name = "success")]
        public bool Success { get; set; }

        [DataMember(Name = "response")]
        public string Response { get; set; }

        public override string ToString()
        {
            return $"{nameof(Success)}: {Success}, {nameof(Response)}: {Response}";
        }
    }

    [DataContract]
    public class GenericContract
    {
        [DataMember(Name = "success")]
        public bool Success { get; set; }
    }

    [DataContract]
    public class StatusContract
    {
        /// <summary>
        /// Omitted from the output when null, like Results above.
        /// </summary>
        [DataMember(Name = "errors", EmitDefaultValue = false)]
        public List<string> Errors { get; set; }

        [DataMember(Name = "status")]
        public string Status { get; set; }

        public override string ToString()
        {
            return $"Errors: {Errors.ToArrayString()}, Status: {Status}";
        }
    }

    [DataContract]
    public class StoredConfigurationContract
    {
        [DataMember(Name = "configs")]
        public List<ConfigurationInformationContract> Configs { get; set; }

        public override string ToString()
        {
            return $"Configs: {Configs.ToArrayString()}";
        }
    }

    [DataContract]
    public class ConfigurationInformationContract
    {
        /// <summary>
        /// IsRequired makes serialization demand this key. ConfigureParser always sets it from one
        /// of its identifier constants.
        /// </summary>
        [DataMember(Name = "type", IsRequired = true)]
        public string Identifier { get; set; }

        /// <summary>
        /// Value and Response default to an empty string, so an entry built without them still
        /// serializes a string rather than null.
        /// </summary>
        [DataMember(Name = "value")]
        public string Value { get; set; } = "";

        [DataMember(Name = "configured")]
        public bool Configured { get; set; }

        [DataMember(Name = "response")]
        public string Response { get; set; } = "";

        public override string ToString()
        {
            return $"{nameof(Identifier)}: {Identifier}, {nameof(Value)}: {Value}, {nameof(Configured)}: {Configured}, {nameof(Response)}: {Response}";
        }
    }
}
