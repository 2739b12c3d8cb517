/*
 * Drives device activation for a web front end, turning front-end requests into asynchronous
 * protection-service calls and turning their replies back into front-end messages. When the UI
 * reports ready, it is sent the configured activation code and whether a URL was configured. A
 * request carrying a URL and code builds the server URL and identity, then asks the service for
 * activation information. The completion handler stores that information and then either asks the
 * UI for a new or existing passphrase or starts activation at once. Activation reuses the stored
 * code, URL and information, so the information step must complete first. On close, a provisioned
 * device can restart the application.
 */
using System;
using System.ServiceModel;
using System.Text;

using Newtonsoft.Json.Linq;

using Dalvabex.API;
using Dalvabex.Client.Infrastructure.DeviceActivation;
using Dalvabex.Client.Infrastructure.VaultDeviceServiceReference;
using Dalvabex.Common.Infrastructure;
using ui.brain.Helpers;
using ui.brain.Messages;
using ui.brain.ProtectionService;
using SRDevActivationOperations = Dalvabex.Client.Infrastructure.VaultDeviceServiceReference; // colliding namespaces.

namespace ui.brain.Brains
{
    /// <summary>
    /// Makes the type visible to COM clients.
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(true)]
    public class ActivationBrain : BrainBase, IBrain
    {
        /// <summary>
        /// Picks the front-end route to load: the retry page when started silently, otherwise the
        /// welcome page, each with the application language appended as a query value.
        /// </summary>
        public override string Page
        {
            get
            {
                return _isSilent ? "index.html#/activation/retry?lang=" + this.ApplicationLang :
                                   "index.html#/activation/welcome?lang=" + this.ApplicationLang;
            }
        }

        /// <summary>
        /// Set once in the constructor and read only by Page to choose between the retry and
        /// welcome routes.
        /// </summary>
        private bool _isSilent;
        private ActivationConfiguration _activationConfiguration;
        private ActivationInformation _activationInformation;
        /// <summary>
        /// Holds the normalized server URL built in HandleSendActivationInfo; ActivateDevice reads
        /// it later to rebuild the same identity.
        /// </summary>
        private string _url;
        /// <summary>
        /// Trimmed activation code from the front end, kept so ActivateDevice can rebuild the
        /// identity without the original request.
        /// </summary>
        private string _code;

        /// <summary>
        /// Only stores the configuration and silent flag; no service call is made until the front
        /// end reports ready or sends data.
        /// </summary>
        public ActivationBrain(LoggingContext loggingContext, IProtectionService protectionService,
                               BrainApplicationContext brainApplicationContext,
                               ActivationConfiguration activationConfiguration,
                               bool isSilent)
            : base(loggingContext, protectionService, brainApplicationContext)
        {
            using (MethodLogging mLog = new MethodLogging(loggingContext, "ActivationBrain.ActivationBrain"))
            {
                try
                {
                    this._activationConfiguration = activationConfiguration;
                    this._isSilent = isSilent;
                }
                catch (Exception e)
                {
                    mLog.LogException(LogLevel.Error, e);
                }
            }
        }

        /// <summary>
        /// Reports the configured activation code to the front end, and sets a flag that is true
        /// only when the configuration holds a non-empty URL.
        /// </summary>
        private void SendAutoConfigMessage(LoggingContext loggingContext)
        {
            SetActivationAutoConfigMessage setActivationAutoConfigMessage = new SetActivationAutoConfigMessage();
            setActivationAutoConfigMessage.ActivationCode = this._activationConfiguration.ActivationCode;

            setActivationAutoConfigMessage.UrlSetInAutoConfig = !string.IsNullOrEmpty(this._activationConfiguration.ActivationUrl);

            InvokeAction(loggingContext, setActivationAutoConfigMessage);
        }

        #region IBrain Exposed methods

        /// <summary>
        /// The base handler runs first, and then the auto-config values are pushed, so the UI
        /// receives them only after it has said it is ready.
        /// </summary>
        public override void HandleSetUiReady(LoggingContext loggingContext)
        {
            base.HandleSetUiReady(loggingContext);
            using (MethodLogging mLog = new MethodLogging(loggingContext, "ActivationBrain.HandleSetUiReady"))
            {
                try
                {
                    this.SendAutoConfigMessage(loggingContext);
                }
                catch (Exception e)
                {
                    mLog.LogException(LogLevel.Fatal, e);
                }
            }
        }

        public override void HandleSendActivationInfo(LoggingContext loggingContext, JObject data)
        {
            base.HandleSendActivationInfo(loggingContext, data);
            using (MethodLogging mLog = new MethodLogging(loggingContext, "ActivationBrain.HandleSendActivationInfo"))
            {
                try
                {
                    // A URL from configuration takes priority over anything the user typed, and
                    // the front end's url field is read only when none is configured.
                    if (string.IsNullOrEmpty(this._activationConfiguration.ActivationUrl))
                    {
                        // A missing url field gives a null token, so ToString throws; the catch
                        // below logs it and no service call or reply follows.
                        this._url = data["url"].ToString().Trim();
                    }
                    else
                    {
                        this._url = this._activationConfiguration.ActivationUrl;
                    }
                    // The code always comes from the front end, even when the URL comes from
                    // configuration.
                    this._code = data["code"].ToString().Trim();
                    StringBuilder sb = new StringBuilder();
                    if (this._url != string.Empty)
                    {
                        // The comparison ignores case, and "http" is also a prefix of "https", so
                        // both schemes count as present.
                        if (!this._url.StartsWith("http", StringComparison.InvariantCultureIgnoreCase))
                        {
                            sb.Append("https://");
                        }
                        sb.Append(this._url);
                        this._url = sb.ToString();
                    }

                    // The identity pairs the configured company id and the short machine name with
                    // the code and URL the user entered.
                    ActivationIdentity activationIdentity = new ActivationIdentity(this._activationConfiguration.CompanyId,
                                                                                   OSInfo.ShortMachineName,
                                                                                   this._code,
                                                                                   this._url);

                    // The reply arrives later in GetActivationInformationCompleted; this method
                    // returns before it arrives and sends the front end nothing itself.
                    this._protectionService.GetActivationInformation(loggingContext,
                                                                      activationIdentity,
                                                                      new CommandCompletedHandler<ActivationIdentity, ActivationInformation>(GetActivationInformationCompleted),
                                                                      null);
                }
                catch (Exception e)
                {
                    mLog.LogException(LogLevel.Error, "Error retrieving activation info.", e);
                }
            }
        }

        /// <summary>
        /// Chooses an error key for the information step: no connection gives one of two keys
        /// depending on whether the URL was configured, an authentication failure gives its own
        /// key, and anything else, including null information, is reported as a bad activation
        /// code.
        /// </summary>
        private void SendActivationInfoErrorMessage(LoggingContext loggingContext, ActivationInformation activationInformation)
        {
            SetActivationInfoResultMessage setActivationInfoResultMessage = new SetActivationInfoResultMessage();
            setActivationInfoResultMessage.ResultType = ActivationInfoResultType.Error;
            if (activationInformation != null && activationInformation.ActivationReturnCodes == ActivationReturnCodes.NotConnectedToManagementServer)
            {
                if (string.IsNullOrEmpty(this._activationConfiguration.ActivationUrl))
                {
                    setActivationInfoResultMessage.ActivationInfoError = "Activation_GetActiveInfoError_NoConnection";
                }
                else
                {
                    setActivationInfoResultMessage.ActivationInfoError = "Activation_GetActiveInfoError_NoConnection_AutoUrl";
                }
            }
            else if (activationInformation != null && activationInformation.ActivationReturnCodes == ActivationReturnCodes.ErrorAuthenticatingWithManagementServer)
            {
                   setActivationInfoResultMessage.ActivationInfoError = "Activation_GetActivationInfo_AuthenticationError";
            }
            else
            {
                setActivationInfoResultMessage.ActivationInfoError = "Activation_GetActiveInfoError_BadActivationCode";
            }

            BrainPuppet.InvokeFrontEndAction(loggingContext, setActivationInfoResultMessage);
        }

        /// <summary>
        /// Runs as the service callback, so it builds its own logging context instead of receiving
        /// one.
        /// </summary>
        private void GetActivationInformationCompleted(
            MessageResponse messageResponse,
            ActivationIdentity activationIdentity,
            ActivationInformation activationInformation,
            object userState)
        {
            LoggingContext loggingContext = new LoggingContext(true, @"[HybridAppCommunication]", "ActivationBrain.GetActivationInformationCompleted");
            using (MethodLogging mLog = new MethodLogging(loggingContext, "ActivationBrain.GetActivationInformationCompleted"))
            {
                // On a messaging failure the information may be null;
                // SendActivationInfoErrorMessage then falls through to the bad-code key.
                if (messageResponse.MessageOutcome != MessageOutcome.CompletedSucessfully)
                {
                    SendActivationInfoErrorMessage(loggingContext, activationInformation);
                    return;
                }

                // The debug dump shows only whether escrowed data is present, never its contents.
                if (mLog.MethodLogLevel == LogLevel.Debug)
                {
                    StringBuilder sb = new StringBuilder();
                    sb.AppendLine("Return information from GetActivationInfo call.");
                    sb.AppendLine("Error code = " + activationInformation.ActivationReturnCodes.ToString());
                    sb.AppendLine("Current Device status = " + activationInformation.DatabaseDeviceStatus.ToString());
                    sb.AppendLine("Escrow Method = " + activationInformation.ActivationEscrowMethod.ToString());
                    sb.AppendLine("Escrow Data (only for reset) = " + (activationInformation.EscrowedData == null ? "<none>" : "<redacted>"));
                    sb.AppendLine("Public Key = " + activationInformation.PublicKey);
                    mLog.Log(LogLevel.Debug, "Info returned from GetActivationInformation call", sb.ToString());
                }
                // Stored before the return code is checked, because ActivateDevice and both result
                // messages read it later.
                this._activationInformation = activationInformation;

                if (activationInformation.ActivationReturnCodes == ActivationReturnCodes.Success)
                {
                    // Return the activation method to Web UI. 
                    SetActivationInfoResultMessage setActivationInfoResultMessage = new SetActivationInfoResultMessage();

                    // A newly created device either needs a new passphrase or is activated
                    // immediately with an empty one; a reset device must re-enter its existing
                    // passphrase; any other status sends the message with ResultType left unset.
                    if (this._activationInformation.DatabaseDeviceStatus == DatabaseDeviceStatus.Created)
                    {
                        // If passphrase is not required, then don't create one.
                        if (this._activationConfiguration.PassphraseRequired)
                        {
                            // The escrow method is overwritten on the stored information, which
                            // ActivateDevice then sends to the service.
                            this._activationInformation.ActivationEscrowMethod = ActivationEscrowMethod.Passphrase;
                            setActivationInfoResultMessage.ResultType = ActivationInfoResultType.CreatePassphrase;
                        }
                        else
                        {
                            this._activationInformation.ActivationEscrowMethod = ActivationEscrowMethod.None;
                            setActivationInfoResultMessage.ResultType = ActivationInfoResultType.None;
                            // The activation request is issued before the front end is told
                            // ResultType None below.
                            this.ActivateDevice(loggingContext, string.Empty);
                        }
                    }
                    else if (this._activationInformation.DatabaseDeviceStatus == DatabaseDeviceStatus.Reset)
                    {
                        setActivationInfoResultMessage.ResultType = ActivationInfoResultType.EnterPassphrase;
                    }

                    BrainPuppet.InvokeFrontEndAction(loggingContext, setActivationInfoResultMessage);
                }
                else
                {
                    mLog.Log(LogLevel.Warn, "GetActivationInformation returned an error", "Error code is " + activationInformation.ActivationReturnCodes);
                    // If auto-config has the url and client CompanyId, then this is an 'expected' error for com connection.  So activation, which happens once
                    // during cilent life cycle should keep trying until it gets a valid connection, so as to not compromise future association with the service.
                    if (!string.IsNullOrEmpty(this._activationConfiguration.ActivationUrl) && this._activationConfiguration.CompanyId != Guid.Empty)
                    {
                        // In this case the front end receives no message at all.
                        return;
                    }

                    this.SendActivationInfoErrorMessage(loggingContext, activationInformation);
                }
            }
        }

        /// <summary>
        /// Requires the stored information from GetActivationInformationCompleted, and rebuilds the
        /// identity from the stored code and URL so that it matches the one used for the lookup.
        /// </summary>
        private void ActivateDevice(LoggingContext loggingContext, string passphrase)
        {
            ActivationInput activationInput = new ActivationInput(
                new ActivationIdentity(this._activationConfiguration.CompanyId, OSInfo.ShortMachineName, this._code, this._url),
                this._activationInformation,
                passphrase);

            // The outcome is delivered to ActivateDeviceCompleted.
            this._protectionService.ActivateDevice(loggingContext, activationInput,
                new CommandCompletedHandler<ActivationInput, ActivationOutcome>(ActivateDeviceCompleted), null);
        }

        public override void HandleInitiateActivation(LoggingContext loggingContext, JObject data)
        {
            using (MethodLogging mLog = new MethodLogging(loggingContext, "ActivationBrain.HandleInitiateActivation"))
            {
                try
                {
                    // Empty string is supplied as the default for the passphrase field.
                    string passphrase = JsonParser.GetString(data, "passphrase", string.Empty);

                    this.ActivateDevice(loggingContext, passphrase);
                }
                catch (Exception e)
                {
                    mLog.LogException(LogLevel.Error, "Error while initiating activation.", e);
                }
            }
        }

        /// <summary>
        /// A messaging failure is reported with a null outcome, which gives the generic error key;
        /// a service success tells the front end whether this was a reactivation.
        /// </summary>
        private void ActivateDeviceCompleted(MessageResponse messageResponse, ActivationInput activationInput, ActivationOutcome activationOutcome, object userState)
        {
            LoggingContext loggingContext = new LoggingContext(true, @"[HybridAppCommunication]", "ActivationBrain.ActivateDeviceCompleted");
            using (MethodLogging mLog = new MethodLogging(loggingContext, "ActivationBrain.ActivateDeviceCompleted"))
            {
                try
                {
                    if (messageResponse.MessageOutcome != MessageOutcome.CompletedSucessfully)
                    {
                        mLog.Log(LogLevel.Error, "Messaging Failure calling ActivateDevice", "MessageOutcome = " + messageResponse.MessageOutcome);
                        SendActivationFailureMessage(loggingContext, null);
                        return;
                    }

                    if (activationOutcome.ActivationReturnCodes == ActivationReturnCodes.Success)
                    {
                        mLog.Log(LogLevel.Info, "ActivateDevice completed successfully");
                        SetActivateResultMessage setActivateResultMessage = new SetActivateResultMessage
                        {
                            ActivateResult = ActivateResult.Success,
                            IsReactivation = this._activationInformation.DatabaseDeviceStatus.Equals(DatabaseDeviceStatus.Reset)
                        };
                        BrainPuppet.InvokeFrontEndAction(loggingContext, setActivateResultMessage);
                    }
                    else
                    {
                        mLog.Log(LogLevel.Warn, "Error returned while trying to activate device", activationOutcome.ActivationReturnCodes.ToString());
                        this.SendActivationFailureMessage(loggingContext, activationOutcome);
                    }
                }
                catch (Exception e)
                {
                    mLog.LogException(LogLevel.Error, "Error while telling frontend about activation result.", e);
                }
            }
        }

        /// <summary>
        /// Also reads the stored device status for IsReactivation, so it depends on
        /// GetActivationInformationCompleted having stored the information.
        /// </summary>
        private void SendActivationFailureMessage(LoggingContext loggingContext, ActivationOutcome activationOutcome)
        {
            SetActivateResultMessage setActivateResultMessage = new SetActivateResultMessage();
            setActivateResultMessage.ActivateResult = ActivateResult.Error;
            setActivateResultMessage.IsReactivation = this._activationInformation.DatabaseDeviceStatus.Equals(DatabaseDeviceStatus.Reset);
            if (activationOutcome == null)
            {
                setActivateResultMessage.Error = "Activation_FinishStageError_GenericError";
            }
            else
            {
                // Maps each known return code to a front-end string key; any code not listed gives
                // the general non-user error.
                switch (activationOutcome.ActivationReturnCodes)
                {
                    case ActivationReturnCodes.InvalidDeviceID:
                        {
                            setActivateResultMessage.Error = "Activation_FinishStageError_InvalidDevice";
                            break;
                        }
                    case ActivationReturnCodes.BadPassphrase:
                        {
                            setActivateResultMessage.Error = "Activation_FinishStageError_PassphraseMismatch";
                            break;
                        }
                    case ActivationReturnCodes.BadDeviceStatus:
                        {
                            setActivateResultMessage.Error = "Activation_FinishStageError_NotInCreatedOrResetState";
                            break;
                        }
                    // Reuses the same no-connection key as the information step.
                    case ActivationReturnCodes.NotConnectedToManagementServer:
                        {
                            setActivateResultMessage.Error = "Activation_GetActiveInfoError_NoConnection";
                            break;
                        }
                    case ActivationReturnCodes.BadClientVersion:
                        {
                            setActivateResultMessage.Error = "Activation_FinishStageError_BadClient";
                            break;
                        }
                    default:
                        {
                            setActivateResultMessage.Error = "Activation_FinishStageError_GeneralNonUserError";
                            break;
                        }
                }
            }
            BrainPuppet.InvokeFrontEndAction(loggingContext, setActivateResultMessage);
        }

        /// <summary>
        /// Restarts the application only when the configuration asks to start the client after
        /// activation and the provisioning check returns 0; the check is skipped when the flag is
        /// false, and the base close always runs afterward.
        /// </summary>
        public override void HandleCloseApp(LoggingContext loggingContext)
        {
            DeviceHasBeenProvisionedOutput deviceHasBeenProvisionedOutput;
            if (_activationConfiguration.StartClientPostActivate && CheckDeviceProvisioned.Go(loggingContext, _protectionService, out deviceHasBeenProvisionedOutput) == 0)
            {
                BrainPuppet.RestartApplication(loggingContext);
            }

            base.HandleCloseApp(loggingContext);
        }


    }
        #endregion
}
