/*
 * Enumerations for metering: field value types, how values combine, period lengths, goal
 * direction, chart styles and reminder frequencies.
 */
namespace Fentevex.Core.Metering;

public enum FieldType { Number, Money, YesNo, Duration, MeterReading }
public enum Aggregation { Sum, Average, Last, Min, Max }
public enum PeriodUnit { Day, Week, Month, Quarter, Year }
public enum GoalDirection { AtMost, AtLeast }
public enum ChartKind { Column, Bar, Line, Spline, Area, StepLine, Scatter, Pie, Doughnut }
public enum ReminderFrequency { Daily, Weekly, Monthly }
