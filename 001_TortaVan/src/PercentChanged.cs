using System;

namespace TortaVan {
  public class DoubleEventArgs : EventArgs {
    public DoubleEventArgs(double value) {
      this.Value = value;
    }

    public double Value { get; }
  }

  /// <summary>
  /// Base of the reader, the converters and the FTP client: reports progress in percent.
  /// </summary>
  public class BasePercentChanged : IPercentChanged {
    public event EventHandler<DoubleEventArgs> PercentChanged;

    protected void OnPercentChanged(double percent) {
      this.PercentChanged?.Invoke(this, new DoubleEventArgs(percent));
    }

    /// <summary>
    /// Example: current 25 of total 200 gives 12.5.
    /// </summary>
    protected void ChangePercent(double current, double total) {
      this.OnPercentChanged(current * 100 / total);
    }
  }
}
