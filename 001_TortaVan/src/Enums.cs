/*
 * Declares device identifiers, archive section marker codes and the progress event contract.
 * DeviceType and MarkerType are uint-backed with fixed 32-bit codes, so a value read from data can
 * be cast directly; an unlisted code still casts but matches no named member. IPercentChanged
 * exposes progress as a DoubleEventArgs event.
 */
using System;

namespace TortaVan {
  /// <summary>ID устройств</summary>
  public enum DeviceType: uint {
    None = 0,
    Enip2M = 542171439u,
    Enip2M2Eth = 542171660u,
    Enip2MKP = 542174144u,
    Enip2MSFP = 542171873u,

    Encm3 = 4096257077u,
    Encm3Hw6 = 4096257078u,

    Encs2 = 854909628u,
    Encs3MV2 = 854909739u,

    Encs3MV3 = 854909756u,
    Encs3MV3GT = 854780978u,


    Encs3MV5 = 854909710u,

    Enlz = 854909697u,

    Enmi3 = 3796046099u,
    Enmi4 = 3796046100u,
    Enmi5 = 3796046101u,
    Enmi7 = 3796046103u,


    EnmuA = 3925934081u,
    EnmuD = 3976265729u,

    EnmuAS0 = 3925934082u,


    Enmv1W = 4060471553u,
    Enmv1_24 = 1079901952u,
    Enmv3 = 4096254720u,

    Esm = 1163067649u,

    Pmu30A = 3792167706u,

    Pmu31A = 3827819290u,
    Pmu31D = 3827819293u,

    Enbc = 1459692144u,
    EnbcCS = 1459692156u,
    Tecv = 1459692145u,
    Isl = 538968065u
  }

  public enum MarkerType: uint {
    StartArchive = 2139767978u,
    EndArchive = 4286859940u,
    StartAdc = 2858828970u,
    EndAdc = 1722460740u,
    StartDigitals = 3960616142u,
    EndDigitals = 3460506092u
  }

  public interface IPercentChanged {
    event EventHandler<DoubleEventArgs> PercentChanged;
  }
}
