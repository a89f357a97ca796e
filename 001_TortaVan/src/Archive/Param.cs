/*
 * Defines the parameter type enumeration, the timestamped record types that archive values are
 * read into, and static lookup tables built around them. Each ParamValue keeps the same four bytes
 * both as a float and as a uint, so a converter can pick either reading later. The Enmu and Enip
 * arrays are fixed, ordered lists of parameter types, and each phasor list is a leading part or a
 * magnitude/phase subset of the matching type list. Names gives the CSV column label for a type,
 * and TypesByAdcName maps ADC channel names back to types. FillBits and ToUInt64 turn a byte mask
 * into per-index flags.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TortaVan.Archive {
  /// <summary>Тип параметра</summary>
  public enum ParamType {
    None = 0
    , F = 1
    , Ua1 = 2, Ua1_phase = 3, Ub1 = 4, Ub1_phase = 5, Uc1 = 6, Uc1_phase = 7
    , Ia1 = 8, Ia1_phase = 9, Ib1 = 10, Ib1_phase = 11, Ic1 = 12, Ic1_phase = 13
    , U0 = 14, U0_phase = 15, U1 = 16, U1_phase = 17, U2 = 18, U2_phase = 19
    , I0 = 20, I0_phase = 21, I1 = 22, I1_phase = 23, I2 = 24, I2_phase = 25
    , Pa = 26, Qa = 27, Ua = 28, Ia = 29, Pb = 30, Qb = 31, Ub = 32, Ib = 33, Pc = 34, Qc = 35, Uc = 36, Ic = 37, P = 38, Q = 39
    , Sa = 40, Sb = 41, Sc = 42, S = 43, Fa = 44, Fb = 45, Fc = 46, dF = 47, dFa = 48, dFb = 49, dFc = 50, cosA = 51, cosB = 52, cosC = 53
    , Uab = 54, Ubc = 55, Uca = 56, Ia1_rel = 57, Ia1_rel_phase = 58, Ib1_rel = 59, Ib1_rel_phase = 60, Ic1_rel = 61, Ic1_rel_phase = 62
    , I01_rel = 63, I01_rel_phase = 64, Ia_rel = 65, Ib_rel = 66, Ic_rel = 67, I0_rel = 68, P0 = 69, Q0 = 70, aU0 = 71, aI0 = 72
  }

  /// <summary>
  /// One timestamped set of parameter values; sec and ms combine into TimeMs, so sec 5 with ms 250
  /// gives 5250.0.
  /// </summary>
  public struct ArchParam {
    public uint sec;
    public ushort ms;
    public ushort len;
    public bool isPhasor;
    public ParamValue[] Values;

    public double TimeMs { get { return this.sec * 1000.0 + this.ms; } }
  }

  /// <summary>
  /// Orders records by TimeMs alone, so two records with equal time compare as equal whatever their
  /// values.
  /// </summary>
  public class ArchParamComparer : IComparer<ArchParam> {
    public int Compare(ArchParam x, ArchParam y) {
      return x.TimeMs.CompareTo(y.TimeMs);
    }
  }

  public struct ParamValue {
    public ParamType Type;
    public float Float;
    public uint Int;

    /// <summary>
    /// Reads the first four bytes twice, once as a float and once as an unsigned int, in machine
    /// byte order; BitConverter throws if bytes has fewer than four elements.
    /// </summary>
    public ParamValue(ParamType type, byte[] bytes) {
      this.Type = type;
      this.Float = BitConverter.ToSingle(bytes, 0);
      this.Int = BitConverter.ToUInt32(bytes, 0);
    }
  }

  public static class Param {
    public static ParamType[] EnmuS0Types = {
      ParamType.Ia1_rel, ParamType.Ib1_rel, ParamType.Ic1_rel, ParamType.I01_rel
    };

    /// <summary>
    /// A 46-entry ordered list; None fills positions that have no defined type, and Names maps None
    /// to "?".
    /// </summary>
    public static ParamType[] EnmuTypes = {
      ParamType.Ua1, ParamType.Ua1_phase, ParamType.Ub1, ParamType.Ub1_phase, ParamType.Uc1, ParamType.Uc1_phase, ParamType.U0, ParamType.U0_phase
      , ParamType.Ia1, ParamType.Ia1_phase, ParamType.Ib1, ParamType.Ib1_phase, ParamType.Ic1, ParamType.Ic1_phase, ParamType.I0, ParamType.I0_phase
      , ParamType.Ia1_rel, ParamType.Ia1_rel_phase, ParamType.Ib1_rel, ParamType.Ib1_rel_phase, ParamType.Ic1_rel, ParamType.Ic1_rel_phase
      , ParamType.None, ParamType.None
      , ParamType.Fa, ParamType.dFa
      , ParamType.Pa, ParamType.Qa, ParamType.Ua, ParamType.Ia, ParamType.Ia_rel
      , ParamType.Pb, ParamType.Qb, ParamType.Ub, ParamType.Ib, ParamType.Ib_rel
      , ParamType.Pc, ParamType.Qc, ParamType.Uc, ParamType.Ic, ParamType.Ic_rel
      , ParamType.P0, ParamType.Q0, ParamType.aU0, ParamType.aI0
      , ParamType.None
    };

    /// <summary>
    /// Magnitude/phase pairs for the four types in EnmuS0Types, in the same order.
    /// </summary>
    public static ParamType[] EnmuS0Phasors = {
      ParamType.Ia1_rel, ParamType.Ia1_rel_phase, ParamType.Ib1_rel, ParamType.Ib1_rel_phase, ParamType.Ic1_rel, ParamType.Ic1_rel_phase, ParamType.I01_rel, ParamType.I01_rel_phase
    };

    /// <summary>
    /// Equal to the first 26 entries of EnmuTypes, including the two None positions.
    /// </summary>
    public static ParamType[] EnmuPhasors = {
      ParamType.Ua1, ParamType.Ua1_phase, ParamType.Ub1, ParamType.Ub1_phase, ParamType.Uc1, ParamType.Uc1_phase, ParamType.U0, ParamType.U0_phase
      , ParamType.Ia1, ParamType.Ia1_phase, ParamType.Ib1, ParamType.Ib1_phase, ParamType.Ic1, ParamType.Ic1_phase, ParamType.I0, ParamType.I0_phase
      , ParamType.Ia1_rel, ParamType.Ia1_rel_phase, ParamType.Ib1_rel, ParamType.Ib1_rel_phase, ParamType.Ic1_rel, ParamType.Ic1_rel_phase
      , ParamType.None, ParamType.None
      , ParamType.Fa, ParamType.dFa
    };

    public static ParamType[] EnipTypes = {
      ParamType.F, ParamType.Ua1, ParamType.Ua1_phase, ParamType.Ub1, ParamType.Ub1_phase, ParamType.Uc1, ParamType.Uc1_phase
      , ParamType.Ia1, ParamType.Ia1_phase, ParamType.Ib1, ParamType.Ib1_phase, ParamType.Ic1, ParamType.Ic1_phase
      , ParamType.U0, ParamType.U0_phase, ParamType.U1, ParamType.U1_phase, ParamType.U2, ParamType.U2_phase
      , ParamType.I0, ParamType.I0_phase, ParamType.I1, ParamType.I1_phase, ParamType.I2, ParamType.I2_phase
      , ParamType.Pa, ParamType.Qa, ParamType.Ua, ParamType.Ia
      , ParamType.Pb, ParamType.Qb, ParamType.Ub, ParamType.Ib
      , ParamType.Pc, ParamType.Qc, ParamType.Uc, ParamType.Ic
      , ParamType.P, ParamType.Q, ParamType.Sa, ParamType.Sb, ParamType.Sc, ParamType.S
      , ParamType.Fa, ParamType.Fb, ParamType.Fc, ParamType.dF, ParamType.dFa, ParamType.dFb, ParamType.dFc
      , ParamType.cosA, ParamType.cosB, ParamType.cosC
    };

    /// <summary>
    /// Equal to the first 25 entries of EnipTypes, from F through I2_phase.
    /// </summary>
    public static ParamType[] EnipPhasors = {
      ParamType.F, ParamType.Ua1, ParamType.Ua1_phase, ParamType.Ub1, ParamType.Ub1_phase, ParamType.Uc1, ParamType.Uc1_phase
      , ParamType.Ia1, ParamType.Ia1_phase, ParamType.Ib1, ParamType.Ib1_phase, ParamType.Ic1, ParamType.Ic1_phase
      , ParamType.U0, ParamType.U0_phase, ParamType.U1, ParamType.U1_phase, ParamType.U2, ParamType.U2_phase
      , ParamType.I0, ParamType.I0_phase, ParamType.I1, ParamType.I1_phase, ParamType.I2, ParamType.I2_phase
    };

    /// <summary>
    /// A duplicate key here would throw while the class is being initialized, making every Param
    /// member unusable.
    /// </summary>
    public static Dictionary<ParamType, string> SOUpsStSmprNorm2019Names { get; } = new Dictionary<ParamType, string>() {
      {ParamType.U1, "U1" }, {ParamType.U2, "U2" }, {ParamType.U0, "U0" }
      ,{ParamType.Ua1, "Ua" }, { ParamType.Ub1, "Ub"}, { ParamType.Uc1, "Uc"}
      ,{ParamType.I1, "I1"}, { ParamType.I2, "I2"}, {ParamType.I0, "I0" }
      ,{ParamType.Ia1, "Ia"}, { ParamType.Ib1, "Ib"}, { ParamType.Ic1, "Ic"}
      ,{ParamType.Fa, "Fa"}, {ParamType.Fb, "Fb"}, {ParamType.Fc, "Fc"}
      ,{ParamType.P, "P"}, {ParamType.Q, "Q"}
      ,{ParamType.aU0, "U0.Am"}, {ParamType.Ua, "Ua.Am"}, {ParamType.Ub, "Ub.Am"}, {ParamType.Uc, "Uc.Am"}
      ,{ParamType.aI0, "I0.Am"}, { ParamType.Ia, "Ia.Am"}, { ParamType.Ib, "Ib.Am"}, { ParamType.Ic, "Ic.Am"}
      ,{ParamType.U1_phase, "U1.Ph"}, {ParamType.U2_phase, "U2.Ph"}, {ParamType.U0_phase, "U0.Ph"}
      ,{ParamType.Ua1_phase, "Ua.Ph"}, { ParamType.Ub1_phase, "Ub.Ph"}, { ParamType.Uc1_phase, "Uc.Ph"}
      ,{ParamType.I1_phase, "I1.Ph"}, { ParamType.I2_phase, "I2.Ph"}, {ParamType.I0_phase, "I0.Ph" }
      ,{ParamType.Ia1_phase, "Ia.Ph"}, { ParamType.Ib1_phase, "Ib.Ph"}, { ParamType.Ic1_phase, "Ic.Ph"}
      ,{ ParamType.F, "Freq"}, {ParamType.dF, "DFreq"}
      };

    /// <summary>
    /// ToDictionary throws on a repeated key, so a type must appear in only one of the two joined
    /// lists. Types listed in neither, such as Uab, Ubc, Uca and I0_rel, have no label, and an
    /// indexer lookup on them throws KeyNotFoundException.
    /// </summary>
    public static Dictionary<ParamType, string> Names { get; } = SOUpsStSmprNorm2019Names
      .Concat(new Dictionary<ParamType, string>() {
        {ParamType.Ia1_rel, "IaProt"}, { ParamType.Ib1_rel, "IbProt"}, { ParamType.Ic1_rel, "IcProt"}, {ParamType.I01_rel, "I0Prot" }
      ,{ParamType.Ia1_rel_phase, "IaProt.Ph"}, { ParamType.Ib1_rel_phase, "IbProt.Ph"}, { ParamType.Ic1_rel_phase, "IcProt.Ph"}, {ParamType.I01_rel_phase, "I0Prot.Ph" }
      ,{ParamType.Ia_rel, "IaProt.Am"}, { ParamType.Ib_rel, "IbProt.Am"}, { ParamType.Ic_rel, "IcProt.Am"}
      ,{ ParamType.Pa, "Pa"}, { ParamType.Pb, "Pb"}, { ParamType.Pc, "Pc"}, {ParamType.P0, "P0" }
      ,{ ParamType.Qa, "Qa"}, { ParamType.Qb, "Qb"}, { ParamType.Qc, "Qc"}, {ParamType.Q0, "Q0" }
      ,{ ParamType.Sa, "Sa"}, { ParamType.Sb, "Sb"}, { ParamType.Sc, "Sc"}, {ParamType.S, "S"}
      ,{ParamType.cosA, "PFa"}, { ParamType.cosB, "PFb"}, { ParamType.cosC, "PFc"}
      ,{ParamType.dFa, "DFreqa"}, { ParamType.dFb, "DFreqb"}, { ParamType.dFc, "DFreqc"}
      ,{ParamType.None, "?"}
      }).ToDictionary(x => x.Key, x => x.Value);


    /// <summary>
    /// Keys use the default case-sensitive string comparison; the "Ir" names map to the relative
    /// current types.
    /// </summary>
    public static Dictionary<string, ParamType> TypesByAdcName { get; } = new Dictionary<string, ParamType>() {
      {"Ua", ParamType.Ua1}, {"Ub", ParamType.Ub1}, {"Uc", ParamType.Uc1}, {"U0", ParamType.U0}
      ,{"Ira", ParamType.Ia1_rel}, {"Irb", ParamType.Ib1_rel}, {"Irc", ParamType.Ic1_rel}, {"Ir0", ParamType.I01_rel}
      ,{"Ia", ParamType.Ia1}, {"Ib", ParamType.Ib1}, {"Ic", ParamType.Ic1}, {"I0", ParamType.I0}
      };

    /// <summary>
    /// Sets included[i] from bit i of the little-endian mask; mask {0x05} gives true, false, true
    /// for the first three entries. After 64 shifts bit becomes zero, so entries from index 64 on
    /// are always false.
    /// </summary>
    public static void FillBits(byte[] mask, bool[] included) {
      ulong m = Param.ToUInt64(mask);
      ulong bit = 1;
      for (int i = 0; i < included.Length; i++) {
        included[i] = (m & bit) != 0;
        bit <<= 1;
      }
    }

    /// <summary>
    /// Combines at most eight bytes little-endian; missing high bytes stay zero, so {0x01, 0x02}
    /// gives 513 and an empty array gives 0.
    /// </summary>
    public static ulong ToUInt64(byte[] data) {
      ulong res = 0;

      for (int i = 0; i < 8 && i < data.Length; i++) {
        res |= ((ulong)data[i] << (8 * i));
      }
      return res;
    }


  }
}
