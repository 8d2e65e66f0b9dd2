/*
 * Builds the XML request strings sent to a remote patient-record web service, with one method per
 * kind of request. Every method first calls GenerateXmlWriter, which starts a fresh document whose
 * ClientIntegrationRequest root holds the header values fixed at construction plus the chosen
 * function name. The method then appends its own FunctionParameters subtree under that root and
 * returns the document's InnerXml. Patient-scoped methods other than GetPatientRequestXml read the
 * patient from an id shaped like number:NHS or number:PN, and the suffix picks the identity
 * element. No state changes after construction, so one instance can build many requests, all with
 * the same API key, device values and request id.
 */
using System;
using Integrate.SharedFunctions;
using Integrate.SharedSchemas.Requests;

namespace IntegrateSystmOneService
{
    /// <summary>
    ///     Formats a request to a valid web services input format.
    /// </summary>
    internal class SystmOneRequestXmlFormatter
    {
        /// <summary>
        /// Header values copied into every request this instance builds. They are set once in the
        /// constructor and never reassigned, so all requests from one instance carry the same
        /// RequestUID.
        /// </summary>
        private readonly string _apiKey;
        private readonly string _deviceId;
        private readonly string _deviceVersion;
        private readonly string _requestId;

        /// <summary>
        /// Sent as FunctionVersion in every header; no constructor argument overrides it.
        /// </summary>
        private readonly string _functionVersion = "1.0";

        /// <summary>
        /// Stores the arguments as given, with no checks; each one is later passed to the writer
        /// unchanged as a header element value.
        /// </summary>
        public SystmOneRequestXmlFormatter(string apiKey, string deviceId,
            string deviceVersion, string requestId)
        {
            _apiKey = apiKey;
            _deviceId = deviceId;
            _deviceVersion = deviceVersion;
            _requestId = requestId;
        }

        #region Requests

        /// <summary>
        /// Gets a valid patient request as an XML string
        /// </summary>
        /// <param name="healthcareNumber">The NHS number, if applicable.</param>
        /// <param name="pseudoNumber">The pseudo number, if applicable.</param>
        /// <param name="function">The inputted function string.</param>
        /// <returns>Valid GetPatientRecord request.</returns>
        // ReSharper disable once MemberCanBePrivate.Global
        internal string GetPatientRequestXml(string healthcareNumber, string pseudoNumber, string function = "GetPatientRecord")
        {
            // Must run first, because it creates the writer and the root with its header children.
            // FunctionParameters is then added to that same root after the header elements.
            GenerateXmlWriter(function, out var xmlWriter, out var root);
            
            var functionParameters = xmlWriter.CreateAndAppendElement("FunctionParameters", null, root);
            var identity = xmlWriter.CreateAndAppendElement("Identity", null, functionParameters);
            // An NHS number wins when both numbers are supplied. If it is null or empty, the
            // pseudo number is written instead, even when that is also null or empty, so exactly
            // one identity element is always added.
            if (string.IsNullOrEmpty(healthcareNumber))
            {
                xmlWriter.CreateAndAppendElement("PseudoNumber", pseudoNumber, identity);
            }
            else
            {
                xmlWriter.CreateAndAppendElement("NhsNumber", healthcareNumber, identity);
            }
            // The filter holds only a Demographics element, so this is the one section named in
            // the request.
            var filter = xmlWriter.CreateAndAppendElement("Filter", null, functionParameters);
            xmlWriter.CreateAndAppendElement("Demographics", null, filter);
            // Returns the markup of the whole document, root and header included, as one string.
            return xmlWriter.Document.InnerXml;
        }

        /// <summary>
        /// Gets a valid organisational request as an XML string
        /// </summary>
        /// <param name="function">The inputted function string.</param>
        /// <returns>Valid GetOrganisationMetaData request.</returns>
        internal string GetOrganisationRequestXml(string function = "GetOrganisationMetaData")
        {
            // The root is discarded because this request is the header alone, with no
            // FunctionParameters element.
            GenerateXmlWriter(function, out var xmlWriter, out _);

            return xmlWriter.Document.InnerXml;
        }

