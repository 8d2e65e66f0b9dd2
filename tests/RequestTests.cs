/*
 * Each request sent to the service's port, answered from the stand-in's sample
 * practice (stubs/ClinicalSystemStandIn/sample-data.xml), which is started fresh for each test.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using Xunit;

namespace IntegrateSystmOneService.Tests
{
    public class RequestTests : IDisposable
    {
        private readonly StandIn _standIn = new StandIn();
        private readonly TestService _service = TestService.Start();

        public void Dispose()
        {
            _service.Stop();
            _standIn.Dispose();
        }

        /// <summary>
        /// JArray.Parse throws when the reply is an object such as {"status":false}, so using List
        /// on a failing request fails the test rather than returning an empty list.
        /// </summary>
        private static JArray List(string requestType, object arguments = null, bool filterOutVirtualAppointments = false) =>
            JArray.Parse(TestService.Request(requestType, arguments, filterOutVirtualAppointments));

        /// <summary>
        /// Keeps the reply's order, and gives null for an item without the field.
        /// </summary>
        private static string[] Values(JArray list, string name) => list.Select(item => (string)item[name]).ToArray();

        private static string StatusOf(string appointmentId) =>
            (string)List("GetAllAppointments").Single(a => (string)a["integration_appointment_id"] == appointmentId)["appointment_status"];

        [Fact]
        public void GetDoctors_ListsOnlyClinicianWhoSeePatients()
        {
            var doctors = List("GetDoctors");
            Assert.Equal(new[] { "ahart", "tokafor" }, Values(doctors, "integration_doctor_id"));
            Assert.Equal("Hart", (string)doctors[0]["last_name"]);
        }

        [Fact]
        public void GetDoctorsFromIdList_KeepsTheIdsAskedFor()
        {
            // Three ids are asked for and only one comes back, so ids that match no listed doctor
            // are dropped without an error.
            Assert.Equal(new[] { "tokafor" }, Values(List("GetDoctorsFromIdList", new { ids = new[] { "tokafor", "slane", "nobody" } }), "integration_doctor_id"));
        }

        [Fact]
        public void GetPatients_FetchesThePatientsOfTheWindowsAppointments_ByNhsAndPseudoNumber()
        {
            var patients = List("GetPatients");
            // Distinct and OrderBy are needed because the reply is not checked for order and may
            // hold a patient more than once; each id ends in ":NHS" or ":PN" by the kind of
            // number.
            Assert.Equal(new[] { "9434765870:NHS", "9434765919:NHS", "P78345612:PN" },
                Values(patients, "integration_patient_id").Distinct().OrderBy(id => id));
            Assert.Equal("Reeve", (string)patients.First(p => (string)p["integration_patient_id"] == "P78345612:PN")["last_name"]);
        }

        [Fact]
        public void GetPatientsFromIdList_ReadsNhsAndPseudoNumbers_AndSkipsUnknownPatients()
        {
            var patients = List("GetPatientsFromIdList", new { ids = new[] { "P78345612:PN", "1111111111:NHS", "9434765919:NHS" } });
            // The unknown 1111111111:NHS is skipped, and the other two keep the order they were
            // asked in, which is why patients[1] is the 9434765919 patient.
            Assert.Equal(new[] { "P78345612:PN", "9434765919:NHS" }, Values(patients, "integration_patient_id"));
            var oliver = patients[1];
            Assert.Equal("14/03/1968", (string)oliver["dob"]);
            Assert.Equal("1", (string)oliver["sex"]);
            Assert.Equal("Station Road", (string)oliver["street"]);
        }

        [Fact]
        public void GetLocations_ListsTheSites()
        {
            var locations = List("GetLocations");
            // Each site is identified by its name, so GetLocationsFromIdList below is asked for a
            // site name and checked on location_name.
            Assert.Equal(new[] { "Riverside Surgery", "Hillview Branch" }, Values(locations, "integration_location_id"));
            Assert.Equal("12 Mill Lane", (string)locations[0]["street"]);
        }

        [Fact]
        public void GetLocationsFromIdList_KeepsTheIdsAskedFor()
        {
            Assert.Equal(new[] { "Hillview Branch" }, Values(List("GetLocationsFromIdList", new { ids = new[] { "Hillview Branch" } }), "location_name"));
        }

        [Fact]
        public void GetAppointmentTypes_ListsTheSlotTypes()
        {
            Assert.Equal(new[] { "Routine", "Telephone Consultation" }, Values(List("GetAppointmentTypes"), "integration_appointment_type_id"));
        }

        [Fact]
        public void GetAllAppointments_GivesStatusCodes_AndLeavesOutTelephoneOnesOnlyWhenAsked()
        {
            var reply = TestService.Request("GetAllAppointments");
            var appointments = JArray.Parse(reply);
            // Each appointment is reduced to "id:status" and sorted, so all six ids and their
            // status codes are checked regardless of reply order.
            Assert.Equal(new[] { "A1001:1", "A1002:1", "A1003:1", "A1004:4", "A1005:6", "A1006:5" },
                appointments.Select(a => $"{a["integration_appointment_id"]}:{a["appointment_status"]}").OrderBy(s => s));
            var first = appointments.Single(a => (string)a["integration_appointment_id"] == "A1001");
            Assert.Equal("9434765919:NHS", (string)first["integration_patient_id"]);
            var today = DateTime.Today.ToString("yyyy-MM-dd");
            Assert.Contains($"\"start_date\":\"{today}T09:00:00\",\"end_date\":\"{today}T09:10:00\",\"slot_length\":\"10\"", reply);

            var withoutTelephone = List("GetAllAppointments", filterOutVirtualAppointments: true);
            Assert.DoesNotContain("A1002", Values(withoutTelephone, "integration_appointment_id"));
            // With the flag set in the settings entry, A1002 is gone and five of the six remain,
            // so exactly one appointment is left out.
            Assert.Equal(5, withoutTelephone.Count);
        }

        [Fact]
        public void GetCancelledAppointments_KeepsTheCancelledOnes()
        {
            Assert.Equal(new[] { "A1006" }, Values(List("GetCancelledAppointments"), "integration_appointment_id"));
        }

        [Fact]
        public void ArrivePatient_MarksTheAppointmentArrived()
        {
            Assert.Equal("{\"status\":true,\"outcome_code\":1}",
                TestService.Request("ArrivePatient", new { appointment_id = "A1001", patient_id = "9434765919:NHS" }));
            // A1001 had status 1 in the full list above; after the arrival it reads 2.
            Assert.Equal("2", StatusOf("A1001"));
        }

        [Fact]
        public void ArrivePatient_ReportsPmsErrors_AndMissingIds()
        {
            Assert.Equal("{\"status\":false,\"outcome_code\":2}",
                TestService.Request("ArrivePatient", new { appointment_id = "A9999", patient_id = "9434765919:NHS" }));
            Assert.Equal("{\"status\":false,\"outcome_code\":0}",
                TestService.Request("ArrivePatient", new { appointment_id = "", patient_id = "9434765919:NHS" }));
        }

        [Fact]
        public void CancelAppointment_CancelsByAppointmentId_AndRefusesAnUnknownOne()
        {
            Assert.Equal("{\"status\":true}", TestService.Request("CancelAppointment", new { appointment_id = "A1003" }));
            // A1003 was listed with status 1 and now reads 5, the status the cancelled A1006
            // carries.
            Assert.Equal("5", StatusOf("A1003"));
            Assert.Equal("{\"status\":false}", TestService.Request("CancelAppointment", new { appointment_id = "A9999" }));
        }

        [Fact]
        public void UpdatePatientDemographics_ChangesAddressTelephoneAndEmail()
        {
            // PlainNames keeps these property names exactly as written in the JSON sent.
            var demographics = new { house_number = "5", road = "New Road", town = "Bramford", postcode = "BR3 1AA", mobile_telephone = "07700 900999", email = "priya@example.org" };
            Assert.Equal("{\"status\":true}", TestService.Request("UpdatePatientDemographics", new { patient_id = "9434765870:NHS", demographics }));

            var priya = List("GetPatientsFromIdList", new { ids = new[] { "9434765870:NHS" } }).Single();
            Assert.Equal("5 New Road BR3 1AA 07700 900999 priya@example.org",
                $"{priya["house_number"]} {priya["street"]} {priya["post_code"]} {priya["mobile_number"]} {priya["email"]}");
            // County was not in the update and keeps its old value, so only the fields given are
            // changed.
            Assert.Equal("Kentshire", (string)priya["county"]);
        }

        [Fact]
        public void UpdatePatientHealthRecords_AddsEachCodeOnce_AndRefusesAnUnknownPatient()
        {
            var healthUpdate = new
            {
                asthma = new { asthma_state = true, asthma_sleep = true },
                smoking = new { smoking_value = 12 },
                alcohol = new { alcohol_state = true }
            };
            Assert.Equal("{\"status\":true}", TestService.Request("UpdatePatientHealthRecords", new { patient_id = "P78345612:PN", health_update = healthUpdate }));
            Assert.Equal("{\"status\":false}", TestService.Request("UpdatePatientHealthRecords", new { patient_id = "1111111111:NHS", health_update = healthUpdate }));

            var added = Regex.Matches(_standIn.Output(), @"Patient P78345612: clinical code (\d+) added").Cast<Match>().Select(m => m.Groups[1].Value);
            Assert.Equal(new[] { "170631002", "160604004", "219006" }, added);
        }
    }
}
