using System;
using System.Threading.Tasks;
using Data.Enums;

namespace PluginMain.Abstractions
{
    public interface ILicenseService
    {
        Task<LicenseType> TryCheckLicense(Version updaterVersion);
    }
}