        /// <summary>
        /// Gets a valid booked appointments request as an XML string
        /// </summary>
        /// <param name="minimum">The min. appointment date time.</param>
        /// <param name="maximum">The max. appointment time.</param>
        /// <param name="function">The inputted function string.</param>
        /// <returns>Valid GetDiary request.</returns>
        internal string GetBookedAppointmentsRequestXml(DateTime minimum, DateTime maximum, string function = "GetDiary")
        {
            GenerateXmlWriter(function, out var xmlWriter, out var root);

            var functionParameters = xmlWriter.CreateAndAppendElement("FunctionParameters", null, root);
            
            // Only the date part is formatted, so any time of day on either bound is dropped. For
            // example, 14:30 on the maximum day is sent as just that day.
            xmlWriter.CreateAndAppendElement("MinDateTime", minimum.ToString("yyyy-MM-dd"), functionParameters);
            xmlWriter.CreateAndAppendElement("MaxDateTime", maximum.ToString("yyyy-MM-dd"), functionParameters);

            return xmlWriter.Document.InnerXml;
        }

        /// <summary>
        /// Gets a valid arrived appointment request as an XML string
        /// </summary>
        /// <param name="patientId">The patient id.</param>
        /// <param name="appointmentId">The appointment id.</param>
        /// <param name="function">The inputted function string.</param>
        /// <returns>Valid UpdatePatientRecord request.</returns>
        internal string GetArriveAppointmentRequestXml(string patientId, string appointmentId, string function = "UpdatePatientRecord")
        {
            GenerateXmlWriter(function, out var xmlWriter, out var root);

            var functionParameters = xmlWriter.CreateAndAppendElement("FunctionParameters", null, root);
            var identity = xmlWriter.CreateAndAppendElement("Identity", null, functionParameters);

            // The id must be 'number:NHS' or 'number:PN', e.g. '1234:NHS' splits to ['1234','NHS']
            // and yields NhsNumber 1234. Without a colon the split has one element and split[1]
            // throws IndexOutOfRangeException. Any other suffix, including a different letter
            // case, matches neither branch and leaves Identity with no child.
            var split = patientId.Split(':');
            if (split[1].Equals("NHS"))
            {
                xmlWriter.CreateAndAppendElement("NhsNumber", split[0], identity);
            }
            else if (split[1].Equals("PN"))
            {
                xmlWriter.CreateAndAppendElement("PseudoNumber", split[0], identity);
            }

            // Appointment changes sit under NonClinical. Only the Status text differs between this
            // request and CancelAppointmentRequestXml.
            var nonClinical = xmlWriter.CreateAndAppendElement("NonClinical", null, functionParameters);
            var appointment = xmlWriter.CreateAndAppendElement("Appointment", null, nonClinical);
            xmlWriter.CreateAndAppendElement("AppointmentUID", appointmentId, appointment);
            xmlWriter.CreateAndAppendElement("Status", "Arrived", appointment);
            return xmlWriter.Document.InnerXml;
        }

