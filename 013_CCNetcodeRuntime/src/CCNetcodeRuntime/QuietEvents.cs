namespace CCNetcodeRuntime
{
    /// <summary>The event codes known as quiet events.</summary>
    public static class QuietEvents
    {
        /// <summary>Whether the event code is in the known set.</summary>
        public static bool Known(int code)
        {
            switch (code)
            {
                case 195: case 196: case 197: case 198: case 199: case 202: case 203: case 204:
                case 210:
                    return true;
                default:
                    return false;
            }
        }
    }
}
