/*
 * Holds one sample: a series name, a value and an optional time. ChartWrapper matches each point
 * to a series by Name and plots only points that have a Time.
 */
using System.Windows;
using System.Windows.Forms.DataVisualization.Charting;

using Ixbelio.CommAsync;
using Ixbelio.Framework;
using Ixbelio.Measurement;

namespace Ixbelio.Daq {
   public struct DataPoint {

      public string Name { get; private set; }
      public double? Time { get; private set; }
      public double Value { get; private set; }
      /// <summary>
      /// Chaining to this() zero-initializes the struct so its auto-properties can be assigned in
      /// the constructor.
      /// </summary>
      public DataPoint(string name, double value) : this() {
         Name = name;
         Time = null;
         Value = value;
      }
      public DataPoint(string name, double time, double value) : this() {
         Name = name;
         Time = time;
         Value = value;
      }
   }
}
