// Stand-in for AutoCAD's database notifications. Not the real API: only what the add-in calls.
using System;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public delegate void ObjectEventHandler(object sender, ObjectEventArgs e);

    public class ObjectEventArgs : EventArgs
    {
        internal ObjectEventArgs(DBObject dbObject) { DBObject = dbObject; }

        public DBObject DBObject { get; }
    }

    public delegate void ObjectErasedEventHandler(object sender, ObjectErasedEventArgs e);

    public class ObjectErasedEventArgs : EventArgs
    {
        internal ObjectErasedEventArgs(DBObject dbObject, bool erased) { DBObject = dbObject; Erased = erased; }

        public DBObject DBObject { get; }
        /// <summary>True when the object was erased, false when it was brought back.</summary>
        public bool Erased { get; }
    }
}
