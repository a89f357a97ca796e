/*
 * Holds the persisted settings and saves them as JSON with DataContractJsonSerializer. The static
 * constructor loads the file when State is first used, replacing Current. Serialize writes Current
 * back to the same file. Both methods swallow every error, so a missing or unreadable file leaves
 * the defaults in place.
 */
using System.IO;
using System.Runtime.Serialization.Json;

namespace TortaVanConverter
{
    public class State
    {
        public static string FilePath = Path.Combine(PathManager.MainDirectory, "TortaVanConverter.state.json");

        /// <summary>
        /// Starts as a default instance and is replaced only when Deserialize reads the file
        /// successfully.
        /// </summary>
        public static State Current { get; set; } = new State();

        /// <summary>
        /// Runs after the static field initializers, so FilePath is already set here.
        /// </summary>
        static State()
        {
            Deserialize();
        }

        public static void Serialize()
        {
            try
            {
                // File.Create overwrites an existing state file.
                using(var stream = File.Create(FilePath))
                {
                    var serializer = new DataContractJsonSerializer(typeof(State));

                    serializer.WriteObject(stream, Current);
                }
            }
            catch
            { }
        }

        public static void Deserialize()
        {
            if(!File.Exists(FilePath)) return;

            try
            {
                using(var stream = File.Open(FilePath, FileMode.Open))
                {
                    var serializer = new DataContractJsonSerializer(typeof(State));

                    // If reading fails, Current keeps its previous value.
                    Current = (State)serializer.ReadObject(stream);
                }
            }
            catch
            { }
        }

        public FtpParametersInfo FtpParameters { get; set; }
        public string DestinationDir { get; set; }
        public string FtpDir { get; set; }
        public string ConvertType { get; set; }
        public int LineArchiveTypeId { get; set; }

        /// <summary>
        /// Folder defaults come from PathManager, and the conversion type defaults to ".cfg".
        /// </summary>
        public State()
        {
            FtpParameters = new FtpParametersInfo();
            DestinationDir = PathManager.DestinationDirectory;
            FtpDir = PathManager.FtpDirectory;
            ConvertType = ".cfg";
            LineArchiveTypeId = 0;
        }
    }

    public class FtpParametersInfo
    {
        public string Address { get; set; } = "192.168.0.1";
        public string Login { get; set; } = "";
        public string Password { get; set; } = "";
        public bool StartConvert { get; set; }
    }
}