        /// <summary>
        /// Gets a valid cancel appointment request as an XML string
        /// </summary>
        /// <param name="patientId">The patient id.</param>
        /// <param name="appointmentId">The appointment id.</param>
        /// <param name="function">The inputted function string.</param>
        /// <returns>Valid UpdatePatientRecord request.</returns>
        internal string CancelAppointmentRequestXml(string patientId, string appointmentId, string function = "UpdatePatientRecord")
        {
            GenerateXmlWriter(function, out var xmlWriter, out var root);

            var functionParameters = xmlWriter.CreateAndAppendElement("FunctionParameters", null, root);
            var identity = xmlWriter.CreateAndAppendElement("Identity", null, functionParameters);

            // Same id parsing as the arrive request: 'abc:PN' gives PseudoNumber abc, and an id
            // with no colon throws before any appointment element is built.
            var split = patientId.Split(':');
            if (split[1].Equals("NHS"))
            {
                xmlWriter.CreateAndAppendElement("NhsNumber", split[0], identity);
            }
            else if (split[1].Equals("PN"))
            {
                xmlWriter.CreateAndAppendElement("PseudoNumber", split[0], identity);
            }

            var nonClinical = xmlWriter.CreateAndAppendElement("NonClinical", null, functionParameters);
            var appointment = xmlWriter.CreateAndAppendElement("Appointment", null, nonClinical);
            xmlWriter.CreateAndAppendElement("AppointmentUID", appointmentId, appointment);
            // The status text is sent as written, so changing its wording changes the value the
            // service receives.
            xmlWriter.CreateAndAppendElement("Status", "Cancelled by Patient", appointment);
            return xmlWriter.Document.InnerXml;
        }

        /// <summary>
        /// Gets a valid update patient demographics request as an XML string
        /// </summary>
        /// <param name="patientId">The patient id.</param>
        /// <param name="demographics">The demographics if applicable.</param>
        /// <param name="function">The inputted function string.</param>
        /// <returns>Valid UpdatePatientDemographics request.</returns>
        internal string UpdatePatientDemographicsRequestXml(string patientId, DemographicsUpdate demographics, string function = "UpdatePatientRecord")
        {
            GenerateXmlWriter(function, out var xmlWriter, out var root);

            var functionParameters = xmlWriter.CreateAndAppendElement("FunctionParameters", null, root);
            var identity = xmlWriter.CreateAndAppendElement("Identity", null, functionParameters);

            // Same number:suffix parsing as the appointment requests; an unrecognised suffix
            // leaves Identity empty.
            var split = patientId.Split(':');
            if (split[1].Equals("NHS"))
            {
                xmlWriter.CreateAndAppendElement("NhsNumber", split[0], identity);
            }
            else if (split[1].Equals("PN"))
            {
                xmlWriter.CreateAndAppendElement("PseudoNumber", split[0], identity);
            }

            var demographicsElement = xmlWriter.CreateAndAppendElement("Demographics", null, functionParameters);

            // The address is all-or-nothing. If any of the four parts is set, all four child
            // elements are written and each missing part becomes 'Unspecified'; e.g. only Postcode
            // set gives HouseNumber, Road and Town as 'Unspecified'. If none is set, no Address
            // element appears. demographics itself must not be null, since its properties are read
            // directly.
            if (!string.IsNullOrEmpty(demographics.HouseNumber) ||
                !string.IsNullOrEmpty(demographics.Road) ||
                !string.IsNullOrEmpty(demographics.Postcode) ||
                !string.IsNullOrEmpty(demographics.Town))
            {
                var address = xmlWriter.CreateAndAppendElement("Address", null, demographicsElement);
                xmlWriter.CreateAndAppendElement("HouseNumber", string.IsNullOrEmpty(demographics.HouseNumber) ? "Unspecified" : demographics.HouseNumber, address);
                xmlWriter.CreateAndAppendElement("Road", string.IsNullOrEmpty(demographics.Road) ? "Unspecified" : demographics.Road, address);
                xmlWriter.CreateAndAppendElement("Postcode", string.IsNullOrEmpty(demographics.Postcode) ? "Unspecified" : demographics.Postcode, address);
                xmlWriter.CreateAndAppendElement("Town", string.IsNullOrEmpty(demographics.Town) ? "Unspecified" : demographics.Town, address);
            }

            // Each contact field is treated as absent when null or empty and then left out. If
            // every field is absent, Demographics is sent with no children.
            if (!string.IsNullOrEmpty(demographics.HomeTelephone))
            {
                xmlWriter.CreateAndAppendElement("HomeTelephone", demographics.HomeTelephone, demographicsElement);
            }

            if (!string.IsNullOrEmpty(demographics.WorkTelephone))
            {
                xmlWriter.CreateAndAppendElement("WorkTelephone", demographics.WorkTelephone, demographicsElement);
            }

            if (!string.IsNullOrEmpty(demographics.MobileTelephone))
            {
                xmlWriter.CreateAndAppendElement("MobileTelephone", demographics.MobileTelephone, demographicsElement);
            }

            if (!string.IsNullOrEmpty(demographics.Email))
            {
                xmlWriter.CreateAndAppendElement("EmailAddress", demographics.Email, demographicsElement);
            }
            return xmlWriter.Document.InnerXml;
        }

