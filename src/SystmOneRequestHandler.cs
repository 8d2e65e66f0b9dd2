/*
 * Turns requests for doctors, locations, appointment types, appointments and patients into XML
 * requests to SystmOne, sends each one through the socket connector, parses the XML reply and
 * returns the mapped records as JSON strings or as success flags. Read paths go through three
 * private helpers. GetOrganisationData makes one organisation metadata request and fills doctors,
 * locations and appointment types together. FetchAppointments makes a diary request over a time
 * window and calls GetOrganisationData to resolve sites. GetPatient makes one patient record
 * request per identifier. Patients carry composite ids, a number plus ":NHS" or ":PN", which are
 * built when appointments or patients are mapped and split again before patient lookups. Errors
 * from sending, parsing and mapping are caught and logged inside the methods, so callers get empty
 * or partial lists, null, false or a Failed outcome instead of exceptions.
 */
using Integrate.SharedSchemas;
using System;
using System.Collections.Generic;
using System.Globalization;
using Integrate.SharedSchemas.LocalServiceApi.Appointment;
using Integrate.SharedSchemas.LocalServiceApi.Demographic;
using IntegrateSystmOneService.Models;
using System.Xml;
using Integrate.SharedFunctions;
using Integrate.SharedFunctions.Exceptions;
using Integrate.SharedSchemas.Requests;
using Integrate.SharedFunctions.ClassExtensions;
using Newtonsoft.Json;
using Integrate.SharedSchemas.LocalServiceApi.Responses;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace IntegrateSystmOneService
{
    /// <summary>
    /// Holds the context of one request: the connector, log, request id and settings are fixed at
    /// construction and stamped onto every record and log entry the handler produces. No results
    /// are cached, so every public call issues fresh SystmOne requests.
    /// </summary>
    class SystmOneRequestHandler
    {
        /// <summary>
        /// Every SystmOne exchange in this class goes through SystmOneSendReceive, which hands back
        /// the raw reply through an out parameter.
        /// </summary>
        private readonly SystmOneSocketConnector _connector;
        /// <summary>
        /// Every method logs through this with the request id and integration id, and
        /// DebugLogMessage entries carry whole serialised results.
        /// </summary>
        private readonly Log _log;

        /// <summary>
        /// Copied from the settings' TsId and written as IntegrationId on every returned record.
        /// </summary>
        private readonly string _integrationId;
        private readonly string _requestId;
        /// <summary>
        /// Read by FetchAppointments for the FilterOutVirtualAppointments switch.
        /// </summary>
        private readonly Schemas.IntegrationSettings _integrationSettings;
        /// <summary>
        /// Builds the XML request bodies; each call passes the SystmOne operation name, such as
        /// GetDiary or UpdatePatientRecord, as its last argument.
        /// </summary>
        private readonly SystmOneRequestXmlFormatter _requestXmlFormatter;

        public SystmOneRequestHandler(
            SystmOneSocketConnector connector,
            Log log,
            string requestId,
            Schemas.IntegrationSettings integrationSettings,
            SystmOneRequestXmlFormatter requestXmlFormatter)
        {
            _connector = connector;
            _log = log;
            // TsId is read before any field is stored, so a null settings object makes the
            // constructor throw a NullReferenceException here.
            _integrationId = integrationSettings.TsId;
            _requestId = requestId;
            _integrationSettings = integrationSettings;
            _requestXmlFormatter = requestXmlFormatter;
        }

        /// <summary>
        /// Returns every user that GetOrganisationData treats as a clinician, as a JSON array. A
        /// failed or empty organisation reply gives "[]", because the helper always hands back
        /// non-null lists.
        /// </summary>
        public string GetDoctors()
        {
            // Only the doctor list is used; the locations and appointment types built from the
            // same single request are discarded.
            GetOrganisationData(out var listOfDoctors, out _, out _);

            _log.LogMessage(
                "SystmOneRequestHandler : GetDoctors",
                _requestId,
                _integrationId,
                $"SystmOne returned {listOfDoctors.Count} doctors.");

            var serialised = JsonConvert.SerializeObject(listOfDoctors);

            _log.DebugLogMessage(
                "SystmOneRequestHandler : GetDoctors",
                _requestId,
                _integrationId,
                "GetDoctors => " + serialised);

            return serialised;
        }

        /// <summary>
        /// Fetches all clinicians and keeps those whose IntegrationDoctorId, which is the Username
        /// or the NationalId when Username is empty, exactly matches one of the ids. The
        /// completeness message compares counts only: ids ["a","a"] with one doctor "a" give 1
        /// result against 2 requested, so it reports that some were not retrieved.
        /// </summary>
        public string GetDoctorsFromIdList(string[] ids)
        {
            GetOrganisationData(out var listOfDoctors, out _, out _);

            _log.DebugLogMessage(
                "SystmOneRequestHandler : GetDoctorsFromIdList",
                _requestId,
                _integrationId,
                $"SystmOne returned {listOfDoctors.Count} doctors.");

            // Default string equality makes the match ordinal and case-sensitive.
            var results = listOfDoctors.Where(doc => ids.Contains(doc.IntegrationDoctorId)).ToArray();

            _log.LogMessage(
                nameof(SystmOneRequestHandler) + " : " + nameof(GetDoctorsFromIdList),
                _requestId,
                _integrationId,
                "Located " + results.Length + " locations. " +
                (ids.Length == results.Length ? "All requested clinician records were retrieved" : "Some requested clinician records were not retrieved."));

            var serialised = JsonConvert.SerializeObject(results);

            _log.DebugLogMessage(
               nameof(SystmOneRequestHandler) + " : " + nameof(GetDoctorsFromIdList),
                _requestId,
                _integrationId,
                "GetDoctors => " + serialised);

            return serialised;
        }

        /// <summary>
        /// Builds patient records for everyone with an appointment in the default window, from two
        /// hours back to 24 hours ahead, with one GetPatientRecord request per appointment. There
        /// is no de-duplication, so a patient with two appointments is fetched twice and appears
        /// twice in the JSON.
        /// </summary>
        public string GetPatients()
        {
            var patients = new List<PatientDemographics>();

            try
            {
                // This costs a diary request and an organisation request before any patient
                // lookup.
                var allAppointments = FetchAppointments();

                // An empty window returns "[]" straight away and skips the closing debug log.
                if (allAppointments.Length < 1)
                {
                    _log.LogMessage(

                        "SystmOneRequestHandler : GetPatients",
                        _requestId,
                        _integrationId,
                        "SystmOne returned 0 appointments.");
                    return JsonConvert.SerializeObject(patients);
                }

                foreach (var appointment in allAppointments)
                {
                    // Splits the composite id made in FetchAppointments: "123:NHS" gives nhsNumber
                    // "123" and an empty pseudoNumber, and "123:PN" gives the reverse.
                    var identifierParts = appointment.IntegrationPatientId.Split(':');
                    // An id without a colon makes identifierParts[1] throw
                    // IndexOutOfRangeException; the catch below then ends the loop, and the
                    // patients gathered so far are still returned.
                    var nhsNumber = identifierParts[1] == "NHS" ? identifierParts[0] : string.Empty;
                    var pseudoNumber = identifierParts[1] == "PN" ? identifierParts[0] : string.Empty;

                    // GetPatient logs its own errors and returns null, so one bad record is
                    // skipped and the loop goes on.
                    var patient = GetPatient(nhsNumber, pseudoNumber);

                    if (patient == null)
                    {
                        _log.LogError(
                            "SystmOneRequestHandler : GetPatients",
                            "Unable to fetch patient data, PMS threw an exception");
                        continue;
                    }

                    patients.Add(patient);
                }
                _log.LogMessage(
                    "SystmOneRequestHandler : GetPatients",
                    _requestId,
                    _integrationId,
                    $"SystmOne returned {patients.Count} patient records.");
            }
            catch (XmlException ex)
            {
                // Both catches leave the patients already added in place, so the method returns a
                // partial list instead of failing.
                _log.LogError(
                    "SystmOneRequestHandler : GetPatients",
                    _requestId,
                    _integrationId,
                    $"Exception thrown whilst attempting to parse patient data: {ex}");
            }
            catch (Exception ex)
            {
                _log.LogError(
                    "SystmOneRequestHandler : GetPatients",
                    _requestId,
                    _integrationId,
                    $"Unknown exception thrown {ex}");
            }

            var serialised = JsonConvert.SerializeObject(patients);

            _log.DebugLogMessage(
                "SystmOneRequestHandler : GetPatients",
                _requestId,
                _integrationId,
                "GetPatients => " + serialised);

            return serialised;
        }

        /// <summary>
        /// Looks up each requested composite id, "number:NHS" or "number:PN", with its own
        /// GetPatientRecord request and returns the records found, in request order, as JSON. With
        /// a suffix other than NHS or PN, both numbers are empty, GetPatient is called with two
        /// empty strings, and any record it returns has an empty IntegrationPatientId.
        /// </summary>
        public string GetPatientsFromIdList(string[] ids)
        {
            var patients = new List<PatientDemographics>();

            // This runs before the try, so a null ids array throws to the caller here instead of
            // being logged.
            _log.DebugLogMessage(
                "SystmOneRequestHandler : GetPatientsFromIdList",
                _requestId,
                _integrationId, 
                $"{ids.Length} patient records requested. Ids: {string.Join(", ", ids)}");
            
            try
            {
                foreach (var id in ids)
                {
                    // Same split as in GetPatients: an id with no colon throws on
                    // identifierParts[1], and the catch then stops processing the remaining ids.
                    var identifierParts = id.Split(':');
                    var nhsNumber = identifierParts[1] == "NHS" ? identifierParts[0] : string.Empty;
                    var pseudoNumber = identifierParts[1] == "PN" ? identifierParts[0] : string.Empty;

                    // A null result means GetPatient already logged the failure, so the id is
                    // skipped.
                    var patient = GetPatient(nhsNumber, pseudoNumber);
                    if (patient == null)
                    {
                        _log.LogError(
                            "SystmOneRequestHandler : GetPatientsFromIdList",
                            "Unable to fetch patient data, PMS threw an exception");
                        continue;
                    }

                    patients.Add(patient);
                }

                _log.LogMessage(
                    "SystmOneRequestHandler : GetPatientsFromIdList",
                    _requestId,
                    _integrationId,
                    $"SystmOne returned {patients.Count} patient records.");

            }
            catch (Exception ex)
            {
                _log.LogError(
                    "SystmOneRequestHandler : GetPatientsFromIdList",
                    _requestId,
                    _integrationId,
                    $"Unknown exception thrown {ex}");
            }

            var serialised = JsonConvert.SerializeObject(patients);

            _log.DebugLogMessage(
                "SystmOneRequestHandler : GetPatientsFromIdList",
                _requestId,
                _integrationId,
                "GetPatients => " + serialised);

            return serialised;
        }

        /// <summary>
        /// Returns every site from the organisation metadata as JSON. Each location's id is its
        /// site name, so two sites with the same name give two entries that share one id.
        /// </summary>
        public string GetLocations()
        {
            GetOrganisationData(out _, out var listOfLocations, out _);
            
            _log.LogMessage(
                "SystmOneRequestHandler : GetLocations",
                _requestId,
                _integrationId,
                $"SystmOne returned {listOfLocations.Count} locations.");

            var serialised = JsonConvert.SerializeObject(listOfLocations);

            _log.DebugLogMessage(
                "SystmOneRequestHandler : GetLocations",
                _requestId,
                _integrationId,
                "GetLocations => " + serialised);

            return serialised;
        }

        /// <summary>
        /// Requested ids are matched against IntegrationLocationId, which GetOrganisationData sets
        /// to the site name, so callers filter by exact, case-sensitive site name. As in
        /// GetDoctorsFromIdList, the all-or-some message compares counts only.
        /// </summary>
        public string GetLocationsFromIdList(string[] ids)
        {
            GetOrganisationData(out _, out var listOfLocations, out _);

            _log.DebugLogMessage(
                "SystmOneRequestHandler : GetLocationsFromIdList",
                _requestId,
                _integrationId,
                $"SystmOne returned {listOfLocations.Count} locations.");

            var results = listOfLocations.Where(loc => ids.Contains(loc.IntegrationLocationId)).ToArray();

            _log.LogMessage(
                nameof(SystmOneRequestHandler) + " : " + nameof(GetLocationsFromIdList),
                _requestId,
                _integrationId,
                "Located " + results.Length + " locations. " +
                (ids.Length == results.Length ? "All requested locations were retrieved" : "Some requested locations were not retrieved."));

            var serialised = JsonConvert.SerializeObject(results);

            _log.DebugLogMessage(
               nameof(SystmOneRequestHandler) + " : " + nameof(GetLocationsFromIdList),
                 _requestId,
                 _integrationId,
                 "GetLocations => " + serialised);

            return serialised;
        }

        /// <summary>
        /// Each slot type string in the organisation metadata becomes one type whose id and
        /// description are both that string. FetchAppointments takes an appointment's type id from
        /// the same SlotType values, so the two line up.
        /// </summary>
        public string GetAppointmentTypes()
        {
            GetOrganisationData(out _, out _, out var listOfAppointmentTypes);

            _log.LogMessage(
                "SystmOneRequestHandler : GetAppointmentTypes",
                _requestId,
                _integrationId,
                $"SystmOne returned {listOfAppointmentTypes.Count} appointment types.");

            var serialised = JsonConvert.SerializeObject(listOfAppointmentTypes);

            _log.DebugLogMessage(
                "SystmOneRequestHandler : GetAppointmentTypes",
                _requestId,
                _integrationId,
                "GetAppointmentTypes => " + serialised);

            return serialised;
        }

        /// <summary>
        /// Serialises every appointment in the default window with no extra filtering. When
        /// FetchAppointments fails it returns what it collected, possibly nothing, so the output is
        /// still a JSON array.
        /// </summary>
        public string GetAllAppointments()
        {
            var serialised = JsonConvert.SerializeObject(FetchAppointments());

            _log.DebugLogMessage(
                "SystmOneRequestHandler : GetAllAppointments",
                _requestId,
                _integrationId,
                "GetAllAppointments => " + serialised);

            return serialised;
        }

        /// <summary>
        /// Keeps appointments whose mapped status is "5". FetchAppointments assigns that only to
        /// the SystmOne status "Cancelled by Patient"; any other cancellation wording falls to the
        /// default "1" and is not returned here.
        /// </summary>
        public string GetCancelledAppointments()
        {
            var canceledAppointments =
                Array.FindAll(
                    FetchAppointments(), 
                    appointment => appointment.AppointmentStatus == "5");

            _log.LogMessage(
                 "SystmOneRequestHandler : GetCancelledAppointments",
                 _requestId,
                 _integrationId,
                 $"SystmOne returned {canceledAppointments.Count()} cancelled appointments.");

            var serialised = JsonConvert.SerializeObject(canceledAppointments);

            _log.DebugLogMessage(
                "SystmOneRequestHandler : GetCancelledAppointments",
                _requestId,
                _integrationId,
                "GetCancelledAppointments => " + serialised);

            return serialised;
        }

        /// <summary>
        /// Sends an arrival update for one appointment and reports the result through status and
        /// outcomeCode. The outcome is Arrived with true when SystmOne's reply has no error
        /// message, and PmsError with false when it has one. It stays at the preset Failed with
        /// false when validation, sending or parsing throws.
        /// </summary>
        public void ArrivePatient(string appointmentId, string patientId, string arrivedStatus, out bool status, out int outcomeCode)
        {
            // Defaults are set first, so every exit through the catch leaves the caller with false
            // and Failed.
            status = false;
            outcomeCode = (int)OutcomeCode.Failed;

            try
            {
                // Missing ids throw into the catch below, so they show up only as a log entry and
                // the Failed outcome.
                if (string.IsNullOrEmpty(appointmentId))
                {
                    throw new ArgumentNullException("Appointment ID is missing. Cannot arrive patient");
                }

                if (string.IsNullOrEmpty(patientId))
                {
                    throw new ArgumentNullException("Patient ID is missing. Cannot arrive patient");
                }

                // The formatter receives the patient id before the appointment id, and both are
                // passed as given.
                var xmlRequest = _requestXmlFormatter.GetArriveAppointmentRequestXml(patientId, appointmentId, "UpdatePatientRecord");

                _connector.SystmOneSendReceive(xmlRequest, out var result);

                // Success is judged only by an empty ErrorMessage; unlike in CancelAppointment,
                // the returned AppointmentUid is not compared.
                var updatePatient = XmlParser<UpdatePatient>.ParseFromString(result);
                if (string.IsNullOrEmpty(updatePatient.Response.ErrorMessage))
                {
                    outcomeCode = (int)OutcomeCode.Arrived;
                    status = true;
                    
                    _log.LogMessage(
                        "SystmOneRequestHandler : ArrivePatient",
                        _requestId,
                        _integrationId,
                        "Appointment successfully arrived. SystmOne returned outcome: Arrived.");
                }
                else
                {
                    outcomeCode = (int)OutcomeCode.PmsError;
                    status = false;

                    _log.LogError(
                        "SystmOneRequestHandler : ArrivePatient",
                        _requestId,
                        _integrationId,
                        "Appointment could not be updated. SystmOne returned outcome: PMS Internal Error.");
                }
            }
            catch (Exception ex)
            {
                _log.LogError(
                    "SystmOneRequestHandler : ArrivePatient",
                    _requestId,
                    _integrationId,
                    $"Unknown exception thrown: {ex}");
            }
        }

        /// <summary>
        /// Cancels an appointment by id and returns true only when SystmOne replies without an
        /// error and echoes the same AppointmentUid. The patient id is looked up among the
        /// appointments of the default window, so an appointment the diary request does not return
        /// there cannot be cancelled: the method logs and returns false.
        /// </summary>
        public bool CancelAppointment(string appointmentId)
        {
            var updateSuccessful = false;
            try
            {
                // The lookup costs a diary request and an organisation request. The patient id
                // found is the composite form, such as "123:NHS", and that form is what the
                // formatter receives.
                var patientId = FetchAppointments().FirstOrDefault(a => a.IntegrationAppointmentId == appointmentId)?.IntegrationPatientId;
                if (string.IsNullOrEmpty(patientId))
                {
                    // Thrown only to reach the general catch, which logs it and leaves the result
                    // false.
                    throw new NullReferenceException("Cannot find appointment.");
                }

                var xmlRequest = _requestXmlFormatter.CancelAppointmentRequestXml(patientId, appointmentId, "UpdatePatientRecord");

                _connector.SystmOneSendReceive(xmlRequest, out var result);

                var updatePatient = XmlParser<UpdatePatient>.ParseFromString(result);
                
                if (!string.IsNullOrEmpty(updatePatient.Response.ErrorMessage))
                {
                    // SystmOne's error text travels in the exception and ends up in the log.
                    throw new PmsException(updatePatient.Response.ErrorMessage);
                }

                // A reply with no error but a different AppointmentUid returns false without any
                // log entry.
                if (updatePatient.Response.AppointmentUid != appointmentId)
                {
                    return updateSuccessful;
                }

                _log.LogMessage(
                    "SystmOneRequestHandler : CancelAppointment",
                    _requestId, _integrationId,
                    "Appointment successfully cancelled.");
                updateSuccessful = true;
            }
            catch (PmsException ex)
            {
                _log.LogError(
                    "SystmOneRequestHandler : GetOrganisationData",
                    _requestId,
                    _integrationId,
                    $"Unable to fetch organisation data, PMS threw an exception. Exception: {ex}");
            }
            catch (Exception ex)
            {
                _log.LogError(
                    "SystmOneRequestHandler : CancelAppointment",
                    _requestId,
                    _integrationId,
                    $"Unknown exception thrown: {ex}");
            }

            return updateSuccessful;
        }

        /// <summary>
        /// Sends a demographics update for patientId and returns true when SystmOne's reply has an
        /// empty ErrorMessage. A reply carrying an error is logged as a plain message, and any
        /// thrown exception is logged as an error; both return false.
        /// </summary>
        public bool UpdatePatientDemographics(string patientId, DemographicsUpdate demographics)
        {
            var updateSuccessful = false;

            try
            {
                var xmlRequest = _requestXmlFormatter.UpdatePatientDemographicsRequestXml(patientId, demographics, "UpdatePatientRecord");

                _connector.SystmOneSendReceive(xmlRequest, out var result);

                var updatePatientDetails = XmlParser<UpdatePatient>.ParseFromString(result);
                if (string.IsNullOrEmpty(updatePatientDetails.Response.ErrorMessage))
                {
                    updateSuccessful = true;
                    _log.LogMessage(
                        "SystmOneRequestHandler : UpdatePatientDemographics",
                        _requestId,
                        _integrationId,
                        "Successfully updated patient demographics in SystmOne");
                }
                else
                {
                    _log.LogMessage(
                        "SystmOneRequestHandler : UpdatePatientDemographics",
                        _requestId,
                        _integrationId,
                        "Failed to update patient demographics in SystmOne");
                }
            }
            catch (XmlException ex)
            {
                _log.LogError(
                    "SystmOneRequestHandler : UpdatePatientDemographics",
                    _requestId,
                    _integrationId,
                    $"Exception thrown whilst parsing response from SystmOne {ex}");
            }
            catch (Exception ex)
            {
                _log.LogError(
                    "SystmOneRequestHandler : UpdatePatientDemographics",
                    _requestId,
                    _integrationId,
                    $"Unknown exception thrown {ex}");
            }

            return updateSuccessful;
        }

        /// <summary>
        /// Follows the same request, parse and result rules as UpdatePatientDemographics, with the
        /// health update XML built by the formatter instead.
        /// </summary>
        public bool UpdatePatientHealthRecords(string patientId, HealthUpdate healthUpdate)
        {
            var updateSuccessful = false;
            
            try
            {
                var xmlRequest = _requestXmlFormatter.UpdatePatientHealthDataRequestXml(patientId, healthUpdate, "UpdatePatientRecord");

                _connector.SystmOneSendReceive(xmlRequest, out var result);

                var updatePatientDetails = XmlParser<UpdatePatient>.ParseFromString(result);
                if (string.IsNullOrEmpty(updatePatientDetails.Response.ErrorMessage))
                {
                    updateSuccessful = true;
                    _log.LogMessage(
                        "SystmOneRequestHandler : UpdatePatientHealthRecords",
                        _requestId,
                        _integrationId,
                        "Successfully updated patient health records in SystmOne");
                }
                else
                {
                    _log.LogMessage(
                        "SystmOneRequestHandler : UpdatePatientHealthRecords",
                        _requestId,
                        _integrationId,
                        "Failed to update patient health records in SystmOne");
                }
            }
            catch (XmlException ex)
            {
                _log.LogError(
                    "SystmOneRequestHandler : UpdatePatientHealthRecords",
                    _requestId,
                    _integrationId,
                    $"Exception thrown whilst parsing response from SystmOne {ex}");
            }
            catch (Exception ex)
            {
                _log.LogError(
                    "SystmOneRequestHandler : UpdatePatientHealthRecords",
                    _requestId,
                    _integrationId,
                    $"Unknown exception thrown {ex}");
            }

            return updateSuccessful;
        }

        private AppointmentSlot[] FetchAppointments()
        {
            // Uses local time, from two hours before now to 24 hours after it: called at 10:00, it
            // asks for 08:00 today to 10:00 tomorrow.
            var now = DateTime.Now;
            var start = now.AddHours(-2);
            var end = now.AddHours(24);

            return FetchAppointments(start, end);
        }

        /// <summary>
        /// Requests the diary between the two dates, resolves each appointment's site against the
        /// organisation's locations and maps each appointment to an AppointmentSlot. Every
        /// exception is caught and logged, and the list built so far is returned, so a failure part
        /// way through gives a partial array and an early failure gives an empty one.
        /// </summary>
        private AppointmentSlot[] FetchAppointments(DateTime startDate, DateTime endDate)
        {
            var listOfAppointments = new List<AppointmentSlot>();
            try
            {
                // Only callers of this overload can pass a bad range; the default window is always
                // 26 hours wide.
                if (startDate >= endDate)
                {
                    throw new ArgumentException("Start date must be smaller than the end date.");    
                }

                var xmlRequest =
                    _requestXmlFormatter.GetBookedAppointmentsRequestXml(startDate, endDate, "GetDiary");

                _connector.SystmOneSendReceive(xmlRequest, out var result);

                var appointments = XmlParser<GetDiary>.ParseFromString(result);
                // An error message in the diary reply becomes a PmsException, which its own catch
                // logs, leaving the list empty.
                if (!string.IsNullOrEmpty(appointments.Response.ErrorMessage))
                {
                    throw new PmsException(appointments.Response.ErrorMessage);
                }

                // A second SystmOne request on every fetch. If it fails, the location list is
                // empty and every appointment is then skipped at the site check below.
                GetOrganisationData(out _, out var listOfLocations, out _);

                foreach (var appointment in appointments.Response.Result)
                {
                    //  NHS numbers (identification / id)
                    var integrationPatientId = string.Empty;

                    // The NHS number takes priority over PseudoNumber. The suffix is what
                    // GetPatients and GetPatientsFromIdList split on to decide which number to
                    // send.
                    if (!string.IsNullOrEmpty(appointment.Identity.NhsNumber))
                    {
                        integrationPatientId = appointment.Identity.NhsNumber + ":NHS";
                    }
                    else if (!string.IsNullOrEmpty(appointment.Identity.PseudoNumber))
                    {
                        integrationPatientId = appointment.Identity.PseudoNumber + ":PN";
                    }
                    else
                    {
                        // A patient with neither number is logged once, and all of that patient's
                        // appointments are dropped.
                        _log.LogError(
                            "SystmOneRequestHandler : FetchAppointments",
                            _requestId,
                            _integrationId,
                            "Patient missing identifier.");
                        continue;
                    }

                    // One diary entry can hold several appointments for the same patient; each
                    // gives its own slot with the shared composite id.
                    foreach (var appointmentContent in appointment.Appointment)
                    {
                        // The flag must match exactly, case included, and the filter runs only
                        // when the integration setting is on.
                        if (_integrationSettings.FilterOutVirtualAppointments && appointmentContent.Flag == "Telephone Appointment")
                        {
                            _log.LogMessage(
                                 "SystmOneRequestHandler : FetchAppointments",
                                 _requestId,
                                 _integrationId,
                                 $"Telephone appointment located, skipping appointment with id: {appointmentContent.AppointmentUid}");
                            continue;
                        }

                        var startTime = string.Empty;
                        var endTime = string.Empty;
                        var slotLength = string.Empty;

                        // Without a start time the appointment is still kept, with empty
                        // StartDate, EndDate and SlotLength.
                        if (!string.IsNullOrEmpty(appointmentContent.Clinic.Slot.DateTimeStart))
                        {
                            // The reply's start must match this pattern exactly; any other shape
                            // throws FormatException, which the general catch logs, and the
                            // appointments not yet added are lost.
                            var start = DateTime.ParseExact(
                                appointmentContent.Clinic.Slot.DateTimeStart,
                                "yyyy-MM-ddTHH:mm:ss",
                                CultureInfo.InvariantCulture);
                            // Duration is taken as minutes: a 09:50 start with Duration 15 ends at
                            // 10:05, and a slot that runs past midnight moves the end date
                            // forward.
                            var end = start.AddMinutes(appointmentContent.Clinic.Slot.Duration);

                            // Escaping the separators keeps '-' and ':' literal, so the output
                            // stays in the yyyy-MM-ddTHH:mm:ss shape whatever the current
                            // culture's time separator is.
                            startTime = start.ToString("yyyy\\-MM\\-dd") + "T" + start.ToString("HH\\:mm\\:ss");
                            endTime = end.ToString("yyyy\\-MM\\-dd") + "T" + end.ToString("HH\\:mm\\:ss");
                            slotLength = appointmentContent.Clinic.Slot.Duration.ToString();
                        }

                        // Matches on exact site name, the same value GetOrganisationData uses as
                        // the location id.
                        var location = listOfLocations.Find(
                            loc =>
                                loc.LocationName == appointmentContent.Clinic.SiteName);

                        var integrationLocationId = location?.IntegrationLocationId;

                        // If no location matches, the log says the site cannot be found. If one
                        // matches but its id is null (a site with an empty name, matched by a null
                        // SiteName), it reports a missing identifier. Either way the appointment
                        // is skipped.
                        if (string.IsNullOrEmpty(integrationLocationId))
                        {
                            var prefix = location == null ? "Cannot find site for appointment" : "Site identifier missing.";
                            _log.LogError(
                                "SystmOneRequestHandler : FetchAppointments",
                                _requestId,
                                _integrationId,
                                $"{prefix} Clinic: {appointmentContent.Clinic.SiteName}");
                            continue;
                        }

                        var appointmentStatus = string.Empty;

                        // Maps SystmOne status text to numeric strings: Booked 1, Arrived or
                        // Waiting 2, In Progress 3, Finished 4, Cancelled by Patient 5, Did Not
                        // Attend 6. Any other text, a null Status included, falls back to 1.
                        switch (appointmentContent.Status)
                        {
                            case "Booked":
                                appointmentStatus = "1";
                                break;
                            case "Arrived":
                            case "Waiting":
                                appointmentStatus = "2";
                                break;
                            case "In Progress":
                                appointmentStatus = "3";
                                break;
                            case "Finished":
                                appointmentStatus = "4";
                                break;
                            case "Did Not Attend":
                                appointmentStatus = "6";
                                break;
                            case "Cancelled by Patient":
                                appointmentStatus = "5";
                                break;
                            default:
                                appointmentStatus = "1";
                                break;
                        }
                        
                        // The doctor id is the clinic Username, so it matches DoctorDemographics
                        // ids only for users who have a Username. The type id is the raw slot type
                        // string, matching GetAppointmentTypes.
                        listOfAppointments.Add(new AppointmentSlot()
                        {
                            IntegrationPatientId = integrationPatientId,
                            IntegrationAppointmentId = appointmentContent.AppointmentUid,
                            RequestId = _requestId,
                            IntegrationId = _integrationId,
                            IntegrationDoctorId = appointmentContent.Clinic.Username,
                            IntegrationLocationId = integrationLocationId,
                            IntegrationAppointmentTypeId = appointmentContent.Clinic.Slot.SlotType,
                            AppointmentStatus = appointmentStatus,
                            StartDate = startTime,
                            EndDate = endTime,
                            SlotLength = slotLength
                        });
                    }
                }

                _log.LogMessage(
                   "SystmOneRequestHandler : FetchAppointments",
                   _requestId,
                   _integrationId,
                   $"SystmOne returned {listOfAppointments.Count} appointments.");
                   
            }
            catch (PmsException ex)
            {
                // Reached when the diary reply carries an error message; no appointments have been
                // added by then.
                _log.LogError(
                    "SystmOneRequestHandler : GetOrganisationData",
                    _requestId,
                    _integrationId,
                    $"Unable to fetch organisation data, PMS threw an exception. Exception: {ex}");
            }
            catch (MalformedDataException ex)
            {
                _log.LogError(
                    "SystmOneRequestHandler : FetchAppointments",
                    _requestId,
                    _integrationId,
                    $"Malformed data. Exception: {ex}");
            }
            catch (Exception ex)
            {
                _log.LogError(
                   "SystmOneRequestHandler : FetchAppointments",
                   _requestId,
                   _integrationId,
                   $"Error: {ex}");
            }

            return listOfAppointments.ToArray();
        }

        /// <summary>
        /// Makes one GetOrganisationMetaData request and fills all three out lists from it, which
        /// is why callers discard the lists they do not need. The lists are created before the
        /// request, so callers always get non-null lists: empty after an empty reply or an early
        /// failure, and partly filled if mapping throws midway.
        /// </summary>
        private void GetOrganisationData(out List<DoctorDemographics> listOfDoctors, out List<Location> listOfLocations, out List<AppointmentType> listOfAppointmentTypes)
        {
            listOfDoctors = new List<DoctorDemographics>();
            listOfLocations = new List<Location>();
            listOfAppointmentTypes = new List<AppointmentType>();

            try
            {
                var xmlRequest = _requestXmlFormatter.GetOrganisationRequestXml("GetOrganisationMetaData");

                _connector.SystmOneSendReceive(xmlRequest, out var result);

                // The whole raw reply is logged at debug level before any checks.
                _log.DebugLogMessage(
                    "SystmOneRequestHandler : GetOrganisationData",
                    _requestId,
                    _integrationId,
                    "SystmOne returned data: " + result);

                // An empty reply returns quietly with empty lists and no PMS error log.
                if (string.IsNullOrEmpty(result))
                {
                    return;
                }
                
                var organisation = XmlParser<GetOrganisationMetaData>.ParseFromString(result);
                // An error message in the reply is thrown as PmsException and logged, leaving all
                // three lists empty.
                if (!string.IsNullOrEmpty(organisation.Response.ErrorMessage))
                {
                    throw new PmsException(organisation.Response.ErrorMessage);
                }

                foreach (var doctorUser in organisation.Response.User)
                {
                    // Only users whose access rights contain "Sees Patients" count as doctors.
                    // Blank names become "<NOT SET>", and the id falls back from Username to
                    // NationalId.
                    if (doctorUser.AccessRights.Access.Contains("Sees Patients"))
                    {
                        listOfDoctors.Add(new DoctorDemographics()
                        {
                            IntegrationId = _integrationId,
                            RequestId = _requestId,
                            Title = doctorUser.Title,
                            FirstName = (string.IsNullOrWhiteSpace(doctorUser.FirstName) ? "<NOT SET>" : doctorUser.FirstName),
                            LastName = (string.IsNullOrWhiteSpace(doctorUser.Surname) ? "<NOT SET>" : doctorUser.Surname),
                            IntegrationDoctorId = string.IsNullOrEmpty(doctorUser.Username) ? doctorUser.NationalId : doctorUser.Username,
                        });
                    }
                }

                foreach (var site in organisation.Response.Site)
                {
                    // Empty strings become null throughout, and the site name serves as both
                    // display name and id. The null-conditional Address reads let a site without
                    // an address still be added. Street is house number and road joined by a
                    // space, and it is null only when both are empty, so "12" with no road gives
                    // "12 ".
                    listOfLocations.Add(new Location()
                    {
                        IntegrationId = _integrationId,
                        RequestId = _requestId,
                        LocationName = string.IsNullOrEmpty(site.Name) ? null : site.Name,
                        IntegrationLocationId = string.IsNullOrEmpty(site.Name) ? null : site.Name,
                        Phone = string.IsNullOrEmpty(site.Telephone) ? null : site.Telephone,
                        Fax = string.IsNullOrEmpty(site.Address?.Fax) ? null : site.Address?.Fax,
                        Email = string.IsNullOrEmpty(site.Email) ? null : site.Email,
                        PostCode = string.IsNullOrEmpty(site.Address?.Postcode) ? null : site.Address?.Postcode,
                        Street = (string.IsNullOrEmpty(site.Address?.HouseNumber) && string.IsNullOrEmpty(site.Address?.Road)) ? null : site.Address?.HouseNumber + " " + site.Address?.Road,
                        Town = string.IsNullOrEmpty(site.Address?.Town) ? null : site.Address?.Town,
                    });
                }

                // Slot types arrive as plain strings, and each one is used unchanged as both id
                // and description.
                foreach (string appointmentType in organisation.Response.SlotType)
                {
                    listOfAppointmentTypes.Add(new AppointmentType()
                    {
                        RequestId = _requestId,
                        IntegrationId = _integrationId,
                        IntegrationAppointmentTypeId = appointmentType,
                        IntegrationAppointmentTypeDescription = appointmentType
                    });
                }
            }
            catch (PmsException ex)
            {
                _log.LogError(
                    nameof(SystmOneRequestHandler) + " : " + nameof(GetOrganisationData),
                    _requestId,
                    _integrationId, $"Unable to fetch organisation data, PMS threw an exception. Exception: {ex}");
            }
            catch (Exception ex)
            {
                _log.LogError(
                    nameof(SystmOneRequestHandler) + " : " + nameof(GetOrganisationData),
                    _requestId,
                    _integrationId,
                    $"Unknown exception thrown: {ex}");
            }
        }

        /// <summary>
        /// Requests one patient record and maps its demographics. Any failure, including an error
        /// message in the reply, is logged and turned into null, which both callers treat as a
        /// record to skip.
        /// </summary>
        private PatientDemographics GetPatient(string healthcareNumber, string pseudoNumber)
        {
            // Built the same way as in FetchAppointments, with the NHS number preferred, so a
            // returned record carries the same composite id; with both numbers empty it stays
            // empty.
            var integrationPatientId = string.Empty;

            if (!string.IsNullOrEmpty(healthcareNumber))
            {
                integrationPatientId = healthcareNumber + ":NHS";
            }
            else if (!string.IsNullOrEmpty(pseudoNumber))
            {
                integrationPatientId = pseudoNumber + ":PN";
            }

            try
            {
                // Both numbers go to the formatter; the choice made above affects only the id on
                // the returned record.
                var xmlRequest = _requestXmlFormatter.GetPatientRequestXml(healthcareNumber, pseudoNumber, "GetPatientRecord");

                _connector.SystmOneSendReceive(xmlRequest, out var result);

                var patientDetails = XmlParser<GetPatientRecord>.ParseFromString(result);
                if (!string.IsNullOrEmpty(patientDetails.Response.ErrorMessage))
                {
                    throw new Exception(patientDetails.Response.ErrorMessage);
                }
                
                // A case-insensitive "m" gives "1"; every other value, "f" included, gives "2". A
                // null Sex throws into the catch, so that patient is skipped.
                var sex = patientDetails.Response.Demographics.Sex.ToLower() == "m" ? "1" : "2";
                // Reverses the dash-separated date parts: a DateOfBirth of "YYYY-MM-DD" becomes
                // "DD/MM/YYYY".
                var dob = string.Join("/", patientDetails.Response.Demographics.DateOfBirth.Split('-').Reverse());

                return new PatientDemographics
                {
                    IntegrationId = _integrationId,
                    RequestId = _requestId,
                    IntegrationPatientId = integrationPatientId,
                    Title = patientDetails.Response.Demographics.Title,
                    FirstName = patientDetails.Response.Demographics.FirstName,
                    LastName = patientDetails.Response.Demographics.Surname,
                    Dob = dob,
                    Sex = sex,
                    Ethnicity = patientDetails.Response.Demographics.Ethnicity.Term,
                    HomeNumber = patientDetails.Response.Demographics.HomeTelephone,
                    WorkNumber = patientDetails.Response.Demographics.WorkTelephone,
                    MobileNumber = patientDetails.Response.Demographics.MobileTelephone,
                    Email = patientDetails.Response.Demographics.EmailAddress,
                    HouseNumber = patientDetails.Response.Demographics.Address?.HouseNumber,
                    Street = patientDetails.Response.Demographics.Address?.Road,
                    Town = patientDetails.Response.Demographics.Address?.Town,
                    County = patientDetails.Response.Demographics.Address?.County,
                    PostCode = patientDetails.Response.Demographics.Address?.Postcode
                };
            }
            catch (Exception ex)
            {
                _log.LogError(
                    "SystmOneRequestHandler : GetPatient",
                    _requestId,
                    _integrationId,
                    $"Unknown exception thrown {ex}");
                // Returns null instead of rethrowing, so GetPatients and GetPatientsFromIdList
                // carry on with their other ids.
                return null; 
            }
        }
    }
}
