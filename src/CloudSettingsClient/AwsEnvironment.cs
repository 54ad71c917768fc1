namespace CloudSettingsClient
{
    using System;

    /// <summary>
    /// Defines the default environment we connect to on AWS.
    /// </summary>
    public static class AwsEnvironment
    {
        /// <summary>
        /// Gets the scheme for the CloudFront distribution hosting the configuration files.
        /// </summary>
        public static string CloudFrontScheme => @"https";

        /// <summary>
        /// Gets the host name for the CloudFront distribution hosting the configuration files.
        /// </summary>
        public static string CloudFrontHost => @"rvtcfg.example";

        /// <summary>
        /// Gets the port for the CloudFront distribution hosting the configuration files.
        /// </summary>
        public static int CloudFrontPort => -1;

        /// <summary>
        /// Gets the prefix for the configuration service distribution on AWS.
        /// </summary>
        public static string CloudFrontPrefix => @"155b01e6d2";

        /// <summary>
        /// Gets the URI for the CloudFront distribution host name hosting the config.json configuration file.
        /// </summary>
        public static Uri CloudFrontUri => new UriBuilder(CloudFrontScheme, CloudFrontHost, CloudFrontPort,
           CloudFrontPrefix + @"/config.json").Uri;
    }
}
