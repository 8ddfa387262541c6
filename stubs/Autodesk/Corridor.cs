// Stand-in for a Civil 3D corridor (Autodesk.Civil.DatabaseServices): baselines that follow an
// alignment and its profile, regions that apply an assembly at a frequency, and the points and
// links each applied assembly gives, placed from the alignment and the profile. The assembly is a
// plain list of points (offset, rise above the profile, code) and links between two of them. Not
// the real API: only what the add-in calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.Civil.DatabaseServices
{
    public partial class Corridor
    {
        public Corridor() { Baselines = new BaselineCollection(this); }

        public BaselineCollection Baselines { get; }

        public IEnumerable<string> GetPointCodes() => Regions().SelectMany(r => r.AssemblyPoints.Select(p => p.Code)).Distinct().ToArray();
        public IEnumerable<string> GetLinkCodes() => Regions().SelectMany(r => r.AssemblyLinks.Select(l => l.Code)).Distinct().ToArray();

        private IEnumerable<BaselineRegion> Regions() => Baselines.SelectMany(b => b.BaselineRegions);
    }

    public class BaselineCollection : IEnumerable<Baseline>
    {
        private readonly Corridor _corridor;
        private readonly List<Baseline> _baselines = new List<Baseline>();

        internal BaselineCollection(Corridor corridor) { _corridor = corridor; }

        public Baseline Add(ObjectId alignmentId, ObjectId profileId)
        {
            var baseline = new Baseline(_corridor, alignmentId, profileId);
            _baselines.Add(baseline);
            return baseline;
        }

        public IEnumerator<Baseline> GetEnumerator() => _baselines.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Baseline
    {
        private readonly Corridor _corridor;

        internal Baseline(Corridor corridor, ObjectId alignmentId, ObjectId profileId)
        {
            _corridor = corridor;
            AlignmentId = alignmentId;
            ProfileId = profileId;
        }

        public ObjectId AlignmentId { get; }
        public ObjectId ProfileId { get; }
        public ObjectId CorridorId => _corridor.ObjectId;
        public List<BaselineRegion> BaselineRegions { get; } = new List<BaselineRegion>();
    }

    /// <summary>A stretch of the baseline where the assembly is applied at its start, every frequency after it, and its end.</summary>
    public class BaselineRegion
    {
        private readonly Baseline _baseline;
        private readonly double _startStation, _endStation, _frequency;

        public BaselineRegion(Baseline baseline, double startStation, double endStation, double frequency)
        {
            _baseline = baseline;
            _startStation = startStation;
            _endStation = endStation;
            _frequency = frequency;
        }

        public List<(double Offset, double Rise, string Code)> AssemblyPoints { get; } = new List<(double, double, string)>();
        public List<(int From, int To, string Code)> AssemblyLinks { get; } = new List<(int, int, string)>();

        public IEnumerable<AppliedAssembly> AppliedAssemblies
        {
            get
            {
                // The assemblies are worked out again from the current alignment and profile on
                // every read. In Civil 3D they hold the results of the corridor's last rebuild.
                var alignment = (Alignment)_baseline.AlignmentId.GetObject();
                var profile = (Profile)_baseline.ProfileId.GetObject();
                var stations = new List<double>();
                for (double s = _startStation; s < _endStation - 1e-6; s += _frequency) stations.Add(s);
                stations.Add(_endStation);
                return stations.Select(s => new AppliedAssembly(this, alignment, s, profile.ElevationAt(s))).ToList();
            }
        }
    }

    public class AppliedAssembly
    {
        internal AppliedAssembly(BaselineRegion region, Alignment alignment, double station, double elevation)
        {
            foreach (var (offset, rise, code) in region.AssemblyPoints)
            {
                double x = 0, y = 0;
                alignment.PointLocation(station, offset, ref x, ref y);
                Points.Add(new CalculatedPoint(new Point3d(station, offset, elevation + rise), new Point3d(x, y, elevation + rise), code));
            }
            foreach (var (from, to, code) in region.AssemblyLinks)
                Links.Add(new CalculatedLink(new List<CalculatedPoint> { Points[from], Points[to] }, code));
        }

        public List<CalculatedPoint> Points { get; } = new List<CalculatedPoint>();
        public List<CalculatedLink> Links { get; } = new List<CalculatedLink>();
    }

    public class CalculatedPoint
    {
        internal CalculatedPoint(Point3d stationOffsetElevation, Point3d xyz, string code)
        {
            StationOffsetElevationToBaseline = stationOffsetElevation;
            XYZ = xyz;
            // Each point here carries exactly one code, taken from its assembly entry; in Civil 3D
            // a calculated point can carry several codes.
            CorridorCodes = new[] { code };
        }

        public Point3d StationOffsetElevationToBaseline { get; }
        public Point3d XYZ { get; }
        public string[] CorridorCodes { get; }
    }

    public class CalculatedLink
    {
        internal CalculatedLink(List<CalculatedPoint> points, string code)
        {
            CalculatedPoints = points;
            // A link likewise gets a single code here, where a Civil 3D link can carry several.
            CorridorCodes = new[] { code };
        }

        public List<CalculatedPoint> CalculatedPoints { get; }
        public string[] CorridorCodes { get; }
    }
}
