/*
 * Checks the start of the program up to its first page, activation, and the window's own handling
 * of closing, clipboard and links. Most tests run a TestService for their length and open a
 * Session, whose Brain type shows which brain the start chose; the window tests drive the native
 * program through MacProgram by typing commands and reading its output lines. A few tests call
 * ProtectionServiceWrapper and the start steps InitializeAtRestEncryption and
 * CheckDeviceProvisioned directly, disposing the wrapper in finally. The class does not derive
 * from ProvisionedDevice, so each test sets up the device state it needs.
 */
using System.Threading;
using Dalvabex.API;
using Dalvabex.Client.Infrastructure.Configuration;
using Dalvabex.Common.Infrastructure;
using ui.brain;
using ui.brain.Brains;
using ui.brain.Helpers;
using ui.brain.ProtectionService;
using Xunit;

namespace tests
{
    /// <summary>
    /// The start, activation and the window's own jobs.
    /// </summary>
    public class StartTests
    {
        /// <summary>
        /// The values are placed into the JSON as they are, so neither may contain quotes or
        /// backslashes.
        /// </summary>
        private static string Info(string url, string code) => $"{{\"url\":\"{url}\",\"code\":\"{code}\"}}";

        [Fact]
        public void WithoutService_TheServiceCommunicationErrorPageLoads()
        {
            // No TestService is running here.
            using (MacProgram program = new MacProgram())
            {
                // The load line must end with the service communication error route in English.
                Assert.EndsWith("index.html#/service-communication-error?lang=en", program.WaitForLine("load "));
            }
        }

        [Fact]
        public void NewDevice_ActivatesWithANewPassphrase()
        {
            using (new TestService())
            using (Session session = new Session())
            {
                // An unprovisioned device starts on ActivationBrain, which sends its auto config
                // at start.
                Assert.IsType<ActivationBrain>(session.Brain);
                session.Puppet.WaitFor("SET_ACTIVATION_AUTO_CONFIG");

                // The test service's own code on a new device asks to create a passphrase.
                session.Brain.SendActivationInfo(Info("https://mgmt.example", TestService.ActivationCode));
                Assert.Equal("CreatePassphrase", (string)session.Puppet.WaitFor("SET_ACTIVATION_INFO_RESULT")["ResultType"]);
                session.Brain.InitiateActivation("{\"passphrase\":\"secret\"}");
                var result = session.Puppet.WaitFor("SET_ACTIVATE_RESULT");
                Assert.Equal("Success", (string)result["ActivateResult"]);
                // A first activation is not a reactivation.
                Assert.False((bool)result["IsReactivation"]);
            }
        }

        [Fact]
        public void LaterActivation_AsksForTheEscrowedPassphrase()
        {
            using (new TestService())
            using (Session session = new Session())
            {
                session.Brain.SendActivationInfo(Info("https://mgmt.example", TestService.ActivationCode));
                session.Puppet.WaitFor("SET_ACTIVATION_INFO_RESULT");
                session.Brain.InitiateActivation("{\"passphrase\":\"secret\"}");
                session.Puppet.WaitFor("SET_ACTIVATE_RESULT");
                session.Puppet.Clear();

                // After one activation, the same address and code ask for the existing passphrase.
                session.Brain.SendActivationInfo(Info("https://mgmt.example", TestService.ActivationCode));
                Assert.Equal("EnterPassphrase", (string)session.Puppet.WaitFor("SET_ACTIVATION_INFO_RESULT")["ResultType"]);
                session.Brain.InitiateActivation("{\"passphrase\":\"wrong\"}");
                // A wrong passphrase fails with the mismatch key, and the earlier passphrase then
                // succeeds as a reactivation.
                Assert.Equal("Activation_FinishStageError_PassphraseMismatch", (string)session.Puppet.WaitFor("SET_ACTIVATE_RESULT")["Error"]);
                session.Brain.InitiateActivation("{\"passphrase\":\"secret\"}");
                Assert.True((bool)session.Puppet.WaitFor("SET_ACTIVATE_RESULT", p => (string)p["ActivateResult"] == "Success")["IsReactivation"]);
            }
        }

