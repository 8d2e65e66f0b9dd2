/*
 * STAND-IN, not the real thing: a small replacement for the clinical system's client integration
 * API, the host program that the service talks to and that this machine lacks. It listens on
 * 127.0.0.1:40700 and answers one request per connection, like the host: the request XML is read
 * until the client shuts down its sending side, one ClientIntegrationResponse document goes back,
 * and the connection closes. Every answer is computed from the practice data in sample-data.xml
 * (or the file named as the first argument) and from the request; the changes that
 * UpdatePatientRecord asks for are kept while it runs. It prints a line for each request and what
 * it changed. There is no key or device check.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Xml.Linq;

namespace ClinicalSystemStandIn
{
    internal static class Program
    {
        private const string TimeFormat = "yyyy-MM-ddTHH:mm:ss";
        private static XElement _practice;

        private static void Main(string[] args)
        {
            var dataFile = args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sample-data.xml");
            _practice = XElement.Load(dataFile);

            // The data gives each appointment's start as a day (0 is today) and a time, so that the
            // sample always falls in the window that the service asks for.
            foreach (var start in _practice.Descendants("DateTimeStart").Where(s => s.Attribute("day") != null).ToList())
            {
                var day = DateTime.Today.AddDays((int)start.Attribute("day")).Add(TimeSpan.Parse(start.Value));
                start.ReplaceWith(new XElement("DateTimeStart", day.ToString(TimeFormat)));
            }

            var listener = new TcpListener(IPAddress.Loopback, 40700);
            listener.Start();
            Console.WriteLine($"Clinical system stand-in listening on 127.0.0.1:40700 with {dataFile}");
            while (true)
            {
                using (var client = listener.AcceptTcpClient())
                {
                    var stream = client.GetStream();
                    var answer = Answer(new StreamReader(stream, Encoding.UTF8).ReadToEnd());
                    var bytes = Encoding.UTF8.GetBytes(answer.ToString(SaveOptions.DisableFormatting));
                    stream.Write(bytes, 0, bytes.Length);
                }
            }
        }

        private static XElement Answer(string requestXml)
        {
            var function = "(unreadable request)";
            XElement response;
            try
            {
                var request = XDocument.Parse(requestXml).Root;
                function = (string)request.Element("Function");
                var parameters = request.Element("FunctionParameters");
                switch (function)
                {
                    case "GetOrganisationMetaData":
                        response = new XElement("Response", _practice.Elements("User"), _practice.Elements("Site"), _practice.Elements("SlotType"));
                        break;
                    case "GetDiary":
                        response = Diary(parameters);
                        break;
                    case "GetPatientRecord":
                        response = new XElement("Response", FindPatient(parameters).Element("Demographics"));
                        break;
                    case "UpdatePatientRecord":
                        response = Update(parameters);
                        break;
                    default:
                        throw new InvalidOperationException($"Unknown function {function}");
                }

                Console.WriteLine($"{function}: answered");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"{function}: error: {ex.Message}");
                response = new XElement("Response", new XElement("ErrorMessage", ex.Message));
            }

            return new XElement("ClientIntegrationResponse", response);
        }

        /// <summary>Every appointment from the first day to the end of the last, by patient.</summary>
        private static XElement Diary(XElement parameters)
        {
            var first = DateTime.ParseExact((string)parameters.Element("MinDateTime"), "yyyy-MM-dd", CultureInfo.InvariantCulture);
            var end = DateTime.ParseExact((string)parameters.Element("MaxDateTime"), "yyyy-MM-dd", CultureInfo.InvariantCulture).AddDays(1);
            var response = new XElement("Response");
            foreach (var patient in _practice.Elements("Patient"))
            {
                var appointments = patient.Elements("Appointment").Where(a =>
                {
                    var start = DateTime.ParseExact((string)a.Descendants("DateTimeStart").First(), TimeFormat, CultureInfo.InvariantCulture);
                    return start >= first && start < end;
                }).ToList();
                if (appointments.Count > 0) response.Add(new XElement("Result", patient.Element("Identity"), appointments));
            }

            return response;
        }

        private static XElement FindPatient(XElement parameters)
        {
            var identity = parameters.Element("Identity");
            var patient = _practice.Elements("Patient").FirstOrDefault(p =>
                Matches(p, identity, "NhsNumber") || Matches(p, identity, "PseudoNumber"));
            return patient ?? throw new InvalidOperationException("Patient not found");
        }

        private static bool Matches(XElement patient, XElement identity, string number)
        {
            var asked = (string)identity?.Element(number);
            return !string.IsNullOrEmpty(asked) && asked == (string)patient.Element("Identity").Element(number);
        }

        /// <summary>Applies appointment statuses, demographics and clinical codes to the patient.</summary>
        private static XElement Update(XElement parameters)
        {
            var patient = FindPatient(parameters);
            var who = string.Join("", patient.Element("Identity").Elements().Select(e => e.Value));
            var response = new XElement("Response");

            foreach (var change in parameters.Elements("NonClinical").Elements("Appointment"))
            {
                var uid = (string)change.Element("AppointmentUID");
                var appointment = patient.Elements("Appointment").FirstOrDefault(a => (string)a.Element("AppointmentUID") == uid)
                                  ?? throw new InvalidOperationException($"Appointment {uid} not found for patient {who}");
                appointment.SetElementValue("Status", (string)change.Element("Status"));
                Console.WriteLine($"Patient {who}: appointment {uid} status set to {change.Element("Status")?.Value}");
                response.Add(new XElement("AppointmentUID", uid));
            }

            var demographics = parameters.Element("Demographics");
            if (demographics != null) Merge(patient.Element("Demographics"), demographics, who);

            foreach (var code in parameters.Elements("Clinical").Elements("Event").Elements("ClinicalCode"))
            {
                patient.Add(new XElement(code));
                Console.WriteLine($"Patient {who}: clinical code {code.Element("Code")?.Attribute("Code")?.Value} added ({code.Element("FreeText")?.Value})");
            }

            return response;
        }

        private static void Merge(XElement target, XElement changes, string who)
        {
            foreach (var field in changes.Elements())
            {
                if (field.HasElements)
                {
                    if (target.Element(field.Name) == null) target.Add(new XElement(field.Name));
                    Merge(target.Element(field.Name), field, who);
                    continue;
                }

                target.SetElementValue(field.Name, field.Value);
                Console.WriteLine($"Patient {who}: {field.Name} set to {field.Value}");
            }
        }
    }
}
