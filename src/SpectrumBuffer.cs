using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace SpectrumAnalyzerControl
{
    /// <summary>
    /// The displayed trace between the display's buffer thread and painting: the points (X kHz,
    /// Y dBm), their screen path, the plot area it was built for and the running extremes.
    /// </summary>
    public class SpectrumBuffer
    {
        /// <summary>
        /// Taken by buffer updates, analyzer notifications and value entry; painting does not take
        /// it, it locks SpectrumPath instead.
        /// </summary>
        public object WriteLock { get; } = new object();
        /// <summary>
        /// False: rebuild the geometry on the next buffer pass. The trace is drawn only when true.
        /// </summary>
        public bool IsReady { get; set; }
        /// <summary>
        /// Read by reset: true keeps Min, Max and MaxPeak (which the MIN and MAX markers follow).
        /// </summary>
        public bool KeepMarkers { get; set; }

        public Point[] Points { get; private set; } = new Point[0];
        /// <summary>
        /// Screen points of SpectrumPath, index for index with Points.
        /// </summary>
        public PointF[] PathPoints { get; set; } = new PointF[0];
        public byte[] PathTypes { get; set; } = new byte[0];
        public GraphicsPath SpectrumPath { get; private set; } = new GraphicsPath();
        /// <summary>
        /// The mask polyline on screen; built only while empty.
        /// </summary>
        public GraphicsPath RefLine { get; private set; } = new GraphicsPath();
        public Rectangle SpectrumArea { get; private set; }

        /// <summary>
        /// Next sweep index still to copy.
        /// </summary>
        public int Position { get; set; }
        /// <summary>
        /// Level at which a marker no longer fits above its point and is drawn upside down.
        /// </summary>
        public int MaxMarkerLevel { get; set; }

        // Running and per-sweep extremes; X == 0 means not set yet.
        public Point Min { get; set; }
        public Point Max { get; set; }
        public Point MaxPeak { get; set; }
        public Point MinInSweep { get; set; }
        public Point MaxInSweep { get; set; }
        public Point MaxPeakInSweep { get; set; }

        /// <summary>
        /// Takes a new trace and plot area with empty paths. isCopy false means the array belongs
        /// to the caller (the analyzer's live trace), so the buffer keeps its own copy.
        /// </summary>
        public void reset(Point[] points, Rectangle area, bool isCopy)
        {
            Points = isCopy ? points : (Point[])points.Clone();
            SpectrumArea = area;
            // New path objects: a paint still holding the old path draws it unchanged while the
            // new one is built.
            SpectrumPath = new GraphicsPath();
            RefLine = new GraphicsPath();
            PathPoints = new PointF[0];
            PathTypes = new byte[0];
            Position = 0;
            if (!KeepMarkers)
            {
                // Unset (X 0), with levels every real point passes.
                Min = new Point(0, 1000);
                Max = new Point(0, -1000);
                MaxPeak = new Point(0, -1000);
            }
        }

        /// <summary>
        /// Rebuilds SpectrumPath from PathPoints and PathTypes in the same object, which painting
        /// and the buffer thread lock.
        /// </summary>
        public void updatePath()
        {
            SpectrumPath.Reset();
            if (PathPoints.Length == 0)
                return;
            using (GraphicsPath path = new GraphicsPath(PathPoints, PathTypes))
            {
                SpectrumPath.AddPath(path, false);
            }
        }
    }
}
