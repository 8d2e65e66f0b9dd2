/*
 * Reads an XML document into the type that describes it.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using Integrate.SharedFunctions.Exceptions;

namespace Integrate.SharedFunctions
{
    public static class XmlParser<T>
    {
        /// <summary>
        /// One serializer is built for each type T and reused by every call for that T.
        /// </summary>
        private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(T));

        public static T ParseFromString(string xml)
        {
            try
            {
                // A null string becomes empty, so it fails inside Deserialize and is reported as
                // malformed data, not as a null argument.
                using (var reader = new StringReader(xml ?? string.Empty))
                {
                    return (T)Serializer.Deserialize(reader);
                }
            }
            catch (InvalidOperationException ex)
            {
                // XmlSerializer reports bad XML, or XML of the wrong shape, as
                // InvalidOperationException; that error is kept as the inner exception.
                throw new MalformedDataException($"Unable to read {typeof(T).Name} from the XML given", ex);
            }
        }
    }
}
