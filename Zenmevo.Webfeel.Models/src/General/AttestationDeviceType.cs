/*
 * Device kinds for attestation: a generic component, a signature digitizer, and fingerprint, face
 * or eye sensors.
 */
namespace Zenmevo.Webfeel.Models.General
{
    public enum AttestationDeviceType
    {
        ComponenteGenerico = 1,
        DigitalizadorFirmas = 2,
        SensorBiometricoDactilar = 3,
        SensorBiometricoFacial = 4,
        SensorBiometricoOcular = 5
    }
}
