// ReSharper disable once CheckNamespace - SDKVersion compatibility
namespace EvteTo.Deem.Common.Targets.Intelligence
{
    public static class NetworkAttributeName
    {
        // NIC attributes

        /// <summary>
        /// Date the driver was installed
        /// </summary>
        public const string DriverInstallDate = "driver_install_date";

        /// <summary>
        /// Name of the driver
        /// </summary>
        public const string DriverName = "driver_name";

        /// <summary>
        /// Device problem code as defined in <see cref="NetworkAdapterDriverProblemCode">driver_problem</see>
        /// </summary>
        public const string DriverProblem = "driver_problem";

        /// <summary>
        /// The detailed driver problem, when DriverProblem != NetworkAdapterDriverProblemCode.NONE
        /// This is an open ended description that includes details from the driver configuration
        /// along with a recommended solution in natural language, where available.
        /// </summary>
        public const string DriverProblemDescription = "driver_problem_description";

        /// <summary>
        /// Name of the provider
        /// </summary>
        public const string DriverProvider = "driver_provider";

        /// <summary>
        /// Date the driver was released
        /// </summary>
        public const string DriverPublishDate = "driver_published_date";

        /// <summary>
        /// Version of the driver
        /// </summary>
        public const string DriverVersion = "driver_version";

        /// <summary>
        /// NIC description
        /// </summary>
        public const string NicDescription = "nic_description";

        /// <summary>
        /// NIC manufacturer
        /// </summary>
        public const string NicManufacturer = "nic_manufacturer";

        /// <summary>
        /// NIC model
        /// </summary>
        public const string NicModel = "nic_model";

        /// <summary>
        /// Network Adapter Type
        /// </summary>
        public const string NicType = "nic_type";

        /// <summary>
        /// Physical Address
        /// </summary>
        public const string PhysicalAddress = "physical_address";

        // Wireless attributes

        /// <summary>
        /// A comma-separated list of available wifi modes
        /// see EnhNetworkAdapterDot11AvailableMode
        /// </summary>
        public const string Dot11AvailableModes = "dot11_available_modes";

        /// <summary>
        /// The authentication type
        /// see NetworkAdapterDot11AuthType
        /// </summary>
        public const string Dot11AuthType = "dot11_auth_type";

        /// <summary>
        /// The BSS available modes
        /// </summary>
        public const string Dot11BssAvailableModes = "dot11_bss_available_modes";

        /// <summary>
        /// The BSS wifi generation
        /// </summary>
        public const string Dot11BssWifiGeneration = "dot11_bss_wifi_generation";

        /// <summary>
        /// Whether WiFi Protected Setup is enabled for the basic service set
        /// </summary>
        public const string Dot11BssWpsEnabled = "dot11_bss_wps_enabled";

        /// <summary>
        /// A comma-separated list of WPS mode for the basic service set
        /// </summary>
        public const string Dot11BssWpsModes = "dot11_bss_wps_modes";

        /// <summary>
        /// The IP address of the WiFi basic service set
        /// </summary>
        public const string Dot11BssIpv4Address = "dot11_bss_ipv4address";

        /// <summary>
        /// The BSSID of the WiFi basic service set
        /// </summary>
        public const string Dot11Bssid = "dot11_bssid";

        /// <summary>
        /// The channel the WiFi connection is using
        /// </summary>
        public const string Dot11Channel = "dot11_channel";

        /// <summary>
        /// The encryption type for WiFi connection
        /// </summary>
        public const string Dot11Encryption = "dot11_encryption";

        /// <summary>
        /// The frequency the WiFi connection is using
        /// </summary>
        public const string Dot11Frequency = "dot11_frequency";

        /// <summary>
        /// The WiFi operational mode
        /// </summary>
        public const string Dot11Mode = "dot11_mode";

        /// <summary>
        /// The WiFi received signal strength (in dBm)
        /// </summary>
        public const string Dot11Rssi = "dot11_rssi";

        /// <summary>
        /// The 802.11 standard
        /// </summary>
        public const string Dot11SecurityStandard = "dot11_security_standard";

        /// <summary>
        /// The WiFi signal noise ratio
        /// </summary>
        public const string Dot11SignalNoise = "dot11_signal_noise";

        /// <summary>
        /// WiFi signal quality (as a percentage with 100 being the strongest)
        /// </summary>
        public const string Dot11SignalQuality = "dot11_signal_quality";

        /// <summary>
        /// The WiFi SSID
        /// </summary>
        public const string Dot11Ssid = "dot11_ssid";

        /// <summary>
        /// The WiFi generation
        /// </summary>
        public const string Dot11WifiGeneration = "dot11_wifi_generation";

        // IP attributes

        /// <summary>
        /// Comma-separated list of assigned IPv4 addresses
        /// </summary>
        public const string Ipv4Addresses = "ipv4_addresses";

        /// <summary>
        /// Whether DHCP is enabled for IPv4 on this network interface
        /// </summary>
        public const string Ipv4DhcpEnabled = "ipv4_dhcp_enabled";

