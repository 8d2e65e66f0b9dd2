/*
 * The shape of a service's settings file.
 */
namespace Integrate.SharedSchemas.ServiceManagement
{
    public class PmsServiceSettings
    {
        public string Service { get; set; }
        public int Port { get; set; }
        public string[] Sites { get; set; } = new string[0];
        public bool Debug { get; set; }
    }
}