        /// <summary>
        /// Gets a valid update patient request as an XML string
        /// </summary>
        /// <param name="patientId">The patient id.</param>
        /// <param name="healthUpdate">The health update data.</param>
        /// <param name="function">The inputted function string.</param>
        /// <returns>Valid UpdatePatientRecord request.</returns>
        internal string UpdatePatientHealthDataRequestXml(string patientId, HealthUpdate healthUpdate, string function = "UpdatePatientRecord")
        {
            GenerateXmlWriter(function, out var xmlWriter, out var root);

            var functionParameters = xmlWriter.CreateAndAppendElement("FunctionParameters", null, root);
            var identity = xmlWriter.CreateAndAppendElement("Identity", null, functionParameters);

            // Same id parsing as above; the clinical codes below are added whether or not an
            // identity element was written.
            var split = patientId.Split(':');
            if (split[1].Equals("NHS"))
            {
                xmlWriter.CreateAndAppendElement("NhsNumber", split[0], identity);
            }
            else if (split[1].Equals("PN"))
            {
                xmlWriter.CreateAndAppendElement("PseudoNumber", split[0], identity);
            }

            // Every clinical entry goes into this single Event as a ClinicalCode, holding a Code
            // element with Scheme and Code attributes followed by a FreeText element. The blocks
            // below append entries in a fixed order: asthma, smoking, diabetes, alcohol.
            // healthUpdate itself must not be null; only its sub-objects are guarded with ?. and
            // ?? false.
            var clinical = xmlWriter.CreateAndAppendElement("Clinical", null, functionParameters);
            var updateEvent = xmlWriter.CreateAndAppendElement("Event", null, clinical);

            //Asthma
            if (healthUpdate.Asthma?.AsthmaState ?? false)
            {
                // Each asthma flag counts only while AsthmaState is true, and a null Asthma object
                // counts as false. With all three flags set, the event gets three entries in the
                // order sleep, day, activities.
                if (healthUpdate.Asthma?.AsthmaSleep ?? false)
                {
                    //Snomed code 170631002 for asthma affecting sleep does not exist in SystmOne
                    var clinCode = xmlWriter.CreateAndAppendElement("ClinicalCode", null, updateEvent);
                    var code = xmlWriter.CreateAndAppendElement("Code", null, clinCode);
                    xmlWriter.AttachAttribute("Scheme", "Snomed", code);
                    xmlWriter.AttachAttribute("Code", "170631002", code);
                    xmlWriter.CreateAndAppendElement("FreeText", "Asthmatic patient - The patient has issues sleeping because of asthma. (Arrive SNOMED)", clinCode);
                }
            }
            if (healthUpdate.Asthma?.AsthmaState ?? false)
            {
                if (healthUpdate.Asthma?.AsthmaDay ?? false)
                {
                    //Snomed code 370204008 for asthma affecting daily life does not exist in SystmOne.
                    var clinCode = xmlWriter.CreateAndAppendElement("ClinicalCode", null, updateEvent);
                    var code = xmlWriter.CreateAndAppendElement("Code", null, clinCode);
                    xmlWriter.AttachAttribute("Scheme", "Snomed", code);
                    xmlWriter.AttachAttribute("Code", "370204008", code);
                    xmlWriter.CreateAndAppendElement("FreeText", "Asthmatic patient - The patient has issues during the day because of asthma. (Arrive SNOMED)", clinCode);
                }
            }
            if (healthUpdate.Asthma?.AsthmaState ?? false)
            {
                if (healthUpdate.Asthma?.AsthmaActivities ?? false)
                {
                    //Snomed code 170637003 for asthma affecting day-to-day activities does not exist in SystmOne
                    var clinCode = xmlWriter.CreateAndAppendElement("ClinicalCode", null, updateEvent);
                    var code = xmlWriter.CreateAndAppendElement("Code", null, clinCode);
                    xmlWriter.AttachAttribute("Scheme", "Snomed", code);
                    xmlWriter.AttachAttribute("Code", "170637003", code);
                    xmlWriter.CreateAndAppendElement("FreeText", "Asthmatic patient - The patient has issues performing day-to-day activities because of asthma. (Arrive SNOMED)", clinCode);
                }
            }

            //Smoking
            if (healthUpdate.Smoking?.SmokingState ?? false)
            {
                // Smoking state and the cigarette band below are independent. For example,
                // SmokingState true with a value of 15 yields two ClinicalCode entries.
                var clinCode = xmlWriter.CreateAndAppendElement("ClinicalCode", null, updateEvent);
                var code = xmlWriter.CreateAndAppendElement("Code", null, clinCode);
                xmlWriter.AttachAttribute("Scheme", "Snomed", code);
                xmlWriter.AttachAttribute("Code", "77176002", code);
                xmlWriter.CreateAndAppendElement("FreeText", "Current Smoker - The patient is currently a smoker. (Arrive SNOMED)", clinCode);
            }
            // An empty tempCode is the marker for no matching band; it is what suppresses the band
            // element further down.
            string tempCode = "";
            string tempText = "";
            // Bands by daily count, checked in order: 1 gives 266920004, above 1 and below 10
            // gives 160603005, 10 to 19 gives 160604004, 20 to 39 gives 160605003, and 40 or more
            // gives 160606002. A value of 15 fails the first two tests and matches the third.
            // Zero, negatives and a null Smoking match nothing, since any lifted comparison with
            // null is false.
            if (healthUpdate.Smoking?.SmokingValue == 1)
            {
                tempCode = "266920004";
                tempText = "Trivial Smoker - The patient smokes 1 cigarette a day (Arrive SNOMED)";
            }
            else if (healthUpdate.Smoking?.SmokingValue > 1 && healthUpdate.Smoking?.SmokingValue < 10)
            {
                tempCode = "160603005";
                tempText = "Light Smoker - The patient smokes 1 to 9 cigarettes a day (Arrive SNOMED)";
            }
            else if (healthUpdate.Smoking?.SmokingValue >= 10 && healthUpdate.Smoking?.SmokingValue < 20)
            {
                tempCode = "160604004";
                tempText = "Moderate Smoker - The patient smokes 10 to 19 cigarettes a day (Arrive SNOMED)";
            }
            else if (healthUpdate.Smoking?.SmokingValue >= 20 && healthUpdate.Smoking?.SmokingValue < 40)
            {
                tempCode = "160605003";
                tempText = "Heavy Smoker - The patient smokes 20 to 39 cigarettes a day (Arrive SNOMED)";
            }
            else if (healthUpdate.Smoking?.SmokingValue >= 40)
            {
                tempCode = "160606002";
                tempText = "Very Heavy Smoker - The patient smokes 40+ cigarettes a day (Arrive SNOMED)";
            }

            // Writes at most one band entry, using the code and text picked above.
            if (!string.IsNullOrEmpty(tempCode))
            {
                var clinCode = xmlWriter.CreateAndAppendElement("ClinicalCode", null, updateEvent);
                var code = xmlWriter.CreateAndAppendElement("Code", null, clinCode);
                xmlWriter.AttachAttribute("Scheme", "Snomed", code);
                xmlWriter.AttachAttribute("Code", tempCode, code);
                xmlWriter.CreateAndAppendElement("FreeText", tempText, clinCode);
            }

            // Advice does not depend on SmokingState, so it can be written for a patient not
            // flagged as a smoker.
            if (healthUpdate.Smoking?.SmokingAdvice ?? false)
            {
                //Snomed code 225323000 for smoking advice exists in SystmOne.
                var clinCode = xmlWriter.CreateAndAppendElement("ClinicalCode", null, updateEvent);
                var code = xmlWriter.CreateAndAppendElement("Code", null, clinCode);
                xmlWriter.AttachAttribute("Scheme", "Snomed", code);
                xmlWriter.AttachAttribute("Code", "225323000", code);
                xmlWriter.CreateAndAppendElement("FreeText", "Smoking cessation advice - The patient needs advice stoping smoking. (Arrive SNOMED)", clinCode);
            }

            //Smoking exercise
            if (!string.IsNullOrEmpty(healthUpdate.Smoking?.SmokingExercise))
            {
                //Snomed code 183302000 for exercising smoking exists in SystmOne.
                var clinCode = xmlWriter.CreateAndAppendElement("ClinicalCode", null, updateEvent);
                var code = xmlWriter.CreateAndAppendElement("Code", null, clinCode);
                xmlWriter.AttachAttribute("Scheme", "Snomed", code);
                xmlWriter.AttachAttribute("Code", "183302000", code);
                // Reading Smoking without ?. cannot throw here, because the guard above passes
                // only when Smoking is non-null. The caller's text is concatenated into FreeText
                // unchanged.
                xmlWriter.CreateAndAppendElement("FreeText", "Patient Exercises - Patient Exercise comment: " + healthUpdate.Smoking.SmokingExercise + " (Arrive SNOMED)", clinCode);
            }

            //Diabetes
            if (healthUpdate.Diabetes?.DiabetesState ?? false)
            {
                //Snomed code 73211009 for diabetes exists in SystmOne.
                var clinCode = xmlWriter.CreateAndAppendElement("ClinicalCode", null, updateEvent);
                var code = xmlWriter.CreateAndAppendElement("Code", null, clinCode);
                xmlWriter.AttachAttribute("Scheme", "Snomed", code);
                xmlWriter.AttachAttribute("Code", "73211009", code);
                xmlWriter.CreateAndAppendElement("FreeText", "Diabetes State - Patient is diabetic. (Arrive SNOMED)", clinCode);
            }
            // Like the exercise entry, the weight is carried only as text, appended after 'Patient
            // is: ' in FreeText. The unguarded Diabetes access is covered by the null-safe check.
            if (!string.IsNullOrEmpty(healthUpdate.Diabetes?.DiabetesWeight))
            {
                //Snomed code 107647005 for weight (no status) exists in SystmOne. 
                var clinCode = xmlWriter.CreateAndAppendElement("ClinicalCode", null, updateEvent);
                var code = xmlWriter.CreateAndAppendElement("Code", null, clinCode);
                xmlWriter.AttachAttribute("Scheme", "Snomed", code);
                xmlWriter.AttachAttribute("Code", "107647005", code);
                xmlWriter.CreateAndAppendElement("FreeText", "Patient Weight - Patient is: " + healthUpdate.Diabetes.DiabetesWeight + " (Arrive SNOMED)", clinCode);
            }


            //Alcohol
            if (healthUpdate.Alcohol?.AlcoholState ?? false)
            {
                //Snomed code 219006 for drinks alcohol exists in SystmOne. (Snomed code for just alcohol consumption tracking is missing)
                var clinCode = xmlWriter.CreateAndAppendElement("ClinicalCode", null, updateEvent);
                var code = xmlWriter.CreateAndAppendElement("Code", null, clinCode);
                xmlWriter.AttachAttribute("Scheme", "Snomed", code);
                xmlWriter.AttachAttribute("Code", "219006", code);
                xmlWriter.CreateAndAppendElement("FreeText", "Alcohol State - Patient drinks alcohol. (Arrive SNOMED)", clinCode);
            }
            // The reset keeps a smoking band from leaking into the alcohol section. Without it, a
            // patient with a smoking band and no alcohol value would have the smoking code written
            // a second time by the block below.
            tempCode = "";
            tempText = "";
            // Bands by units a day: 1 gives 266917007, above 1 and below 3 (such as 2) gives
            // 160575005, 3 to 6 gives 160576006, 7 to 9 gives 160577002, and 10 or more gives
            // 160578007. A value of 5 fails the first two tests and lands in the third. Zero,
            // negatives or a null Alcohol leave tempCode empty.
            if (healthUpdate.Alcohol?.AlcoholValue == 1)
            {
                tempCode = "266917007";
                tempText = "Trivial Drinker - The patient drinks 1 unit a day (Arrive SNOMED)";
            }
            else if (healthUpdate.Alcohol?.AlcoholValue > 1 && healthUpdate.Alcohol?.AlcoholValue < 3)
            {
                tempCode = "160575005";
                tempText = "Light Drinker - The patient drinks 1 to 2 units a day (Arrive SNOMED)";
            }
            else if (healthUpdate.Alcohol?.AlcoholValue >= 3 && healthUpdate.Alcohol?.AlcoholValue < 7)
            {
                tempCode = "160576006";
                tempText = "Moderate Drinker - The patient drinks 2 to 6 units a day (Arrive SNOMED)";
            }
            else if (healthUpdate.Alcohol?.AlcoholValue >= 7 && healthUpdate.Alcohol?.AlcoholValue < 10)
            {
                tempCode = "160577002";
                tempText = "Heavy Drinker - The patient drinks 7 to 9 units a day (Arrive SNOMED)";
            }
            else if (healthUpdate.Alcohol?.AlcoholValue >= 10)
            {
                tempCode = "160578007";
                tempText = "Very Heavy Drinker - The patient drinks more than 10 units a day (Arrive SNOMED)";
            }

            // Same single-entry write as the smoking band, fed by the alcohol choice above.
            if (!string.IsNullOrEmpty(tempCode))
            {
                var clinCode = xmlWriter.CreateAndAppendElement("ClinicalCode", null, updateEvent);
                var code = xmlWriter.CreateAndAppendElement("Code", null, clinCode);
                xmlWriter.AttachAttribute("Scheme", "Snomed", code);
                xmlWriter.AttachAttribute("Code", tempCode, code);
                xmlWriter.CreateAndAppendElement("FreeText", tempText, clinCode);
            }

            return xmlWriter.Document.InnerXml;
        }
        #endregion