        /// <summary>
        /// The IPv4 address of the DHCP server that assigned this network interface
        /// </summary>
        public const string Ipv4DhcpServer = "ipv4_dhcp_server";

        /// <summary>
        /// Comma-separated list of IPv4 DNS servers assigned to this network interface
        /// </summary>
        public const string Ipv4DnsServers = "ipv4_dns_servers";

        /// <summary>
        /// Whether IPv4 is enabled on this network interface
        /// </summary>
        public const string Ipv4Enabled = "ipv4_enabled";

        /// <summary>
        /// Comma-separated list of IPv4 addresses of gateways assigned to this network interface
        /// </summary>
        public const string Ipv4Gateways = "ipv4_gateways";

        /// <summary>
        /// Comma-separated list of assigned IPv6 addresses
        /// </summary>
        public const string Ipv6Addresses = "ipv6_addresses";

        /// <summary>
        /// Whether DHCP is enabled for IPv6 on this network interface
        /// </summary>
        public const string Ipv6DhcpEnabled = "ipv6_dhcp_enabled";

        /// <summary>
        /// The IPv6 address of the DHCP server that assigned this network interface
        /// </summary>
        public const string Ipv6DhcpServer = "ipv6_dhcp_server";

        /// <summary>
        /// Comma-separated list of IPv6 DNS servers assigned to this network interface
        /// </summary>
        public const string Ipv6DnsServers = "ipv6_dns_servers";

        /// <summary>
        /// Whether IPv6 is enabled on this network interface
        /// </summary>
        public const string Ipv6Enabled = "ipv6_enabled";

        /// <summary>
        /// Comma-separated list of IPv6 addresses of gateways assigned to this network interface
        /// </summary>
        public const string Ipv6Gateways = "ipv6_gateways";

        // IP Impairments

        /// <summary>
        /// Breadcrumb indicating an impairment at Layer 2.
        /// </summary>
        public const string L2ConnectionBreadcrumb = "l2_connection_breadcrumb";

        /// <summary>
        /// The current average Rx transfer speed (in bits per second)
        /// </summary>
        public const string L2RxAvgBps = "l2_rx_avg_bps";

        /// <summary>
        /// The interface Rx transfer speed (in bits per second)
        /// </summary>
        public const string L2RxLinkSpeedBitsPs = "l2_rx_link_speed_bits_ps";

        /// <summary>
        /// The current average Tx transfer speed (in bits per second)
        /// </summary>
        public const string L2TxAvgBps = "l2_tx_avg_bps";

        /// <summary>
        /// The interface Tx transfer speed (in bits per second)
        /// </summary>
        public const string L2TxLinkSpeedBitsPs = "l2_tx_link_speed_bits_ps";

        /// <summary>
        /// The discovered IPv4 Gateway Address for the device.
        /// </summary>
        public const string Ipv4GwAddr = "ipv4_gw_addr";

        /// <summary>
        /// The average time in ms to get a response from the IPv4 gateway.
        /// </summary>
        public const string Ipv4GwAvgResp = "ipv4_gw_avg_resp";
        
        /// <summary>
        /// The ratio of IPv4 ping requests sent to the gateway that are not responded to.
        /// </summary>
        public const string Ipv4GwPacketLossRate = "ipv4_gw_packet_loss_rate";
        
        /// <summary>
        /// The discovered IPv6 Gateway Address for the device.
        /// </summary>
        public const string Ipv6GwAddr = "ipv6_gw_addr";

        /// <summary>
        /// The average time in ms to get a response from the IPv6 gateway.
        /// </summary>
        public const string Ipv6GwAvgResp = "ipv6_gw_avg_resp";

        /// <summary>
        /// The ratio of IPv6 ping requests sent to the gateway that are not responded to.
        /// </summary>
        public const string Ipv6GwPacketLossRate = "ipv6_gw_packet_loss_rate";

        /// <summary>
        /// The predefined IPv4 WAN target address for Internet Connectivity.
        /// </summary>
        public const string Ipv4WanDnsTargetAddr = "ipv4_wan_dns_target_addr";

        /// <summary>
        /// The average time in ms to get a response from the IPv4 WAN test target.
        /// </summary>
        public const string Ipv4WanDnsAvgResp = "ipv4_wan_dns_avg_resp";

        /// <summary>
        /// The ratio of IPv4 ping requests sent to the WAN test target that are not responded to.
        /// </summary>
        public const string Ipv4WanDnsPacketLossRate = "ipv4_wan_dns_packet_loss_rate";

        /// <summary>
        /// The predefined IPv6 WAN target address for Internet Connectivity.
        /// </summary>
        public const string Ipv6WanDnsTargetAddr = "ipv6_wan_dns_target_addr";

        /// <summary>
        /// The average time in ms to get a response from the IPv6 WAN test target.
        /// </summary>
        public const string Ipv6WanDnsAvgResp = "ipv6_wan_dns_avg_resp";

        /// <summary>
        /// The ratio of IPv6 ping requests sent to the WAN test target that are not responded to.
        /// </summary>
        public const string Ipv6WanDnsPacketLossRate = "ipv6_wan_dns_packet_loss_rate";
    }
}
