namespace ZXAccel
{
    /// <summary>
    /// One built-in rule partition: its name and what it covers.
    /// </summary>
    public class RulePartition
    {
        public string Key { get; set; }

        public string Text { get; set; }
    }
}
