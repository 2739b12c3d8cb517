// Stand-in for the maker's resource library: the English strings the program asks for.
using System.Collections.Generic;

namespace Dalvabex.Client.Resources
{
    public enum StringNames
    {
        ATREST_GENERAL_ERROR,
        ATREST_INIT_FAILURE,
        ATREST_MESSAGE_TITLE,
        ATREST_NO_EXISTING_KEYSET,
        ATREST_NO_FILEVERSIONS_USING_KEYSET,
        ATREST_NO_LISTENING_ENCRYPTORS,
        Res_Product_Name,
        Res_Vendor_URL
    }

    public static class ResourceHelper
    {
        private static readonly Dictionary<StringNames, string> _strings = new Dictionary<StringNames, string>
        {
            { StringNames.ATREST_GENERAL_ERROR, "At-rest encryption error" },
            { StringNames.ATREST_INIT_FAILURE, "At-rest encryption could not be initialized." },
            { StringNames.ATREST_MESSAGE_TITLE, "At-rest encryption" },
            { StringNames.ATREST_NO_EXISTING_KEYSET, "No at-rest encryption keyset exists for the company; nothing to initialize." },
            { StringNames.ATREST_NO_FILEVERSIONS_USING_KEYSET, "No file versions use the at-rest encryption keyset yet." },
            { StringNames.ATREST_NO_LISTENING_ENCRYPTORS, "No encryptor is listening for the at-rest encryption keyset." },
            { StringNames.Res_Product_Name, "Program" },
            { StringNames.Res_Vendor_URL, "https://www.example.com/" }
        };

        public static string GetResourceString(StringNames name) => _strings[name];
    }
}

namespace Dalvabex.Common.Infrastructure
{
    public static class OSInfo
    {
        public static string ShortMachineName => System.Environment.MachineName;
    }
}

namespace Dalvabex.Client.Infrastructure.Helpers
{
    public enum UrlIdentifiers
    {
        Help
    }

    public static class UrlHelper
    {
        /// <summary>
        /// Builds the URL of a page of the management server: the override (a format whose {0} is the
        /// culture) where one is given, else the server of the activation URL.
        /// </summary>
        public static bool CreateUrlFromFormat(UrlIdentifiers identifier, string activationUrl, string overrideFormat, string cultureInfoName, out string url)
        {
            url = null;
            if (!string.IsNullOrEmpty(overrideFormat))
            {
                url = string.Format(overrideFormat, cultureInfoName);
                return true;
            }
            if (!System.Uri.TryCreate(activationUrl, System.UriKind.Absolute, out System.Uri server))
            {
                return false;
            }
            url = $"{server.GetLeftPart(System.UriPartial.Authority)}/{identifier.ToString().ToLowerInvariant()}/{cultureInfoName}/";
            return true;
        }
    }
}
