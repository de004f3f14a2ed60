namespace ZXAccel
{
    /// <summary>
    /// One row of the line list. Properties rather than fields, because the list's item template
    /// binds to them.
    /// </summary>
    public class LineInfo
    {
        public string LineId { get; set; }

        public string LineName { get; set; }

        public string LineIp { get; set; }

        public string LinePort { get; set; }

        public string LineDelay { get; set; }

        public string LineWifi { get; set; }
    }
}
