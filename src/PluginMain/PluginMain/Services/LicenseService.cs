/*
 * Builds a license request from restaurant, terminal, plugin, system and user-mapping data and
 * posts it to the license endpoint. It then turns the HTTP status into a license type and stores
 * it in the shared MainPlugin state for the rest of the plugin to read. Only an Accepted reply
 * grants the returned type, Forbidden shuts the plugin down, and any other status falls back to
 * Free.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using PluginMain.Helpers;
using Data.DTOs;
using Data.Abstractions;
using Data.Enums;
using PluginMain.Abstractions;
using Resto.Front.Api;

namespace PluginMain.Services
{
    internal class LicenseService : ILicenseService
    {
        private ILoggerService _logger;
        private IExternalServiceClient _externalServiceClient;
        private ISystemHandler _systemHandler;

        public LicenseService(ILoggerService logger, IExternalServiceClient externalServiceClient, ISystemHandler systemHandler)
        {
            _logger = logger;
            _externalServiceClient = externalServiceClient;
            _systemHandler = systemHandler;
        }

        /// <summary>
        /// updaterVersion may be null; it is sent as a null string. Every path sets
        /// MainPlugin.LicenseType before returning the same value.
        /// </summary>
        public async Task<LicenseType> TryCheckLicense(Version updaterVersion)
        {
            // The UTC offset is taken from the local clock at call time, so it reflects daylight
            // saving on the day of the check.
            var request = new LicenseRequest()
                .AddRmsInfo(IikoHelper.CrmId, IikoHelper.IikoUid, IikoHelper.IikoVersion.ToString(), IikoHelper.CompanyName, IikoHelper.DealerName, IikoHelper.Hwid)
                .AddRestourantInfo(IikoHelper.RestaurantId, IikoHelper.RestaurantName, IikoHelper.DepartmentCode, IikoHelper.LegalName, IikoHelper.Currency, IikoHelper.IikoServerUrl)
                .AddGroupInfo(IikoHelper.GroupId, IikoHelper.GroupName, IikoHelper.GroupServiceMode)
                .AddTerminalInfo(IikoHelper.TerminalId, IikoHelper.TerminalName, IikoHelper.IsMainTerminal, IikoHelper.CultureName, TimeZoneInfo.Local.GetUtcOffset(DateTime.Now))
                .AddPluginInfo(SettingsHelper.PluginName, SettingsHelper.LicenseId, IikoHelper.CurrentSdkVersion, SettingsHelper.MainPluginVersion.ToString(), SettingsHelper.MainPluginDllVersion.ToString(), updaterVersion?.ToString(), MainPlugin.InstancePluginVersion?.ToString())
                .AddAdditionalInfo(SettingsHelper.AdditionalInfo)
                .AddSystemInfo(_systemHandler.GetSystemInfo())
                .AddUsersAssotiations(SettingsHelper.UsersAssotiations);
            // The response body is only read in the Accepted branch.
            var (responseCode, licenseResponse) = await _externalServiceClient.Post<LicenseRequest, LicenseResponse>(SettingsHelper.CheckLicenseUrl, request);
            switch (responseCode)
            {
                // Only 202 counts as success; a plain 200 OK falls through to the Free default
                // below.
                case HttpStatusCode.Accepted:
                    MainPlugin.PluginId = licenseResponse.PluginId;
                    MainPlugin.LicenseType = licenseResponse.Type;
                    return licenseResponse.Type;
                // The error message is queued before Shutdown so the user sees why the plugin
                // stopped.
                case HttpStatusCode.Forbidden:
                    MainPlugin.LicenseType = LicenseType.Unlicensed;
                    PluginContext.Operations.AddErrorMessage(Properties.Resource.UnlicensedError, SettingsHelper.PluginName);
                    PluginContext.Shutdown("Unlicensed");
                    return LicenseType.Unlicensed;
            }
            // Any other status, such as a server error, degrades to Free instead of blocking the
            // plugin.
            _logger.Warn($"Update service not started LicenseType is '{responseCode}'");
            MainPlugin.LicenseType = LicenseType.Free;
            return LicenseType.Free;
        }
    }
}
