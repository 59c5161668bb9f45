using System;
using System.Drawing;

namespace SpectrumAnalyzerControl
{
    /// <summary>
    /// One marker of the display: off, at a fixed frequency (FREQ), on the peak (MAX) or on the
    /// minimum (MIN). LocationOnSpectrum is X = frequency (kHz), Y = level (dBm).
    /// </summary>
    public class SA_Marker
    {
        /// <summary>
        /// id is 1-based and equals the SAProperty value that edits this marker; deltaParent is
        /// the reference of delta readouts (null for the first marker).
        /// </summary>
        public SA_Marker(int id, string name, SA_Marker deltaParent)
        {
            Index = id;
            Name = name;
            Parent = deltaParent;
        }

        public int Index { get; private set; }
        public string Name { get; private set; }
        public SA_Marker Parent { get; private set; }
        public Marker Type { get; private set; } = Marker.None;
        public Point LocationOnSpectrum { get; set; }
        /// <summary>
        /// Index into the display buffer's points; -1 = not matched yet, which makes the buffer
        /// match it (or snap it to the nearest point) on its next rebuild.
        /// </summary>
        public int FrequencyIndex { get; set; } = -1;
        public bool Delta { get; set; }

        /// <summary>
        /// The frequency as entered: relative to the parent while Delta is on and the parent is
        /// on, as the value entry applies it.
        /// </summary>
        public float getAdjustedFrequency()
        {
            if (Delta && Parent != null && Parent.Type != Marker.None)
                return LocationOnSpectrum.X - Parent.LocationOnSpectrum.X;
            return LocationOnSpectrum.X;
        }

        /// <summary>
        /// Changes the type only; the location is kept (the display places the marker).
        /// </summary>
        public void set(Marker type)
        {
            Type = type;
            FrequencyIndex = -1;
        }

        /// <summary>
        /// Places the marker on the trace: MAX on its highest point, MIN on its lowest, FREQ on the
        /// point nearest to freq when it lies within freqStep (otherwise at freq, level 0, and the
        /// buffer snaps it). The buffer matches the index again, so FrequencyIndex is -1 after.
        /// </summary>
        public void set(Marker type, int freq, Point[] points, int freqStep)
        {
            Type = type;
            FrequencyIndex = -1;
            if (points == null || points.Length == 0)
            {
                if (type == Marker.FREQ)
                    LocationOnSpectrum = new Point(freq, 0);
                return;
            }
            int best = 0;
            for (int i = 1; i < points.Length; i++)
            {
                if (type == Marker.MAX ? points[i].Y > points[best].Y
                    : type == Marker.MIN ? points[i].Y < points[best].Y
                    : Math.Abs(points[i].X - freq) < Math.Abs(points[best].X - freq))
                    best = i;
            }
            if (type == Marker.MAX || type == Marker.MIN)
                LocationOnSpectrum = points[best];
            else if (type == Marker.FREQ)
                LocationOnSpectrum = Math.Abs(points[best].X - freq) <= freqStep ? points[best] : new Point(freq, 0);
        }
    }
}
