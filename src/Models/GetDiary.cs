/*
 * The answer to GetDiary: for each patient with appointments in the dates asked for, the patient's
 * identity and those appointments.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace IntegrateSystmOneService.Models
{
    [XmlRoot("ClientIntegrationResponse")]
    public class GetDiary
    {
        public DiaryResponse Response { get; set; }
    }

    public class DiaryResponse : ClientIntegrationResponse
    {
        [XmlElement("Result")]
        public List<DiaryResult> Result { get; set; } = new List<DiaryResult>();
    }

    public class DiaryResult
    {
        public Identity Identity { get; set; }

        [XmlElement("Appointment")]
        public List<DiaryAppointment> Appointment { get; set; } = new List<DiaryAppointment>();
    }

    public class DiaryAppointment
    {
        [XmlElement("AppointmentUID")]
        public string AppointmentUid { get; set; }
        public string Status { get; set; }
        /// <summary>"Telephone Appointment" for an appointment held by telephone.</summary>
        public string Flag { get; set; }
        public DiaryClinic Clinic { get; set; }
    }

    public class DiaryClinic
    {
        public string SiteName { get; set; }
        public string Username { get; set; }
        public DiarySlot Slot { get; set; }
    }

    public class DiarySlot
    {
        /// <summary>yyyy-MM-ddTHH:mm:ss</summary>
        public string DateTimeStart { get; set; }
        /// <summary>Minutes.</summary>
        public int Duration { get; set; }
        public string SlotType { get; set; }
    }
}