        [Fact]
        public void ActivationInfo_UrlsAndErrorKeys()
        {
            using (new TestService())
            using (Session session = new Session())
            {
                // The start messages are cleared, so the Types check at the end counts only
                // answers to these requests.
                session.Puppet.Clear();
                // A code other than the test service's answers with the authentication error key.
                session.Brain.SendActivationInfo(Info("https://mgmt.example", "0000"));
                Assert.Equal("Activation_GetActivationInfo_AuthenticationError", (string)session.Puppet.WaitFor("SET_ACTIVATION_INFO_RESULT")["ActivationInfoError"]);
                session.Puppet.Clear();

                // An address that is not a server answers with the no connection key.
                session.Brain.SendActivationInfo(Info("not a server", TestService.ActivationCode));
                Assert.Equal("Activation_GetActiveInfoError_NoConnection", (string)session.Puppet.WaitFor("SET_ACTIVATION_INFO_RESULT")["ActivationInfoError"]);
                session.Puppet.Clear();

                // Info without a url is sent first, yet after the next request the Puppet holds
                // only one message type, so the message without a url got no answer of a different
                // type.
                session.Brain.SendActivationInfo("{\"code\":\"" + TestService.ActivationCode + "\"}");
                // An address without a scheme is still accepted and reaches CreatePassphrase.
                session.Brain.SendActivationInfo(Info("mgmt.example", TestService.ActivationCode));
                Assert.Equal("CreatePassphrase", (string)session.Puppet.WaitFor("SET_ACTIVATION_INFO_RESULT")["ResultType"]);
                Assert.Single(session.Puppet.Types());
            }
        }

        [Fact]
        public void SilentStart_OpensTheRetryPage()
        {
            using (new TestService())
            using (Session session = new Session("-silent"))
            {
                // A -silent start opens the activation retry page.
                Assert.Equal("index.html#/activation/retry?lang=en", session.Brain.Page);
            }
        }

        [Fact]
        public void ProvisionedStart_InitializesEncryptionAndShowsTheMainOrAddFilePage()
        {
            using (new TestService())
            {
                // Session.Activate runs before the session, so this start takes the provisioned
                // path.
                Session.Activate();
                using (Session session = new Session())
                {
                    Assert.IsType<MainBrain>(session.Brain);
                    Assert.Equal("index.html#/?lang=en", session.Brain.Page);
                    // The wait needs an alerts state without the AtRestEncryptionNotInitialized
                    // alert.
                    session.Puppet.WaitFor("SET_ALERTS_STATE", p => !p.ToString().Contains("AtRestEncryptionNotInitialized"));
                }
                using (Session session = new Session("-addfile"))
                {
                    // An -addfile start chooses AddFileBrain.
                    Assert.IsType<AddFileBrain>(session.Brain);
                }
            }

            // Asked again when the service does not answer, the state of the earlier start is not judged.
            LoggingContext loggingContext = new LoggingContext(true, "[Tests]", "InitializeAtRestEncryption");
            // The wrapper is built after the TestService block has been disposed.
            ProtectionServiceWrapper protectionService = new ProtectionServiceWrapper(loggingContext);
            try
            {
                // The test pins the return value -4 for these arguments.
                Assert.Equal(-4, InitializeAtRestEncryption.Go(loggingContext, protectionService, new ClientPolicySetting(), true, false));
            }
            finally
            {
                // Dispose sits in finally so the wrapper is released even when the assertion
                // fails.
                protectionService.Dispose(loggingContext, 0);
            }
        }

        [Fact]
        public void CheckDeviceProvisioned_IsUnknownWhenTheServiceDoesNotAnswer()
        {
            LoggingContext loggingContext = new LoggingContext(true, "[Tests]", "CheckDeviceProvisioned");
            ProtectionServiceWrapper protectionService = new ProtectionServiceWrapper(loggingContext);
            try
            {
                DeviceHasBeenProvisionedOutput output;
                // With no TestService the step returns Unknown, cast to int, and leaves
                // DeviceHasBeenProvisionedOutput null on the wrapper.
                Assert.Equal((int)HasBeenProvisionedOutcome.Unknown, CheckDeviceProvisioned.Go(loggingContext, protectionService, out output));
                Assert.Null(protectionService.DeviceHasBeenProvisionedOutput);
            }
            finally
            {
                protectionService.Dispose(loggingContext, 0);
            }
        }

