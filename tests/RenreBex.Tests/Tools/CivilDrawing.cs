/*
 * Wraps a TestDrawing for the section viewer tests and adds helpers that put Civil objects into it
 * and read them back.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;
using CivilApplication = Autodesk.Civil.ApplicationServices.CivilApplication;

namespace RenreBex.Tests.Tools
{
    /// <summary>A new active drawing in the stand-in, with Civil objects put in its model space.</summary>
    internal sealed class CivilDrawing
    {
        private readonly TestDrawing _drawing = new TestDrawing();

        public Document Document => _drawing.Document;

        public ObjectId Add(Entity entity) => _drawing.Add(entity).ObjectId;

        /// <summary>
        /// The transaction ends without a commit, so this helper is only for reading; changes need
        /// their own committed transaction.
        /// </summary>
        public T Get<T>(ObjectId id) where T : DBObject
        {
            using (Transaction tr = Document.Database.TransactionManager.StartTransaction())
                return (T)tr.GetObject(id, OpenMode.ForRead);
        }

        /// <summary>
        /// Every section view is 60 wide and 30 high with its corner at (x, y); the section viewer
        /// zoom checks depend on these sizes.
        /// </summary>
        public ObjectId SectionView(ObjectId sampleLineId, string name, double x, double y) =>
            Add(new SectionView { Name = name, SampleLineId = sampleLineId, Location = new Point3d(x, y, 0), Width = 60, Height = 30 });

        public ObjectId PointGroup(string name, params uint[] numbers)
        {
            // The group is created through the active Civil document, so this drawing must be the
            // active one when this is called.
            ObjectId id = CivilApplication.ActiveDocument.PointGroups.Add(name);
            using (Transaction tr = Document.Database.TransactionManager.StartTransaction())
            {
                ((PointGroup)tr.GetObject(id, OpenMode.ForWrite)).IncludeNumbers.AddRange(numbers);
                tr.Commit();
            }
            return id;
        }
    }
}
