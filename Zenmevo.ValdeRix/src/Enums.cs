namespace Zenmevo.ValdeRix
{
    /// <summary>
    /// Act.ActTypeID values. ATTACHMENTS is the file attachment act (File.xsd). For the nursing
    /// acts the same value is written as the patient's ParticipationType, which is what
    /// EnfermeriaIO filters on (20 and 21).
    /// </summary>
    public enum ActTypes
    {
        ATTACHMENTS = 3,
        ControlMedicacion = 20,
        ControlEnfermeria = 21
    }
}
