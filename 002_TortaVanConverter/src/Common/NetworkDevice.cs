using System.Net;
using TortaVan;

namespace TortaVanConverter.Common
{
    /// <summary>
    /// Сетевое устройство
    /// </summary>
    public class NetworkDevice
    {
        public IPAddress IPAddress { get; set; }

        /// <summary>
        /// uint.MaxValue when the device does not report one.
        /// </summary>
        public uint SerialNumber { get; set; }

        public string NetbiosName { get; set; }

        /// <summary>
        /// The 32-bit id the device reports, the same as TallaNix.
        /// </summary>
        public uint Id { get; set; }
    }

    /// <summary>
    /// Тип сетевого устройства
    /// </summary>
    public enum NetworkDeviceType : uint
    {
        Enip3AOld = TallaNix.Pmu30A,
        Enip3A = TallaNix.Pmu31A,
        Enip3DOld = 3792167709u,
        Enip3D = TallaNix.Pmu31D,
        Enmu = TallaNix.EnmuA
    }
}
