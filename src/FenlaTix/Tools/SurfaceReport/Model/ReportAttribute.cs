/*
 * One insertable report field: a listing group, a label, and the key its [[Key]] macro uses.
 */
namespace FenlaTix.Tools.SurfaceReport.Model
{
    public sealed class ReportAttribute
    {
        public string Group { get; set; } = "Geral";
        public string DisplayName { get; set; } = "";
        public string Key { get; set; } = "";

        // macro inserida no editor
        public string Macro => "[[" + Key + "]]";
    }
}
