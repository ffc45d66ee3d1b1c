/*
 * Holds device and hub settings read from snake_case JSON keys and decides from the ownership
 * whether data should be harvested. It can also render itself as indented JSON with the HMAC
 * masked. Equality is by value over all stored properties.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Newtonsoft.Json;
using EvteTo.Deem.Common.Utils;

namespace EvteTo.Deem.Common.HubClient;

[ExcludeFromCodeCoverage]
public class HubSettings : ValueObject
{
    [JsonProperty(PropertyName = "device_uuid")]
    public string DeviceUuid { get; set; }

    [JsonProperty(PropertyName = "device_udid")]
    public string DeviceUdid { get; set; }

    [JsonProperty(PropertyName = "base_url")]
    public string BaseUrl { get; set; }

    [JsonProperty(PropertyName = "HMAC")]
    public string HMAC { get; set; }

    [JsonProperty(PropertyName = "sample_interval")]
    public int SampleInterval { get; set; }

    [JsonProperty(PropertyName = "checkin_interval")]
    public int CheckinInterval { get; set; }

    [JsonProperty(PropertyName = "host_name")]
    public string HostName { get; set; }

    [JsonProperty(PropertyName = "device_ownership")]
    public DeviceOwnershipState DeviceOwnership { get; set; } = DeviceOwnershipState.Unknown;

    [JsonProperty(PropertyName = "enrollment_uuid")]
    public string EnrollmentUUID { get; set; }

    [JsonProperty(PropertyName = "email")]
    public string Email { get; set; }

    /// <summary>
    /// True only for the two corporate ownership states; AnyType, EmployeeOwned and Unknown all
    /// give false.
    /// </summary>
    public bool ShouldHarvestData => (DeviceOwnership == DeviceOwnershipState.CorporateDedicated ||
                                      DeviceOwnership == DeviceOwnershipState.CorporateShared);

    /// <summary>
    /// Builds a copy with HMAC replaced by asterisks and serializes that copy, so the instance
    /// itself is left unchanged.
    /// </summary>
    public string RedactedDescription()
    {
        var hubSettings = new HubSettings()
        {
            DeviceUuid = DeviceUuid,
            DeviceUdid = DeviceUdid,
            BaseUrl = BaseUrl,
            HMAC = "*****",
            SampleInterval = SampleInterval,
            CheckinInterval = CheckinInterval,
            HostName = HostName,
            DeviceOwnership = DeviceOwnership,
            EnrollmentUUID = EnrollmentUUID,
            Email = Email
        };

        return JsonConvert.SerializeObject(hubSettings, Formatting.Indented);
    }

    /// <summary>
    /// Yields all ten properties, HMAC included, in a fixed order, so settings that differ only in
    /// HMAC are not equal.
    /// </summary>
    protected override IEnumerable<object> GetEqualityComponents()
    {
        yield return DeviceUuid;
        yield return DeviceUdid;
        yield return BaseUrl;
        yield return HMAC;
        yield return SampleInterval;
        yield return CheckinInterval;
        yield return HostName;
        yield return DeviceOwnership;
        yield return EnrollmentUUID;
        yield return Email;
    }

    /// <summary>
    /// Members get implicit values 0 to 4 in declaration order, so reordering them changes their
    /// numbers.
    /// </summary>
    public enum DeviceOwnershipState
    {
        AnyType,
        CorporateDedicated,
        EmployeeOwned,
        CorporateShared,
        Unknown
    }
}
