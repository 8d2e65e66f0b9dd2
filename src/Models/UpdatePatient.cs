/*
 * The answer to UpdatePatientRecord: the appointment that was changed, when one was.
 */
using System.Xml.Serialization;

namespace IntegrateSystmOneService.Models
{
    [XmlRoot("ClientIntegrationResponse")]
    public class UpdatePatient
    {
        public UpdatePatientResponse Response { get; set; }
    }

    public class UpdatePatientResponse : ClientIntegrationResponse
    {
        [XmlElement("AppointmentUID")]
        public string AppointmentUid { get; set; }
    }
}
