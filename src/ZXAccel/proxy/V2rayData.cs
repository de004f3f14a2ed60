namespace ZXAccel.proxy
{
    /// <summary>
    /// v2ray core configs, used as string.Format templates (braces doubled): {0} the line's IP,
    /// {1} the user's uuid, {2} the line's port. Both offer SOCKS on 127.0.0.1:5008 for the
    /// virtual adapter and HTTP on HTTP_PORT for the system proxy.
    /// </summary>
    public static class V2rayData
    {
        /// <summary>
        /// The local HTTP inbound, which AccelTools.UpdateSystemProxy points Windows at.
        /// </summary>
        public const string HTTP_PORT = "5009";

        private const string HEAD = "{{\"log\": {{\"loglevel\": \"warning\"}}, "
            + "\"inbounds\": ["
            + "{{\"tag\": \"socks-in\", \"listen\": \"127.0.0.1\", \"port\": 5008, \"protocol\": \"socks\", \"settings\": {{\"auth\": \"noauth\", \"udp\": true}}}}, "
            + "{{\"tag\": \"http-in\", \"listen\": \"127.0.0.1\", \"port\": " + HTTP_PORT + ", \"protocol\": \"http\", \"settings\": {{}}}}], "
            + "\"outbounds\": ["
            + "{{\"tag\": \"proxy\", \"protocol\": \"vmess\", \"settings\": {{\"vnext\": [{{\"address\": \"{0}\", \"port\": {2}, \"users\": [{{\"id\": \"{1}\", \"alterId\": 0}}]}}]}}}}, "
            + "{{\"tag\": \"direct\", \"protocol\": \"freedom\", \"settings\": {{}}}}], ";

        /// <summary>
        /// 全部加速: no rule, so everything takes the first outbound, the line.
        /// </summary>
        public const string PROXY_GLOBAL_CONFIG = HEAD + "\"routing\": {{\"rules\": []}}}}";

        /// <summary>
        /// 仅加速国外: private and mainland-China addresses and domains go direct, the rest
        /// through the line.
        /// </summary>
        public const string PROXY_PART_CONFIG = HEAD + "\"routing\": {{\"domainStrategy\": \"IPIfNonMatch\", \"rules\": ["
            + "{{\"type\": \"field\", \"outboundTag\": \"direct\", \"ip\": [\"geoip:private\", \"geoip:cn\"]}}, "
            + "{{\"type\": \"field\", \"outboundTag\": \"direct\", \"domain\": [\"geosite:cn\"]}}]}}}}";
    }
}
