/*
 * One appointment in the clinical system's diary, as returned to the local client. Dates are
 * yyyy-MM-ddTHH:mm:ss; AppointmentStatus is 1 booked, 2 arrived, 3 in progress, 4 finished,
 * 5 cancelled, 6 did not attend.
 */
namespace Integrate.SharedSchemas.LocalServiceApi.Appointment
{
    public class AppointmentSlot : LocalServiceRecord
    {
        public string IntegrationPatientId { get; set; }
        public string IntegrationAppointmentId { get; set; }
        public string IntegrationDoctorId { get; set; }
        public string IntegrationLocationId { get; set; }
        public string IntegrationAppointmentTypeId { get; set; }
        public string AppointmentStatus { get; set; }
        public string StartDate { get; set; }
        public string EndDate { get; set; }
        public string SlotLength { get; set; }
    }
}
