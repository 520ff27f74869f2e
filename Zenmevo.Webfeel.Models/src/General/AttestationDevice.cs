/*
 * Pairs a device model name with its attestation device type.
 */
namespace Zenmevo.Webfeel.Models.General
{
    public class AttestationDevice
    {
        public string Model { get; set; }

        public AttestationDeviceType AttestationDeviceType { get; set; }
    }
}
