/*
 * Tests how UrlFormatter normalizes Controller URLs and splits off a Base64 JSON config held in
 * the first path segment. Also tests how the ErrorMessageException flag sends a message to the
 * field-level or the prompt-level error.
 */
using System;
using System.Text;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Url;
using Xunit;

namespace EvsaTix.Tests
{
    public class SignInRuleTests
    {
        [Fact]
        public void NormalizesControllerUrlsAndSplitsOffTheirConfig()
        {
            // A bare host and port gets https and a trailing slash. With no config segment the out
            // value is null.
            Assert.Equal(new Uri("https://controller.example:8443/"), UrlFormatter.NormalizedControllerUrl("controller.example:8443", out var none));
            Assert.Null(none);
            Assert.Equal("http", UrlFormatter.NormalizedControllerUrl("http://controller.example/", out _).Scheme);
            // URLs with user info are rejected with null, and so is blank input.
            Assert.Null(UrlFormatter.NormalizedControllerUrl("https://user@controller.example", out _));
            Assert.Null(UrlFormatter.NormalizedControllerUrl("  ", out _));

            var config = Convert.ToBase64String(Encoding.UTF8.GetBytes("{\"identityProviderName\":\"local\",\"caFingerprint\":\"ab:cd\"}"));
            // The evsatix scheme becomes https, and GetUrlConfig returns the config segment
            // without the query.
            var url = UrlFormatter.NormalizedControllerUrl("evsatix://controller.example/" + config + "?x=1");
            Assert.Equal("https", url.Scheme);
            Assert.Equal(config, url.GetUrlConfig());
            // UserifyControllerUrl on a Uri keeps the config segment, while the string extension
            // keeps only the host.
            Assert.Equal("controller.example/" + config, UrlFormatter.UserifyControllerUrl(url));
            Assert.Equal("controller.example", ("controller.example/" + config).UserifyControllerUrl());

            var parsed = UrlFormatter.ParseUrlConfig(config);
            Assert.Equal("local", parsed.IdentityProviderName);
            Assert.Equal("ab:cd", parsed.CaFingerprint);
            // ParseUrlConfig accepts plain JSON as well as Base64 JSON, and returns null for text
            // that is neither.
            Assert.Equal("local", UrlFormatter.ParseUrlConfig("{\"identityProviderName\":\"local\"}").IdentityProviderName);
            Assert.Null(UrlFormatter.ParseUrlConfig("not a config!"));
        }

        [Fact]
        public void MapsErrorMessagesToTheFieldOrTheWholePrompt()
        {
            Assert.False(ErrorMessage.HasError(null));
            // An error whose message is empty counts as no error.
            Assert.False(ErrorMessage.HasError(new ErrorMessage("")));
            Assert.True(ErrorMessage.HasError(new ErrorMessage("wrong password")));

            // A true flag makes the message the local field error and leaves GlobalError null. The
            // false form below makes it global and keeps the extra text in ExtraMessage.
            var local = new ErrorMessageException("wrong password", true).UiError;
            Assert.Null(local.GlobalError);
            Assert.Equal("wrong password", local.IfGlobalOtherwiseLocalError().Message);

            var global = new ErrorMessageException("no controller", "HTTP 404", false).UiError;
            Assert.Null(global.LocalError);
            Assert.Equal("no controller", global.IfLocalOtherwiseGlobalError().Message);
            Assert.Equal("HTTP 404", global.ExtraMessage);
        }
    }
}
