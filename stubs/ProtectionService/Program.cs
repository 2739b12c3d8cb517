// Stand-in for the protection service: the program, which runs the service until it is stopped.
using System;
using System.IO;
using System.Threading;
using Newtonsoft.Json;

namespace ProtectionService
{
    /// <summary>
    /// ProtectionService.config.json in the program's folder.
    /// </summary>
    public class ServiceSettings
    {
        public string ActivationCode { get; set; }
        public string StateFolder { get; set; } = "state";
        public int TransferDelayMilliseconds { get; set; } = 100;

        public static ServiceSettings Load()
        {
            string path = Path.Combine(AppContext.BaseDirectory, "ProtectionService.config.json");
            return File.Exists(path) ? JsonConvert.DeserializeObject<ServiceSettings>(File.ReadAllText(path)) : new ServiceSettings();
        }
    }

    public static class Program
    {
        public static int Main(string[] args)
        {
            string stateFolder = Path.Combine(AppContext.BaseDirectory, ServiceSettings.Load().StateFolder);
            int index = Array.IndexOf(args, "--state");
            if (index >= 0 && index + 1 < args.Length)
            {
                stateFolder = Path.GetFullPath(args[index + 1]);
            }
            new ProtectionServiceHost(stateFolder).Start();
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
