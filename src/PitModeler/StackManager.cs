using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;

namespace PitModeler
{
    /// <summary>
    /// The objects the ramp tools made in the drawing being listened to, newest last. An object
    /// erased there, by the user or by an undo, leaves the stack.
    /// </summary>
    public static class StackManager
    {
        private static List<ObjectId> stack;
        private static Database listened;

        public static void Initialize()
        {
            stack = new List<ObjectId>();
        }

        /// <summary>
        /// Listens to this document only: the stack starts empty for it.
        /// </summary>
        public static void StartListening(Document doc)
        {
            StopListening();
            if (doc == null) return;

            listened = doc.Database;
            listened.ObjectErased += OnObjectErased;
        }

        public static void StopListening()
        {
            if (listened != null) listened.ObjectErased -= OnObjectErased;
            listened = null;
            stack.Clear();
        }

        public static void AddToStack(ObjectId id)
        {
            stack.Add(id);
        }

        private static void OnObjectErased(object sender, ObjectErasedEventArgs e)
        {
            if (e.Erased) stack.Remove(e.DBObject.ObjectId);
        }
    }
}
