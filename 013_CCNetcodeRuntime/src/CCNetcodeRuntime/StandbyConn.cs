namespace CCNetcodeRuntime
{
    /// <summary>
    /// A connection kept on standby with its relay, channel, open time, nonce and key epoch.
    /// </summary>
    public sealed class StandbyConn
    {
        public object Gx;
        public object Hh;
        public RelayInfo Relay;
        public RelayChan Chan;
        public long OpenedMs;
        public byte[] Nonce8;
        public int KeyEpoch;
    }
}
