/*
 * Each test builds a Harness: a FakeController that answers HTTP routes, memory storage seeded
 * with credentials, a CA and a client certificate, and a LoginLogic wired to the real handlers.
 * Step runs one Process call on a worker task and returns whether the login finished. Whenever the
 * pending actions change, Answer records the prompt together with its errors, then submits it
 * unchanged or cancels it if it shows an error. Tests make the controller fail by registering a
 * route again with On, and then check the recorded prompts, the controller calls and the stored
 * tokens.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Login.Handler.Factory;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Logic.Provider;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Cryptography.Interface.Certificate;
using Xunit;

namespace EvsaTix.Tests
{
    // LoginLogic with the real handlers and ControllerLoginApi, as LogicFactory joins them, against a
    // fake Controller. The "user" submits each prompt as it is and cancels one that shows an error.
    public class LoginLogicTests
    {
        private sealed class Harness : IDisposable
        {
            public readonly FakeController Controller = new FakeController();
            /// <summary>
            /// user1 and secret match the default authentication route, so an untouched harness
            /// signs in without any prompt.
            /// </summary>
            public readonly MemoryStorage Storage = new MemoryStorage { Credentials = new Credentials("user1", "secret") };
            public readonly TokenProvider Tokens = new TokenProvider();
            public readonly ActionCenter Ui = new ActionCenter();
            public readonly List<string> Prompts = new List<string>();
            public readonly TestSettings Settings;
            private readonly LoginLogic _logic;

            public Harness(bool autoLogin = true)
            {
                // With the controller URL and preferred provider both set, neither step has to ask
                // the user.
                var settings = Settings = new TestSettings { ControllerUrl = Controller.Url, PreferredProvider = "local" };
                Storage.StoreCaCertificate("127.0.0.1", TestCa.Base64Der);
                Storage.StoreClientCertificate("CN=user1@127.0.0.1", "stored-p12");
                var certificates = new CertificateProvider(Storage, Tokens);
                // All parts share one storage and one token provider, so what the handlers write
                // is what the tests read.
                var api = new ControllerApi(Storage, certificates, Tokens, new NoDeviceClaims(), 5);
                var handlers = new LoginHandlerFactory(new ProviderHandlerFactory(), settings, Storage, Ui,
                    new ControllerLoginApi(api, certificates, Storage, Tokens), null);
                _logic = new LoginLogic(handlers, new LoginData(new DeviceInfo("device-1")), autoLogin, null);

                Controller.On("GET /api/identity-providers", 200,
                    new[] { new { id = Guid.NewGuid(), name = "local", displayName = "Local", type = "Credentials", @default = true } });
                // Authentication succeeds only with the password secret. Any other password gets
                // 401 with a message.
                Controller.On("POST /api/authentication", request => (string)request["password"] == "secret"
                    ? (200, new { claimsToken = Jwt.Claims("c1", 3600) })
                    : (401, new { message = "wrong password" }));
                Controller.On("POST /api/authorization", 200, new { entitlementTokens = new[] { Jwt.Entitlement("e1", "site1", 3600) } });
                // Answer runs whenever the pending actions change, including while Step's task is
                // blocked waiting for input.
                Ui.OnPendingConsumerActionsUpdated += Answer;
            }

            // One Process call; it blocks while a handler waits for input.
            public bool Step()
            {
                // Running on a worker keeps a handler that waits for input from blocking the test.
                // The 20 s limit catches a step that never returns.
                var step = Task.Run(() => _logic.Process(null));
                Assert.True(step.Wait(20000), "the login step did not finish");
                return step.Result;
            }

            // A controller URL the OS hands over (BusinessLogic's MIME URL).
            public void Restart(string controllerUrl) => _logic.RestartFromControllerUrl(controllerUrl);

            public void Dispose() => Controller.Dispose();

            private void Answer()
            {
                // Ignores anything that is not a login action, and a login action that is already
                // authenticating.
                if (!(Ui.GetPendingConsumerActions().FirstOrDefault() is ILoginAction action) || action.Authenticating)
                {
                    return;
                }

                var errors = action.GetErrorMessages().Where(ErrorMessage.HasError).Select(error => error.Message).ToList();
                // A prompt is recorded as its type name, a colon, then its error messages joined
                // by |. An empty tail means no error was shown.
                Prompts.Add(action.GetType().Name + ":" + string.Join("|", errors));
                if (errors.Any())
                {
                    action.Cancel();
                }
                else
                {
                    // Submitting with false goes forward with the values already filled in.
                    action.SubmitWithLinks(false);
                }
            }
        }

        [Fact]
        public void SignsInStepByStepWithTheStoredConfigurationAndNoPrompt()
        {
            using (var login = new Harness())
            {
                Assert.True(login.Step());

                Assert.Empty(login.Prompts);
                // Without any prompt, one step checks status, lists providers, authenticates and
                // authorizes, in that order.
                Assert.Equal(new[] { "GET /api/status", "GET /api/identity-providers", "POST /api/authentication", "POST /api/authorization" },
                    login.Controller.TakeCalls());
                // Bodies[2] is the body of the third call, the authentication request.
                var signIn = login.Controller.Bodies[2];
                Assert.Equal(new[] { "local", "user1", "secret", "device-1" },
                    new[] { "providerName", "username", "password", "deviceId" }.Select(field => (string)signIn[field]));
                // c1 and site1 are the token id and site that the default routes hand out.
                Assert.Equal("c1", login.Tokens.ClaimsToken.Info.TokenId);
                Assert.Equal("site1", login.Tokens.AuthorizationData.Tokens.Single().SiteInfo.Name);
                Assert.Equal(login.Controller.Url, login.Ui.ControllerUrl);
                Assert.Equal("Local", login.Ui.IdentityProviderName);
            }
        }

        [Fact]
        public void AWrongPasswordStaysAtTheCredentialsStepUntilTheUserGoesBack()
        {
            using (var login = new Harness())
            {
                login.Storage.Credentials = new Credentials("user1", "wrong");

                // The first step shows the credentials and fails. The second shows them with the
                // failure, which Answer cancels. The third lands at the identity provider step.
                Assert.False(login.Step());
                Assert.False(login.Step());
                Assert.False(login.Step());

                var failed = new AuthenticationDisplayMessages().AuthenticationFailed;
                Assert.Equal(new[] { "CredentialsLoginAction:", "CredentialsLoginAction:" + failed, "IdentityProviderAction:" }, login.Prompts);
                Assert.Null(login.Tokens.ClaimsToken);
                Assert.Null(login.Tokens.AuthorizationData);

                login.Storage.Credentials = new Credentials("user1", "secret");
                var loggedIn = false;
                // With the right password stored, up to four steps are allowed to pass provider
                // choice and credentials again.
                for (var step = 0; step < 4 && !loggedIn; step++)
                {
                    loggedIn = login.Step();
                }

                Assert.True(loggedIn);
                Assert.Equal("c1", login.Tokens.ClaimsToken.Info.TokenId);
            }
        }

        [Fact]
        public void AnAnswerGivenWhileAStepWaitsToBeProcessedIsKept()
        {
            using (var login = new Harness())
            {
                // Without a controller URL the first step stops at the controller URL prompt.
                login.Settings.ControllerUrl = null;
                Assert.False(login.Step());
                // The prompt was answered and waits for the next step; another caller (the PLAP
                // service reloading its configuration) sends it back to the controller URL.
                ((ILoginAction)login.Ui.GetPendingConsumerActions().Single()).SubmitWithLinks(true);
                // The URL is restored so the controller URL prompt, shown again after the
                // send-back, can be submitted.
                login.Settings.ControllerUrl = login.Controller.Url;

                var loggedIn = false;
                for (var step = 0; step < 8 && !loggedIn; step++)
                {
                    loggedIn = login.Step();
                }

                Assert.True(loggedIn, string.Join(", ", login.Prompts));
                // The second recorded prompt is the controller URL again, with no error, which
                // shows the send-back was kept and acted on.
                Assert.Equal("ControllerUrlAction:", login.Prompts[1]);
            }
        }

        [Fact]
        public void AStepSentBackWhileItHandlesTheAnswerLeavesNoPromptPending()
        {
            using (var login = new Harness())
            {
                login.Settings.ControllerUrl = null;
                Assert.False(login.Step());
                var prompt = (ControllerUrlAction)login.Ui.GetPendingConsumerActions().Single();
                // The prompt gets the URL filled in directly, since the settings hold none.
                prompt.ControllerUrlDisplayString = login.Controller.Url.ToString();
                // While the step asks the Controller, another caller sends it back, and the step
                // then fails and asks again.
                login.Controller.On("GET /api/status", _ =>
                {
                    prompt.SubmitWithLinks(true);
                    return (404, null);
                });

                Assert.False(login.Step());

                // Once the step returns, no prompt is left waiting.
                Assert.Empty(login.Ui.GetPendingConsumerActions());
            }
        }

        [Fact]
        public void ControllerErrorsSendTheLoginBackToTheControllerUrlStep()
        {
            using (var login = new Harness())
            {
                // A 500 while listing providers sends the login back to the controller URL prompt
                // with the internal error text.
                login.Controller.On("GET /api/identity-providers", 500, new { message = "database down" });

                Assert.False(login.Step());

                Assert.Equal(new[] { "ControllerUrlAction:" + I18NHelper.Localize("DisplayMessages.InternalError") }, login.Prompts);
            }

            using (var login = new Harness())
            {
                // A 404 status marks the URL as not a controller. The prompt first shows without
                // error, then with NotAController, and providers are never requested.
                login.Controller.On("GET /api/status", 404);

                Assert.False(login.Step());
                Assert.False(login.Step());

                Assert.Equal(new[] { "ControllerUrlAction:", "ControllerUrlAction:" + I18NHelper.Localize("DisplayMessages.NotAController") },
                    login.Prompts);
                Assert.DoesNotContain("GET /api/identity-providers", login.Controller.TakeCalls());
            }
        }

        [Fact]
        public void AControllerUrlFromTheOsThatFailsIsTriedOnlyOnce()
        {
            using (var login = new Harness())
            {
                login.Controller.On("GET /api/status", 404);
                // The URL arrives as if from the OS, and its first attempt fails with 404.
                login.Restart(login.Controller.Url.ToString());
                Assert.False(login.Step());
                // The controller now answers, but the failed OS URL is not tried on its own again.
                // It comes back through the URL prompt that Answer submits.
                login.Controller.On("GET /api/status", 200, new { apiVersion = 4 });
                Assert.False(login.Step());
                // Clears the recorded calls so the last assertion sees only the final step's
                // calls.
                login.Controller.TakeCalls();

                // The URL the user confirmed is kept: the next step goes on from it.
                Assert.False(login.Step());
                Assert.Equal(new[] { "ControllerUrlAction:", "IdentityProviderAction:" }, login.Prompts);
                // Only the provider list is fetched: the confirmed URL's status is not checked
                // again.
                Assert.Equal(new[] { "GET /api/identity-providers" }, login.Controller.TakeCalls());
            }
        }

        // Signs by echoing the data; the fake Controller takes any proof.
        private sealed class EchoSigner : ISignableSecureCertificate
        {
            /// <summary>
            /// Returns the data unchanged and asks for no PIN.
            /// </summary>
            public byte[] SignSecureCertificateData(SecureCertificate certificate, byte[] dataToSign, out bool requiresPin)
            {
                requiresPin = false;
                return dataToSign;
            }

            /// <summary>
            /// Hands back the test CA's DER bytes as the certificate.
            /// </summary>
            public byte[] FetchSecureCertificateDer(SecureCertificate certificate) => Convert.FromBase64String(TestCa.Base64Der);
        }

        [Fact]
        public void ARememberedCertificateWaitsForTheUserWhenAutoLoginIsOff()
        {
            using (var login = new Harness(autoLogin: false))
            {
                // Not a service, remember-me on, certificate provider preferred, and a stored
                // certificate named user1 signed through EchoSigner. This setup has everything for
                // a sign-in without prompts except autoLogin.
                login.Settings.IsService = false;
                login.Settings.DefaultRememberMe = true;
                login.Settings.PreferredProvider = "cert";
                login.Settings.PreferredAuthenticationCertificateName = "user1";
                login.Storage.AuthenticationCertificates.Add(new SecureCertificate(new EchoSigner()) { Name = "user1", Id = "0a1b" });
                login.Controller.On("GET /api/identity-providers", 200,
                    new[] { new { id = Guid.NewGuid(), name = "cert", displayName = "Certificate", type = "Certificate", @default = true } });
                login.Controller.On("POST /api/authentication", 200, new { claimsToken = Jwt.Claims("c1", 3600) });

                // The first step stops at the certificate prompt. Once Answer submits it, the
                // second step signs in.
                Assert.False(login.Step());
                Assert.Equal(new[] { "CertificateLoginAction:" }, login.Prompts);
                Assert.True(login.Step());
            }
        }
    }
}
