/*
 * Wraps a NetworkDevice model for display, turning its IP address, serial number, NetBIOS name and
 * numeric id into strings. Each property is computed from the wrapped model on every read, and
 * none of them raises change notifications.
 */
using TortaVanConverter.Common;

namespace TortaVanConverter
{
    /// <summary>
    /// Вью-модель сетевого устройства
    /// </summary>
    public class NetworkDeviceViewModel : BaseViewModel
    {
        /// <summary>
        /// Модель
        /// </summary>
        private readonly NetworkDevice _value;
        /// <summary>
        /// Значение
        /// </summary>
        public NetworkDevice Value => _value;
        /// <summary>
        /// IP-адрес
        /// </summary>
        public string IPAddress => _value.IPAddress.ToString();
        /// <summary>
        /// Серийный номер
        /// </summary>
        public string Serial
        {
            get
            {
                // A serial equal to uint.MaxValue is shown as an empty string instead of the
                // number 4294967295.
                if (_value.SerialNumber != uint.MaxValue)
                    return _value.SerialNumber.ToString();
                else
                    return "";
            }
        }

        /// <summary>
        /// Netbios-имя
        /// </summary>
        public string NetbiosName => _value.NetbiosName;
        /// <summary>
        /// Тип устройства
        /// </summary>
        public string DeviceType => GetDeviceTypeName(_value.Id);

        /// <summary>
        /// Конструктор
        /// </summary>
        /// <param name="dev">Модель</param>
        public NetworkDeviceViewModel(NetworkDevice dev)
        {
            _value = dev;
        }

        /// <summary>
        /// Представить в виде строки
        /// </summary>
        public override string ToString()
        {
            // Text display of this object, such as a list item, shows the IP address.
            return IPAddress;
        }

        /// <summary>
        /// Casts the raw id to NetworkDeviceType. The old and current codes of each PMU variant
        /// give the same label, and any id not listed gives "?".
        /// </summary>
        private string GetDeviceTypeName(uint id)
        {
            switch ((NetworkDeviceType)id) {
                case NetworkDeviceType.Enip3AOld:
                case NetworkDeviceType.Enip3A:
                    return "ЭНИП-2 PMU (A)";
                case NetworkDeviceType.Enip3DOld:
                case NetworkDeviceType.Enip3D:
                    return "ЭНИП-2 PMU (Ц)";
                case NetworkDeviceType.Enmu:
                    return "ENMU";
                default:
                    return "?";
            }
        }
    }
}
