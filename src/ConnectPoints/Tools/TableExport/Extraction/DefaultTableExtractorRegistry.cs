/*
 * Holds the shared extractor registry, built once when the class is first used. Civil 3D is
 * registered before AutoCAD, so it gets the first chance to claim an object.
 */
namespace ConnectPoints.Tools.TableExport.Extraction
{
    public static class DefaultTableExtractorRegistry
    {
        private static TableExtractorRegistry Build()
        {
            var registry = new TableExtractorRegistry()
                .Register(new Civil3DTableExtractor())
                .Register(new AutoCADTableExtractor());
            return registry;
        }

        public static readonly TableExtractorRegistry Instance = Build();
    }
}