        #region Support Functions

        /// <summary>
        /// Creates a new writer on each call, so every request gets its own document. It fills the
        /// header in a fixed order: APIKey, DeviceID, DeviceVersion, RequestUID, Function,
        /// FunctionVersion, OutputScheme, Codes. The root comes back through an out parameter so
        /// callers can append their FunctionParameters after these elements.
        /// </summary>
        private void GenerateXmlWriter(string function, out CustomXmlWriter xmlWriter, out System.Xml.XmlNode root)
        {
            xmlWriter = new CustomXmlWriter("1.0", "UTF-8", null);
            root = xmlWriter.CreateAndAppendElement("ClientIntegrationRequest", null, xmlWriter.Document);
            xmlWriter.CreateAndAppendElement("APIKey", _apiKey, root);
            xmlWriter.CreateAndAppendElement("DeviceID", _deviceId, root);
            xmlWriter.CreateAndAppendElement("DeviceVersion", _deviceVersion, root);
            xmlWriter.CreateAndAppendElement("RequestUID", _requestId, root);
            xmlWriter.CreateAndAppendElement("Function", function, root);
            xmlWriter.CreateAndAppendElement("FunctionVersion", _functionVersion, root);
            // OutputScheme is given a null value, while Codes names Snomed, the same scheme every
            // clinical Code element declares.
            xmlWriter.CreateAndAppendElement("OutputScheme", null, root);
            xmlWriter.CreateAndAppendElement("Codes", "Snomed", root);
        }

        #endregion
    }
}
