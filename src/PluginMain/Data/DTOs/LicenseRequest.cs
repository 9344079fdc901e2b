using System;
using System.Collections.Generic;
using Data.Models.Iiko;

namespace Data.DTOs
{
    /// <summary>
    /// The licence check request: the terminal, its front and the plugin.
    /// </summary>
    public class LicenseRequest
    {
        public RmsInfo Rms { get; set; }
        public RestaurantInfo Restaurant { get; set; }
        public GroupInfo Group { get; set; }
        public TerminalInfo Terminal { get; set; }
        public PluginInfo Plugin { get; set; }
        public Dictionary<string, object> AdditionalInfo { get; set; }
        public SystemInfo System { get; set; }
        public List<Guid> UsersAssotiations { get; set; }

        public LicenseRequest AddRmsInfo(int? crmId, string iikoUid, string iikoVersion, string companyName, string dealerName, string hwid)
        {
            Rms = new RmsInfo { CrmId = crmId, IikoUid = iikoUid, IikoVersion = iikoVersion, CompanyName = companyName, DealerName = dealerName, Hwid = hwid };
            return this;
        }

        public LicenseRequest AddRestourantInfo(Guid id, string name, string departmentCode, string legalName, string currency, string serverUrl)
        {
            Restaurant = new RestaurantInfo { Id = id, Name = name, DepartmentCode = departmentCode, LegalName = legalName, Currency = currency, ServerUrl = serverUrl };
            return this;
        }

        public LicenseRequest AddGroupInfo(Guid id, string name, string serviceMode)
        {
            Group = new GroupInfo { Id = id, Name = name, ServiceMode = serviceMode };
            return this;
        }

        public LicenseRequest AddTerminalInfo(Guid id, string name, bool isMainTerminal, string cultureName, TimeSpan utcOffset)
        {
            Terminal = new TerminalInfo { Id = id, Name = name, IsMainTerminal = isMainTerminal, CultureName = cultureName, UtcOffset = utcOffset };
            return this;
        }

        public LicenseRequest AddPluginInfo(string name, int licenseId, string sdkVersion, string mainPluginVersion, string mainPluginDllVersion, string updaterVersion, string instanceVersion)
        {
            Plugin = new PluginInfo { Name = name, LicenseId = licenseId, SdkVersion = sdkVersion, MainPluginVersion = mainPluginVersion, MainPluginDllVersion = mainPluginDllVersion, UpdaterVersion = updaterVersion, InstanceVersion = instanceVersion };
            return this;
        }

        public LicenseRequest AddAdditionalInfo(Dictionary<string, object> additionalInfo)
        {
            AdditionalInfo = additionalInfo;
            return this;
        }

        public LicenseRequest AddSystemInfo((string ComputerName, Dictionary<string, string> Info) systemInfo)
        {
            System = new SystemInfo { ComputerName = systemInfo.ComputerName, Info = systemInfo.Info };
            return this;
        }

        public LicenseRequest AddUsersAssotiations(List<Guid> usersAssotiations)
        {
            UsersAssotiations = usersAssotiations;
            return this;
        }
    }

    public class PluginInfo
    {
        public string Name { get; set; }
        public int LicenseId { get; set; }
        public string SdkVersion { get; set; }
        public string MainPluginVersion { get; set; }
        public string MainPluginDllVersion { get; set; }
        public string UpdaterVersion { get; set; }
        public string InstanceVersion { get; set; }
    }

    public class SystemInfo
    {
        public string ComputerName { get; set; }
        public Dictionary<string, string> Info { get; set; }
    }
}
