namespace ZXAccel
{
    /// <summary>
    /// The user's connection choices, saved on exit so that mode and line outlive a restart.
    /// SelectLine holds the chosen line as encrypted JSON; empty means none chosen yet.
    /// </summary>
    public class UserSetting
    {
        public bool IsDriver { get; set; }

        public bool IsGlobal { get; set; }

        public string SelectLine { get; set; } = "";
    }
}
