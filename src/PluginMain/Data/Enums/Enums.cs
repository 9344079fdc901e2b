namespace Data.Enums
{
    public enum LicenseType
    {
        Gcs,
        Gcsc,
        ScsWs,
        ScscWs,
        Free,
        Fail,
        NotSupported,
        Unlicensed
    }

    public enum UpdateSource
    {
        Timer,
        Startup,
        Manual,
        CafeSessionClosed,
        Time,
        Instance,
        Server
    }

    public enum ConsoleAppMethod
    {
        CheckUpdate,
        UpdateMainPlugin,
        UpdateToVersion
    }

    public enum ConsoleAppMessageType
    {
        New,
        Result
    }

    public enum PluginComponentType
    {
        MainPlugin,
        Updater,
        Instance
    }

    public enum UpdaterType
    {
        Repo
    }

    public enum UpdateType
    {
        WithoutSchedule,
        Daily,
        WhenCafeSessionClosed
    }
}
