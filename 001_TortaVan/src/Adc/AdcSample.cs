/*
 * Holds one timestamped ADC sample with its channel values and quality flag, a comparer that
 * orders samples by combined millisecond time, and a digital record that packs a millisecond, an
 * output flag and an address into its Bits field and sixteen input states into State.
 */
using System;
using System.Collections.Generic;

namespace TortaVan.Adc {
  public struct AdcSample {
    public int Second;
    public double Millisecond;

    public short[] Values { get; set; }

    public bool Quality { get; set; }

    public double TimeMs { get { return this.Second * 1000.0 + this.Millisecond; } }
  }

  public class AdcSampleComparer : IComparer<AdcSample> {
    public int Compare(AdcSample x, AdcSample y) {
      return x.TimeMs.CompareTo(y.TimeMs);
    }
  }

  public struct DigitalRecord {
    public bool IsEmpty;
    public ushort State;
    public ushort Bits;
    public uint Second;

    /// <summary>
    /// The low 10 bits give 0–1023 ms, bit 10 is Output, and the top 5 bits shifted right by 11
    /// give Address 0–31; Bits 0x0C05 gives ms 5, Output true, Address 1.
    /// </summary>
    public ushort Millisecond { get { return (ushort)(this.Bits & 0x3FF); } }

    public bool Output { get { return (this.Bits & 0x400) > 0; } }

    public ushort Address { get { return (ushort)((this.Bits & 0xF800) >> 11); } }

    public bool this[int i] {
      get {
        if (i < 0 || i > 15)
          throw new IndexOutOfRangeException("Неверный индекс дискретного сигнала");
        return ((this.State >> i) & 1) != 0;
      }
    }

    internal static readonly DigitalRecord Empty = new DigitalRecord { IsEmpty = true };
  }
}
