namespace AlveZa {
    /// <summary>
    /// Overall configuration for the service
    /// </summary>
    public class Configuration {
        /// <summary>
        /// Thumbprint of the X509 certificate used for the HTTPS server.
        /// </summary>
        public string CertificateThumbprint { get; set; }

        /// <summary>
        /// Port and address on which the service will respond
        /// </summary>
        public string Url { get; set; } = "https://127.0.0.1:9030/MineLix/";

        /// <summary>
        /// Maximum number of concurrent requests the service will handle.
        /// </summary>
        public int MaxConcurrentRequests { get; set; } = 100;

        /// <summary>
        /// Maximum number of concurrent requests the service will process.
        /// </summary>
        public int MaxConcurrentTasks { get; set; } = 1;
        /// <summary>
        /// Level of tracing.
        /// </summary>
        public int DebugLevel { get; set; }
    }
}
