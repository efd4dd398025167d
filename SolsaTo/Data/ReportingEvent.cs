namespace SolsaTo.Data
{
    /// <summary>
    /// A road event reported by a driver; Time is in unix seconds (UTC).
    /// </summary>
    public class ReportingEvent
    {
        public string Id { get; set; }
        public string Type { get; set; }
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public string Description { get; set; }
        public long Time { get; set; }
        public int Verify { get; set; }
        public int Dispute { get; set; }
        public bool HasAttachment { get; set; }
    }
}
