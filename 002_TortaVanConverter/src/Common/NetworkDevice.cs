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
        /// The 32-bit id the device reports, the same as DeviceType.
        /// </summary>
        public uint Id { get; set; }
    }

    /// <summary>
    /// Тип сетевого устройства
    /// </summary>
    public enum NetworkDeviceType : uint
    {
        Enip3AOld = DeviceType.Pmu30A,
        Enip3A = DeviceType.Pmu31A,
        Enip3DOld = 3792167709u,
        Enip3D = DeviceType.Pmu31D,
        Enmu = DeviceType.EnmuA
    }
}
