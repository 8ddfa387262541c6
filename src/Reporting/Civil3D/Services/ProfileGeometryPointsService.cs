/*
 * Computes a vertical profile's notable points. It adds start and end points, one point at each
 * boundary between consecutive profile entities (labelled by whether a symmetric parabola begins
 * or ends there), and every PVI not at an end. All reads happen in one transaction on the database
 * active at construction. Points are then merged by station rounded to four decimals, with PIV
 * preferred, and sorted by station.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.DatabaseServices;

namespace Reporting.Civil3D.Services
{
    /// <summary>
    /// ToString left-pads nothing: it left-aligns Type in 10 characters and the station text in 12,
    /// and right-aligns elevation in 10 with four decimals, so lines stack into columns.
    /// </summary>
    public class ProfileNotablePoint
    {
        public ProfileNotablePointType Type { get; set; }
        public string RawTypeName { get; set; } // Para o debug explícito do usuário
        public double Station { get; set; }
        public string StationFormatted { get; set; }
        public double Elevation { get; set; }
        
        public override string ToString() 
        {
            return $"{Type,-10} | Est: {StationFormatted,-12} | Elev: {Elevation,10:F4}";
        }
    }

    public enum ProfileNotablePointType { INÍCIO, FINAL, PVC, PTV, PIV, GradeBreak, Other }

    public class ProfileGeometryPointsService
    {
        /// <summary>
        /// Taken from the document active when the service is created and reused by every later
        /// call.
        /// </summary>
        private readonly Autodesk.AutoCAD.DatabaseServices.Database _db;

        public ProfileGeometryPointsService()
        {
            _db = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Database;
        }

        /// <summary>
        /// Throws InvalidOperationException when the id does not open as a Profile. Otherwise it
        /// returns points sorted by station, with each rounded station appearing once.
        /// </summary>
        public List<ProfileNotablePoint> ExtractGeometryPoints(Autodesk.AutoCAD.DatabaseServices.ObjectId profileId)
        {
            var points = new List<ProfileNotablePoint>();

            using (var tr = _db.TransactionManager.StartTransaction())
            {
                var profile = tr.GetObject(profileId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.Profile;
                if (profile == null) throw new InvalidOperationException("ObjectId inválido para perfil.");

                // Início
                points.Add(BuildProfilePoint(profile, profile.StartingStation, ProfileNotablePointType.INÍCIO, "INÍCIO"));

                // Extração de Gradientes e Curvas Verticais (PVT / PCV)
                var entities = new List<(double StartStation, double EndStation, ProfileEntityType Type, double StartElev, double EndElev)>();
                // Only station ranges, entity types and end elevations are copied, so the later
                // steps do not need the entities themselves.
                foreach (ProfileEntity ent in profile.Entities)
                {
                    entities.Add((ent.StartStation, ent.EndStation, ent.EntityType, ent.StartElevation, ent.EndElevation));
                }

                // After sorting by start station, each pair i and i+1 is adjacent along the
                // profile.
                entities = entities.OrderBy(e => e.StartStation).ToList();

                // Each boundary takes the earlier entity's end station and EndElev. For example, a
                // tangent ending at 300 followed by a symmetric parabola gives a PVC at 300.
                for (int i = 0; i < entities.Count - 1; i++)
                {
                    var current = entities[i];
                    var next = entities[i + 1];

                    double transitionStation = current.EndStation;
                    double transitionElevation = current.EndElev;
                    
                    var type = DetermineTransitionType(current.Type, next.Type);
                    
                    points.Add(new ProfileNotablePoint
                    {
                        Type = type,
                        RawTypeName = $"{current.Type} -> {next.Type}",
                        Station = transitionStation,
                        StationFormatted = transitionStation.ToString(),
                        Elevation = transitionElevation
                    });
                }

                // PIVs do perfil, exceto os das extremidades
                foreach (ProfilePVI pvi in profile.PVIs)
                {
                    // PVIs within 0.001 of either end are skipped because the INÍCIO and FINAL
                    // points already stand at those stations.
                    if (Math.Abs(pvi.Station - profile.StartingStation) < 0.001 || 
                        Math.Abs(pvi.Station - profile.EndingStation) < 0.001) continue;

                    points.Add(new ProfileNotablePoint
                    {
                        Type = ProfileNotablePointType.PIV,
                        RawTypeName = "PIV Vertex",
                        Station = pvi.Station,
                        StationFormatted = pvi.Station.ToString(),
                        Elevation = pvi.Elevation
                    });
                }

                // The end point reads its elevation from the profile itself rather than from the
                // last entity.
                points.Add(BuildProfilePoint(profile, profile.EndingStation, ProfileNotablePointType.FINAL, "FINAL"));

                tr.Commit();
            }

            // Grouping uses stations rounded to 4 decimals, and a PIV wins within a group. For
            // example, an Other transition and a PVI that both round to 500.0000 leave only the
            // PIV.
            var unique = points.GroupBy(p => Math.Round(p.Station, 4))
                               .Select(g => g.OrderByDescending(p => p.Type == ProfileNotablePointType.PIV ? 1 : 0).First())
                               .OrderBy(p => p.Station)
                               .ToList();

            return unique;
        }

        /// <summary>
        /// Only ParabolaSymmetric counts as a curve. Every other entity type is treated as a
        /// tangent, so two consecutive non-symmetric entities give Other.
        /// </summary>
        private ProfileNotablePointType DetermineTransitionType(ProfileEntityType fromType, ProfileEntityType toType)
        {
            bool isFromCurve = fromType == ProfileEntityType.ParabolaSymmetric;
            bool isToCurve = toType == ProfileEntityType.ParabolaSymmetric;

            if (isFromCurve && !isToCurve) return ProfileNotablePointType.PTV;
            if (!isFromCurve && isToCurve) return ProfileNotablePointType.PVC;
            if (isFromCurve && isToCurve) return ProfileNotablePointType.GradeBreak;
            
            return ProfileNotablePointType.Other;
        }

        /// <summary>
        /// If ElevationAt throws, the elevation stays 0, so a zero value can also mean the lookup
        /// failed.
        /// </summary>
        private ProfileNotablePoint BuildProfilePoint(Autodesk.Civil.DatabaseServices.Profile profile, double station, ProfileNotablePointType type, string rawName)
        {
            double elev = 0;
            try { elev = profile.ElevationAt(station); } catch { }

            return new ProfileNotablePoint
            {
                Type = type,
                RawTypeName = rawName,
                Station = station,
                StationFormatted = station.ToString(),
                Elevation = elev
            };
        }
    }
}
