/*
 * A mutable struct of device and OS descriptors, so each assignment or argument passes a copy, and
 * changing that copy leaves the original unchanged.
 */
namespace EvteTo.Deem.Common.Utils
{
    public struct EventDecorationAttributes
    {
        public string Platform { get; set; }
        public string DeviceName { get; set; }
        public string DeviceSerialNo { get; set; }
        public string DeviceModel { get; set; }
        public string DeviceMake { get; set; }
        public string DeviceVersion { get; set; }
        public string Processor { get; set; }
        public string SystemType { get; set; }
        /// <summary>
        /// Unlike the other members, this is an unsigned 64-bit count, so it cannot go negative and
        /// is zero in a default instance, where the strings are null.
        /// </summary>
        public ulong MemoryBytes { get; set; }
        public string OSNameVersion { get; set; }
        public string OSVersion { get; set; }
        public string OSBuild { get; set; }
        public string OSCopyright { get; set; }
        public string OSMajorVersion { get; set; }
        public string OSMinorVersion { get; set; }
        public string OSPatchVersion { get; set; }
    }
}