        [Fact]
        public void PolicyChange_BeforeTheBrainIsSet_IsPassedOver()
        {
            using (new TestService())
            {
                LoggingContext loggingContext = new LoggingContext(true, "[Tests]", "PolicyChange");
                ProtectionServiceWrapper protectionService = new ProtectionServiceWrapper(loggingContext);
                // The wrapper's callbacks run through CatchingContext, whose Error is checked at
                // the end.
                CatchingContext callbacks = new CatchingContext();
                protectionService.SynchronizationContext = callbacks;
                // UserPolicySettings reads through this wrapper, and no brain is set at any point
                // in this test.
                UserPolicySettings.ProtectionService = protectionService;
                try
                {
                    // The save is sent only after the service is online, with a 10 second limit.
                    Assert.True(protectionService.ServerOnlineEvent.WaitOne(10000));
                    UserPolicySettingList before = UserPolicySettings.Current;
                    protectionService.SaveUserPolicyConfiguration(loggingContext, new SaveConfigurationInput { Configuration = new PolicyConfiguration() }, null, null);
                    // A saved configuration replaces UserPolicySettings.Current with a new list,
                    // so the spin waits for the reference to change.
                    Assert.True(SpinWait.SpinUntil(() => !ReferenceEquals(before, UserPolicySettings.Current), 10000));

                    // The refresh's callback has ended once a later answer has come.
                    ManualResetEventSlim answered = new ManualResetEventSlim();
                    protectionService.GetUserPolicySettings(loggingContext, new GetUserPolicySettingInput(), (response, input, output, state) => answered.Set(), null);
                    Assert.True(answered.Wait(10000));
                    // A null Error shows that the policy change passed through with no brain set
                    // and nothing was caught.
                    Assert.Null(callbacks.Error);
                }
                finally
                {
                    protectionService.Dispose(loggingContext, 0);
                }
            }
        }

        [Fact]
        public void Window_AsksBeforeClosingAndClosesWhenToldTo()
        {
            using (new TestService())
            {
                using (MacProgram program = new MacProgram())
                {
                    // Commands are typed only after the page has loaded.
                    program.WaitForLine("load ");
                    program.Type("close");
                    // Closing first asks the page for confirmation through dispatchAction instead
                    // of exiting.
                    Assert.Contains("REQUEST_CLOSE_CONFIRMATION", program.WaitForLine("dispatchAction("));
                    program.Type("CopyToClipboard hello");
                    Assert.Equal("clipboard hello", program.WaitForLine("clipboard "));
                    // CloseApp ends the program, which must exit within 10 seconds.
                    program.Type("CloseApp");
                    Assert.True(program.Exited(10000));
                }
                using (MacProgram program = new MacProgram())
                {
                    program.WaitForLine("load ");
                    // Once told not to require confirmation, close exits at once.
                    program.Type("DontRequireCloseConfirmation");
                    program.Type("close");
                    Assert.True(program.Exited(10000));
                }
            }
        }

        [Fact]
        public void LegacyWebView_CallsTheBrainAndOpensNewWindowsOutside()
        {
            using (new TestService())
            using (MacProgram program = new MacProgram("10.13"))
            {
                // With "10.13" the page is loaded from a file URL.
                Assert.StartsWith("load file:///", program.WaitForLine("load "));
                program.Type("SetUiReady");
                // SetUiReady leads to the activation auto config being dispatched to the page.
                Assert.Contains("SET_ACTIVATION_AUTO_CONFIG", program.WaitForLine("dispatchAction("));
                program.Type("navigate http://example.com/elsewhere");
                program.Type("newwindow http://example.com/help");
                // The next line is the new window's address, so navigate produced no output line.
                Assert.Equal("http://example.com/help", program.NextLine());
                // A new window's address is echoed and then passed to open, outside the program's
                // own window.
                Assert.Equal("open http://example.com/help", program.NextLine());
            }
        }
    }
}
