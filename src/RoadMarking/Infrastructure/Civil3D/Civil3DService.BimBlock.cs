using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using RoadMarking.Core.Models;

namespace RoadMarking.Infrastructure.Civil3D
{
    public static partial class Civil3DService
    {
        /// <summary>
        /// Groups the entities into a new block named after blockName (a number is added when the
        /// name is taken), inserts it at the origin in the current space and attaches the BIM
        /// property set to the reference. Null ids (placeholders of the 2D/3D lists) are skipped.
        /// </summary>
        private static void CreateBimBlock(Transaction tr, Database db, ObjectIdCollection ids, string blockName, double area, ObjectId psdId, string tipo, MarkingConfig config, ObjectId alignmentId)
        {
            var entityIds = new ObjectIdCollection();
            foreach (ObjectId id in ids)
            {
                if (id != ObjectId.Null) entityIds.Add(id);
            }
            if (entityIds.Count == 0) return;

            var blockTable = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForWrite);
            string name = blockName;
            for (int n = 1; blockTable.Has(name); n++) name = blockName + "_" + n;

            var definition = new BlockTableRecord { Name = name };
            ObjectId definitionId = blockTable.Add(definition);
            tr.AddNewlyCreatedDBObject(definition, true);

            // The entities move into the definition: copied there, then erased from the space.
            db.DeepCloneObjects(entityIds, definitionId, new IdMapping(), false);
            string layer = ((Entity)tr.GetObject(entityIds[0], OpenMode.ForRead)).Layer;
            foreach (ObjectId id in entityIds) tr.GetObject(id, OpenMode.ForWrite).Erase();

            var space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
            var reference = new BlockReference(Point3d.Origin, definitionId) { Layer = layer };
            space.AppendEntity(reference);
            tr.AddNewlyCreatedDBObject(reference, true);

            AttachBimDataToEntity(tr, reference.ObjectId, psdId, tipo, config, area, alignmentId);
        }
    }
}
