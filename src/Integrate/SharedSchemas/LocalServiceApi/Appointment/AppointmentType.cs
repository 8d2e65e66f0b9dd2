/*
 * A kind of appointment slot offered by the clinical system.
 */
namespace Integrate.SharedSchemas.LocalServiceApi.Appointment
{
    public class AppointmentType : LocalServiceRecord
    {
        public string IntegrationAppointmentTypeId { get; set; }
        public string IntegrationAppointmentTypeDescription { get; set; }
    }
}
