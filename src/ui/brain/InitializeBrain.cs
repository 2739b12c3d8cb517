/*
 * Runs at start: it builds the protection service wrapper, makes it the one UserPolicySettings
 * uses, chooses a brain from the service's state and the command line, and shows it. A service
 * that does not come online within the policy's IPC timeout gets the communication error brain; an
 * unprovisioned device gets the activation brain; otherwise at-rest encryption is set up and the
 * main or add-file brain is chosen. After the window closes, the brain and then the service are
 * disposed.
 */
using System;
using System.Linq;
using Dalvabex.API;
using Dalvabex.Client.Infrastructure.Configuration;
using Dalvabex.Client.Infrastructure.DeviceActivation;
using Dalvabex.Common.Infrastructure;
using ui.brain.Brains;
using ui.brain.Helpers;
using ui.brain.ProtectionService;

namespace ui.brain
{
    /// <summary>
    /// The start: connects to the protection service and picks the brain the window shows.
    /// </summary>
    public static class InitializeBrain
    {
        private static readonly Size DefaultSize = new Size(1000, 700);
        private static readonly Size MinSize = new Size(800, 600);

        public static void Go(string[] args, BrainApplicationContext brainApplicationContext)
        {
            LoggingContext loggingContext = new LoggingContext(true, LoggingContexts.HYBRID_APP_STARTUP, "Initializing brain");
            using (MethodLogging logging = new MethodLogging(loggingContext, "InitializeBrain.Go"))
            {
                ClientPolicySetting clientPolicySetting = DalvabexConfiguration.GetConfiguration("Policy", "ClientPolicySettings", new ClientPolicySetting());
                ProtectionServiceWrapper protectionService = new ProtectionServiceWrapper(loggingContext);
                UserPolicySettings.ProtectionService = protectionService;

                IBrain brain;
                DeviceHasBeenProvisionedOutput deviceHasBeenProvisionedOutput;
                if (!protectionService.ServerOnlineEvent.WaitOne(clientPolicySetting.ClientTimeoutWaitForIpcSeconds * 1000))
                {
                    logging.Log(LogLevel.Error, "The protection service did not come online.");
                    brain = new ServiceCommunicationErrorBrain(loggingContext, protectionService, brainApplicationContext);
                }
                else if (CheckDeviceProvisioned.Go(loggingContext, protectionService, out deviceHasBeenProvisionedOutput) != 0)
                {
                    ActivationConfiguration activationConfiguration = DalvabexConfiguration.GetConfiguration("Activation", "ActivationConfiguration", new ActivationConfiguration());
                    brain = new ActivationBrain(loggingContext, protectionService, brainApplicationContext, activationConfiguration, args.Contains("-silent"));
                }
                else
                {
                    InitializeAtRestEncryption.Go(loggingContext, protectionService, clientPolicySetting, true, false);
                    // The -addfile flag is looked at only on this branch and matched exactly, so
                    // -AddFile, or the flag on a device that still needs activation, has no
                    // effect.
                    brain = args.Contains("-addfile")
                        ? new AddFileBrain(loggingContext, protectionService, brainApplicationContext)
                        : (IBrain)new MainBrain(loggingContext, protectionService, brainApplicationContext);
                }

                protectionService.SetBrain(brain);
                // Blocks until the window is gone, so the disposals below run only after it
                // closes.
                brainApplicationContext.ShowForm(loggingContext, brain, DefaultSize, MinSize);

                (brain as IDisposable)?.Dispose();
                protectionService.Dispose(loggingContext, 5000);
            }
        }
    }
}
