// Stand-in for a Civil 3D alignment's entities and profiles (Autodesk.Civil.DatabaseServices): the
// pieces of its path as entities of one line or arc each, stationed along the alignment, and the
// profiles drawn on it. Not the real API: only what the add-in calls.
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.Civil.DatabaseServices
{
    public enum AlignmentSubEntityType { Line, Arc, Spiral }

    public partial class Alignment
    {
        /// <summary>The path's pieces in order, each an entity stationed from where the last one ended.</summary>
        public IEnumerable<AlignmentEntity> Entities
        {
            get
            {
                var entities = new List<AlignmentEntity>();
                double station = StartingStation;
                foreach (CurveSegment piece in Pieces())
                {
                    var type = piece.IsArc ? AlignmentSubEntityType.Arc : AlignmentSubEntityType.Line;
                    entities.Add(new AlignmentEntity(new AlignmentSubEntity(type, station, station + piece.Length)));
                    station += piece.Length;
                }
                return entities;
            }
        }

        public ObjectIdCollection GetProfileIds() => Drawing.Find<Profile>(Database, p => p.AlignmentId == ObjectId);
    }

    public class AlignmentEntity
    {
        private readonly AlignmentSubEntity _piece;

        internal AlignmentEntity(AlignmentSubEntity piece) { _piece = piece; }

        public int SubEntityCount => 1;
        public AlignmentSubEntity this[int index] => index == 0 ? _piece : throw new System.ArgumentOutOfRangeException(nameof(index));
    }

    public class AlignmentSubEntity
    {
        internal AlignmentSubEntity(AlignmentSubEntityType type, double startStation, double endStation)
        {
            SubEntityType = type;
            StartStation = startStation;
            EndStation = endStation;
        }

        public AlignmentSubEntityType SubEntityType { get; }
        public double StartStation { get; }
        public double EndStation { get; }
    }
}
