// Stand-in for SciChart v3 data series: holds the x/y points; appends and clears lock SyncRoot, readers lock it too.
using System.Collections;
using System.Collections.Generic;

namespace Abt.Controls.SciChart.Model.DataSeries
{
    public interface IDataSeries
    {
        object SyncRoot { get; }
        int Count { get; }
        IList XValues { get; }
        IList YValues { get; }
        void Clear();
    }

    public interface IXyDataSeries<TX, TY> : IDataSeries
    {
        void Append(TX x, TY y);
        void Append(IEnumerable<TX> x, IEnumerable<TY> y);
    }

    /// <summary>Points (x, y) in the order appended.</summary>
    public class XyDataSeries<TX, TY> : IXyDataSeries<TX, TY>
    {
        private readonly List<TX> _x = new List<TX>();
        private readonly List<TY> _y = new List<TY>();

        public object SyncRoot { get; } = new object();
        public string SeriesName { get; set; }
        public IList XValues => _x;
        public IList YValues => _y;

        public int Count
        {
            get { lock (SyncRoot) return _x.Count; }
        }

        public void Append(TX x, TY y)
        {
            lock (SyncRoot)
            {
                _x.Add(x);
                _y.Add(y);
            }
        }

        public void Append(IEnumerable<TX> x, IEnumerable<TY> y)
        {
            lock (SyncRoot)
            {
                _x.AddRange(x);
                _y.AddRange(y);
            }
        }

        public void Clear()
        {
            lock (SyncRoot)
            {
                _x.Clear();
                _y.Clear();
            }
        }
    }
}
