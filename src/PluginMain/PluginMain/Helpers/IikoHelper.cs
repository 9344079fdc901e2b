/*
 * Gathers facts about the host restaurant, terminal and front application into static read-only
 * properties, filled by one call to SetProps. SetProps runs a fixed sequence: SDK queries, which
 * also build the log and config paths; a backward scan of the plugin log for the SDK version and
 * of the cash server log for the hardware id and parent process id; an HTTP request keyed by CRM
 * id and hardware id whose HTML gives the dealer name; and a read of config.xml for the server
 * URL. The file and network steps log their own exceptions and leave their values at defaults, but
 * SDK exceptions reach the caller.
 */
using PluginMain.Abstractions;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace PluginMain.Helpers;

internal static class IikoHelper
{
    /// <summary>
    /// Resolved once, at type initialization, so the DI container must be ready before this class
    /// is first touched.
    /// </summary>
    private static readonly IPluginLogger _logger = DependencyInjectionHelper.GetService<IPluginLogger>();
    /// <summary>
    /// Name of the folder that holds this assembly, not a full path; it becomes part of the plugin
    /// log file name.
    /// </summary>
    private static readonly string _pluginPathName = Path.GetFileName(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));
    /// <summary>
    /// Queried from the host at type initialization, unlike the other values, which wait for
    /// SetProps.
    /// </summary>
    private static readonly IReadOnlyList<string> _supportedSdkVersions = Resto.Front.Api.PluginContext.Integration.GetSupportedApiVersions(true);

    private static string _pluginLogFullName;
    private static string _cashServerLogFullName;
    private static string _iikoFrontConfigFileName;
    private static Guid _restaurantId;
    private static string _restaurantName;
    private static string _departmentCode;
    private static string _legalName;
    private static string _currency;
    private static string _companyName;
    private static int? _crmId;
    private static string _iikoUid;
    private static Guid _groupId;
    private static string _groupName;
    private static string _groupServiceMode;
    private static Guid _terminalId;
    private static string _terminalName;
    private static bool _isMainTerminal;
    private static string _cultureName;
    private static CultureInfo _culture;
    private static string _dealerName;
    private static Version _iikoVersion;
    private static string _currentSdkVersion;
    private static string _hwid;
    private static int _frontProcessId;
    private static string _iikoServerUrl;

    public static Guid RestaurantId => _restaurantId;
    public static string RestaurantName => _restaurantName;
    public static string DepartmentCode => _departmentCode;
    public static string LegalName => _legalName;
    public static string Currency => _currency;
    public static string CompanyName => _companyName;
    public static int? CrmId => _crmId;
    public static string IikoUid => _iikoUid;
    public static Guid GroupId => _groupId;
    public static string GroupName => _groupName;
    public static string GroupServiceMode => _groupServiceMode;
    public static Guid TerminalId => _terminalId;
    public static string TerminalName => _terminalName;
    public static bool IsMainTerminal => _isMainTerminal;
    public static string CultureName => _cultureName;
    public static CultureInfo Culture => _culture;
    /// <summary>
    /// Throws until SetPropsFromSdk has run, instead of returning null.
    /// </summary>
    public static Version IikoVersion => _iikoVersion ?? throw new NullReferenceException($"You must first call the {nameof(SetProps)} method");
    /// <summary>
    /// Also throws after SetProps if the plugin log held no matching line, because the value is
    /// only set from that scan.
    /// </summary>
    public static string CurrentSdkVersion => string.IsNullOrWhiteSpace(_currentSdkVersion) ? 
        throw new NullReferenceException($"You must first call the {nameof(SetProps)} method") : _currentSdkVersion;
    public static IReadOnlyList<string> SupportedSdkVersion => _supportedSdkVersions;
    public static string Hwid => _hwid;
    public static string DealerName => _dealerName;
    public static int FrontProcessId => _frontProcessId;
    public static string IikoServerUrl => _iikoServerUrl;

    /// <summary>
    /// The order matters: SetPropsFromSdk fills the paths, CrmId and _iikoVersion that the later
    /// steps read, and the hardware id found in the cash server log is required by the dealer
    /// request.
    /// </summary>
    public static async Task SetProps()
    {
        SetPropsFromSdk();
        SetVersionsFromLogFile();
        SetHwidFromLogFile();
        await SetDealerName();
        TrySetIikoServerUrl();
    }

    private static void SetPropsFromSdk()
    {
        var hostRestaurant = Resto.Front.Api.PluginContext.Operations.GetHostRestaurant();
        var hostTerminalsGroup = Resto.Front.Api.PluginContext.Operations.GetHostTerminalsGroup();
        var hostTerminal = Resto.Front.Api.PluginContext.Operations.GetHostTerminal();
        var terminalSettings = Resto.Front.Api.PluginContext.Operations.GetHostTerminalSettings();
        // Storage path cut back to its CashServer folder, so the Logs folder and config.xml are
        // looked for there and not in a plugin subfolder.
        var trimmedPath = TrimPath(Resto.Front.Api.PluginContext.Integration.GetDataStorageDirectoryPath());
        _pluginLogFullName = $"{trimmedPath}Logs/plugin-{_pluginPathName}.log";
        _cashServerLogFullName = $"{trimmedPath}Logs/cash-server.log";
        _iikoFrontConfigFileName = $"{trimmedPath}config.xml";
        _restaurantId = hostRestaurant.DepartmentId;
        _restaurantName = hostRestaurant.Name;
        _groupId = hostTerminalsGroup.Id;
        _groupName = hostTerminalsGroup.Name;
        _groupServiceMode = hostTerminalsGroup.ServiceMode.ToString();
        _terminalId = hostTerminal.Id;
        _terminalName = hostTerminal.Name;
        _isMainTerminal = terminalSettings.IsMainTerminal;
        _cultureName = terminalSettings.UICulture.Name;
        _crmId = hostRestaurant.CrmId;
        _legalName = hostRestaurant.LegalName;
        _currency = hostRestaurant.Currency.ShortName;
        _companyName = hostRestaurant.CompanyName;
        _iikoUid = hostRestaurant.IikoUid;
        _departmentCode = hostRestaurant.DepartmentCode;
        // Version.Parse throws on text it cannot parse, and nothing here catches that.
        _iikoVersion = Version.Parse(Resto.Front.Api.PluginContext.Integration.GetApplicationVersion());
        _culture = terminalSettings.UICulture;
    }

    private static void SetHwidFromLogFile()
    {
        try
        {
            // Returns at once on a repeated call after a successful scan, so the log is read only
            // until a hardware id is found.
            if (!string.IsNullOrWhiteSpace(_hwid))
                return;

            if (!CrmId.HasValue)
            {
                _logger.Warn("Cannot get HWID - crm id is null");
                return;
            }

            // FileShare.ReadWrite lets the file be opened while the cash server keeps writing to
            // it.
            using var fs = new FileStream(_cashServerLogFullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var streamReader = new StreamReader(fs, Encoding.UTF8);

            string line1 = null;
            string line2 = null;
            fs.Seek(0, SeekOrigin.End);
            long position = fs.Length;
            // Walks backwards one byte at a time. At each newline the reader is resynced and reads
            // the line that follows it. The patterns are tested on line1, the line read at the
            // previous newline, so lines are examined newest first, one newline behind.
            while (position > 0)
            {
                fs.Seek(--position, SeekOrigin.Begin);
                streamReader.DiscardBufferedData();
                if (fs.ReadByte() == '\n')
                {
                    if (!string.IsNullOrWhiteSpace(line1))
                    {
                        var hwidRegex = new Regex(@"[$]\d+[.]\d+[$](\w{40})");
                        var match = hwidRegex.Match(line1);
                        // Keeps the whole match, the dollar-delimited prefix included, and only if
                        // no id was stored yet.
                        _hwid = match != null && match.Success && string.IsNullOrEmpty(_hwid) ? match.Value : _hwid;
                        var frontProcessRegex = new Regex(@"ParentProcessId=\d{1,5}");
                        match = frontProcessRegex.Match(line1);
                        // The prefix is stripped before parsing, e.g. "ParentProcessId=4312" gives
                        // 4312. The id stays 0 when no line matches.
                        _frontProcessId = match != null && match.Success && _frontProcessId == default ? int.Parse(match.Value.Replace("ParentProcessId=", string.Empty)) : _frontProcessId;
                        // Stops as soon as both values are known. Otherwise it scans back to the
                        // start of the file.
                        if (!string.IsNullOrEmpty(_hwid) && _frontProcessId > default(int))
                            break;
                    }
                    line1 = line2;
                    line2 = streamReader.ReadLine();
                }
                else if (position == default)
                {
                    line1 = line2;
                    line2 = streamReader.ReadLine();
                }
            }
            _logger.Info($"iikoFront process id: {(_frontProcessId == default ? "Not Found" : (object)_frontProcessId)}");
        }
        catch (Exception exception)
        {
            _logger.Error(exception);
        }
    }

    private static void SetVersionsFromLogFile()
    {
        try
        {
            if (!string.IsNullOrWhiteSpace(_currentSdkVersion))
                return;

            // Opened with shared read/write so the active log can be read while it is being
            // written.
            using var fs = new FileStream(_pluginLogFullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);

            fs.Seek(0, SeekOrigin.End);
            var buffer = new byte[1024];
            var position = fs.Length;
            var result = new StringBuilder();
            // Reads 1024-byte blocks from the end and prepends each one to the accumulated text,
            // so a line split across two blocks is matched once both blocks are in.
            while (position > 0)
            {
                var readSize = Math.Min(buffer.Length, position);
                position -= readSize;
                fs.Seek(position, SeekOrigin.Begin);
                fs.Read(buffer, 0, (int)readSize);
                var text = Encoding.UTF8.GetString(buffer, 0, (int)readSize);
                result.Insert(0, text);
                var combinedText = result.ToString();
                if (string.IsNullOrWhiteSpace(_currentSdkVersion))
                {
                    var versionRegex = new Regex(@"Initialized as (V\d?\w+) plugin");
                    var matches = versionRegex.Matches(combinedText);
                    if (matches.Count > 0)
                        _currentSdkVersion = matches[matches.Count - 1].Groups[1].Value.ToLower();
                }
                // Stops reading once the SDK version is found, as long as _iikoVersion was already
                // set by SetPropsFromSdk. If no line matches, the whole file is read.
                if (! (string.IsNullOrWhiteSpace(_currentSdkVersion) || _iikoVersion == null))
                    return;
            }
        }
        catch (Exception exception)
        {
            _logger.Error(exception);
        }
    }

    private static async Task SetDealerName()
    {
        var dealerHtmlCode = await TryGetDealerInfo();
        if (string.IsNullOrWhiteSpace(dealerHtmlCode))
        {
            _logger.Warn("Cannot set dealer name");
            return;
        }
        // The result may still be empty if the HTML has no h1 element, because TryGetDealerName
        // logs the error and returns an empty string.
        _dealerName = TryGetDealerName(dealerHtmlCode);
    }

    private static async Task<string> TryGetDealerInfo()
    {
        try
        {
            // The throw is caught below, so a missing hardware id is logged and gives an empty
            // result, like any failed request.
            if (string.IsNullOrWhiteSpace(_hwid))
                throw new Exception("Cannot get dealer info - hwid is null");

            var request = $"{SettingsHelper.PartnersUrl}?crmId={CrmId}&salt={_hwid}";
            using var client = new HttpClient();
            var response = await client.GetAsync(request);
            var responseHtml = await response.Content.ReadAsStringAsync();
            // The body is read before the status check so that an error response's text can be
            // included in the logged message.
            if (!response.IsSuccessStatusCode)
                throw new Exception($"Send request error. Status code '{response.StatusCode}' - {responseHtml}");

            return responseHtml;
        }
        catch (Exception exception)
        {
            _logger.Error(exception);
            return string.Empty;
        }
    }

    private static void TrySetIikoServerUrl()
    {
        try
        {
            var iikoConfigDocument = XDocument.Load(_iikoFrontConfigFileName);
            if (iikoConfigDocument == null)
                return;
            var serverUrlNode = iikoConfigDocument.Root.Element("serverUrl");
            if (serverUrlNode == null)
            {
                _logger.Error("Failed to get server url - element not found.");
                return;
            }
            // Lowercases the value and removes every "resto" substring wherever it occurs, e.g. a
            // value ending in "/Resto" ends in "/" afterwards.
            _iikoServerUrl = serverUrlNode.Value.ToLower().Replace("resto", string.Empty);
        }
        catch (Exception ex)
        {
            _logger.Error($"Failed to get server url: {ex}");
        }
    }

    private static string TryGetDealerName(string html)
    {
        try
        {
            // Only the first h1 element is used. Singleline lets its content span several lines.
            var title = Regex.Match(html, @"<h1[^>]*>(.*?)</h1>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (!title.Success)
                throw new Exception("Not a single node with the 'h1' tag in the html.");
            // Strips any nested tags and trims, e.g. "<b> Name </b>" becomes "Name".
            return Regex.Replace(title.Groups[1].Value, @"<[^>]*>", String.Empty).Trim();
        }
        catch (Exception exception)
        {
            _logger.Error(exception);
            return string.Empty;
        }
    }

    /// <summary>
    /// Cuts after the last occurrence of folderName and appends a backslash, e.g.
    /// "D:\Data\CashServer\PluginsData\X" becomes "D:\Data\CashServer\". A path without the folder
    /// is returned unchanged, with no separator appended.
    /// </summary>
    private static string TrimPath(string path, string folderName = "CashServer")
    {
        int index = path.LastIndexOf(folderName);
        if (index == -1)
        {
            return path;
        }
        return path.Substring(0, index + folderName.Length) + "\\";
    }
}
