/*
 * Declares the set verb, whose string options each fill the matching field of the configuration
 * contract that Program sends to the service. Every option is optional and stays null when absent.
 * If all of them are null, the contract is empty and Program exits with -1 without contacting the
 * service. The examples show the three groups of settings: controller and certificate trust,
 * username and password, and a certificate file with its password.
 */
using System.Collections.Generic;
using CommandLine;
using CommandLine.Text;
using WindowsShared.CommandLine;

namespace WindowsServiceConfigurator.Options
{
    [Verb("set", HelpText = "Set configuration options for service.")]
    public class SetOptions : SharedOptions
    {
        /// <summary>
        /// Each example sets only one group of options, so each rendered help line carries just
        /// those flags.
        /// </summary>
        [Usage]
        public static IEnumerable<Example> Examples => WindowsOptions.CreateExamples<SetOptions>(new List<Example>
        {
            new Example("Set controller URL, identity provider and trusted certificate", new SetOptions { ControllerUrl = "https://controllerurl.com", IdentityProvider = "local", TrustedCertificatePath = @"C:\certs\cert.p12" }),
            new Example("Set credentials used for service to connect to EvsaTix SDP", new SetOptions { Username = "bob", Password = "pass" }),
            new Example("Set authentication certificate and password to connect to EvsaTix SDP", new SetOptions { AuthenticationCertificatePath = @"C:\certs\cert.p12", AuthenticationCertificatePassword = "pass" })
        });

        [Option('o', "controllerurl", HelpText = "Set the controller url to use during sign in.", Required = false, Default = null)]
        public string ControllerUrl { get; set; }

        /// <summary>
        /// This is passed to the service unchanged beside ControllerUrl; the preference its help
        /// text describes is not applied anywhere in this program.
        /// </summary>
        [Option('r', "identityprovider", HelpText = "[DEPRECATED] Set the identity provider to use during sign in. Provider set using the -o parameter will be prioritized over this parameter.", Required = false, Default = null)]
        public string IdentityProvider { get; set; }

        [Option('e', "trustedcertificatepath", HelpText = "Set the absolute path to a trusted CA certificate to use during sign in for the selected controller.", Required = false, Default = null)]
        public string TrustedCertificatePath { get; set; }

        [Option('u', "username", HelpText = "Set username to use when signing in to identity provider using credentials.", Required = false, Default = null)]
        public string Username { get; set; }

        [Option('p', "password", HelpText = "Set password to use when signing in to identity provider using credentials.", Required = false, Default = null)]
        public string Password { get; set; }

        /// <summary>
        /// Only the path is sent; this program does not open or check the file.
        /// </summary>
        [Option('a', "authenticationcertificatepath", HelpText = "Set the absolute path to the certificate p12/pfx file to be used in certificate authentication.", Required = false, Default = null)]
        public string AuthenticationCertificatePath { get; set; }

        [Option('b', "authenticationcertificatepassword", HelpText = "Set the password for the certificate p12/pfx file to be used in certificate authentication.", Required = false, Default = null)]
        public string AuthenticationCertificatePassword { get; set; }
    }
}
