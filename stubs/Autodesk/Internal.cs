// Stand-in for AutoCAD's Autodesk.AutoCAD.Internal helpers: there is no drawing window here to take
// the focus. Not the real API: only what the add-in calls.
namespace Autodesk.AutoCAD.Internal
{
    public static class Utils
    {
        public static void SetFocusToDwgView() { }
    }
}
