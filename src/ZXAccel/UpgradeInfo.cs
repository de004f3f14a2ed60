namespace ZXAccel
{
    /// <summary>
    /// What the upgrade dialog shows and downloads. UpType 1 is a forced upgrade, which hides the
    /// cancel button and exits when the dialog closes.
    /// </summary>
    public class UpgradeInfo
    {
        public string UpDesc { get; set; }

        public string UpUrl { get; set; }

        public int UpType { get; set; }
    }
}
