// Stand-in for a Civil 3D profile (Autodesk.Civil.DatabaseServices): a vertical layout along an
// alignment, made of PVIs joined by grades, with a symmetric parabola about each PVI that has a
// curve length; its entities and its elevation at a station. Not the real API: only what the
// add-in calls; a test adds the PVIs with AddPVI.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.Civil.DatabaseServices
{
    public enum ProfileType { EG, FG }

    public enum ProfileEntityType { Tangent, ParabolaSymmetric }

    public class Profile : Entity
    {
        internal override string ClassName => "AeccDbVAlignment";
        internal override string DxfName => "AECC_PROFILE";
        public string Name { get; set; }
        public ObjectId AlignmentId { get; set; }
        public ProfileType ProfileType { get; set; }
        public ProfilePVICollection PVIs { get; } = new ProfilePVICollection();

        public double StartingStation => PVIs.First().Station;
        public double EndingStation => PVIs.Last().Station;

        /// <summary>Grades between the curves, curves about the PVIs, in station order.</summary>
        public IEnumerable<ProfileEntity> Entities
        {
            get
            {
                var pvis = PVIs.ToList();
                var entities = new List<ProfileEntity>();
                double station = pvis[0].Station;
                for (int i = 1; i < pvis.Count; i++)
                {
                    ProfilePVI from = pvis[i - 1];
                    double grade = Grade(from, pvis[i]);
                    double curveStart = pvis[i].Station - (i < pvis.Count - 1 ? pvis[i].CurveLength / 2 : 0);
                    if (curveStart > station)
                        entities.Add(new ProfileEntity(ProfileEntityType.Tangent, station, curveStart, s => from.Elevation + grade * (s - from.Station)));
                    station = curveStart;
                    if (i == pvis.Count - 1 || pvis[i].CurveLength <= 0) continue;
                    ProfilePVI pvi = pvis[i];
                    double nextGrade = Grade(pvi, pvis[i + 1]);
                    double startElevation = pvi.Elevation - grade * pvi.CurveLength / 2;
                    entities.Add(new ProfileEntity(ProfileEntityType.ParabolaSymmetric, station, station + pvi.CurveLength,
                        s => startElevation + grade * (s - curveStart) + (nextGrade - grade) / (2 * pvi.CurveLength) * Math.Pow(s - curveStart, 2)));
                    station += pvi.CurveLength;
                }
                return entities;
            }
        }

        public double ElevationAt(double station)
        {
            ProfileEntity entity = Entities.FirstOrDefault(e => station >= e.StartStation - 1e-6 && station <= e.EndStation + 1e-6);
            if (entity == null)
                throw new AutoCAD.Runtime.Exception(AutoCAD.Runtime.ErrorStatus.InvalidInput, "Station " + station + " is off the profile.");
            return entity.ElevationAt(station);
        }

        private static double Grade(ProfilePVI from, ProfilePVI to) => (to.Elevation - from.Elevation) / (to.Station - from.Station);
    }

    public class ProfilePVICollection : IEnumerable<ProfilePVI>
    {
        private readonly List<ProfilePVI> _pvis = new List<ProfilePVI>();

        /// <summary>Adds a PVI, kept in station order; a curve length puts a symmetric parabola about it.</summary>
        public ProfilePVI AddPVI(double station, double elevation, double curveLength = 0)
        {
            // The curve length argument exists only in this stub; Civil 3D's AddPVI takes just a
            // station and an elevation.
            var pvi = new ProfilePVI { Station = station, Elevation = elevation, CurveLength = curveLength };
            _pvis.Add(pvi);
            _pvis.Sort((a, b) => a.Station.CompareTo(b.Station));
            return pvi;
        }

        public IEnumerator<ProfilePVI> GetEnumerator() => _pvis.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class ProfilePVI
    {
        public double Station { get; internal set; }
        public double Elevation { get; internal set; }
        internal double CurveLength { get; set; }
    }

    public class ProfileEntity
    {
        private readonly Func<double, double> _elevation;

        internal ProfileEntity(ProfileEntityType type, double startStation, double endStation, Func<double, double> elevation)
        {
            EntityType = type;
            StartStation = startStation;
            EndStation = endStation;
            _elevation = elevation;
        }

        public ProfileEntityType EntityType { get; }
        public double StartStation { get; }
        public double EndStation { get; }
        public double StartElevation => _elevation(StartStation);
        public double EndElevation => _elevation(EndStation);

        internal double ElevationAt(double station) => _elevation(station);
    }
}
