/*
 * The answer to UpdatePatientRecord: the appointment that was changed, when one was.
 */
namespace IntegrateSystmOneService.Models
{
    [System.Xml.Serialization.XmlRoot("ClientIntegrationResponse")]
    public class UpdatePatient
    {
        public UpdatePatientResponse Response { get; set; }
    }

    public class UpdatePatientResponse : ClientIntegrationResponse
    {
        [System.Xml.Serialization.XmlElement("AppointmentUID")]
        public string AppointmentUid { get; set; }
    }
}
