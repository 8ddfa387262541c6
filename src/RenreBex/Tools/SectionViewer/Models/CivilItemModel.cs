/*
 * Pairs a display name with a drawing ObjectId; ToString returns the name, so list controls show
 * it while keeping the id.
 */
using Autodesk.AutoCAD.DatabaseServices;

namespace RenreBex.Tools.SectionViewer.Models
{
    public class CivilItemModel
    {
        public string Name { get; set; }
        public ObjectId ObjectId { get; set; }

        public CivilItemModel(string name, ObjectId objectId)
        {
            Name = name;
            ObjectId = objectId;
        }

        public override string ToString() => Name;
    }
}
