using System;

namespace Data.Models.Iiko
{
    public class RmsInfo
    {
        public int? CrmId { get; set; }
        public string IikoUid { get; set; }
        public string IikoVersion { get; set; }
        public string CompanyName { get; set; }
        public string DealerName { get; set; }
        public string Hwid { get; set; }
    }

    public class RestaurantInfo
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string DepartmentCode { get; set; }
        public string LegalName { get; set; }
        public string Currency { get; set; }
        public string ServerUrl { get; set; }
    }

    public class GroupInfo
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string ServiceMode { get; set; }
    }

    public class TerminalInfo
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public bool IsMainTerminal { get; set; }
        public string CultureName { get; set; }
        public TimeSpan UtcOffset { get; set; }
    }
}
