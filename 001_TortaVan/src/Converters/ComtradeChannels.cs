using System;

namespace TortaVan.Converters
{
  /// <summary>
  /// Describes one analog channel written to a cfg line.
  /// </summary>
  public class Analog
  {
    /// <summary>
    /// Название
    /// </summary>
    public string Name { get; set; }

    /// <summary>
    /// Единица измерения
    /// </summary>
    public Units Unit { get; set; }

    /// <summary>
    /// Значение
    /// </summary>
    public double Value { get; set; }

    /// <summary>
    /// Тип значения уставки [Primary|Secondary]
    /// </summary>
    public ValueType ValueType { get; set; }

    /// <summary>
    /// Фаза
    /// </summary>
    public string Phase { get; set; }

    /// <summary>
    /// Идентификатор фазы(A, B, C, or AB, BC, CA)
    /// </summary>
    public string PhaseId { get; set; }

    /// <summary>
    /// Scale factor that turns raw samples into units.
    /// </summary>
    public double Coefficient { get; set; }

    public Analog()
    {
    }

    public Analog(string name, string phase, string phaseId, double coefficient, Units unit, double value, ValueType valueType)
    {
      Name = name;
      Phase = phase;
      PhaseId = phaseId;
      Coefficient = coefficient;
      Unit = unit;
      Value = value;
      ValueType = valueType;
    }
  }
  /// <summary>
  /// Describes one digital channel written to a cfg line.
  /// </summary>
  public class Digital
  {
    /// <summary>
    /// Имя
    /// </summary>
    public string Name { get; }

    /// <summary>
    /// Идентификатор фазы
    /// </summary>
    public string PhaseId { get; }

    /// <summary>
    /// Коммутируемый контактор
    /// </summary>
    public string CircuitComponent { get; }

    /// <summary>
    /// Дискретный входной сигнал в нормальном состоянии
    /// </summary>
    public bool NormalState { get; }

    /// <summary>
    /// The normal state defaults to 1 when written to the cfg.
    /// </summary>
    public Digital(string name, bool normalState = true, string phaseId = null, string circuitComponent = null)
    {
      Name = name;
      PhaseId = phaseId;
      CircuitComponent = circuitComponent;
      NormalState = normalState;
    }
  }
}
