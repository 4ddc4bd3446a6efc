using System.IO;
using System.Linq;

namespace PluginPayload
{
    public interface IPayload
    {
        string GetLatestLocalPayloadFile();
    }

    /// <summary>
    /// A payload kept as .cab files in the folder Payloads/&lt;name&gt; beside the assembly.
    /// </summary>
    public class Payload : IPayload
    {
        private readonly string strName;

        public Payload(string name)
        {
            strName = name;
        }

        /// <summary>The newest .cab file of the payload's folder, or null when there is none.</summary>
        public string GetLatestLocalPayloadFile()
        {
            string strAppLocation = Path.GetDirectoryName(typeof(Payload).Assembly.Location);
            DirectoryInfo folder = new DirectoryInfo(Path.Combine(strAppLocation, "Payloads", strName));
            if (!folder.Exists)
                return null;
            return folder.GetFiles("*.cab").OrderByDescending(file => file.LastWriteTimeUtc).FirstOrDefault()?.FullName;
        }
    }
}
